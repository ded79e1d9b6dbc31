using UnityEngine;
using System.IO;
using ICSharpCode.SharpZipLib.Checksum;

namespace GameClient
{
    public class AssetPathCache : Singleton<AssetPathCache>
    {
        /// <summary>
        /// The CRC-32 of the bundle's local copy as a decimal string; null when there is none.
        /// </summary>
        public string GetFileCrc(string bundleName)
        {
            string path = FileUtils.CombinePath(Application.persistentDataPath, bundleName);
            if (!File.Exists(path))
            {
                return null;
            }

            Crc32 crc = new Crc32();
            crc.Update(File.ReadAllBytes(path));
            return crc.Value.ToString();
        }
    }
}
