/*
 * Holds one review comment: where it sits, the reviewed text, the comment text and reviewer, issue
 * flags and a token count. It is plain data, and its string fields start as empty strings.
 */
namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 一条评审意见（PaperReviewExporter 写入 Word 批注）
    /// </summary>
    public class ReviewResult
    {
        public int ParagraphIndex { get; set; }
        public int PageNumber { get; set; }
        public string OriginalText { get; set; } = "";
        public string Comment { get; set; } = "";
        public string TeacherName { get; set; } = "";
        public bool HasIssues { get; set; }
        public string IssueType { get; set; } = "";
        public bool IsCodeParagraph { get; set; }
        public int TokensUsed { get; set; }
    }
}
