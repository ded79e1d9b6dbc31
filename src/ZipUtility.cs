using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace GameClient
{
    public static class ZipUtility
    {
        /// <summary>
        /// The first entry of a zip archive; null for bytes that are no zip.
        /// </summary>
        public static byte[] UnzipData(byte[] data)
        {
            try
            {
                using (ZipFile zipFile = CreateZipFile(data, null))
                {
                    return zipFile.Count > 0 ? GetUnzipData(zipFile, zipFile[0].Name, null) : null;
                }
            }
            catch (ZipException)
            {
                return null;
            }
        }

        public static ZipFile CreateZipFile(byte[] data, string password)
        {
            ZipFile zipFile = new ZipFile(new MemoryStream(data));
            zipFile.Password = password;
            return zipFile;
        }

        /// <summary>
        /// The bytes of the named entry; null when the archive has no such entry.
        /// </summary>
        public static byte[] GetUnzipData(ZipFile zipFile, string fileName, string password)
        {
            ZipEntry entry = zipFile.GetEntry(fileName);
            if (entry == null)
            {
                return null;
            }

            zipFile.Password = password;
            using (Stream stream = zipFile.GetInputStream(entry))
            {
                MemoryStream data = new MemoryStream();
                stream.CopyTo(data);
                return data.ToArray();
            }
        }
    }
}
