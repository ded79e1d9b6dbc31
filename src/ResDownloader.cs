/*
 * Start launches one endless coroutine per worker until there are _coroutineNum of them. Each
 * coroutine idles a frame at a time until AddDownloadTask fills its worker, then fetches, checks
 * and saves the file, clears the task and calls the finish callback with the bundle name and
 * result. AddDownloadTask throws NullReferenceException when no worker is idle, so check
 * IsFullWork first. AppInterface.Init must have run before Start.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Checksum;

namespace GameClient
{
    /// <summary>
    /// Downloads tasks in several coroutines at once. A file is written to its bundle's local copy
    /// only when its CRC-32 matches the task's.
    /// </summary>
    public class ResDownloader
    {
        /// <summary>
        /// A non-null _task marks the worker busy, and _www is set only while its fetch runs.
        /// </summary>
        private class Worker
        {
            public ResDownloadTask _task;
            public WWW _www;
            public int _reportedLength;
        }

        private readonly List<Worker> _workers = new List<Worker>();
        /// <summary>
        /// Lowering this hides the higher workers from GetIdleWorker, yet their coroutines keep
        /// running and finish any task they hold.
        /// </summary>
        private int _coroutineNum = 2;
        private Action<int, int> _receiveDataCallback = null;
        private Action<string, bool> _downloadFinishCallback = null;

        public void SetReceiveDataCallback(Action<int, int> callback)
        {
            _receiveDataCallback = callback;
        }

        public void SetDownloadFinishCallback(Action<string, bool> callback)
        {
            _downloadFinishCallback = callback;
        }

        public void Start()
        {
            while (_workers.Count < _coroutineNum)
            {
                Worker worker = new Worker();
                _workers.Add(worker);
                AppInterface.StartCoroutine(DownloadCoroutine(worker));
            }
        }

        public void SetCoroutineNum(int num)
        {
            _coroutineNum = num;
            Start();
        }

        public bool IsFullWork()
        {
            return GetIdleWorker() == null;
        }

        public void AddDownloadTask(ResDownloadTask task)
        {
            GetIdleWorker()._task = task;
        }

        private Worker GetIdleWorker()
        {
            for (int i = 0; i < _coroutineNum; ++i)
            {
                if (_workers[i]._task == null)
                {
                    return _workers[i];
                }
            }

            return null;
        }

        public void Update()
        {
            foreach (Worker worker in _workers)
            {
                if (worker._www != null)
                {
                    ReportData(worker);
                }
            }
        }

        private void ReportData(Worker worker)
        {
            // bytesDownloaded counts from the start of the fetch, so only the part since the last
            // report is passed on: readings of 3000 then 5000 report 3000, then 2000.
            int length = worker._www.bytesDownloaded - worker._reportedLength;
            worker._reportedLength += length;

            if (length > 0 && _receiveDataCallback != null)
            {
                _receiveDataCallback(length, worker._task._tag);
            }
        }

        private IEnumerator DownloadCoroutine(Worker worker)
        {
            while (true)
            {
                if (worker._task == null)
                {
                    yield return null;
                    continue;
                }

                ResDownloadTask task = worker._task;
                bool success = false;
                worker._reportedLength = 0;

                // _www is set inside the using, so Update can report progress while the fetch is
                // pending, and the WWW is disposed once the fetch ends.
                using (worker._www = new WWW(task._url))
                {
                    yield return worker._www;
                    // Reports the bytes received since the last Update, so the reports for one
                    // file add up to everything it received.
                    ReportData(worker);

                    if (worker._www.error == null)
                    {
                        Crc32 crc = new Crc32();
                        crc.Update(worker._www.bytes);
                        // The ulong _crc32 is cast to long to match the type of Crc32.Value; any
                        // 32-bit CRC keeps the same number.
                        success = (crc.Value == (long)task._crc32);
                    }

                    if (success)
                    {
                        string path = FileUtils.CombinePath(Application.persistentDataPath, task._bundleName);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllBytes(path, worker._www.bytes);
                    }
                    else
                    {
                        Debug.LogFormat("ResDownloader: Download {0} Fail: {1}", task._url, worker._www.error ?? "CRC Not Match");
                    }
                }

                // Cleared before the callback, so the callback already sees this worker idle and
                // may hand it the next task.
                worker._www = null;
                worker._task = null;

                if (_downloadFinishCallback != null)
                {
                    _downloadFinishCallback(task._bundleName, success);
                }
            }
        }
    }
}
