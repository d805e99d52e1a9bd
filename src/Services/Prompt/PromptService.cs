/*
 * Turns a named prompt template plus variable values into an AI provider request, sends it, and
 * logs the outcome. PromptService owns one provider and one PromptLoader. ExecuteAsync loads the
 * template, renders it with a model name, and forwards the request. TemplateManager is a static
 * front over a lazily created shared PromptLoader. It lists templates with their file timestamps,
 * checks that a template has a name, valid roles and non-empty messages, and remembers each file's
 * last-write time so it can report when a template changed after it was first seen.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Prompt
{
    /// <summary>
    /// Prompt 服务
    /// 
    /// 内置模型选择功能 - 使用 ApiSettings 中选定的模型
    /// </summary>
    public class PromptService
    {
        private readonly IAiProvider _provider;
        private readonly PromptLoader _loader;

        /// <summary>
        /// Both arguments may be null. The provider then comes from AiProviderFactory.Default and
        /// the loader is a new PromptLoader built with no arguments.
        /// </summary>
        public PromptService(IAiProvider? provider = null, PromptLoader? loader = null)
        {
            _provider = provider ?? AiProviderFactory.Default;
            _loader = loader ?? new PromptLoader();
        }

        /// <summary>
        /// 执行模板（带自动模型选择和日志）
        /// </summary>
        public async Task<AiResponse> ExecuteAsync(string templateName,
                                                   Dictionary<string, string> variables,
                                                   CancellationToken ct = default)
        {
            try
            {
                // Loading happens inside the try, so a missing or unreadable template is logged as
                // an exception and rethrown rather than returned as a failed response.
                var template = _loader.LoadTemplate(templateName);
                
                // 【统一配置】使用 SelectedModel，忽略模板中的硬编码 Model
                string model = ApiSettings.Load().GetSelectedModel();
                
                var request = _loader.Render(template, variables, model);
                var response = await _provider.SendAsync(request, ct);

                // A failed response is not turned into an exception; it is logged as a warning and
                // returned unchanged, so callers must check Success themselves.
                if (response.Success)
                {
                    await LoggerService.LogAsync("prompt_execute_success",
                                                $"模板 [{templateName}] 执行成功，消耗 Token: {response.TotalTokens}",
                                                LogLevel.Info);
                }
                else
                {
                    await LoggerService.LogAsync("prompt_execute_failed",
                                                $"模板 [{templateName}] 执行失败: {response.ErrorMessage}",
                                                LogLevel.Warning);
                }

                return response;
            }
            catch (System.Exception ex)
            {
                // Every exception from loading, rendering, reading settings or sending is logged
                // once, then rethrown with its original stack by the bare throw.
                await LoggerService.LogErrorAsync("prompt_execute_exception", ex);
                throw;
            }
        }

        /// <summary>
        /// 执行模板（指定临时模型）
        /// </summary>
        public async Task<AiResponse> ExecuteAsync(string templateName,
                                                   Dictionary<string, string> variables,
                                                   string? overrideModel,
                                                   CancellationToken ct = default)
        {
            // A null or empty override falls through to the settings-selected path. A non-empty
            // override skips settings, writes no log entries and lets exceptions propagate without
            // logging.
            if (!string.IsNullOrEmpty(overrideModel))
            {
                var template = _loader.LoadTemplate(templateName);
                var request = _loader.Render(template, variables, overrideModel);
                return await _provider.SendAsync(request, ct);
            }
            
            return await ExecuteAsync(templateName, variables, ct);
        }

        /// <summary>
        /// 获取原始加载器
        /// </summary>
        public PromptLoader GetLoader() => _loader;
    }

    /// <summary>
    /// Prompt 模板管理类（静态便捷入口）
    /// 
    /// 管理模板加载、列表、验证、版本检测。
    /// 作为 PromptLoader 的静态封装，方便直接调用。
    /// </summary>
    public static class TemplateManager
    {
        /// <summary>
        /// Shared by every static member; it stays null until Initialize runs, either explicitly or
        /// on the first GetLoader call.
        /// </summary>
        private static PromptLoader? _loader;

        /// <summary>
        /// 初始化加载器
        /// </summary>
        public static void Initialize(string? templatesDirectory = null)
        {
            // Calling this again replaces the loader, with the directory argument (possibly null)
            // passed straight through. The version cache is left as it is.
            _loader = new PromptLoader(templatesDirectory);
        }

        /// <summary>
        /// 获取加载器实例
        /// </summary>
        public static PromptLoader GetLoader()
        {
            // Lazy creation uses a null directory, so callers who need a specific folder must call
            // Initialize before any other member.
            if (_loader == null)
                Initialize();
            return _loader!;
        }

        /// <summary>
        /// 获取模板列表（简化信息）
        /// </summary>
        public static List<TemplateInfo> ListTemplates()
        {
            var loader = GetLoader();
            var names = loader.GetAvailableTemplates();
            var result = new List<TemplateInfo>();

            // Each template is loaded on its own, so one broken file yields an entry marked
            // invalid instead of aborting the whole list.
            foreach (var name in names)
            {
                try
                {
                    var template = loader.LoadTemplate(name);
                    // The timestamp is read from "<name>.json" in the loader's directory. When
                    // that file is absent, DateTime.MinValue stands for an unknown time.
                    var filePath = Path.Combine(loader.TemplatesDirectory, $"{name}.json");
                    var lastModified = File.Exists(filePath)
                        ? File.GetLastWriteTime(filePath)
                        : System.DateTime.MinValue;

                    result.Add(new TemplateInfo
                    {
                        Name = name,
                        DisplayName = template.Name,
                        Description = template.Description,
                        Model = template.Model,
                        LastModified = lastModified,
                        IsValid = true
                    });
                }
                catch (System.Exception ex)
                {
                    // The failure entry carries the exception message in Description, leaves Model
                    // empty and leaves LastModified at its default.
                    result.Add(new TemplateInfo
                    {
                        Name = name,
                        DisplayName = name,
                        Description = "加载失败: " + ex.Message,
                        IsValid = false
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// 验证模板格式是否正确
        /// </summary>
        public static bool ValidateTemplate(string templateName, out string errorMessage)
        {
            errorMessage = "";
            var loader = GetLoader();

            // The existence check comes first so a missing template gets its own message instead
            // of a load exception.
            if (!loader.TemplateExists(templateName))
            {
                errorMessage = $"模板不存在: {templateName}";
                return false;
            }

            try
            {
                var template = loader.LoadTemplate(templateName);

                // Checks run in order and the first failure wins. For example, a template with a
                // name but an empty messages list reports only the messages error.
                if (string.IsNullOrEmpty(template.Name))
                {
                    errorMessage = "模板缺少 name 字段";
                    return false;
                }

                if (template.Messages == null || template.Messages.Count == 0)
                {
                    errorMessage = "模板缺少 messages 或 messages 为空";
                    return false;
                }

                foreach (var msg in template.Messages)
                {
                    if (string.IsNullOrEmpty(msg.Role))
                    {
                        errorMessage = "消息缺少 role 字段";
                        return false;
                    }
                    // Role comparison is exact and case-sensitive, so "System" or "User" is
                    // rejected.
                    if (msg.Role != "system" && msg.Role != "user" && msg.Role != "assistant")
                    {
                        errorMessage = $"消息 role 无效: {msg.Role}，应为 system/user/assistant";
                        return false;
                    }
                    if (string.IsNullOrEmpty(msg.Content))
                    {
                        errorMessage = "消息 content 为空";
                        return false;
                    }
                }

                return true;
            }
            catch (System.Exception ex)
            {
                // Load or deserialization errors are reported through errorMessage rather than
                // thrown.
                errorMessage = $"验证失败: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// 模板版本检测缓存
        /// </summary>
        private static readonly Dictionary<string, System.DateTime> _templateLastModified = new();

        /// <summary>
        /// 是否有模板更新
        /// </summary>
        public static bool HasTemplateUpdated(string templateName)
        {
            var loader = GetLoader();
            // Unknown names, and names whose .json file is not on disk, report false and record
            // nothing.
            if (!loader.GetAvailableTemplates().Contains(templateName))
                return false;

            var filePath = Path.Combine(loader.TemplatesDirectory, $"{templateName}.json");
            if (!File.Exists(filePath))
                return false;

            var currentModified = File.GetLastWriteTime(filePath);

            // The first call for a name stores the file's current time and returns false. Later
            // calls compare against that stored time, which this method never updates. Example:
            // recorded at 10:00, file rewritten at 10:05, so every later call returns true until
            // RefreshCache clears the entry.
            if (_templateLastModified.TryGetValue(templateName, out var lastModified))
            {
                return currentModified > lastModified;
            }

            _templateLastModified[templateName] = currentModified;
            return false;
        }

        /// <summary>
        /// 刷新所有模板版本缓存
        /// </summary>
        public static void RefreshCache()
        {
            // After clearing, the next HasTemplateUpdated call for each name re-records the
            // baseline and returns false.
            _templateLastModified.Clear();
        }

        /// <summary>
        /// 模板信息
        /// </summary>
        public class TemplateInfo
        {
            /// <summary>
            /// Name is the lookup key used to build "&lt;name&gt;.json". DisplayName is the
            /// template's own name field, or the key again when loading failed.
            /// </summary>
            public string Name { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public string Description { get; set; } = "";
            public string Model { get; set; } = "";
            public System.DateTime LastModified { get; set; }
            public bool IsValid { get; set; }
        }
    }
}
