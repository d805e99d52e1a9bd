/*
 * Rewrites text so it reads less machine-generated, and writes rewritten paragraphs back into Word
 * files. ExecuteAsync turns loose string parameters into an intensity and a style, then runs one
 * paragraph through local pattern analysis and a templated prompt. For documents,
 * ExtractParagraphsOnly reads paragraphs with their formatting, a caller fills each entry's
 * TranslatedText, and ExportHumanizedDocumentAsync writes those entries into a copy of the source.
 * Both methods use the same paragraph filter and pair entries by index, so the list must keep the
 * order produced by extraction. Successful paragraph rewrites report an estimated token count for
 * usage.
 */
using System.IO;
using System.Text;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI.Models;
using DocumentFormat.OpenXml;
using AcademicPaperAssistant.Services.Prompt;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace AcademicPaperAssistant.Services.Features;

public class AiHumanizerService : IFeatureService
{
    public string FeatureId => "ai_humanizer";

    /// <summary>
    /// Parameters are positional: text, then intensity, then style. A missing or null intensity or
    /// style defaults to medium and academic, and the switches send any unrecognised value to the
    /// same defaults, so "extreme" becomes Medium.
    /// </summary>
    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            var text = parameters.Length > 0 ? parameters[0]?.ToString() : "";
            var intensity = parameters.Length > 1 ? (parameters[1]?.ToString() ?? "medium") : "medium";
            var style = parameters.Length > 2 ? (parameters[2]?.ToString() ?? "academic") : "academic";

            if (string.IsNullOrWhiteSpace(text))
                return ServiceResult.Fail("文本内容不能为空");

            var humanizeIntensity = intensity.ToLower() switch
            {
                "light" => HumanizeIntensity.Light,
                "strong" => HumanizeIntensity.Strong,
                _ => HumanizeIntensity.Medium
            };

            var humanizeStyle = style.ToLower() switch
            {
                "colloquial" => HumanizeStyle.Colloquial,
                _ => HumanizeStyle.Academic
            };

            var result = await HumanizeSingleParagraphAsync(text, humanizeIntensity, humanizeStyle);

            if (!result.Success)
                return ServiceResult.Fail($"处理失败: {result.ErrorMessage}");

            // The payload echoes the intensity and style strings as they were passed, not the
            // normalised enum values. aiScore is 0 when no analysis was attached.
            return ServiceResult.Ok("去AI化完成",
                new
                {
                    intensity,
                    style,
                    aiScore = result.AnalysisResult?.Score ?? 0,
                    humanized = result.HumanizedText
                });
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail($"处理失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Opens the file read-only and returns one entry per paragraph selected by AnalysisParagraphs,
    /// in document order; a document without a body yields an empty list. Only direct child runs
    /// are read, so text in a run nested inside another element, such as a hyperlink, is missing
    /// from the entry's Text.
    /// </summary>
    public static List<ParagraphFormatInfo> ExtractParagraphsOnly(string docxPath)
    {
        var paragraphs = new List<ParagraphFormatInfo>();

        using var doc = WordprocessingDocument.Open(docxPath, false);
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body == null) return paragraphs;

        foreach (var para in AnalysisParagraphs(body))
        {
            var paraInfo = new ParagraphFormatInfo();

            var paraProps = para.ParagraphProperties;
            if (paraProps != null)
            {
                if (paraProps.ParagraphStyleId != null)
                {
                    paraInfo.StyleId = paraProps.ParagraphStyleId.Val?.Value;
                    paraInfo.StyleName = paraProps.ParagraphStyleId.Val?.Value;
                }

                if (paraProps.Justification != null)
                    paraInfo.Justification = paraProps.Justification.Val;

                if (paraProps.Indentation != null)
                {
                    // An indentation value is stored only when it parses as an integer; a missing
                    // or non-numeric attribute leaves the property at its default.
                    if (int.TryParse(paraProps.Indentation.FirstLine?.Value, out var firstLine))
                        paraInfo.IndentationFirstLine = firstLine;
                    if (int.TryParse(paraProps.Indentation.Left?.Value, out var left))
                        paraInfo.IndentationLeft = left;
                    if (int.TryParse(paraProps.Indentation.Right?.Value, out var right))
                        paraInfo.IndentationRight = right;
                }
            }

            foreach (var run in para.Elements<Run>())
            {
                var runInfo = new RunFormatInfo();
                runInfo.Text = run.InnerText;

                var runProps = run.RunProperties;
                if (runProps != null)
                {
                    runInfo.IsBold = runProps.Bold?.Val ?? false;
                    runInfo.IsItalic = runProps.Italic?.Val ?? false;
                    runInfo.IsStrike = runProps.Strike?.Val ?? false;

                    if (runProps.Underline != null)
                    {
                        runInfo.IsUnderline = true;
                        runInfo.UnderlineValue = runProps.Underline.Val;
                    }

                    if (runProps.RunFonts != null)
                    {
                        runInfo.FontName = runProps.RunFonts.Ascii?.Value;
                        runInfo.FontNameEastAsia = runProps.RunFonts.EastAsia?.Value;
                        runInfo.FontNameHighAnsi = runProps.RunFonts.HighAnsi?.Value;
                    }

                    // FontSize holds the raw size value, which OOXML expresses in half-points, so
                    // 24 means 12 pt.
                    if (int.TryParse(runProps.FontSize?.Val?.Value, out var fontSize))
                        runInfo.FontSize = fontSize;

                    if (runProps.Color != null)
                        runInfo.FontColor = runProps.Color.Val?.Value;

                    if (runProps.Highlight != null)
                        runInfo.HighlightColor = runProps.Highlight.Val?.Value;

                    // Any alignment value other than subscript or superscript leaves both flags
                    // false.
                    var verticalAlign = runProps.GetFirstChild<VerticalTextAlignment>();
                    if (verticalAlign != null)
                    {
                        runInfo.IsSubscript = verticalAlign.Val?.Value == VerticalPositionValues.Subscript;
                        runInfo.IsSuperscript = verticalAlign.Val?.Value == VerticalPositionValues.Superscript;
                    }
                }

                paraInfo.Runs.Add(runInfo);
            }

            paraInfo.Text = string.Join("", paraInfo.Runs.Select(r => r.Text));
            paragraphs.Add(paraInfo);
        }

        return paragraphs;
    }

