/*
 * Holds one customer's stored tokens on top of the Bson base, one property per token kind, found
 * by type through reflection.
 */
using Module.DB.Mongo;
using ZENNOVEL.v1.Collections.Customers.Models;

namespace ZENNOVEL.v1.Collections.Customers.Entities;

public class TokensEntity : Bson
{
    public ShopifyTokenModel ShopifyToken { get; set; }
    public WaveTokenModel WaveToken { get; set; }
    public SboDiTokenModel SboDiToken { get; set; }
}
