/*
 * Data holders for checking a Word document's references: citation marks found in the body,
 * numbered reference list entries with their parse and verification results and proposed action,
 * and one analysis object that gathers both with paragraph counts and the detected citation
 * format. String and list members start empty rather than null, except VerifyResult and
 * SuggestedReplacement, which stay null until set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    public class InTextCitationMark
    {
        public int ParagraphIndex { get; set; }
        public string ParagraphText { get; set; } = string.Empty;
        public string MarkerText { get; set; } = string.Empty;
        public int RefNumber { get; set; }
        public string RefAuthorYear { get; set; } = string.Empty;
        public string Context { get; set; } = string.Empty;
        /// <summary>数字编号引用的编号文本（作者-年份引用为 null）</summary>
        public string? ExistingRefNum => RefNumber > 0 ? RefNumber.ToString() : null;
    }

    public class RefListItem
    {
        public int Number { get; set; }
        public string RawText { get; set; } = string.Empty;
        public ParsedCitation Parsed { get; set; } = new ParsedCitation();
        public VerifyResult VerifyResult { get; set; }
        public CitationAction Action { get; set; }
        public string SuggestedReplacement { get; set; }
        /// <summary>
        /// Defaults to true, so each entry counts as accepted unless it is explicitly cleared.
        /// </summary>
        public bool UserAccepted { get; set; } = true;
    }

    public class WordDocumentAnalysis
    {
        /// <summary>
        /// Derived from FilePath on each read; an empty path gives an empty name.
        /// </summary>
        public string FileName => Path.GetFileName(FilePath);
        public string FilePath { get; set; } = string.Empty;
        public int TotalParagraphs { get; set; }
        public int TotalWords { get; set; }
        public List<RefListItem> RefList { get; set; } = new List<RefListItem>();
        public List<InTextCitationMark> InTextMarks { get; set; } = new List<InTextCitationMark>();
        public List<string> BodyParagraphs { get; set; } = new List<string>();
        /// <summary>
        /// Starts at -1, a value no paragraph index can have, until the reference section is
        /// located.
        /// </summary>
        public int RefSectionStartIndex { get; set; } = -1;
        public string DetectedFormat { get; set; } = "Unknown";
        public Dictionary<int, int> EndnoteIdToRefNum { get; set; } = new Dictionary<int, int>();
    }
}
