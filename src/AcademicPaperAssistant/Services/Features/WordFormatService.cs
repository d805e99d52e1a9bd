/*
 * Copies a source .docx to an output path and reformats only that copy against a paper format
 * specification. ExecuteAsync reads three positional parameters and loads the spec through a
 * fallback chain: the given JSON file, then Specifications/default_thesis.json under the app base
 * directory, then a spec built in code. On a worker thread it applies page settings, heading
 * styles, per-paragraph styles and table styles to the copy, then saves. Image paragraphs are
 * centered and lose their first-line indent instead of being styled, and any exception is returned
 * as a failed ServiceResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// Word 格式调整服务 — 按规范样式表批量格式化文档段落
    /// 
    /// 流程: 读取格式规范 → 应用页面设置 → 逐段匹配样式映射 → 应用段落样式 → 输出
    /// 参数:
    ///   parameters[0] = 格式规范模板路径 (JSON, 空字符串则使用默认论文规范)
    ///   parameters[1] = 源文件路径 (.docx)
    ///   parameters[2] = 输出文件路径 (.docx)
    /// </summary>
    public class WordFormatService : IFeatureService
    {
        public string FeatureId => "word_format";

        public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
        {
            try
            {
                // A missing position becomes an empty string and a null element becomes null;
                // either one for the template path falls through LoadSpecification to the
                // defaults.
                var templatePath = parameters.Length > 0 ? parameters[0]?.ToString() : "";
                var sourcePath = parameters.Length > 1 ? parameters[1]?.ToString() : "";
                var outputPath = parameters.Length > 2 ? parameters[2]?.ToString() : "";

                if (string.IsNullOrWhiteSpace(sourcePath))
                    return ServiceResult.Fail("源文件路径不能为空");

                if (!File.Exists(sourcePath))
                    return ServiceResult.Fail($"源文件不存在: {sourcePath}");

                // Replaces every ".docx" occurrence in the path, e.g. C:\a\thesis.docx becomes
                // C:\a\thesis_formatted.docx.
                if (string.IsNullOrWhiteSpace(outputPath))
                    outputPath = sourcePath.Replace(".docx", "_formatted.docx");

                // ─── 加载格式规范 ───
                PaperFormatSpecification? spec = LoadSpecification(templatePath);

                // File.Copy with overwrite replaces any existing output file, and only the copy is
                // opened for editing, so the source file is not changed.
                await Task.Run(() =>
                {
                    File.Copy(sourcePath!, outputPath!, overwrite: true);

                    // Opened for editing; the using declaration closes the package when the lambda
                    // ends.
                    using var doc = WordprocessingDocument.Open(outputPath!, true);
                    var body = doc.MainDocumentPart?.Document?.Body;
                    // The outer catch turns this into a failed result whose message includes this
                    // text.
                    if (body == null) throw new InvalidOperationException("无法打开文档");

                    // ═══ 第1步：应用页面设置 ═══
                    WordDocumentOperationService.ApplyPageSettings(body, spec);

                    // ═══ 第2步：确保标题样式存在 ═══
                    PaperFormatEngine.EnsureHeadingStylesExist(doc, spec);

                    // ═══ 第3步：遍历所有段落，匹配样式 → 应用格式 ═══
                    ApplyParagraphFormatting(body, spec, doc);

                    // ═══ 第4步：应用表格样式 ═══
                    PaperFormatEngine.ApplyTableStyle(body, spec);

                    // Writes the edited main document part before the package is disposed.
                    doc.MainDocumentPart!.Document.Save();
                });

                // spec is never null here, because LoadSpecification's last step returns the
                // built-in spec, so SpecName always has a value.
                return ServiceResult.Ok("格式调整完成", new
                {
                    OutputPath = outputPath,
                    TemplateUsed = templatePath,
                    SpecName = spec.Name
                });
            }
            catch (Exception ex)
            {
                // The exception is passed along with the prefixed message.
                return ServiceResult.Fail($"格式调整失败: {ex.Message}", ex);
            }
        }

        // ══════════════════════════════════════════════════════
        //  样式加载
        // ══════════════════════════════════════════════════════

        private static PaperFormatSpecification? LoadSpecification(string? templatePath)
        {
            // 1. 尝试从文件加载
            if (!string.IsNullOrEmpty(templatePath) && File.Exists(templatePath))
            {
                // A read or parse error on the supplied template is swallowed, and a null parse
                // result also falls through, so both end at the default file.
                try
                {
                    var spec = DeserializeSpec(File.ReadAllText(templatePath));
                    if (spec != null) return spec;
                }
                catch { /* 静默失败，使用默认规范 */ }
            }

            // 2. 尝试从应用目录加载默认规范
            try
            {
                // Resolved against the application base directory, not the current working
                // directory.
                var defaultPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "Specifications", "default_thesis.json");
                if (File.Exists(defaultPath))
                {
                    var spec = DeserializeSpec(File.ReadAllText(defaultPath));
                    if (spec != null) return spec;
                }
            }
            catch { }

            // 3. 回退到代码中构建默认规范
            return CreateFallbackSpec();
        }

        /// <summary>
        /// Returns null when the parser returns null; callers treat that as "try the next source".
        /// </summary>
        private static PaperFormatSpecification? DeserializeSpec(string json)
        {
            // 同时支持 FormatTemplateExport 格式和裸 PaperFormatSpecification
            return SpecificationParseService.DeserializeTemplateFromJson(json)?.Specification;
        }

        // ══════════════════════════════════════════════════════
        //  段落格式化核心逻辑
        // ══════════════════════════════════════════════════════

        private static void ApplyParagraphFormatting(
            Body body, PaperFormatSpecification spec, WordprocessingDocument doc)
        {
            // Keys produced by PaperFormatEngine.ResolveStyleKeyFromParagraph are looked up in
            // this map.
            Dictionary<string, ResolvedParagraphStyle> styleMap = spec.BuildStyleMap();

            // 收集所有段落 (包括嵌套在表格中的, 如果有)
            var paragraphs = body.Descendants<Paragraph>().ToList();

            // The list is a snapshot taken before any edits, so changing paragraphs does not
            // disturb the enumeration; Descendants also reaches paragraphs inside table cells.
            foreach (var para in paragraphs)
            {
                // 跳过图片段落 — 图片需要独立居中处理
                if (PaperFormatEngine.HasAnyImage(para))
                {
                    // 确保图片段落居中
                    // 关键：清除首行缩进，防止图片被推到右侧
                    CenterImageParagraph(para);
                    // Image paragraphs never reach the style lookup, so body-text formatting
                    // cannot be applied to them.
                    continue;
                }

                // 从段落 Pstyle 匹配样式
                var styleKey = ResolveStyleKeyFromParagraph(para);

                // A paragraph with no key, or with a key missing from the map, is left as it was.
                if (styleKey != null && styleMap.TryGetValue(styleKey, out var resolved))
                {
                    PaperFormatEngine.ApplyStyleToParagraph(para, resolved, spec);
                }
            }
        }

        // ══════════════════════════════════════════════════════
        //  段落级样式解析 (委托给统一入口)
        // ══════════════════════════════════════════════════════

        private static string? ResolveStyleKeyFromParagraph(Paragraph para)
        {
            return PaperFormatEngine.ResolveStyleKeyFromParagraph(para);
        }

        // ══════════════════════════════════════════════════════
        //  图片段格式处理
        // ══════════════════════════════════════════════════════

        private static void CenterImageParagraph(Paragraph para)
        {
            // A paragraph with no properties element gets no justification added and stays
            // unchanged.
            var pPr = para.ParagraphProperties;
            if (pPr == null) return;

            // 强制居中
            pPr.RemoveAllChildren<Justification>();
            // Removing existing children first leaves a single justification element set to
            // center.
            pPr.Justification = new Justification { Val = JustificationValues.Center };

            // 清除段落级首行缩进 — 图片段落不应该有"首行缩进2字符"
            if (pPr.Indentation != null)
            {
                // Only the first-line settings are cleared; left, right and hanging indents are
                // kept.
                pPr.Indentation.FirstLine = null;
                pPr.Indentation.FirstLineChars = null;
                // 如果缩进全为空，移除整个缩进节点
                if (string.IsNullOrEmpty(pPr.Indentation.Left?.ToString()) &&
                    string.IsNullOrEmpty(pPr.Indentation.Right?.ToString()) &&
                    string.IsNullOrEmpty(pPr.Indentation.Hanging?.ToString()))
                {
                    // The indentation element is dropped only when Left, Right and Hanging are all
                    // empty, e.g. an indent that had only FirstLineChars set.
                    pPr.Indentation = null;
                }
            }
        }

        // ══════════════════════════════════════════════════════
        //  回退规范 (当 JSON 和默认文件都加载失败时)
        // ══════════════════════════════════════════════════════

        private static PaperFormatSpecification CreateFallbackSpec()
        {
            // Reached only when neither the supplied template nor the default file yields a spec;
            // Heading2 and Heading3 leave Alignment at the FontSpec default, while body text is
            // justified and Heading1 is centered.
            return new PaperFormatSpecification
            {
                Name = "默认学位论文规范",
                PageLayout = new PageLayoutSpec
                {
                    PaperSize = "A4",
                    MarginTop = 33.5, MarginBottom = 33.5,
                    MarginLeft = 27.5, MarginRight = 27.5,
                    HeaderDistance = 15, FooterDistance = 15
                },
                Fonts = new FontSpecCollection
                {
                    BodyText = new FontSpec { FontName = "宋体", FontNameWestern = "Times New Roman", FontSize = 12, FontSizeName = "小四", Bold = false, Alignment = "Justify" },
                    Heading1 = new FontSpec { FontName = "黑体", FontNameWestern = "Times New Roman", FontSize = 15, FontSizeName = "小三", Bold = true, Alignment = "Center" },
                    Heading2 = new FontSpec { FontName = "黑体", FontNameWestern = "Times New Roman", FontSize = 14, FontSizeName = "四号", Bold = true },
                    Heading3 = new FontSpec { FontName = "黑体", FontNameWestern = "Times New Roman", FontSize = 12, FontSizeName = "小四", Bold = true },
                },
                Paragraphs = new ParagraphSpecCollection
                {
                    BodyLineSpacingType = "Multiple",
                    BodyLineSpacingValue = 1.5,
                    BodyFirstLineIndent = 2,
                    ChapterTitleSpacingBefore = 24,
                    ChapterTitleSpacingAfter = 18,
                    SectionTitleSpacingBefore = 12,
                    SectionTitleSpacingAfter = 6,
                    SubSectionTitleSpacingBefore = 6,
                    SubSectionTitleSpacingAfter = 6,
                },
            };
        }
    }
}
