/*
 * Sends requests from its helpers through one static HttpClient whose own timeout is disabled.
 * Each call's timeout instead comes from a CancellationTokenSource created in SendAsync. The GET
 * and POST helpers build the request, add a token header or bearer key when one is given, and
 * serialize bodies as UTF-8 JSON.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 共享 HttpClient 管理（避免频繁创建连接），每次调用单独指定超时
    /// </summary>
    public static class HttpClientManager
    {
        /// <summary>
        /// InfiniteTimeSpan turns off HttpClient's default 100-second limit, which would otherwise
        /// cut short calls given a longer per-call timeout.
        /// </summary>
        private static readonly HttpClient _client = new() { Timeout = Timeout.InfiniteTimeSpan };

        public static Task<HttpResponseMessage> GetAsync(string url, string? token, TimeSpan timeout)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            AddToken(request, token);
            // ResponseContentRead buffers the whole body before returning, so the timeout also
            // covers downloading it.
            return SendAsync(request, timeout, HttpCompletionOption.ResponseContentRead);
        }

        /// <summary>
        /// 下载用：只读取响应头，内容以流方式读取
        /// </summary>
        public static Task<HttpResponseMessage> GetStreamAsync(string url, TimeSpan timeout)
            => SendAsync(new HttpRequestMessage(HttpMethod.Get, url), timeout, HttpCompletionOption.ResponseHeadersRead);

        /// <summary>
        /// POST JSON，token 放在 token 请求头（平台后端）
        /// </summary>
        public static Task<HttpResponseMessage> PostJsonAsync(string url, object body, string? token, TimeSpan timeout)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent(body) };
            AddToken(request, token);
            return SendAsync(request, timeout, HttpCompletionOption.ResponseContentRead);
        }

        /// <summary>
        /// POST JSON，API Key 放在 Authorization: Bearer（AI 接口）
        /// </summary>
        public static Task<HttpResponseMessage> PostJsonWithBearerAsync(string url, object body, string apiKey, TimeSpan timeout)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent(body) };
            // An empty key sends no Authorization header. TryAddWithoutValidation skips header
            // format checks.
            if (!string.IsNullOrEmpty(apiKey))
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
            return SendAsync(request, timeout, HttpCompletionOption.ResponseContentRead);
        }

        public static Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, TimeSpan timeout,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            // 不释放：流式读取期间仍需按超时取消
            var cts = new CancellationTokenSource(timeout);
            return _client.SendAsync(request, completionOption, cts.Token);
        }

        private static void AddToken(HttpRequestMessage request, string? token)
        {
            // A null or empty token adds no header.
            if (!string.IsNullOrEmpty(token))
                request.Headers.TryAddWithoutValidation("token", token);
        }

        /// <summary>
        /// The body is serialized with default System.Text.Json options, so property names keep
        /// their C# casing.
        /// </summary>
        private static StringContent JsonContent(object body)
            => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
    }
}
