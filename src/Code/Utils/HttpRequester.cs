/*
 * Wraps one HttpClient for GET and POST calls that return the response body as a string, retrying
 * failures with exponential backoff, and offers a recursive key sort for LitJson data. Default
 * headers come from a JSON object string passed to the constructor, and every request URL gets a
 * utctime query parameter. Failures are not returned as values: after the last attempt or a
 * cancellation, the last exception is thrown to the caller.
 */
using System.Net.Http.Headers;
using System.Text;
using LitJson;

namespace Launcher.Code.Utils
{
    /// <summary>
    /// 网络请求
    /// </summary>
    public class HttpRequester : IDisposable
    {
        //POST请求执行器
        private readonly HttpClient m_HttpClient;
        //重试次数
        private readonly int m_RetryMaxCount;

        /// <summary>
        /// 用于发送Get和Post请求，失败时按指数间隔重试
        /// </summary>
        /// <param name="retryMaxCount">重试次数</param>
        /// <param name="timeout">超时时间(秒)</param>
        /// <param name="headers">请求头(json格式)</param>
        public HttpRequester(int retryMaxCount = 3, int timeout = 30, string headers = "")
        {
            // SocketsHttpHandler replaces pooled connections after five minutes, so a long-lived
            // requester picks up DNS changes.
            m_HttpClient = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) });
            //添加请求头
            AddRequestHeaders(headers);
            m_HttpClient.Timeout = TimeSpan.FromSeconds(timeout);
            m_RetryMaxCount = retryMaxCount;
        }

        public void Dispose()
        {
            m_HttpClient.Dispose();
        }

        /// <summary>
        /// 排序json字符串中的键（仅支持升序）
        /// </summary>
        /// <param name="data">输入的JSON数据</param>
        /// <returns>排序后的JSON数据</returns>
        public static JsonData SortJsonKeys(JsonData data)
        {
            // Object keys are ordered ordinally at every depth, so "b", "a", "B" becomes "B", "a",
            // "b". Arrays keep their element order, and primitives are returned as the same
            // instances rather than copies.
            if (data == null)
                return null;

            switch (data.GetJsonType())
            {
                case JsonType.Object:
                    // 处理对象：排序键并递归处理每个值
                    JsonData _sortedObject = new JsonData();
                    var _sortedKeys = data.Keys.OrderBy(k => k, StringComparer.Ordinal); // 升序排序
                    foreach (string key in _sortedKeys)
                    {
                        _sortedObject[key] = SortJsonKeys(data[key]);
                    }
                    return _sortedObject;

                case JsonType.Array:
                    // 处理数组：递归处理每个元素
                    JsonData _sortedArray = new JsonData();
                    // Marks the new node as an array, so an input array with no elements still
                    // yields an array.
                    _sortedArray.SetJsonType(JsonType.Array);
                    foreach (JsonData item in data)
                    {
                        _sortedArray.Add(SortJsonKeys(item));
                    }
                    return _sortedArray;

                default:
                    // 原始类型（字符串、数字、布尔值、null）直接返回
                    return data;
            }
        }

        /// <summary>
        /// Get请求
        /// </summary>
        /// <param name="url">请求链接</param>
        /// <returns>请求结果</returns>
        public async Task<string> GetAsync(string url, CancellationTokenSource cts = null)
        {
            // An empty URL throws instead of entering the retry loop.
            if (string.IsNullOrEmpty(url))
                throw new ArgumentNullException(nameof(url));
            bool _createCts = false;
            if (cts == null)
            {
                cts = CancellationTokenSourcePool.TakeCts();
                _createCts = true;
            }
            string _result = string.Empty;
            Exception? _exception = null;
            int _retryCount = 0;
            // With m_RetryMaxCount 3 there are up to four attempts, with waits of 1, 2 and 4
            // seconds between them.
            while (_retryCount <= m_RetryMaxCount)
            {
                _exception = null;
                try
                {
                    cts.Token.ThrowIfCancellationRequested();
                    using (var response = await m_HttpClient.GetAsync(GetUrl(url), cts.Token))
                    {
                        // A non-success status becomes an HttpRequestException, so it is retried
                        // like a network error.
                        response.EnsureSuccessStatusCode();
                        _result = await response.Content.ReadAsStringAsync(cts.Token);
                        break; // 成功时跳出循环
                    }
                }
                catch (OperationCanceledException cancelException) when (cts.IsCancellationRequested)
                {
                    // Only the caller's cancellation stops the loop at once. An
                    // OperationCanceledException from HttpClient's timeout leaves the token unset
                    // and is retried through the general catch.
                    _exception = cancelException;
                    break; // 取消时立即退出循环
                }
                catch (HttpRequestException requestException)
                {
                    _exception = requestException;
                }
                catch (Exception exception)
                {
                    _exception = exception;
                }
                if (_retryCount == m_RetryMaxCount)
                    break; // 达到最大重试次数退出循环
                try
                {
                    cts.Token.ThrowIfCancellationRequested();
                    await Task.Delay((int)(Math.Pow(2, _retryCount) * 1000), cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException cancelException)
                {
                    _exception = cancelException;
                    break; // 取消时立即退出循环
                }
                _retryCount++;
            }
            // The pooled source goes back before the exception is rethrown. Because _exception is
            // cleared at the start of each attempt, it holds only the final attempt's failure.
            if (_createCts)
                CancellationTokenSourcePool.ReturnCts(cts);
            if (_exception != null)
                throw _exception;
            return _result;
        }

        /// <summary>
        /// Post请求
        /// </summary>
        /// <param name="url">请求链接</param>
        /// <returns>请求结果</returns>
        public async Task<string> PostAsync(string url, string data, CancellationTokenSource cts)
        {
            if (string.IsNullOrEmpty(url))
                throw new ArgumentNullException(nameof(url));
            if (string.IsNullOrEmpty(data))
                throw new ArgumentNullException(nameof(data));
            bool _createCts = false;
            if (cts == null)
            {
                cts = CancellationTokenSourcePool.TakeCts();
                _createCts = true;
            }
            string _result = string.Empty;
            Exception? _exception = null;
            int _retryCount = 0;
            while (_retryCount <= m_RetryMaxCount)
            {
                _exception = null;
                try
                {
                    cts.Token.ThrowIfCancellationRequested();
                    // The body is sent as UTF-8 with media type application/json and is built anew
                    // on each attempt.
                    var contentObj = new StringContent(data, Encoding.UTF8, "application/json");
                    using (var response = await m_HttpClient.PostAsync(GetUrl(url), contentObj, cts.Token))
                    {
                        response.EnsureSuccessStatusCode();
                        _result = await response.Content.ReadAsStringAsync(cts.Token);
                        break; // 成功时跳出循环
                    }
                }
                catch (OperationCanceledException cancelException) when (cts.IsCancellationRequested)
                {
                    _exception = cancelException;
                    break; // 取消时立即退出循环
                }
                catch (HttpRequestException requestException)
                {
                    _exception = requestException;
                }
                catch (Exception exception)
                {
                    _exception = exception;
                }
                if (_retryCount == m_RetryMaxCount)
                    break; // 达到最大重试次数退出循环
                try
                {
                    cts.Token.ThrowIfCancellationRequested();
                    await Task.Delay((int)(Math.Pow(2, _retryCount) * 1000), cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException cancelException)
                {
                    _exception = cancelException;
                    break; // 取消时立即退出循环
                }
                _retryCount++;
            }
            if (_createCts)
                CancellationTokenSourcePool.ReturnCts(cts);
            if (_exception != null)
                throw _exception;
            return _result;
        }

        private static string GetUrl(string url)
        {
            // Appends the current Unix time in seconds, so "a/b?x=1" becomes
            // "a/b?x=1&utctime=<seconds>". Repeat requests therefore carry a different URL once a
            // second has passed.
            long _timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();
            if (url.Contains('?'))
                return url + "&utctime=" + _timestamp;
            else
                return url + "?utctime=" + _timestamp;
        }

        /// <summary>
        /// 添加请求头
        /// </summary>
        private void AddRequestHeaders(string headers)
        {
            if (string.IsNullOrEmpty(headers) || headers == "")
                return;
            HttpRequestHeaders _headers = m_HttpClient.DefaultRequestHeaders;
            // Headers must be a flat JSON object with string values, such as
            // {"Accept":"text/plain"}. Each pair goes into DefaultRequestHeaders and is sent with
            // every request.
            var data = JsonMapper.ToObject<JsonData>(headers);
            foreach (string key in data.Keys)
            {
                _headers.Add(key, (string)data[key]);
            }
        }
    }
}
