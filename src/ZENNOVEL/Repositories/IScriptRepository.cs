/*
 * Declares the operations for publishing a script request per gid, storing its response, reading
 * the result back and listing requests still waiting to be processed.
 */
using Core.Interfaces;
using ZENNOVEL.DTOs;
using ZENNOVEL.v1.Collections.IntegrationFramework.Entities;

namespace ZENNOVEL.Repositories
{
    [Obsolete]
    public interface IScriptRepository
    {
        Task<Publish> PublishAsync(ScriptEntityObsolete script);
        Task<bool> Response(string gid, IScriptDataResult script);
        Task<IScriptDataResult?> Result(string gid);
        IScriptData[] GetNoCompleted();
    }
}
