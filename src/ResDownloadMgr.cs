using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using SLua;
using ICSharpCode.SharpZipLib.Zip;

namespace GameClient
{
    public class ResDownloadMgr : Singleton<ResDownloadMgr>
    {
        public delegate void FileFinishDelegate(string bundlePath, bool isSuccess);

        private readonly int MaxRetryCount = 3;
        private int _getVersionRetryCount = 0;
        private byte[] _fileListData = null;
        public int _getFileListRetryCount = 0;

        // File Task List
        private List<ResDownloadTask> _taskList = new List<ResDownloadTask>();
        // File Task Map
        private Dictionary<string, ResDownloadTask> _taskMap = new Dictionary<string, ResDownloadTask>();
        // File Key List
        private List<string> _taskKeys = null;

        // Real Downloader, Multi Coroutine
        public ResDownloader _resDownloader { get; private set; }

        public int NewVersion { get; private set; }

        public bool IsGetVersionFinish { get; private set; }
        public bool IsGetVersionSuccess { get; private set; }

        public bool IsGetFileListFinish { get; private set; }
        public bool IsGetFileListSuccess { get; private set; }

        public bool IsCompareFileListFinish { get; private set; }
        public bool IsCompareFileListSuccess { get; private set; }

        public bool HasNewFileNeedDownload { get; private set; }

        [DoNotToLua()]
        public ResUpdate _resUpdateInfo = null;
        public ResUpdate ResUpdateInfo { get { return _resUpdateInfo; } }

        public int DataCurLength { get; private set; }
        public int DownloadCurLength { get; private set; }
        public int DownloadTotalLength { get; private set; }
        public int DownloadCurNum { get; private set; }
        public int DownloadTotalNum { get; private set; }

        private int _downloadTag = 0;
        private FileFinishDelegate _fileFinishCallback = null;


        public ResDownloadMgr()
        {
            _resUpdateInfo = new ResUpdate();
            _resUpdateInfo.CurSize = _resUpdateInfo.TotalSize = _resUpdateInfo.CurNum = _resUpdateInfo.TotalNum = _resUpdateInfo.Version = 0;

            // Create Downloader
            _resDownloader = new ResDownloader();
            _resDownloader.SetReceiveDataCallback(OnDownloadData);
            _resDownloader.SetDownloadFinishCallback(OnDownloadFinish);
            _resDownloader.Start();

            // OnUpdate Coroutine
            AppInterface.StartCoroutine(OnUpdate());
        }

        public static ResDownloadMgr GetInstance()
        {
            return Singleton<ResDownloadMgr>.Instance;
        }

        private IEnumerator OnUpdate()
        {
            while (true)
            {
                _resDownloader.Update();

                if (_taskList.Count > 0 && !_resDownloader.IsFullWork())
                {
                    int lastIndex = _taskList.Count - 1;

                    ResDownloadTask newTask = _taskList[lastIndex];
                    newTask._isDownloading = true;

                    _taskList.RemoveAt(lastIndex);
                    _resDownloader.AddDownloadTask(newTask);
                }

                yield return null;
            }
        }

        private void OnDownloadData(int length, int tag)
        {
            if (tag == _downloadTag)
            {
                DataCurLength += length;
            }
        }

        private void OnDownloadFinish(string bundleName, bool success)
        {
            // Find Task
            ResDownloadTask task = null;

            if (_taskMap.TryGetValue(bundleName, out task))
            {
                // Cancel Downloading
                task._isDownloading = false;

                if (task._tag == _downloadTag)
                {
                    DownloadCurNum++;
                    DownloadCurLength += task._fileSize;
                }
            }

            if (success)
            {
                // Update Progress
                if (_taskMap.ContainsKey(bundleName))
                {
                    _taskMap.Remove(bundleName);

                    _resUpdateInfo.CurNum++;
                    _resUpdateInfo.CurSize += task._fileSize;
                }

                if (bundleName == Singleton<ScriptManager>.Instance.ScriptBundleName)
                {
                    Singleton<ScriptManager>.Instance.PreloadScriptAsset();
                }
            }

            if (_fileFinishCallback != null)
            {
                _fileFinishCallback(bundleName, success);
            }
        }

        public int GetTotalDownloadLength()
        {
            int length = 0;

            foreach (var kv in _taskMap)
            {
                length += kv.Value._fileSize;
            }

            return length;
        }

