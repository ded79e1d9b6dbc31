/*
 * Loads text assets from bundle files in the persistent folder and reports each asynchronous load
 * by a numeric request id. LoadAssetAsync records a request and starts a coroutine that waits one
 * frame, then loads the asset through the bundle cache and queues the id unless the request was
 * cancelled. Callers poll GetFinishRequest to learn which ids are done. Bundles stay cached by
 * name until RemoveBundleInfo drops them.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace GameClient
{
    /// <summary>
    /// Loads assets from the bundles' local copies in Application.persistentDataPath. A request is
    /// served a frame after it is made; its id then joins the queue of finished requests.
    /// </summary>
    public class AssetManager : Singleton<AssetManager>
    {
        private readonly string _manifestBundleName = "manifest.ab";

        /// <summary>
        /// Ids start at 1, so the -1 that GetFinishRequest returns never matches a real request.
        /// </summary>
        private int _lastReqId = 0;
        /// <summary>
        /// Entries are never removed, so GetAssetLoadRequest still works after an id has been
        /// dequeued.
        /// </summary>
        private Dictionary<int, AssetLoadRequest> _requests = new Dictionary<int, AssetLoadRequest>();
        private Queue<int> _finishReqIds = new Queue<int>();
        // Bundle Info: the loaded bundles by name
        private Dictionary<string, AssetBundle> _bundles = new Dictionary<string, AssetBundle>();

        public int LoadAssetAsync(string bundleName, string assetName)
        {
            int reqId = ++_lastReqId;
            AssetLoadRequest req = new AssetLoadRequest();
            req.IsRunning = true;
            _requests.Add(reqId, req);

            AppInterface.StartCoroutine(LoadAssetCoroutine(reqId, req, bundleName, assetName));
            return reqId;
        }

        private IEnumerator LoadAssetCoroutine(int reqId, AssetLoadRequest req, string bundleName, string assetName)
        {
            // Delays the load by one frame. A cancel made before that frame keeps the id out of
            // the finish queue.
            yield return null;

            req.IsRunning = false;
            if (!req.IsCancel)
            {
                // Success means the bundle file exists locally and LoadAsset returned a TextAsset.
                req.IsSuccess = (GetTextAsset(bundleName, assetName) != null);
                _finishReqIds.Enqueue(reqId);
            }
        }

        /// <summary>
        /// Takes the oldest finished request: its id and success, or -1 and false when there is none.
        /// </summary>
        public int GetFinishRequest(out bool success)
        {
            success = false;
            if (_finishReqIds.Count == 0)
            {
                return -1;
            }

            int reqId = _finishReqIds.Dequeue();
            success = _requests[reqId].IsSuccess;
            return reqId;
        }

        public AssetLoadRequest GetAssetLoadRequest(int reqId)
        {
            return _requests[reqId];
        }

        public void Unload(int reqId)
        {
            // Only marks the request. Once its coroutine has passed the yield, the id is already
            // queued and still reports success.
            _requests[reqId].IsCancel = true;
        }

        public void RemoveBundleInfo(string bundleName)
        {
            AssetBundle bundle = null;
            if (_bundles.TryGetValue(bundleName, out bundle))
            {
                bundle.Unload(false);
                _bundles.Remove(bundleName);
            }
        }

        public TextAsset GetTextAsset(string bundleName, string assetName)
        {
            AssetBundle bundle = LoadBundle(bundleName);
            return bundle == null ? null : bundle.LoadAsset<TextAsset>(assetName);
        }

        /// <summary>
        /// The bundle's dependencies from the manifest bundle's local copy; null when there is none.
        /// </summary>
        public List<string> GetDependency(string bundleName)
        {
            // The manifest is read from disk on every call and is not kept in _bundles.
            AssetBundle manifestBundle = AssetBundle.LoadFromFile(LocalPath(_manifestBundleName));
            if (manifestBundle == null)
            {
                return null;
            }

            return new List<string>(manifestBundle.LoadAsset<AssetBundleManifest>("AssetBundleManifest").GetAllDependencies(bundleName));
        }

        private AssetBundle LoadBundle(string bundleName)
        {
            AssetBundle bundle = null;
            if (!_bundles.TryGetValue(bundleName, out bundle))
            {
                // A missing file gives null, and null is not cached, so a later call retries the
                // file.
                bundle = AssetBundle.LoadFromFile(LocalPath(bundleName));
                if (bundle != null)
                {
                    _bundles.Add(bundleName, bundle);
                }
            }

            return bundle;
        }

        private string LocalPath(string bundleName)
        {
            return FileUtils.CombinePath(Application.persistentDataPath, bundleName);
        }
    }
}
