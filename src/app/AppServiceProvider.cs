/*
 * Keeps one process-wide dependency injection container in static fields. Initialize builds it
 * once from the default registrations, GetService and TryGetService resolve from it, and
 * RegisterAiProvider replaces it with a container that adds a given AI provider. GetService and
 * RegisterAiProvider throw before Initialize has run, while TryGetService returns null.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 全局 DI 启动入口
    /// 完成 ServiceCollection 的注册和容器构建
    /// </summary>
    public static class AppServiceProvider
    {
        private static IServiceProvider? _provider;
        private static ServiceCollection? _services;

        public static bool IsInitialized => _provider != null;

        /// <summary>
        /// 启动 DI 容器，应在程序启动早期调用
        /// </summary>
        public static void Initialize()
        {
            if (_provider != null)
                throw new InvalidOperationException("AppServiceProvider 已初始化，不能重复调用 Initialize()");

            _services = new ServiceCollection();
            RegisterDefaults(_services);
            _provider = _services.BuildServiceProvider();
        }

        /// <summary>
        /// 根据类型解析服务
        /// </summary>
        public static T GetService<T>() where T : notnull
        {
            if (_provider == null)
                throw new InvalidOperationException("AppServiceProvider 未初始化，请先调用 Initialize()");
            return _provider.GetRequiredService<T>()!;
        }

        /// <summary>
        /// 尝试解析服务（未注册时返回 null，不抛异常）
        /// </summary>
        public static T? TryGetService<T>() where T : class
        {
            if (_provider == null) return default;
            return _provider.GetService<T>();
        }

        /// <summary>
        /// 重新注册 AI 提供者并重建容器（用于动态配置变更）
        /// </summary>
        public static void RegisterAiProvider(IAiProvider provider)
        {
            if (_services == null || _provider == null)
                throw new InvalidOperationException("请先调用 Initialize()");

            _services = new ServiceCollection();
            RegisterDefaults(_services);
            // These are registered after RegisterDefaults, and the container returns the last
            // registration, so resolving IAiProvider gives this instance rather than the factory
            // default. The next line also lets callers resolve it by its own class.
            _services.AddSingleton(typeof(IAiProvider), provider);
            _services.AddSingleton(provider.GetType(), provider);
            // Singletons from the previous container are not carried over: the new container
            // creates them again on first request, and instances already handed out stay as they
            // were.
            _provider = _services.BuildServiceProvider();
        }

        private static void RegisterDefaults(IServiceCollection services)
        {
            services.AddSingleton<IConfigService, ConfigServiceAdapter>();
            services.AddSingleton<IPointsService, PointsServiceAdapter>();
            services.AddSingleton<ILoggerService, LoggerServiceAdapter>();
            // The factory runs on first resolution. PromptService gets the default provider only
            // if AiProviderFactory reports it configured at that moment, and null otherwise. It
            // never receives a provider passed to RegisterAiProvider.
            services.AddSingleton(_ => new PromptService(
                AiProviderFactory.IsConfigured ? AiProviderFactory.Default : null,
                new PromptLoader()));
            services.AddSingleton<IAiProvider>(_ => AiProviderFactory.Default);
        }
    }
}