        public int GetDownloadLengthByPriority(int priority)
        {
            int length = 0;

            foreach (var kv in _taskMap)
            {
                if (kv.Value._priority >= priority)
                {
                    length += kv.Value._fileSize;
                }
            }

            return length;
        }

        public void SetCurVersion(int version)
        {
            _resUpdateInfo.Version = version;
        }

        public void StartGetVersion()
        {
            _getVersionRetryCount = 0;

            IsGetVersionFinish = false;
            IsGetVersionSuccess = false;

            AppInterface.StartCoroutine(GetVersionCoroutine(1));
        }

        private IEnumerator GetVersionCoroutine(int delay)
        {
            yield return new WaitForSeconds(delay);

            string versionUrl = GameConfig.GetServerConfig("version_url");
#if UNITY_ANDROID
            versionUrl += "android/version";
#elif UNITY_IPHONE
            versionUrl += "ios/version";
#endif
            versionUrl = string.Format("{0}?n={1}", versionUrl, (DateTime.Now - DateTime.UnixEpoch).TotalMilliseconds);

            Debug.LogFormat("Version Url: {0}", versionUrl);

            yield return HttpRequest.CreateGetRequestCoroutine(versionUrl, OnGetResVersionSuccess, OnGetResVersionFail);
        }

        private void OnGetResVersionSuccess(byte[] versionData)
        {
            IsGetVersionFinish = true;

            string versionStr = System.Text.Encoding.UTF8.GetString(versionData);
            Debug.LogFormat("VersionStr: {0}", versionStr);

            int version = 0;

            if (int.TryParse(versionStr, out version))
            {
                NewVersion = version;
                IsGetVersionSuccess = true;
            }
            else
            {
                IsGetVersionSuccess = false;
            }
        }

        private void OnGetResVersionFail(string msg)
        {
            Debug.LogFormat("Get ResVersion Fail : {0}", msg);
            _getVersionRetryCount++;

            if (_getVersionRetryCount < MaxRetryCount)
            {
                AppInterface.StartCoroutine(GetVersionCoroutine(1));
            }
            else
            {
                IsGetVersionFinish = true;
                IsGetVersionSuccess = false;
            }
        }

        public void StartGetFileList()
        {
            _getFileListRetryCount = 0;
            _fileListData = null;

            IsGetFileListFinish = false;
            IsGetFileListSuccess = false;

            AppInterface.StartCoroutine(GetFileListCoroutine(1));
        }

        private IEnumerator GetFileListCoroutine(int delay)
        {
            yield return new WaitForSeconds(delay);

            string fileListUrl = GameConfig.GetServerConfig("res_url");
#if UNITY_ANDROID
            fileListUrl += "android/";
#elif UNITY_IPHONE
            fileListUrl += "ios/";
#endif
            fileListUrl += string.Format("filelist_{0}.db", NewVersion);

            yield return HttpRequest.CreateGetRequestCoroutine(fileListUrl, OnGetFileListSuccess, OnGetFileListFail);
        }

        private void OnGetFileListSuccess(byte[] fileListData)
        {
            byte[] data = ZipUtility.UnzipData(fileListData);

            if (data == null || data.Length == 0)
            {
                OnGetFileListFail("FileList Data Not Correct!");
                return;
            }

            _fileListData = data;

            IsGetFileListFinish = true;
            IsGetFileListSuccess = true;
        }

        private void OnGetFileListFail(string msg)
        {
            Debug.LogFormat("Get FileList Fail : {0}", msg);
            _getFileListRetryCount++;

            if (_getFileListRetryCount < MaxRetryCount)
            {
                AppInterface.StartCoroutine(GetFileListCoroutine(1));
            }
            else
            {
                IsGetFileListFinish = true;
                IsGetFileListSuccess = false;
            }
        }

        public void StartCompareFileList()
        {
            IsCompareFileListFinish = false;
            IsCompareFileListSuccess = false;
            HasNewFileNeedDownload = false;

            AppInterface.StartCoroutine(CompareFileListCoroutine());
        }

