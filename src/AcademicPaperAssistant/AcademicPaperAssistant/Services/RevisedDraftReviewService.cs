/*
 * Reviews a revised thesis draft by composing Chinese-language prompts, passing them to the
 * inherited CallReviewApiAsync, and wrapping each reply and its token count in a ReviewResult.
 * GroupParagraphsByHeading2 cuts the paragraph list into sections that each begin at a numbered
 * second-level heading, a references heading or an abstract heading. ReviewSection then builds one
 * prompt per section, optionally prefixed by whole-paper context. ReviewAbstract locates the
 * Chinese and English abstracts and keyword lines, preferring ranges from FindSectionRange and
 * falling back to local text scans, and sends all four blocks in a single prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 修改稿评审服务：按二级标题分段评审 + 全文语义审查
    /// </summary>
    public class RevisedDraftReviewService : ThesisReviewBase
    {
        public RevisedDraftReviewService(Action<string>? log = null) : base(log)
        {
            _log("[RevisedDraftReview] 修改稿评审服务已初始化");
        }

        /// <summary>
        /// Paragraphs before the first boundary heading belong to no section and are dropped. A
        /// heading counts as second level when its trimmed text is digits, a dot, digits, then
        /// whitespace: "2.1 Method" matches, while "2.1.3 Data" and "2 Introduction" do not.
        /// </summary>
        public List<SectionInfo> GroupParagraphsByHeading2(List<ParagraphInfo> paragraphs)
        {
            var sections = new List<SectionInfo>();
            SectionInfo? currentSection = null;
            foreach (var para in paragraphs)
            {
                bool isSectionH = para.IsHeading && Regex.IsMatch(para.Text.Trim(), @"^\d+\.\d+\s");
                // References headings match on a substring anywhere in the text, case-sensitively,
                // using the listed spellings.
                bool isRef = para.IsHeading && (para.Text.Contains("参考文献") || para.Text.Contains("References") || para.Text.Contains("REFERENCE") || para.Text.Contains("REFERENCES"));
                // Abstract headings must equal one of the listed titles exactly after trimming.
                bool isAbstract = para.IsHeading && (para.Text.Trim() == "Abstract" || para.Text.Trim() == "ABSTRACT" || para.Text.Trim() == "摘要" || para.Text.Trim() == "英文摘要" || para.Text.Trim() == "中文摘要");

                if (isSectionH || isRef || isAbstract)
                {
                    if (currentSection != null)
                    {
                        // End indexes use ParagraphInfo.Index, so the closed section ends at the
                        // paragraph just before the new heading.
                        currentSection.EndIndex = para.Index - 1;
                        sections.Add(currentSection);
                    }
                    // The heading itself becomes the first paragraph of its own section.
                    currentSection = new SectionInfo
                    {
                        HeadingTitle = para.Text,
                        StartIndex = para.Index,
                        EndIndex = para.Index
                    };
                    currentSection.Paragraphs.Add(para);
                }
                else if (currentSection != null)
                {
                    currentSection.Paragraphs.Add(para);
                    currentSection.EndIndex = para.Index;
                }
            }
            // The final section stays open until the loop ends; its EndIndex is the Index of the
            // last paragraph added to it.
            if (currentSection != null)
                sections.Add(currentSection);
            _log($"按二级标题分组完成, 共 {sections.Count} 个章节");
            return sections;
        }

        public async Task<(ReviewResult result, int tokensUsed)> ReviewSection(
            SectionInfo section,
            List<ParagraphInfo> allParagraphs,
            string teacherName,
            ReviewOptions options,
            FullPaperContext globalContext)
        {
            var sb = new StringBuilder();
            sb.AppendLine("你是一位毕业论文评审老师，正在评审论文的修改稿。");
            sb.AppendLine($"请以【{options.GetStrictnessDisplayName()}】的严格程度进行评审。\n");

            // Pass 1 全局共识上下文
            if (!globalContext.IsEmpty)
            {
                sb.AppendLine("【论文整体情况】");
                sb.AppendLine($"全文摘要：{globalContext.Abstract}");
                sb.AppendLine($"整体评价：{globalContext.OverallEvaluation}\n");
            }

            // 章节基本信息
            sb.AppendLine($"【当前章节】{section.HeadingTitle}");
            sb.AppendLine($"段落数量：{section.Paragraphs.Count}\n");
            sb.AppendLine("【章节内容】");
            // At most 20 paragraph texts are sent, although the count line above reports the full
            // number; a 35-paragraph section reports 35 but shows only 20.
            foreach (var p in section.Paragraphs.Take(20))
            {
                sb.AppendLine(p.Text);
            }
            sb.AppendLine();

            // 评审要求
            sb.AppendLine("【评审要求】");
            sb.AppendLine("1. 内容是否紧扣章节主题");
            sb.AppendLine("2. 论证是否充分，是否有数据/文献支撑");
            sb.AppendLine("3. 段落之间逻辑是否连贯");
            sb.AppendLine("4. 表达是否规范专业\n");

            // 格外指导
            if (options.IncludePraise)
            {
                sb.AppendLine("【褒奖要求】");
                sb.AppendLine("- 请指出本章的优点和亮点\n");
            }
            if (options.IncludeModificationExamples)
            {
                sb.AppendLine("【修改范例要求】");
                sb.AppendLine("- 如果发现问题，请提供具体的修改范例");
                sb.AppendLine("- 修改范例格式：【范例】原文：... → 修改为：...\n");
            }

            sb.AppendLine("请给出详细的评审意见，指出存在的问题并给出修改建议。");
            sb.AppendLine("注意：直接使用纯文本，不要使用markdown格式（不要用#、##、**、*、-等符号）。");

            var (comment, tokensUsed) = await CallReviewApiAsync(sb.ToString());//评审功能

            var result = new ReviewResult
            {
                ParagraphIndex = section.StartIndex,
                PageNumber = allParagraphs[section.StartIndex]?.PageNumber ?? 1,
                OriginalText = section.HeadingTitle,
                Comment = comment,
                TeacherName = teacherName,
                HasIssues = !string.IsNullOrWhiteSpace(comment) && comment != "无问题",
                IssueType = DetectIssueType(comment),
                IsCodeParagraph = false,
                TokensUsed = tokensUsed
            };

            return (result, tokensUsed);
        }

        public async Task<ReviewResult> ReviewAbstract(List<ParagraphInfo> paragraphs, string teacherName)
        {
            // Ranges from FindSectionRange take priority; a negative start triggers the local
            // scan, and the end values are only logged.
            var (abstractStart, abstractEnd) = FindSectionRange(PaperSectionContext.AbstractChinese);
            var (abstractStartEn, abstractEndEn) = FindSectionRange(PaperSectionContext.AbstractEnglish);

            int abstractTitleIndex = abstractStart >= 0 ? abstractStart : FindAbstractTitleLocal(paragraphs, "摘要");
            // The keyword scan starts at the abstract title, or at 0 when no title was found.
            int keywordIndex = FindKeywordIndexLocal(paragraphs, abstractTitleIndex, isChinese: true);
            int abstractTitleIndexEn = abstractStartEn >= 0 ? abstractStartEn : FindAbstractTitleLocal(paragraphs, "Abstract");
            int keywordIndexEn = FindKeywordIndexLocal(paragraphs, abstractTitleIndexEn, isChinese: false);

            _log($"修订稿摘要定位: 中文摘要={abstractTitleIndex}, 中文关键词={keywordIndex}, " +
                 $"英文摘要={abstractTitleIndexEn}, 英文关键词={keywordIndexEn}");
            _log($"  PaperAnalysis区域: 中文=[{abstractStart},{abstractEnd}], 英文=[{abstractStartEn},{abstractEndEn}]");

            string prompt = @"你是一位毕业论文评审老师，正在评审论文的修改稿。请对摘要部分进行详细评审。

【评审要求】
1. 中文摘要是否完整（应包含研究目的、方法、结果、结论四个要素）
2. 英文摘要（Abstract）是否与中文摘要对应
3. 中英文关键词是否准确、规范（3-5个）
4. 摘要语言是否简洁、准确、规范
5. 摘要字数是否合适（本科论文一般300-500字）

";

            prompt += "【中文摘要】\n";
            if (abstractTitleIndex >= 0)
            {
                // The Chinese abstract runs from its title up to the keyword line, else up to the
                // English title, else 30 paragraphs. Example: title 12, no keywords, English title
                // 20 gives paragraphs 12 to 19, title included.
                int abstractEndIdx = keywordIndex > 0 ? keywordIndex : (abstractTitleIndexEn > 0 ? abstractTitleIndexEn : abstractTitleIndex + 30);
                for (int i = abstractTitleIndex; i < abstractEndIdx && i < paragraphs.Count; i++)
                {
                    prompt += paragraphs[i].Text + "\n";
                }
            }
            else
            {
                prompt += "（未检测到中文摘要）\n";
            }

            prompt += "\n【中文关键词】\n";
            if (keywordIndex >= 0)
            {
                // Keyword lines run up to the English abstract title when one was found, otherwise
                // for five paragraphs.
                int nextIdx = abstractTitleIndexEn > 0 ? abstractTitleIndexEn : (keywordIndex + 5);
                for (int i = keywordIndex; i < nextIdx && i < paragraphs.Count; i++)
                {
                    prompt += paragraphs[i].Text + "\n";
                }
            }
            else
            {
                prompt += "（未检测到中文关键词）\n";
            }

            prompt += "\n【英文摘要】\n";
            if (abstractTitleIndexEn >= 0)
            {
                // The English abstract stops at its keyword line, otherwise after 30 paragraphs;
                // English keywords below always take up to five paragraphs.
                int enAbstractEnd = keywordIndexEn > 0 ? keywordIndexEn : (abstractTitleIndexEn + 30);
                for (int i = abstractTitleIndexEn; i < enAbstractEnd && i < paragraphs.Count; i++)
                {
                    prompt += paragraphs[i].Text + "\n";
                }
            }
            else
            {
                prompt += "（未检测到英文摘要）\n";
            }

            prompt += "\n【英文关键词】\n";
            if (keywordIndexEn >= 0)
            {
                for (int i = keywordIndexEn; i < keywordIndexEn + 5 && i < paragraphs.Count; i++)
                {
                    prompt += paragraphs[i].Text + "\n";
                }
            }
            else
            {
                prompt += "（未检测到英文关键词）\n";
            }

            prompt += "\n\n请给出详细的评审意见，指出摘要存在的问题并给出修改建议。直接使用纯文本，不要使用markdown格式。";

            var (comment, tokensUsed) = await CallReviewApiAsync(prompt);
            // This holds the title's page number rather than an index, and defaults to page 1 when
            // no Chinese title was found.
            int index = abstractTitleIndex >= 0 ? paragraphs[abstractTitleIndex].PageNumber : 1;
            string orgText = abstractTitleIndex >= 0 ? paragraphs[abstractTitleIndex].Text : "摘要";

            return new ReviewResult
            {
                ParagraphIndex = abstractTitleIndex >= 0 ? abstractTitleIndex : 0,
                PageNumber = index,
                OriginalText = orgText,
                Comment = comment,
                TeacherName = teacherName,
                HasIssues = abstractTitleIndex == -1 || comment.Contains("问题") || comment.Contains("不足") || comment.Contains("建议") || comment.Contains("不"),
                IssueType = "摘要",
                IsCodeParagraph = false,
                TokensUsed = tokensUsed
            };
        }

        /// <summary>
        /// Scans the first 100 paragraphs for the Chinese title or 200 for the English one and
        /// returns the first match. Only lines under 20 characters count, so a title line is taken
        /// rather than body text. Chinese matches exclude lines that also hold "Abstract" or the
        /// keyword marker.
        /// </summary>
        private int FindAbstractTitleLocal(List<ParagraphInfo> paragraphs, string keyword)
        {
            int searchRange = keyword == "摘要" ? 100 : 200;
            for (int i = 0; i < Math.Min(searchRange, paragraphs.Count); i++)
            {
                var text = paragraphs[i].Text.Trim();
                if ((keyword == "摘要" && text.Contains("摘要") && !text.Contains("Abstract") && !text.Contains("关键词")) ||
                    (keyword == "Abstract" && (text.Contains("Abstract") || text.Contains("ABSTRACT"))))
                {
                    if (text.Length < 20) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The upper bound is a fixed absolute position (150 or 250), not relative to startFrom, so
        /// a late start can leave nothing to scan. The Chinese check also accepts the English
        /// markers, while the English check rejects lines with the Chinese marker.
        /// </summary>
        private int FindKeywordIndexLocal(List<ParagraphInfo> paragraphs, int startFrom, bool isChinese)
        {
            int searchStart = startFrom > 0 ? startFrom : 0;
            int searchEnd = isChinese ? 150 : 250;
            for (int i = searchStart; i < Math.Min(searchEnd, paragraphs.Count); i++)
            {
                var text = paragraphs[i].Text.Trim();
                if (isChinese)
                {
                    if (text.Contains("关键词") || text.Contains("Keywords") || text.Contains("KEYWORDS")) return i;
                }
                else
                {
                    if ((text.Contains("Keywords") || text.Contains("KEYWORDS")) && !text.Contains("关键词")) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// StartIndex and EndIndex hold inclusive ParagraphInfo.Index values, and Paragraphs
        /// includes the heading itself.
        /// </summary>
        public class SectionInfo
        {
            public string HeadingTitle { get; set; } = "";
            public int StartIndex { get; set; }
            public int EndIndex { get; set; }
            public List<ParagraphInfo> Paragraphs { get; set; } = new();
        }
    }
}
