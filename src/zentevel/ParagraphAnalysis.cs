/*
 * Records one paragraph, by index, with its text and original style, plus the style key and rule
 * it maps to; Source defaults to Unmatched.
 */
namespace AcademicPaperAssistant
{
    /// <summary>
    /// 段落分析结果数据模型
    /// </summary>
    public class ParagraphAnalysis
    {
        public int ParagraphIndex { get; set; }
        public string Text { get; set; } = string.Empty;
        public string? OriginalStyleId { get; set; }
        public string? MappedStyleKey { get; set; }
        public string? MappedRuleName { get; set; }
        public MappingSource Source { get; set; } = MappingSource.Unmatched;
    }
}
