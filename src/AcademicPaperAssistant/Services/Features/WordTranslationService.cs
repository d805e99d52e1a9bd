/*
 * Translates Word documents paragraph by paragraph, or plain text as one block, through the
 * default AI provider, and writes the result as a .docx file. For a .docx input,
 * ExtractDocumentStructure reads each paragraph's text and formatting into ParagraphFormatInfo
 * objects. TranslateTextAsync then fills in the translations, and ExportTranslatedDocumentAsync
 * writes them into a copy of the source by matching paragraphs in document order.
 * TranslateDocumentAsync is a sequential variant that reports progress and writes checkpoints
 * through SaveTranslatedDocumentAsync, which builds a fresh document with BuildParagraph and
 * AddStylesToDocument. Paragraph-level translations report their token counts through
 * RecordTokenUsage, which ignores its own failures.
 */
using System.Text;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// Word 文档翻译服务 - 支持段落级别的段落级翻译，保留复杂格式
/// 
/// 工作流程：
/// 1. 提取格式 → 2. 整合内容 → 3. AI 翻译 → 4. 覆写文本（保留格式）
/// 
/// 优势：
/// - 复杂格式自动保留
/// - 段落级严格对齐
/// - 含图片或域代码的段落保持原样
/// </summary>
public class WordTranslationService : IFeatureService
{
    public string FeatureId => "word_translation";
    
    /// <summary>
    /// Parameters are positional: [0] is text or a file path, [1] is the source language (default
    /// 中文), [2] is the target language (default 英文), and [3] is an optional output path. An
    /// existing .docx path goes through paragraph-level translation and export. Anything else is
    /// translated as one block and written to a new document. Any exception is turned into a failed
    /// ServiceResult instead of propagating.
    /// </summary>
    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            var contentOrPath = parameters.Length > 0 ? parameters[0]?.ToString() : "";
            var sourceLang = parameters.Length > 1 ? (parameters[1]?.ToString() ?? "中文") : "中文";
            var targetLang = parameters.Length > 2 ? (parameters[2]?.ToString() ?? "英文") : "英文";
            var outputPath = parameters.Length > 3 ? parameters[3]?.ToString() : null;
            
            if (string.IsNullOrWhiteSpace(contentOrPath))
                return ServiceResult.Fail("内容或文件路径不能为空");
            
