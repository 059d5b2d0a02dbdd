/*
 * Checks CustomerTokenRepository against the in-memory test server, using a fresh lid in each
 * test. A saved token reads back by its type, a later save of the same type replaces the earlier
 * one, and a type never saved gives null. IsValidLid is expected to find the lid only after
 * something has been stored.
 */
using ZENNOVEL.Repositories;
using ZENNOVEL.v1.Collections.Customers.Models;

namespace ZENNOVEL.Tests;

public class CustomerTokenRepositoryTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    [Fact]
    public async Task SaveToken_ReadsEachTypeBack_AndSavingAgainUpdates()
    {
        var tokens = new CustomerTokenRepository(MongoFixture.NewLid(), mongo.Client);

        Assert.True(await tokens.SaveTokenAsync(new ShopifyTokenModel { Name = "shop", Token = "first" }));
        Assert.True(await tokens.SaveTokenAsync(new WaveTokenModel { ApiKey = "key", ApiSecret = "secret" }));
        // This is the same type saved again. The read below expects "second", so the save replaces
        // the token rather than adding one.
        Assert.True(await tokens.SaveTokenAsync(new ShopifyTokenModel { Name = "shop", Token = "second" }));

        Assert.Equal("second", (await tokens.GetTokenAsync<ShopifyTokenModel>()).Token);
        Assert.Equal("secret", (await tokens.GetTokenAsync<WaveTokenModel>()).ApiSecret);
    }

    [Fact]
    public async Task GetToken_GivesNull_ForATypeNeverSaved_AndForALidWithNothingStored()
    {
        var tokens = new CustomerTokenRepository(MongoFixture.NewLid(), mongo.Client);
        await tokens.SaveTokenAsync(new ShopifyTokenModel { Token = "token" });

        Assert.Null(await tokens.GetTokenAsync<WaveTokenModel>());
        Assert.Null(await new CustomerTokenRepository(MongoFixture.NewLid(), mongo.Client).GetTokenAsync<ShopifyTokenModel>());
    }

    [Fact]
    public async Task IsValidLid_IsTrueForTheExactLid_AndForTheFirst18CharactersOnlyWhenNotFull()
    {
        var lid = MongoFixture.NewLid();
        var tokens = new CustomerTokenRepository(lid, mongo.Client);
        // sameStart shares only the first 18 characters and is lower-cased ("LID" becomes "lid").
        // Passing the check with false therefore means the 18-character check ignores case, while
        // the full check fails.
        var sameStart = new CustomerTokenRepository(lid[..18].ToLower() + "-other", mongo.Client);
        Assert.False(tokens.IsValidLid(true));
        Assert.False(sameStart.IsValidLid(false));

        await tokens.SaveTokenAsync(new WaveTokenModel { ApiKey = "key" });

        Assert.True(tokens.IsValidLid(true));
        Assert.True(sameStart.IsValidLid(false));
        Assert.False(sameStart.IsValidLid(true));
    }
}
