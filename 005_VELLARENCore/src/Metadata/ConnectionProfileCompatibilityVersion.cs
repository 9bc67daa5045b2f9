/*
 * String version tags for connection profile compatibility: MVP is "1" and SAML is "2".
 */
namespace VELLAREN.Core.Metadata
{
    public static class ConnectionProfileCompatibilityVersion
    {
        public const string MVP = "1";
        public const string SAML = "2";
    }
}
