/*
 * Joins two path parts with Path.Combine, where a rooted second part replaces the first.
 */
using System.IO;

namespace GameClient
{
    public static class FileUtils
    {
        public static string CombinePath(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }
    }
}
