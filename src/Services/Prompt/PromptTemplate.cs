/*
 * Describes a prompt template read from JSON: descriptive metadata, sampling settings, and an
 * ordered list of role/content messages whose content may carry {{variable}} placeholders. It also
 * holds a response format kept as an untyped object. JSON fields map through camelCase
 * JsonPropertyName attributes, and fields the JSON omits keep the defaults set here, such as
 * temperature 0.1 and 4000 max tokens.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AcademicPaperAssistant.Services.Prompt
{
    /// <summary>
    /// Prompt 模板定义
    /// </summary>
    public class PromptTemplate
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("description")]
        public string Description { get; set; } = "";

        [JsonPropertyName("model")]
        public string Model { get; set; } = "deepseek-v4-flash";

        [JsonPropertyName("temperature")]
        public double Temperature { get; set; } = 0.1;

        [JsonPropertyName("maxTokens")]
        public int MaxTokens { get; set; } = 4000;

        [JsonPropertyName("messages")]
        public List<MessageTemplate> Messages { get; set; } = new();

        [JsonPropertyName("responseFormat")]
        public object? ResponseFormat { get; set; }
    }

    /// <summary>
    /// 消息模板定义（含 Jinja2 风格 {{variable}} 变量）
    /// </summary>
    public class MessageTemplate
    {
        /// <summary>system / user / assistant</summary>
        [JsonPropertyName("role")]
        public string Role { get; set; } = "user";

        /// <summary>消息内容（支持 {{variable}} 变量占位符）</summary>
        [JsonPropertyName("content")]
        public string Content { get; set; } = "";
    }
}
