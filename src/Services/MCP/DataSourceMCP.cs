/*
 * Holds the outcome of a tool call: a success flag, a message, an optional data payload and the
 * tokens it consumed.
 */
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant.Services.MCP
{
    /// <summary>
    /// MCP 工具调用结果
    /// </summary>
    public class ToolCallResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public object? Data { get; set; }
        public int TokenUsed { get; set; }
    }
}
