/*
 * Common fields for stored entities: name, description, audit users and dates, code, status and a
 * string Id. Strings that are null or default are left out of the stored document. A search text
 * computed from Code and Name is stored as __text and kept out of JSON.
 */
using Melnoren.Entities.Abstractions;
using Melnoren.Entities.Serializers;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.IdGenerators;
using Newtonsoft.Json;

namespace Melnoren.Entities;

public class BaseEntity : IEntity
{
   [BsonIgnoreIfNull]
   [BsonIgnoreIfDefault]
   public virtual string Name { get; set; }

   [BsonIgnoreIfNull]
   [BsonIgnoreIfDefault]
   public virtual string Description { get; set; }

   [BsonIgnoreIfNull]
   [BsonIgnoreIfDefault]
   public string CreatedBy { get; set; }

   public DateTime CreatedDate { get; set; }

   [BsonIgnoreIfNull]
   [BsonIgnoreIfDefault]
   public string LastModifiedBy { get; set; }

   public DateTime LastModified { get; set; }

   [JsonIgnore]
   [BsonElement("__text")]
   public virtual string Text => $"{Code} {Name}".ViToEn(true).NormalizeString().Trim();

   /// <summary>
   /// When Id is empty on insert, it gets a new ObjectId string. The custom serializer reads that
   /// value back as text.
   /// </summary>
   [BsonId(IdGenerator = typeof(StringObjectIdGenerator))]
   [BsonSerializer(typeof(StringObjectIdSerializer))]
   public string Id { get; set; } = string.Empty;

   public virtual string Code { get; set; } = string.Empty;
   public string Status { get; set; } = string.Empty;
}
