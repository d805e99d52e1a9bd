/*
 * Reads and rewrites Word documents with the Open XML SDK. PDF text comes from PdfPig, and legacy
 * .doc files are converted to .docx by driving an installed Word over COM. Text extraction turns a
 * path into plain lines. Most layout methods take a SectionProperties or an open
 * WordprocessingDocument, edit it in memory and leave saving the main document part to the caller;
 * CopyParagraphs and SplitSoftBreaks open, edit and save files themselves. Every header and footer
 * writer follows one sequence: delete the existing reference of a type, add a new part, build and
 * save its content, then append a reference carrying the part's relationship id, mostly on the
 * body-level SectionProperties that GetOrCreateSectionProperties returns or creates.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// Word文档操作服务 - DocumentFormat.OpenXml 实现
    /// 提供页眉页脚、页码、目录、分节等核心功能
    /// 支持 .doc 格式自动转换
    /// </summary>
    public class WordDocumentOperationService
    {
        #region 常量

        /// <summary>1英寸 = 1440 Twips</summary>
        public const float MmToTwips = 56.692f;
        /// <summary>1磅 = 20 Twips</summary>
        public const float PtToTwips = 20f;

        #endregion

        #region 1. 文档文本提取

        /// <summary>
        /// 提取文档全部文本内容（段落+批注+脚注）
        /// </summary>
        public static string ExtractFullText(string path)
        {
            // The extension is compared in lower case, so .PDF and .Doc route like their
            // lower-case forms. Any extension other than .pdf or .doc, including .docx and unknown
            // ones, goes straight to ExtractDocxText as a WordprocessingML package.
            var ext = Path.GetExtension(path).ToLowerInvariant();

            if (ext == ".pdf")
                return ExtractPdfText(path);

            string docxPath;
            bool isTemp = false;

            // A .doc file is first converted by Word into a _converted.docx file next to the
            // source. isTemp marks that copy so the finally block deletes it after its text has
            // been read, even when reading throws.
            if (ext == ".doc")
            {
                docxPath = ConvertDocToDocx(path);
                isTemp = true;
            }
            else
            {
                docxPath = path;
            }

            try
            {
                return ExtractDocxText(docxPath);
            }
            finally
            {
                if (isTemp)
                {
                    // Deletion failures are swallowed, so an extraction that succeeded is not
                    // replaced by a cleanup exception.
                    try { File.Delete(docxPath); } catch { }
                }
            }
        }

        /// <summary>
        /// 提取 docx 文档的全部文本（段落+批注）
        /// </summary>
        public static string ExtractDocxText(string path)
        {
            // The package is opened read-only and the result is one line per paragraph in document
            // order. Comment text is appended after all body text, not next to the text it
            // annotates; a package without a main part yields an empty string.
            var sb = new StringBuilder();
            using (var doc = WordprocessingDocument.Open(path, false))
            {
                var mainPart = doc.MainDocumentPart;
                if (mainPart == null)
                    return string.Empty;

                // 提取正文
                var body = mainPart.Document?.Body;
                if (body != null)
                {
                    // Descendants rather than Elements, so paragraphs inside tables and other
                    // nested containers are included. Whitespace-only paragraphs are dropped, so
                    // blank lines in the document leave no empty lines in the output.
                    foreach (var para in body.Descendants<Paragraph>())
                    {
                        var paraText = GetParagraphText(para);
                        if (!string.IsNullOrWhiteSpace(paraText))
                            sb.AppendLine(paraText);
                    }
                }

                // 提取批注
                var commentsPart = mainPart.WordprocessingCommentsPart;
                if (commentsPart != null)
                {
                    // Each comment paragraph becomes its own line with the [批注] prefix, so a
                    // comment of three paragraphs yields three tagged lines.
                    foreach (var comment in commentsPart.Comments.Descendants<Paragraph>())
                    {
                        var commentText = GetParagraphText(comment);
                        if (!string.IsNullOrWhiteSpace(commentText))
                            sb.AppendLine($"[批注] {commentText}");
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 提取 PDF 文档的全部文本
        /// 按行分组，行内按 X 坐标排序后输出
        /// </summary>
        public static string ExtractPdfText(string path)
        {
            var sb = new StringBuilder();
            using (var document = PdfDocument.Open(path))
            {
                foreach (Page page in document.GetPages())
                {
                    // Each page's words are rebuilt into lines from their bounding boxes. A page
                    // with no extracted words adds nothing, not even an empty line.
                    var words = page.GetWords().ToList();
                    if (words.Count == 0) continue;

                    // 按行分组（用 Bottom 坐标，误差 1pt），行内按 X 坐标排序并以空格连接
                    var lines = words
                        .GroupBy(w => Math.Round(w.BoundingBox.Bottom / 2.0) * 2.0)
                        .OrderByDescending(g => g.Key)
                        .Select(g => string.Join(" ", g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text)));

                    // Lines come from snapping each word's bottom edge to the nearest multiple of
                    // 2 points. For example, 101.2 becomes round(50.6)×2 = 102 and 100.9 becomes
                    // round(50.45)×2 = 100. Math.Round rounds midpoints to even, so 101.0 gives
                    // round(50.5)×2 = 100, and words at 101.0 and 101.1 (which gives 102) split
                    // into two lines. Keys are sorted descending because PDF y grows upward, so
                    // the top line comes first. Within a line, words are ordered left to right and
                    // joined by single spaces.
                    foreach (var line in lines)
                    {
                        var text = line.Trim();
                        if (!string.IsNullOrWhiteSpace(text))
                            sb.AppendLine(text);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 获取段落的完整文本（合并所有文本片段）
        /// </summary>
        public static string GetParagraphText(Paragraph para)
        {
            // Only Text elements inside runs are concatenated, with no separator between runs.
            // Tabs, breaks, field codes and deleted-revision text are other element types and
            // contribute nothing, so a paragraph holding a soft line break comes back as one
            // joined string.
            var sb = new StringBuilder();
            foreach (var run in para.Descendants<Run>())
            {
                foreach (var text in run.Descendants<Text>())
                {
                    sb.Append(text.Text);
                }
            }
            return sb.ToString();
        }

        #endregion

        #region 2. 页面设置

        /// <summary>
        /// 设置页面大小
        /// </summary>
        public static void SetPageSize(SectionProperties secProps, string paperSize,
            float? widthMm = null, float? heightMm = null, string? orientation = null)
        {
            // An existing PageSize is edited in place; otherwise a new one is put first among the
            // section's children. A dimension that is neither given in millimetres nor covered by
            // the A4/B5 fallbacks keeps whatever the element already had.
            var pageSize = secProps.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.PageSize>()
                ?? secProps.PrependChild(new DocumentFormat.OpenXml.Wordprocessing.PageSize());

            // Explicit millimetres win over the paper name. The conversion truncates toward zero:
            // 210 mm × 56.692 = 11905.32 is stored as 11905, one twip under the fixed A4 width of
            // 11906 used when no width is given. The paper name is upper-cased before matching, so
            // "a4" and "A4" behave alike.
            if (widthMm.HasValue)
                pageSize.Width = (uint)(widthMm.Value * MmToTwips);
            else if (paperSize?.ToUpper() == "A4")
                pageSize.Width = 11906;
            else if (paperSize?.ToUpper() == "B5")
                pageSize.Width = 9922;

            if (heightMm.HasValue)
                pageSize.Height = (uint)(heightMm.Value * MmToTwips);
            else if (paperSize?.ToUpper() == "A4")
                pageSize.Height = 16838;
            else if (paperSize?.ToUpper() == "B5")
                pageSize.Height = 14032;

            // Any orientation string other than "landscape" (case-insensitive) sets portrait, and
            // null or empty leaves Orient untouched. Width and height are never swapped here, so a
            // landscape page needs its dimensions passed already swapped.
            if (!string.IsNullOrEmpty(orientation))
                pageSize.Orient = orientation.ToLower() == "landscape"
                    ? PageOrientationValues.Landscape
                    : PageOrientationValues.Portrait;
        }

        /// <summary>
        /// 设置页边距（单位：mm）
        /// </summary>
        public static void SetPageMargins(SectionProperties secProps,
            float? topMm = null, float? bottomMm = null,
            float? leftMm = null, float? rightMm = null,
            float? gutterMm = null)
        {
            // Reuses the section's first PageMargin or appends a new one. SetHeaderFooterDistance
            // writes to the same element, so the two methods never create competing margin
            // elements. Only supplied values change; 25 mm becomes (int)(25 × 56.692) =
            // (int)1417.3 = 1417 twips.
            var margin = secProps.GetFirstChild<PageMargin>()
                ?? secProps.AppendChild(new PageMargin());

            // Top and bottom are signed measures in the schema while left, right and gutter are
            // unsigned, hence the different casts.
            if (topMm.HasValue) margin.Top = (int)(topMm.Value * MmToTwips);
            if (bottomMm.HasValue) margin.Bottom = (int)(bottomMm.Value * MmToTwips);
            if (leftMm.HasValue) margin.Left = (uint)(leftMm.Value * MmToTwips);
            if (rightMm.HasValue) margin.Right = (uint)(rightMm.Value * MmToTwips);
            if (gutterMm.HasValue) margin.Gutter = (uint)(gutterMm.Value * MmToTwips);
        }

        /// <summary>
        /// 设置页眉/页脚距离边缘（单位：mm）
        /// </summary>
        public static void SetHeaderFooterDistance(SectionProperties secProps,
            float? headerMm = null, float? footerMm = null)
        {
            var margin = secProps.GetFirstChild<PageMargin>()
                ?? secProps.AppendChild(new PageMargin());

            // The same truncating conversion as the margins applies: a 15 mm header distance
            // becomes (uint)850.38 = 850 twips.
            if (headerMm.HasValue) margin.Header = (uint)(headerMm.Value * MmToTwips);
            if (footerMm.HasValue) margin.Footer = (uint)(footerMm.Value * MmToTwips);
        }

        /// <summary>
        /// 从 PaperFormatSpecification 应用页面设置
        /// </summary>
        public static void ApplyPageSettings(Body body, PaperFormatSpecification spec)
        {
            // Throughout, a zero or negative value in the spec means "not set" and is passed on as
            // null, so the existing setting survives. The early return tests only the four margins
            // and the paper size, so a spec that sets nothing but header/footer distances or a
            // gutter leaves the document unchanged.
            var pl = spec.PageLayout;
            bool hasMargins = pl.MarginTop > 0 || pl.MarginBottom > 0 || pl.MarginLeft > 0 || pl.MarginRight > 0;
            if (!hasMargins && string.IsNullOrEmpty(pl.PaperSize)) return;

            // The body-level SectionProperties governs the final section, which is the whole
            // document when there are no section breaks. Earlier sections keep their own settings.
            var sectPr = body.Elements<SectionProperties>().LastOrDefault()
                ?? body.AppendChild(new SectionProperties());

            if (!string.IsNullOrEmpty(pl.PaperSize))
            {
                // The paper name is matched case-sensitively here. "A4" gets 210×297 mm, converted
                // to 11905×16837 twips. "a4" gets null dimensions, so SetPageSize falls back to
                // its fixed 11906×16838 through its case-insensitive match. Any other name leaves
                // width and height as they were, and orientation is always set to portrait.
                float? width = pl.PaperSize == "A4" ? 210f : pl.PaperSize == "B5" ? 182f : null;
                float? height = pl.PaperSize == "A4" ? 297f : pl.PaperSize == "B5" ? 257f : null;
                SetPageSize(sectPr, pl.PaperSize, width, height, "portrait");
            }

            // This branch is also reached when only distances or a gutter are positive, provided a
            // paper size got past the early return. With PaperSize "A4", all margins 0 and
            // HeaderDistance 15, SetPageMargins receives five nulls and changes nothing, while
            // SetHeaderFooterDistance sets Header to 850.
            if (hasMargins || pl.HeaderDistance > 0 || pl.FooterDistance > 0 || pl.GutterWidth > 0)
            {
                SetPageMargins(sectPr,
                    pl.MarginTop > 0 ? (float)pl.MarginTop : null, pl.MarginBottom > 0 ? (float)pl.MarginBottom : null,
                    pl.MarginLeft > 0 ? (float)pl.MarginLeft : null, pl.MarginRight > 0 ? (float)pl.MarginRight : null,
                    pl.GutterWidth > 0 ? (float)pl.GutterWidth : null);
                SetHeaderFooterDistance(sectPr,
                    pl.HeaderDistance > 0 ? (float)pl.HeaderDistance : null,
                    pl.FooterDistance > 0 ? (float)pl.FooterDistance : null);
            }
        }

        #endregion

        #region 3. 页眉页脚设置

        /// <summary>
        /// 设置页眉（在所有页仅插入一次）
        /// </summary>
        public static void SetHeader(WordprocessingDocument doc, string text,
            JustificationValues? alignment = null,
            string? fontName = null, float? fontSizePt = null)
        {
            // A null alignment becomes centred. SetHeaderInternal does the rest, including
            // deleting the previous default header.
            SetHeaderInternal(doc, text, alignment ?? JustificationValues.Center, fontName, fontSizePt);
        }

        /// <summary>
        /// 设置页眉的内部实现（可选字体样式）
        /// </summary>
        private static void SetHeaderInternal(WordprocessingDocument doc, string text,
            JustificationValues alignment,
            string? fontName = null, float? fontSizePt = null)
        {
            var mainPart = doc.MainDocumentPart!;
            // Only the body-level SectionProperties is edited, so in a document with several
            // sections the earlier ones keep their own header references.
            var secProps = GetOrCreateSectionProperties(mainPart.Document!.Body!);

            // The old default header part is deleted together with its reference before the new
            // one is added. Repeated calls therefore leave one default header instead of stacking
            // references of the same type.
            RemoveHeaderReferences(mainPart, secProps, HeaderFooterValues.Default);

            var newHeaderPart = mainPart.AddNewPart<HeaderPart>();

            var run = new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
            // Run properties are built only when a font or size is given. The font name is applied
            // to Latin (Ascii, HighAnsi) and East Asian text alike. The size is stored in
            // half-points, so 10.5 pt becomes "21" and 9.25 pt truncates to "18".
            if (!string.IsNullOrEmpty(fontName) || fontSizePt.HasValue)
            {
                var rp = new RunProperties();
                if (!string.IsNullOrEmpty(fontName))
                    rp.RunFonts = new RunFonts { Ascii = fontName, HighAnsi = fontName, EastAsia = fontName };
                if (fontSizePt.HasValue)
                    rp.FontSize = new FontSize { Val = ((int)(fontSizePt.Value * 2)).ToString() };
                // RunProperties has to be a run's first child, so it is inserted at index 0, ahead
                // of the Text already in the run.
                run.InsertAt(rp, 0);
            }

            var headerPara = new Paragraph(
                new ParagraphProperties(new Justification { Val = alignment }),
                run
            );

            // The new part stays empty until its Header is assigned and saved into it. The
            // reference appended below carries the relationship id under which AddNewPart
            // registered the part.
            var header = new Header();
            header.AppendChild(headerPara);
            newHeaderPart.Header = header;
            header.Save(newHeaderPart);

            var headerRef = new HeaderReference
            {
                Type = HeaderFooterValues.Default,
                Id = mainPart.GetIdOfPart(newHeaderPart)
            };
            secProps.AppendChild(headerRef);
        }

        /// <summary>
        /// 设置首页不同页眉
        /// </summary>
        public static void SetDifferentFirstPageHeader(WordprocessingDocument doc,
            string firstPageText, string otherPagesText,
            JustificationValues? alignment = null)
        {
            var mainPart = doc.MainDocumentPart!;
            // Both the First and the Default header of the last section are replaced. TitlePage is
            // the switch that makes Word use the First header on the section's first page, and it
            // is added only once.
            var secProps = GetOrCreateSectionProperties(mainPart.Document!.Body!);
            var alignVal = alignment ?? JustificationValues.Center;

            if (secProps.GetFirstChild<TitlePage>() == null)
                secProps.AppendChild(new TitlePage());

            RemoveHeaderReferences(mainPart, secProps, HeaderFooterValues.First);

            // 首页页眉
            var firstHeaderPart = mainPart.AddNewPart<HeaderPart>();
            var firstHeader = new Header(
                new Paragraph(
                    new ParagraphProperties(new Justification { Val = alignVal }),
                    new Run(new Text(firstPageText) { Space = SpaceProcessingModeValues.Preserve })
                )
            );
            firstHeaderPart.Header = firstHeader;
            firstHeader.Save(firstHeaderPart);

            secProps.AppendChild(new HeaderReference
            {
                Type = HeaderFooterValues.First,
                Id = mainPart.GetIdOfPart(firstHeaderPart)
            });

            // 其他页眉
            RemoveHeaderReferences(mainPart, secProps, HeaderFooterValues.Default);

            // This Default header serves every page of the section except the first, which uses
            // the First header written above.
            var otherHeaderPart = mainPart.AddNewPart<HeaderPart>();
            var otherHeader = new Header(
                new Paragraph(
                    new ParagraphProperties(new Justification { Val = alignVal }),
                    new Run(new Text(otherPagesText) { Space = SpaceProcessingModeValues.Preserve })
                )
            );
            otherHeaderPart.Header = otherHeader;
            otherHeader.Save(otherHeaderPart);

            secProps.AppendChild(new HeaderReference
            {
                Type = HeaderFooterValues.Default,
                Id = mainPart.GetIdOfPart(otherHeaderPart)
            });
        }

        /// <summary>
        /// 设置奇偶页不同页眉
        /// </summary>
        public static void SetOddEvenHeaders(WordprocessingDocument doc,
            string oddPageText, string evenPageText,
            JustificationValues? alignment = null)
        {
            var mainPart = doc.MainDocumentPart!;
            var secProps = GetOrCreateSectionProperties(mainPart.Document!.Body!);
            var alignVal = alignment ?? JustificationValues.Center;

            // Word uses Even header references only while the document-wide evenAndOddHeaders
            // setting is on. Here the setting is added only when the document already has a
            // settings part.
            var settingsPart = mainPart.DocumentSettingsPart;
            var settings = settingsPart?.Settings;
            if (settings != null && settings.GetFirstChild<EvenAndOddHeaders>() == null)
                settings.AppendChild(new EvenAndOddHeaders());

            // With that setting on, the Default header is the one shown on odd pages, so the odd
            // text is written as Default and the even text as Even. The old header of each type is
            // deleted before its replacement is added.
            RemoveHeaderReferences(mainPart, secProps, HeaderFooterValues.Default);

            // 奇数页页眉
            var oddHeaderPart = mainPart.AddNewPart<HeaderPart>();
            var oddHeader = new Header(
                new Paragraph(
                    new ParagraphProperties(new Justification { Val = alignVal }),
                    new Run(new Text(oddPageText) { Space = SpaceProcessingModeValues.Preserve })
                )
            );
            oddHeaderPart.Header = oddHeader;
            oddHeader.Save(oddHeaderPart);

            secProps.AppendChild(new HeaderReference
            {
                Type = HeaderFooterValues.Default,
                Id = mainPart.GetIdOfPart(oddHeaderPart)
            });

            // 偶数页页眉
            RemoveHeaderReferences(mainPart, secProps, HeaderFooterValues.Even);

            var evenHeaderPart = mainPart.AddNewPart<HeaderPart>();
            var evenHeader = new Header(
                new Paragraph(
                    new ParagraphProperties(new Justification { Val = alignVal }),
                    new Run(new Text(evenPageText) { Space = SpaceProcessingModeValues.Preserve })
                )
            );
            evenHeaderPart.Header = evenHeader;
            evenHeader.Save(evenHeaderPart);

            secProps.AppendChild(new HeaderReference
            {
                Type = HeaderFooterValues.Even,
                Id = mainPart.GetIdOfPart(evenHeaderPart)
            });
        }

        /// <summary>
        /// 设置页脚
        /// </summary>
        public static void SetFooter(WordprocessingDocument doc, string text,
            JustificationValues? alignment = null,
            string? fontName = null, float? fontSizePt = null)
        {
            // A null alignment becomes centred. SetFooterInternal follows the same delete, add,
            // save and reference steps as the header version.
            SetFooterInternal(doc, text, alignment ?? JustificationValues.Center, fontName, fontSizePt);
        }

        /// <summary>
        /// 设置页脚的内部实现（可选字体样式）
        /// </summary>
        private static void SetFooterInternal(WordprocessingDocument doc, string text,
            JustificationValues alignment,
            string? fontName = null, float? fontSizePt = null)
        {
            var mainPart = doc.MainDocumentPart!;
            var secProps = GetOrCreateSectionProperties(mainPart.Document!.Body!);

            // Only the Default footer of the last section is replaced. A page-number footer
            // written earlier by InsertPageNumbers uses the same Default type and is replaced as
            // well.
            RemoveFooterReferences(mainPart, secProps, HeaderFooterValues.Default);

            var newFooterPart = mainPart.AddNewPart<FooterPart>();

            var run = new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
            // Run formatting works as it does for headers: one font name covers Latin and East
            // Asian text, and the size is stored in half-points (12 pt → "24").
            if (!string.IsNullOrEmpty(fontName) || fontSizePt.HasValue)
            {
                var rp = new RunProperties();
                if (!string.IsNullOrEmpty(fontName))
                    rp.RunFonts = new RunFonts { Ascii = fontName, HighAnsi = fontName, EastAsia = fontName };
                if (fontSizePt.HasValue)
                    rp.FontSize = new FontSize { Val = ((int)(fontSizePt.Value * 2)).ToString() };
                run.InsertAt(rp, 0);
            }

            var footerPara = new Paragraph(
                new ParagraphProperties(new Justification { Val = alignment }),
                run
            );

            var footer = new Footer();
            footer.AppendChild(footerPara);
            newFooterPart.Footer = footer;
            footer.Save(newFooterPart);

            secProps.AppendChild(new FooterReference
            {
                Type = HeaderFooterValues.Default,
                Id = mainPart.GetIdOfPart(newFooterPart)
            });
        }

        /// <summary>
        /// 插入页码字段（PAGE）
        /// </summary>
        public static void InsertPageNumbers(WordprocessingDocument doc,
            string position = "bottom-center",
            int? startNum = null)
        {
            var mainPart = doc.MainDocumentPart!;
            var secProps = GetOrCreateSectionProperties(mainPart.Document!.Body!);

            // The position string is parsed loosely. A leading "top" selects the header; anything
            // else, including an unknown value, selects the footer. "right" or "left" anywhere in
            // the string sets the alignment, otherwise it is centred. So "top-right" gives a
            // right-aligned header, "Bottom-Left" a left-aligned footer and "middle" a centred
            // footer.
            var pos = position.ToLower();
            bool isTop = pos.StartsWith("top");
            var alignment = pos.Contains("right")
                ? JustificationValues.Right
                : pos.Contains("left")
                    ? JustificationValues.Left
                    : JustificationValues.Center;

            // The start value goes into the last section's PageNumberType, so numbering restarts
            // there at that value. Without it, the section's existing numbering settings are left
            // alone.
            if (startNum.HasValue)
            {
                var pageNumType = secProps.GetFirstChild<PageNumberType>()
                    ?? secProps.AppendChild(new PageNumberType());
                pageNumType.Start = startNum.Value;
            }

            // The page-number paragraph becomes the whole default header or footer, so text set
            // earlier with SetHeader or SetFooter in the same slot is lost.
            var pageNumPara = BuildPageNumberParagraph(alignment);

            if (isTop)
            {
                RemoveHeaderReferences(mainPart, secProps, HeaderFooterValues.Default);
                var headerPart = mainPart.AddNewPart<HeaderPart>();
                var header = new Header();
                header.AppendChild(pageNumPara);
                headerPart.Header = header;
                header.Save(headerPart);

                secProps.AppendChild(new HeaderReference
                {
                    Type = HeaderFooterValues.Default,
                    Id = mainPart.GetIdOfPart(headerPart)
                });
            }
            else
            {
                RemoveFooterReferences(mainPart, secProps, HeaderFooterValues.Default);
                var footerPart = mainPart.AddNewPart<FooterPart>();
                var footer = new Footer();
                footer.AppendChild(pageNumPara);
                footerPart.Footer = footer;
                footer.Save(footerPart);

                secProps.AppendChild(new FooterReference
                {
                    Type = HeaderFooterValues.Default,
                    Id = mainPart.GetIdOfPart(footerPart)
                });
            }
        }

        /// <summary>
        /// 构建页码段落（含 PAGE 字段）
        /// </summary>
        public static Paragraph BuildPageNumberParagraph(JustificationValues alignment)
        {
            // A complex field built from begin, code and end markers in separate runs. No separate
            // marker or stored result is written, so the file holds no page number text; the
            // number comes from evaluating the PAGE field when the page is rendered. A new
            // paragraph is built on every call, so one element is never attached to two parts.
            return new Paragraph(
                new ParagraphProperties(new Justification { Val = alignment }),
                new Run(new RunProperties(), new FieldChar { FieldCharType = FieldCharValues.Begin }),
                new Run(new RunProperties(), new FieldCode(" PAGE ") { Space = SpaceProcessingModeValues.Preserve }),
                new Run(new RunProperties(), new FieldChar { FieldCharType = FieldCharValues.End })
            );
        }

        #endregion

        #region 4. 目录生成

        /// <summary>
        /// 在文档中插入目录（TOC 字段域）
        /// </summary>
        public static void InsertTableOfContents(WordprocessingDocument doc,
            string title = "目  录", int levels = 3, int insertAfterParagraphIndex = -1)
        {
            // Three paragraphs are inserted as a block. First a centred bold title at 16 pt
            // (FontSize 32 is in half-points) with 200 twips (10 pt) of spacing after it. Then the
            // TOC field, then a paragraph holding a page break so the following content starts on
            // a new page.
            var body = doc.MainDocumentPart!.Document!.Body!;

            // 构建目录段落
            var tocTitleParagraph = new Paragraph(
                new ParagraphProperties(new Justification { Val = JustificationValues.Center },
                    new SpacingBetweenLines { After = "200" }),
                new Run(new RunProperties(new Bold(), new FontSize { Val = "32" },
                    new RunFonts { EastAsia = "黑体" }), new Text(title))
            );

            var tocFieldParagraph = new Paragraph(
                new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }),
                new Run(new FieldCode($" TOC \\o \"1-{levels}\" \\h \\z \\u ")
                    { Space = SpaceProcessingModeValues.Preserve }),
                new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }),
                new Run(new Text("【请在 Word 中按 F9 更新目录】")
                    { Space = SpaceProcessingModeValues.Preserve }),
                new Run(new FieldChar { FieldCharType = FieldCharValues.End })
            );

            var tocPageBreak = new Paragraph(
                new Run(new Break { Type = BreakValues.Page })
            );

            // InsertAt(…, 0) and InsertAfterSelf each place the element directly at the same
            // point. Inserting break, field, title in that reverse order therefore leaves title,
            // field, break in reading order.
            if (insertAfterParagraphIndex < 0)
            {
                body.InsertAt(tocPageBreak, 0);
                body.InsertAt(tocFieldParagraph, 0);
                body.InsertAt(tocTitleParagraph, 0);
            }
            else
            {
                // The index counts only paragraphs that are direct children of the body, so tables
                // are not counted; index 2 anchors on the third such paragraph. An index past the
                // end appends the block at the end of the body.
                var paragraphs = body.Elements<Paragraph>().ToList();
                if (insertAfterParagraphIndex < paragraphs.Count)
                {
                    var anchor = paragraphs[insertAfterParagraphIndex];
                    anchor.InsertAfterSelf(tocPageBreak);
                    anchor.InsertAfterSelf(tocFieldParagraph);
                    anchor.InsertAfterSelf(tocTitleParagraph);
                }
                else
                {
                    body.AppendChild(tocTitleParagraph);
                    body.AppendChild(tocFieldParagraph);
                    body.AppendChild(tocPageBreak);
                }
            }
        }

        /// <summary>
        /// 标记文档需要更新字段（打开时 Word 会提示更新）
        /// </summary>
        public static void MarkUpdateFields(WordprocessingDocument doc)
        {
            // When the document has no settings part, an empty one is created, so the flag always
            // has somewhere to go. UpdateFieldsOnOpen is added once, and the settings are saved to
            // their part straight away.
            var settingsPart = doc.MainDocumentPart!.DocumentSettingsPart;
            if (settingsPart == null)
            {
                settingsPart = doc.MainDocumentPart.AddNewPart<DocumentSettingsPart>();
                settingsPart.Settings = new Settings();
            }

            var settings = settingsPart.Settings!;
            if (settings.GetFirstChild<UpdateFieldsOnOpen>() == null)
                settings.PrependChild(new UpdateFieldsOnOpen { Val = true });

            settings.Save(settingsPart);
        }

        #endregion

        #region 5. 分节管理

        /// <summary>
        /// 在段落后插入节分隔符
        /// </summary>
        public static SectionProperties AddSectionBreak(Paragraph afterParagraph,
            SectionMarkValues? sectionType = null)
        {
            // A sectPr inside a paragraph's properties closes a section at that paragraph and
            // describes the section that ends there. The new SectionProperties carries only the
            // break type, next page by default. Page size, margins, headers and footers are not
            // copied into it; the returned element is where a caller sets them.
            var pPr = afterParagraph.ParagraphProperties ?? new ParagraphProperties();
            if (afterParagraph.ParagraphProperties == null)
                afterParagraph.InsertAt(pPr, 0);

            var newSectPr = new SectionProperties(
                new SectionType { Val = sectionType ?? SectionMarkValues.NextPage }
            );
            pPr.AppendChild(newSectPr);
            return newSectPr;
        }

        /// <summary>
        /// 获取最后一个分节属性，若不存在则创建
        /// </summary>
        public static SectionProperties GetOrCreateSectionProperties(Body body)
        {
            // Only SectionProperties that are direct children of the body are considered; section
            // breaks held in paragraph properties are ignored, so the result describes the final
            // section. A body without one gets one appended at its end.
            return body.Elements<SectionProperties>().LastOrDefault()
                ?? body.AppendChild(new SectionProperties());
        }

        /// <summary>
        /// 从 PaperFormatSpecification 应用页眉页脚（全文统一）
        /// </summary>
        public static void ApplyHeaderFooter(WordprocessingDocument doc, PaperFormatSpecification spec)
        {
            var hfSpec = spec.HeaderFooter;
            if (hfSpec == null) return;

            // Two things can be written: header text, gated by EnableHeader together with a
            // non-empty EvenPageHeader, and a page number, gated by a non-empty
            // PageNumberPosition. With neither, the document is left untouched.
            bool hasPageNumber = !string.IsNullOrEmpty(hfSpec.PageNumberPosition);
            bool hasHeader = hfSpec.EnableHeader && !string.IsNullOrEmpty(hfSpec.EvenPageHeader);
            if (!hasPageNumber && !hasHeader) return;

            var mainPart = doc.MainDocumentPart!;
            var body = mainPart.Document!.Body!;
            // Everything existing is cleared first. Every header and footer part is deleted, and
            // every section's references are stripped, including those in paragraph-level section
            // breaks. New content is then attached only to this final section's properties, so
            // earlier sections end up with no header or footer references.
            var sectPr = GetOrCreateSectionProperties(body);

            // 删除已有的 Header/Footer Parts
            foreach (var headerPart in mainPart.HeaderParts.ToList())
                mainPart.DeletePart(headerPart);
            foreach (var footerPart in mainPart.FooterParts.ToList())
                mainPart.DeletePart(footerPart);

            // 清除现有引用
            foreach (var anySectPr in body.Descendants<SectionProperties>().ToList())
            {
                anySectPr.RemoveAllChildren<HeaderReference>();
                anySectPr.RemoveAllChildren<FooterReference>();
            }

            // 页码位置
            string posStr = hfSpec.PageNumberPosition ?? "bottom-center";
            // Parsed the same way as in InsertPageNumbers: a leading "top" puts the number in the
            // header, anything else in the footer; "right" or "left" anywhere sets the alignment.
            var pagePos = posStr.ToLower();
            bool isPageTop = pagePos.StartsWith("top");
            bool isPageBottom = !isPageTop;
            var pageAlignment = pagePos.Contains("right") ? JustificationValues.Right
                : pagePos.Contains("left") ? JustificationValues.Left
                : JustificationValues.Center;

            // 页码起始：不从封面或前言起算时从 1 开始
            string startFrom = hfSpec.PageNumberStartFrom ?? "Introduction";
            // Unless numbering is said to count from "Cover" or "FrontMatter" (compared
            // case-insensitively), the final section restarts at 1. A null setting counts as
            // "Introduction" and so also restarts.
            if (!startFrom.Equals("Cover", StringComparison.OrdinalIgnoreCase) &&
                !startFrom.Equals("FrontMatter", StringComparison.OrdinalIgnoreCase))
            {
                var pgType = sectPr.GetFirstChild<PageNumberType>()
                    ?? sectPr.AppendChild(new PageNumberType());
                pgType.Start = 1;
            }

            // 写入页眉 Part
            if (hasHeader || (hasPageNumber && isPageTop))
            {
                var headerPart = mainPart.AddNewPart<HeaderPart>();
                var headerObj = new Header();

                if (hasHeader)
                {
                    // With DifferentOddEven, the odd-page text is used (null becomes empty);
                    // otherwise EvenPageHeader is used, which the gate above guarantees is
                    // non-empty. Either way only this one Default header is written.
                    string headText = hfSpec.DifferentOddEven
                        ? (hfSpec.OddPageHeader ?? "")
                        : hfSpec.EvenPageHeader;
                    var headPara = new Paragraph(
                        new ParagraphProperties(new Justification { Val = JustificationValues.Center }),
                        new Run(new Text(headText) { Space = SpaceProcessingModeValues.Preserve })
                    );
                    headerObj.AppendChild(headPara);
                }

                // Header text and a top page number share one header part as two paragraphs, with
                // the text first.
                if (hasPageNumber && isPageTop)
                {
                    // Top position: write page number into header
                    headerObj.AppendChild(BuildPageNumberParagraph(pageAlignment));
                }

                headerPart.Header = headerObj;
                headerObj.Save(headerPart);

                sectPr.AppendChild(new HeaderReference
                {
                    Type = HeaderFooterValues.Default,
                    Id = mainPart.GetIdOfPart(headerPart)
                });
            }

            // 写入页脚 Part（仅当页码在底部时）
            if (hasPageNumber && isPageBottom)
            {
                // Reached only for bottom positions, since a top page number already went into the
                // header part. At most one header and one footer are written in total.
                var footerPart = mainPart.AddNewPart<FooterPart>();
                var footerObj = new Footer();
                footerObj.AppendChild(BuildPageNumberParagraph(pageAlignment));
                footerPart.Footer = footerObj;
                footerObj.Save(footerPart);

                sectPr.AppendChild(new FooterReference
                {
                    Type = HeaderFooterValues.Default,
                    Id = mainPart.GetIdOfPart(footerPart)
                });
            }
        }

        // ===== 逐节页眉设置 =====

        /// <summary>
        /// 逐节设置页眉：每个节使用对应章节的标题作为页眉
        ///
        /// 与 ApplyHeaderFooter 的关键区别：
        ///   ApplyHeaderFooter   → 删除所有页眉页脚，写一份全文通用的页眉页脚
        ///   ApplyHeaderFooterPerSection → 保留每个节的独立 SectionProperties，逐节设置
        ///
        /// 页眉逻辑：
        ///   - 模板中的 {chapter_title} 替换为分节符之后的第一个章标题（超过15字截断）
        ///   - 奇偶页不同时分别写入奇数页与偶数页页眉
        ///
        /// 页码逻辑：
        ///   - 封面（第1节）：无页眉、无页码
        ///   - 前言（第2节）：无页眉，大写罗马数字页码
        ///   - 正文（第3节起）：章节页眉 + 阿拉伯数字页码
        /// </summary>
        public static void ApplyHeaderFooterPerSection(
            WordprocessingDocument doc,
            PaperFormatSpecification spec,
            List<ParagraphAnalysis>? mapping = null)
        {
            var hfSpec = spec.HeaderFooter;
            if (hfSpec == null) return;

            bool hasPageNumber = !string.IsNullOrEmpty(hfSpec.PageNumberPosition);
            bool hasHeader = hfSpec.EnableHeader && !string.IsNullOrEmpty(hfSpec.EvenPageHeader);
            if (!hasPageNumber && !hasHeader) return;

            var mainPart = doc.MainDocumentPart!;
            var body = mainPart.Document!.Body!;

            // 确保 DocumentSettingsPart 存在并开启奇偶页
            var settingsPart = mainPart.DocumentSettingsPart;
            // The settings part is created only when odd/even headers are requested. The flag is
            // added once and saved immediately, because without it Word ignores the Even
            // references written below.
            if (settingsPart == null && hfSpec.DifferentOddEven)
            {
                settingsPart = mainPart.AddNewPart<DocumentSettingsPart>();
                settingsPart.Settings = new Settings();
            }
            var settings = settingsPart?.Settings;
            if (settings != null && hfSpec.DifferentOddEven)
            {
                if (settings.GetFirstChild<EvenAndOddHeaders>() == null)
                    settings.PrependChild(new EvenAndOddHeaders());
                settings.Save();
            }

            // ===== 扫描所有段落中的 SectionProperties =====
            // 顺序：第1节（封面）→ 第2节（前言）→ 第3节起（正文）
            int sectionCount = 0;
            // prevBreak holds the index of the last paragraph that carried a section break. The
            // final section uses it as the start of its title search; -1 means there was none, so
            // that search starts at paragraph 0.
            int prevBreak = -1;
            var paragraphs = body.Elements<Paragraph>().ToList();

            // The loop runs one step past the last paragraph. That extra step (para == null)
            // handles the body-level SectionProperties of the final section, so paragraph breaks
            // and the final section share the same code. Only direct body paragraphs are scanned.
            // Example: with breaks in paragraphs 5 and 20 of 100, i = 5 is section 1 (cover), i =
            // 20 is section 2 (front matter) and i = 100 is section 3 (body, title searched from
            // paragraph 21).
            for (int i = 0; i <= paragraphs.Count; i++)
            {
                var para = i < paragraphs.Count ? paragraphs[i] : null;
                var paraSectPr = para != null
                    ? para.ParagraphProperties?.GetFirstChild<SectionProperties>()
                    : body.Elements<SectionProperties>().LastOrDefault();

                // 如果没有 SectionProperties，不是章节分隔符，跳过
                if (paraSectPr == null) continue;

                // 找到章节分隔符段落
                paraSectPr.RemoveAllChildren<HeaderReference>();
                // References are removed from every section found, including the cover, before new
                // ones are added, so sections this loop skips end up with no header or footer.
                paraSectPr.RemoveAllChildren<FooterReference>();

                sectionCount++;
                // 文档末节（正文）的章节标题从上一个分节符之后找起
                bool isLastSection = para == null;
                // For a paragraph break, the title search starts after the break, in the content
                // that follows it. For the final section, it starts after the previous break,
                // which is the final section's own first paragraph.
                int titleFrom = isLastSection ? prevBreak : i;
                prevBreak = i;

                // The cover is skipped only when it is not also the final section. A document
                // whose only section is the body-level one is treated as body and gets a header
                // and page numbers.
                if (sectionCount == 1 && !isLastSection)
                {
                    // 第1节 = 封面：无页眉页码（唯一的一节是正文）
                    continue;
                }

                // ===== 前言与正文：按章节设置页眉和页码格式 =====
                bool isFrontMatter = (sectionCount == 2 && !isLastSection);
                // The second section counts as front matter only when another section follows it;
                // front matter gets no header and no title lookup. In a two-section document the
                // second section is the final one and is treated as body.
                string chapterTitle = isFrontMatter
                    ? ""
                    : FindNextChapterTitle(paragraphs, titleFrom);

                // ===== 页眉（正文节） =====
                if (hasHeader && !isFrontMatter)
                {
                    // {chapter_title} is filled with the found title, cut to its first 15
                    // characters plus "..." when it is longer, so a 20-character title shows 15.
                    // {thesis_type} is always replaced by the fixed text 硕士学位论文. When no title is
                    // found, the placeholder is replaced by nothing.
                    if (hfSpec.DifferentOddEven)
                    {
                        // 奇数页页眉
                        var headerPart = mainPart.AddNewPart<HeaderPart>();
                        // The odd text becomes the Default header, which Word shows on odd pages
                        // once evenAndOddHeaders is on; the even text becomes the Even header.
                        // Both templates go through the same substitutions.
                        var headerObj = new Header();
                        string oddText = (hfSpec.OddPageHeader ?? "").Replace("{chapter_title}", chapterTitle.Length > 15 ? chapterTitle.Substring(0, 15) + "..." : chapterTitle).Replace("{thesis_type}", "硕士学位论文");
                        var headerPara = new Paragraph(
                            new ParagraphProperties(new Justification { Val = JustificationValues.Center }),
                            new Run(new Text(oddText) { Space = SpaceProcessingModeValues.Preserve })
                        );
                        headerObj.AppendChild(headerPara);
                        headerPart.Header = headerObj;
                        headerObj.Save(headerPart);

                        paraSectPr.AppendChild(new HeaderReference
                        {
                            Type = HeaderFooterValues.Default,
                            Id = mainPart.GetIdOfPart(headerPart)
                        });

                        // 偶数页页眉
                        var evenHeaderPart = mainPart.AddNewPart<HeaderPart>();
                        var evenHeaderObj = new Header();
                        string evenText = (hfSpec.EvenPageHeader ?? "").Replace("{chapter_title}", chapterTitle.Length > 15 ? chapterTitle.Substring(0, 15) + "..." : chapterTitle).Replace("{thesis_type}", "硕士学位论文");
                        var evenHeaderPara = new Paragraph(
                            new ParagraphProperties(new Justification { Val = JustificationValues.Center }),
                            new Run(new Text(evenText) { Space = SpaceProcessingModeValues.Preserve })
                        );
                        evenHeaderObj.AppendChild(evenHeaderPara);
                        evenHeaderPart.Header = evenHeaderObj;
                        evenHeaderObj.Save(evenHeaderPart);

                        paraSectPr.AppendChild(new HeaderReference
                        {
                            Type = HeaderFooterValues.Even,
                            Id = mainPart.GetIdOfPart(evenHeaderPart)
                        });
                    }
                    else
                    {
                        // 单一页眉：奇偶页共用
                        var headerPart = mainPart.AddNewPart<HeaderPart>();
                        // Without odd/even headers, EvenPageHeader is the single template for
                        // every page of the section.
                        var headerObj = new Header();
                        string headText = (hfSpec.EvenPageHeader ?? "").Replace("{chapter_title}", chapterTitle.Length > 15 ? chapterTitle.Substring(0, 15) + "..." : chapterTitle).Replace("{thesis_type}", "硕士学位论文");
                        var headerPara = new Paragraph(
                            new ParagraphProperties(new Justification { Val = JustificationValues.Center }),
                            new Run(new Text(headText) { Space = SpaceProcessingModeValues.Preserve })
                        );
                        headerObj.AppendChild(headerPara);
                        headerPart.Header = headerObj;
                        headerObj.Save(headerPart);

                        paraSectPr.AppendChild(new HeaderReference
                        {
                            Type = HeaderFooterValues.Default,
                            Id = mainPart.GetIdOfPart(headerPart)
                        });
                    }
                }

                // ===== 页码（第2节起，页码位置为底部时设置） =====
                // 顶部页码位置：不写页脚
                string pagePos = hfSpec.PageNumberPosition ?? "bottom-center";
                // The position is re-read for every section but never varies. A top position
                // writes no page number at all in this method, unlike ApplyHeaderFooter, which
                // puts it in the header.
                var pagePosLower = pagePos.ToLower();
                bool isPageBottom = !pagePosLower.StartsWith("top");

                if (hasPageNumber && isPageBottom)
                {
                    var pgAlign = pagePosLower.Contains("right") ? JustificationValues.Right
                        : pagePosLower.Contains("left") ? JustificationValues.Left
                        : JustificationValues.Center;

                    // Front-matter and body sections each get their own footer part with a PAGE
                    // field. With odd/even on, an identical footer is also written as the Even
                    // footer, so even pages are numbered too.
                    var footerPart = mainPart.AddNewPart<FooterPart>();
                    var footer = new Footer();
                    footer.AppendChild(BuildPageNumberParagraph(pgAlign));
                    footerPart.Footer = footer;
                    footer.Save(footerPart);

                    paraSectPr.AppendChild(new FooterReference
                    {
                        Type = HeaderFooterValues.Default,
                        Id = mainPart.GetIdOfPart(footerPart)
                    });

                    // 偶数页页脚
                    if (hfSpec.DifferentOddEven)
                    {
                        var evenFooterPart = mainPart.AddNewPart<FooterPart>();
                        var evenFooter = new Footer();
                        evenFooter.AppendChild(BuildPageNumberParagraph(pgAlign));
                        evenFooterPart.Footer = evenFooter;
                        evenFooter.Save(evenFooterPart);

                        paraSectPr.AppendChild(new FooterReference
                        {
                            Type = HeaderFooterValues.Even,
                            Id = mainPart.GetIdOfPart(evenFooterPart)
                        });
                    }

                    // 前言罗马数字
                    if (isFrontMatter)
                    {
                        // Front matter is numbered I, II, III and so on. Body sections get no
                        // format or start value here and keep whatever PageNumberType they already
                        // have.
                        var pgType = paraSectPr.GetFirstChild<PageNumberType>()
                            ?? paraSectPr.AppendChild(new PageNumberType());
                        pgType.Format = NumberFormatValues.UpperRoman;
                    }
                }
            }
        }

        /// <summary>
        /// 向前查找给定段落最近的上一个章节标题
        /// </summary>
        private static string FindNearestChapterTitle(
            List<DocumentFormat.OpenXml.Wordprocessing.Paragraph> paragraphs,
            int sectionParaIndex)
        {
            int lookback = Math.Max(0, sectionParaIndex - 100);
            for (int j = sectionParaIndex - 1; j >= lookback; j--)
            {
                var p = paragraphs[j];
                var text = GetParagraphText(p).Trim();
                if (string.IsNullOrWhiteSpace(text)) continue;

                var styleId = p.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                if (!string.IsNullOrEmpty(styleId))
                {
                    if (styleId.StartsWith("Heading1", StringComparison.OrdinalIgnoreCase))
                        return text;
                    if (styleId.StartsWith("标题", StringComparison.OrdinalIgnoreCase))
                    {
                        var m = System.Text.RegularExpressions.Regex.Match(styleId, @"(\d+)",
                            System.Text.RegularExpressions.RegexOptions.RightToLeft);
                        if (m.Success && m.Groups[1].Value == "1") return text;
                    }
                    if (styleId == "1" || styleId == "Heading1") return text;
                }

                if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^第\s*[一二三四五六七八九十百0-9零一二三四五六七八九十]+\s*[章节]"))
                    return text;
                if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^第\s+\d+\s+章"))
                    return text;
                if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^Chapter\s+\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return text;
                if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d+\s+[一-龥]") && text.Length <= 20)
                    return text;
                if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^(结论|结语|致谢|附录)") && text.Length <= 10)
                    return text;
            }
            return "";
        }

        /// <summary>
        /// 在指定索引之后查找下一个章标题（最多向后 50 段）
        /// </summary>
        private static string FindNextChapterTitle(
            List<DocumentFormat.OpenXml.Wordprocessing.Paragraph> paragraphs,
            int startFromIndex)
        {
            // Checks at most the 50 paragraphs after startFromIndex (from 20, paragraphs 21 to 70)
            // and returns the first non-blank match. When nothing matches it returns an empty
            // string, which leaves {chapter_title} blank.
            for (int i = startFromIndex + 1; i < paragraphs.Count && i <= startFromIndex + 50; i++)
            {
                var p = paragraphs[i];
                var text = GetParagraphText(p).Trim();
                if (string.IsNullOrWhiteSpace(text)) continue;

                var styleId = p.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                if (!string.IsNullOrEmpty(styleId))
                {
                    // Style ids are checked first: "1", anything starting with "Heading1", or a
                    // "标题" id whose last run of digits is exactly "1". RightToLeft finds the last
                    // number, so "标题 1" matches and "标题 2" does not.
                    if (styleId == "1" || styleId == "Heading1" ||
                        styleId.StartsWith("Heading1", StringComparison.OrdinalIgnoreCase) ||
                        (styleId.StartsWith("标题", StringComparison.OrdinalIgnoreCase) &&
                         System.Text.RegularExpressions.Regex.Match(styleId, @"(\d+)",
                             System.Text.RegularExpressions.RegexOptions.RightToLeft) is { Success: true } m && m.Groups[1].Value == "1"))
                        return text;
                }

                // Paragraphs without a level-1 style are checked by text instead: 第 followed by
                // Chinese or ASCII numerals and 章 or 节, or Chapter N in any case. "第三章 绪论" and
                // "Chapter 2 Methods" match; "1 绪论" does not.
                if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^第\s*[一二三四五六七八九十百0-9]+\s*[章节]"))
                    return text;
                if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^第\s+\d+\s+章"))
                    return text;
                if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^Chapter\s+\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return text;
            }
            return "";
        }


        // ===== 分节逻辑辅助方法 =====

        /// <summary>
        /// 移除整个文档中所有分页符（硬分页 + 样式级 pageBreakBefore）
        /// 用于消除LLM规划模型可能引入的所有类型分页符，防止章节内意外分页
        /// </summary>
        public static void RemoveAllPageBreaks(WordprocessingDocument doc)
        {
            // Works on the in-memory package only and leaves saving to the caller. Besides breaks,
            // it also deletes empty paragraphs, which changes vertical spacing wherever blank
            // paragraphs were used as spacers.
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null) return;

            // 1) 处理样式级别的 pageBreakBefore
            var stylesPart = doc.MainDocumentPart?.StyleDefinitionsPart;
            if (stylesPart?.Styles != null)
            {
                var styles = stylesPart.Styles;
                // Clearing pageBreakBefore on a style also removes it from every paragraph that
                // uses that style without its own setting.
                foreach (var style in styles.Elements<Style>())
                {
                    var pPr = style.StyleParagraphProperties;
                    if (pPr?.PageBreakBefore != null)
                        pPr.PageBreakBefore = null;
                }
            }

            // 2) 处理段落级别的 pageBreakBefore + 检查孤立空段落
            var allParagraphs = body.Descendants<Paragraph>().ToList();
            foreach (var para in allParagraphs)
            {
                var pPr = para.ParagraphProperties;
                if (pPr?.PageBreakBefore != null)
                {
                    pPr.PageBreakBefore = null;
                }

                // Only runs that are direct children of the paragraph are examined, so breaks
                // inside hyperlinks or other wrappers remain. Column breaks are treated like page
                // breaks; ordinary line breaks are kept.
                var breaks = para.Elements<Run>()
                    .Where(r => r.Descendants<Break>()
                        .Any(b => b.Type?.Value == BreakValues.Page || b.Type?.Value == BreakValues.Column))
                    .ToList();

                foreach (var run in breaks)
                {
                    var pageBreaksInRun = run.Descendants<Break>()
                        .Where(b => b.Type?.Value == BreakValues.Page || b.Type?.Value == BreakValues.Column)
                        .ToList();

                    // A run with non-blank text or a drawing keeps its content and loses only its
                    // page and column breaks. A run with neither is removed whole, along with its
                    // run properties.
                    bool runHasText = run.Descendants<Text>().Any(t => !string.IsNullOrWhiteSpace(t.Text))
                        || run.Descendants<Drawing>().Any();

                    if (runHasText)
                    {
                        foreach (var br in pageBreaksInRun)
                            br.Remove();
                    }
                    else
                    {
                        run.Remove();
                    }
                }

                // 3) 空段落（无文本、无图片）移除，保留最后一个段落
                var paraText = string.Concat(para.Descendants<Text>().Select(t => t.Text)).Trim();
                var hasDrawing = para.Descendants<Drawing>().Any();

                // A paragraph is removed when it has no non-blank Text and no Drawing. It is kept
                // when it ends a section (its sectPr would be lost), when it is the only paragraph
                // in a table cell (a cell must contain a paragraph), or when it is the body's last
                // paragraph.
                if (string.IsNullOrEmpty(paraText) && !hasDrawing
                    && pPr?.GetFirstChild<SectionProperties>() == null
                    && !(para.Parent is TableCell && para.Parent.Elements<Paragraph>().Count() == 1))
                {
                    // The last paragraph is looked up afresh for each check, because earlier
                    // removals can change which paragraph is last.
                    var lastPara = body
                        .Descendants<Paragraph>()
                        .LastOrDefault();
                    if (para != lastPara)
                        para.Remove();
                }
            }
        }

        /// <summary>
        /// 从源文档复制段落范围到目标文档
        /// 用于在目标文档中插入源文档的特定段落（如目录段落）
        /// </summary>
        /// <param name="srcPath">源文档路径</param>
        /// <param name="targetPath">目标文档路径</param>
        /// <param name="srcStartIndex">源段落起始索引（0-based）</param>
        /// <param name="srcEndIndex">源段落结束索引（0-based，闭区间）</param>
        /// <param name="targetInsertIndex">插入到目标第 N 段之后，0 或越界表示插入到开头</param>
        public static void CopyParagraphs(string srcPath, string targetPath, int srcStartIndex, int srcEndIndex, int targetInsertIndex = 0)
        {
            // The source is opened read-only. Any invalid range (negative start, end past the last
            // paragraph, or start after end) returns without opening the target. In both documents
            // the indexes count only direct body paragraphs.
            using var srcDoc = WordprocessingDocument.Open(srcPath, false);
            var srcBody = srcDoc.MainDocumentPart?.Document?.Body;
            if (srcBody == null) return;

            var srcParagraphs = srcBody.Elements<Paragraph>().ToList();
            if (srcStartIndex < 0 || srcEndIndex >= srcParagraphs.Count || srcStartIndex > srcEndIndex)
                return;

            using var targetDoc = WordprocessingDocument.Open(targetPath, true);
            var targetBody = targetDoc.MainDocumentPart?.Document?.Body;
            if (targetBody == null) return;

            var targetParagraphs = targetBody.Elements<Paragraph>().ToList();
            // A targetInsertIndex N from 1 to the paragraph count anchors after the Nth paragraph
            // (index N-1); 0, negative values and values past the end insert at the top. Each
            // inserted clone becomes the next anchor, so the copies keep their source order.
            // Example: source range 2..4 with insert index 3 puts copies of source paragraphs 2, 3
            // and 4 after target paragraph index 2.
            var insertAnchor = targetInsertIndex > 0 && targetInsertIndex <= targetParagraphs.Count
                ? targetParagraphs[targetInsertIndex - 1]
                : null;

            for (int i = srcStartIndex; i <= srcEndIndex; i++)
            {
                var cloned = (Paragraph)srcParagraphs[i].CloneNode(deep: true);
                if (insertAnchor != null)
                {
                    insertAnchor.InsertAfterSelf(cloned);
                    insertAnchor = cloned;
                }
                else
                {
                    targetBody.InsertAt(cloned, 0);
                    insertAnchor = cloned;
                }
            }

            // Saved explicitly before the using declarations dispose the target and then the
            // source.
            targetDoc.MainDocumentPart!.Document.Save();
        }

        // ===== 私有辅助方法 =====

        /// <summary>
        /// 移除节属性中指定类型的页眉引用
        /// </summary>
        private static void RemoveHeaderReferences(MainDocumentPart mainPart,
            SectionProperties secProps, HeaderFooterValues type)
        {
            // For each reference of the requested type, the part it points to is deleted and then
            // the reference element is removed. Failures from DeletePart are ignored so the
            // reference is still removed. References of other types, and those in other sections,
            // are left alone.
            var toRemove = secProps.Elements<HeaderReference>()
                .Where(r => r.Type?.Value == type)
                .ToList();
            foreach (var r in toRemove)
            {
                try { mainPart.DeletePart((string)r.Id!); } catch { }
                r.Remove();
            }
        }

        /// <summary>
        /// 移除节属性中指定类型的页脚引用
        /// </summary>
        private static void RemoveFooterReferences(MainDocumentPart mainPart,
            SectionProperties secProps, HeaderFooterValues type)
        {
            // Works the same way as RemoveHeaderReferences, for footer references of the requested
            // type in the given section only.
            var toRemove = secProps.Elements<FooterReference>()
                .Where(r => r.Type?.Value == type)
                .ToList();
            foreach (var r in toRemove)
            {
                try { mainPart.DeletePart((string)r.Id!); } catch { }
                r.Remove();
            }
        }

        #endregion
        #region .doc 格式兼容

        /// <summary>
        /// 将 .doc 文件转换为 .docx 格式（使用 Word COM）
        /// 使用语言后期绑定（dynamic），无需引用 Office Primary Interop Assemblies
        /// </summary>
        public static string ConvertDocToDocx(string docPath)
        {
            // A missing file throws before Word is started. A path already ending in .docx (in any
            // case) is returned unchanged.
            if (!File.Exists(docPath))
                throw new FileNotFoundException("文件不存在", docPath);

            if (Path.GetExtension(docPath).ToLowerInvariant() == ".docx")
                return docPath;

            // The output is the source name with _converted.docx in the same folder, so report.doc
            // becomes report_converted.docx. An existing output at least as new as the source is
            // reused without starting Word.
            string docxPath = Path.Combine(
                Path.GetDirectoryName(docPath)!,
                Path.GetFileNameWithoutExtension(docPath) + "_converted.docx"
            );

            // 如果已存在且比原文件新，直接返回
            if (File.Exists(docxPath) &&
                File.GetLastWriteTime(docxPath) >= File.GetLastWriteTime(docPath))
                return docxPath;

            object? wordApp = null;
            dynamic? doc = null;

            try
            {
                // 使用 Word COM
                var wordType = Type.GetTypeFromProgID("Word.Application");
                // The ProgID lookup returns null when Word is not registered. That case throws an
                // InvalidOperationException, which the filter below lets through without wrapping.
                if (wordType == null)
                    throw new InvalidOperationException(
                        "未检测到 Microsoft Word，无法转换 .doc 文件。\n" +
                        "请先安装 Microsoft Office，或手动将文件另存为 .docx 格式。");

                // 创建 Word 实例并通过动态类型操作（不需要 PIA 引用）
                wordApp = Activator.CreateInstance(wordType);
                // Late binding through dynamic resolves Word's members at run time. Visible false
                // and DisplayAlerts 0 (no alerts) keep Word hidden and silent during the
                // conversion.
                dynamic app = wordApp!;
                app.Visible = false;
                app.DisplayAlerts = 0;

                // Full paths are passed to Word, and the source is opened read-only so the
                // conversion never modifies it.
                doc = app.Documents.Open(
                    Path.GetFullPath(docPath),
                    ReadOnly: true
                );

                // wdFormatXMLDocument = 12 (docx)
                doc.SaveAs2(Path.GetFullPath(docxPath), FileFormat: 12);
                // doc is set to null right after a successful Close, so the finally block does not
                // close it a second time.
                doc.Close(false); doc = null;

                return docxPath;
            }
            catch (Exception ex) when (ex is not InvalidOperationException)
            {
                // Any other failure is wrapped in an InvalidOperationException with advice to save
                // as .docx by hand, so callers catch a single exception type. An
                // InvalidOperationException raised during the conversion also passes through
                // unwrapped.
                throw new InvalidOperationException(
                    $"转换 .doc 文件失败：{ex.Message}\n" +
                    "请尝试手动使用 Word 将文件另存为 .docx 格式。", ex);
            }
            finally
            {
                // Cleanup runs on success and failure alike. The document is closed without saving
                // if still open, Word is quit without saving, and the remaining COM references are
                // released. Close and quit errors are swallowed so they cannot hide the original
                // exception.
                try { if (doc != null) doc.Close(false); } catch { }
                try { if (wordApp != null) ((dynamic)wordApp).Quit(false); } catch { }
                if (doc != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(doc);
                if (wordApp != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(wordApp);
            }
        }

        /// <summary>
        /// 检查系统是否已安装 Microsoft Word
        /// </summary>
        public static bool IsWordInstalled()
        {
            try
            {
                // Only checks that the Word.Application ProgID is registered; it does not start
                // Word. Any exception from the lookup counts as not installed.
                return Type.GetTypeFromProgID("Word.Application") != null;
            }
            catch
            {
                return false;
            }
        }

        #endregion
        #region 6. 软回车拆分

        /// <summary>
        /// 将文档中含有软回车（w:br）的段落拆分为多个独立段落
        /// 
        /// 典型场景：LLM 对"真实标题 + \n + 作者 + \n + 单位"整体处理后，
        /// 回写时将三者合并为同一段落，段内使用软回车（Shift+Enter）连接。
        /// 但 Word 的章节标题检测依赖独立段落，软回车段落会失败。
        /// 本方法在写入后调用，将软回车转为真实段落分隔。
        /// </summary>
        public static void SplitSoftBreaks(string docPath)
        {
            // Opens the file for writing itself and saves only when at least one paragraph was
            // split. A document with no soft breaks is closed without saving.
            using var doc = WordprocessingDocument.Open(docPath, true);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null) return;

            int merges = 0;
            // Candidates are direct body paragraphs containing a Break whose type is absent or
            // textWrapping, which is a plain line break; page and column breaks do not qualify.
            // The list is materialised first because the loop inserts and removes body children.
            foreach (var para in body.ChildElements
                .OfType<Paragraph>()
                .Where(p => p.Descendants<Break>().Any(b => b.Type == null || b.Type?.Value == BreakValues.TextWrapping))
                .ToList())
            {
                var newParas = SplitAtSoftBreaks(para);
                // A result of one paragraph means nothing was split, including paragraphs
                // SplitAtSoftBreaks returns unchanged, and the original stays. Otherwise the
                // pieces go in after the original in order, the original is removed and merges
                // counts the inserted paragraphs. "Title<br/>Author<br/>Unit" becomes three
                // paragraphs, each with a copy of the original paragraph properties.
                if (newParas.Count > 1)
                {
                    // 替换原段落
                    var arr = newParas.ToArray();
                    OpenXmlElement insertAfter = para;
                    foreach (var np in arr)
                    {
                        body.InsertAfter(np, insertAfter);
                        insertAfter = np;
                        merges++;
                    }
                    para.Remove();
                }
            }

            if (merges > 0)
                doc.MainDocumentPart!.Document.Save();
        }

        /// <summary>
        /// 将单段落按软回车（Break）拆分为多个段落
        /// </summary>
        private static List<Paragraph> SplitAtSoftBreaks(Paragraph para)
        {
            var result = new List<Paragraph>();
            var curRuns = new List<Run>();
            // Paragraphs whose runs sit inside other elements, such as hyperlinks, are returned
            // whole, because only direct Run children are rebuilt. In the paragraphs that are
            // split, non-run children such as bookmarks are not carried into the pieces.
            if (para.ChildElements.Any(c => c is not Run && c is not ParagraphProperties && c.Descendants<Run>().Any()))
                return new List<Paragraph> { para };

            foreach (var child in para.ChildElements)
            {
                if (child is Run run)
                {
                    // 检查 Run 是否包含软回车（Break，type 为空或 textWrapping）
                    var breaks = run.Descendants<Break>()
                        .Where(b => b.Type == null || b.Type?.Value == BreakValues.TextWrapping)
                        .ToList();

                    // Runs without a soft break are cloned whole into the current piece, so any
                    // page break inside them survives.
                    if (breaks.Count == 0)
                    {
                        curRuns.Add((Run)run.CloneNode(deep: true));
                    }
                    else
                    {
                        // 按 Break 位置拆分 Run 内的 Text 节点
                        var pieces = SplitRun(run);
                        foreach (var (runPiece, isBreak) in pieces)
                        {
                            if (isBreak)
                            {
                                // A break closes the current piece only when it holds runs, so
                                // leading or consecutive breaks produce no empty paragraphs.
                                // A<br/><br/>B gives two paragraphs, not three.
                                if (curRuns.Count > 0)
                                {
                                    result.Add(MakeParagraph(para, curRuns));
                                    curRuns.Clear();
                                }
                            }
                            else
                            {
                                curRuns.Add(runPiece);
                            }
                        }
                    }
                }
                // 非 Run 子元素不复制（段落已有 pPr 单独处理）
            }

            // The runs after the last break form the final piece; trailing breaks add nothing.
            if (curRuns.Count > 0)
                result.Add(MakeParagraph(para, curRuns));

            return result;
        }

        /// <summary>
        /// 将含 Break 的 Run 拆分为交替的 Run 列表（保留 Break 位置）
        /// </summary>
        private static List<(Run run, bool isBreak)> SplitRun(Run run)
        {
            // Splits one run into alternating text pieces and break markers. A marker is an empty
            // run flagged true that only tells the caller to end a paragraph. Children are cloned,
            // so the source run is not changed.
            var result = new List<(Run, bool)>();
            var curElements = new List<OpenXmlElement>(); // 当前累积的子元素

            foreach (var child in run.ChildElements)
            {
                if (child is Break br &&
                    (br.Type == null || br.Type?.Value == BreakValues.TextWrapping))
                {
                    // 先把累积的元素输出为一个 Run
                    if (curElements.Count > 0)
                    {
                        var r = MakeRun(curElements);
                        result.Add((r, false));
                        curElements.Clear();
                    }
                    // Break 本身单独作为一个标记
                    var brRun = new Run();
                    result.Add((brRun, true));
                }
                else
                {
                    // Pieces after the first get a copy of the run's RunProperties prepended, so
                    // text after a break keeps the original formatting; the first piece already
                    // has it as its first child. Run [rPr, A, br, B] yields ([rPr, A], false),
                    // (marker, true), ([rPr, B], false).
                    if (curElements.Count == 0 && result.Count > 0 && run.RunProperties != null && child is not RunProperties)
                        curElements.Add(run.RunProperties.CloneNode(deep: true));
                    curElements.Add(child.CloneNode(deep: true));
                }
            }

            if (curElements.Count > 0)
                result.Add((MakeRun(curElements), false));

            return result;
        }

        /// <summary>
        /// 从元素列表创建新 Run
        /// </summary>
        private static Run MakeRun(List<OpenXmlElement> elements)
        {
            // Elements are appended as given, so they must not already belong to another parent;
            // SplitRun passes only fresh clones.
            var r = new Run();
            foreach (var e in elements)
                r.AppendChild(e);
            return r;
        }

        /// <summary>
        /// 用原段落的 pPr 创建新段落，并放入指定 Runs
        /// </summary>
        private static Paragraph MakeParagraph(Paragraph original, List<Run> runs)
        {
            // Each new paragraph gets its own deep copy of the original paragraph properties, so
            // style, alignment and numbering carry over to every piece. The runs are already
            // detached clones and are appended directly.
            var newPara = new Paragraph();
            if (original.ParagraphProperties != null)
                newPara.AppendChild(original.ParagraphProperties.CloneNode(deep: true));
            foreach (var r in runs)
                newPara.AppendChild(r);
            return newPara;
        }

        #endregion


    }
}
