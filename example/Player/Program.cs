// The engine's part: sets Application's paths, puts GameMain on a GameObject and runs frames (about
// 60 a second) until stopped. Arguments: the data folder (Data) and the persistent folder (persistent).
using System.IO;
using System.Threading;
using GameClient;
using UnityEngine;

Application.dataPath = Path.GetFullPath(args.Length > 0 ? args[0] : "Data");
Application.streamingAssetsPath = Path.Combine(Application.dataPath, "StreamingAssets");
Application.persistentDataPath = Path.GetFullPath(args.Length > 1 ? args[1] : "persistent");

new GameObject().AddComponent<GameMain>();

while (true)
{
    MonoBehaviour.RunFrame();
    Thread.Sleep(16);
}
