/*
 * Lets a string Id round-trip through BSON. It writes the value as a BSON string and reads either
 * a string or an ObjectId, turning an ObjectId into its hex text.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace Melnoren.Entities.Serializers;

internal class StringObjectIdSerializer: SerializerBase<string>
{
   public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, string value)
   {
      context.Writer.WriteString(value);
   }

   public override string Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
   {
      if (context.Reader.CurrentBsonType != BsonType.ObjectId)
         return context.Reader.ReadString();

      return context.Reader.ReadObjectId().ToString();
   }
}
