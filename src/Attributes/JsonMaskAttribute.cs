/*
 * Stateless marker attribute, at most once per property, field or parameter.
 */
using System;
using Melnoren.Enums;

namespace Melnoren.Attributes
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
	public class JsonMaskAttribute : Attribute
	{
		public JsonMaskAttribute()
		{}
	}
}