        private IEnumerator CompareFileListCoroutine()
        {
            if (_fileListData == null)
            {
                IsCompareFileListFinish = true;
                IsCompareFileListSuccess = false;
                yield break;
            }

            string resUrl = GameConfig.GetServerConfig("res_url");
#if UNITY_ANDROID
            resUrl += "android/";
#elif UNITY_IPHONE
            resUrl += "ios/";
#endif
            _taskMap = new Dictionary<string, ResDownloadTask>();

            int count = 0;

            using (StreamReader stream = new StreamReader(new MemoryStream(_fileListData)))
            {
                while (!stream.EndOfStream)
                {
                    var txt = stream.ReadLine();
                    if (!string.IsNullOrEmpty(txt))
                    {
                        string[] strs = txt.Split('|');

                        if (strs.Length == 5)
                        {
                            var crc = Singleton<AssetPathCache>.Instance.GetFileCrc(strs[0]);
                            if (crc != null && crc == strs[3])
                            {
                                continue;
                            }

                            ResDownloadTask task = new ResDownloadTask();
                            task._bundleName = strs[0];
                            task._filePath = strs[1];
                            task._url = resUrl + strs[1];
                            int.TryParse(strs[2], out task._fileSize);
                            ulong.TryParse(strs[3], out task._crc32);
                            int.TryParse(strs[4], out task._priority);
                            task._isDownloading = false;
                            task._tag = 0;

                            if (!_taskMap.ContainsKey(task._bundleName))
                            {
                                _taskMap.Add(task._bundleName, task);
                                _resUpdateInfo.TotalNum++;
                                _resUpdateInfo.TotalSize += task._fileSize;
                            }
                        }

                        if (++count > 1000)
                        {
                            count = 0;
                            yield return null;
                        }
                    }
                }
            }

            yield return null;

            _taskKeys = new List<string>(_taskMap.Keys);

            IsCompareFileListFinish = true;
            IsCompareFileListSuccess = true;
            HasNewFileNeedDownload = (_taskMap.Count > 0);
        }

        public void StartDownload(int priority)
        {
            _downloadTag++;
            DataCurLength = 0;

            DownloadCurLength = 0;
            DownloadCurNum = 0;
            DownloadTotalLength = 0;
            DownloadTotalNum = 0;
            _taskList.Clear();

            foreach (var kv in _taskMap)
            {
                if (!kv.Value._isDownloading && kv.Value._priority >= priority)
                {
                    DownloadTotalNum++;
                    DownloadTotalLength += kv.Value._fileSize;
                    kv.Value._tag = _downloadTag;
                    _taskList.Add(kv.Value);
                }
            }

            SortTaskByPriority();
        }

        private void SortTaskByPriority()
        {
            _taskList.Sort(delegate (ResDownloadTask a, ResDownloadTask b)
            {
                return a._priority.CompareTo(b._priority);
            });
        }

        public void SetCoroutineNum(int num)
        {
            if (_resDownloader != null)
            {
                _resDownloader.SetCoroutineNum(num);
            }
        }

        public void AddPriority(string bundleName, int priority)
        {
            ResDownloadTask task = null;

            if (_taskMap.TryGetValue(bundleName, out task))
            {
                task._priority += priority;
            }
        }

        public void AddPriorityByPath(string path, int priority)
        {
            if (_taskKeys == null)
            {
                return;
            }

            string key = null;
            List<string> deps = null;

            for (int i = 0; i < _taskKeys.Count; ++i)
            {
                key = _taskKeys[i];

                if (key.StartsWith(path) && _taskMap.ContainsKey(key))
                {
                    deps = Singleton<AssetManager>.Instance.GetDependency(key);

                    if (deps != null && deps.Count > 0)
                    {
                        for (int j = 0; j < deps.Count; ++j)
                        {
                            AddPriority(deps[j], priority);
                        }
                    }

                    AddPriority(key, priority);
                }
            }
        }

        public bool NeedDownload(string bundleName)
        {
            return _taskMap.ContainsKey(bundleName);
        }

        public void SetFileFinishCallback(FileFinishDelegate callback)
        {
            _fileFinishCallback = callback;
        }

        [DoNotToLua]
        public List<string> GetDownloadList()
        {
            List<string> keyList = new List<string>();

            foreach(var kv in _taskMap)
            {
                keyList.Add(kv.Key);
            }

            return keyList;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        [UnityEngine.Scripting.Preserve]
        public static int GetDownloadList(System.IntPtr l)
        {
            ResDownloadMgr mgr = (ResDownloadMgr)LuaObject.checkSelf(l);
            List<string> keyList = mgr.GetDownloadList();

            LuaObject.pushValue(l, true);
            LuaDLL.lua_newtable(l);

            for (int i = 0; i < keyList.Count; ++i)
            {
                LuaDLL.lua_pushinteger(l, i + 1);
                LuaDLL.lua_pushstring(l, keyList[i]);

                LuaDLL.lua_settable(l, -3);
            }

            return 2;
        }
    }
}
