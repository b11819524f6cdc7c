/*
 * An entity with a Count value. Unknown stored fields are ignored when it is read.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace Melnoren.Entities;

[BsonIgnoreExtraElements]
public class CodeGenerate : BaseEntity
{
   public long Count { get; set; }
}
