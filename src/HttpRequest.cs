using UnityEngine;
using System;
using System.Collections;

namespace GameClient
{
    public static class HttpRequest
    {
        /// <summary>
        /// A GET of the url: onSuccess with the body, or onFail with the error text.
        /// </summary>
        public static IEnumerator CreateGetRequestCoroutine(string url, Action<byte[]> onSuccess, Action<string> onFail)
        {
            using (WWW www = new WWW(url))
            {
                yield return www;

                if (www.error == null)
                {
                    onSuccess(www.bytes);
                }
                else
                {
                    onFail(www.error);
                }
            }
        }
    }
}
