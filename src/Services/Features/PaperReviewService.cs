/*
 * Sends a paper's text through a review prompt chosen by draft stage. ExecuteAsync validates and
 * truncates the content, maps the stage to a template with GetTemplateName, fills the variables,
 * runs them through PromptService and wraps the reply or any error in a ServiceResult.
 * BuildReviewRequest does the same preparation but only renders the request through PromptLoader
 * without sending it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant.Services.Features;

public class PaperReviewService : IFeatureService
{
    public string FeatureId => "paper_review";

    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            string content = parameters.Length > 0 ? parameters[0]?.ToString() : "";
            string draftType = parameters.Length > 1 ? parameters[1]?.ToString() ?? "初稿" : "初稿";
            string teacherName = parameters.Length > 2 ? parameters[2]?.ToString() : null;

            if (string.IsNullOrWhiteSpace(content))
                return ServiceResult.Fail("论文内容不能为空");

            // Content over 60000 characters is cut to its first 60000; for example a
            // 75000-character paper sends only the leading 60000, and shorter text passes
            // unchanged.
            string contentToReview = content.Length > 60000 
                ? content.Substring(0, 60000) 
                : content;

            // Map draftType to template name
            string templateName = GetTemplateName(draftType);

            // Execute review via prompt template
            var promptService = new Services.Prompt.PromptService();
            var variables = new Dictionary<string, string>
            {
                { "fullPaper", contentToReview },
                { "draftType", draftType }
            };

            // teacherName is added only when non-empty, so otherwise the template gets no such
            // variable.
            if (!string.IsNullOrEmpty(teacherName))
                variables["teacherName"] = teacherName;

            var response = await promptService.ExecuteAsync(templateName, variables);

            if (!response.Success)
                return ServiceResult.Fail($"评审失败: {response.ErrorMessage}");

            // DraftType echoes the caller's raw value, so "first_draft" and "初稿" report different
            // DraftType but the same Template.
            return ServiceResult.Ok("评审完成", new
            {
                DraftType = draftType,
                Template = templateName,
                Content = response.Content,
                Tokens = response.TotalTokens
            });
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail($"评审失败: {ex.Message}", ex);
        }
    }

    private static string GetTemplateName(string draftType)
    {
        // Chinese and English stage names map onto the same three templates; any other value, null
        // included, falls back to the first-draft template.
        return draftType switch
        {
            "初稿" => "paper_review_first_draft",
            "修改稿" => "paper_review_revised_draft",
            "终稿" => "paper_review_final_draft",
            "first_draft" => "paper_review_first_draft",
            "revised_draft" => "paper_review_revised_draft",
            "final_draft" => "paper_review_final_draft",
            _ => "paper_review_first_draft"
        };
    }

    /// <summary>
    /// Build an AI request for paper review without executing it.
    /// </summary>
    public static AiRequest BuildReviewRequest(string content, string draftType = "初稿", string? teacherName = null)
    {
        // Unlike ExecuteAsync there is no emptiness check here, and content must not be null
        // because its Length is read directly.
        string contentToReview = content.Length > 60000
            ? content.Substring(0, 60000)
            : content;

        string templateName = GetTemplateName(draftType);

        var promptLoader = new PromptLoader();
        var variables = new Dictionary<string, string>
        {
            { "fullPaper", contentToReview },
            { "draftType", draftType }
        };

        if (!string.IsNullOrEmpty(teacherName))
            variables["teacherName"] = teacherName;

        return promptLoader.LoadAndRender(templateName, variables);
    }
}