    /// <summary>与 PaperAnalysisService 编号相同的段落：正文直属段落和正文表格单元格内的段落（不含目录等内容控件内的段落）</summary>
    private static IEnumerable<Paragraph> AnalysisParagraphs(Body body) =>
        body.Descendants<Paragraph>().Where(p => p.Parent is Body || (p.Parent is TableCell && p.Parent.Parent?.Parent?.Parent is Body));

    /// <summary>
    /// A result from this method can be passed to HumanizeSingleParagraphAsync as analysisResult,
    /// which skips a second analysis.
    /// </summary>
    public static AiAnalysisResult AnalyzeParagraph(string text) => AiPatternAnalyzer.Analyze(text);

    /// <summary>
    /// Reuses a supplied analysis instead of computing a new one, sends it into the prompt as tips,
    /// and attaches it to the result whether or not the rewrite succeeded. Usage is recorded only
    /// for a successful call with a positive token estimate.
    /// </summary>
    public static async Task<HumanizeResult> HumanizeSingleParagraphAsync(
        string text,
        HumanizeIntensity intensity,
        HumanizeStyle style,
        CancellationToken ct = default,
        AiAnalysisResult? analysisResult = null)
    {
        var analysis = analysisResult ?? AiPatternAnalyzer.Analyze(text);
        var result = await CallDeepSeekHumanizeAsync(text, intensity, style, ct, analysis);

        result.AnalysisResult = analysis;

        if (result.Success && result.TokenCount > 0)
            await RecordTokenUsage(result.TokenCount, "ai_humanizer",
                $"去AI化段落，强度：{intensity}");

        return result;
    }

