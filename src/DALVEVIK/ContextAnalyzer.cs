/*
 * Holds the result of a whole-paper pre-analysis: an abstract, chapter summaries with start and
 * end indexes, an overall evaluation and cross-paragraph issues, plus a fallback instance for when
 * that analysis fails.
 */
using System;
using System.Collections.Generic;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 全文预分析结果数据模型
    /// </summary>
    public class FullPaperContext
    {
        public string Abstract { get; set; } = "";
        public List<ChapterInfo> Chapters { get; set; } = new List<ChapterInfo>();
        public string OverallEvaluation { get; set; } = "";
        public List<string> CrossParagraphIssues { get; set; } = new List<string>();
        public DateTime AnalyzedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// True only when the abstract is blank and there are no chapters; the Empty fallback has a
        /// non-blank abstract, so IsEmpty is false for it.
        /// </summary>
        public bool IsEmpty =>
            string.IsNullOrWhiteSpace(Abstract) && Chapters.Count == 0;

        /// <summary>
        /// Builds a new instance on every access, so one caller changing its lists does not affect
        /// another.
        /// </summary>
        public static FullPaperContext Empty => new FullPaperContext
        {
            Abstract = "未能完成全文预分析，将采用逐段独立评审模式。",
            OverallEvaluation = "无全局上下文",
            Chapters = new List<ChapterInfo>(),
            CrossParagraphIssues = new List<string>()
        };
    }

    public class ChapterInfo
    {
        public string Title { get; set; } = "";
        public string MainIdea { get; set; } = "";
        public int StartIndex { get; set; }
        public int EndIndex { get; set; }
    }
}
