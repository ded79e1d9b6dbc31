/*
 * One file to download; ResDownloader uses its url, bundle name, CRC-32 and tag.
 */
namespace GameClient
{
    public class ResDownloadTask
    {
        public string _bundleName;
        public string _filePath;
        public string _url;
        public int _fileSize;
        public ulong _crc32;
        public int _priority;
        public bool _isDownloading;
        public int _tag;
    }
}
