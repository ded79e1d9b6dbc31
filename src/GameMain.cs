/*
 * Registers itself with AppInterface in Awake, starts the SDK and script singletons in Start, and
 * ticks both each Update. It also runs a coroutine that updates resources before asking for the
 * scripts. The update polls ResDownloadMgr a frame at a time through the version, the file list,
 * the comparison and, when something is new, the downloads. A failed version or file-list fetch
 * ends only UpdateResource: the new version is not stored, but StartGame still calls
 * StartLoadScript.
 */
using UnityEngine;
using System.Collections;

namespace GameClient
{
    /// <summary>
    /// The start: updates the resources, then loads the scripts, and drives Lua each frame.
    /// </summary>
    public class GameMain : MonoBehaviour
    {
        void Awake()
        {
            // Awake runs before Start, so AppInterface is set before anything below starts a
            // coroutine.
            AppInterface.Init(this);
        }

        void Start()
        {
            Singleton<SdkHelper>.Instance.Start();
            Singleton<ScriptManager>.Instance.Init();

            StartCoroutine(StartGame());
        }

        void Update()
        {
            Singleton<ScriptManager>.Instance.OnUpdate();
            Singleton<SdkHelper>.Instance.Update();
        }

        private IEnumerator StartGame()
        {
            yield return UpdateResource();

            Singleton<ScriptManager>.Instance.StartLoadScript();
        }

        private IEnumerator UpdateResource()
        {
            ResDownloadMgr mgr = Singleton<ResDownloadMgr>.Instance;

            mgr.StartGetVersion();
            yield return WaitUntil(() => mgr.IsGetVersionFinish);

            if (!mgr.IsGetVersionSuccess)
            {
                Debug.LogFormat("GameMain: Get Version Fail!");
                yield break;
            }

            mgr.StartGetFileList();
            yield return WaitUntil(() => mgr.IsGetFileListFinish);

            if (!mgr.IsGetFileListSuccess)
            {
                Debug.LogFormat("GameMain: Get FileList Fail!");
                yield break;
            }

            mgr.StartCompareFileList();
            yield return WaitUntil(() => mgr.IsCompareFileListFinish);

            if (mgr.HasNewFileNeedDownload)
            {
                mgr.StartDownload(0);
                yield return WaitUntil(() => mgr.DownloadCurNum >= mgr.DownloadTotalNum);
            }

            mgr.SetCurVersion(mgr.NewVersion);
            Debug.LogFormat("GameMain: Resource Version {0}", mgr.NewVersion);
        }

        /// <summary>
        /// Yields once a frame until done is true; if done is already true, it ends with no wait.
        /// </summary>
        private static IEnumerator WaitUntil(System.Func<bool> done)
        {
            while (!done())
            {
                yield return null;
            }
        }
    }
}
