/*
 * Turns a paper text into an AI review report by truncating it, choosing a reviewer or researcher
 * template and running that template through PromptService. Inputs arrive by position as content,
 * paper type and mode. Empty input, a prompt-service failure or any exception comes back as a
 * failed ServiceResult. BuildReviewRequest applies the same truncation and template choice but
 * only renders the request without sending it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 智能评审服务
/// <para>用户输入论文文本，AI 一键出评审报告；支持评审与研究两种视角。</para>
/// </summary>
public class AcademicReviewService : IFeatureService
{
    public string FeatureId => "academic_review";

    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            // A null or absent first parameter ends up rejected by the whitespace check below,
            // while paperType defaults to 期刊 and mode defaults to reviewer when their entries are
            // absent or null.
            var content = parameters.Length > 0 ? parameters[0]?.ToString() : "";
            var paperType = parameters.Length > 1 ? parameters[1]?.ToString() ?? "期刊" : "期刊";
            var mode = parameters.Length > 2 ? parameters[2]?.ToString() ?? "reviewer" : "reviewer";

            if (string.IsNullOrWhiteSpace(content))
            {
                return ServiceResult.Fail("论文内容不能为空");
            }

            // 截断过长文本（避免超出模型窗口）
            var trimmed = content.Length > 60000 ? content.Substring(0, 60000) : content;

            // Only the exact string "researcher" selects the researcher template; any other mode,
            // such as "Researcher" or "editor", falls back to reviewer.
            var templateKey = mode == "researcher" ? "academic_review_researcher" : "academic_review_reviewer";
            var promptService = new PromptService();
            // Only the truncated content fills the template, under the key "content".
            var result = await promptService.ExecuteAsync(templateKey, new Dictionary<string, string>
            {
                ["content"] = trimmed
            });

            if (!result.Success)
            {
                return ServiceResult.Fail($"AI 评审失败: {result.ErrorMessage}");
            }

            // paperType is echoed back here but never reaches the prompt.
            return ServiceResult.Ok("评审完成", new
            {
                paperType,
                mode,
                report = result.Content,
                tokensUsed = result.TotalTokens
            });
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail($"评审失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 同步构造请求（方便上层自行异步处理）
    /// </summary>
    public static AiRequest BuildReviewRequest(string content, string mode = "reviewer")
    {
        // Uses the same 60000-character cap and key choice as ExecuteAsync, so both paths render
        // the same template input; for example, a 75000-character text is cut to its first 60000
        // characters.
        var trimmed = content.Length > 60000 ? content.Substring(0, 60000) : content;
        var templateKey = mode == "researcher" ? "academic_review_researcher" : "academic_review_reviewer";

        var loader = new PromptLoader();
        return loader.LoadAndRender(templateKey, new Dictionary<string, string>
        {
            ["content"] = trimmed
        });
    }
}
