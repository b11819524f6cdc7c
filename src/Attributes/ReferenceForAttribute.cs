using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Melnoren.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Melnoren.Attributes
{
	/**
		Sử dụng cho tham chiếu đến từ bảng, Collection = Tên bảng, Local = Tên trường từ bảng, Foreign = Tên trường từ bảng Collection
	 */
	[AttributeUsage(AttributeTargets.Property)]
	public class ReferenceForAttribute : Attribute
	{
		/// <summary>
		/// All four values are set once in the constructor and are read-only afterwards. The
		/// constructor does not check any of them.
		/// </summary>
		public string Collection { get; }
		public string Local { get; }
		public string Foreign { get; }
		public string As { get; }

        public ReferenceForAttribute(string collection, string local, string foreign, string @as)
		{
			this.Collection = collection;
			this.Local = local;
			this.Foreign = foreign;
			this.As = @as;
		}
	}
}
