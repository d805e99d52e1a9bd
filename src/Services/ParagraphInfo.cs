namespace AcademicPaperAssistant.Services;

/// <summary>
/// 评审用的一个 Word/PDF 段落（由 PaperParser 生成）
/// </summary>
public class ParagraphInfo
{
    /// <summary>过滤后的段落序号</summary>
    public int Index { get; set; }
    public string Text { get; set; } = "";
    public int PageNumber { get; set; }
    /// <summary>
    /// Falls back to "p{n}" for Word paragraphs without an id and "pdf_p{n}" for PDF lines.
    /// </summary>
    public string ParagraphId { get; set; } = "";
    public string StyleId { get; set; } = "";
    /// <summary>在 Word 文档 body 段落中的原始序号</summary>
    public int WordDocumentIndex { get; set; }
    /// <summary>"Normal"、"Abstract"、"References" 等</summary>
    public string ParagraphType { get; set; } = "Normal";
    /// <summary>样式为标题（Heading*）</summary>
    public bool IsHeading => StyleId.StartsWith("Heading", StringComparison.OrdinalIgnoreCase);
    /// <summary>按文本内容判定为标题</summary>
    public bool IsHeadingByContent { get; set; }
    /// <summary>
    /// 0 unless IsHeadingByContent is true.
    /// </summary>
    public int HeadingLevel { get; set; }
}
