/*
 * Stores script requests in a MongoDB collection and moves each one through a publish, respond and
 * collect cycle, with every query scoped to the lid given at construction. PublishAsync inserts a
 * new pending record per gid or, when that gid already exists and is completed, resets it through
 * RepublishAsync. GetNoCompleted hands out pending records that have no result yet, Response
 * writes the first result for a gid, and Result reads it back and marks the record completed.
 * Response, Result and GetNoCompleted also stamp Updated and append an entry to the record's
 * message log.
 */
using Core.Enums;
using Core.Interfaces;
using MongoDB.Driver;
using ZENNOVEL.DTOs;
using ZENNOVEL.v1.Collections.IntegrationFramework.Entities;

namespace ZENNOVEL.Repositories
{
    public class Script1Repository : IScriptRepository
    {
        private const string CollectionName = "query_request";
        private const string DatabaseName = "integration";

        private readonly IMongoCollection<ScriptEntityObsolete> _collection;
        /// <summary>
        /// Added to every filter and to each inserted record, so one instance only sees and creates
        /// records for this lid.
        /// </summary>
        private readonly string _lid;

        public Script1Repository(string lid, IMongoClient client)
        {
            _lid = lid;
            var database = client.GetDatabase(DatabaseName);
            _collection = database.GetCollection<ScriptEntityObsolete>(CollectionName);
        }

        public async Task<Publish> PublishAsync(ScriptEntityObsolete script)
        {
            // Busca pelo Id se existe algum registro igual ao do script
            var filter = Builders<ScriptEntityObsolete>.Filter.Eq(x => x.Lid, _lid) &
                         Builders<ScriptEntityObsolete>.Filter.Eq(x => x.Gid, script.Gid);
            // The existing record decides the outcome before the script text is checked, so an
            // empty script for a known gid still gets the non-error reply below.
            var entity = _collection.Find(filter).FirstOrDefault();

            if (entity != null)
            {
                // Only a completed record is reset for another run, using the new parameters; a
                // pending record is left untouched.
                if (entity.Completed == true)
                {
                    RepublishAsync(entity.Id!, script.Parameters);
                }

                // The same not-published reply is returned whether or not the record was just
                // reset.
                return new Publish
                {
                    Id = entity.Id,
                    IsPublished = false,
                    Overwritten = false,
                    Message = "Script is not completed status",
                };
            }

            if (string.IsNullOrEmpty(script.Script))
            {
                return new Publish
                {
                    Id = "",
                    IsPublished = false,
                    Overwritten = false,
                    Message = "Script is empty",
                    Error = true
                };
            }

            // New records start pending with no result and carry GatewayFlags.OnyxGateway, which
            // Result(GatewayFlags) can filter on.
            entity = new ScriptEntityObsolete
            {
                Lid = _lid,
                Gid = script.Gid,
                Script = script.Script,
                Parameters = script.Parameters,
                PageSize = script.PageSize,
                Persist = script.Persist,
                Completed = false,
                ScriptFlags = GatewayFlags.OnyxGateway
            };

            await _collection.InsertOneAsync(entity);

            return new Publish
            {
                Id = entity.Id,
                IsPublished = true,
                Overwritten = false,
                Message = "Script published"
            };
        }

        public async Task<bool> Response(string gid, IScriptDataResult script)
        {
            // Matching only while Result is null makes the first response win: a second call for
            // the same gid modifies nothing and returns false, as does a gid that was never
            // published.
            var filter = FilterHeaderDefinition(gid) & Builders<ScriptEntityObsolete>.Filter.Eq(x => x.Result, null);

            var update = UpdateScriptDefinition(LogMessage.Information, "Response data")
                .Set(e => e.Result, script.Result)
                .Set(e => e.IsCompressed, script.IsCompressed)
                .Set(e => e.RowsCount, script.RowsCount)
                .Set(e => e.HasPage, script.HasPage)
                .Set(e => e.PageIndex, script.PageIndex)
                .Set(e => e.Error, script.Error)
                .Set(e => e.ErrorMessage, script.ErrorMessage);

            var result = await _collection.UpdateOneAsync(filter, update);
            return result.ModifiedCount > 0;
        }

        public async Task<IScriptDataResult?> Result(string gid)
        {
            // Only records that already hold a result match; a missing or unanswered gid yields
            // null.
            var filter = FilterHeaderDefinition(gid) & Builders<ScriptEntityObsolete>.Filter.Ne(x => x.Result, null);
            var entity = await _collection.Find(filter).FirstOrDefaultAsync();

            if (entity == null) return null;

            // A persisted script whose last run returned zero rows is queued again instead of
            // returned: the log entry is written first, then RepublishAsync reloads the record,
            // keeps that entry when trimming, and sets Completed back to false.
            if (entity.RowsCount == 0 && entity.Persist)
            {
                var df = UpdateScriptDefinition(LogMessage.Information, "Last result is empty. Republishing the script.").Set(e => e.Completed, true);
                await _collection.UpdateOneAsync(filter, df);

                RepublishAsync(entity.Id!, entity.Parameters);

                return null;
            }

            var update = UpdateScriptDefinition(LogMessage.Information, "Publish data requested and complete").Set(e => e.Completed, true);
            await _collection.UpdateOneAsync(filter, update);

            // The entity was read before the update, so its Completed flag and log reflect the
            // earlier state.
            return entity;
        }


