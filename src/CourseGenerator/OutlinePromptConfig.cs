/*
 * Holds the settings used to ask a language model to improve one outline chapter: a system prompt,
 * a template with placeholders and connection settings, all stored as JSON in the local
 * application data folder. Load returns a fresh default instance whenever the file is missing or
 * cannot be read, and Save writes the whole object back, creating the folder if needed.
 * BuildPrompt fills the template for a single chapter. The two GetEffective methods choose the key
 * and endpoint, falling back to a stored key or a built-in address when the configured value is
 * empty.
 */
using System;
using System.IO;
using System.Text.Json;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    public class OutlinePromptConfig
    {
        private static string ConfigFilePath => 
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                "AcademicPaperAssistant", 
                "outline_prompt_config.json");
        
        // 加载配置
        public static OutlinePromptConfig Load()
        {
            try
            {
                if (File.Exists(ConfigFilePath))
                {
                    var json = File.ReadAllText(ConfigFilePath);
                    // A file containing JSON null still yields the defaults, and properties
                    // missing from the file keep their initializer values.
                    return JsonSerializer.Deserialize<OutlinePromptConfig>(json) ?? new OutlinePromptConfig();
                }
            }
            catch (Exception)
            {
                // 加载失败返回默认配置
            }
            
            return new OutlinePromptConfig();
        }
        
        // 获取有效的 API Key（优先使用配置文件，其次使用保存的 API Key）
        public string GetEffectiveApiKey()
        {
            // A non-empty key in this config wins; an empty one falls through to the key kept by
            // ConfigService.
            if (!string.IsNullOrEmpty(ApiConfig.ApiKey))
            {
                return ApiConfig.ApiKey;
            }
            try
            {
                // Blocks until the asynchronous lookup finishes; a null result or any exception
                // becomes an empty string, so callers get "" when no key is found.
                return ConfigService.GetDeepSeekApiKeyAsync().GetAwaiter().GetResult() ?? "";
            }
            catch
            {
                return "";
            }
        }

        // 获取有效的 API URL
        public string GetEffectiveApiUrl()
        {
            if (!string.IsNullOrEmpty(ApiConfig.ApiUrl))
            {
                return ApiConfig.ApiUrl;
            }
            // Used whenever ApiUrl is empty, which is its default value.
            return "https://api.deepseek.com/v1/chat/completions";
        }
        
        // 保存配置
        public void Save()
        {
            try
            {
                var directory = Path.GetDirectoryName(ConfigFilePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory!);
                }
                
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(this, options);
                File.WriteAllText(ConfigFilePath, json);
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        // 构建完整Prompt
        public string BuildPrompt(string title, string chapterNumber, string chapterTitle, 
            string chapterDescription, int wordTarget, string extraRequirements = "", string projectContext = "")
        {
            // Replacements run in order on the growing string, so a title that contains text like
            // {chapterTitle} is itself replaced by a later step. An empty projectContext or
            // extraRequirements removes its placeholder; otherwise the value gets a label, so
            // projectContext "X" becomes "项目背景：\nX\n\n", placed right before 当前章节. A placeholder
            // missing from a custom template is skipped.
            return OutlineOptimizationTemplate
                .Replace("{title}", title)
                .Replace("{projectContext}", string.IsNullOrEmpty(projectContext) ? "" : $"项目背景：\n{projectContext}\n\n")
                .Replace("{chapterNumber}", chapterNumber)
                .Replace("{chapterTitle}", chapterTitle)
                .Replace("{chapterDescription}", chapterDescription)
                .Replace("{wordTarget}", wordTarget.ToString())
                .Replace("{extraRequirements}", string.IsNullOrEmpty(extraRequirements) ? "" : $"附加要求：{extraRequirements}");
        }
        
        // 系统提示词
        public string SystemPrompt { get; set; } = "你是一个专业的学术论文写作专家，擅长设计逻辑严密、学术性强的大纲。请给出简洁、专业、有深度的章节描述。";
        
        // 大纲优化Prompt模板
        public string OutlineOptimizationTemplate { get; set; } = 
@"你是一位学术论文写作专家，正在为论文《{title}》设计大纲。

{projectContext}当前章节：{chapterNumber} {chapterTitle}
章节说明：{chapterDescription}
目标字数：{wordTarget}字

{extraRequirements}

请优化这个章节的结构和描述，使其更加合理和学术化。要求：
1. 描述简洁专业，200字以内
2. 突出学术价值和研究意义
3. 与论文整体逻辑保持一致
4. 直接输出优化后的描述，不要其他说明";
        
        // 大模型API配置
        public DeepSeekConfig ApiConfig { get; set; } = new DeepSeekConfig();
    }
    
    /// <summary>
    /// Connection settings for the model call; in this file only ApiUrl and ApiKey are read,
    /// through the GetEffective methods.
    /// </summary>
    public class DeepSeekConfig
    {
        // API地址
        public string ApiUrl { get; set; } = "";  // 留空则使用默认
        
        // API Key
        public string ApiKey { get; set; } = "";
        
        // 模型名称
        public string Model { get; set; } = "deepseek-v4-flash";
        
        // 温度参数
        public double Temperature { get; set; } = 0.7;
        
        // 最大Token
        public int MaxTokens { get; set; } = 1000;
        
        // 超时时间（秒）
        public int TimeoutSeconds { get; set; } = 60;
        
        // 流式输出
        public bool EnableStreaming { get; set; } = true;
        
        // 并发请求数
        public int ConcurrentRequests { get; set; } = 3;
    }
}
