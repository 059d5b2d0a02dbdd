/*
 * An empty subclass of LoginData, giving those login settings their own type.
 */
using Module.DB.Mongo.Models;

namespace ZENNOVEL;

public class MongoDbSettings : LoginData;
