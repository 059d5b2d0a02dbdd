/*
 * Holds SboDi connection details: server names, login and database credentials, company database,
 * a trusted-connection flag, a numeric server type and an expiration time.
 */
using GARVANIA.Shared.Interfaces;

namespace ZENNOVEL.v1.Collections.Customers.Models;

public class SboDiTokenModel : ISboDiToken
{
    public int BoDataServerTypeEx { get; set; }
    public string SldServer { get; set; }
    public string Server { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string CompanyDb { get; set; }
    public string DbUser { get; set; }
    public bool UseTrusted { get; set; }
    public string DbPassword { get; set; }
    public DateTime Expiration { get; set; }
}
