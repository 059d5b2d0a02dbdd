/*
 * Base for stored documents: Id is kept as an ObjectId and omitted when null, alongside Lid and
 * Updated.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Module.DB.Mongo;

public abstract class Bson
{
    [BsonId]
    [BsonRepresentation(BsonType.ObjectId)]
    [BsonIgnoreIfNull]
    public string Id { get; set; }

    public string Lid { get; set; }

    public DateTimeOffset Updated { get; set; }
}
