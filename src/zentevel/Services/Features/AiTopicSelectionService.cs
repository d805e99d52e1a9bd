/*
 * Generates thesis topic suggestions for a research field through the topic_selection prompt
 * template. The field is required and also fills the background and discipline variables. Keywords
 * fall back to the field, difficulty defaults to 本科, and innovations is fixed to 不限. The reply is
 * returned as parsed JSON when it parses and as the raw string otherwise, along with the inputs
 * and the token total.
 */
using System.Text.Json;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant.Services.Features;

public class AiTopicSelectionService : IFeatureService
{
    public string FeatureId => "ai_topic_selection";

    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            string researchField = parameters.Length > 0 ? parameters[0]?.ToString()! : "";
            string? keywords = parameters.Length > 1 ? parameters[1]?.ToString() : null;
            string? degree = parameters.Length > 2 ? parameters[2]?.ToString() : null;

            if (string.IsNullOrWhiteSpace(researchField))
                return ServiceResult.Fail("研究方向不能为空");

            var service = new PromptService();
            var variables = new Dictionary<string, string>
            {
                { "keywords", keywords ?? researchField },
                { "background", researchField },
                { "discipline", researchField },
                { "difficulty", degree ?? "本科" },
                { "innovations", "不限" }
            };

            var response = await service.ExecuteAsync("topic_selection", variables);

            if (!response.Success)
                return ServiceResult.Fail($"AI 选题失败: {response.ErrorMessage}");

            object resultData;
            try
            {
                // Deserializing to object yields a JSON element tree. Any parse error falls back
                // to the raw content instead of failing the call.
                var json = JsonSerializer.Deserialize<object>(response.Content);
                resultData = json ?? response.Content;
            }
            catch
            {
                resultData = response.Content;
            }

            return ServiceResult.Ok("选题分析完成",
                new
                {
                    researchField,
                    keywords,
                    degree,
                    result = resultData,
                    tokens = response.TotalTokens
                });
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail($"选题失败: {ex.Message}", ex);
        }
    }
}
