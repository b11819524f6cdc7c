/*
 * Stateless marker attribute, allowed at most once per property or field; only code that reads it
 * gives it effect.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Melnoren.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Melnoren.Attributes
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public class JsonExcludeAttribute : Attribute
	{
		public JsonExcludeAttribute() 
		{}
	}
}
