/*
 * Loads key-value settings from the backend config/list endpoint into a static dictionary cached
 * for 30 minutes, and reads typed values from it. GetConfigAsync holds a one-slot semaphore while
 * it checks and refills the cache, so concurrent callers wait and then reuse the same load.
 * GetConfigValueAsync and the key-specific getters build on it and fall back to defaults instead
 * of throwing. ClearCache resets the cache so the next read reloads.
 */
using System.Globalization;
using System.Text.Json;
using AcademicPaperAssistant.Helpers;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 平台配置服务：从后端 config/list 读取键值配置（平台 API Key、提示词、论文模板等）并缓存
    /// </summary>
    public static class ConfigService
    {
        /// <summary>
        /// 一条配置项（对象/数组类型的值保存为 JSON 文本）
        /// </summary>
        public class ConfigItem
        {
            public string Key { get; set; } = "";
            public string Value { get; set; } = "";
        }

        private static readonly TimeSpan CacheExpiration = TimeSpan.FromMinutes(30);
        private static readonly SemaphoreSlim _lock = new(1, 1);
        private static Dictionary<string, ConfigItem>? _cache;
        private static DateTime _lastLoadTime = DateTime.MinValue;

        /// <summary>
        /// 启动时预加载配置；后端不可用时只记录日志，不抛出
        /// </summary>
        public static async Task InitializeAsync()
        {
            try
            {
                // forceRefresh skips any cached copy and always asks the backend.
                var config = await GetConfigAsync(true);
                await LoggerService.LogAsync("config_init", $"已加载 {config.Count} 项平台配置", LogLevel.Info);
            }
            catch (Exception ex)
            {
                await LoggerService.LogAsync("config_init_failed", "平台配置加载失败: " + ex.Message, LogLevel.Warning);
            }
        }

        public static async Task<Dictionary<string, ConfigItem>> GetConfigAsync(bool forceRefresh = false)
        {
            await _lock.WaitAsync();
            try
            {
                // The cache is reused only within 30 minutes of the last successful load. A failed
                // request throws and leaves the previous cache and load time untouched.
                if (!forceRefresh && _cache != null && DateTime.Now - _lastLoadTime < CacheExpiration)
                    return _cache;

                var data = await BackendApiClient.GetRawAsync("config/list");
                var config = new Dictionary<string, ConfigItem>();
                // If data is null or not an object, an empty dictionary is cached and returned.
                if (data is { ValueKind: JsonValueKind.Object } obj)
                {
                    foreach (var prop in obj.EnumerateObject())
                    {
                        // String values are stored without quotes. Numbers, booleans, objects and
                        // arrays keep their raw JSON text, so 5 becomes "5" and true becomes
                        // "true".
                        config[prop.Name] = new ConfigItem
                        {
                            Key = prop.Name,
                            Value = prop.Value.ValueKind == JsonValueKind.String
                                ? prop.Value.GetString() ?? ""
                                : prop.Value.GetRawText()
                        };
                    }
                }
                _cache = config;
                _lastLoadTime = DateTime.Now;
                return config;
            }
            finally
            {
                _lock.Release();
            }
        }

        public static async Task<T> GetConfigValueAsync<T>(string key, T defaultValue = default!)
        {
            Dictionary<string, ConfigItem> config;
            // Any load failure, a missing key or an empty value yields defaultValue.
            try { config = await GetConfigAsync(); }
            catch { return defaultValue; }

            if (!config.TryGetValue(key, out var item) || string.IsNullOrEmpty(item.Value))
                return defaultValue;
            try
            {
                // Nullable targets convert to their underlying type. Text is parsed with the
                // invariant culture, so "0.5" becomes 0.5 whatever the system locale. Text that
                // cannot be converted gives defaultValue.
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)Convert.ChangeType(item.Value, type, CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static Task<string> GetDeepSeekApiKeyAsync() => GetConfigValueAsync("deepseek_api_key", "");

        public static Task<string> GetOpenAiApiKeyAsync() => GetConfigValueAsync("openai_api_key", "");

        public static async Task<(string ApiKey, string Endpoint, string Deployment, string ApiVersion)> GetAzureOpenAiConfigAsync()
        {
            // The four reads run one after another; after the first, they are served from the
            // cache.
            return (await GetConfigValueAsync("azure_openai_api_key", ""),
                    await GetConfigValueAsync("azure_openai_endpoint", ""),
                    await GetConfigValueAsync("azure_openai_deployment", ""),
                    await GetConfigValueAsync("azure_openai_api_version", "2024-02-15-preview"));
        }

        public static Task<string> GetPromptAsync(string type) => GetConfigValueAsync("prompt_" + type, "");

        /// <summary>
        /// 论文模板（name、sections 等；非字符串值为 JSON 文本）
        /// </summary>
        public static async Task<Dictionary<string, object>> GetPaperTemplateAsync(string type)
        {
            var result = new Dictionary<string, object>();
            var json = await GetConfigValueAsync("paper_template_" + type, "");
            if (string.IsNullOrEmpty(json)) return result;

            using var doc = JsonDocument.Parse(json);
            // Non-object JSON gives an empty dictionary. As in GetConfigAsync, nested values are
            // kept as raw JSON text.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                result[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                    ? prop.Value.GetString() ?? ""
                    : prop.Value.GetRawText();
            }
            return result;
        }

        /// <summary>
        /// 清除缓存（退出登录时调用）
        /// </summary>
        public static void ClearCache()
        {
            // The next GetConfigAsync finds no cache and reloads from the backend.
            _cache = null;
            _lastLoadTime = DateTime.MinValue;
        }
    }
}
