/*
 * Calls the platform backend over HTTP and unwraps its {code, msg, data} envelope. GetRawAsync and
 * PostRawAsync build the URL from ApiBaseUrl, attach the saved token and send through
 * HttpClientManager with a 30-second timeout. They then pass the response to ReadDataAsync, which
 * returns data or throws. The login token is a plain text file in the user's local application
 * data folder; SaveToken writes it, GetUserToken reads it and ClearToken deletes it.
 */
using System.Net.Http;
using System.Text.Json;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 平台后端 REST 客户端
    /// 返回格式 {code, msg, data}：code==1 返回 data，否则抛出 BackendApiException
    /// 地址由环境变量 ZENTEVEL_API_BASE 指定（默认 http://203.0.113.10:88/）
    /// </summary>
    public static class BackendApiClient
    {
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

        private static readonly string TokenPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AcademicPaperAssistant", "token.dat");

        /// <summary>平台网站根地址（以 / 结尾）</summary>
        public static string BaseUrl { get; } =
            (Environment.GetEnvironmentVariable("ZENTEVEL_API_BASE") is { Length: > 0 } env ? env : "http://203.0.113.10:88/")
                .TrimEnd('/') + "/";

        /// <summary>API 根地址</summary>
        public static string ApiBaseUrl => BaseUrl + "api/";

        /// <summary>
        /// This only checks that a non-empty token file exists; it does not ask the backend whether
        /// the token is still accepted.
        /// </summary>
        public static bool IsLoggedIn() => !string.IsNullOrEmpty(GetUserToken());

        public static string? GetUserToken()
        {
            try
            {
                // Surrounding whitespace is trimmed; a missing file or any read error gives null.
                return File.Exists(TokenPath) ? File.ReadAllText(TokenPath).Trim() : null;
            }
            catch { return null; }
        }

        public static void SaveToken(string token)
        {
            // The app-specific folder is created first because it may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
            File.WriteAllText(TokenPath, token);
        }

        public static void ClearToken()
        {
            try { if (File.Exists(TokenPath)) File.Delete(TokenPath); } catch { }
        }

        public static async Task<JsonElement?> GetRawAsync(string endpoint, bool requireAuth = true)
        {
            // With requireAuth false no token header is sent, even if a token is saved.
            using var response = await HttpClientManager.GetAsync(
                ApiBaseUrl + endpoint, requireAuth ? GetUserToken() : null, RequestTimeout);
            return await ReadDataAsync(response);
        }

        public static async Task<JsonElement?> PostRawAsync(string endpoint, object body)
        {
            using var response = await HttpClientManager.PostJsonAsync(
                ApiBaseUrl + endpoint, body, GetUserToken(), RequestTimeout);
            return await ReadDataAsync(response);
        }

        /// <summary>
        /// 发送后不关心结果（日志上报等），失败静默
        /// </summary>
        public static async Task PostFireAndForgetAsync(string endpoint, object body)
        {
            // Every exception is swallowed, including BackendApiException, parse errors and
            // timeouts.
            try { await PostRawAsync(endpoint, body); }
            catch { }
        }

        private static async Task<JsonElement?> ReadDataAsync(HttpResponseMessage response)
        {
            // The HTTP status is not checked here. Any body that parses as JSON is judged by its
            // code field, and only an unparsable body becomes an HttpRequestException carrying the
            // status.
            var text = await response.Content.ReadAsStringAsync();
            JsonDocument doc;
            try { doc = JsonDocument.Parse(text); }
            catch (JsonException)
            {
                throw new HttpRequestException($"服务器返回了无效数据（{(int)response.StatusCode}）");
            }

            using (doc)
            {
                var root = doc.RootElement;
                // A JSON body without a numeric code property throws from GetProperty or GetInt32
                // rather than as a BackendApiException.
                int code = root.GetProperty("code").GetInt32();
                if (code != 1)
                {
                    var msg = root.TryGetProperty("msg", out var m) ? m.GetString() : null;
                    throw new BackendApiException(code, string.IsNullOrEmpty(msg) ? $"请求失败（code={code}）" : msg);
                }
                if (root.TryGetProperty("data", out var data) && data.ValueKind != JsonValueKind.Null)
                    return data.Clone();
                return null;
            }
        }
    }

    /// <summary>
    /// 平台后端返回 code≠1 时抛出
    /// </summary>
    public class BackendApiException : Exception
    {
        public int Code { get; }

        public BackendApiException(int code, string message) : base(message)
        {
            Code = code;
        }
    }
}
