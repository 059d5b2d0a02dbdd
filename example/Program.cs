// Plays the library's caller: makes the MongoClient from MongoDbSettings, hands it to the repositories and
// prints what each step returns.
using System.Data;
using Core.Enums;
using MongoDB.Driver;
using ZENNOVEL;
using ZENNOVEL.Repositories;
using ZENNOVEL.v1.Collections.Customers.Models;
using ZENNOVEL.v1.Collections.IntegrationFramework.Entities;

// The connection string comes from the first command-line argument, then from the
// MONGODB_CONNECTION environment variable, then falls back to a server on localhost at port 27017.
var settings = new MongoDbSettings
               {
                   ConnectionString = args.FirstOrDefault() ??
                                      Environment.GetEnvironmentVariable("MONGODB_CONNECTION") ?? "mongodb://localhost:27017"
               };
// This one client is passed to all three repositories below, and each of them is built with the
// same lid.
var client = new MongoClient(settings.ConnectionString);
const string lid = "EXAMPLE-CUSTOMER-000001";

// customer tokens
var tokens = new CustomerTokenRepository(lid, client);
// Two different token models are saved under the one lid, and each is read back below by naming
// its type.
Console.WriteLine($"Save Shopify token: {await tokens.SaveTokenAsync(new ShopifyTokenModel { Name = "example-shop", Token = "shpat-example" })}");
Console.WriteLine($"Save Wave token: {await tokens.SaveTokenAsync(new WaveTokenModel { ApiKey = "wave-key", ApiSecret = "wave-secret" })}");
// The ?. prints an empty value instead of throwing when no token of that type is stored; the token
// tests expect GetTokenAsync to give null then.
Console.WriteLine($"Shopify token read back: {(await tokens.GetTokenAsync<ShopifyTokenModel>())?.Token}");
Console.WriteLine($"Wave token read back: {(await tokens.GetTokenAsync<WaveTokenModel>())?.ApiKey}");
// With true the whole lid must match. The token tests expect this to be false until a token has
// been saved, so here it depends on the saves above.
Console.WriteLine($"Lid valid: {tokens.IsValidLid(true)}");

// scripts: the caller publishes, the gateway pulls and answers, the caller collects
var scripts = new IfScriptRepository(lid, client);
// One script is published for OnyxGateway and one with no flag, so each of the two Result
// overloads below has one script to collect.
foreach (var (script, flags) in new[] { ("select * from orders", GatewayFlags.OnyxGateway), ("select * from items", GatewayFlags.NONE) })
{
    var publish = await scripts.PublishAsync(new ScriptEntity
                                             {
                                                 Script = script, ScriptFlags = flags,
                                                 Parameters = new Dictionary<string, object> { ["top"] = 10 }
                                             });
    // Gid is read from the publish result. The tests expect a second publish of the same script to
    // be refused while the first is still pending.
    Console.WriteLine($"Publish '{script}': {publish.Message}, gid {publish.Gid}");
}

// This is the gateway's side. The tests expect it to hand over each pending script only once, so a
// second call here would give nothing.
var pulled = scripts.GetNoCompleted();
// Description names the flags that are set, so the NONE script prints with empty parentheses.
Console.WriteLine($"Gateway pulled: {string.Join(", ", pulled.Select(s => $"'{s.Script}' ({s.Description})"))}");
foreach (var script in pulled)
{
    // SetResult stores the table as bytes and sets RowsCount, and then Response writes the entity
    // back under its gid.
    script.SetResult(Answer(script.Script));
    var response = await scripts.Response(script.Gid, script);
    Console.WriteLine($"Gateway answered '{script.Script}': {script.RowsCount} rows, {response.ModifiedCount} updated");
}

// First throws when no pulled script has NONE; here 'select * from items' has it. The tests expect
// collecting by gid to work once and to mark the script completed.
var byGid = await scripts.Result(pulled.First(s => s.ScriptFlags == GatewayFlags.NONE).Gid);
// Answer splits on spaces, so 'select * from items' gives 4 rows.
Console.WriteLine($"Collected by gid: {byGid?.RowsCount} rows, {byGid?.Result.Length} bytes");
// Only the OnyxGateway script, 'select * from orders', is expected here, also with 4 rows.
foreach (var result in await scripts.Result(GatewayFlags.OnyxGateway))
    Console.WriteLine($"Collected by OnyxGateway: {result.RowsCount} rows, {result.Result.Length} bytes");

// the legacy queue
IScriptRepository legacy = new Script1Repository(lid, client);
var legacyPublish = await legacy.PublishAsync(new ScriptEntityObsolete { Script = "select * from customers", ScriptFlags = GatewayFlags.OnyxGateway });
Console.WriteLine($"Legacy publish: {legacyPublish.Message}");
foreach (var data in legacy.GetNoCompleted())
{
    // The answer is a new entity that carries the pulled gid and script, and SetResult then fills
    // in its result.
    var answer = new ScriptEntityObsolete { Gid = data.Gid, Script = data.Script, ScriptFlags = GatewayFlags.OnyxGateway };
    answer.SetResult(Answer(data.Script));
    Console.WriteLine($"Legacy pulled '{data.Script}', answered: {await legacy.Response(data.Gid, answer)}");
    // The ?. guards against Result giving null, so a missing answer prints blanks.
    var result = await legacy.Result(data.Gid);
    Console.WriteLine($"Legacy collected: {result?.RowsCount} rows, {result?.Result.Length} bytes");
}

// what a gateway would read from its data storage: one row per word of the script
static DataTable Answer(string script)
{
    // Builds one string column with one row per word split on single spaces, so 'select * from
    // orders' gives the rows select, *, from and orders. Two spaces in a row would add an empty
    // word.
    var table = new DataTable();
    table.Columns.Add("Word", typeof(string));
    foreach (var word in script.Split(' '))
        table.Rows.Add(word);
    return table;
}
