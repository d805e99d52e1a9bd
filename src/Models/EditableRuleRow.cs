/*
 * Holds one editable row of paragraph formatting, and every property except SourceStyleKey raises
 * PropertyChanged so a bound view can track edits. FromStyle builds a row from a resolved style
 * and turns numeric spacing, line spacing and indent into text with suffixes, while FromMissing
 * builds a placeholder flagged IsMissing. ApplyToSpec goes the other way: it parses that text back
 * to numbers and passes font and paragraph values to PaperSpecificationManager under
 * SourceStyleKey. A recognised named size label takes precedence over the stored point size.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant;

public class EditableRuleRow : INotifyPropertyChanged
{
    private string _ruleName = string.Empty;
    private string _styleKey = string.Empty;
    private string? _fontNameCN;
    private string? _fontNameEN;
    private string? _fontSizeLabel;
    private double? _fontSizePt;
    private string? _alignment;
    private string? _lineSpacing;
    private string? _spaceBefore;
    private string? _spaceAfter;
    private string? _indentFirstLine;
    private bool _isBold;
    private bool _pageBreakBefore;
    private bool _isMissing;

    public string RuleName
    {
        get => _ruleName;
        set { _ruleName = value; OnPropertyChanged(nameof(RuleName)); }
    }

    public string StyleKey
    {
        get => _styleKey;
        set { _styleKey = value; OnPropertyChanged(nameof(StyleKey)); }
    }

    public string? FontNameCN
    {
        get => _fontNameCN;
        set { _fontNameCN = value; OnPropertyChanged(nameof(FontNameCN)); }
    }

    public string? FontNameEN
    {
        get => _fontNameEN;
        set { _fontNameEN = value; OnPropertyChanged(nameof(FontNameEN)); }
    }

    public string? FontSizeLabel
    {
        get => _fontSizeLabel;
        set
        {
            _fontSizeLabel = value;
            OnPropertyChanged(nameof(FontSizeLabel));
            // The label is trimmed and looked up, and a recognised label also overwrites
            // FontSizePt, so "小四" sets it to 12. An empty or unknown label leaves FontSizePt
            // unchanged.
            if (!string.IsNullOrEmpty(value) && CnFontSizeMap.TryGetValue(value.Trim(), out double pt))
                FontSizePt = pt;
        }
    }

    public double? FontSizePt
    {
        get => _fontSizePt;
        set { _fontSizePt = value; OnPropertyChanged(nameof(FontSizePt)); }
    }

    public string? Alignment
    {
        get => _alignment;
        set { _alignment = value; OnPropertyChanged(nameof(Alignment)); }
    }

    public string? LineSpacing
    {
        get => _lineSpacing;
        set { _lineSpacing = value; OnPropertyChanged(nameof(LineSpacing)); }
    }

    public string? SpaceBefore
    {
        get => _spaceBefore;
        set { _spaceBefore = value; OnPropertyChanged(nameof(SpaceBefore)); }
    }

    public string? SpaceAfter
    {
        get => _spaceAfter;
        set { _spaceAfter = value; OnPropertyChanged(nameof(SpaceAfter)); }
    }

    public string? IndentFirstLine
    {
        get => _indentFirstLine;
        set { _indentFirstLine = value; OnPropertyChanged(nameof(IndentFirstLine)); }
    }

    public bool IsBold
    {
        get => _isBold;
        set { _isBold = value; OnPropertyChanged(nameof(IsBold)); }
    }

    public bool PageBreakBefore
    {
        get => _pageBreakBefore;
        set { _pageBreakBefore = value; OnPropertyChanged(nameof(PageBreakBefore)); }
    }

    public bool IsMissing
    {
        get => _isMissing;
        set { _isMissing = value; OnPropertyChanged(nameof(IsMissing)); }
    }

    /// <summary>
    /// ApplyToSpec uses this key to find the target style, and a null or empty value makes
    /// ApplyToSpec return without doing anything.
    /// </summary>
    public string? SourceStyleKey { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// FontSizePt is assigned after FontSizeLabel, so the style's numeric size replaces whatever
    /// the label setter derived. The strings use the suffixes the parse helpers strip, so a line
    /// spacing of 1.5 becomes "1.5×" and parses back to 1.5.
    /// </summary>
    public static EditableRuleRow FromStyle(string styleKey, ResolvedParagraphStyle style)
        => new EditableRuleRow
        {
            RuleName        = style.DisplayName,
            StyleKey        = styleKey,
            FontNameCN      = style.Font.FontName,
            FontNameEN      = style.Font.FontNameWestern,
            FontSizeLabel   = style.Font.FontSizeName,
            FontSizePt      = style.Font.FontSize,
            Alignment       = style.Font.Alignment?.ToLower(),
            LineSpacing     = $"{style.LineSpacingValue}×",
            SpaceBefore     = $"{style.SpacingBefore}pt",
            SpaceAfter      = $"{style.SpacingAfter}pt",
            IndentFirstLine = $"{style.FirstLineIndentChars}字符",
            IsBold          = style.Font.Bold,
            PageBreakBefore = style.PageBreakBefore,
            IsMissing       = false,
            SourceStyleKey  = styleKey,
        };

    /// <summary>
    /// SourceStyleKey is left null, so calling ApplyToSpec on this row has no effect.
    /// </summary>
    public static EditableRuleRow FromMissing(string styleKey, string displayName, string category)
        => new EditableRuleRow { RuleName = displayName, StyleKey = styleKey, IsMissing = true };

    /// <summary>
    /// Maps named sizes to points. Both the FontSizeLabel setter and ApplyToSpec look up the
    /// trimmed label here.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, double> CnFontSizeMap =
        new System.Collections.Generic.Dictionary<string, double>
        {
            ["初号"] = 42, ["小初"] = 36, ["一号"] = 26, ["小一"] = 24,
            ["二号"] = 22, ["小二"] = 18, ["三号"] = 16, ["小三"] = 15,
            ["四号"] = 14, ["小四"] = 12, ["五号"] = 10.5, ["小五"] = 9,
            ["六号"] = 7.5, ["小六"] = 6.5, ["七号"] = 5.5, ["八号"] = 5
        };

    public void ApplyToSpec(PaperFormatSpecification spec)
    {
        if (string.IsNullOrEmpty(SourceStyleKey)) return;

        // Starts from the stored size, or 12 when none is set, and then a recognised label
        // replaces it. So "五号" gives 10.5 even when FontSizePt holds 12.
        double fontSize = FontSizePt ?? 12;
        if (!string.IsNullOrEmpty(FontSizeLabel) && CnFontSizeMap.TryGetValue(FontSizeLabel.Trim(), out double cnPt))
            fontSize = cnPt;

        // Missing font names and alignment fall back to fixed defaults, and a null label becomes
        // an empty string.
        var fontSpec = new FontSpec
        {
            FontName       = FontNameCN ?? "宋体",
            FontNameWestern = FontNameEN ?? "Times New Roman",
            FontSizeName   = FontSizeLabel ?? "",
            FontSize       = fontSize,
            Bold           = IsBold,
            Alignment      = Alignment ?? "Left",
        };
        AcademicPaperAssistant.Services.PaperSpecificationManager.ApplyFontSpecToSpec(
            spec, SourceStyleKey, fontSpec);

        // Each value becomes 0 when its text is empty or fails to parse, so a cleared or mistyped
        // field passes 0 to ApplyParagraphSpecToSpec.
        double lineSp    = ParseLineSpacing(LineSpacing);
        double spaceBef  = ParsePtValue(SpaceBefore);
        double spaceAft  = ParsePtValue(SpaceAfter);
        double indentCh  = ParseCharValue(IndentFirstLine);
        AcademicPaperAssistant.Services.PaperSpecificationManager.ApplyParagraphSpecToSpec(
            spec, SourceStyleKey, lineSp, spaceBef, spaceAft, indentCh, PageBreakBefore);
    }

    /// <summary>
    /// Strips "×", "x" and "X" before parsing, so "1.5×", "1.5x" and "1.5" all give 1.5.
    /// </summary>
    private static double ParseLineSpacing(string? v)
    {
        if (string.IsNullOrEmpty(v)) return 0;
        return double.TryParse(v.Replace("×", "").Replace("x","").Replace("X","").Trim(), out double d) ? d : 0;
    }
    /// <summary>
    /// Strips "pt" or "PT" before parsing, so "6pt" gives 6.
    /// </summary>
    private static double ParsePtValue(string? v)
    {
        if (string.IsNullOrEmpty(v)) return 0;
        return double.TryParse(v.Replace("pt","").Replace("PT","").Trim(), out double d) ? d : 0;
    }
    /// <summary>
    /// Strips the "字符" suffix that FromStyle appends, so "2字符" gives 2.
    /// </summary>
    private static double ParseCharValue(string? v)
    {
        if (string.IsNullOrEmpty(v)) return 0;
        return double.TryParse(v.Replace("字符","").Trim(), out double d) ? d : 0;
    }
}