        public IScriptData[] GetNoCompleted()
        {
            // Pending means not completed and without a result; once Response stores a result the
            // record drops out of this set.
            var filter = Builders<ScriptEntityObsolete>.Filter.Eq(x => x.Lid, _lid) &
                         Builders<ScriptEntityObsolete>.Filter.Eq(x => x.Completed, false) &
                         Builders<ScriptEntityObsolete>.Filter.Eq(x => x.Result, null);

            var update = Builders<ScriptEntityObsolete>.Update
                .Set(doc => doc.Updated, DateTime.UtcNow)
                .Push(doc => doc.MessageLog, ScriptEntityObsolete.CreateLogMessage(LogMessage.Information, "Script sent for processing"));
            // Every call stamps all pending records and appends one more log entry to each, so a
            // record polled five times gains five entries until RepublishAsync trims the log.
            _collection.UpdateMany(filter, update);

            // The same filter is run again to return the records just stamped.
            return _collection.Find(filter).ToList().ToArray();
        }


        public async Task<IScriptDataResult?> Result(GatewayFlags gateway)
        {
            // Completed is not tested, so a record already collected can match again; when nothing
            // matches, an exception is thrown instead of returning null.
            var filter = FilterHeaderDefinition() & Builders<ScriptEntityObsolete>.Filter.Eq(x => x.ScriptFlags, gateway);
            filter &= Builders<ScriptEntityObsolete>.Filter.Ne(x => x.Result, null);

            var update = UpdateScriptDefinition(LogMessage.Information, "Publish data requested and complete").Set(e => e.Completed, true);
            var entity = await _collection.Find(filter).FirstOrDefaultAsync();

            if (entity == null)
            {
                throw new NullReferenceException("Gid not found or not completed");
            }

            await _collection.UpdateOneAsync(filter, update);

            return entity;
        }


        public async Task<ScriptEntityObsolete?> Get(string gid)
        {
            // Unlike Result, this matches whether or not a result exists and changes nothing.
            var filter = FilterHeaderDefinition(gid);
            return await _collection.Find(filter).FirstOrDefaultAsync();
        }


        /// <summary>
        /// Runs synchronously; the id must exist, because a missing record makes FirstOrDefault
        /// return null and the next line throws.
        /// </summary>
        public ReplaceOneResult RepublishAsync(string id, object? parameters)
        {
            var filter = Builders<ScriptEntityObsolete>.Filter.Eq(x => x.Id, id);
            var entity = _collection.Find(filter).FirstOrDefault();

            // Clearing the result puts the record back into the pending set that GetNoCompleted
            // returns.
            entity.Completed = false;
            entity.Result = null;
            entity.RowsCount = -1;
            entity.HasPage = false;
            entity.PageIndex = -1;

            // Push appends at the end, so this keeps the newest ten entries: a log of 14 entries
            // keeps entries 5 to 14.
            entity.MessageLog = entity.MessageLog.TakeLast(10).ToList();
            entity.Updated = DateTime.UtcNow;

            // Null keeps the stored parameters.
            if (parameters != null)
            {
                entity.Parameters = parameters;
            }

            // Without upsert, a record removed since the read is not recreated; the whole document
            // is replaced, so fields changed in between are overwritten.
            return _collection.ReplaceOne(filter, entity, new ReplaceOptions { IsUpsert = false });
        }

        /// <summary>
        /// Base update for status changes: stamps Updated in UTC and appends one log entry; callers
        /// chain further Set calls onto it.
        /// </summary>
        private UpdateDefinition<ScriptEntityObsolete> UpdateScriptDefinition(LogMessage log, string message)
        {
            return Builders<ScriptEntityObsolete>.Update
                .Set(doc => doc.Updated, DateTime.UtcNow)
                .Push(doc => doc.MessageLog, ScriptEntityObsolete.CreateLogMessage(log, message));
        }
        private FilterDefinition<ScriptEntityObsolete> FilterHeaderDefinition(string gid)
        {
            return Builders<ScriptEntityObsolete>.Filter.Eq(x => x.Lid, _lid) & Builders<ScriptEntityObsolete>.Filter.Eq(x => x.Gid, gid);
        }

        private FilterDefinition<ScriptEntityObsolete> FilterHeaderDefinition()
        {
            return Builders<ScriptEntityObsolete>.Filter.Eq(x => x.Lid, _lid);
        }
    }
}
