/*
 * Holds the settings models for a paper format: structure, numbering, abstract, references,
 * figures, formulas, headers and writing style. Each model carries defaults that apply when JSON
 * or code leaves a property unset. ResolvedParagraphStyle holds one style's final values and
 * derives the twip figures (twentieths of a point) used by Word paragraph spacing. StyleKeys names
 * the style identifiers as string constants, and AllEntries pairs each with a Chinese display name
 * and category in a fixed order. FormatTemplateExport wraps a specification with a description and
 * an export version.
 */
using System.Collections.Generic;

namespace AcademicPaperAssistant.Models;

public class PaperStructureSpec
{
    public List<SectionDefinition> Sections { get; set; } = new();
    /// <summary>
    /// The defaults give a body length range of 30000 to 50000.
    /// </summary>
    public int BodyWordCountMin { get; set; } = 30000;
    public int BodyWordCountMax { get; set; } = 50000;
    public bool ChapterStartsNewPage { get; set; } = true;
    /// <summary>
    /// Title length defaults to at most 30, and punctuation is disallowed unless
    /// TitleAllowPunctuation is set.
    /// </summary>
    public int TitleMaxLength { get; set; } = 30;
    public bool TitleAllowPunctuation { get; set; } = false;
}

public class NumberingSpec
{
    /// <summary>
    /// Formats are free strings rather than enum values, so a misspelt value is not rejected when
    /// the JSON is loaded.
    /// </summary>
    public string ChapterNumberFormat { get; set; } = "ChineseChapter";
    public string SectionNumberFormat { get; set; } = "1.1";
    public string SubSectionNumberFormat { get; set; } = "1.1.1";
    public string FormulaNumbering { get; set; } = "ByChapter";
    /// <summary>
    /// {chapter} and {number} are tokens inside the format text; the default reads as
    /// (chapter-number), for example (3-2).
    /// </summary>
    public string FormulaNumberFormat { get; set; } = "({chapter}-{number})";
    public string FigureNumbering { get; set; } = "ByChapter";
    public string FigureNumberFormat { get; set; } = "图{chapter}-{number}";
    public string TableNumbering { get; set; } = "ByChapter";
    public string TableNumberFormat { get; set; } = "表{chapter}-{number}";
}

public class AbstractSpec
{
    public int ChineseMinWords { get; set; } = 500;
    public int ChineseMaxWords { get; set; } = 800;
    public bool RequireEnglishAbstract { get; set; } = true;
    public bool EnglishAbstractWithTitle { get; set; } = true;
    public int KeywordsMin { get; set; } = 3;
    public int KeywordsMax { get; set; } = 8;
    /// <summary>
    /// The default separator is the full-width semicolon, not the ASCII ';'.
    /// </summary>
    public string KeywordsSeparator { get; set; } = "；";
    public bool AllowMultipleParagraphs { get; set; } = false;
    /// <summary>
    /// A list given in JSON replaces this default list of four elements rather than adding to it.
    /// </summary>
    public List<string> RequiredElements { get; set; } = new() { "研究目的", "研究方法", "研究结果", "结论" };
}

public class ReferenceSpec
{
    public int MinCount { get; set; } = 40;
    /// <summary>
    /// Ratios are fractions between 0 and 1, not percentages.
    /// </summary>
    public double ForeignMinRatio { get; set; } = 0.33;
    public string FormatStandard { get; set; } = "GB/T 7714-2015";
    public string CitationStyle { get; set; } = "Superscript";
    public double CitationFontSize { get; set; } = 9;
    public string NumberOrdering { get; set; } = "ByAppearance";
    public int MaxAuthorsDisplay { get; set; } = 3;
    /// <summary>
    /// Read together with RecentYearsCount: by default 0.3 of the references fall within the last 5
    /// years.
    /// </summary>
    public double RecentYearsRatio { get; set; } = 0.3;
    public int RecentYearsCount { get; set; } = 5;
}

public class FigureTableSpec
{
    /// <summary>
    /// Caption positions are the strings 'Below' and 'Above'; TableStyle starts empty.
    /// </summary>
    public string FigureCaptionPosition { get; set; } = "Below";
    public string TableCaptionPosition { get; set; } = "Above";
    public bool BilingualCaption { get; set; } = false;
    public string TableStyle { get; set; } = "";
    public bool RequireTextReference { get; set; } = true;
    public int MinImageDpi { get; set; } = 300;
    public double SingleColumnMaxWidth { get; set; } = 85;
    public double DoubleColumnMaxWidth { get; set; } = 170;
}

