/*
 * Reformats a Word document to match a paper format specification using the Open XML SDK. It edits
 * a copy, so the source file is never opened for writing. ApplyFormatAsync runs one pass in this
 * order: copy, link analyses to paragraph elements, strip page and section breaks outside the
 * cover, rebuild Heading1–Heading5, format each mapped paragraph, drop surplus blank paragraphs,
 * re-insert section breaks by section context, format tables, then hand page layout and
 * headers/footers to WordDocumentOperationService and save. Paragraphs are tied to analyses by
 * element reference, so the link survives removals that shift positions. ValidateFormat reopens a
 * document read-only and reports mismatches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// Holds only static members, so it keeps no state between calls; each method works on the
    /// document or body it is handed or opens itself.
    /// </summary>
    public class PaperFormatEngine
    {
        /// <summary>
        /// Runs the whole pipeline on a thread-pool thread. The token goes to Task.Run, so a token
        /// already cancelled stops the work before it starts, and it is checked once per paragraph
        /// in the main formatting loop. mapping must not hold two entries with the same
        /// ParagraphIndex, because ToDictionary throws on a duplicate key.
        /// </summary>
        public static async Task ApplyFormatAsync(
            string srcPath, string outPath, PaperFormatSpecification spec,
            List<ParagraphAnalysis> mapping,
            IProgress<FormatProgress>? progress = null,
            CancellationToken ct = default)
        {
            // Built once, outside the background work, and looked up by each analysis's
            // MappedStyleKey in the main loop.
            var styleMap = spec.BuildStyleMap();

            await Task.Run(() =>
            {
                progress?.Report(new FormatProgress { Message = "复制文档...", Percent = 5 });
                // Overwrites any existing file at outPath; every later edit goes to this copy.
                File.Copy(srcPath, outPath, true);

                progress?.Report(new FormatProgress { Message = "应用格式规则...", Percent = 10 });

                // Opened for editing and disposed at the end of the lambda; the explicit Save near
                // the end writes the main part.
                using var doc = WordprocessingDocument.Open(outPath, true);
                // The exception is thrown inside the task, so it reaches the caller through the
                // awaited task.
                var body = doc.MainDocumentPart?.Document?.Body
                    ?? throw new InvalidOperationException("无法打开目标文档");

                // ParagraphIndex values are read as positions in this list, which
                // CollectParagraphsFromBody builds.
                var paragraphs = CollectParagraphsFromBody(body);
                int total = paragraphs.Count;

                // Keyed by the original indices; only the blank-paragraph cleanup reads it, and
                // only for the analysis texts.
                var analysisMap = mapping.ToDictionary(a => a.ParagraphIndex);

                // Links each paragraph element to its analysis by reference. It is built now,
                // while indices still match positions, because the removals below shift positions
                // but leave surviving elements the same objects. Indices outside the list are
                // ignored, and a later entry for the same index replaces an earlier one.
                var paraMap = new Dictionary<Paragraph, ParagraphAnalysis>();
                foreach (var ma in mapping)
                {
                    if (ma.ParagraphIndex >= 0 && ma.ParagraphIndex < paragraphs.Count)
                        paraMap[paragraphs[ma.ParagraphIndex]] = ma;
                }

                progress?.Report(new FormatProgress { Message = "清理非封面区域的分页/分节符...", Percent = 10 });

                // Runs before any paragraph is given a HeadingN style id, so each such id resolves
                // to a style built from the spec.
                EnsureHeadingStylesExist(doc, spec);

                var stylesPart = doc.MainDocumentPart?.StyleDefinitionsPart;
                // Page-break-before is cleared from every style definition, cover styles included,
                // so page breaks come only from the direct settings added later in this method.
                if (stylesPart?.Styles != null)
                {
                    foreach (var sDef in stylesPart.Styles.Elements<Style>())
                    {
                        var sParaProps = sDef.StyleParagraphProperties;
                        if (sParaProps?.PageBreakBefore != null)
                            sParaProps.PageBreakBefore = null;
                    }
                }

                List<Paragraph> emptyToRemove = new();
                int removedPageBreaks = 0;
                int removedSectionBreaks = 0;
                // First pass. Every paragraph not tagged as cover loses direct page-break-before,
                // paragraph-level section properties, and page or column breaks inside its runs. A
                // paragraph without an analysis, or whose analysis is not an
                // EnhancedParagraphAnalysis, counts as non-cover.
                for (int i = 0; i < paragraphs.Count; i++)
                {
                    bool isCover = false;
                    if (paraMap.TryGetValue(paragraphs[i], out var ann))
                        if (ann is EnhancedParagraphAnalysis ea && ea.SectionContext == PaperSectionContext.Cover) isCover = true;

                    if (!isCover)
                    {
                        var para = paragraphs[i];
                        var paraProps = para.ParagraphProperties;
                        if (paraProps?.PageBreakBefore != null)
                        {
                            paraProps.PageBreakBefore = null;
                            removedPageBreaks++;
                        }

                        // A sectPr inside paragraph properties ends a section at that paragraph in
                        // WordprocessingML; removing it merges that section into the following
                        // one. ApplySectionBreaksByContext re-adds the breaks later.
                        var paraSectionProps = paraProps?.GetFirstChild<SectionProperties>();
                        if (paraSectionProps != null)
                        {
                            paraSectionProps.Remove();
                            removedSectionBreaks++;
                        }

                        // Only direct Run children are inspected, so runs nested in hyperlinks or
                        // other containers keep their breaks.
                        var pageBreakRuns = para.Elements<Run>()
                            .Where(r => r.Descendants<Break>().Any(b => b.Type?.Value == BreakValues.Page || b.Type?.Value == BreakValues.Column)).ToList();
                        foreach (var pbRun in pageBreakRuns)
                        {
                            var breakElems = pbRun.Descendants<Break>()
                                .Where(b => b.Type?.Value == BreakValues.Page || b.Type?.Value == BreakValues.Column)
                                .ToList();
                            bool hasText = pbRun.Descendants<Text>().Any(t => !string.IsNullOrWhiteSpace(t.Text)) ||
                                         HasAnyImage(pbRun);
                            // A run whose only content is breaks and whitespace is deleted whole;
                            // a run with visible text or an image loses only its page and column
                            // break elements.
                            if (!hasText)
                            {
                                // 空页面级 Run（仅含分页/分列符）：直接移除整个 Run
                                pbRun.Remove();
                            }
                            else
                            {
                                // 有实际文本的 Run：只移除其中的分页符/分列符元素
                                foreach (var brk in breakElems)
                                    brk.Remove();
                            }
                            // Counts one per run handled, even when that run held several breaks.
                            removedPageBreaks++;
                        }

                        // A paragraph left with no text, image or equation after break removal is
                        // queued here and removed after the scan.
                        if (pageBreakRuns.Count > 0)
                        {
                            bool hasText = !string.IsNullOrEmpty(
                                string.Concat(para.Descendants<Text>().Select(t => t.Text)).Trim());
                            bool hasImage = HasAnyImage(para);
                            bool hasOfficeMath = para.Descendants<DocumentFormat.OpenXml.Math.OfficeMath>().Any();
                            if (!hasText && !hasImage && !hasOfficeMath)
                                emptyToRemove.Add(para);
                        }
                    }
                }

                // The last paragraph in document order, which may sit inside a table, is never
                // deleted, so the body keeps a final paragraph.
                var lastParaForRemoval = body.Descendants<Paragraph>().LastOrDefault();
                foreach (var p in emptyToRemove)
                    if (!ReferenceEquals(p, lastParaForRemoval))
                        p.Remove();

                // Re-collected because the removals changed positions; paraMap still resolves
                // because it holds element references.
                paragraphs = CollectParagraphsFromBody(body);
                total = paragraphs.Count;

                int applied = 0, skipped = 0, skippedCover = 0;
                int drawingParaCount = 0;

                // Main pass: formats each paragraph that has an analysis whose style key exists in
                // the spec.
                for (int i = 0; i < paragraphs.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();

                    // Reports every 50 paragraphs and scales the index into 15–80%. For example, i
                    // = 100 and total = 400 give 15 + 6500/400 = 15 + 16 = 31 with integer
                    // division. Math.Max keeps an empty list from dividing by zero.
                    if (i % 50 == 0)
                        progress?.Report(new FormatProgress
                        {
                            Message = $"格式化段落 {i}/{total}...",
                            Percent = 15 + (i * 65 / Math.Max(total, 1))
                        });

                    // Paragraphs with no analysis, an empty style key, or a key missing from the
                    // spec's map are left exactly as they are and counted as skipped.
                    if (!paraMap.TryGetValue(paragraphs[i], out var analysis))
                    {
                        skipped++;
                        continue;
                    }

                    if (string.IsNullOrEmpty(analysis.MappedStyleKey))
                    {
                        skipped++;
                        continue;
                    }

                    if (!styleMap.TryGetValue(analysis.MappedStyleKey, out var style))
                    {
                        skipped++;
                        continue;
                    }

                    // 有图片段落：只设置水平居中，不改其他格式
                    if (analysis is EnhancedParagraphAnalysis eaFlag && eaFlag.HasDrawing)
                    {
                        // Drawing paragraphs are tested before the cover test, so an image on the
                        // cover is also centred. Only justification and first-line indent change.
                        ApplyAlignmentOnly(paragraphs[i]);
                        drawingParaCount++;
                        continue;
                    }

                    // Cover paragraphs keep all their original formatting; the break-removal pass
                    // also spared them.
                    if (analysis is EnhancedParagraphAnalysis ea && ea.SectionContext == PaperSectionContext.Cover)
                    {
                        skippedCover++;
                        continue;
                    }

                    // The "equation" key gets the tab-stop layout for numbered formulas; every
                    // other key goes through the general style path.
                    if (analysis.MappedStyleKey == "equation")
                        ApplyMathParagraphFormat(paragraphs[i], style, spec);
                    else
                        ApplyStyleToParagraph(paragraphs[i], style, spec);
                    applied++;

                    // Set after the style is applied; ApplyStyleToParagraph never touches
                    // page-break-before, so this setting stays.
                    if (style.PageBreakBefore)
                    {
                        var paraProps = paragraphs[i].ParagraphProperties ?? new ParagraphProperties();
                        if (paragraphs[i].ParagraphProperties == null)
                            paragraphs[i].InsertAt(paraProps, 0);
                        paraProps.PageBreakBefore = new PageBreakBefore();
                    }

                    // A section break belongs on the paragraph that ends a section, so it goes on
                    // the previous paragraph; i > 0 skips the first paragraph, which has no
                    // predecessor.
                    if (style.SectionBreakNextPage && i > 0)
                    {
                        AddSectionBreakNextPage(paragraphs[i - 1]);
                    }
                }

                progress?.Report(new FormatProgress { Message = "清理多余空行和空页...", Percent = 82 });
                // Runs after formatting, and uses analysisMap texts to tell which blank lines come
                // right before heading-like paragraphs.
                CleanupBlankParagraphsAndPages(body, analysisMap, styleMap);

                // ---- 根据 SectionContext 在原文段落上重新插入正确位置的分节符 ----
                paragraphs = CollectParagraphsFromBody(body);
                // The list is rebuilt after cleanup; breaks are placed by SectionContext on the
                // surviving elements that are found through paraMap.
                ApplySectionBreaksByContext(paragraphs, paraMap);

                progress?.Report(new FormatProgress { Message = "格式化表格...", Percent = 86 });
                // Cell paragraphs already formatted in the main loop have their alignment,
                // first-line indent and fonts overwritten here in rows that have a table style.
                ApplyTableStyle(body, spec);

                progress?.Report(new FormatProgress { Message = "设置页面版式...", Percent = 90 });
                WordDocumentOperationService.ApplyPageSettings(body, spec);

                progress?.Report(new FormatProgress { Message = "设置页眉页脚...", Percent = 95 });
                // Takes the per-section header and footer path when the body has a direct sectPr
                // child, and the single-section path otherwise.
                if (body.Elements<SectionProperties>().Any())
                {
                    WordDocumentOperationService.ApplyHeaderFooterPerSection(doc, spec, mapping);
                }
                else
                {
                    WordDocumentOperationService.ApplyHeaderFooter(doc, spec);
                }

                // Saves the main document part explicitly before disposal closes the package.
                doc.MainDocumentPart!.Document.Save();

                progress?.Report(new FormatProgress { Message = "格式化完成", Percent = 100 });
            }, ct);
        }

        /// <summary>
        /// Counts DrawingML drawings, VML pictures and VML image data anywhere below the element as
        /// an image.
        /// </summary>
        internal static bool HasAnyImage(OpenXmlElement el)
            => el.Descendants<Drawing>().Any() || el.Descendants<Picture>().Any() || el.Descendants<DocumentFormat.OpenXml.Vml.ImageData>().Any();

        /// <summary>
        /// Replaces each of the Heading1–Heading5 definitions with one built from the spec's
        /// heading1–heading5 entries, and creates the styles part when the document has none.
        /// Existing numbering and outline level are copied onto the new definition, so heading
        /// numbering and outline levels stay as the document had them.
        /// </summary>
        internal static void EnsureHeadingStylesExist(WordprocessingDocument doc, PaperFormatSpecification spec)
        {
            var stylesPart = doc.MainDocumentPart?.StyleDefinitionsPart;
            if (stylesPart == null)
            {
                stylesPart = doc.MainDocumentPart!.AddNewPart<StyleDefinitionsPart>();
                stylesPart.Styles = new Styles();
            }
            if (stylesPart.Styles == null)
            {
                stylesPart.Styles = new Styles();
            }

            var styleMap = spec.BuildStyleMap();
            string[] keys = { "heading1", "heading2", "heading3", "heading4", "heading5" };

            for (int i = 0; i < 5; i++)
            {
                string key = keys[i];
                string styleId = $"Heading{i + 1}";

                var existingStyle = stylesPart.Styles.Elements<Style>()
                    .FirstOrDefault(s => s.StyleId?.Value == styleId);
                // Cloned before the old style is removed, because the originals leave the tree
                // along with it.
                var oldNumPr = existingStyle?.StyleParagraphProperties?.NumberingProperties?.CloneNode(true) as NumberingProperties;
                var oldOutline = existingStyle?.StyleParagraphProperties?.OutlineLevel?.CloneNode(true) as OutlineLevel;
                existingStyle?.Remove();

                // A heading key missing from the spec still yields a bare style based on Normal.
                // Beyond the carried-over numbering and outline level, it has no paragraph or run
                // properties.
                var styleInfo = styleMap.TryGetValue(key, out var si) ? si : null;
                var fontInfo = styleInfo?.Font;

                var style = new Style
                {
                    Type = StyleValues.Paragraph,
                    StyleId = styleId,
                    Default = false
                };
                style.AppendChild(new StyleName { Val = $"heading {i + 1}" });
                style.AppendChild(new BasedOn { Val = "Normal" });
                style.AppendChild(new NextParagraphStyle { Val = "Normal" });
                style.AppendChild(new PrimaryStyle());

                if (styleInfo != null)
                {
                    var spPr = new StyleParagraphProperties();
                    // Written only when either value is positive; both twip values are then
                    // written, so one of them may be 0.
                    if (styleInfo.SpacingBefore > 0 || styleInfo.SpacingAfter > 0)
                    {
                        spPr.SpacingBetweenLines = new SpacingBetweenLines
                        {
                            Before = styleInfo.SpacingBeforeTwips.ToString(),
                            After = styleInfo.SpacingAfterTwips.ToString()
                        };
                    }
                    if (fontInfo != null && !string.IsNullOrEmpty(fontInfo.Alignment))
                    {
                        // Alignment text it does not recognise falls back to Left here, whereas
                        // ApplyAlignment falls back to justified.
                        spPr.Justification = new Justification
                        {
                            Val = fontInfo.Alignment.ToLower() switch
                            {
                                "center" => JustificationValues.Center,
                                "right" => JustificationValues.Right,
                                "left" => JustificationValues.Left,
                                "justify" => JustificationValues.Both,
                                _ => JustificationValues.Left
                            }
                        };
                    }
                    style.AppendChild(spPr);
                }

                if (fontInfo != null)
                {
                    var spRPr = new StyleRunProperties();
                    if (!string.IsNullOrEmpty(fontInfo.FontName))
                    {
                        // Western slots use FontNameWestern when set and the East Asian name
                        // otherwise.
                        spRPr.RunFonts = new RunFonts
                        {
                            Ascii = fontInfo.FontNameWestern ?? fontInfo.FontName,
                            HighAnsi = fontInfo.FontNameWestern ?? fontInfo.FontName,
                            EastAsia = fontInfo.FontName
                        };
                    }
                    if (fontInfo.FontSize > 0)
                    {
                        // WordprocessingML sizes are half-points: 10.5 pt becomes "21" and 12 pt
                        // becomes "24".
                        spRPr.FontSize = new FontSize { Val = (fontInfo.FontSize * 2).ToString("F0") };
                        spRPr.FontSizeComplexScript = new FontSizeComplexScript
                            { Val = (fontInfo.FontSize * 2).ToString("F0") };
                    }
                    if (fontInfo.Bold) spRPr.Bold = new Bold();
                    if (fontInfo.Italic) spRPr.Italic = new Italic();
                    // Black ("000000") is left unset, so the inherited colour applies; a leading
                    // '#' is stripped.
                    if (!string.IsNullOrEmpty(fontInfo.Color) && fontInfo.Color != "000000")
                        spRPr.Color = new Color { Val = fontInfo.Color.TrimStart('#') };
                    style.AppendChild(spRPr);
                }

                if (oldNumPr != null || oldOutline != null)
                {
                    // Created here when the spec had no heading entry, so the carried-over
                    // numbering and outline level still have a container.
                    style.StyleParagraphProperties ??= new StyleParagraphProperties();
                    if (oldNumPr != null) style.StyleParagraphProperties.NumberingProperties = oldNumPr;
                    if (oldOutline != null) style.StyleParagraphProperties.OutlineLevel = oldOutline;
                }

                stylesPart.Styles.AppendChild(style);
            }

            stylesPart.Styles.Save();
        }

        /// <summary>
        /// Only heading1–heading5 map to dedicated Word styles. Every other key, captions and
        /// abstract titles included, becomes Normal and relies on direct formatting.
        /// </summary>
        internal static string ResolveWordStyleId(string styleKey) => styleKey switch
        {
            "heading1" => "Heading1",
            "heading2" => "Heading2",
            "heading3" => "Heading3",
            "heading4" => "Heading4",
            "heading5" => "Heading5",
            _ => "Normal"
        };

        /// <summary>
        /// ResolveWordStyleId 的逆映射：段落样式 Heading1…Heading5 → heading1…heading5，其余为正文
        /// </summary>
        public static string? ResolveStyleKeyFromParagraph(Paragraph para)
        {
            // Reads only the paragraph's direct style id; a missing properties element or style id
            // falls to the default branch.
            var styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            return styleId switch
            {
                "Heading1" => StyleKeys.Heading1,
                "Heading2" => StyleKeys.Heading2,
                "Heading3" => StyleKeys.Heading3,
                "Heading4" => StyleKeys.Heading4,
                "Heading5" => StyleKeys.Heading5,
                _ => StyleKeys.BodyText
            };
        }

        /// <summary>
        /// Attaches a next-page section break to para and creates its properties when needed. If
        /// para already ends a section, it does nothing, so repeated requests for one paragraph add
        /// only one break. The new sectPr carries only its type.
        /// </summary>
        private static void AddSectionBreakNextPage(Paragraph para)
        {
            var paraProps = para.ParagraphProperties ?? new ParagraphProperties();
            if (para.ParagraphProperties == null) para.InsertAt(paraProps, 0);

            if (paraProps.GetFirstChild<SectionProperties>() != null) return;

            var sectionProps = new SectionProperties(
                new SectionType { Val = SectionMarkValues.NextPage }
            );
            paraProps.AppendChild(sectionProps);
        }

        /// <summary>
        /// 根据 SectionContext 在正确位置插入分节符。
        /// - 正文开始前插入分节符，页码从 1 重新开始
        /// - 目录前插入分节符
        /// - 中文摘要前插入分节符
        /// - 正文中除第一个外的每个一级标题前插入分节符
        /// </summary>
        private static void ApplySectionBreaksByContext(List<Paragraph> paragraphs, Dictionary<Paragraph, ParagraphAnalysis> paraMap)
        {
            // Records the first index of each context, scanning in document order; paragraphs
            // without an EnhancedParagraphAnalysis are ignored.
            int? bodyStart = null;
            int? tocStart = null;
            int? abstractCnStart = null;

            for (int i = 0; i < paragraphs.Count; i++)
            {
                if (!paraMap.TryGetValue(paragraphs[i], out var a)) continue;
                if (a is not EnhancedParagraphAnalysis ea) continue;

                if (bodyStart == null && ea.SectionContext == PaperSectionContext.Body)
                    bodyStart = i;
                if (tocStart == null && ea.SectionContext == PaperSectionContext.TableOfContents)
                    tocStart = i;
                if (abstractCnStart == null && ea.SectionContext == PaperSectionContext.AbstractChinese)
                    abstractCnStart = i;
            }

            // The paragraph just before the first body paragraph ends a section, and that sectPr
            // gets page numbering restarting at 1 in decimal. An index of 0 is skipped because
            // there is no preceding paragraph.
            if (bodyStart is > 0)
            {
                var para = paragraphs[bodyStart.Value - 1];
                AddSectionBreakNextPage(para);
                var sectPr = para.ParagraphProperties?.GetFirstChild<SectionProperties>();
                if (sectPr != null)
                {
                    // Reuses a PageNumberType the sectPr already had, for example one from an
                    // earlier break on the same paragraph.
                    var pgNum = sectPr.GetFirstChild<PageNumberType>() ?? sectPr.AppendChild(new PageNumberType());
                    pgNum.Start = 1;
                    pgNum.Format = NumberFormatValues.Decimal;
                }
            }

            // The first table-of-contents paragraph and the first Chinese-abstract paragraph get
            // the same treatment; each is skipped when the context is absent or starts at index 0.
            if (tocStart is > 0)
                AddSectionBreakNextPage(paragraphs[tocStart.Value - 1]);

            if (abstractCnStart is > 0)
                AddSectionBreakNextPage(paragraphs[abstractCnStart.Value - 1]);

            // From the body start, or from the top when there is no body context, every heading1
            // after the first gets a break on its preceding paragraph. For example, heading1
            // paragraphs at 40, 90 and 150 with bodyStart 40 put breaks on 89 and 149.
            int heading1Count = 0;
            for (int i = bodyStart ?? 0; i < paragraphs.Count; i++)
            {
                if (!paraMap.TryGetValue(paragraphs[i], out var a)) continue;
                if (a.MappedStyleKey != "heading1") continue;
                heading1Count++;
                if (heading1Count > 1 && i > 0)
                    AddSectionBreakNextPage(paragraphs[i - 1]);
            }
        }

        /// <summary>
        /// Clears legacy decoration and trims leading space for heading-like keys, then sets the
        /// Word style id. Keyword paragraphs are then split into label and content runs; any other
        /// paragraph gets alignment, line spacing, indent, spacing and fonts. These settings are
        /// direct formatting on top of the style id, so they take priority over the style
        /// definition.
        /// </summary>
        public static void ApplyStyleToParagraph(Paragraph para, ResolvedParagraphStyle style, PaperFormatSpecification spec)
        {
            var pPr = EnsureParagraphProperties(para);
            ClearLegacyFormatting(para, pPr);
            if (IsHeadingKey(style.StyleKey))
                TrimLeadingWhitespace(para);

            string wordStyleId = ResolveWordStyleId(style.StyleKey);
            pPr.ParagraphStyleId = new ParagraphStyleId { Val = wordStyleId };

            // 关键词段落特殊处理：保留标签（如"关键词："）的独立格式，只对内容应用正文样式
            if (style.StyleKey == "keyword_content" || style.StyleKey == "keyword_content_en")
            {
                // Keyword paragraphs skip the alignment, spacing and indent steps and keep
                // whatever paragraph settings they already had.
                ApplyKeywordContentFormat(para, pPr, spec, style.StyleKey);
                return;
            }

            ApplyAlignment(pPr, style);
            ApplyLineSpacing(pPr, style);
            ApplyIndentation(pPr, style);
            ApplySpacing(pPr, style);
            // Turns off document-grid snapping, so the line spacing set above is used as written.
            pPr.SnapToGrid = new SnapToGrid { Val = false };
            ApplyRunFormat(para, pPr, style);
        }

        /// <summary>关键词段落格式化：保留标签格式，只改内容部分</summary>
        private static void ApplyKeywordContentFormat(Paragraph para, ParagraphProperties pPr, PaperFormatSpecification spec, string styleKey)
        {
            // Joins the text of every descendant Text element; the result is used both to find the
            // label and to rebuild the runs.
            string fullText = string.Concat(para.Descendants<Text>().Select(t => t.Text));
            bool isEnglish = styleKey == "keyword_content_en";

            // 尝试找到标签结尾的位置（冒号）
            int colonIdx = -1;
            // Searched in list order with a case-insensitive comparison, so the cased English
            // variants all match the same text and the first hit wins; colonIdx ends just past the
            // label.
            string[] zhLabels = { "关键词：", "关键词:", "关键字：", "关键字:" };
            string[] enLabels = { "Key words:", "Key Words:", "KEY WORDS:", "Keywords:", "keywords:", "KEYWORDS:" };
            var labels = isEnglish ? enLabels : zhLabels;
            foreach (var lbl in labels)
            {
                int idx = fullText.IndexOf(lbl, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0) { colonIdx = idx + lbl.Length; break; }
            }

            // 如果找不到标签，整个段落使用内容格式
            if (colonIdx <= 0)
            {
                // When no label is found, the content font is applied across the whole paragraph
                // through ApplyRunFormat.
                var contFont = isEnglish ? spec.Fonts.KeywordContentEn : spec.Fonts.KeywordContent;
                ApplyRunFormat(para, pPr, CreateStyleFromFontSpec(styleKey, "关键词内容", contFont));
                return;
            }

            // 拆分两个部分分别赋予不同格式
            var labelFont = isEnglish ? spec.Fonts.KeywordLabelEn : spec.Fonts.KeywordLabel;
            var contentFont = isEnglish ? spec.Fonts.KeywordContentEn : spec.Fonts.KeywordContent;

            string labelKey = isEnglish ? "keyword_label_en" : "keyword_label";
            var labelStyle = CreateStyleFromFontSpec(labelKey, isEnglish ? "英文关键词标签" : "关键词标签", labelFont);
            var contentStyle = CreateStyleFromFontSpec(isEnglish ? "keyword_content_en" : "keyword_content", isEnglish ? "英文关键词内容" : "关键词内容", contentFont);

            // 清空原有 Run，创建新的两个 Run
            foreach (var run in para.Elements<Run>().ToList())
                run.Remove();

            // 标签部分
            var labelRun = new Run();
            // Only direct Run children were removed above; other children such as the properties
            // element stay, and the two new runs are appended after them.
            labelRun.RunProperties = new RunProperties();
            ApplyFontToRunProperties(labelRun.RunProperties, labelStyle);
            // For example, "Keywords: deep learning" gives index 0 and label length 9, so colonIdx
            // is 9. The label run gets "Keywords:" and the content run gets " deep learning", with
            // the space kept by Preserve.
            labelRun.AppendChild(new Text(fullText.Substring(0, colonIdx)) { Space = SpaceProcessingModeValues.Preserve });
            para.AppendChild(labelRun);

            // 内容部分
            if (colonIdx < fullText.Length)
            {
                // No content run is added when the text ends right after the label.
                var contentRun = new Run();
                contentRun.RunProperties = new RunProperties();
                ApplyFontToRunProperties(contentRun.RunProperties, contentStyle);
                contentRun.AppendChild(new Text(fullText.Substring(colonIdx)) { Space = SpaceProcessingModeValues.Preserve });
                para.AppendChild(contentRun);
            }
        }

        /// <summary>
        /// Wraps a font spec in a style that sets only key, display name and font.
        /// </summary>
        private static ResolvedParagraphStyle CreateStyleFromFontSpec(string key, string displayName, FontSpec font)
        {
            return new ResolvedParagraphStyle { StyleKey = key, DisplayName = displayName, Font = font };
        }

        /// <summary>
        /// Rebuilds a run's font properties from scratch. All four font slots take FontName, with
        /// no separate Western font, and size is written in half-points. Bold and italic are
        /// written explicitly true or false, so inherited values cannot show through. Returns at
        /// once for a null argument.
        /// </summary>
        private static void ApplyFontToRunProperties(RunProperties rPr, ResolvedParagraphStyle style)
        {
            if (rPr == null) return;
            var font = style.Font;
            rPr.RemoveAllChildren<RunFonts>();
            rPr.RemoveAllChildren<FontSize>();
            rPr.RemoveAllChildren<FontSizeComplexScript>();
            rPr.RemoveAllChildren<Bold>();
            rPr.RemoveAllChildren<Italic>();

            if (!string.IsNullOrEmpty(font.FontName))
                rPr.AppendChild(new RunFonts { Ascii = font.FontName, HighAnsi = font.FontName, EastAsia = font.FontName, ComplexScript = font.FontName });
            if (font.FontSize > 0)
            {
                // Formats with no format string, so 10.5 pt gives "21".
                string sizeStr = (font.FontSize * 2).ToString();
                rPr.AppendChild(new FontSize { Val = sizeStr });
                rPr.AppendChild(new FontSizeComplexScript { Val = sizeStr });
            }
            rPr.AppendChild(new Bold { Val = font.Bold });
            rPr.AppendChild(new BoldComplexScript { Val = font.Bold });
            rPr.AppendChild(new Italic { Val = font.Italic });
            rPr.AppendChild(new ItalicComplexScript { Val = font.Italic });
        }

        /// <summary>
        /// Sets alignment and before/after spacing from the style and turns off grid snapping;
        /// fonts and indentation are left alone.
        /// </summary>
        private static void ApplyAlignmentOnly(Paragraph para, ResolvedParagraphStyle style)
        {
            var pPr = EnsureParagraphProperties(para);
            ApplyAlignment(pPr, style);
            ApplySpacing(pPr, style);
            pPr.SnapToGrid = new SnapToGrid { Val = false };
        }

        /// <summary>有附图段落：只设置居中并清除首行缩进</summary>
        private static void ApplyAlignmentOnly(Paragraph para)
        {
            // A paragraph with no properties element is left untouched and keeps its default
            // alignment.
            var pPr = para.ParagraphProperties;
            if (pPr == null) return;
            pPr.RemoveAllChildren<Justification>();
            pPr.Justification = new Justification { Val = JustificationValues.Center };
            // Only first-line indents are cleared, so the centred image is not shifted; when no
            // left, right or hanging value remains, the whole element is dropped.
            if (pPr.Indentation != null)
            {
                pPr.Indentation.FirstLine = null;
                pPr.Indentation.FirstLineChars = null;
                // 若 Left/Right 也都为空，整个 Indentation 删掉
                if (string.IsNullOrEmpty(pPr.Indentation.Left?.Value)
                    && string.IsNullOrEmpty(pPr.Indentation.Right?.Value)
                    && string.IsNullOrEmpty(pPr.Indentation.Hanging?.Value))
                {
                    pPr.Indentation = null;
                }
            }
        }

        /// <summary>
        /// 公式段落格式：公式本体居中，右侧编号（如 (3.1)）右对齐。
        /// 通过两个制表位实现：居中制表位(页面中心) + 右制表位(右边距),
        /// 把识别到的编号 Run 拼到段落末尾。
        /// </summary>
        private static void ApplyMathParagraphFormat(Paragraph para, ResolvedParagraphStyle style, PaperFormatSpecification spec)
        {
            // Existing justification and tab stops are dropped and the first line is reset to
            // zero, so only the tab stops added below apply.
            var pPr = EnsureParagraphProperties(para);
            pPr.RemoveAllChildren<Justification>();
            pPr.RemoveAllChildren<Tabs>();
            pPr.Indentation = new Indentation { FirstLine = "0" };
            pPr.SnapToGrid = new SnapToGrid { Val = false };

            // 提取(编号)： 扫描段末的 (X.X) 或 (x.x) 模式
            string? tagText = ExtractFormulaTag(para);

            // With a recognised number the paragraph is rebuilt around a centre stop and a right
            // stop; without one it is simply centred.
            if (!string.IsNullOrEmpty(tagText))
            {
                // 计算页面文字区域宽度和制表位位置
                int pageTextWidth = ComputePageTextWidth(spec);
                // With 25 mm side margins, each margin is 1417 twips and the width is 11906 − 2834
                // = 9072, so the stops sit at 4536 (centre) and 9072 (right).
                int centerPos = pageTextWidth / 2;
                int rightPos = pageTextWidth;

                var tabs = new Tabs();
                tabs.AppendChild(new TabStop { Val = TabStopValues.Center, Position = centerPos });
                tabs.AppendChild(new TabStop { Val = TabStopValues.Right, Position = rightPos });
                pPr.AppendChild(tabs);

                // 重建段落: [Tab] [公式] [Tab] [编号]
                var children = para.ChildElements.ToList();
                // Math elements are taken from direct children only. Every other child that is not
                // the properties element and is not a text-less run counts as the numbering part
                // and goes after the second tab, so text-less runs are dropped in the rebuild.
                var mathElements = children.Where(c => c is DocumentFormat.OpenXml.Math.OfficeMath ||
                                                       c is DocumentFormat.OpenXml.Math.Paragraph).ToList();
                var tagRuns = children.Where(c => c is not ParagraphProperties && !mathElements.Contains(c)
                                                  && !(c is Run r && !r.Descendants<Text>().Any())).ToList();

                // Every child, the properties element included, is detached, and the properties
                // element is appended first again because paragraph properties must lead the
                // paragraph.
                foreach (var c in children) c.Remove();
                para.AppendChild(pPr);

                // Final order is tab, equation, tab, number: the centre stop centres the equation
                // and the right stop right-aligns the number.
                para.AppendChild(new Run(new TabChar()));

                foreach (var m in mathElements)
                    para.AppendChild(m.CloneNode(true));

                para.AppendChild(new Run(new TabChar()));

                foreach (var tr in tagRuns)
                    para.AppendChild(tr.CloneNode(true));
            }
            else
            {
                // 无编号：公式单独居中
                pPr.Justification = new Justification { Val = JustificationValues.Center };
            }

            // Applied to the properties element, which now leads the rebuilt paragraph; the
            // style's first-line indent is not used for equations.
            ApplyLineSpacing(pPr, style);
            ApplySpacing(pPr, style);
        }

        /// <summary>从段落中提取公式编号(如 (3.1))</summary>
        private static string? ExtractFormulaTag(Paragraph para)
        {
            // Only Wordprocessing Text elements are read; OMML math text uses a different element
            // type and is not included.
            string text = string.Concat(para.Descendants<Text>().Select(t => t.Text)).Trim();
            if (string.IsNullOrEmpty(text)) return null;

            // 匹配末尾的 (数字.数字) 或 (数字) 或 (x.x)
            var match = System.Text.RegularExpressions.Regex.Match(text, @"\(([^)]+)\)\s*$");
            if (match.Success)
            {
                string inner = match.Groups[1].Value.Trim();
                // Accepts forms such as "3.1", "3-1", "12" or a letter prefix like "A3.1". For
                // example, text ending "(3.1)" returns "3.1", while "(see above)" returns null.
                if (System.Text.RegularExpressions.Regex.IsMatch(inner, @"^[\d]+[.\-][\d]+$|^[\d]+$|^[A-Za-z]?\d+[.\-]\d+$"))
                    return inner;
            }

            return null;
        }

        /// <summary>
        /// True when the run's joined text contains the tag in parentheses, such as "(3.1)" for tag
        /// "3.1".
        /// </summary>
        private static bool HasTagText(Run run, string tagText)
        {
            string rt = string.Concat(run.Descendants<Text>().Select(t => t.Text));
            return rt.Contains("(" + tagText + ")");
        }

        /// <summary>计算页面正文可用宽度（单位：twip）</summary>
        private static int ComputePageTextWidth(PaperFormatSpecification spec)
        {
            // Scales margins by 56.6929 twips per millimetre (1440 / 25.4) and truncates; the page
            // width stays 11906 twips whatever page size the spec names.
            var pl = spec.PageLayout;
            int leftMarginTwips = (int)(pl.MarginLeft * 56.6929);
            int rightMarginTwips = (int)(pl.MarginRight * 56.6929);
            int pageWidthTwips = 11906; // A4
            return pageWidthTwips - leftMarginTwips - rightMarginTwips;
        }

        /// <summary>
        /// Gives a table cell paragraph the row style's alignment and fonts and forces a zero
        /// first-line indent; line spacing and before/after spacing are not changed.
        /// </summary>
        private static void ApplyTableCellFormat(Paragraph para, ResolvedParagraphStyle style)
        {
            var pPr = EnsureParagraphProperties(para);
            ApplyAlignment(pPr, style);
            pPr.Indentation = new Indentation { FirstLine = "0" };
            ApplyRunFormat(para, pPr, style);
        }

        /// <summary>
        /// Inserts new properties at index 0, because paragraph properties must be the paragraph's
        /// first child.
        /// </summary>
        private static ParagraphProperties EnsureParagraphProperties(Paragraph para)
        {
            var pPr = para.ParagraphProperties ?? new ParagraphProperties();
            if (para.ParagraphProperties == null)
                para.InsertAt(pPr, 0);
            return pPr;
        }

        /// <summary>
        /// Removes paragraph shading and borders. On every run below the paragraph it removes
        /// shading, highlight, strike, double strike, underline, run border and character spacing.
        /// </summary>
        private static void ClearLegacyFormatting(Paragraph para, ParagraphProperties pPr)
        {
            if (pPr.Shading != null)
            {
                pPr.Shading.Remove();
                pPr.Shading = null;
            }
            if (pPr.ParagraphBorders != null)
            {
                pPr.ParagraphBorders.Remove();
                pPr.ParagraphBorders = null;
            }

            foreach (var run in para.Descendants<Run>())
            {
                var rPr = run.RunProperties;
                if (rPr == null) continue;
                if (rPr.Shading != null) { rPr.Shading.Remove(); rPr.Shading = null; }
                if (rPr.Highlight != null) { rPr.Highlight.Remove(); rPr.Highlight = null; }
                if (rPr.Strike != null) { rPr.Strike.Remove(); rPr.Strike = null; }
                if (rPr.DoubleStrike != null) { rPr.DoubleStrike.Remove(); rPr.DoubleStrike = null; }
                if (rPr.Underline != null) { rPr.Underline.Remove(); rPr.Underline = null; }
                if (rPr.Border != null) { rPr.Border.Remove(); rPr.Border = null; }
                if (rPr.Spacing != null) { rPr.Spacing.Remove(); rPr.Spacing = null; }
            }
        }

        /// <summary>
        /// Empty alignment keeps the existing justification. "center", "right" and "left" match
        /// case-insensitively; anything else, "justify" included, becomes justified (Both).
        /// </summary>
        private static void ApplyAlignment(ParagraphProperties pPr, ResolvedParagraphStyle style)
        {
            var align = style.Font.Alignment;
            if (string.IsNullOrEmpty(align)) return;

            var jc = align.ToLower() switch
            {
                "center" => JustificationValues.Center,
                "right" => JustificationValues.Right,
                "left" => JustificationValues.Left,
                _ => JustificationValues.Both
            };

            pPr.Justification = new Justification { Val = jc };
        }

        /// <summary>
        /// A non-positive value leaves line spacing untouched. The existing spacing element is
        /// reused, so its before/after values stay. Under the Auto rule Word reads Line in 240ths
        /// of a line, so 360 means 1.5 lines.
        /// </summary>
        private static void ApplyLineSpacing(ParagraphProperties pPr, ResolvedParagraphStyle style)
        {
            int twips = style.LineSpacingTwips;
            if (twips <= 0) return;

            var lineRule = style.LineSpacingRule switch
            {
                "exact" => LineSpacingRuleValues.Exact,
                "atLeast" => LineSpacingRuleValues.AtLeast,
                _ => LineSpacingRuleValues.Auto
            };

            var spacing = pPr.SpacingBetweenLines ?? new SpacingBetweenLines();
            spacing.Line = twips.ToString();
            spacing.LineRule = lineRule;
            pPr.SpacingBetweenLines = spacing;
        }

        /// <summary>
        /// Replaces the whole Indentation, so left, right and hanging indents are dropped. A zero
        /// first-line indent is written explicitly rather than omitted, so an inherited indent
        /// cannot apply.
        /// </summary>
        private static void ApplyIndentation(ParagraphProperties pPr, ResolvedParagraphStyle style)
        {
            if (style.FirstLineIndentChars > 0)
            {
                pPr.Indentation = new Indentation
                {
                    FirstLine = style.FirstLineIndentTwips.ToString()
                };
            }
            else
            {
                pPr.Indentation = new Indentation { FirstLine = "0" };
            }
        }

        /// <summary>
        /// Non-positive values are written as "0" rather than omitted, which overrides spacing
        /// inherited from the style. BeforeLines and AfterLines are cleared because in
        /// WordprocessingML they take precedence over Before and After.
        /// </summary>
        private static void ApplySpacing(ParagraphProperties pPr, ResolvedParagraphStyle style)
        {
            var spacing = pPr.SpacingBetweenLines ?? new SpacingBetweenLines();
            spacing.Before = style.SpacingBefore > 0 ? style.SpacingBeforeTwips.ToString() : "0";
            spacing.After = style.SpacingAfter > 0 ? style.SpacingAfterTwips.ToString() : "0";
            spacing.BeforeLines = null;
            spacing.AfterLines = null;
            pPr.SpacingBetweenLines = spacing;
        }

        /// <summary>
        /// Does nothing when the spec sets no size, no font names, and neither bold nor italic.
        /// Otherwise it replaces the paragraph mark's run properties and updates every run below
        /// the paragraph except image runs. Western names go to Ascii/HighAnsi and FontName to
        /// EastAsia; bold and italic are written explicitly even when off.
        /// </summary>
        private static void ApplyRunFormat(Paragraph para, ParagraphProperties pPr, ResolvedParagraphStyle style)
        {
            var font = style.Font;

            // 只当 FontInfo 中有实际设置时才应用格式
            if (font.FontSize <= 0 && string.IsNullOrEmpty(font.FontName)
                && string.IsNullOrEmpty(font.FontNameWestern)
                && !font.Bold && !font.Italic)
                return;

            // The cast truncates: 10.5 pt gives 21, and 10.25 pt gives 20.
            int fontSizeHalf = (int)(font.FontSize * 2);

            var rProps = new ParagraphMarkRunProperties();
            if (font.FontSize > 0)
            {
                rProps.AppendChild(new FontSize { Val = fontSizeHalf.ToString() });
                rProps.AppendChild(new FontSizeComplexScript { Val = fontSizeHalf.ToString() });
            }
            if (!string.IsNullOrEmpty(font.FontName) || !string.IsNullOrEmpty(font.FontNameWestern))
            {
                var rFonts = new RunFonts();
                if (!string.IsNullOrEmpty(font.FontNameWestern))
                {
                    rFonts.Ascii = font.FontNameWestern;
                    rFonts.HighAnsi = font.FontNameWestern;
                }
                if (!string.IsNullOrEmpty(font.FontName))
                {
                    rFonts.EastAsia = font.FontName;
                }
                rProps.AppendChild(rFonts);
            }
            if (font.Bold) rProps.AppendChild(new Bold());
            else rProps.AppendChild(new Bold { Val = false });
            if (font.Italic) rProps.AppendChild(new Italic());
            else rProps.AppendChild(new Italic { Val = false });

            pPr.ParagraphMarkRunProperties = rProps;

            foreach (var run in para.Descendants<Run>())
            {
                if (HasAnyImage(run)) continue;
                var rPr = run.RunProperties ?? new RunProperties();
                if (run.RunProperties == null)
                    run.InsertAt(rPr, 0);

                if (!string.IsNullOrEmpty(font.FontName) || !string.IsNullOrEmpty(font.FontNameWestern))
                {
                    // The RunFonts element is reused, so slots the spec does not cover, such as
                    // the complex-script font, keep their values.
                    var rf = rPr.RunFonts ?? new RunFonts();
                    if (!string.IsNullOrEmpty(font.FontNameWestern))
                    {
                        rf.Ascii = font.FontNameWestern;
                        rf.HighAnsi = font.FontNameWestern;
                    }
                    if (!string.IsNullOrEmpty(font.FontName))
                    {
                        rf.EastAsia = font.FontName;
                    }
                    rPr.RunFonts = rf;
                }
                if (font.FontSize > 0)
                {
                    rPr.FontSize = new FontSize { Val = fontSizeHalf.ToString() };
                    rPr.FontSizeComplexScript = new FontSizeComplexScript { Val = fontSizeHalf.ToString() };
                }
                rPr.Bold = new Bold { Val = font.Bold };
                rPr.BoldComplexScript = new BoldComplexScript { Val = font.Bold };
                rPr.Italic = new Italic { Val = font.Italic };
                rPr.ItalicComplexScript = new ItalicComplexScript { Val = font.Italic };
            }
        }

        /// <summary>
        /// Works on direct body paragraphs in three phases. Phase one removes paragraphs holding
        /// nothing but page or column breaks. Phase two trims runs of blank paragraphs: before a
        /// heading-like paragraph it keeps one unless that heading already has space before it, and
        /// blanks at the end of the body all go. Phase three collapses any runs that remain.
        /// </summary>
        private static void CleanupBlankParagraphsAndPages(Body body, Dictionary<int, ParagraphAnalysis> analysisMap, Dictionary<string, ResolvedParagraphStyle> styleMap)
        {
            // Indexes analyses by the first 20 characters of their text, leaving out blank texts;
            // when several share a prefix, the first one wins.
            var analysisLookup = analysisMap.Values
                .Where(a => !string.IsNullOrWhiteSpace(a.Text))
                .GroupBy(a => a.Text.Length > 20 ? a.Text.Substring(0, 20) : a.Text, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            // 本地包装：统一使用 HasAnyImage
            bool IsBlankPara(Paragraph para) =>
                string.IsNullOrEmpty(string.Concat(para.Descendants<Text>().Select(t => t.Text)).Trim())
                && !HasAnyImage(para)
                && !para.Descendants<DocumentFormat.OpenXml.Math.OfficeMath>().Any()
                && !para.Descendants<Break>().Any(b => b.Type?.Value == BreakValues.Page);

            var bodyElements = body.ChildElements.ToList();
            var toRemove = new HashSet<Paragraph>();
            foreach (var el in bodyElements)
            {
                if (el is Paragraph p)
                {
                    bool hasText = !string.IsNullOrEmpty(string.Concat(p.Descendants<Text>().Select(t => t.Text)).Trim());
                    bool hasImage = HasAnyImage(p);
                    bool hasPageBreak = p.Descendants<Break>().ToList().Any(b => b.Type?.Value == BreakValues.Page || b.Type?.Value == BreakValues.Column);

                    // Paragraphs with text, an image or an equation are kept; of the rest, only
                    // those holding a page or column break are candidates.
                    if (hasText || hasImage || p.Descendants<DocumentFormat.OpenXml.Math.OfficeMath>().Any()) continue;
                    if (!hasPageBreak) continue;

                    // Removed only if every run holds whitespace at most and every break in it is
                    // a page or column break, so a text-wrapping break keeps the paragraph.
                    bool allContentEmpty = p.Descendants<Run>().All(r =>
                        r.Descendants<Text>().All(t => string.IsNullOrWhiteSpace(t.Text)) &&
                        r.Descendants<Break>().All(b => b.Type?.Value == BreakValues.Page || b.Type?.Value == BreakValues.Column));
                    if (allContentEmpty)
                        toRemove.Add(p);
                }
            }
            foreach (var p in toRemove) p.Remove();

            // Recomputed after phase one's removals.
            var allParas = body.ChildElements.OfType<Paragraph>().ToList();
            var finalToRemove = new List<Paragraph>();
            for (int i = 0; i < allParas.Count; i++)
            {
                // A paragraph with a page break is not blank here, so it separates runs of blanks;
                // j ends on the first non-blank paragraph after the run that starts at i.
                if (!IsBlankPara(allParas[i])) continue;
                int j = i + 1;
                while (j < allParas.Count && IsBlankPara(allParas[j])) j++;
                // A run of blanks that reaches the end of the body is removed completely.
                if (j >= allParas.Count)
                {
                    for (int k = i; k < allParas.Count; k++)
                        if (IsBlankPara(allParas[k])) finalToRemove.Add(allParas[k]);
                    break;
                }
                // 空行之后是标题类段落时特殊处理
                var nextStyle = GetMappedStyle(allParas[j], ref analysisLookup, ref styleMap);
                // For example, blanks at 3, 4 and 5 before a heading at 6 with no space before: 4
                // and 5 go and 3 stays. If the heading has space before, all three go.
                if (ShouldPreserveAfterBlankParagraph(nextStyle))
                {
                    // 标题已有段前间距：空行全部移除；否则保留 1 个空行
                    if (nextStyle!.SpacingBefore > 0)
                    {
                        for (int k = i; k < j; k++) finalToRemove.Add(allParas[k]);
                    }
                    else
                    {
                        for (int k = i + 1; k < j; k++) finalToRemove.Add(allParas[k]);
                    }
                }
                else
                {
                    // 其余位置的连续空行全部移除
                    for (int k = i; k < j; k++) finalToRemove.Add(allParas[k]);
                }
                // Moves i past the run so that the loop's increment lands on j, the non-blank
                // paragraph.
                i = j - 1;
            }
            foreach (var p in finalToRemove)
                if (!toRemove.Contains(p)) p.Remove();

            // Phase three runs over what phase two left.
            RemoveConsecutiveBlankParagraphs(body);
        }

        /// <summary>
        /// A paragraph counts as blank when it has no image, equation or page break and only
        /// whitespace text. All blanks right before an image paragraph are removed; before any
        /// other paragraph, a run of two or more keeps only its last member, so "blank blank blank
        /// text" loses the first two. Only paragraph children are listed, so blanks on either side
        /// of a table count as one run.
        /// </summary>
        private static void RemoveConsecutiveBlankParagraphs(Body body)
        {
            bool IsBlank(Paragraph p)
            {
                if (HasAnyImage(p)) return false;
                if (p.Descendants<DocumentFormat.OpenXml.Math.OfficeMath>().Any()) return false;
                if (p.Descendants<Break>().Any(r => r.Type?.Value == BreakValues.Page)) return false;
                return string.IsNullOrWhiteSpace(string.Concat(p.Descendants<Text>().Select(t => t.Text)));
            }

            var allParas = body.ChildElements.OfType<Paragraph>().ToList();
            var consecutive = new List<Paragraph>();
            int removed = 0;

            foreach (var p in allParas)
            {
                if (IsBlank(p))
                {
                    consecutive.Add(p);
                    continue;
                }

                if (HasAnyImage(p) && consecutive.Count > 0)
                {
                    foreach (var blank in consecutive)
                    {
                        blank.Remove();
                        removed++;
                    }
                    consecutive.Clear();
                    continue;
                }

                if (consecutive.Count > 1)
                {
                    var last = consecutive[^1];
                    foreach (var blank in consecutive)
                    {
                        if (!ReferenceEquals(blank, last))
                        {
                            blank.Remove();
                            removed++;
                        }
                    }
                }
                consecutive.Clear();
            }

            // body 尾部连续空行：只保留最后一个
            if (consecutive.Count > 1)
            {
                var last = consecutive[^1];
                foreach (var blank in consecutive)
                {
                    if (!ReferenceEquals(blank, last))
                    {
                        blank.Remove();
                        removed++;
                    }
                }
            }
        }

        /// <summary>
        /// Every table, nested ones included, is centred, even when the table style is empty or
        /// "None". Otherwise "Full", "Simple", or three-line borders for any other value are
        /// applied. Cell paragraphs in the first row take table_header and those in later rows take
        /// table_body, when those keys exist.
        /// </summary>
        public static void ApplyTableStyle(Body body, PaperFormatSpecification spec)
        {
            var figureTable = spec.FigureTable;
            string tableStyle = figureTable?.TableStyle ?? "";
            var tables = body.Descendants<Table>().ToList();
            if (tables.Count == 0) return;

            var styleMap = spec.BuildStyleMap();
            styleMap.TryGetValue("table_header", out var headerStyle);
            styleMap.TryGetValue("table_body", out var bodyStyle);

            foreach (var table in tables)
            {
                ApplyTableCentering(table);

                if (string.IsNullOrEmpty(tableStyle) || tableStyle.Equals("None", StringComparison.OrdinalIgnoreCase))
                    continue;

                switch (tableStyle)
                {
                    case "Full": ApplyFullTableBorders(table); break;
                    case "Simple": ApplySimpleTableBorders(table); break;
                    default: ApplyThreeLineTableBorders(table); break;
                }

                // Only paragraphs directly in cells are formatted; rows whose style is missing are
                // left as they are.
                var rows = table.Elements<TableRow>().ToList();
                for (int ri = 0; ri < rows.Count; ri++)
                {
                    var rowStyle = ri == 0 ? headerStyle : bodyStyle;
                    if (rowStyle == null) continue;

                    foreach (var cell in rows[ri].Elements<TableCell>())
                    {
                        foreach (var para in cell.Elements<Paragraph>())
                        {
                            ApplyTableCellFormat(para, rowStyle);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes any existing table justification before appending the centred one, so only one
        /// remains.
        /// </summary>
        private static void ApplyTableCentering(Table table)
        {
            var tblPr = table.GetFirstChild<TableProperties>() ?? table.PrependChild(new TableProperties());
            tblPr.RemoveAllChildren<TableJustification>();
            tblPr.AppendChild(new TableJustification { Val = TableRowAlignmentValues.Center });
        }

        /// <summary>
        /// Border sizes are in eighths of a point. 12 gives 1.5 pt top and bottom rules, and the 6
        /// on each header cell's bottom edge gives the 0.75 pt rule under the header. Inside
        /// borders are cleared, so body rows have no rules.
        /// </summary>
        private static void ApplyThreeLineTableBorders(Table table)
        {
            var tblPr = table.GetFirstChild<TableProperties>() ?? table.PrependChild(new TableProperties());

            var tblBorders = new TableBorders(new OpenXmlElement[]
            {
                new TopBorder { Val = BorderValues.Single, Size = 12, Color = "000000", Space = 0 },
                new BottomBorder { Val = BorderValues.Single, Size = 12, Color = "000000", Space = 0 },
                new LeftBorder { Val = BorderValues.None, Size = 0, Space = 0 },
                new RightBorder { Val = BorderValues.None, Size = 0, Space = 0 },
                new InsideHorizontalBorder { Val = BorderValues.None, Size = 0, Space = 0 },
                new InsideVerticalBorder { Val = BorderValues.None, Size = 0, Space = 0 }
            });
            tblPr.TableBorders = tblBorders;

            var rows = table.Elements<TableRow>().ToList();
            if (rows.Count > 0)
            {
                foreach (var hcell in rows[0].Elements<TableCell>())
                {
                    // These cell borders replace whatever borders the header cells had before.
                    var hcellPr = hcell.GetFirstChild<TableCellProperties>() ?? hcell.PrependChild(new TableCellProperties());
                    hcellPr.TableCellBorders = new TableCellBorders(new OpenXmlElement[]
                    {
                        new BottomBorder { Val = BorderValues.Single, Size = 6, Color = "000000", Space = 0 }
                    });
                }
            }

            tblPr.TableJustification = new TableJustification { Val = TableRowAlignmentValues.Center };
        }

        /// <summary>
        /// Full grid: a 1 pt outer border (8 eighths) and 0.5 pt inside lines (4 eighths).
        /// </summary>
        private static void ApplyFullTableBorders(Table table)
        {
            var tblPr = table.GetFirstChild<TableProperties>() ?? table.PrependChild(new TableProperties());
            var tblBorders = new TableBorders(new OpenXmlElement[]
            {
                new TopBorder { Val = BorderValues.Single, Size = 8, Color = "000000", Space = 0 },
                new BottomBorder { Val = BorderValues.Single, Size = 8, Color = "000000", Space = 0 },
                new LeftBorder { Val = BorderValues.Single, Size = 8, Color = "000000", Space = 0 },
                new RightBorder { Val = BorderValues.Single, Size = 8, Color = "000000", Space = 0 },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "000000", Space = 0 },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "000000", Space = 0 }
            });
            tblPr.TableBorders = tblBorders;
            tblPr.TableJustification = new TableJustification { Val = TableRowAlignmentValues.Center };
        }

        /// <summary>
        /// Draws only 1 pt top and bottom lines, with no rule under the header row.
        /// </summary>
        private static void ApplySimpleTableBorders(Table table)
        {
            var tblPr = table.GetFirstChild<TableProperties>() ?? table.PrependChild(new TableProperties());
            var tblBorders = new TableBorders(new OpenXmlElement[]
            {
                new TopBorder { Val = BorderValues.Single, Size = 8, Color = "000000", Space = 0 },
                new BottomBorder { Val = BorderValues.Single, Size = 8, Color = "000000", Space = 0 },
                new LeftBorder { Val = BorderValues.None, Size = 0, Space = 0 },
                new RightBorder { Val = BorderValues.None, Size = 0, Space = 0 },
                new InsideHorizontalBorder { Val = BorderValues.None, Size = 0, Space = 0 },
                new InsideVerticalBorder { Val = BorderValues.None, Size = 0, Space = 0 }
            });
            tblPr.TableBorders = tblBorders;
            tblPr.TableJustification = new TableJustification { Val = TableRowAlignmentValues.Center };
        }

        /// <summary>
        /// Applies alignment, indentation and fonts to paragraphs mapped to figure or table
        /// captions. Indices are read against every Descendants paragraph of the body, nested
        /// tables included; keys at or beyond the end are skipped. Spacing and line spacing are not
        /// changed.
        /// </summary>
        public static void FormatFigureTableCaptions(Body body, PaperFormatSpecification spec, List<ParagraphAnalysis> mapping)
        {
            var styleMap = spec.BuildStyleMap();
            var paragraphs = body.Descendants<Paragraph>().ToList();
            var analysisMap = mapping.ToDictionary(a => a.ParagraphIndex);
            foreach (var kv in analysisMap)
            {
                if (kv.Key >= paragraphs.Count) continue;
                var analysis = kv.Value;
                if (string.IsNullOrEmpty(analysis.MappedStyleKey)) continue;
                if (analysis.MappedStyleKey != "figure_caption" && analysis.MappedStyleKey != "table_caption")
                    continue;
                if (!styleMap.TryGetValue(analysis.MappedStyleKey, out var si)) continue;
                var para = paragraphs[kv.Key];
                var pPr = EnsureParagraphProperties(para);
                ApplyAlignment(pPr, si);
                ApplyIndentation(pPr, si);
                ApplyRunFormat(para, pPr, si);
            }
        }

        /// <summary>
        /// Same steps as FormatFigureTableCaptions, for the reference title and reference entries.
        /// </summary>
        public static void FormatReferences(Body body, PaperFormatSpecification spec, List<ParagraphAnalysis> mapping)
        {
            var styleMap = spec.BuildStyleMap();
            var paragraphs = body.Descendants<Paragraph>().ToList();
            var analysisMap = mapping.ToDictionary(a => a.ParagraphIndex);
            foreach (var kv in analysisMap)
            {
                if (kv.Key >= paragraphs.Count) continue;
                var analysis = kv.Value;
                if (string.IsNullOrEmpty(analysis.MappedStyleKey)) continue;
                if (analysis.MappedStyleKey != "ref_title" && analysis.MappedStyleKey != "ref_item")
                    continue;
                if (!styleMap.TryGetValue(analysis.MappedStyleKey, out var si)) continue;
                var para = paragraphs[kv.Key];
                var pPr = EnsureParagraphProperties(para);
                ApplyAlignment(pPr, si);
                ApplyIndentation(pPr, si);
                ApplyRunFormat(para, pPr, si);
            }
        }

        /// <summary>
        /// Compares font size, East Asian font and alignment of each mapped paragraph with the
        /// spec, adding one violation per mismatched field. Cover paragraphs, and those whose key
        /// is empty or missing from the spec, are skipped.
        /// </summary>
        public static List<FormatViolation> ValidateFormat(string docPath, PaperFormatSpecification spec, List<ParagraphAnalysis> mapping)
        {
            var violations = new List<FormatViolation>();
            var styleMap = spec.BuildStyleMap();

            using var doc = WordprocessingDocument.Open(docPath, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null) return violations;

            // 导出时会删除空行：按先后顺序把分析中的非空段落与文档中的非空段落配对
            var paragraphs = body.Descendants<Paragraph>().Where(p => !string.IsNullOrWhiteSpace(string.Concat(p.Descendants<Text>().Select(t => t.Text)))).ToList();
            // Pairs analyses with paragraphs by order: the n-th analysis with non-blank text goes
            // with the n-th paragraph with non-blank text. For example, if analyses 0, 2 and 3
            // have text, they get keys 0, 1 and 2; keys beyond the paragraph count are skipped.
            var analysisMap = mapping.Where(a => !string.IsNullOrWhiteSpace(a.Text)).Select((a, i) => (a, i)).ToDictionary(x => x.i, x => x.a);

            int coverSkipped = 0;
            foreach (var kv in analysisMap)
            {
                if (kv.Key >= paragraphs.Count) continue;
                var analysis = kv.Value;
                if (string.IsNullOrEmpty(analysis.MappedStyleKey)) continue;
                if (!styleMap.TryGetValue(analysis.MappedStyleKey, out var style)) continue;

                if (analysis is EnhancedParagraphAnalysis eaV && eaV.SectionContext == PaperSectionContext.Cover)
                {
                    coverSkipped++;
                    continue;
                }
                var font = style.Font;

                var para = paragraphs[kv.Key];
                // 关键词段落的首个 Run 是标签（如"关键词："），内容格式看最后一个 Run
                var run = analysis.MappedStyleKey is "keyword_content" or "keyword_content_en"
                    ? para.Descendants<Run>().LastOrDefault() : para.Descendants<Run>().FirstOrDefault();
                // Cut to the first 30 characters plus "..." for display.
                var snippet = analysis.Text.Length > 30
                    ? analysis.Text.Substring(0, 30) + "..."
                    : analysis.Text;

                if (font.FontSize > 0)
                {
                    // Uses the run's own size and falls back to the paragraph mark; if neither is
                    // set, size is not checked. For example, a spec of 10.5 pt expects "21", so a
                    // run with "24" is reported as 12pt.
                    var actualSizeHalf = run?.RunProperties?.FontSize?.Val?.Value
                        ?? para.ParagraphProperties?.ParagraphMarkRunProperties?.GetFirstChild<FontSize>()?.Val?.Value;
                    if (actualSizeHalf != null)
                    {
                        int expected = (int)(font.FontSize * 2);
                        if (actualSizeHalf != expected.ToString())
                        {
                            violations.Add(new FormatViolation
                            {
                                ParagraphIndex = analysis.ParagraphIndex,
                                Text = snippet,
                                RuleName = style.DisplayName,
                                Field = "字号",
                                Expected = $"{font.FontSize}pt",
                                Actual = $"{int.Parse(actualSizeHalf) / 2.0}pt"
                            });
                        }
                    }
                }

                if (!string.IsNullOrEmpty(font.FontName))
                {
                    // Only the East Asian font slot is compared; if neither the run nor the
                    // paragraph mark sets it, the font is not checked.
                    var actualFont = run?.RunProperties?.RunFonts?.EastAsia?.Value
                        ?? para.ParagraphProperties?.ParagraphMarkRunProperties?.GetFirstChild<RunFonts>()?.EastAsia?.Value;
                    if (actualFont != null && actualFont != font.FontName)
                    {
                        violations.Add(new FormatViolation
                        {
                            ParagraphIndex = analysis.ParagraphIndex,
                            Text = snippet,
                            RuleName = style.DisplayName,
                            Field = "中文字体",
                            Expected = font.FontName,
                            Actual = actualFont
                        });
                    }
                }

                if (!string.IsNullOrEmpty(font.Alignment))
                {
                    // A missing justification counts as "left". The spec value is compared
                    // lower-cased, so only center, right, left and justify can ever match.
                    var actualJc = para.ParagraphProperties?.Justification?.Val?.Value;
                    string actualAlign = "left";
                    if (actualJc != null)
                    {
                        if (actualJc == JustificationValues.Center) actualAlign = "center";
                        else if (actualJc == JustificationValues.Right) actualAlign = "right";
                        else if (actualJc == JustificationValues.Left) actualAlign = "left";
                        else if (actualJc == JustificationValues.Both) actualAlign = "justify";
                    }
                    if (actualAlign != font.Alignment.ToLower())
                    {
                        violations.Add(new FormatViolation
                        {
                            ParagraphIndex = analysis.ParagraphIndex,
                            Text = snippet,
                            RuleName = style.DisplayName,
                            Field = "对齐方式",
                            Expected = font.Alignment,
                            Actual = actualAlign
                        });
                    }
                }
            }

            return violations;
        }

        /// <summary>
        /// Collects body-level paragraphs and the paragraphs directly inside cells of top-level
        /// tables, in row and cell order. Paragraphs in nested tables or inside other block
        /// containers are not included.
        /// </summary>
        private static List<Paragraph> CollectParagraphsFromBody(Body body)
        {
            var result = new List<Paragraph>();
            foreach (var element in body.ChildElements)
            {
                if (element is Paragraph para)
                    result.Add(para);
                else if (element is Table table)
                {
                    foreach (var row in table.Elements<TableRow>())
                    {
                        foreach (var cell in row.Elements<TableCell>())
                        {
                            result.AddRange(cell.Elements<Paragraph>());
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Matches a case-insensitive "heading" prefix plus the listed title keys; these keys have
        /// leading spaces trimmed before formatting.
        /// </summary>
        private static bool IsHeadingKey(string styleKey)
        {
            return styleKey.StartsWith("heading", StringComparison.OrdinalIgnoreCase)
                || styleKey == "ref_title"
                || styleKey == "abstract_title_cn"
                || styleKey == "abstract_title_en"
                || styleKey == "toc_title"
                || styleKey == "acknowledgment_title"
                || styleKey == "appendix_title";
        }

        /// <summary>
        /// Acts only when the first Text element starts with a space; TrimStart then removes all
        /// leading whitespace of that element alone, so "  Introduction " becomes "Introduction ".
        /// Space preserve keeps the remaining inner and trailing spaces.
        /// </summary>
        private static void TrimLeadingWhitespace(Paragraph para)
        {
            var firstText = para.Descendants<Text>().FirstOrDefault();
            if (firstText != null && firstText.Text.Length > 0 && firstText.Text[0] == ' ')
            {
                firstText.Text = firstText.Text.TrimStart();
                if (firstText.Text.Length > 0)
                    firstText.Space = SpaceProcessingModeValues.Preserve;
            }
        }

        /// <summary>
        /// An equation alone does not make a paragraph non-blank here, unlike
        /// IsTrailingBlankParagraph; text, an image or a page break does.
        /// </summary>
        internal static bool IsBlankParagraph(Paragraph p)
        {
            // 含图片/DrawingML 的段落视为非空白，保留
            if (HasAnyImage(p)) return false;

            if (!string.IsNullOrEmpty(string.Concat(p.Descendants<Text>().Select(t => t.Text)).Trim()))
                return false;
            return !p.Descendants<Break>().Any(r => r.Type?.Value == BreakValues.Page);
        }

        /// <summary>
        /// Looks up the first 20 characters of the paragraph's trimmed text. Blank text, an unknown
        /// prefix, or an analysis whose key is empty or missing from the map gives null. The
        /// dictionaries are passed by ref but never reassigned.
        /// </summary>
        private static ResolvedParagraphStyle? GetMappedStyle(Paragraph p, ref Dictionary<string, ParagraphAnalysis> lookup, ref Dictionary<string, ResolvedParagraphStyle> map)
        {
            string text = string.Concat(p.Descendants<Text>().Select(x => x.Text)).Trim();
            if (string.IsNullOrEmpty(text)) return null;
            string key = text.Length > 20 ? text.Substring(0, 20) : text;
            if (lookup.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v.MappedStyleKey) && map.TryGetValue(v.MappedStyleKey, out var si))
                return si;
            return null;
        }

        /// <summary>
        /// True only for keys starting with "heading" (case-sensitive), the TOC title, both
        /// abstract titles and the references title; null gives false.
        /// </summary>
        internal static bool ShouldPreserveAfterBlankParagraph(ResolvedParagraphStyle? style)
        {
            return style != null && (
                style.StyleKey.StartsWith("heading") || style.StyleKey == "toc_title" ||
                style.StyleKey == "abstract_title_cn" || style.StyleKey == "abstract_title_en" ||
                style.StyleKey == "ref_title");
        }

        /// <summary>
        /// Blank unless the paragraph holds an image, an equation, a page break or any
        /// non-whitespace text.
        /// </summary>
        internal static bool IsTrailingBlankParagraph(Paragraph p)
        {
            if (HasAnyImage(p)) return false;
            if (p.Descendants<DocumentFormat.OpenXml.Math.OfficeMath>().Any()) return false;
            if (p.Descendants<Break>().Any(r => r.Type?.Value == BreakValues.Page))
                return false;
            string t = string.Concat(p.Descendants<Text>().Select(x => x.Text));
            return string.IsNullOrWhiteSpace(t);
        }
    }
}
