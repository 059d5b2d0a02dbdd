/*
 * A marker interface extending IToken, with no members.
 */
namespace GARVANIA.Shared.Interfaces;

public interface ISboDiToken : IToken;
