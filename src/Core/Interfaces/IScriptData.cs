/*
 * Read-only view of a script: its Gid and text.
 */
namespace Core.Interfaces;

public interface IScriptData
{
    string Gid { get; }
    string Script { get; }
}
