/*
 * Holds a single connection string and nothing else.
 */
namespace Module.DB.Mongo.Models;

public class LoginData
{
    public string ConnectionString { get; set; }
}
