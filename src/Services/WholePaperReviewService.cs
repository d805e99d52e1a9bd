/*
 * Reviews a whole paper with one AI request and turns the reply into review items. ReviewAsync
 * picks a template by review stage and flattens the paragraphs into one tagged text with
 * BuildFullPaperText. It renders the template with that text, the teacher name and option flags,
 * streams the reply into a buffer, and then parses it. ExtractJson isolates the first JSON object
 * and patches a cut-off reply. ParseResponse reads its issues through ParseIssueItem and falls
 * back to raw text or a placeholder, while ParseOverall separately reads the overall comment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant.Services
{
    /// <summary>全文评审结果</summary>
    public class WholePaperReviewResult
    {
        /// <summary>消耗 Token</summary>
        public int TotalTokens { get; set; }
        /// <summary>AI 原始响应</summary>
        public string RawResponse { get; set; } = "";
        /// <summary>全文总体评价</summary>
        public string OverallComment { get; set; } = "";
        /// <summary>评审问题列表</summary>
        public List<ReviewResult> ReviewItems { get; set; } = new();
    }

    /// <summary>
    /// 全文评审服务：将整篇论文文本一次性发送给 AI 评审
    /// </summary>
    public class WholePaperReviewService
    {
        /// <summary>
        /// Optional progress sink; when null, the class writes no progress messages.
        /// </summary>
        private readonly Action<string>? _log;

        public WholePaperReviewService(Action<string>? log = null)
        {
            _log = log;
        }

        /// <summary>
        /// 全文评审
        /// </summary>
        public async Task<WholePaperReviewResult> ReviewAsync(
            List<ParagraphInfo> paragraphs,
            List<EnhancedParagraphAnalysis>? enhancedAnalyses,
            ReviewStage stage,
            string teacherName,
            ReviewOptions options,
            CancellationToken cancellationToken = default)
        {
            // 1. 确定模板
            var templateName = stage switch
            {
                ReviewStage.FirstDraft => "paper_review_first_draft",
                ReviewStage.RevisedDraft => "paper_review_revised_draft",
                ReviewStage.FinalDraft => "paper_review_final_draft",
                _ => "paper_review_first_draft"
            };

            // 2. 构建全文文本（带段落标记）
            var fullText = BuildFullPaperText(paragraphs, enhancedAnalyses);

            // 3. 加载模板
            var loader = new PromptLoader();
            // Each option is sent as "true" when set and as an empty string when not; no variable
            // ever holds "false".
            var variables = new Dictionary<string, string>
            {
                ["teacherName"] = teacherName,
                ["fullPaper"] = fullText,
                // 评审选项
                ["includePraise"] = options.IncludePraise ? "true" : "",
                ["checkFigureTable"] = options.CheckFigureTable ? "true" : "",
                ["checkFormula"] = options.CheckFormula ? "true" : "",
                ["checkTerminology"] = options.CheckTerminology ? "true" : "",
                ["checkTransitions"] = options.CheckTransitions ? "true" : "",
                ["checkConclusion"] = options.CheckConclusion ? "true" : "",
                ["checkEnglishAbstract"] = options.CheckEnglishAbstract ? "true" : "",
                ["checkReferenceTimeliness"] = options.CheckReferenceTimeliness ? "true" : "",
                ["includeExamples"] = options.IncludeModificationExamples ? "true" : ""
            };

            var request = loader.LoadAndRender(templateName, variables);

            _log?.Invoke($"[WholePaper] 全文 {paragraphs.Count} 段, 总长度 {fullText.Length} 字符, 模板: {templateName}");

            // 4. 调用 AI
            var resultBuilder = new StringBuilder();
            // The reply text is built only from streamed chunks; the returned response object is
            // read only for its token count.
            var response = await AiProviderFactory.Default.SendStreamingAsync(
                request,
                chunk => { resultBuilder.Append(chunk); },
                cancellationToken);

            var responseText = resultBuilder.ToString().Trim();

            _log?.Invoke($"[WholePaper] AI 响应长度: {responseText.Length}, tokens: {response.TotalTokens}");

            // 5. 解析响应
            var reviewItems = ParseResponse(responseText, paragraphs);
            // This re-extracts and re-parses the JSON independently of ParseResponse, so a reply
            // with an unusable issues array can still yield an overall comment.
            var overallComment = ParseOverall(responseText);

            return new WholePaperReviewResult
            {
                TotalTokens = response.TotalTokens,
                OverallComment = overallComment,
                ReviewItems = reviewItems,
                RawResponse = responseText
            };
        }

        /// <summary>
        /// 将段落列表构建为带标记的全文文本
        /// </summary>
        public static string BuildFullPaperText(List<ParagraphInfo> paragraphs,
            List<EnhancedParagraphAnalysis>? enhancedAnalyses)
        {
            var sb = new StringBuilder();
            string? currentSection = null;
            // The check runs after a paragraph is written, so the text can pass 60000 characters
            // by one paragraph line plus the omission note.
            int maxTotalLength = 60000; // 控制总长度在模型上下文内
            // 章节上下文按 Word 正文段落计（含空段落、不含表格内段落），用 WordDocumentIndex 对应
            var bodyAnalyses = enhancedAnalyses?.Where(a => !a.IsInsideTable).ToList();

            // Markers use the position in this list (P0, P1, ...), which ParseIssueItem maps back
            // through paragraphs[index]. Section lookup instead indexes the table-free analyses by
            // WordDocumentIndex, and an index beyond that list gives no section.
            for (int i = 0; i < paragraphs.Count; i++)
            {
                var para = paragraphs[i];

                // 获取章节信息
                var section = bodyAnalyses != null && para.WordDocumentIndex < bodyAnalyses.Count
                    ? bodyAnalyses[para.WordDocumentIndex].SectionContext.ToString()
                    : "";

                // 章节切换标记
                if (!string.IsNullOrEmpty(section) && section != currentSection)
                {
                    // A header is written only when the section text changes, so a run of
                    // paragraphs in one section shares one header. Paragraphs without section info
                    // neither write a header nor reset the current one.
                    currentSection = section;
                    sb.AppendLine($"\n--- {currentSection} ---");
                }

                // 对标题加特殊标记
                if (para.IsHeading || para.IsHeadingByContent)
                {
                    // Headings are never truncated and are written even when their text is empty.
                    sb.AppendLine($"[P{i}] 【标题】{para.Text}");
                }
                else if (!string.IsNullOrWhiteSpace(para.Text))
                {
                    // 段落文本截断（避免单段过长）
                    var text = para.Text.Length > 300
                        ? para.Text.Substring(0, 300) + "..."
                        : para.Text;
                    // Body text over 300 characters keeps its first 300 plus "...", so a
                    // 450-character paragraph becomes 303 characters. Blank non-heading paragraphs
                    // write nothing but still use up an index, so P numbers can skip.
                    sb.AppendLine($"[P{i}] {text}");
                }

                // 长度控制
                if (sb.Length > maxTotalLength)
                {
                    // With 100 paragraphs and the limit crossed at i = 39, the note reports 100 -
                    // 39 - 1 = 60 omitted paragraphs (indices 40 to 99).
                    sb.AppendLine($"\n[后续 {paragraphs.Count - i - 1} 段已省略]");
                    break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// 解析 AI 响应为 ReviewResult 列表
        /// </summary>
        private static List<ReviewResult> ParseResponse(string responseText, List<ParagraphInfo> paragraphs)
        {
            var results = new List<ReviewResult>();

            // 尝试 JSON 解析
            try
            {
                // When the reply has no '{', ExtractJson returns "{}". That parses without issues,
                // so the case ends at the placeholder below rather than the raw-text fallback.
                var jsonText = ExtractJson(responseText);
                using var doc = JsonDocument.Parse(jsonText);
                var root = doc.RootElement;

                // issues 数组
                if (root.TryGetProperty("issues", out var issuesEl))
                {
                    // EnumerateArray throws when issues is not an array. Items already added
                    // before a throw are kept, and the fallback in the catch then does not run.
                    foreach (var item in issuesEl.EnumerateArray())
                    {
                        var result = ParseIssueItem(item, paragraphs);
                        if (result != null)
                            results.Add(result);
                    }
                }
            }
            catch (Exception)
            {
                // JSON 解析失败，降级处理
                if (results == null || results.Count == 0)
                {
                    // 返回原始文本作为单条评审结果
                    if (!string.IsNullOrWhiteSpace(responseText))
                    {
                        // The raw-text fallback runs only when parsing threw and nothing was
                        // collected. Code fences are stripped and the text is capped at 2000
                        // characters plus "...".
                        var cleanText = responseText;
                        // 去掉可能的 markdown 代码块
                        cleanText = Regex.Replace(cleanText, @"```\w*\s*", "");
                        cleanText = cleanText.Replace("```", "").Trim();

                        results.Add(new ReviewResult
                        {
                            ParagraphIndex = 1,
                            PageNumber = 1,
                            OriginalText = "全文评审",
                            Comment = cleanText.Length > 2000
                                ? cleanText.Substring(0, 2000) + "..."
                                : cleanText,
                            HasIssues = true,
                            IssueType = "综合",
                            TokensUsed = 0
                        });
                    }
                }
            }

            // 如果全文评审没有返回问题，至少给个占位
            if (results.Count == 0)
            {
                // Reached when the JSON parsed but had no usable issues, or when the reply was
                // blank. Unlike the raw-text fallback, this item has HasIssues set to false.
                results.Add(new ReviewResult
                {
                    ParagraphIndex = 1,
                    PageNumber = 1,
                    OriginalText = "全文评审",
                    Comment = "AI 评审已完成，但未能解析出结构化结果。请尝试重新评审或更换论文文件。",
                    HasIssues = false,
                    IssueType = "综合",
                    TokensUsed = 0
                });
            }

            return results;
        }

        /// <summary>
        /// 解析单条问题 JSON
        /// </summary>
        private static ReviewResult? ParseIssueItem(JsonElement item, List<ParagraphInfo> paragraphs)
        {
            try
            {
                // A missing or null severity counts as "major". Values other than critical, major
                // and minor map to the catch-all issue type.
                var severity = item.TryGetProperty("severity", out var sev)
                    ? sev.GetString() ?? "major"
                    : "major";

                var comment = item.TryGetProperty("comment", out var cm)
                    ? cm.GetString() ?? ""
                    : "";

                var suggestion = item.TryGetProperty("suggestion", out var sg)
                    ? sg.GetString() ?? ""
                    : "";

                var sectionName = item.TryGetProperty("sectionName", out var sn)
                    ? sn.GetString() ?? ""
                    : "";

                // The suggestion is appended under its own heading only when it is non-empty.
                var fullComment = string.IsNullOrEmpty(suggestion)
                    ? comment
                    : comment + "\n\n修改建议：" + suggestion;

                var issueType = severity switch
                {
                    "critical" => "严重",
                    "major" => "重要",
                    "minor" => "细节",
                    _ => "综合"
                };

                // 解析段落索引 0-based
                var indices = new List<int>();
                if (item.TryGetProperty("paragraphIndices", out var idxEl))
                {
                    foreach (var idx in idxEl.EnumerateArray())
                    {
                        // A non-integer entry makes GetInt32 throw, and the catch then drops the
                        // whole item by returning null.
                        indices.Add(idx.GetInt32());
                    }
                }

                // 取第一个段落索引
                int paraIndex = indices.Count > 0 ? indices[0] : 0;
                // Only the first index is used, and none given means 0. An out-of-range index
                // falls back to page 1 and uses the section name as the original text.
                int pageNum = paraIndex >= 0 && paraIndex < paragraphs.Count
                    ? paragraphs[paraIndex].PageNumber
                    : 1;

                // 原文：取第一个涉及的段落文本的摘要
                string originalText = paraIndex >= 0 && paraIndex < paragraphs.Count
                    ? paragraphs[paraIndex].Text
                    : (sectionName ?? "");

                // With a section name, the original text is cut to 80 characters behind the
                // bracketed name; otherwise it is the full paragraph text. An out-of-range index
                // with no section name gives empty text.
                return new ReviewResult
                {
                    ParagraphIndex = paraIndex,
                    PageNumber = pageNum,
                    OriginalText = string.IsNullOrEmpty(sectionName)
                        ? originalText
                        : "【" + sectionName + "】" + originalText.Substring(0, Math.Min(80, originalText.Length)),
                    Comment = fullComment,
                    TeacherName = "",
                    HasIssues = true,
                    IssueType = issueType,
                    IsCodeParagraph = false,
                    TokensUsed = 0
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 解析总体评价
        /// </summary>
        private static string ParseOverall(string responseText)
        {
            // Any extraction or parse failure, a missing field, or an overall value that is not a
            // string (GetString throws) all yield an empty string.
            try
            {
                var jsonText = ExtractJson(responseText);
                using var doc = JsonDocument.Parse(jsonText);
                if (doc.RootElement.TryGetProperty("overall", out var ov))
                    return ov.GetString() ?? "";
            }
            catch { }
            return "";
        }

        /// <summary>
        /// 从 AI 响应中提取 JSON（处理 markdown 包裹等情况）
        /// </summary>
        private static string ExtractJson(string text)
        {
            // An opening fence with or without "json", and a closing fence at the very end, are
            // removed before scanning, so only bare text is left.
            var clean = Regex.Replace(text, @"```(?:json)?\s*\n?", "");
            clean = Regex.Replace(clean, @"\n```\s*$", "");

            // Text before the first '{' is skipped; text with no '{' at all gives "{}".
            int start = clean.IndexOf('{');
            if (start < 0) return "{}";

            // The scan counts braces and brackets together and does not match their kinds. It
            // ignores characters inside string literals and the character after each backslash,
            // and it stops at the first point where depth returns to zero.
            int brace = 0;
            bool inString = false;
            bool escape = false;
            // If depth never returns to zero, end stays at the last character, so the cut keeps
            // the whole remaining text.
            int end = clean.Length - 1;

            for (int i = start; i < clean.Length; i++)
            {
                char c = clean[i];
                if (escape) { escape = false; continue; }
                if (c == '\\') { escape = true; continue; }
                if (c == '"') { inString = !inString; continue; }
                if (inString) continue;
                if (c == '{' || c == '[') brace++;
                if (c == '}' || c == ']') brace--;
                if (brace == 0) { end = i; break; }
            }

            var json = clean.Substring(start, end - start + 1);

            // The suffix closes one array and one object. Example: for {"issues":[{"a":1},{"b the
            // last '}' is at position 17, so the result is {"issues":[{"a":1} followed by "]}",
            // which is valid JSON. A last closing mark at position 10 or lower gives "{}".
            if (brace > 0)
            {
                int lastBrace = json.LastIndexOf('}');
                int lastBracket = json.LastIndexOf(']');
                int lastClosing = Math.Max(lastBrace, lastBracket);
                if (lastClosing > 10)
                    json = json.Substring(0, lastClosing + 1) + "\n  ]\n}";
                else
                    json = "{}";
            }

            return json;
        }
    }
}
