/*
 * Runs IfScriptRepository through a script's life on the in-memory test server: publish, the
 * gateway pulling with GetNoCompleted, answering with Response, and collecting with Result by gid
 * or by gateway. xUnit builds a new class instance for each test, so _scripts gets a fresh lid
 * each time and tests do not see each other's pending scripts.
 */
using System.Data;
using Core.Enums;
using ZENNOVEL.Repositories;
using ZENNOVEL.v1.Collections.IntegrationFramework.Entities;

namespace ZENNOVEL.Tests;

public class IfScriptRepositoryTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    private readonly IfScriptRepository _scripts = new(MongoFixture.NewLid(), mongo.Client);

    /// <summary>
    /// Kept internal so Script1RepositoryTests can reuse it. It makes one int column holding 0 to
    /// rows-1, so Table(2) has the rows 0 and 1.
    /// </summary>
    internal static DataTable Table(int rows)
    {
        var table = new DataTable();
        table.Columns.Add("Row", typeof(int));
        for (var i = 0; i < rows; i++)
            table.Rows.Add(i);
        return table;
    }

    /// <summary>
    /// The gateway pulls every pending script and answers each with a table of the given rows
    /// </summary>
    private async Task<ScriptEntity[]> Answer(int rows)
    {
        var pulled = _scripts.GetNoCompleted();
        foreach (var script in pulled)
        {
            script.SetResult(Table(rows));
            await _scripts.Response(script.Gid, script);
        }

        return pulled;
    }

    [Fact]
    public async Task Publish_NewGid_RefusesItWhileNotCompleted_OverwritesItOnceCompleted_AndRefusesAnEmptyScript()
    {
        var script = new ScriptEntity { Script = "select 1", ScriptFlags = GatewayFlags.OnyxGateway };

        var first = await _scripts.PublishAsync(script);
        // The same entity has the same lid, script and flags, so it has the same Gid, and the test
        // expects this publish to be refused while the script is pending.
        var again = await _scripts.PublishAsync(script);
        await Answer(1);
        // Collecting the result is what marks the script completed; without it the next publish
        // would be refused like the one above.
        await _scripts.Result(script.Gid);
        var completed = await _scripts.PublishAsync(script);
        var empty = await _scripts.PublishAsync(new ScriptEntity { Script = "", ScriptFlags = GatewayFlags.OnyxGateway });

        Assert.True(first.IsPublished);
        Assert.False(again.IsPublished);
        Assert.True(completed is { IsPublished: true, Overwritten: true });
        Assert.True(empty is { IsPublished: false, Error: true });
    }

    [Fact]
    public async Task Get_ReadsTheParametersBack()
    {
        var parameters = new Dictionary<string, object> { ["customer"] = "C-001", ["top"] = 10 };
        var publish = await _scripts.PublishAsync(new ScriptEntity { Script = "select 1", ScriptFlags = GatewayFlags.OnyxGateway, Parameters = parameters });

        Assert.Equal(parameters, (await _scripts.Get(publish.Gid)).Parameters);
    }

    [Fact]
    public async Task GetNoCompleted_HandsAScriptOverOnce_ToEveryLidOfTheSamePrefix()
    {
        var lid = MongoFixture.NewLid();
        var publish = await new IfScriptRepository(lid, mongo.Client).PublishAsync(new ScriptEntity { Script = "select 1", ScriptFlags = GatewayFlags.OnyxGateway });
        // A different lid that shares the first 18 characters is expected to receive the script.
        // The second pull is expected to be empty, and Get still shows the script as not
        // completed, with a log entry saying it was sent.
        var gateway = new IfScriptRepository(lid[..18] + "-gateway", mongo.Client);

        Assert.Equal([publish.Gid], gateway.GetNoCompleted().Select(s => s.Gid));
        Assert.Empty(gateway.GetNoCompleted());
        var sent = await gateway.Get(publish.Gid);
        Assert.False(sent.Completed);
        Assert.Contains(sent.MessageLog, m => m.Contains("Script sent for processing"));
    }

    [Fact]
    public async Task ResultByGid_ReturnsTheAnswerOnce_AndMarksItCompleted()
    {
        await _scripts.PublishAsync(new ScriptEntity { Script = "select 1", ScriptFlags = GatewayFlags.OnyxGateway });
        var answered = (await Answer(2)).Single();

        var result = await _scripts.Result(answered.Gid);

        Assert.Equal(2, result.RowsCount);
        Assert.Equal(answered.Result, result.Result);
        // A second collect gives null, so each answer is handed out only once.
        Assert.Null(await _scripts.Result(answered.Gid));
        Assert.True((await _scripts.Get(answered.Gid)).Completed);
    }

    [Fact]
    public async Task ResultByGid_RepublishesAPersistScriptAnsweredWithNoRows()
    {
        await _scripts.PublishAsync(new ScriptEntity { Script = "select 1", ScriptFlags = GatewayFlags.OnyxGateway, Persist = true });
        var answered = (await Answer(0)).Single();

        // For a Persist script answered with zero rows, the test expects null here and the script
        // to be put back as pending, with no result and RowsCount -1, so it can be pulled again.
        Assert.Null(await _scripts.Result(answered.Gid));
        var republished = await _scripts.Get(answered.Gid);
        Assert.True(republished is { Completed: false, Result: null, RowsCount: -1 });
    }

    [Fact]
    public async Task ResultByGateway_ReturnsTheAnsweredScriptsOfThatGatewayOnly()
    {
        var onyx = await _scripts.PublishAsync(new ScriptEntity { Script = "select 1", ScriptFlags = GatewayFlags.OnyxGateway });
        await _scripts.PublishAsync(new ScriptEntity { Script = "select 2", ScriptFlags = GatewayFlags.NONE });
        await Answer(1);

        var results = await _scripts.Result(GatewayFlags.OnyxGateway);

        // Both scripts were answered, but only the OnyxGateway one is expected back; the second
        // call is empty, so collecting by gateway also hands each answer out once.
        Assert.Equal([onyx.Gid], results.Cast<ScriptEntity>().Select(s => s.Gid));
        Assert.Empty(await _scripts.Result(GatewayFlags.OnyxGateway));
    }
}
