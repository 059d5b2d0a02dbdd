using Module.DB.Mongo;

namespace ZENNOVEL.v1.Collections.Customers.Entities;

public class TokensEntity : Bson
{
    public v1.Collections.Customers.Models.ShopifyTokenModel ShopifyToken { get; set; }
    public v1.Collections.Customers.Models.WaveTokenModel WaveToken { get; set; }
    public v1.Collections.Customers.Models.SboDiTokenModel SboDiToken { get; set; }
}
