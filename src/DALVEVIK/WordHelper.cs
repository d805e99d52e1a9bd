/*
 * Wraps ConfigService reads for the AI features: the API key, prompt templates, paper section
 * templates and model parameters, with failures logged through LoggerService. Prompt, template and
 * model lookups fall back to built-in defaults when the backend returns nothing or throws. A
 * missing API key or a failed refresh is logged and rethrown to the caller. PaperTemplate and
 * AiModelConfig are the plain result types.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 配置读取助手
    /// </summary>
    public static class ConfigHelper
    {
        /// <summary>
        /// 获取DeepSeek API Key
        /// </summary>
        public static async Task<string> GetApiKeyAsync()
        {
            try
            {
                // An empty key is logged at Info and then thrown; the catch below logs it again as
                // an error and rethrows it, so the log holds two entries for one failure.
                var apiKey = await ConfigService.GetDeepSeekApiKeyAsync();
                if (string.IsNullOrEmpty(apiKey))
                {
                    await LoggerService.LogAsync("config_api_key_empty", "API Key 未配置", LogLevel.Info);
                    throw new Exception("DeepSeek API Key 未配置，请联系管理员或在后台配置");
                }
                return apiKey;
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("get_api_key_failed", ex);
                throw;
            }
        }

        /// <summary>
        /// 获取提示词模板
        /// </summary>
        public static async Task<string> GetPromptTemplateAsync(string promptType)
        {
            try
            {
                // A null or empty prompt from the backend and any exception both lead to the
                // built-in prompt for that type.
                var prompt = await ConfigService.GetPromptAsync(promptType);
                if (string.IsNullOrEmpty(prompt))
                {
                    // 返回默认提示词（如果后台没有配置）
                    return GetDefaultPrompt(promptType);
                }
                return prompt;
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync($"get_prompt_{promptType}_failed", ex);
                return GetDefaultPrompt(promptType);
            }
        }

        /// <summary>
        /// 获取默认提示词
        /// </summary>
        private static string GetDefaultPrompt(string promptType)
        {
            // Four types have their own text; any other type gets the generic assistant sentence.
            return promptType switch
            {
                "topic_selection" => "你是一个学术研究助手，请根据用户提供的信息生成论文选题建议。",
                "outline_generation" => "你是一个学术论文大纲生成助手，请根据选题生成详细的论文大纲。",
                "content_writing" => "你是一个学术论文写作助手，请根据大纲生成论文内容。",
                "content_polish" => "你是一个学术论文润色助手，请优化和改进论文内容。",
                _ => "你是一个学术研究助手。"
            };
        }

        /// <summary>
        /// 获取论文模板
        /// </summary>
        public static async Task<PaperTemplate> GetPaperTemplateAsync(string templateType)
        {
            try
            {
                var template = await ConfigService.GetPaperTemplateAsync(templateType);
                // A null or empty dictionary counts as not configured and uses the built-in
                // section list; an exception thrown while parsing in ParseTemplate is also caught
                // below and falls back the same way.
                if (template == null || template.Count == 0)
                {
                    return GetDefaultTemplate(templateType);
                }
                return ParseTemplate(template);
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync($"get_template_{templateType}_failed", ex);
                return GetDefaultTemplate(templateType);
            }
        }

        /// <summary>
        /// The "sections" value is turned into a string and parsed as a JSON string array, such as
        /// ["摘要","引言"]; a missing "name" key gives 默认模板, and a missing "sections" key gives an
        /// empty list.
        /// </summary>
        private static PaperTemplate ParseTemplate(Dictionary<string, object> template)
        {
            return new PaperTemplate
            {
                Name = template.ContainsKey("name") ? template["name"].ToString() : "默认模板",
                Sections = template.ContainsKey("sections")
                    ? System.Text.Json.JsonSerializer.Deserialize<List<string>>(template["sections"].ToString())
                    : new List<string>()
            };
        }

        private static PaperTemplate GetDefaultTemplate(string templateType)
        {
            // Unknown types get the five-section generic list; Name is the type key followed by
            // 论文模板, for example graduate becomes graduate论文模板.
            var sections = templateType switch
            {
                "undergraduate" => new List<string> { "摘要", "引言", "文献综述", "研究方法", "结果分析", "结论", "参考文献" },
                "graduate" => new List<string> { "摘要", "引言", "文献综述", "理论框架", "研究设计", "实证分析", "结论与展望", "参考文献" },
                "doctoral" => new List<string> { "摘要", "引言", "文献综述", "理论基础", "研究设计与方法", "实证研究", "理论贡献", "结论与展望", "参考文献" },
                _ => new List<string> { "摘要", "引言", "正文", "结论", "参考文献" }
            };

            return new PaperTemplate
            {
                Name = templateType + "论文模板",
                Sections = sections
            };
        }

        /// <summary>
        /// 获取AI模型配置
        /// </summary>
        public static async Task<AiModelConfig> GetAiModelConfigAsync()
        {
            try
            {
                // Each value is read as a string with its own default; a non-numeric temperature
                // or token count falls back to 0.7 or 4000 on its own, while an exception from any
                // read returns all three defaults together.
                var model = await ConfigService.GetConfigValueAsync("ai_model_default", "deepseek-v4-flash");
                var temperature = await ConfigService.GetConfigValueAsync("ai_temperature", "0.7");
                var maxTokens = await ConfigService.GetConfigValueAsync("ai_max_tokens", "4000");

                return new AiModelConfig
                {
                    Model = model,
                    Temperature = double.TryParse(temperature, out var temp) ? temp : 0.7,
                    MaxTokens = int.TryParse(maxTokens, out var tokens) ? tokens : 4000
                };
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("get_ai_config_failed", ex);
                return new AiModelConfig
                {
                    Model = "deepseek-v4-flash",
                    Temperature = 0.7,
                    MaxTokens = 4000
                };
            }
        }

        /// <summary>
        /// 检查配置是否就绪
        /// </summary>
        public static async Task<bool> IsConfigReadyAsync()
        {
            try
            {
                // Ready means the call returns a non-null, non-empty collection; any exception
                // counts as not ready.
                var config = await ConfigService.GetConfigAsync(false);
                return config != null && config.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 刷新配置缓存
        /// </summary>
        public static async Task RefreshConfigAsync()
        {
            try
            {
                // The returned configuration is not used here; a failure is logged and rethrown to
                // the caller.
                await ConfigService.GetConfigAsync(true);
                await LoggerService.LogAsync("config_refreshed", "配置已刷新", LogLevel.Info);
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("config_refresh_failed", ex);
                throw;
            }
        }
    }

    /// <summary>
    /// 论文模板
    /// </summary>
    public class PaperTemplate
    {
        /// <summary>
        /// Neither property is initialised, so both stay null unless they are set; the two builders
        /// above set both.
        /// </summary>
        public string Name { get; set; }
        public List<string> Sections { get; set; }
    }

    /// <summary>
    /// AI模型配置
    /// </summary>
    public class AiModelConfig
    {
        public string Model { get; set; }
        public double Temperature { get; set; }
        public int MaxTokens { get; set; }
    }
}
