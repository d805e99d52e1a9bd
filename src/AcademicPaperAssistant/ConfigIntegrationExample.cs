/*
 * Shows how the configuration services feed AI text generation. Each generate or polish method
 * reads the API key, a named prompt template and the model settings through ConfigHelper, then
 * appends the caller's input to the template. It posts one user message to the DeepSeek chat
 * completions endpoint and returns the raw JSON response text. Success is logged through
 * LoggerService, and a failure is logged and rethrown to the caller. CheckConfigStatusAsync probes
 * each configuration piece in turn, catches errors from those probes and reports the outcome as a
 * ConfigStatus.
 */
using System;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 配置集成使用示例
    /// 展示如何将配置系统集成到现有代码中
    /// </summary>
    public class ConfigIntegrationExample
    {
        #region 选题生成功能示例

        /// <summary>
        /// 生成选题（集成示例）
        /// </summary>
        public static async Task<string> GenerateTopicExampleAsync(string keywords, string discipline)
        {
            // Any failure, including a non-success HTTP status, is logged under a task-specific
            // event name and then rethrown by the bare throw with its stack trace intact.
            try
            {
                // 1. 获取 API 密钥
                var apiKey = await ConfigHelper.GetApiKeyAsync();

                // 2. 获取提示词模板
                var promptTemplate = await ConfigHelper.GetPromptTemplateAsync("topic_selection");

                // 3. 构建完整提示词
                var fullPrompt = $"{promptTemplate}\n\n关键词：{keywords}\n学科：{discipline}\n\n请生成 5 个论文选题建议。";

                // 4. 获取 AI 模型配置
                var aiConfig = await ConfigHelper.GetAiModelConfigAsync();

                // 5. 调用 API（示例）
                using var httpClient = new System.Net.Http.HttpClient();
                // The key is sent as a bearer token on this client only; the client is disposed
                // when the method ends.
                httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");
                
                // Same request shape as CallDeepSeekApiAsync: model, one user message, and
                // temperature and max_tokens from the model config.
                var requestBody = System.Text.Json.JsonSerializer.Serialize(new
                {
                    model = aiConfig.Model,
                    messages = new[]
                    {
                        new { role = "user", content = fullPrompt }
                    },
                    temperature = aiConfig.Temperature,
                    max_tokens = aiConfig.MaxTokens
                });

                // No Timeout is set on this client, so the HttpClient default of 100 seconds
                // applies rather than the 60 seconds used in CallDeepSeekApiAsync.
                var response = await httpClient.PostAsync(
                    "https://api.deepseek.com/v1/chat/completions",
                    new System.Net.Http.StringContent(requestBody, System.Text.Encoding.UTF8, "application/json")
                );

                // The body is read before the status check so an error message can include the
                // server's reply.
                var responseText = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"API 调用失败：{response.StatusCode}, {responseText}");
                }

                // 6. 记录日志
                await LoggerService.LogAsync("topic_generated", $"选题生成成功，使用模型：{aiConfig.Model}", LogLevel.Info);

                // This is the full response JSON, not the generated text; callers must extract the
                // message content themselves.
                return responseText;
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("topic_generation_failed", ex);
                throw;
            }
        }

        #endregion

        #region 大纲生成功能示例

        /// <summary>
        /// 生成大纲（集成示例）
        /// </summary>
        public static async Task<string> GenerateOutlineExampleAsync(string topic, string templateType)
        {
            try
            {
                // 1. 获取 API 密钥
                var apiKey = await ConfigHelper.GetApiKeyAsync();

                // 2. 获取提示词模板
                var promptTemplate = await ConfigHelper.GetPromptTemplateAsync("outline_generation");

                // 3. 获取论文模板
                var paperTemplate = await ConfigHelper.GetPaperTemplateAsync(templateType);

                // 4. 构建完整提示词
                var sections = string.Join("、", paperTemplate.Sections);
                // Sections are joined with the Chinese enumeration comma, e.g. three sections
                // become "A、B、C".
                var fullPrompt = $"{promptTemplate}\n\n论文题目：{topic}\n\n请按照以下结构生成大纲：\n{sections}";

                // 5. 获取 AI 模型配置
                var aiConfig = await ConfigHelper.GetAiModelConfigAsync();

                // 6. 调用 API
                var result = await CallDeepSeekApiAsync(apiKey, fullPrompt, aiConfig);

                // 7. 记录日志
                await LoggerService.LogAsync("outline_generated", $"大纲生成成功，模板类型：{templateType}，章节数：{paperTemplate.Sections.Count}", LogLevel.Info);

                return result;
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("outline_generation_failed", ex);
                throw;
            }
        }

        #endregion

        #region 内容生成功能示例

        /// <summary>
        /// 生成章节内容（集成示例）
        /// </summary>
        public static async Task<string> GenerateContentExampleAsync(string section, string outline)
        {
            try
            {
                var apiKey = await ConfigHelper.GetApiKeyAsync();
                var promptTemplate = await ConfigHelper.GetPromptTemplateAsync("content_writing");
                var aiConfig = await ConfigHelper.GetAiModelConfigAsync();

                var fullPrompt = $"{promptTemplate}\n\n章节标题：{section}\n大纲内容：{outline}\n\n请撰写该章节的详细内容。";

                // Unlike GenerateTopicExampleAsync, this goes through CallDeepSeekApiAsync and so
                // gets its 60-second timeout.
                var result = await CallDeepSeekApiAsync(apiKey, fullPrompt, aiConfig);

                await LoggerService.LogAsync("content_generated", $"内容生成成功，章节：{section}", LogLevel.Info);

                return result;
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("content_generation_failed", ex);
                throw;
            }
        }

        #endregion

        #region 内容润色功能示例

        /// <summary>
        /// 润色内容（集成示例）
        /// </summary>
        public static async Task<string> PolishContentExampleAsync(string content)
        {
            try
            {
                var apiKey = await ConfigHelper.GetApiKeyAsync();
                var promptTemplate = await ConfigHelper.GetPromptTemplateAsync("content_polish");
                var aiConfig = await ConfigHelper.GetAiModelConfigAsync();

                var fullPrompt = $"{promptTemplate}\n\n原文：\n{content}\n\n请对以上内容进行润色优化。";

                var result = await CallDeepSeekApiAsync(apiKey, fullPrompt, aiConfig);

                await LoggerService.LogAsync("content_polished", "内容润色成功", LogLevel.Info);

                return result;
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("content_polish_failed", ex);
                throw;
            }
        }

        #endregion

        #region 通用 API 调用方法

        /// <summary>
        /// 调用 DeepSeek API（通用方法）
        /// </summary>
        private static async Task<string> CallDeepSeekApiAsync(
            string apiKey,
            string prompt,
            AiModelConfig config)
        {
            // A new client per call; Timeout must be set before the first request, and an expired
            // timeout surfaces as TaskCanceledException.
            using var httpClient = new System.Net.Http.HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(60);
            httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");

            var requestBody = System.Text.Json.JsonSerializer.Serialize(new
            {
                model = config.Model,
                messages = new[]
                {
                    new { role = "user", content = prompt }
                },
                temperature = config.Temperature,
                max_tokens = config.MaxTokens
            });

            var response = await httpClient.PostAsync(
                "https://api.deepseek.com/v1/chat/completions",
                new System.Net.Http.StringContent(requestBody, System.Text.Encoding.UTF8, "application/json")
            );

            var responseText = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // Throws a plain Exception carrying status and body; the public callers log it and
                // rethrow.
                throw new Exception($"API 调用失败：{response.StatusCode}, {responseText}");
            }

            return responseText;
        }

        #endregion

        #region 配置状态检查

        /// <summary>
        /// 检查配置状态（启动时调用）
        /// </summary>
        public static async Task<ConfigStatus> CheckConfigStatusAsync()
        {
            // All flags start false and ConfigCount at 0, so any probe that does not complete
            // leaves its value at that default.
            var status = new ConfigStatus();

            try
            {
                status.IsReady = await ConfigHelper.IsConfigReadyAsync();
                
                // The key probe has its own try so a missing or unreadable key only clears
                // HasApiKey while the remaining probes still run.
                try
                {
                    var apiKey = await ConfigHelper.GetApiKeyAsync();
                    status.HasApiKey = !string.IsNullOrEmpty(apiKey);
                }
                catch
                {
                    status.HasApiKey = false;
                }

                // Prompt availability is judged from the topic_selection template alone.
                var promptTemplate = await ConfigHelper.GetPromptTemplateAsync("topic_selection");
                status.HasPrompts = !string.IsNullOrEmpty(promptTemplate);

                // Template availability is judged from the undergraduate template having at least
                // one section.
                var paperTemplate = await ConfigHelper.GetPaperTemplateAsync("undergraduate");
                status.HasTemplates = paperTemplate != null && paperTemplate.Sections.Count > 0;

                var allConfig = await ConfigService.GetConfigAsync(false);
                status.ConfigCount = allConfig.Count;

                await LoggerService.LogAsync(
                    "config_status_checked",
                    $"配置状态：就绪={status.IsReady}, API Key={status.HasApiKey}, 提示词={status.HasPrompts}, 模板={status.HasTemplates}",
                    LogLevel.Info
                );
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("config_status_check_failed", ex);
                // Flags set before the failure keep their values; only IsReady is forced to false.
                status.IsReady = false;
            }

            return status;
        }

        #endregion
    }

    /// <summary>
    /// 配置状态信息
    /// </summary>
    public class ConfigStatus
    {
        public bool IsReady { get; set; }
        public bool HasApiKey { get; set; }
        public bool HasPrompts { get; set; }
        public bool HasTemplates { get; set; }
        /// <summary>
        /// Number of entries returned by ConfigService.GetConfigAsync(false).
        /// </summary>
        public int ConfigCount { get; set; }
    }
}
