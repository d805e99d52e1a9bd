/*
 * Describes a school's thesis format as JSON-serialisable classes: page layout, per-element fonts,
 * paragraph spacing, caption and header settings, plus a Styles dictionary of per-key overrides.
 * BuildStyleMap merges the two sources. For each StyleKeys entry it copies the Styles entry if
 * there is one, otherwise derives a style from Fonts and Paragraphs, and skips keys that yield
 * nothing. Every style and font in the returned map is a fresh copy, so callers can change it
 * without touching the specification.
 */
using System.Collections.Generic;

namespace AcademicPaperAssistant.Models;

/// <summary>
/// 学校论文格式规范（JSON 保存与加载，PascalCase 属性名）
/// </summary>
public class PaperFormatSpecification
{
    public string Name { get; set; } = "";
    public string? Category { get; set; }
    public string? Version { get; set; }
    public string? Id { get; set; }
    public PageLayoutSpec PageLayout { get; set; } = new();
    public FontSpecCollection Fonts { get; set; } = new();
    public ParagraphSpecCollection Paragraphs { get; set; } = new();
    public FigureTableSpec FigureTable { get; set; } = new();
    public HeaderFooterSpec HeaderFooter { get; set; } = new();

    /// <summary>
    /// 按样式键单独设置的段落样式（规范解析或规则表编辑写入），优先于 Fonts / Paragraphs 推导的样式
    /// </summary>
    public Dictionary<string, ResolvedParagraphStyle> Styles { get; set; } = new();

    /// <summary>
    /// 展开为 StyleKeys 样式键 → 段落样式；只含规范规定了的样式（Styles 中的键，或 Fonts 中设置了中文字体的元素）
    /// </summary>
    public Dictionary<string, ResolvedParagraphStyle> BuildStyleMap()
    {
        var map = new Dictionary<string, ResolvedParagraphStyle>();
        foreach (var (key, displayName, _) in StyleKeys.AllEntries)
        {
            // A Styles entry wins over the derived style even when Fonts also defines that key.
            var style = Styles.TryGetValue(key, out var custom) ? Copy(custom) : DefaultStyle(key);
            if (style == null) continue;
            // StyleKey and DisplayName are set on every entry here because Copy does not carry
            // them, so display names always come from StyleKeys.
            style.StyleKey = key;
            style.DisplayName = displayName;
            map[key] = style;
        }
        return map;
    }

    /// <summary>
    /// Headings get their own before/after spacing and no indent. Body text and both abstract
    /// bodies share the body font and first-line indent with zero spacing. The keyword keys get
    /// zero spacing and indent. Any other key returns null and reaches the map only through Styles.
    /// </summary>
    private ResolvedParagraphStyle? DefaultStyle(string key)
    {
        var p = Paragraphs;
        return key switch
        {
            StyleKeys.Heading1 => Make(Fonts.Heading1, p.ChapterTitleSpacingBefore, p.ChapterTitleSpacingAfter, 0),
            StyleKeys.Heading2 => Make(Fonts.Heading2, p.SectionTitleSpacingBefore, p.SectionTitleSpacingAfter, 0),
            StyleKeys.Heading3 => Make(Fonts.Heading3, p.SubSectionTitleSpacingBefore, p.SubSectionTitleSpacingAfter, 0),
            StyleKeys.BodyText or StyleKeys.AbstractBodyCn or StyleKeys.AbstractBodyEn
                => Make(Fonts.BodyText, 0, 0, p.BodyFirstLineIndent),
            StyleKeys.KeywordLabel => Make(Fonts.KeywordLabel, 0, 0, 0),
            StyleKeys.KeywordContent => Make(Fonts.KeywordContent, 0, 0, 0),
            StyleKeys.KeywordLabelEn => Make(Fonts.KeywordLabelEn, 0, 0, 0),
            StyleKeys.KeywordContentEn => Make(Fonts.KeywordContentEn, 0, 0, 0),
            _ => null
        };
    }

    /// <summary>
    /// A font with an empty FontName counts as unspecified and gives null, so a fresh specification
    /// with default fonts and no Styles expands to an empty map. Every derived style takes the body
    /// line-spacing type and value.
    /// </summary>
    private ResolvedParagraphStyle? Make(FontSpec font, double before, double after, double indentChars) => string.IsNullOrEmpty(font.FontName) ? null : new()
    {
        Font = Copy(font),
        LineSpacingType = Paragraphs.BodyLineSpacingType,
        LineSpacingValue = Paragraphs.BodyLineSpacingValue,
        SpacingBefore = before,
        SpacingAfter = after,
        FirstLineIndentChars = indentChars
    };

