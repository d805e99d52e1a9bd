/*
 * Splits a Word paper into sections, scores them for AI-style wording, rewrites each through a
 * prompt and maps the rewritten text back onto the original paragraphs. ExtractSectionsAsync
 * builds sections from PaperAnalysisService contexts, or from pre-parsed paragraphs when that
 * fails or yields nothing, and fills each FullText through AssembleSectionText. AnalyzeSections
 * must run before HumanizeSectionAsync, because it writes the AiScore the prompt receives.
 * MapSectionToParagraphs then pairs the returned lines with paragraphs by order, using the 【】
 * heading markers AssembleSectionText adds.
 */
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Prompt;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// One group of paragraphs rewritten as a unit. IsBodyContent is false for merged groups of cover,
/// contents, references, appendix, unknown or pre-body paragraphs.
/// </summary>
public class HumanizeSection
{
    public string Heading { get; set; } = "";
    public int HeadingLevel { get; set; }
    public List<EnhancedParagraphAnalysis> Paragraphs { get; set; } = new();
    public int AiScore { get; set; }
    public string FullText { get; set; } = "";
    public string HumanizedFullText { get; set; } = "";
    public bool IsBodyContent { get; set; }
}

public static class SectionHumanizerService
{
    public static async Task<List<HumanizeSection>> ExtractSectionsAsync(
        string docxPath, List<ParagraphFormatInfo> parsedParagraphs)
    {
        var sections = new List<HumanizeSection>();

        List<EnhancedParagraphAnalysis> contexts;
        try
        {
            // Both an exception here and an empty result switch to the fallback built from
            // parsedParagraphs.
            contexts = await PaperAnalysisService.GetSectionContextsAsync(docxPath);
        }
        catch
        {
            return ExtractSectionsFallback(parsedParagraphs);
        }

        if (contexts.Count == 0)
            return ExtractSectionsFallback(parsedParagraphs);

        HumanizeSection? current = null;
        bool bodyStarted = false;

        for (int i = 0; i < contexts.Count; i++)
        {
            var epa = contexts[i];
            var ctx = epa.SectionContext;

            // 正文开始位置：第一个正文上下文段落
            if (ctx == PaperSectionContext.Body && !bodyStarted)
            {
                bodyStarted = true;
            }

            // Before the first Body context every paragraph is non-body, whatever its context.
            // After it, only the contexts listed in IsNonBodyContext are excluded, so a Body
            // paragraph following references counts as body again.
            bool isBody = bodyStarted && !IsNonBodyContext(ctx);

            if (!isBody)
            {
                // 非正文段落（正文前内容/封面/目录/参考文献/附录）
                // 合并为一个非正文小节，避免产生大量小节（每段一个小节浪费API调用）
                if (current == null || current.IsBodyContent)
                {
                    // Consecutive non-body paragraphs share one section named after the first
                    // one's context, so References followed by Appendix stay under "References"; a
                    // new one starts only after a body section.
                    if (current != null && current.Paragraphs.Count > 0)
                        sections.Add(current);
                    current = new HumanizeSection
                    {
                        Heading = ctx.ToString(),
                        HeadingLevel = 0,
                        IsBodyContent = false
                    };
                }
                current.Paragraphs.Add(epa);
                continue;
            }

            // ===== 正文段落 =====
            int headingLevel = GetHeadingLevel(epa);
            // Only levels 1 and 2 open sections; a level-3 heading stays inside its parent's
            // section.
            bool isBodyHeading = headingLevel == 1 || headingLevel == 2;
            // 防误判：空文本或文本较长（>=80字）的段落，即使样式为Heading也视为非真实标题
            if (isBodyHeading && (string.IsNullOrWhiteSpace(epa.Text) || epa.Text.Trim().Length >= 80))
                isBodyHeading = false;

            if (isBodyHeading)
            {
                // 保存前一个小节
                if (current != null && current.Paragraphs.Count > 0)
                    sections.Add(current);

                current = new HumanizeSection
                {
                    Heading = epa.Text.Trim(),
                    HeadingLevel = headingLevel,
                    IsBodyContent = true
                };
            }
            else if (current == null || !current.IsBodyContent)
            {
                // A body paragraph without a heading that follows a non-body section, or comes
                // first, opens a section labeled 正文.
                if (current != null && current.Paragraphs.Count > 0)
                    sections.Add(current);
                current = new HumanizeSection
                {
                    Heading = "正文",
                    HeadingLevel = 0,
                    IsBodyContent = true
                };
            }
            // A heading paragraph is stored in the section it opens; AssembleSectionText marks it
            // with 【】 and MapSectionToParagraphs leaves it unchanged.
            current.Paragraphs.Add(epa);
        }

        if (current != null && current.Paragraphs.Count > 0)
            sections.Add(current);

        foreach (var s in sections)
            s.FullText = AssembleSectionText(s.Paragraphs);

        return sections;
    }

