// Stand-in for the Unity engine's WWW: a GET over .NET's HttpClient, waited on in a coroutine.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's WWW, this stub has no isDone, progress or text.
    /// </summary>
    public class WWW : CustomYieldInstruction, IDisposable
    {
        private static readonly HttpClient _client = new HttpClient();
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private volatile bool _isDone;
        private volatile int _bytesDownloaded;

        public WWW(string url)
        {
            Task.Run(() => Get(url));
        }

        public string error { get; private set; }
        public byte[] bytes { get; private set; }
        public int bytesDownloaded { get { return _bytesDownloaded; } }

        public override bool keepWaiting { get { return !_isDone; } }

        private async Task Get(string url)
        {
            try
            {
                using (HttpResponseMessage response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _cancel.Token))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        error = string.Format("{0} {1}", (int)response.StatusCode, response.ReasonPhrase);
                        return;
                    }

                    Stream stream = await response.Content.ReadAsStreamAsync(_cancel.Token);
                    MemoryStream data = new MemoryStream();
                    byte[] buffer = new byte[16384];
                    int length;

                    while ((length = await stream.ReadAsync(buffer, 0, buffer.Length, _cancel.Token)) > 0)
                    {
                        data.Write(buffer, 0, length);
                        _bytesDownloaded += length;
                    }

                    bytes = data.ToArray();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            finally
            {
                _isDone = true;
            }
        }

        public void Dispose()
        {
            _cancel.Cancel();
        }
    }
}
