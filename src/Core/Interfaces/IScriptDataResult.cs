/*
 * Read-only view of an answer: bytes, rows, paging and error state.
 */
namespace Core.Interfaces;

public interface IScriptDataResult
{
    byte[] Result { get; }
    bool IsCompressed { get; }
    int RowsCount { get; }
    bool HasPage { get; }
    int PageIndex { get; }
    bool Error { get; }
    string ErrorMessage { get; }
}
