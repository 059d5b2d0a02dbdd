using MongoDB.Driver;

namespace ZENNOVEL.Tests;

/// <summary>
/// Starts the stand-in server of stubs/MongoServer on a free port and hands out a MongoClient on it
/// </summary>
public class MongoFixture
{
    /// <summary>
    /// Port 0 lets the server choose; Start's return value becomes the client's port.
    /// </summary>
    public IMongoClient Client { get; } = new MongoClient($"mongodb://127.0.0.1:{new MongoServer.Server(0).Start()}");

    /// <summary>
    /// A lid of the test's own
    /// </summary>
    public static string NewLid() => $"LID{Guid.NewGuid():N}";
}
