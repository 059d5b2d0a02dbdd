/*
 * Keeps a scheduled script run and its result as a Mongo document. Alongside the gateway flags it
 * carries integer ScriptType and Gateway fields. Gid hashes Lid, Script and ScriptFlags, and
 * Description lists the set flags; both are filled lazily and then cached. Parameters round-trip
 * through BsonParameters, which is the only stored form.
 */
using System.Data;
using Core.DB.Extensions;
using Core.Enums;
using Core.Interfaces;
using Core.Security;
using Core.Serialize;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Module.DB.Mongo;
using Newtonsoft.Json.Linq;

namespace ZENNOVEL.v1.Collections.IntegrationFramework.Entities;

public class ScriptEntityObsolete : Bson, IScriptData, IScriptDataResult
{
    private string _gid;

    private object _parameters;

    private string _description;

    public int ScriptType { get; set; }

    public int Gateway { get; set; }

    public string Description
    {
        // Lists each set GatewayFlags value except NONE. With no flags set, the join is empty and
        // is recomputed on every read instead of being cached.
        get => !string.IsNullOrEmpty(_description) ? _description : _description = string.Join(", ",
                Enum.GetValues<GatewayFlags>()
                    .Where(v => v != GatewayFlags.NONE && ScriptFlags.HasFlag(v)).Select(v => v.ToString()).ToList());
        init => _description = value;
    }

    public DateTime TriggerAt { get; set; } = DateTime.UtcNow;

    public bool? Completed { get; set; }

    public List<string> MessageLog { get; set; } = [];

    public bool Persist { get; init; } = false;

    public string Gid
    {
        // Cached on first access, so a later ScriptFlags assignment leaves the Gid unchanged.
        get => _gid ??= Hash.Md5(new object[] { Lid, Script, ScriptFlags });
        init => _gid = value;
    }

    public string Script { get; init; }

    public required GatewayFlags ScriptFlags { get; set; }

    public BsonDocument BsonParameters { get; set; }

    [BsonIgnore]
    public object Parameters
    {
        get
        {
            // Lazily rebuilds the object from stored BSON on first read after loading from Mongo.
            if (_parameters is null && BsonParameters is not null)
                _parameters = BsonDocumentHelper.FromBsonDocument(BsonParameters);

            Json.To<object>(_parameters, false, false);
            return _parameters;
        }
        set
        {
            // Null leaves both fields untouched. A JObject goes through its JSON text because the
            // helper is used for every other type.
            switch (value)
            {
                case null:
                    return;
                case JObject jObject:
                    BsonParameters = BsonDocument.Parse(jObject.ToString());
                    break;
                default:
                    BsonParameters = BsonDocumentHelper.ToBsonDocument(value);
                    break;
            }

            _parameters = value;
        }
    }

    public int PageSize { get; set; }

    public bool IsCompressed { get; init; } = false;

    public byte[] Result { get; set; }

    public int RowsCount { get; set; }

    public bool Error { get; set; }

    public string ErrorMessage { get; set; }

    public bool HasPage { get; set; }

    public int PageIndex { get; set; }

    public string NextPage { get; set; }

    public void SetResult(DataTable dt)
    {
        RowsCount = dt.Rows.Count;
        // Naming the table after Gid ties the serialized bytes to this run; the task result is
        // read synchronously.
        dt.TableName = Gid;
        Result = dt.ToBytes(true).Result;
    }

    public void AddMessage(LogMessage log, string message)
    {
        // Log lines use the enum name as is and local time, in the form "[Name] time : message".
        MessageLog.Add($"[{log.ToString()}] {DateTime.Now} : {message}");
    }

    public static string CreateLogMessage(LogMessage log, string message)
    {
        return $"[{log.ToString().ToUpper()}] {DateTime.Now} - {message}";
    }
}
