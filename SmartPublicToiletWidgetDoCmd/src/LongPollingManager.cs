/*
 * Runs one repeating HTTP request loop per name and lets that loop be stopped by its name. Add
 * stores a cancellation source under the name and starts LongPolling without awaiting it, so the
 * caller returns while the loop keeps running; Abort cancels the source and forgets it. Each round
 * sends GET when body is empty and a JSON POST otherwise. The response text reaches the callback
 * only for a success status and parseable JSON, and the loop then waits time milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SmartPublicToiletWidgetDoCmd
{
    internal class LongPollingManager
    {
        public void Add(string name, string api, string body, int time, Action<string> callback)
        {
            var cancelToken = new CancellationTokenSource();
            // Dictionary.Add throws for a name already present, so each name can run only one loop
            // at a time.
            m_cancelTokenMap.Add(name, cancelToken);
            LongPolling(api, body, time, callback, cancelToken);
        }

        public void Abort(string name)
        {
            CancellationTokenSource cancelToken;
            // Unknown names are ignored. Cancelling is noticed only at the loop's next check,
            // after the current request and delay finish.
            if (m_cancelTokenMap.TryGetValue(name, out cancelToken))
            {
                cancelToken.Cancel();
                m_cancelTokenMap.Remove(name);
            }
        }

        /// <summary>
        /// Failures of any kind are printed and the loop goes on, so an endpoint that is down is
        /// retried after the same delay.
        /// </summary>
        async Task LongPolling(string api, string body, int time, Action<string> callback, CancellationTokenSource cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    HttpResponseMessage response;
                    if (body == "") // 沒有 body，使用 Get
                    {
                        response = await m_httpClient.GetAsync(api);
                    }
                    else // 有 body,使用 Post
                    {
                        var content = new StringContent(body, Encoding.UTF8, "application/json");
                        response = await m_httpClient.PostAsync(api, content);
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        string json = await response.Content.ReadAsStringAsync();
                        // 驗證 json
                        if (IsValidJson(json))
                        {
                            callback.Invoke(json);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    Console.WriteLine("abort");
                }
                catch (Exception)
                {
                    Console.WriteLine("error");
                }

                // 設定接收下一封訊息的間隔時間
                await Task.Delay(time);
            }
        }

        /// <summary>
        /// Any JSON value that Newtonsoft accepts passes, including a bare number or a quoted
        /// string.
        /// </summary>
        static bool IsValidJson(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return false;
            }

            try
            {
                Newtonsoft.Json.JsonConvert.DeserializeObject<object>(str);
                return true;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return false;
            }
        }

        Dictionary<string, CancellationTokenSource> m_cancelTokenMap = new Dictionary<string, CancellationTokenSource>();
        HttpClient m_httpClient = new HttpClient();
    }
}
