/*
 * Stores format specifications as JSON files and writes single-style edits back into a
 * specification object. When no path is given, saving picks one under the per-user directory.
 * Loading goes through SpecificationParseService's reader, so both bare specifications and export
 * wrappers are accepted. Listing loads every JSON file from the bundled directory and then from
 * the user directory. The two static apply methods both go through GetOrAddStyle, which makes sure
 * the key has its own entry in Styles before anything is changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 格式规范文件管理：保存 / 加载 / 列出规范 JSON，把规则表中编辑的一行写回规范
    /// </summary>
    public class PaperSpecificationManager
    {
        /// <summary>用户保存的规范目录</summary>
        private static readonly string UserSpecDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AcademicPaperAssistant", "Specifications");

        /// <summary>程序自带的规范目录</summary>
        private static readonly string BuiltInSpecDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Specifications");

        /// <summary>
        /// 保存规范；未指定路径时保存到用户规范目录（文件名取规范 Id，否则取名称）
        /// </summary>
        public void SaveSpecification(PaperFormatSpecification spec, string? filePath = null)
        {
            // A null or empty path means the default location; a path from the caller is used as
            // given.
            if (string.IsNullOrEmpty(filePath))
            {
                var name = string.IsNullOrWhiteSpace(spec.Id) ? spec.Name : spec.Id;
                // Each character that is illegal in a file name becomes '_', so a name "A/B" is
                // saved as "A_B.json"; a name that is still blank falls back to
                // "specification.json".
                foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                filePath = Path.Combine(UserSpecDir, (string.IsNullOrWhiteSpace(name) ? "specification" : name) + ".json");
            }
            // GetFullPath comes first because GetDirectoryName of a bare file name such as
            // "x.json" returns an empty string, and CreateDirectory rejects an empty path.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
            // An existing file with the same name is overwritten, so two specifications with the
            // same Id replace each other.
            File.WriteAllText(filePath, JsonSerializer.Serialize(spec, SpecificationParseService.JsonOptions));
        }

        /// <summary>
        /// 加载规范文件（裸规范或 FormatTemplateExport）
        /// </summary>
        public PaperFormatSpecification LoadSpecification(string path)
        {
            // If the text is not a JSON object or is invalid JSON, the reader yields null and this
            // becomes an InvalidDataException; errors from ReadAllText pass through unchanged.
            return SpecificationParseService.DeserializeTemplateFromJson(File.ReadAllText(path))?.Specification
                ?? throw new InvalidDataException($"规范文件格式无效: {path}");
        }

        /// <summary>
        /// 列出程序自带与用户保存的规范
        /// </summary>
        public List<SpecificationInfo> ListAvailableSpecs()
        {
            var list = new List<SpecificationInfo>();
            // Built-in specifications come first in the list, and missing directories are skipped,
            // so the list is empty when neither directory exists.
            foreach (var dir in new[] { BuiltInSpecDir, UserSpecDir }.Where(Directory.Exists))
            {
                foreach (var file in Directory.GetFiles(dir, "*.json"))
                {
                    PaperFormatSpecification spec;
                    // Any failure while loading one file drops only that file, so one broken JSON
                    // does not hide the rest.
                    try { spec = LoadSpecification(file); }
                    catch { continue; }
                    // An entry whose Id appears in both directories is listed twice; an empty Id
                    // falls back to the file name without its extension.
                    list.Add(new SpecificationInfo
                    {
                        Id = string.IsNullOrEmpty(spec.Id) ? Path.GetFileNameWithoutExtension(file) : spec.Id,
                        Name = spec.Name,
                        Category = spec.Category ?? "",
                        Version = spec.Version ?? "",
                        FilePath = file
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// 写回一个样式的字体设置（规则表编辑）
        /// </summary>
        public static void ApplyFontSpecToSpec(PaperFormatSpecification spec, string styleKey, FontSpec font)
        {
            // The Styles entry is updated first, and the switch then mirrors the change into
            // Fonts, but only for the eight keys Fonts has a slot for. After this, both places
            // hold the same FontSpec object.
            GetOrAddStyle(spec, styleKey).Font = font;
            // 引擎排关键词段落时直接读取 Fonts 中的关键词字体，Fonts 中有对应元素的一并更新
            var fonts = spec.Fonts;
            switch (styleKey)
            {
                case StyleKeys.BodyText: fonts.BodyText = font; break;
                case StyleKeys.Heading1: fonts.Heading1 = font; break;
                case StyleKeys.Heading2: fonts.Heading2 = font; break;
                case StyleKeys.Heading3: fonts.Heading3 = font; break;
                case StyleKeys.KeywordLabel: fonts.KeywordLabel = font; break;
                case StyleKeys.KeywordContent: fonts.KeywordContent = font; break;
                case StyleKeys.KeywordLabelEn: fonts.KeywordLabelEn = font; break;
                case StyleKeys.KeywordContentEn: fonts.KeywordContentEn = font; break;
            }
        }

        /// <summary>
        /// 写回一个样式的段落设置（行距倍数或磅值、段前段后磅值、首行缩进字符数、段前分页）
        /// </summary>
        public static void ApplyParagraphSpecToSpec(PaperFormatSpecification spec, string styleKey,
            double lineSpacing, double spacingBefore, double spacingAfter, double firstLineIndentChars, bool pageBreakBefore)
        {
            // Only these five values are written, while the entry's LineSpacingType, font and
            // SectionBreakNextPage stay as they were. So lineSpacing 1.5 means 1.5 lines or 1.5 pt
            // depending on that existing type.
            var style = GetOrAddStyle(spec, styleKey);
            style.LineSpacingValue = lineSpacing;
            style.SpacingBefore = spacingBefore;
            style.SpacingAfter = spacingAfter;
            style.FirstLineIndentChars = firstLineIndentChars;
            style.PageBreakBefore = pageBreakBefore;
        }

        /// <summary>样式键在 Styles 中的条目；没有时以当前展开的样式（或默认样式）新建</summary>
        private static ResolvedParagraphStyle GetOrAddStyle(PaperFormatSpecification spec, string styleKey)
        {
            if (!spec.Styles.TryGetValue(styleKey, out var style))
            {
                // When Styles has no entry, the expanded style from BuildStyleMap is stored, so an
                // edit starts from what the user saw, such as the body font with the body indent.
                // A key that expands to nothing starts from a blank style with only StyleKey set.
                // BuildStyleMap returns copies, so the stored entry is detached from Fonts.
                style = spec.BuildStyleMap().TryGetValue(styleKey, out var built) ? built : new ResolvedParagraphStyle { StyleKey = styleKey };
                spec.Styles[styleKey] = style;
            }
            return style;
        }
    }
}
