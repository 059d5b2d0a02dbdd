/*
 * Keeps integration scripts in a MongoDB collection and moves each one through a lifecycle marked
 * by its Completed and Result fields. PublishAsync inserts a script with neither field set, and
 * GetNoCompleted hands such scripts out and sets Completed to false. Response then writes a result
 * once, and either Result overload returns results that are not yet completed and sets Completed
 * to true. Most lookups match Lid by its first 18 characters, while PublishAsync and
 * RepublishAsync match Lid exactly.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Core.Interfaces;
using MongoDB.Bson;
using MongoDB.Driver;
using ZENNOVEL.v1.Collections.IntegrationFramework.Entities;
using ZENNOVEL.DTOs;
using Core.Enums;

namespace ZENNOVEL.Repositories;

public class IfScriptRepository
{
    private const string CollectionName = "if_db_scripts";
    private const string DatabaseName = "integration";
    private readonly IMongoCollection<ScriptEntity> _collection;


    private readonly string _lid;
    /// <summary>
    /// The database and collection are resolved once here, and every method shares them.
    /// </summary>
    public IfScriptRepository(string lid, IMongoClient client)
    {
        _lid = lid;
        var db = client.GetDatabase(DatabaseName);
        _collection = db.GetCollection<ScriptEntity>(CollectionName);
    }
    
    public async Task<Publish> PublishAsync(ScriptEntity script)
    {
        var overwritten = false;

        // This is an exact Lid and Gid match, unlike the prefix match built by
        // FilterHeaderDefinition.
        var filter =          Builders<ScriptEntity>.Filter.Eq(x=> x.Lid, _lid) & 
                              Builders<ScriptEntity>.Filter.Eq(x=> x.Gid, script.Gid);

        var entity = _collection.Find(filter).FirstOrDefault();

        if (entity is not null)
        {
            // A Completed value of null or false means the existing script is waiting or in
            // progress, so it is left alone. Only a completed script is deleted and replaced.
            if (entity.Completed is not true)
                return new Publish
                       {
                           Id = entity.Id, Gid = entity.Gid, IsPublished = false, Overwritten = false, Message = "The script gid exists and it's not completed"
                       };

            // delete the publish script
            await _collection.DeleteOneAsync(filter);
            overwritten = true;
        }

        // This check runs after an existing completed script has already been deleted.
        if (string.IsNullOrEmpty(script.Script))
            return new Publish
                   {
                       Id = "-1", IsPublished = false, Overwritten = false, Message = "Script is empty",
                       Error = true
                   };
       
        // Completed and Result are left unset, which is the state GetNoCompleted looks for.
        entity = new ScriptEntity
                 {
                     Lid          = _lid,
                     Gid          = script.Gid,
                     Script       = script.Script,
                     Parameters   = script.Parameters,
                     PageSize     = script.PageSize,
                     Persist      = script.Persist,
                     ScriptFlags  = script.ScriptFlags,
                 };

        // Id is read from the entity after the insert, for the Publish result.
        await _collection.InsertOneAsync(entity);
        
        return new Publish
               {
                   Id = entity.Id, 
                   Gid = script.Gid, 
                   IsPublished = true,
                   Overwritten = overwritten,
                   Message = "Script published",
               };
    }

    /// <summary>
    /// Response from the data storage
    /// </summary>
    public async Task<UpdateResult> Response(string gid, IScriptDataResult script)
    {
        // Requiring Result to be null makes only the first response for a gid apply. A later call
        // matches nothing and returns an UpdateResult whose ModifiedCount is 0.
        var filter = FilterHeaderDefinition(gid) & 
                     Builders<ScriptEntity>.Filter.Eq(x => x.Result, null);

        var update = UpdateScriptDefinition(LogMessage.Debug, "Response data")
                     .Set(e => e.Result, script.Result)
                     .Set(e => e.IsCompressed, script.IsCompressed)
                     .Set(e => e.RowsCount,  script.RowsCount)
                     .Set(e => e.HasPage, script.HasPage)
                     .Set(e => e.PageIndex, script.PageIndex)
                     .Set(e => e.Error, script.Error)
                     .Set(e => e.ErrorMessage, script.ErrorMessage);
             
        return await _collection.UpdateOneAsync(filter, update);
    }
    
    public async Task<ScriptEntity> Get(string gid)
    {
        var filter = FilterHeaderDefinition(gid);
        
        return await _collection.Find(filter).FirstOrDefaultAsync();
    }
    
    public async Task<IScriptDataResult[]> Result(GatewayFlags scriptFlags)
    {
        // BitsAnySet matches when the stored flags share at least one bit with the argument. For
        // example, an argument of 5 (binary 101) matches a stored 4 (binary 100) but not a stored
        // 2.
        var filter =  FilterHeaderDefinition() & 
                     Builders<ScriptEntity>.Filter.BitsAnySet(x => x.ScriptFlags, (long)scriptFlags) & 
                     Builders<ScriptEntity>.Filter.Ne(x => x.Result, null) & 
                     Builders<ScriptEntity>.Filter.Eq(x => x.Completed, false);
        
        var df = UpdateScriptDefinition(LogMessage.Debug, "Publish data requested and complete")
                 .Set(e => e.Completed, true);
                
        var scripts = await _collection.Find(filter).ToListAsync();
        if (scripts == null)
            return [];
        
        // Adding the read Ids to the filter limits the update to the documents returned here.
        // Anything matching the filter after the Find is left for a later call.
        await _collection.UpdateManyAsync(filter & Builders<ScriptEntity>.Filter.In(x => x.Id, scripts.Select(x => x.Id)), df);
        
        return scripts.ToArray();
    }

    public async Task<IScriptDataResult> Result(string gid)
    {
        var filter = FilterHeaderDefinition(gid) & 
                     Builders<ScriptEntity>.Filter.Ne(x=> x.Result, null) &
                     Builders<ScriptEntity>.Filter.Eq(x=> x.Completed, false);
        
        var entity = await _collection.Find(filter).FirstOrDefaultAsync();

        if (entity is null)
            return null;

        // A persistent script that returned no rows is closed and queued again instead of being
        // returned, so the caller gets null.
        if (entity.RowsCount == 0 && entity.Persist)
        {
            var df = UpdateScriptDefinition(LogMessage.Debug, "Last result is empty. Republishing the script.")
                     .Set(e => e.Completed, true);
            
            await _collection.UpdateOneAsync(filter, df);
            // The ReplaceOneResult is discarded. The replacement writes the log from the entity
            // read above, not the update just pushed.
            RepublishAsync(entity.Gid, entity);
            
            return null;
        }
        
        var update = UpdateScriptDefinition(LogMessage.Debug, "Publish data requested and complete")
                 .Set(e => e.Completed, true);
        
        await _collection.UpdateOneAsync(filter, update);

        return entity;
    }

    /// <summary>
    /// The Completed == null and Result == null pair selects freshly published scripts. Setting
    /// Completed to false then stops them from being handed out twice.
    /// </summary>
    public ScriptEntity[] GetNoCompleted()
    {
        var filter =
            Builders<ScriptEntity>.Filter.Regex("Lid", new BsonRegularExpression($"^{_lid.Substring(0, 18)}",
                "i")) &
            Builders<ScriptEntity>.Filter.Eq(x => x.Completed, null) &
            Builders<ScriptEntity>.Filter.Eq(x => x.Result, null);

        var scripts = _collection.Find(filter).ToList().ToArray();
        
        if (scripts.Length == 0)
            return [];
        
        var update = Builders<ScriptEntity>.Update
                                          .Set(doc => doc.Updated, DateTime.UtcNow)
                                          .Set(doc => doc.Completed, false)
                                          .Push(doc => doc.MessageLog,
                                              ScriptEntity.CreateLogMessage(LogMessage.Debug,
                                                  "Script sent for processing"));

        // The update is limited to the Ids already read, so the returned array and the updated
        // documents stay in step.
        _collection.UpdateMany(filter & Builders<ScriptEntity>.Filter.In(x => x.Id, scripts.Select(x => x.Id)), update);
      
        return scripts;
    }

    /// <summary>
    /// This runs synchronously despite its name. It resets the stored document so that Response can
    /// write a fresh result. Because Completed is set to false rather than null, GetNoCompleted
    /// will not pick the script up again.
    /// </summary>
    public ReplaceOneResult RepublishAsync(string gid, ScriptEntity scriptData)
    {
        var filter =
            Builders<ScriptEntity>.Filter.Eq(x => x.Lid, _lid) &
            Builders<ScriptEntity>.Filter.Eq(x => x.Gid, gid);
            
        var entity = _collection.Find(filter).FirstOrDefault();
        entity.Completed  = false; 
        entity.Result     = null; 
        // The value -1 for RowsCount and PageIndex marks that no result has been received yet.
        entity.RowsCount  = -1;
        entity.HasPage    = false; 
        entity.PageIndex  = -1;
        // Only the last ten log entries from scriptData are kept, which bounds how much the log
        // grows across republishes.
        entity.MessageLog = scriptData.MessageLog.TakeLast(10).ToList();
        entity.Updated    = DateTime.UtcNow;
        entity.Parameters = scriptData.Parameters;
        entity.TriggerAt  = scriptData.TriggerAt;
        
        // With IsUpsert set to false, nothing is inserted when the filter matches no document.
        return _collection.ReplaceOne(filter, entity, new ReplaceOptions() { IsUpsert = false }); 
    }
    
    /// <summary>
    /// Every lifecycle update stamps Updated and appends one log entry. Callers chain their own Set
    /// calls onto the result.
    /// </summary>
    private UpdateDefinition<ScriptEntity> UpdateScriptDefinition(LogMessage log, string message)
    {
        return Builders<ScriptEntity>.Update.Set(doc => doc.Updated, DateTime.UtcNow)
                                     .Push(doc => doc.MessageLog, ScriptEntity.CreateLogMessage(log, message));
    }
    
    private FilterDefinition<ScriptEntity> FilterHeaderDefinition(string gid)
    {
        return FilterHeaderDefinition() & Builders<ScriptEntity>.Filter.Eq(x => x.Gid, gid);
    }
    
    private FilterDefinition<ScriptEntity> FilterHeaderDefinition()
    {
        // The match is a case-insensitive prefix on the first 18 characters of _lid, so any Lid
        // that starts the same way also matches.
        return Builders<ScriptEntity>.Filter.Regex("Lid", new BsonRegularExpression($"^{_lid.Substring(0, 18)}", "i"));
    }
}
