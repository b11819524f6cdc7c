/*
 * Marker attribute with no members, for classes and methods.
 */
using System;

namespace Melnoren.Attributes
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
	public class NoLogAttribute : Attribute
	{
		
	}
}