public class FormulaSpec
{
    public string Editor { get; set; } = "MathType";
    public string FontName { get; set; } = "Cambria Math";
    public bool FontSizeFollowBody { get; set; } = true;
    public string Alignment { get; set; } = "Center";
    public string NumberPosition { get; set; } = "Right";
    public bool RequireVariableExplanation { get; set; } = true;
    public string VariableExplanationPrefix { get; set; } = "式中：";
    public string MultiplicationSign { get; set; } = "×";
}

public class HeaderFooterSpec
{
    public bool EnableHeader { get; set; } = true;
    public bool DifferentOddEven { get; set; } = true;
    public string EvenPageHeader { get; set; } = "";
    /// <summary>
    /// '{chapter_title}' is a token in the header text; EvenPageHeader starts empty.
    /// </summary>
    public string OddPageHeader { get; set; } = "{chapter_title}";
    public string HeaderBorderStyle { get; set; } = "Single";
    /// <summary>
    /// The defaults give front matter in Roman numerals and body pages in Arabic numerals, starting
    /// at the section named 'Introduction'.
    /// </summary>
    public string PageNumberStartFrom { get; set; } = "Introduction";
    public string FrontMatterPageNumberFormat { get; set; } = "Roman";
    public string BodyPageNumberFormat { get; set; } = "Arabic";
    public string PageNumberPosition { get; set; } = "Bottom-Center";
}

/// <summary>
/// 解析后的段落样式。
/// </summary>
public class ResolvedParagraphStyle
{
    public string StyleKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public FontSpec Font { get; set; } = new();
    /// <summary>
    /// Selects how LineSpacingValue is read: as a multiplier for 'Multiple' and unknown types, as
    /// points for 'Exact' and 'AtLeast', and not at all for 'Single' and 'Double'.
    /// </summary>
    public string LineSpacingType { get; set; } = "Multiple";
    public double LineSpacingValue { get; set; } = 1.5;
    /// <summary>
    /// Spacing values are in points; the *Twips properties multiply them by 20.
    /// </summary>
    public double SpacingBefore { get; set; } = 0;
    public double SpacingAfter { get; set; } = 0;
    /// <summary>
    /// Measured in characters and converted using the font size in FirstLineIndentTwips.
    /// </summary>
    public double FirstLineIndentChars { get; set; } = 0;
    public bool PageBreakBefore { get; set; } = false;
    public bool SectionBreakNextPage { get; set; } = false;

    /// <summary>
    /// Single is 240 and Double is 480 because under the auto rule Word reads the value in 240ths
    /// of a line. For example, 1.5 Multiple gives 360, and Exact 18 gives 360 twips of fixed
    /// height. The int cast truncates, so 1.33 gives 319.
    /// </summary>
    public int LineSpacingTwips => LineSpacingType switch
    {
        "Single" => 240,
        "Double" => 480,
        "Multiple" => (int)(LineSpacingValue * 240),
        "Exact" => (int)(LineSpacingValue * 20),
        "AtLeast" => (int)(LineSpacingValue * 20),
        _ => (int)(LineSpacingValue * 240)
    };

    /// <summary>
    /// Pairs with LineSpacingTwips: 'exact' and 'atLeast' make the value an absolute height in
    /// twips. Every other type, including unknown ones, maps to 'auto', so the value is read as a
    /// line multiple.
    /// </summary>
    public string LineSpacingRule => LineSpacingType switch
    {
        "Exact" => "exact",
        "AtLeast" => "atLeast",   // 最小值：行距不小于指定值
        _ => "auto"               // 单倍/1.5/2倍/多倍行距：自动撑开
    };

    /// <summary>
    /// One character is taken to be one font size wide, so 2 characters at FontSize 12 give 2 × 12
    /// × 20 = 480; zero characters or a zero size give 0.
    /// </summary>
    public int FirstLineIndentTwips => (int)(FirstLineIndentChars * Font.FontSize * 20);
    /// <summary>
    /// Points to twips: 6 pt gives 120, and fractions truncate, so 0.33 pt gives 6.
    /// </summary>
    public int SpacingBeforeTwips => (int)(SpacingBefore * 20);
    public int SpacingAfterTwips => (int)(SpacingAfter * 20);
}

/// <summary>
/// 标准样式标识符集合。
/// </summary>
public static class StyleKeys
{
    // ── 封面 ──
    public const string CoverType = "cover_type";
    public const string CoverTitle = "cover_title";
    public const string CoverInfo = "cover_info";

    // ── 标题层级 ──
    public const string Heading1 = "heading1";
    public const string Heading2 = "heading2";
    public const string Heading3 = "heading3";
    public const string Heading4 = "heading4";
    /// <summary>
    /// Five heading levels, listed in this order in AllEntries.
    /// </summary>
    public const string Heading5 = "heading5";

    // ── 正文 ──
    public const string BodyText = "body_text";

