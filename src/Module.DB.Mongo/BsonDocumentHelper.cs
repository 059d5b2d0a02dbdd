/*
 * Turns an object into a BsonDocument by way of Newtonsoft JSON text, and turns a document back
 * into a dictionary.
 */
using MongoDB.Bson;
using Newtonsoft.Json;

namespace Module.DB.Mongo;

public static class BsonDocumentHelper
{
    public static BsonDocument ToBsonDocument(object value)
    {
        return BsonDocument.Parse(JsonConvert.SerializeObject(value));
    }

    public static object FromBsonDocument(BsonDocument document)
    {
        return document.ToDictionary();
    }
}
