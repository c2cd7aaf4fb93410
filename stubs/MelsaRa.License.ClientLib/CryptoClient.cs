// STAND-IN for the licence client library (see ClientLicense.cs): the key is kept and not used.

namespace MelsaRa.License.ClientLib.Crypto;

public static class CryptoClient
{
    /// <summary>The product's public key for licence answers.</summary>
    public static string PK { get; set; }
}
