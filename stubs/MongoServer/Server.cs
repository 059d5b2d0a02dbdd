// Stand-in for a MongoDB server, not MongoDB itself: it speaks the wire protocol that MongoDB.Driver uses
// (OP_QUERY hello, OP_MSG) and keeps databases and collections in memory. It knows the commands hello, find,
// insert, update, delete, endSessions and killCursors, and the filters and updates the repositories send.
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoServer;

public class Server
{
    private readonly TcpListener _listener;
    /// <summary>
    /// Unlike a MongoDB server, this keeps nothing on disk; all databases and collections are lost
    /// when the process ends.
    /// </summary>
    private readonly Dictionary<string, List<BsonDocument>> _collections = new();
    private int _requestId;

    public Server(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    /// <summary>
    /// Starts listening and returns the port
    /// </summary>
    public int Start()
    {
        _listener.Start();
        _ = AcceptAsync();
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            var client = await _listener.AcceptTcpClientAsync();
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var connection = client;
        var stream = client.GetStream();
        var header = new byte[16];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                var body = new byte[BitConverter.ToInt32(header, 0) - 16];
                await stream.ReadExactlyAsync(body);
                var requestId = BitConverter.ToInt32(header, 4);
                byte[] reply;
                lock (_collections)
                    reply = BitConverter.ToInt32(header, 12) == 2004
                        ? Frame(requestId, 1, [.. new byte[16], 1, 0, 0, 0, .. Hello().ToBson()])
                        : Frame(requestId, 2013, [.. new byte[5], .. Execute(ReadMessage(body)).ToBson()]);
                await stream.WriteAsync(reply);
            }
        }
        catch (IOException)
        {
        }
    }

    private byte[] Frame(int responseTo, int opCode, byte[] payload)
    {
        var message = new byte[16 + payload.Length];
        BitConverter.TryWriteBytes(message.AsSpan(0), message.Length);
        BitConverter.TryWriteBytes(message.AsSpan(4), Interlocked.Increment(ref _requestId));
        BitConverter.TryWriteBytes(message.AsSpan(8), responseTo);
        BitConverter.TryWriteBytes(message.AsSpan(12), opCode);
        payload.CopyTo(message, 16);
        return message;
    }

    /// <summary>
    /// The OP_MSG body document, with each kind-1 document sequence added to it under its name
    /// </summary>
    private static BsonDocument ReadMessage(byte[] body)
    {
        var end = body.Length - ((BitConverter.ToInt32(body, 0) & 1) != 0 ? 4 : 0);
        var command = new BsonDocument();
        var sequences = new List<BsonElement>();
        for (var i = 4; i < end;)
        {
            var kind = body[i++];
            var size = BitConverter.ToInt32(body, i);
            if (kind == 0)
                command = BsonSerializer.Deserialize<BsonDocument>(body[i..(i + size)]);
            else
            {
                var nameEnd = Array.IndexOf(body, (byte)0, i + 4);
                var documents = new BsonArray();
                for (var j = nameEnd + 1; j < i + size; j += BitConverter.ToInt32(body, j))
                    documents.Add(BsonSerializer.Deserialize<BsonDocument>(body[j..(j + BitConverter.ToInt32(body, j))]));
                sequences.Add(new BsonElement(Encoding.UTF8.GetString(body, i + 4, nameEnd - i - 4), documents));
            }

            i += size;
        }

        command.AddRange(sequences);
        return command;
    }

    private BsonDocument Execute(BsonDocument command)
    {
        var name = command.GetElement(0).Name;
        var ns = $"{command.GetValue("$db", "admin")}.{command[0]}";
        if (!_collections.TryGetValue(ns, out var documents))
            documents = _collections[ns] = [];

        try
        {
            return name switch
            {
                "hello" or "isMaster" or "ismaster" => Hello(),
                "find" => Find(documents, command, ns),
                "insert" => Insert(documents, command),
                "update" => Update(documents, command),
                "delete" => Delete(documents, command),
                "endSessions" or "killCursors" => new BsonDocument("ok", 1),
                _ => new BsonDocument { { "ok", 0 }, { "errmsg", $"no such command: '{name}'" }, { "code", 59 }, { "codeName", "CommandNotFound" } }
            };
        }
        catch (NotSupportedException e)
        {
            return new BsonDocument { { "ok", 0 }, { "errmsg", e.Message }, { "code", 2 }, { "codeName", "BadValue" } };
        }
    }

    private static BsonDocument Hello() => new()
    {
        { "helloOk", true }, { "isWritablePrimary", true }, { "ismaster", true },
        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48_000_000 }, { "maxWriteBatchSize", 100_000 },
        { "localTime", DateTime.UtcNow }, { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "ok", 1 }
    };

    private static BsonDocument Find(List<BsonDocument> documents, BsonDocument command, string ns)
    {
        var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
        var limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
        // Only filter and limit are applied here; sort, skip and projection are ignored, unlike
        // MongoDB. Every match comes back in the first batch with cursor id 0.
        var found = documents.Where(d => Matches(d, filter)).Take(limit > 0 ? limit : int.MaxValue);

        return new BsonDocument
        {
            { "cursor", new BsonDocument { { "firstBatch", new BsonArray(found) }, { "id", 0L }, { "ns", ns } } },
            { "ok", 1 }
        };
    }

    private static BsonDocument Insert(List<BsonDocument> documents, BsonDocument command)
    {
        var inserted = command["documents"].AsBsonArray.Select(d => d.AsBsonDocument).ToList();
        // There is no unique check on _id, so a repeated _id is stored again, where MongoDB
        // reports a duplicate key error.
        foreach (var document in inserted.Where(d => !d.Contains("_id")))
            document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));

        documents.AddRange(inserted);
        return new BsonDocument { { "n", inserted.Count }, { "ok", 1 } };
    }

    private static BsonDocument Update(List<BsonDocument> documents, BsonDocument command)
    {
        int n = 0, modified = 0;
        var upserted = new BsonArray();
        var updates = command["updates"].AsBsonArray;
        for (var index = 0; index < updates.Count; index++)
        {
            var update = updates[index].AsBsonDocument;
            var query = update["q"].AsBsonDocument;
            var matched = documents.Where(d => Matches(d, query))
                                   .Take(update.GetValue("multi", false).ToBoolean() ? int.MaxValue : 1).ToList();
            foreach (var document in matched)
            {
                var before = document.DeepClone();
                Apply(document, update["u"].AsBsonDocument);
                n++;
                if (!document.Equals(before))
                    modified++;
            }

            if (matched.Count > 0 || !update.GetValue("upsert", false).ToBoolean())
                continue;

            // the new document starts from the query's equality fields
            var inserted = new BsonDocument(query.Where(e => !e.Name.StartsWith('$') && e.Value is not (BsonDocument or BsonRegularExpression)));
            Apply(inserted, update["u"].AsBsonDocument);
            if (!inserted.Contains("_id"))
                inserted.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));

            documents.Add(inserted);
            n++;
            upserted.Add(new BsonDocument { { "index", index }, { "_id", inserted["_id"] } });
        }

        var result = new BsonDocument { { "n", n }, { "nModified", modified }, { "ok", 1 } };
        if (upserted.Count > 0)
            result["upserted"] = upserted;

        return result;
    }

    private static BsonDocument Delete(List<BsonDocument> documents, BsonDocument command)
    {
        var n = 0;
        foreach (var delete in command["deletes"].AsBsonArray.Select(d => d.AsBsonDocument))
        {
            var matched = documents.Where(d => Matches(d, delete["q"].AsBsonDocument))
                                   .Take(delete["limit"].ToInt32() == 1 ? 1 : int.MaxValue).ToList();
            documents.RemoveAll(matched.Contains);
            n += matched.Count;
        }

        return new BsonDocument { { "n", n }, { "ok", 1 } };
    }

    /// <summary>
    /// A replacement keeps the document's _id; else each $set and $push is applied
    /// </summary>
    private static void Apply(BsonDocument document, BsonDocument change)
    {
        if (!change.Names.Any(n => n.StartsWith('$')))
        {
            var id = document.GetValue("_id", change.GetValue("_id", null));
            document.Clear();
            if (id is not null)
                document.Add("_id", id);
            document.AddRange(change.Where(e => e.Name != "_id"));
            return;
        }

        // Only $set and $push are known, and a dotted name sets a literal top-level field. MongoDB
        // supports many more operators and follows dotted paths.
        foreach (var modifier in change)
        foreach (var field in modifier.Value.AsBsonDocument)
            switch (modifier.Name)
            {
                case "$set":
                    document[field.Name] = field.Value;
                    break;
                case "$push":
                    if (!document.TryGetValue(field.Name, out var array) || array.IsBsonNull)
                        document[field.Name] = array = new BsonArray();
                    array.AsBsonArray.Add(field.Value);
                    break;
                default:
                    throw new NotSupportedException($"Unknown modifier: {modifier.Name}");
            }
    }

    /// <summary>
    /// Field names are looked up directly, so dotted paths are not followed and an array does not
    /// match one of its elements, unlike MongoDB.
    /// </summary>
    private static bool Matches(BsonDocument document, BsonDocument filter) =>
        filter.All(e => e.Name == "$and"
            ? e.Value.AsBsonArray.All(f => Matches(document, f.AsBsonDocument))
            : Condition(document.GetValue(e.Name, null), e.Value));

    private static bool Condition(BsonValue field, BsonValue condition)
    {
        if (condition is BsonRegularExpression regex)
            return field is BsonString text && regex.ToRegex().IsMatch(text.Value);

        if (condition is not BsonDocument operators || !operators.Names.Any(n => n.StartsWith('$')))
            return Equal(field, condition);

        // Any query operator other than $ne, $in and $bitsAnySet, such as $gt, gives a BadValue
        // error instead of being evaluated.
        return operators.All(o => o.Name switch
        {
            "$ne" => !Equal(field, o.Value),
            "$in" => o.Value.AsBsonArray.Any(v => Equal(field, v)),
            "$bitsAnySet" => field is { IsNumeric: true } && (field.ToInt64() & o.Value.ToInt64()) != 0,
            _ => throw new NotSupportedException($"unknown operator: {o.Name}")
        });
    }

    /// <summary>
    /// Null matches a missing field or null; numbers compare by value
    /// </summary>
    private static bool Equal(BsonValue field, BsonValue value)
    {
        if (value.IsBsonNull)
            return field is null || field.IsBsonNull;

        return field is not null && (field.IsNumeric && value.IsNumeric ? field.CompareTo(value) == 0 : field.Equals(value));
    }
}
