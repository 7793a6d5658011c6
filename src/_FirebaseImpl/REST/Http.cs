// HTTP requests of the REST back end (HttpClient); results are handed back on the main thread,
// from a coroutine, a frame after the response arrives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace _FirebaseImpl.REST
{
    public static class Http
    {
        public enum Methods { GET, PUT, PATCH, POST, DELETE }

        public class Result
        {
            public bool Success { get; set; }
            /// <summary>The response body (also for failures, e.g. {"error": "..."}).</summary>
            public string Text { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// One client is shared by every request and never disposed.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>urlParams (e.g. the identity toolkit's "key") are added to the URL.</summary>
        public static void Request(Methods method, string url, string body, IDictionary<string, string> urlParams,
            Action<Result> onComplete)
        {
            string query = HttpUtil.UrlParams(urlParams);
            // UrlParams always starts with "?", so when the URL already has a query it is turned
            // into "&". For example, "x?a=1" with {auth: t} becomes "x?a=1&auth=t".
            if (query.Length > 0 && url.Contains("?"))
                query = "&" + query.Substring(1);
            HttpLog.Debug(method + " " + url);
            // Send runs on a thread-pool thread, and Complete polls it once a frame from the
            // shared runner, so onComplete is always called on the main thread.
            var task = Task.Run(() => Send(new HttpMethod(method.ToString()), url + query, body));
            CoroutineRunner.Run(Complete(task, onComplete));
        }

        public static void RequestWithAuth(Methods method, string url, string body, string token, Action<Result> onComplete)
        {
            // A null or empty token sends no parameters at all; otherwise the token goes in the
            // URL as "auth", not in a header.
            Request(method, url, body,
                string.IsNullOrEmpty(token) ? null : new Dictionary<string, string> { { "auth", token } }, onComplete);
        }

        private static async Task<Result> Send(HttpMethod method, string url, string body)
        {
            try
            {
                using (var request = new HttpRequestMessage(method, url))
                {
                    // A null body sends no content at all, as GET and DELETE need; any other body
                    // is sent as UTF-8 "application/json".
                    if (body != null)
                        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    using (var response = await client.SendAsync(request))
                    {
                        // A non-success status still reads the body into Text. ErrorMessage is the
                        // code and reason, e.g. "404 Not Found".
                        return new Result
                        {
                            Success = response.IsSuccessStatusCode,
                            Text = await response.Content.ReadAsStringAsync(),
                            ErrorMessage = response.IsSuccessStatusCode ? null
                                : (int)response.StatusCode + " " + response.ReasonPhrase
                        };
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, such as a network failure, is turned into a failed Result with
                // Text left null. Because of this the task never faults.
                return new Result { Success = false, ErrorMessage = e.Message };
            }
        }

        private static IEnumerator Complete(Task<Result> task, Action<Result> onComplete)
        {
            while (!task.IsCompleted)
                yield return null;
            // Reading Result does not block here, since the loop above waited for completion.
            // Failures are logged even when there is no callback.
            if (!task.Result.Success)
                HttpLog.Warning("request failed: " + task.Result.ErrorMessage);
            if (onComplete != null)
                onComplete(task.Result);
        }
    }

    public static class HttpUtil
    {
        /// <summary>"?k1=v1&amp;k2=v2" with keys and values escaped; "" when there are none.</summary>
        public static string UrlParams(IDictionary<string, string> urlParams)
        {
            // For null or no parameters this returns "", so Request appends nothing.
            if (urlParams == null || urlParams.Count == 0)
                return "";
            return "?" + string.Join("&",
                urlParams.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        }
    }
}