    /// <summary>
    /// 从 WordStyleHint 提取标题级别。
    /// </summary>
    private static int GetHeadingLevel(EnhancedParagraphAnalysis epa)
    {
        // ToLower makes the match case-insensitive and a null hint gives 0; for example "Heading
        // 2" and "2" give 2, while "Heading4" or "Title" give 0.
        return epa.WordStyleHint?.ToLower() switch
        {
            "heading1" or "heading 1" or "1" => 1,
            "heading2" or "heading 2" or "2" => 2,
            "heading3" or "heading 3" or "3" => 3,
            _ => 0
        };
    }

    /// <summary>
    /// 判断是否为非正文段落上下文。
    /// </summary>
    private static bool IsNonBodyContext(PaperSectionContext context)
    {
        return context switch
        {
            PaperSectionContext.Cover => true,
            PaperSectionContext.TableOfContents => true,
            PaperSectionContext.References => true,
            PaperSectionContext.Appendix => true,
            PaperSectionContext.Unknown => true,
            _ => false,
        };
    }

    /// <summary>
    /// Treats every paragraph as body text and splits only on style IDs, so it never yields a
    /// non-body section and applies no length or blank-text check to headings.
    /// </summary>
    private static List<HumanizeSection> ExtractSectionsFallback(List<ParagraphFormatInfo> paragraphs)
    {
        var sections = new List<HumanizeSection>();
        HumanizeSection? current = null;
        int paraIndex = 0;

        foreach (var p in paragraphs)
        {
            string styleId = p.StyleId ?? "";
            bool isHeading = styleId.StartsWith("Heading") ||
                             styleId.StartsWith("heading") ||
                             Regex.IsMatch(styleId, @"^[1-9]$"); // "1", "2", "3"

            // Level comes from the last character only: "Heading2" and "Heading12" give 2, while
            // "Heading3" or "9" fall to 1 and so also open a section.
            int level = isHeading
                ? (styleId.EndsWith("1") || styleId == "1") ? 1
                : (styleId.EndsWith("2") || styleId == "2") ? 2
                : 1
                : 0;

            if (isHeading && (level == 1 || level == 2))
            {
                if (current != null && current.Paragraphs.Count > 0)
                    sections.Add(current);
                current = new HumanizeSection
                {
                    Heading = p.Text.Trim(),
                    HeadingLevel = level,
                    IsBodyContent = true
                };
            }
            else if (current == null)
            {
                current = new HumanizeSection
                {
                    Heading = "正文",
                    HeadingLevel = 0,
                    IsBodyContent = true
                };
            }
            // The hint is rewritten to Heading1, Heading2 or Normal so GetHeadingLevel reads these
            // paragraphs like analyzed ones; ParagraphIndex counts every input paragraph, headings
            // included.
            current.Paragraphs.Add(new EnhancedParagraphAnalysis
            {
                Text = p.Text,
                ParagraphIndex = paraIndex,
                WordStyleHint = isHeading ? $"Heading{level}" : "Normal",
                IsInsideTable = false,
                HasDrawing = false,
                HasMath = false,
                SectionContext = PaperSectionContext.Body
            });
            paraIndex++;
        }

        if (current != null && current.Paragraphs.Count > 0)
            sections.Add(current);

        foreach (var s in sections)
            s.FullText = AssembleSectionText(s.Paragraphs);

        return sections;
    }

    private static string AssembleSectionText(List<EnhancedParagraphAnalysis> paragraphs)
    {
        var sb = new StringBuilder();
        foreach (var epa in paragraphs)
        {
            // Blank paragraphs are left out here, and MapSectionToParagraphs skips them too, which
            // keeps the line order aligned.
            var text = epa.Text.Trim();
            if (string.IsNullOrWhiteSpace(text))
                continue;

            // Only the first matching tag applies, in the order heading, formula, figure, table;
            // for example a table cell containing 如图 gets only the figure tag.
            if (GetHeadingLevel(epa) >= 1)
            {
                sb.AppendLine($"【{text}】");
            }
            else if (epa.HasMath || ContainsFormulaHint(text))
            {
                sb.AppendLine($"{text} [含公式内容]");
            }
            else if (epa.HasDrawing || ContainsFigureHint(text))
            {
                sb.AppendLine($"{text} [含图表内容]");
            }
            else if (epa.IsInsideTable)
            {
                sb.AppendLine($"{text} [表格内容]");
            }
            else
            {
                sb.AppendLine(text);
            }
        }
        return sb.ToString().Trim();
    }

    private static bool ContainsFormulaHint(string text)
    {
        // Matches a listed math symbol followed by at least five more characters, a literal \frac,
        // \sum or \int, or one of the Chinese keywords; "∑x" alone is too short, while "∫ f(x)dx"
        // matches.
        return Regex.IsMatch(text, @"[∀∂∫∑∏√∞→⇒⇔].{5,}|\\frac|\\sum|\\int") ||
               text.Contains("公式") || text.Contains("式（") || text.Contains("方程");
    }

    private static bool ContainsFigureHint(string text)
    {
        // The caption pattern is case-sensitive and anchored at the start: "Fig. 3" and "图2"
        // match, "figure 1" does not; 如图 or 见表 anywhere also count.
        return Regex.IsMatch(text, @"^(图|Figure|Fig\.?)\s*\d") ||
               text.Contains("如图") || text.Contains("见表");
    }