    /// <summary>
    /// Headings get no analysis tips and use their own template. Every outcome except cancellation
    /// returns Success = true: when the prompt fails or throws, the result is the locally
    /// auto-fixed text with TokenCount 0. This method records no usage itself.
    /// </summary>
    public static async Task<HumanizeResult> HumanizeHeadingAsync(
        string text,
        CancellationToken ct = default)
    {
        var autoFixed = AiPatternAnalyzer.AutoFix(text);

        try
        {
            var promptService = new PromptService();
            var variables = new Dictionary<string, string>
            {
                { "text", autoFixed.Text }
            };

            var response = await promptService.ExecuteAsync("humanize_heading", variables, ct);

            if (response.Success && !string.IsNullOrEmpty(response.Content))
            {
                var result = response.Content.Trim();
                // An overlong reply is replaced by the auto-fixed text. The limit is measured
                // against the original heading, so for a 10-character heading any result over 15
                // characters is rejected.
                if (result.Length > text.Length * 1.5)
                    result = autoFixed.Text;

                return new HumanizeResult
                {
                    Success = true,
                    HumanizedText = result,
                    TokenCount = (text.Length + result.Length) / 2
                };
            }

            return new HumanizeResult
            {
                Success = true,
                HumanizedText = autoFixed.Text,
                TokenCount = 0
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that the general catch below does not turn it into a
            // successful fallback.
            throw;
        }
        catch
        {
            return new HumanizeResult
            {
                Success = true,
                HumanizedText = autoFixed.Text,
                TokenCount = 0
            };
        }
    }

    /// <summary>
    /// Sends the paragraph to the template chosen from intensity and style, together with tips
    /// built from the analysis. A prompt failure, or any exception other than cancellation, comes
    /// back as Success = false with its message.
    /// </summary>
    private static async Task<HumanizeResult> CallDeepSeekHumanizeAsync(
        string sourceText,
        HumanizeIntensity intensity,
        HumanizeStyle style,
        CancellationToken ct,
        AiAnalysisResult? analysis = null)
    {
        try
        {
            var autoFixed = AiPatternAnalyzer.AutoFix(sourceText);
            // The auto-fixed text is used only when at least one fix was applied. Otherwise the
            // original string goes to the prompt unchanged.
            var preprocessedText = autoFixed.Fixes.Count > 0 ? autoFixed.Text : sourceText;

            var templateName = GetHumanizeTemplateName(intensity, style);
            var promptService = new PromptService();
            var variables = new Dictionary<string, string>
            {
                { "text", preprocessedText },
                { "analysis_tips", BuildAnalysisTips(analysis) }
            };

            var response = await promptService.ExecuteAsync(templateName, variables, ct);

            if (!response.Success)
                return new HumanizeResult { Success = false, ErrorMessage = response.ErrorMessage };

            var humanizedText = response.Content.Trim();
            // The token count is an estimate: the mean of the input and output lengths. A
            // 100-character source rewritten to 120 characters gives 110. The estimate uses the
            // original source length even when the preprocessed text was sent.
            var tokenCount = (sourceText.Length + humanizedText.Length) / 2;

            // A reply that is empty after trimming returns the source text unchanged, and the call
            // still counts as a success.
            return new HumanizeResult
            {
                Success = true,
                HumanizedText = string.IsNullOrEmpty(humanizedText) ? sourceText : humanizedText,
                TokenCount = tokenCount
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new HumanizeResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Template names follow humanize_{intensity}_{style}, so Strong with Colloquial gives
    /// "humanize_strong_colloquial". Undefined enum values map to medium and academic, so a
    /// template must exist for each of the six combinations.
    /// </summary>
    private static string GetHumanizeTemplateName(HumanizeIntensity intensity, HumanizeStyle style)
    {
        var intensityName = intensity switch
        {
            HumanizeIntensity.Light => "light",
            HumanizeIntensity.Strong => "strong",
            _ => "medium"
        };
        var styleName = style == HumanizeStyle.Colloquial ? "colloquial" : "academic";
        return $"humanize_{intensityName}_{styleName}";
    }

    /// <summary>
    /// Returns an empty string when there is no analysis. Otherwise the tips begin with the
    /// analyser's own prompt injection and, for text of at least three sentences, add
    /// statistics-based hints.
    /// </summary>
    private static string BuildAnalysisTips(AiAnalysisResult? analysis)
    {
        if (analysis == null) return "";

        var sb = new StringBuilder();

        var injection = AiPatternAnalyzer.BuildPromptInjection(analysis);
        if (!string.IsNullOrEmpty(injection))
        {
            sb.AppendLine(injection);
            sb.AppendLine();
        }

        // Each threshold adds one hint: burstiness below 0.25, type-token ratio below 0.4 with
        // more than 60 words, trigram repetition above 8%, or average sentence length above 35.
        // The section header is written only when at least one hint applies.
        if (analysis.SentenceCount >= 3)
        {
            var extraTips = new List<string>();

            if (analysis.Burstiness < 0.25)
                extraTips.Add($"句式节奏极度均匀（变化指数{analysis.Burstiness:F2}），请大幅增加句子长短变化，穿插3~8字短句");

            if (analysis.TypeTokenRatio < 0.4 && analysis.WordCount > 60)
                extraTips.Add($"词汇重复率偏高（TTR={analysis.TypeTokenRatio:F2}），请换用不同词语表达相同意思");

            if (analysis.TrigramRepetition > 0.08)
                extraTips.Add($"三字组合重复（{analysis.TrigramRepetition:P0}），请变换句式结构");

            if (analysis.AvgSentenceLength > 35)
                extraTips.Add($"平均句长{analysis.AvgSentenceLength:F0}字偏长，请适当切分为短句");

            if (extraTips.Count > 0)
            {
                sb.AppendLine("【节奏与统计建议】");
                foreach (var tip in extraTips)
                    sb.AppendLine($"   {tip}");
                sb.AppendLine();
            }
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Overwrites destPath with a copy of the source and edits only that copy. Paragraphs are
    /// paired by position with the same filtered list used during extraction; when the counts
    /// differ, the surplus entries on either side are ignored.
    /// </summary>
    public static async Task ExportHumanizedDocumentAsync(
        string sourcePath,
        string destPath,
        List<ParagraphFormatInfo> paragraphs,
        IProgress<(int percent, string message)>? progress = null)
    {
        progress?.Report((5, "复制原始模板..."));
        await Task.Run(() => File.Copy(sourcePath, destPath, true));

        progress?.Report((20, "正在写入改写内容..."));
        await Task.Run(() =>
        {
            using var doc = WordprocessingDocument.Open(destPath, true);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null) return;

            var origParagraphs = AnalysisParagraphs(body).ToList();
            var total = Math.Min(origParagraphs.Count, paragraphs.Count);

            for (int i = 0; i < total; i++)
            {
                var para = origParagraphs[i];
                var info = paragraphs[i];

                // A paragraph with no rewrite, or with a rewrite equal to the extracted text, is
                // left untouched, runs and formatting included.
                if (string.IsNullOrEmpty(info.TranslatedText) || info.TranslatedText == info.Text)
                    continue;

                var newText = info.TranslatedText;

                // 保护图片（Blip）和域（FieldCode），不被删除
                // 只对纯文字 Run 进行文字替换，图片/公式/域 Run 保持不变
                var allRuns = para.Elements<Run>().ToList();
                if (allRuns.Count == 0) continue;

                // 分离：含图片/域的 Run（跳过）和纯文字 Run（保留第一个，合并文字）
                var imageRuns = new List<Run>();
                var textRuns  = new List<Run>();

                foreach (var r in allRuns)
                {
                    // A run is protected if it contains a picture, an inline or floating drawing,
                    // or any field part. Protected runs are never removed or edited.
                    bool isImageRun = r.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Any()
                                   || r.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline>().Any()
                                   || r.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor>().Any();
                    bool isFieldRun  = r.Descendants<DocumentFormat.OpenXml.Wordprocessing.FieldCode>().Any()
                                    || r.Descendants<DocumentFormat.OpenXml.Wordprocessing.FieldChar>().Any()
                                    || r.Descendants<DocumentFormat.OpenXml.Wordprocessing.SimpleField>().Any();
                    if (isImageRun || isFieldRun)
                        imageRuns.Add(r);   // 保护不动
                    else
                        textRuns.Add(r);    // 可以操作文字
                }

                if (textRuns.Count == 0) continue;

                // 用第一个文字 Run 保存文字，删除其余纯文字 Run
                var firstText = textRuns[0];
                // The whole rewrite goes into the first plain-text run and takes on that run's
                // formatting. The other text runs and their formatting are dropped, while
                // protected runs keep their places.
                for (int ri = 1; ri < textRuns.Count; ri++)
                    textRuns[ri].Remove();

                // 清空第一个文字 Run 的旧文字节点，只写新文字
                var oldTexts = firstText.Elements<Text>().ToList();
                // Any extra Text elements in the kept run are removed. A run with no Text element
                // gets a new one with space preservation, so leading and trailing spaces survive.
                foreach (var t in oldTexts.Skip(1)) t.Remove();
                if (oldTexts.Count > 0)
                    oldTexts[0].Text = newText;
                else
                {
                    var txt = new Text(newText) { Space = SpaceProcessingModeValues.Preserve };
                    firstText.AppendChild(txt);
                }

                // Progress maps paragraphs onto 20–95% and reports every 20th index, starting at
                // 0. With 100 paragraphs, i = 40 reports 20 + 40*75/100 = 50. Inside the loop
                // total is at least 1, so the division is never by zero.
                if (i % 20 == 0)
                {
                    var pct = 20 + i * 75 / total;
                    progress?.Report((pct, $"写入段落 {i + 1}/{total}..."));
                }
            }

            doc.MainDocumentPart!.Document!.Save();
        });

        progress?.Report((100, "导出完成！"));
    }

    /// <summary>
    /// Reports usage against the currently selected model. Any exception while loading settings or
    /// reporting is swallowed, so the rewrite result never changes.
    /// </summary>
    private static async Task RecordTokenUsage(int tokenCount, string feature, string description)
    {
        try
        {
            var settings = Models.ApiSettings.Load();
            var currentModel = settings.GetSelectedModel();
            await PointsService.ReportUsageAsync(tokenCount, feature, description, currentModel);
        }
        catch (Exception)
        {
        }
    }
}
