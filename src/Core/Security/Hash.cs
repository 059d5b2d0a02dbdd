using System.Security.Cryptography;
using System.Text;

namespace Core.Security;

public static class Hash
{
    /// <summary>
    /// Hex MD5 of the values, joined by '|'
    /// </summary>
    public static string Md5(object[] values)
    {
        // ["a|b"] and ["a", "b"] give the same hash because the values are joined by '|'.
        return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(string.Join("|", values))));
    }
}