    public static List<AiAnalysisResult> AnalyzeSections(List<HumanizeSection> bodySections)
    {
        // ToList forces the Select to run now, so each section's AiScore is written before this
        // returns; results keep the input order.
        return bodySections.Select(s =>
        {
            var result = AiPatternAnalyzer.Analyze(s.FullText);
            s.AiScore = result.Score;
            return result;
        }).ToList();
    }

    public static async Task<HumanizeResult> HumanizeSectionAsync(
        HumanizeSection section,
        HumanizeIntensity intensity,
        HumanizeStyle style,
        CancellationToken ct = default)
    {
        try
        {
            var promptService = new Services.Prompt.PromptService();
            // heading_info is empty for untitled sections, and ai_score is 0 unless
            // AnalyzeSections ran first.
            var variables = new Dictionary<string, string>
            {
                { "intensity_desc", GetIntensityDesc(intensity) },
                { "style_guide", GetStyleGuide(style) },
                { "ai_score", section.AiScore.ToString() },
                { "intensity_guide", GetIntensityGuide(intensity) },
                { "heading_info", string.IsNullOrEmpty(section.Heading) ? "" : $"小节标题：{section.Heading}" },
                { "full_text", section.FullText }
            };

            var response = await promptService.ExecuteAsync("section_humanize", variables, ct);

            if (!response.Success)
                return new HumanizeResult { Success = false, ErrorMessage = response.ErrorMessage };

            var humanizedText = response.Content.Trim();

            return new HumanizeResult
            {
                Success = true,
                HumanizedText = humanizedText,
                TokenCount = response.TotalTokens
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it reaches the caller, while any other failure becomes
            // an unsuccessful result.
            throw;
        }
        catch (Exception ex)
        {
            return new HumanizeResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    private static string GetIntensityDesc(HumanizeIntensity intensity)
    {
        return intensity switch
        {
            HumanizeIntensity.Light => "轻度润色：保持原文结构和句式，仅替换AI特征词汇，微调语气",
            HumanizeIntensity.Medium => "中度改写：重组句式，增加句子长短变化，混合语态，去除模式化表达",
            HumanizeIntensity.Strong => "深度改写：重构表达方式，用地道中文重新表达，确保不被AI检测工具识别",
            _ => "去AI化改写"
        };
    }

    private static string GetStyleGuide(HumanizeStyle style) =>
        style == HumanizeStyle.Academic ? "保持学术严谨风格，用词规范，逻辑清晰。" :
        "语言自然流畅，适合学术论文阅读，避免生硬表达。";

    private static string GetIntensityGuide(HumanizeIntensity intensity)
    {
        return intensity switch
        {
            HumanizeIntensity.Light => "轻量润色：替换AI套话，增加词汇多样性，保持原文结构",
            HumanizeIntensity.Medium => "中度改写：重组句式，改变段落节奏，使表达更自然",
            HumanizeIntensity.Strong => "深度改写：完全重构表达，但保留所有学术内容和数据",
            _ => "去AI化"
        };
    }

    public static List<string> MapSectionToParagraphs(
        string humanizedFullText,
        List<EnhancedParagraphAnalysis> originalParagraphs)
    {
        var result = new List<string>();
        // Lines are trimmed and empty ones dropped, so blank lines in the rewrite do not shift the
        // mapping.
        var lines = humanizedFullText.Split(new[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();

        int lineIdx = 0;
        // Yields exactly one entry per original paragraph, consuming rewritten lines left to
        // right. Example: paragraphs [heading 绪论, A, B] with rewrite "【绪论】\nA'\nB'" give ["",
        // "A'", "B'"]: the heading gives "" without advancing, A meets the 【 line, skips it and
        // takes A', and B takes B'.
        for (int i = 0; i < originalParagraphs.Count; i++)
        {
            // 标题段落、空段落（组装全文时已跳过）保持原样：返回空串，导出时不改写
            //（分析文本含 Word 列表编号，如"第一章绪论"，与段落 Run 文本不同，不能写回）
            if (GetHeadingLevel(originalParagraphs[i]) >= 1 || string.IsNullOrWhiteSpace(originalParagraphs[i].Text))
            {
                result.Add("");
            }
            // 根据改写结果中的段标记映射
            else if (lineIdx < lines.Count && !lines[lineIdx].StartsWith("【"))
            {
                result.Add(lines[lineIdx]);
                lineIdx++;
            }
            else if (lineIdx < lines.Count)
            {
                // 当前是标题行，下一个可能是内容行
                lineIdx++;
                // After skipping a 【 line, the next line is taken as is, even if it is another 【
                // line; if none remain, the original text is kept.
                if (lineIdx < lines.Count)
                {
                    result.Add(lines[lineIdx]);
                    lineIdx++;
                }
                else
                {
                    result.Add(originalParagraphs[i].Text);
                }
            }
            else
            {
                // Once the rewritten lines run out, the remaining paragraphs keep their original
                // text.
                result.Add(originalParagraphs[i].Text);
            }
        }

        return result;
    }
}
