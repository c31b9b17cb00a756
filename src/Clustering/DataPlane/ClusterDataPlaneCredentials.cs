/*
 * Looks up the password for the configured data-plane username, first in the loaded user list and
 * then by deserializing the users JSON file from disk. It returns false whenever no non-empty
 * password is found.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalroTix.MQTT;
using TalroTix.Users;
using Newtonsoft.Json;

namespace TalroTix.Clustering.DataPlane
{
    /// <summary>
    /// Resolves the peer-to-peer data-plane credential.
    /// </summary>
    public static class ClusterDataPlaneCredentials
    {
        /// <summary>
        /// Returns true only with a non-empty password. On failure, username still holds the
        /// configured value and password stays null.
        /// </summary>
        public static bool TryResolve(ClusterConfiguration config, out string username, out string password)
        {
            username = config?.DataPlaneUsername;
            password = null;
            if (string.IsNullOrWhiteSpace(username)) return false;

            // Resolve through the loaded users list first, matching the username only.
            var lookupName = username;
            var match = MQTTUsers.GetUserByUsername(lookupName);
            if (match != null && !string.IsNullOrEmpty(match.Password))
            {
                password = match.Password;
                return true;
            }

            // Fall back to reading the users file straight off disk.
            var path = MQTTUsers.UsersFilePath ?? Config.MQTTConfig?.UsersFile;
            // The path the user list reports wins over the configured users file. A missing path
            // or missing file ends the lookup with false.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;

            // Any read or JSON error is caught and turned into false, so callers never see an
            // exception from the fallback.
            try
            {
                var users = JsonConvert.DeserializeObject<List<MQTTUser>>(File.ReadAllText(path));
                // Uses an exact, case-sensitive comparison on UserName and takes the first user
                // that matches.
                match = users?.FirstOrDefault(u => u.UserName == lookupName);
                if (match == null || string.IsNullOrEmpty(match.Password)) return false;

                password = match.Password;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
