/*
 * Holds a version with current and total counts and sizes, all plain ints.
 */
namespace GameClient
{
    public class ResUpdate
    {
        public int Version { get; set; }
        public int CurNum { get; set; }
        public int TotalNum { get; set; }
        public int CurSize { get; set; }
        public int TotalSize { get; set; }
    }
}
