using Core.Enums;
using ZENNOVEL.Repositories;
using ZENNOVEL.v1.Collections.IntegrationFramework.Entities;

namespace ZENNOVEL.Tests;

public class Script1RepositoryTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    [Fact]
    public async Task PublishedScript_IsPulledAnsweredAndCollected()
    {
        IScriptRepository legacy = new Script1Repository(MongoFixture.NewLid(), mongo.Client);
        Assert.True((await legacy.PublishAsync(new ScriptEntityObsolete { Script = "select 1", ScriptFlags = GatewayFlags.OnyxGateway })).IsPublished);

        var pulled = Assert.Single(legacy.GetNoCompleted());
        var answer = new ScriptEntityObsolete { Gid = pulled.Gid, Script = pulled.Script, ScriptFlags = GatewayFlags.OnyxGateway };
        answer.SetResult(IfScriptRepositoryTests.Table(1));

        Assert.True(await legacy.Response(pulled.Gid, answer));
        Assert.Equal(answer.Result, (await legacy.Result(pulled.Gid)).Result);
    }

    [Fact]
    public async Task ResultByGateway_ThrowsWhenNothingMatches()
    {
        var legacy = new Script1Repository(MongoFixture.NewLid(), mongo.Client);

        await Assert.ThrowsAsync<NullReferenceException>(() => legacy.Result(GatewayFlags.OnyxGateway));
    }
}
