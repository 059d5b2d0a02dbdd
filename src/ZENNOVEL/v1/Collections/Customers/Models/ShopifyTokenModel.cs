/*
 * Holds a Shopify token with its Gid, name and expiration time, exposed as IShopifyToken.
 */
using GARVANIA.Shared.Interfaces;

namespace ZENNOVEL.v1.Collections.Customers.Models;

public class ShopifyTokenModel : IShopifyToken
{
    public string Gid { get; set; }
    public string Name { get; set; }
    public string Token { get; set; }
    public DateTime Expiration { get; set; }
}
