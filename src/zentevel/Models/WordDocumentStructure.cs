/*
 * Models formatting data read from a Word document, using Open XML SDK types. A document holds an
 * untyped content list plus its section properties, paragraphs hold their runs, and tables hold
 * rows of paragraph entries. The nullable fields keep a value that was never recorded apart from
 * an explicit one, such as false.
 */
using System.Collections.Generic;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant
{
    public class WordDocumentStructure
    {
        /// <summary>
        /// Typed as object, so readers must check each item's type before using it.
        /// </summary>
        public List<object> Content { get; set; } = new();
        public List<SectionProperties> SectionProperties { get; set; } = new();
    }

    public class ParagraphFormatInfo
    {
        public string Text { get; set; } = string.Empty;
        public string? TranslatedText { get; set; }
        public string? StyleId { get; set; }
        public string? StyleName { get; set; }
        public JustificationValues? Justification { get; set; }
        public int? IndentationFirstLine { get; set; }
        public int? IndentationLeft { get; set; }
        public int? IndentationRight { get; set; }
        public List<RunFormatInfo> Runs { get; set; } = new();
    }

    public class RunFormatInfo
    {
        public string Text { get; set; } = string.Empty;
        public bool? IsBold { get; set; }
        public bool? IsItalic { get; set; }
        public bool? IsStrike { get; set; }
        public string? FontName { get; set; }
        public string? FontNameEastAsia { get; set; }
        public string? FontNameHighAnsi { get; set; }
        public int? FontSize { get; set; }
        public string? FontColor { get; set; }
        public bool? IsUnderline { get; set; }
        public UnderlineValues? UnderlineValue { get; set; }
        public bool? IsSubscript { get; set; }
        public bool? IsSuperscript { get; set; }
        public HighlightColorValues? HighlightColor { get; set; }
    }

    public class TableFormatInfo
    {
        public TableProperties? Properties { get; set; }
        /// <summary>
        /// Each row is a flat list of paragraph entries, so cell boundaries are not kept in this
        /// shape.
        /// </summary>
        public List<List<ParagraphFormatInfo>> Rows { get; set; } = new();
    }
}
