/*
 * Keeps one process-wide registry of AI providers, keyed by each provider's Name, and tracks which
 * one is the default. Register adds or replaces a provider by name. If no default exists yet,
 * Register makes that provider the default, so the first one registered becomes the default
 * without being asked. Get, IsRegistered, GetProviderNames and GetAvailableProviders read the
 * registry, and SetDefault switches the default to a provider already registered. Default throws
 * until a provider is registered, and Clear returns everything to that empty state.
 */
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.AI
{
    /// <summary>
    /// AI Provider 工厂
    /// 管理和注册所有可用的 Provider
    /// </summary>
    public static class AiProviderFactory
    {
        /// <summary>
        /// Keyed by provider.Name, so registering a second provider under the same name overwrites
        /// the first entry.
        /// </summary>
        private static readonly Dictionary<string, IAiProvider> _providers = new();
        /// <summary>
        /// Null until the first Register call; set again by Register or SetDefault and reset to
        /// null by Clear.
        /// </summary>
        private static IAiProvider? _defaultProvider;

        /// <summary>
        /// 是否已配置（已有默认 Provider）
        /// </summary>
        public static bool IsConfigured => _defaultProvider != null;

        /// <summary>
        /// 默认 Provider
        /// </summary>
        public static IAiProvider Default => _defaultProvider ?? throw new InvalidOperationException("未配置默认 AI Provider");

        /// <summary>
        /// 注册 Provider
        /// </summary>
        public static void Register(IAiProvider provider, bool isDefault = false)
        {
            if (provider == null)
                throw new ArgumentNullException(nameof(provider), "Provider 不能为空");

            _providers[provider.Name] = provider;
            
            // Example: Register(a) then Register(b) leaves a as the default, while Register(b,
            // true) makes b the default.
            if (isDefault || _defaultProvider == null)
                _defaultProvider = provider;
        }

        /// <summary>
        /// 获取指定名称的 Provider
        /// </summary>
        public static IAiProvider? Get(string name)
        {
            // An unknown name yields null instead of throwing.
            _providers.TryGetValue(name, out var provider);
            return provider;
        }

        /// <summary>
        /// 获取所有已注册的 Provider 名称
        /// </summary>
        public static IEnumerable<string> GetProviderNames()
        {
            // Returns the dictionary's live key collection, so later registrations show through
            // it.
            return _providers.Keys;
        }

        /// <summary>
        /// 检查是否已注册指定名称的 Provider
        /// </summary>
        public static bool IsRegistered(string name)
        {
            return _providers.ContainsKey(name);
        }

        /// <summary>
        /// 获取可用模型列表
        /// </summary>
        public static IEnumerable<(string Name, IReadOnlyList<string> Models, bool IsDefault)> GetAvailableProviders()
        {
            foreach (var kv in _providers)
            {
                // IsDefault compares by reference against the current default instance.
                yield return (kv.Key, kv.Value.SupportedModels, kv.Value == _defaultProvider);
            }
        }

        /// <summary>
        /// 切换默认 Provider
        /// </summary>
        public static bool SetDefault(string name)
        {
            // An unknown name leaves the current default unchanged and reports false.
            if (_providers.TryGetValue(name, out var provider))
            {
                _defaultProvider = provider;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 清空所有已注册的 Provider
        /// </summary>
        public static void Clear()
        {
            // Afterwards IsConfigured is false and Default throws until Register is called again.
            _providers.Clear();
            _defaultProvider = null;
        }
    }
}
