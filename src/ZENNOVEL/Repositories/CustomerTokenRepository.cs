/*
 * Reads and writes one customer's token document in the customer_tokens collection of the
 * integration database, keyed by the lid given to the constructor. Each token kind is a property
 * of TokensEntity. The generic get and save methods use reflection to pick the property whose type
 * can hold the requested token type. Saving loads the current document, sets that one property and
 * upserts the whole document back.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;
using GARVANIA.Shared.Interfaces;
using ZENNOVEL.v1.Collections.Customers.Entities;

namespace ZENNOVEL.Repositories;

public class CustomerTokenRepository
{
    private const string CollectionName = "customer_tokens";
    private const string DatabaseName = "integration";

    private readonly IMongoCollection<TokensEntity> _collection;
    private readonly string _lid;

    public CustomerTokenRepository(string lid, IMongoClient client)
    {
        _lid = lid;
        var database = client.GetDatabase(DatabaseName);
        _collection = database.GetCollection<TokensEntity>(CollectionName);
    }

    /// <summary>
    /// With full set, only an exact lid match counts. Otherwise any stored Lid that starts with the
    /// first 18 characters of this lid matches, case-insensitively; the prefix is escaped so regex
    /// symbols match literally. A lid shorter than 18 characters makes Substring throw. The async
    /// query is blocked on with Result.
    /// </summary>
    public bool IsValidLid(bool full)
    {
        if (full) return _collection.Find(FilterHeaderDefinition()).AnyAsync().Result;

        var filter = Builders<TokensEntity>.Filter.Regex(
            "Lid", new BsonRegularExpression($"^{Regex.Escape(_lid.Substring(0, 18))}", "i")
        );

        return _collection.Find(filter).AnyAsync().Result;
    }

    public async Task<TToken> GetTokenAsync<TToken>() where TToken : IToken
    {
        var filter = FilterHeaderDefinition();

        var document = await _collection.Find(filter).FirstOrDefaultAsync();
        if (document is null)
            return default;

        // Takes whichever property GetProperties lists first whose type is assignable to TToken.
        // If no property fits, the result is default.
        var prop = typeof(TokensEntity).GetProperties()
            .FirstOrDefault(p => typeof(TToken).IsAssignableFrom(p.PropertyType));

        if (prop is null)
            return default;

        return (TToken)prop.GetValue(document);
    }

    public async Task<bool> SaveTokenAsync<TToken>(TToken token) where TToken : IToken
    {
        var filter = FilterHeaderDefinition();

        var entity = await _collection.Find(filter).FirstOrDefaultAsync();
        // An existing document is reused so the other token kinds on it survive the full-document
        // replace below; a new one starts with only the lid.
        if (entity is not null)
            entity.Updated = DateTimeOffset.UtcNow;
        else
            entity = new TokensEntity { Lid = _lid };


        var prop = typeof(TokensEntity)
            .GetProperties()
            .FirstOrDefault(p => typeof(TToken).IsAssignableFrom(p.PropertyType));

        if (prop is null)
            return false;

        prop.SetValue(entity, token);

        var update = await _collection.ReplaceOneAsync(
            filter,
            entity,
            new ReplaceOptions { IsUpsert = true }
        );

        // True only when the write was acknowledged and either an existing document was modified
        // or a new one was inserted.
        return update is { IsAcknowledged: true } and ({ ModifiedCount: > 0 } or { UpsertedId: not null });
    }

    private FilterDefinition<TokensEntity> FilterHeaderDefinition()
    {
        return Builders<TokensEntity>.Filter.Eq(x => x.Lid, _lid);
    }
}
