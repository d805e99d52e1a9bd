using AcademicPaperAssistant.Services.AI;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// AI 去痕结果
/// </summary>
public class HumanizeResult
{
    /// <summary>
    /// 是否成功
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// 润色后的正文
    /// </summary>
    public string HumanizedText { get; set; } = string.Empty;

    /// <summary>
    /// 错误信息
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// 消耗 Token 数
    /// </summary>
    public int TokenCount { get; set; }

    /// <summary>
    /// 输入段的 AI 率分析结果
    /// </summary>
    public AiAnalysisResult? AnalysisResult { get; set; }

    /// <summary>
    /// 改写后的 AI 率分析结果
    /// </summary>
    public AiAnalysisResult? AfterAnalysisResult { get; set; }
}
