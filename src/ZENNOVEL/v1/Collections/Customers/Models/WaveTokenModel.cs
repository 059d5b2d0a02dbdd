/*
 * Holds a Wave API key and secret with an expiration time, exposed as IWaveToken.
 */
using GARVANIA.Shared.Interfaces;

namespace ZENNOVEL.v1.Collections.Customers.Models;

public class WaveTokenModel : IWaveToken
{
    public string ApiKey { get; set; }
    public string ApiSecret { get; set; }
    public DateTime Expiration { get; set; }
}
