/*
 * Keeps a list of connection profiles, a format version and the index of the last selected
 * profile; a new store starts at version 1.0 with an empty list.
 */
using System;
using System.Collections.Generic;
using VELLAREN.Core.Metadata;

namespace VELLAREN.Core.OpenVpn
{
    public class OvpnConnectionProfileStore
    {
        private const string PROFILE_FORMAT_VERSION = "1.0";
        /// <summary>
        /// -1 marks no selection, as no list index is negative.
        /// </summary>
        public const int DEFAULT_SELECTED_PROFILE_INDEX = -1;
        public string Version { get; set; }
        public List<OvpnConnectionProfile> ConnectionProfiles { get; set; }

        public int LastSelectedProfileIndex { get; set; }

        public OvpnConnectionProfileStore()
        {
            Version = PROFILE_FORMAT_VERSION;
            ConnectionProfiles = new List<OvpnConnectionProfile>();
            LastSelectedProfileIndex = DEFAULT_SELECTED_PROFILE_INDEX;
        }
    }
}
