/*
 * Checks the references found in a text, or in a file whose path is given, against
 * CitationVerifyService and builds a summary report. ExecuteAsync reads the input, keeps the lines
 * that look like citations, verifies them in one batch, counts results by status and lists problem
 * entries. It can also write the report as JSON to a path given as the third parameter. Any
 * exception becomes a failed ServiceResult instead of propagating.
 */
namespace AcademicPaperAssistant.Services.Features
{
    using System;
    using System.Threading.Tasks;
    using System.IO;
    using System.Linq;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.RegularExpressions;
    using AcademicPaperAssistant.Services;

    /// <summary>
    /// Parameters are positional: [0] is raw text or a file path, and [2] is an optional report
    /// output path.
    /// </summary>
    public class CitationIntelligentService : IFeatureService
    {
        public string FeatureId => "citation_intelligent";

        public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
        {
            try
            {
                // A missing or null first parameter becomes empty or null, and both are rejected
                // by the whitespace check below.
                string input = parameters.Length > 0 ? parameters[0]?.ToString() : "";
                if (parameters.Length > 1)
                    parameters[1]?.ToString();

                if (string.IsNullOrWhiteSpace(input))
                    return ServiceResult.Fail("内容或文件路径不能为空");

                var content = input;
                // If the input names an existing file, its contents replace the input; otherwise
                // the input is treated as the text itself.
                if (File.Exists(input))
                    content = await File.ReadAllTextAsync(input);

                // Splitting on '\n' alone still handles CRLF text, because Trim removes the
                // leftover '\r' from each line.
                var lines = content.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Trim())
                    .Where(l => !string.IsNullOrWhiteSpace(l) && IsCitationLine(l))
                    .ToList();

                if (lines.Count == 0)
                    return ServiceResult.Fail("未检测到引用内容");

                // All candidate lines are sent in one batch; the counts and details below are
                // taken only from what the batch returns.
                var results = await CitationVerifyService.VerifyBatchAsync(lines);

                // Each status is counted separately, so the five counts add up to the number of
                // results.
                int verified = results.Count(r => r.Status == VerifyStatus.Verified);
                int suspicious = results.Count(r => r.Status == VerifyStatus.Suspicious);
                int notFound = results.Count(r => r.Status == VerifyStatus.NotFound);
                int coverageGap = results.Count(r => r.Status == VerifyStatus.CoverageGap);
                int parseFailed = results.Count(r => r.Status == VerifyStatus.ParseFailed);

                var issues = new System.Collections.Generic.List<string>();
                foreach (var r in results)
                {
                    // Issue text is shortened to 30 characters plus "..." so long references stay
                    // readable; only NotFound and Suspicious entries produce an issue.
                    var raw = r.Input.Raw.Length > 30 ? r.Input.Raw.Substring(0, 30) + "..." : r.Input.Raw;
                    if (r.Status == VerifyStatus.NotFound)
                        issues.Add($"「{raw}」未找到匹配，可能为编造引用");
                    else if (r.Status == VerifyStatus.Suspicious)
                        issues.Add($"「{raw}」疑似篡改 — {string.Join("；", r.Mismatches)}");
                }

                // totalCount is the number of filtered candidate lines, not the number of lines in
                // the input.
                var report = new
                {
                    totalCount = lines.Count,
                    verified,
                    suspicious,
                    notFound,
                    coverageGap,
                    parseFailed,
                    details = results.Select(r => new
                    {
                        raw = r.Input.Raw,
                        status = r.StatusLabel,
                        color = r.StatusColor,
                        titleSimilarity = r.TitleSimilarity,
                        mismatches = r.Mismatches,
                        notFoundReason = r.NotFoundReason,
                        searchedSources = r.SearchedSources
                    }),
                    issues
                };
                // 指定了输出路径时，把返回的报告写入该文件
                var outputPath = parameters.Length > 2 ? parameters[2]?.ToString() : null;
                if (!string.IsNullOrWhiteSpace(outputPath))
                    await File.WriteAllTextAsync(outputPath, JsonSerializer.Serialize(report, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));

                return ServiceResult.Ok("引用验真完成", report);
            }
            catch (Exception ex)
            {
                // The exception is attached to the failure so callers can inspect more than the
                // message.
                return ServiceResult.Fail($"引用验真失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// A line counts as a citation if it is longer than 20 characters and contains a period, or
        /// if it starts with a bracketed number. Example: "[1] Smith" passes through the regex
        /// despite being short.
        /// </summary>
        private static bool IsCitationLine(string line)
        {
            return (line.Contains(".") && line.Length > 20) ||
                   Regex.IsMatch(line, @"^\[\d+\]");
        }
    }
}
