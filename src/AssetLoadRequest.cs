/*
 * Three status flags of a load, writable only inside this assembly.
 */
namespace GameClient
{
    public class AssetLoadRequest
    {
        public bool IsRunning { get; internal set; }
        public bool IsSuccess { get; internal set; }
        public bool IsCancel { get; internal set; }
    }
}