    // ── 摘要 ──
    public const string AbstractTitleCn = "abstract_title_cn";
    public const string AbstractBodyCn = "abstract_body_cn";
    public const string AbstractTitleEn = "abstract_title_en";
    public const string AbstractBodyEn = "abstract_body_en";

    // ── 关键词 ──
    public const string KeywordLabel = "keyword_label";
    public const string KeywordContent = "keyword_content";
    public const string KeywordLabelEn = "keyword_label_en";
    public const string KeywordContentEn = "keyword_content_en";

    // ── 图表 ──
    public const string FigureCaption = "figure_caption";
    public const string TableCaption = "table_caption";
    public const string TableHeader = "table_header";
    public const string TableBody = "table_body";

    // ── 参考文献 ──
    public const string RefTitle = "ref_title";
    public const string RefItem = "ref_item";

    // ── 页眉页脚 ──
    public const string HeaderText = "header_text";
    public const string PageNumber = "page_number";

    // ── 脚注 ──
    public const string Footnote = "footnote";

    // ── 目录 ──
    public const string TocTitle = "toc_title";

    // ── 致谢 ──
    public const string AcknowledgementTitle = "acknowledgment_title";
    public const string Acknowledgement = "acknowledgement";

    // ── 附录 ──
    public const string AppendixTitle = "appendix_title";
    public const string AppendixBody = "appendix_body";

    // ── 公式 ──
    public const string Equation = "equation";

    /// <summary>全部样式键的有序列表。</summary>
    public static readonly (string Key, string DisplayName, string Category)[] AllEntries =
    {
        // 封面
        (CoverType, "封面论文类型", "封面"),
        (CoverTitle, "封面标题", "封面"),
        (CoverInfo, "封面信息", "封面"),
        // 标题
        (Heading1, "一级标题", "标题"),
        (Heading2, "二级标题", "标题"),
        (Heading3, "三级标题", "标题"),
        (Heading4, "四级标题", "标题"),
        (Heading5, "五级标题", "标题"),
        // 正文
        (BodyText, "正文", "正文"),
        // 摘要
        (AbstractTitleCn, "中文摘要标题", "摘要"),
        (AbstractBodyCn, "中文摘要正文", "摘要"),
        (AbstractTitleEn, "英文摘要标题", "摘要"),
        (AbstractBodyEn, "英文摘要正文", "摘要"),
        (KeywordLabel, "关键词标签", "摘要"),
        (KeywordContent, "关键词内容", "摘要"),
        (KeywordLabelEn, "英文关键词标签", "摘要"),
        (KeywordContentEn, "英文关键词内容", "摘要"),
        // 图表
        (FigureCaption, "图题注", "图表"),
        (TableCaption, "表题注", "图表"),
        (TableHeader, "表头", "图表"),
        (TableBody, "表格正文", "图表"),
        // 参考文献
        (RefTitle, "参考文献标题", "文献"),
        (RefItem, "参考文献条目", "文献"),
        // 页面
        (HeaderText, "页眉", "页面"),
        (PageNumber, "页码", "页面"),
        // 脚注
        (Footnote, "脚注", "注释"),
        // 目录
        (TocTitle, "目录标题", "目录"),
        // 致谢
        (AcknowledgementTitle, "致谢标题", "致谢"),
        (Acknowledgement, "致谢正文", "致谢"),
        // 附录
        (AppendixTitle, "附录标题", "附录"),
        (AppendixBody, "附录正文", "附录"),
        // 公式
        (Equation, "公式", "公式"),
    };
}

public class WritingStyleSpec
{
    public string PersonRequirement { get; set; } = "ThirdPerson";
    /// <summary>
    /// Starts empty; each rule names a word, the scope where it applies and a suggested
    /// replacement.
    /// </summary>
    public List<ForbiddenWordRule> ForbiddenWords { get; set; } = new();
    public bool AbbreviationFullFormRequired { get; set; } = true;
    public string NumberUsageRule { get; set; } = "除习惯用中文数字表示的以外，一般均采用阿拉伯数字";
    public string UnitStandard { get; set; } = "GB3100-3102";
    public string SymbolFormatRule { get; set; } = "变量和量符号用斜体，单位和缩写用正体";
}

public class ForbiddenWordRule
{
    public string Word { get; set; } = "";
    /// <summary>
    /// Scope defaults to 'All'; other scope names are free strings.
    /// </summary>
    public string Scope { get; set; } = "All";
    public string Suggestion { get; set; } = "";
}

public class FormatTemplateExport
{
    /// <summary>导出版本</summary>
    public int ExportVersion { get; set; } = 2;
    /// <summary>
    /// Starts as a new default specification, so an export built in code always carries one unless
    /// it is set to null.
    /// </summary>
    public PaperFormatSpecification Specification { get; set; } = new();
    public string FormatDescription { get; set; } = "";
}
