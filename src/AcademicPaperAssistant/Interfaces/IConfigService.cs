/*
 * Exposes the static ConfigService through the IConfigService interface. Each member forwards its
 * arguments unchanged to the static method of the same name and returns that method's task or
 * result. The adapter holds no state, so every instance sees the same static ConfigService, and
 * ClearCache on any instance acts for all callers.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services
{
    public class ConfigServiceAdapter : IConfigService
    {
        public Task InitializeAsync() => ConfigService.InitializeAsync();
        public Task<Dictionary<string, ConfigService.ConfigItem>> GetConfigAsync(bool forceRefresh = false) =>
            ConfigService.GetConfigAsync(forceRefresh);
        /// <summary>
        /// The caller's default value is passed through as is, so the fallback used is whatever the
        /// caller supplies here.
        /// </summary>
        public Task<T> GetConfigValueAsync<T>(string key, T defaultValue = default!) =>
            ConfigService.GetConfigValueAsync(key, defaultValue);
        public Task<string> GetDeepSeekApiKeyAsync() => ConfigService.GetDeepSeekApiKeyAsync();
        public Task<string> GetOpenAiApiKeyAsync() => ConfigService.GetOpenAiApiKeyAsync();
        public Task<(string? apiKey, string? endpoint, string? deployment, string? version)> GetAzureOpenAiConfigAsync() =>
            ConfigService.GetAzureOpenAiConfigAsync();
        public Task<string> GetPromptAsync(string promptType) => ConfigService.GetPromptAsync(promptType);
        public Task<Dictionary<string, object>> GetPaperTemplateAsync(string templateType) =>
            ConfigService.GetPaperTemplateAsync(templateType);
        public void ClearCache() => ConfigService.ClearCache();
    }
}
