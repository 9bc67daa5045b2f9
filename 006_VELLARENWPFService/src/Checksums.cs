/*
 * Maps four file names to fixed 64-character hex digest strings, kept in one static read-only
 * dictionary.
 */
namespace VELLAREN.WPF.Service;

internal static class Checksums
{
    /// <summary>
    /// Keys are plain file names without folders, and the comparer is the default case-sensitive
    /// one.
    /// </summary>
    public static readonly Dictionary<string, string> Resources = new Dictionary<string, string>
    {
        { "vellaren-openvpn.exe", "265f9b07a383bc58b36f10a6b9f6e7443c900fd8bd513462235dda4c0e5efb31" },
        { "openssl.exe", "9e906a0b5604018ab2f638c450e1660de9ae44e41412d0ce4cae6c10f7b9a12b" },
        { "fips.dll", "1c6f0953dc985623e4a40a7e680476d0ae0471e26797cf274613deba089e8d3c" },
        { "openssl.cnf", "3b9fc8792924b7296a615b1e14af43749b32c493abbe451a710b7ec19042acb5" }
    };
}
