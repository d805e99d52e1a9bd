using System.Text.Json.Serialization;

namespace AcademicPaperAssistant.Services.AI.Models
{
    /// <summary>
    /// AI 请求（SendAsync / SendStreamingAsync 的参数）
    /// </summary>
    public class AiRequest
    {
        public string Model { get; set; } = "";
        public List<AiMessage> Messages { get; set; } = new();
        public double Temperature { get; set; } = 0.7;
        public int MaxTokens { get; set; } = 4000;
        /// <summary>可选的 response_format（如 JSON 模式）</summary>
        public object? ResponseFormat { get; set; }
        /// <summary>扩展思考（仅 DeepSeek V4 读取）</summary>
        public ExtendedThinkingOptions? ExtendedThinking { get; set; }
    }

    /// <summary>
    /// 对话消息（按 OpenAI 格式序列化为小写 role / content）
    /// </summary>
    public class AiMessage
    {
        [JsonPropertyName("role")]
        public string Role { get; set; } = "user";

        [JsonPropertyName("content")]
        public string Content { get; set; } = "";
    }

    /// <summary>
    /// 扩展思考预算
    /// </summary>
    public class ExtendedThinkingOptions
    {
        public string Type { get; set; } = "enabled";
        public int BudgetTokens { get; set; }
    }

    /// <summary>
    /// AI 响应（流式调用时 Content 为空，文本经 onChunk 回调）
    /// </summary>
    public class AiResponse
    {
        public bool Success { get; set; }
        public string Content { get; set; } = "";
        public string? ErrorMessage { get; set; }
        public int TotalTokens { get; set; }
        public string? FinishReason { get; set; }
    }
}
