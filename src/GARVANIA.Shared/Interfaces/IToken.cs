/*
 * Empty marker that ISboDiToken, IShopifyToken and IWaveToken extend.
 */
namespace GARVANIA.Shared.Interfaces;

public interface IToken;
