/*
 * Each lookup scans the named file from the top and splits every line at its first '=', so a value
 * may hold more '='. It returns the trimmed value of the first line whose trimmed key matches. A
 * missing file or key gives the default, which is null for server settings.
 */
using UnityEngine;
using System.IO;

namespace GameClient
{
    /// <summary>
    /// Settings: key=value lines of server_config.txt and client_config.txt under
    /// Application.streamingAssetsPath, read anew at each call.
    /// </summary>
    public static class GameConfig
    {
        public static string GetServerConfig(string key)
        {
            return GetConfig("server_config.txt", key, null);
        }

        public static string GetClientConfig(string key, string defaultValue)
        {
            return GetConfig("client_config.txt", key, defaultValue);
        }

        public static bool GetClientConfigBool(string key, bool defaultValue)
        {
            bool value;
            // bool.TryParse accepts only true or false in any letter case, so a missing key, "1"
            // or "yes" all give defaultValue.
            return bool.TryParse(GetClientConfig(key, null), out value) ? value : defaultValue;
        }

        private static string GetConfig(string fileName, string key, string defaultValue)
        {
            string path = FileUtils.CombinePath(Application.streamingAssetsPath, fileName);

            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] pair = line.Split('=', 2);
                    if (pair.Length == 2 && pair[0].Trim() == key)
                    {
                        return pair[1].Trim();
                    }
                }
            }

            return defaultValue;
        }
    }
}