            // Only an existing file ending in .docx, compared case-insensitively, takes this
            // branch. An existing file with another extension falls through and is read as text.
            if (File.Exists(contentOrPath) && contentOrPath.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            {
                var paragraphs = WordTranslationService.ExtractParagraphsOnly(contentOrPath);
                if (paragraphs.Count == 0)
                    return ServiceResult.Fail("未能从文档中提取到文本内容");
                
                int totalParas = paragraphs.Count;
                int translatedCount = 0;
                int failedCount = 0;
                
                // Caps concurrent AI requests at three. Blank paragraphs return before waiting, so
                // they never hold a slot. They also keep TranslatedText unset, which makes the
                // export fall back to their original text.
                using var sem = new SemaphoreSlim(3, 3);
                // The index overload of Select supplies i only for the usage label, such as "段落
                // 5/40". Each task writes only its own paragraph object, so the two counters are
                // the only shared state, and they are updated with Interlocked.
                var tasksArray = paragraphs.Select(async (para, i) =>
                {
                    if (string.IsNullOrWhiteSpace(para.Text)) return;
                    await sem.WaitAsync();
                    try
                    {
                        var result = await WordTranslationService.TranslateTextAsync(para.Text, targetLang, CancellationToken.None);
                        // A failed paragraph keeps TranslatedText empty and is only counted. The
                        // export then writes its source text back unchanged.
                        if (result.Success)
                        {
                            para.TranslatedText = result.TranslatedText;
                            Interlocked.Increment(ref translatedCount);
                            
                            if (result.TokenCount > 0)
                            {
                                await WordTranslationService.RecordTokenUsage(result.TokenCount, "word_translation", $"段落 {i+1}/{totalParas}, 目标语言：{targetLang}");
                            }
                        }
                        else
                        {
                            Interlocked.Increment(ref failedCount);
                        }
                    }
                    finally
                    {
                        sem.Release();
                    }
                }).ToArray();
                
                // Every task must finish before export, because the exporter reads TranslatedText
                // from each item.
                await Task.WhenAll(tasksArray);
                
                string finalOutput = outputPath;
                // The default output sits beside the source: C:\docs\paper.docx with target 英文
                // becomes C:\docs\paper_translated_英文.docx. An existing file of that name is
                // replaced by the exporter's overwriting copy.
                if (string.IsNullOrEmpty(finalOutput))
                {
                    var dir = Path.GetDirectoryName(contentOrPath) ?? ".";
                    var name = Path.GetFileNameWithoutExtension(contentOrPath);
                    finalOutput = Path.Combine(dir, $"{name}_translated_{targetLang}.docx");
                }
                
                await WordTranslationService.ExportTranslatedDocumentAsync(contentOrPath, finalOutput, paragraphs);
                
                return ServiceResult.Ok("翻译并导出完成", new { 
                    outputPath = finalOutput, 
                    sourceLang, 
                    targetLang,
                    totalParas,
                    translatedCount,
                    failedCount
                });
            }
            
            // ===== 传统模式：翻译文本 =====
            string content = contentOrPath;
            // An existing file that is not .docx is read as text. Otherwise the parameter itself
            // is the text to translate.
            if (File.Exists(contentOrPath))
            {
                content = await File.ReadAllTextAsync(contentOrPath);
            }
            
            var translation = await TranslateTextAsync(content, targetLang, CancellationToken.None);
            if (!translation.Success)
                return ServiceResult.Fail($"翻译失败: {translation.ErrorMessage}");
            
            var textOutput = outputPath;
            if (string.IsNullOrEmpty(textOutput))
            {
                textOutput = Path.Combine(Path.GetTempPath(), $"translation_{DateTime.Now:yyyyMMdd_HHmmss}.docx");
            }

            // Document building runs on the thread pool because the Open XML SDK calls here are
            // synchronous.
            await Task.Run(() =>
            {
                using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(textOutput, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
                var mainPart = doc.AddMainDocumentPart();
                mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document();
                var body = mainPart.Document.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Body());

                // Each newline-separated line becomes its own paragraph. Trim also strips the '\r'
                // left over from Windows line endings, along with leading indentation.
                var lines = translation.TranslatedText.Split('\n');
                foreach (var line in lines)
                {
                    var paragraph = body.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph());
                    // Every run uses 宋体 for ASCII and East Asian text at size 24, which Word reads
                    // in half-points as 12 pt. Space=Preserve keeps inner spacing from being
                    // collapsed.
                    var run = new DocumentFormat.OpenXml.Wordprocessing.Run(
                        new DocumentFormat.OpenXml.Wordprocessing.RunProperties(
                            new DocumentFormat.OpenXml.Wordprocessing.RunFonts { Ascii = "宋体", EastAsia = "宋体" },
                            new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "24" }
                        ),
                        new DocumentFormat.OpenXml.Wordprocessing.Text(line.Trim()) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }
                    );
                    paragraph.AppendChild(run);
                }
                mainPart.Document.Save();
            });

            return ServiceResult.Ok("翻译完成", new { 
                translated = textOutput,
                sourceLang,
                targetLang,
                originalLength = contentOrPath.Length,
                translatedLength = translation.TranslatedText
            });
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail($"翻译失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Translates paragraphs one at a time in document order and reports progress from 0 to 90
    /// percent, leaving the rest of the range to SaveTranslatedDocumentAsync. The translation
    /// replaces paraInfo.Text while the run list keeps the source text, and that mismatch is what
    /// makes BuildParagraph put the translation into the first run.
    /// </summary>
    public static async Task<WordDocumentStructure> TranslateDocumentAsync(
        string sourcePath,
        string targetLanguage,
        IProgress<(int percent, string message)>? progress = null,
        CancellationToken ct = default)
    {
        var structure = new WordDocumentStructure();
        
        progress?.Report((0, "正在读取文档..."));
        var paragraphs = ExtractDocumentStructure(sourcePath);
        var totalParas = paragraphs.Count;
        
        int translatedCount = 0;

        for (int i = 0; i < totalParas; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Progress is integer math scaled to 90: with 20 paragraphs, i=0 reports 4 and i=19
            // reports 90. When there are no paragraphs the loop body never runs, so no division by
            // zero occurs.
            var percent = (i + 1) * 90 / totalParas;
            progress?.Report((percent, $"正在翻译段落 {i + 1}/{totalParas}..."));
            
            var paraInfo = paragraphs[i];
            
            // Blank paragraphs are kept for layout but are neither sent to the AI nor counted
            // toward checkpoints.
            if (string.IsNullOrWhiteSpace(paraInfo.Text))
            {
                structure.Content.Add(paraInfo);
                continue;
            }
            
            var result = await TranslateTextAsync(paraInfo.Text, targetLanguage, ct);
            // On failure the paragraph keeps its source text and still enters the structure, so
            // the output stays aligned with the source.
            if (result.Success)
            {
                paraInfo.Text = result.TranslatedText;
                
                await RecordTokenUsage(result.TokenCount, "word_translation", $"段落 {i + 1}, 目标语言：{targetLanguage}");
            }
            
            structure.Content.Add(paraInfo);
            
            // The counter grows for every non-blank paragraph, whether or not its translation
            // succeeded. A checkpoint holding everything processed so far is therefore written
            // after every tenth non-blank paragraph.
            translatedCount++;
            if (translatedCount % 10 == 0)
            {
                // Checkpoints go next to the source: paper.docx with suffix _translating_10
                // becomes paper._translating_10.docx, because Path.ChangeExtension inserts a dot
                // before the new extension.
                await SaveIntermediateResult(sourcePath, structure, $"_translating_{translatedCount}");
            }
        }
        
        progress?.Report((100, "翻译完成！"));
        return structure;
    }

    /// <summary>
    /// The returned list follows the order of body.Descendants&lt;Paragraph&gt;, and
    /// ExportTranslatedDocumentAsync relies on that order to pair items with paragraphs.
    /// </summary>
    public static List<ParagraphFormatInfo> ExtractParagraphsOnly(string docxPath)
    {
        return ExtractDocumentStructure(docxPath);
    }

    /// <summary>
    /// Translates one text on demand and records usage only when the AI reports a positive token
    /// count. Errors come back inside the result rather than as exceptions.
    /// </summary>
    public static async Task<TranslationResult> TranslateSingleParagraphAsync(
        string text,
        string targetLanguage,
        CancellationToken ct = default)
    {
        var result = await TranslateTextAsync(text, targetLanguage, ct);
        
        if (result.Success && result.TokenCount > 0)
        {
            await RecordTokenUsage(result.TokenCount, "word_translation", "展示翻译，目标语言：" + targetLanguage);
        }
        
        return result;
    }

    /// <summary>
    /// Writes translations into a copy of the source so that styles, sections, headers and images
    /// carry over. Items are paired with paragraphs purely by position. The pairing lines up
    /// because both sides walk Descendants&lt;Paragraph&gt; over the body.
    /// </summary>
    public static async Task ExportTranslatedDocumentAsync(
        string sourcePath,
        string destPath,
        List<ParagraphFormatInfo> paragraphs,
        IProgress<(int percent, string message)>? progress = null)
    {
        progress?.Report((5, "复制模板..."));
        // overwrite: true replaces any file already at destPath.
        await Task.Run(() => File.Copy(sourcePath, destPath, overwrite: true));

        progress?.Report((20, "正在覆写段落..."));
        
        await Task.Run(() =>
        {
            using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(destPath, true);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null) return;

            var docParagraphs = body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().ToList();
            
            int paragraphIndex = 0;
            for (int i = 0; i < docParagraphs.Count; i++)
            {
                var para = docParagraphs[i];
                
                // Once the list is used up, any remaining document paragraphs are left as they
                // are.
                if (paragraphIndex >= paragraphs.Count) break;
                
                var paraInfo = paragraphs[paragraphIndex];
                // The index advances even when the paragraph is skipped below, so each skip still
                // consumes its item and the pairing stays aligned.
                paragraphIndex++;

                // Falls back to the source text when the translation failed or the paragraph was
                // never sent.
                var newText = !string.IsNullOrEmpty(paraInfo.TranslatedText) 
                    ? paraInfo.TranslatedText 
                    : paraInfo.Text;

                if (string.IsNullOrWhiteSpace(newText))
                    continue;

                // Only direct Run children are considered. Runs nested inside other elements, such
                // as hyperlinks, are neither counted nor rewritten.
                var runs = para.Elements<DocumentFormat.OpenXml.Wordprocessing.Run>().ToList();
                if (runs.Count == 0)
                    continue;

                // A paragraph holding a picture (a Blip or inline drawing) or any field code or
                // field character is left in the source language. Collapsing its runs would
                // disturb the drawing or field.
                bool hasImages = runs.Any(r => r.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Any() ||
                                               r.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline>().Any());
                bool hasFields = runs.Any(r => r.Descendants<DocumentFormat.OpenXml.Wordprocessing.FieldCode>().Any() ||
                                               r.Descendants<DocumentFormat.OpenXml.Wordprocessing.FieldChar>().Any());

                if (hasImages || hasFields)
                {
                    continue;
                }

                // All text goes into the first run and the other runs are removed, so the whole
                // paragraph takes on the first run's formatting.
                var firstRun = runs[0];

                for (int j = 1; j < runs.Count; j++)
                {
                    runs[j].Remove();
                }

                // The first run may hold several Text elements: all but the first are removed, and
                // the first receives the full text. Other children, such as tabs or breaks, stay
                // in the run.
                var texts = firstRun.Elements<DocumentFormat.OpenXml.Wordprocessing.Text>().ToList();
                foreach (var t in texts.Skip(1))
                {
                    t.Remove();
                }
                
                if (texts.Count > 0)
                {
                    texts[0].Text = newText;
                }
                else
                {
                    // A run with no Text element, such as one holding only a tab, gets a new Text
                    // appended with spaces preserved.
                    firstRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(newText) { 
                        Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve 
                    });
                }
            }

            // Saves once after all paragraphs are rewritten. The null-forgiving operator holds
            // because body was found non-null above.
            doc.MainDocumentPart!.Document.Save();
        });

        progress?.Report((100, "导出完成！"));
    }

    /// <summary>
    /// Builds a new document from the structure rather than copying the source. Only the formatting
    /// written by BuildParagraph and the three styles from AddStylesToDocument reach the output.
    /// Progress continues TranslateDocumentAsync's range, running from 90 to just under 100.
    /// </summary>
    public static async Task SaveTranslatedDocumentAsync(
        string destPath,
        WordDocumentStructure structure,
        IProgress<(int percent, string message)>? progress = null)
    {
        progress?.Report((90, "正在保存文档..."));

        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(destPath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document();
        var body = mainPart.Document.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Body());

        // Styles are added so that ParagraphStyleId values such as Heading1 resolve. Style ids
        // other than Normal, Heading1 and Heading2 get no definition here.
        AddStylesToDocument(mainPart);

        var totalItems = structure.Content.Count;
        for (int i = 0; i < totalItems; i++)
        {
            // Content items that are not ParagraphFormatInfo are skipped and report no progress.
            if (structure.Content[i] is ParagraphFormatInfo paraInfo)
            {
                var newPara = BuildParagraph(paraInfo);
                body.AppendChild(newPara);
                
                // Integer math: with 50 items, i=25 reports 90 + 250/50 = 95.
                progress?.Report((90 + i * 10 / totalItems, $"保存段落 {i + 1}/{totalItems}..."));
            }
        }

        mainPart.Document.Save();
    }

    /// <summary>
    /// Opens the document read-only and returns one entry per paragraph anywhere in the body,
    /// including table cells, in document order. A missing body yields an empty list.
    /// </summary>
    private static List<ParagraphFormatInfo> ExtractDocumentStructure(string docxPath)
    {
        var paragraphs = new List<ParagraphFormatInfo>();
        
        using var doc = WordprocessingDocument.Open(docxPath, false);
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body == null) return paragraphs;

        foreach (var para in body.Descendants<Paragraph>())
        {
            var paraInfo = new ParagraphFormatInfo();
            
            var paraProps = para.ParagraphProperties;
            if (paraProps != null)
            {
                if (paraProps.ParagraphStyleId != null)
                {
                    // StyleName also receives the style id; the display name is not looked up in
                    // the styles part.
                    paraInfo.StyleId = paraProps.ParagraphStyleId.Val?.Value;
                    paraInfo.StyleName = paraProps.ParagraphStyleId.Val?.Value;
                }
                if (paraProps.Justification != null)
                {
                    paraInfo.Justification = paraProps.Justification.Val;
                }
                if (paraProps.Indentation != null)
                {
                    // Each indentation value is kept only when it parses as an integer; other
                    // forms are dropped.
                    var firstLine = paraProps.Indentation.FirstLine?.Value;
                    if (firstLine != null && int.TryParse(firstLine, out var fl))
                        paraInfo.IndentationFirstLine = fl;
                    
                    var left = paraProps.Indentation.Left?.Value;
                    if (left != null && int.TryParse(left, out var l))
                        paraInfo.IndentationLeft = l;
                    
                    var right = paraProps.Indentation.Right?.Value;
                    if (right != null && int.TryParse(right, out var r))
                        paraInfo.IndentationRight = r;
                }
            }

            foreach (var run in para.Elements<Run>())
            {
                var runInfo = new RunFormatInfo();
                var text = run.InnerText;
                runInfo.Text = text;

                var runProps = run.RunProperties;
                if (runProps != null)
                {
                    // An on/off element with no Val means on, so a Bold element without Val counts
                    // as bold. An explicit false Val turns it off.
                    runInfo.IsBold = runProps.Bold != null && (runProps.Bold.Val?.Value ?? true);
                    runInfo.IsItalic = runProps.Italic != null && (runProps.Italic.Val?.Value ?? true);
                    runInfo.IsStrike = runProps.Strike != null && (runProps.Strike.Val?.Value ?? true);
                    
                    // Any Underline element marks the run as underlined, and its Val is kept so
                    // BuildParagraph can reproduce the style.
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
                    
                    // FontSize is in half-points ("24" is 12 pt) and is kept only if it parses as
                    // an integer.
                    if (runProps.FontSize?.Val?.Value != null && int.TryParse(runProps.FontSize.Val.Value, out var fs))
                    {
                        runInfo.FontSize = fs;
                    }
                    
                    if (runProps.Color != null)
                    {
                        runInfo.FontColor = runProps.Color.Val?.Value;
                    }
                    
                    if (runProps.Highlight != null)
                    {
                        runInfo.HighlightColor = runProps.Highlight.Val?.Value;
                    }
                    
                    // Baseline alignment, or no alignment element at all, leaves both flags false.
                    var vertAlign = runProps.GetFirstChild<VerticalTextAlignment>();
                    if (vertAlign != null)
                    {
                        runInfo.IsSubscript = vertAlign.Val?.Value == VerticalPositionValues.Subscript;
                        runInfo.IsSuperscript = vertAlign.Val?.Value == VerticalPositionValues.Superscript;
                    }
                }

                paraInfo.Runs.Add(runInfo);
            }

            // The paragraph text joins the text of its direct runs. Text that lies outside direct
            // runs, such as inside hyperlinks, is not included.
            paraInfo.Text = string.Join("", paraInfo.Runs.Select(r => r.Text));
            paragraphs.Add(paraInfo);
        }

        return paragraphs;
    }

    /// <summary>
    /// Renders the "translation" prompt with the target language and source text, sends it through
    /// the default AI provider and returns the trimmed reply. A reply counts as success only when
    /// the provider reports success and the content is non-empty. Every failure, including
    /// exceptions, comes back as Success=false with a message, so callers never see a throw from
    /// here.
    /// </summary>
    private static async Task<TranslationResult> TranslateTextAsync(string sourceText, string targetLanguage, CancellationToken ct)
    {
        try
        {
            var promptLoader = new PromptLoader();
            var request = promptLoader.LoadAndRender("translation", new Dictionary<string, string>
            {
                ["targetLanguage"] = targetLanguage,
                ["sourceText"] = sourceText
            });

            var response = await AiProviderFactory.Default.SendAsync(request, ct);
            
            if (response.Success && !string.IsNullOrEmpty(response.Content))
            {
                return new TranslationResult
                {
                    Success = true,
                    TranslatedText = response.Content.Trim(),
                    TokenCount = response.TotalTokens
                };
            }
            
            return new TranslationResult { Success = false, ErrorMessage = response.ErrorMessage ?? "API 响应格式异常" };
        }
        catch (Exception ex)
        {
            return new TranslationResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Paragraph properties are attached only when at least one of style, justification or
    /// indentation was captured.
    /// </summary>
    private static Paragraph BuildParagraph(ParagraphFormatInfo paraInfo)
    {
        var para = new Paragraph();

        var paraProps = new ParagraphProperties();
        
        if (paraInfo.StyleId != null)
        {
            paraProps.AppendChild(new ParagraphStyleId { Val = paraInfo.StyleId });
        }
        if (paraInfo.Justification.HasValue)
        {
            paraProps.AppendChild(new Justification { Val = paraInfo.Justification.Value });
        }
        if (paraInfo.IndentationFirstLine.HasValue || paraInfo.IndentationLeft.HasValue || paraInfo.IndentationRight.HasValue)
        {
            var indentation = new Indentation();
            if (paraInfo.IndentationFirstLine.HasValue)
                indentation.FirstLine = paraInfo.IndentationFirstLine.Value.ToString();
            if (paraInfo.IndentationLeft.HasValue)
                indentation.Left = paraInfo.IndentationLeft.Value.ToString();
            if (paraInfo.IndentationRight.HasValue)
                indentation.Right = paraInfo.IndentationRight.Value.ToString();
            paraProps.AppendChild(indentation);
        }

        if (paraProps.HasChildren)
        {
            para.AppendChild(paraProps);
        }

        if (paraInfo.Runs.Count > 0)
        {
            // When Text no longer equals the joined run texts, because a translation replaced it,
            // the whole text goes into the first run and each later run gets an empty Text while
            // keeping its formatting. For example, runs "Hello " (bold) and "world" (plain) with
            // Text "你好世界" produce a bold run "你好世界" followed by an empty plain run.
            bool useParaText = paraInfo.Text != string.Join("", paraInfo.Runs.Select(r => r.Text));
            int runIndex = 0;
            foreach (var runInfo in paraInfo.Runs)
            {
                var run = new Run();
                
                var runProps = new RunProperties();
                bool hasProps = false;
                
                if (runInfo.IsBold == true)
                {
                    runProps.AppendChild(new Bold());
                    hasProps = true;
                }
                if (runInfo.IsItalic == true)
                {
                    runProps.AppendChild(new Italic());
                    hasProps = true;
                }
                if (runInfo.IsStrike == true)
                {
                    runProps.AppendChild(new Strike());
                    hasProps = true;
                }
                if (runInfo.IsUnderline == true)
                {
                    // Underline falls back to single when no value was captured.
                    runProps.AppendChild(new Underline { Val = runInfo.UnderlineValue ?? UnderlineValues.Single });
                    hasProps = true;
                }
                
                // RunFonts is written only when an ASCII font name exists. East Asian or high-ANSI
                // names captured without an ASCII name are not written.
                if (!string.IsNullOrEmpty(runInfo.FontName))
                {
                    runProps.AppendChild(new RunFonts 
                    { 
                        Ascii = runInfo.FontName, 
                        EastAsia = runInfo.FontNameEastAsia, 
                        HighAnsi = runInfo.FontNameHighAnsi 
                    });
                    hasProps = true;
                }
                
                if (runInfo.FontSize.HasValue)
                {
                    runProps.AppendChild(new FontSize { Val = new StringValue(runInfo.FontSize.Value.ToString()) });
                    hasProps = true;
                }
                
                if (!string.IsNullOrEmpty(runInfo.FontColor))
                {
                    runProps.AppendChild(new Color { Val = runInfo.FontColor });
                    hasProps = true;
                }
                
                if (runInfo.HighlightColor.HasValue)
                {
                    runProps.AppendChild(new Highlight { Val = runInfo.HighlightColor.Value });
                    hasProps = true;
                }

                if (hasProps)
                {
                    run.AppendChild(runProps);
                }

                run.AppendChild(new Text(useParaText ? (runIndex == 0 ? paraInfo.Text : "") : runInfo.Text));
                runIndex++;
                para.AppendChild(run);
            }
        }
        else
        {
            // A paragraph with no runs still gets one run carrying its text.
            para.AppendChild(new Run(new Text(paraInfo.Text)));
        }

        return para;
    }

    /// <summary>
    /// Adds a styles part that defines Normal as the default paragraph style, plus two bold
    /// headings: Heading1 at size 32 (16 pt) and Heading2 at size 28 (14 pt).
    /// </summary>
    private static void AddStylesToDocument(MainDocumentPart mainPart)
    {
        var part = mainPart.AddNewPart<StyleDefinitionsPart>();
        var styles = new DocumentFormat.OpenXml.Wordprocessing.Styles();

        var normalStyle = new Style()
        {
            Type = StyleValues.Paragraph,
            StyleId = "Normal",
            Default = true
        };
        normalStyle.AppendChild(new StyleName { Val = "Normal" });
        styles.AppendChild(normalStyle);

        var heading1Style = new Style()
        {
            Type = StyleValues.Paragraph,
            StyleId = "Heading1"
        };
        heading1Style.AppendChild(new StyleName { Val = "heading 1" });
        var h1RunProps = new StyleRunProperties();
        h1RunProps.AppendChild(new Bold());
        h1RunProps.AppendChild(new FontSize { Val = "32" });
        heading1Style.AppendChild(h1RunProps);
        styles.AppendChild(heading1Style);

        var heading2Style = new Style()
        {
            Type = StyleValues.Paragraph,
            StyleId = "Heading2"
        };
        heading2Style.AppendChild(new StyleName { Val = "heading 2" });
        var h2RunProps = new StyleRunProperties();
        h2RunProps.AppendChild(new Bold());
        h2RunProps.AppendChild(new FontSize { Val = "28" });
        heading2Style.AppendChild(h2RunProps);
        styles.AppendChild(heading2Style);

        part.Styles = styles;
    }

    /// <summary>
    /// Reports usage under the model selected in settings. Any exception, including a settings load
    /// failure, is swallowed so that reporting never fails a translation.
    /// </summary>
    private static async Task RecordTokenUsage(int tokenCount, string actionType, string actionDetail)
    {
        try
        {
            await PointsService.ReportUsageAsync(tokenCount, actionType, actionDetail, ApiSettings.Load().GetSelectedModel());
        }
        catch { }
    }

    /// <summary>
    /// Any error while writing the checkpoint is ignored, so a failed checkpoint does not stop the
    /// translation loop.
    /// </summary>
    private static async Task SaveIntermediateResult(string basePath, WordDocumentStructure structure, string suffix)
    {
        try
        {
            var tempPath = Path.ChangeExtension(basePath, suffix + ".docx");
            await SaveTranslatedDocumentAsync(tempPath, structure);
        }
        catch { }
    }
}