    /// <summary>
    /// Every FontSpec property is copied, so edits to the result never reach the specification.
    /// </summary>
    private static FontSpec Copy(FontSpec f) => new()
    {
        FontName = f.FontName, FontNameWestern = f.FontNameWestern, FontSize = f.FontSize, FontSizeName = f.FontSizeName,
        Bold = f.Bold, Italic = f.Italic, Alignment = f.Alignment, Color = f.Color
    };

    /// <summary>
    /// StyleKey and DisplayName are left out here; BuildStyleMap sets them afterwards.
    /// </summary>
    private static ResolvedParagraphStyle Copy(ResolvedParagraphStyle s) => new()
    {
        Font = Copy(s.Font),
        LineSpacingType = s.LineSpacingType,
        LineSpacingValue = s.LineSpacingValue,
        SpacingBefore = s.SpacingBefore,
        SpacingAfter = s.SpacingAfter,
        FirstLineIndentChars = s.FirstLineIndentChars,
        PageBreakBefore = s.PageBreakBefore,
        SectionBreakNextPage = s.SectionBreakNextPage
    };
}

/// <summary>
/// 字体规则（字号单位 pt）
/// </summary>
public class FontSpec
{
    public string FontName { get; set; } = "";
    /// <summary>
    /// If a font omits them, Western text defaults to Times New Roman and the size defaults to 12
    /// pt.
    /// </summary>
    public string FontNameWestern { get; set; } = "Times New Roman";
    public double FontSize { get; set; } = 12;
    /// <summary>中文字号名，如"小四"</summary>
    public string FontSizeName { get; set; } = "";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    /// <summary>Left / Center / Right / Justify</summary>
    public string? Alignment { get; set; }
    /// <summary>十六进制颜色，如 "000000"</summary>
    public string? Color { get; set; }

}

/// <summary>
/// 页面设置（单位 mm）
/// </summary>
public class PageLayoutSpec
{
    public string PaperSize { get; set; } = "A4";
    public double MarginTop { get; set; } = 25.4;
    public double MarginBottom { get; set; } = 25.4;
    public double MarginLeft { get; set; } = 31.8;
    public double MarginRight { get; set; } = 31.8;
    public double HeaderDistance { get; set; } = 15;
    public double FooterDistance { get; set; } = 17.5;
    /// <summary>
    /// 0 means no gutter, and GenerateSpecMarkdown mentions the gutter only when it is positive.
    /// </summary>
    public double GutterWidth { get; set; }
}

/// <summary>
/// 各元素的字体
/// </summary>
public class FontSpecCollection
{
    public FontSpec BodyText { get; set; } = new();
    public FontSpec Heading1 { get; set; } = new();
    public FontSpec Heading2 { get; set; } = new();
    public FontSpec Heading3 { get; set; } = new();
    public FontSpec KeywordLabel { get; set; } = new();
    public FontSpec KeywordContent { get; set; } = new();
    public FontSpec KeywordLabelEn { get; set; } = new();
    public FontSpec KeywordContentEn { get; set; } = new();
}

/// <summary>
/// 段落间距规则（间距单位 pt，首行缩进单位：字符）
/// </summary>
public class ParagraphSpecCollection
{
    /// <summary>
    /// The type is Single, Double, Multiple, Exact or AtLeast; with Multiple the value is a line
    /// multiple, and with Exact or AtLeast it is in points.
    /// </summary>
    public string BodyLineSpacingType { get; set; } = "Multiple";
    public double BodyLineSpacingValue { get; set; } = 1.5;
    /// <summary>
    /// This is counted in characters, so 2 means a two-character indent.
    /// </summary>
    public double BodyFirstLineIndent { get; set; } = 2;
    public double ChapterTitleSpacingBefore { get; set; }
    public double ChapterTitleSpacingAfter { get; set; }
    public double SectionTitleSpacingBefore { get; set; }
    public double SectionTitleSpacingAfter { get; set; }
    public double SubSectionTitleSpacingBefore { get; set; }
    public double SubSectionTitleSpacingAfter { get; set; }
}

/// <summary>
/// 格式校验发现的一处不符合项
/// </summary>
public class FormatViolation
{
    /// <summary>
    /// Identifies the paragraph, with its text, the rule and field names, and the expected and
    /// actual values, all kept as strings.
    /// </summary>
    public int ParagraphIndex { get; set; }
    public string Text { get; set; } = "";
    public string RuleName { get; set; } = "";
    public string Field { get; set; } = "";
    public string Expected { get; set; } = "";
    public string Actual { get; set; } = "";
}
