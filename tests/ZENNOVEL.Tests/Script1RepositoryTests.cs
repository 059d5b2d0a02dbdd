/*
 * Tests the legacy Script1Repository, mostly through IScriptRepository. One test takes a script
 * from publish through pull, answer and collect, then republishes it with parameters and tries an
 * empty script. The other collects by gateway.
 */
using Core.Enums;
using ZENNOVEL.Repositories;
using ZENNOVEL.v1.Collections.IntegrationFramework.Entities;

namespace ZENNOVEL.Tests;

public class Script1RepositoryTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    [Fact]
    public async Task PublishedScript_IsPulledAnsweredCollectedAndRepublishedWithNewParameters_AndAnEmptyOneIsRefused()
    {
        var repository = new Script1Repository(MongoFixture.NewLid(), mongo.Client);
        IScriptRepository legacy = repository;
        Assert.True((await legacy.PublishAsync(new ScriptEntityObsolete { Script = "select 1", ScriptFlags = GatewayFlags.OnyxGateway })).IsPublished);

        var pulled = Assert.Single(legacy.GetNoCompleted());
        // The answer is a new entity carrying the pulled gid and script, and SetResult fills it
        // with a one-row table.
        var answer = new ScriptEntityObsolete { Gid = pulled.Gid, Script = pulled.Script, ScriptFlags = GatewayFlags.OnyxGateway };
        answer.SetResult(IfScriptRepositoryTests.Table(1));

        Assert.True(await legacy.Response(pulled.Gid, answer));
        Assert.Equal(answer.Result, (await legacy.Result(pulled.Gid)).Result);

        var parameters = new Dictionary<string, object> { ["top"] = 10 };
        // The same lid, script and flags are expected to reuse the gid, so Get(pulled.Gid) should
        // show the new parameters after republishing.
        await legacy.PublishAsync(new ScriptEntityObsolete { Script = "select 1", ScriptFlags = GatewayFlags.OnyxGateway, Parameters = parameters });
        Assert.Equal(parameters, (await repository.Get(pulled.Gid)).Parameters);
        Assert.True(await legacy.PublishAsync(new ScriptEntityObsolete { Script = "", ScriptFlags = GatewayFlags.OnyxGateway }) is { IsPublished: false, Error: true });
    }

    [Fact]
    public async Task ResultByGateway_ReturnsTheAnsweredScriptOfThatGateway_AndThrowsWhenNothingMatches()
    {
        var legacy = new Script1Repository(MongoFixture.NewLid(), mongo.Client);
        var script = new ScriptEntityObsolete { Script = "select 1", ScriptFlags = GatewayFlags.OnyxGateway };
        await legacy.PublishAsync(script);
        script.SetResult(IfScriptRepositoryTests.Table(1));
        await legacy.Response(script.Gid, script);

        Assert.Equal(script.Result, (await legacy.Result(GatewayFlags.OnyxGateway)).Result);
        // When nothing was published for NONE, the test expects a NullReferenceException rather
        // than null or an empty result, which differs from IfScriptRepository.
        await Assert.ThrowsAsync<NullReferenceException>(() => legacy.Result(GatewayFlags.NONE));
    }
}
