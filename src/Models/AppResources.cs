/*
 * SectionDefinition describes one paper section as configured through JSON: its type, Chinese and
 * English names, order, title patterns, fonts, page break and allowed number of occurrences.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AcademicPaperAssistant.Helpers;

namespace AcademicPaperAssistant.Models;

public class SectionDefinition
{
    /// <summary>
    /// Serialized as the enum member name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PaperSectionType Type { get; set; }
    public string DisplayName { get; set; } = "";
    public string DisplayNameEnglish { get; set; } = "";
    public int Order { get; set; }
    public bool IsRequired { get; set; } = true;
    public List<string> TitlePatterns { get; set; } = new();
    public FontSpec? TitleFont { get; set; }
    public FontSpec? BodyFont { get; set; }
    public bool StartsNewPage { get; set; }
    public bool AllowMultiple { get; set; }
    /// <summary>最小出现次数，0=可选，1=必须</summary>
    public int MinOccurrences { get; set; } = 1;
    /// <summary>最大出现次数，0=无限，1=唯一</summary>
    public int MaxOccurrences { get; set; } = 1;
    /// <summary>额外备注说明</summary>
    public string Notes { get; set; } = "";
}
