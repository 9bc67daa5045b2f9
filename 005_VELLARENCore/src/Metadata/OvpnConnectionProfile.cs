/*
 * Holds one OpenVPN connection profile as four plain strings, all filled by the constructor.
 */
namespace VELLAREN.Core.Metadata
{
    public class OvpnConnectionProfile
    {
        public string ProfileName { get; set; }
        public string OvpnConfigFilePath { get; set; }
        public string CvpnEndpointId { get; set; }
        public string CvpnEndpointRegion { get; set; }

        /// <summary>
        /// Stores each argument as given, with no null or empty checks; filePath lands in
        /// OvpnConfigFilePath.
        /// </summary>
        public OvpnConnectionProfile(string profileName, string filePath, string cvpnEndpointId, string cvpnEndpointRegion)
        {
            ProfileName = profileName;
            OvpnConfigFilePath = filePath;
            CvpnEndpointId = cvpnEndpointId;
            CvpnEndpointRegion = cvpnEndpointRegion;
        }
    }
}
