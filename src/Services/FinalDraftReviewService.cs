/*
 * Builds the review prompt for one paragraph of a final draft and turns the model's reply into a
 * ReviewResult. ReviewParagraphWithOptions appends blocks to one StringBuilder in a fixed order:
 * reviewer role and strictness, optional whole-paper context, section position, current chapter,
 * the paragraph itself, shortened neighbours, base requirements, option-driven checks, praise and
 * example requests, then output rules. The finished text goes through the inherited
 * CallReviewApiAsync, and the reply is classified with the inherited DetectIssueType.
 * GetSectionContextDisplayName supplies the Chinese label used in the section-position block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 终稿评审服务 - 负责论文终稿阶段的评审
    /// 职责：单段落评审、学术规范检查、批注生成
    /// </summary>
    public class FinalDraftReviewService : ThesisReviewBase
    {
        /// <summary>
        /// The optional log callback is handed to ThesisReviewBase, and the startup message is
        /// written through the inherited _log.
        /// </summary>
        public FinalDraftReviewService(Action<string>? log = null) : base(log)
        {
            _log("[FinalDraftReview] 终稿评审服务已初始化");
        }

        /// <summary>
        /// 评审单个段落（使用评审选项和全文上下文）
        /// </summary>
        public async Task<(ReviewResult? result, int tokens)> ReviewParagraphWithOptions(
            ParagraphInfo para,
            List<ParagraphInfo> allParagraphs,
            int currentIndex,
            string teacherName,
            ReviewOptions options,
            FullPaperContext globalContext)
        {
            StringBuilder sb = new StringBuilder();
            
            // === 角色和评审严格度设置 ===
            sb.AppendLine("你是一位资深的高校指导老师，正在审阅学生的论文终稿。");
            // The strictness wording comes from options, so one prompt skeleton serves every
            // strictness level.
            sb.AppendLine($"请以【{options.GetStrictnessDisplayName()}】的严格程度进行评审。\n");

            // === 全文上下文 ===
            if (!globalContext.IsEmpty)
            {
                // Reached only when globalContext is not empty. The abstract and overall
                // evaluation are always written together, and the issues block is added only if at
                // least one cross-paragraph issue exists.
                sb.AppendLine("【论文整体情况】");
                sb.AppendLine($"全文摘要：{globalContext.Abstract}");
                sb.AppendLine($"整体评价：{globalContext.OverallEvaluation}");
                if (globalContext.CrossParagraphIssues.Any())
                {
                    sb.AppendLine("【需注意的全文问题】");
                    foreach (var issue in globalContext.CrossParagraphIssues)
                        sb.AppendLine($"- {issue}");
                    sb.AppendLine();
                }
            }

            // === 章节位置 ===
            var sectionContext = GetSectionContext(currentIndex);
            // An Unknown section adds no position line at all, rather than printing the fallback
            // label.
            if (sectionContext != PaperSectionContext.Unknown)
            {
                sb.AppendLine($"【段落位置】当前段落位于论文的 {GetSectionContextDisplayName(sectionContext)} 区域\n");
            }

            // === 当前章节 ===
            var chapter = FullPaperAnalyzer.FindChapterForParagraph(allParagraphs, currentIndex);
            // The chapter lookup indexes allParagraphs with currentIndex, so currentIndex must be
            // this paragraph's position in that list.
            sb.AppendLine($"【当前章节】{chapter.Title}");
            sb.AppendLine($"章节核心：{chapter.MainIdea}\n");

            // === 当前段落 ===
            sb.AppendLine($"【当前段落内容】");
            // Index is zero-based, so a paragraph with Index 0 is shown as 段落1.
            sb.AppendLine($"段落{para.Index + 1}：{para.Text}\n");

            // === 上下文段落 ===
            if (currentIndex > 0)
            {
                // Neighbours are cut to 100 characters to keep the prompt short. For example, a
                // 250-character previous paragraph becomes its first 100 characters plus '...'.
                // The first paragraph gets no previous-paragraph line.
                var prev = allParagraphs[currentIndex - 1].Text;
                if (prev.Length > 100) prev = prev.Substring(0, 100) + "...";
                sb.AppendLine($"【上一段】{prev}");
            }
            // The last paragraph, where currentIndex equals Count - 1, gets no next-paragraph
            // line.
            if (currentIndex < allParagraphs.Count - 1)
            {
                var next = allParagraphs[currentIndex + 1].Text;
                if (next.Length > 100) next = next.Substring(0, 100) + "...";
                sb.AppendLine($"【下一段】{next}");
            }
            sb.AppendLine();

            // === 基础评审要求 ===
            sb.AppendLine("【评审要求】");
            sb.AppendLine("- 论述逻辑是否清晰");
            sb.AppendLine("- 论点是否有数据/文献支持");
            sb.AppendLine("- 表达是否规范专业");
            sb.AppendLine("- 前后是否与全文一致\n");

            // === 根据选项添加检查要求 ===
            if (options.CheckAcademicMisconduct)
            {
                // Each enabled check option appends its own heading and one bullet, and disabled
                // options add nothing, so the prompt grows only with the checks the caller asked
                // for.
                sb.AppendLine("【学术不端检查】");
                sb.AppendLine("- 检查是否存在抄袭、数据伪造等学术不端行为\n");
            }
            if (options.CheckFigureTable)
            {
                sb.AppendLine("【图表规范性检查】");
                sb.AppendLine("- 检查图表编号、标题、引用是否规范\n");
            }
            if (options.CheckFormula)
            {
                sb.AppendLine("【公式格式检查】");
                sb.AppendLine("- 检查公式编号、格式是否正确\n");
            }
            if (options.CheckTerminology)
            {
                sb.AppendLine("【专业术语检查】");
                sb.AppendLine("- 检查专业术语使用是否准确、一致\n");
            }
            if (options.CheckTransitions)
            {
                sb.AppendLine("【段落过渡检查】");
                sb.AppendLine("- 检查段落之间的逻辑过渡和连贯性\n");
            }
            if (options.CheckConclusion)
            {
                sb.AppendLine("【结论呼应检查】");
                sb.AppendLine("- 检查结论是否回应研究目标和假设\n");
            }

            // === 输出方式要求 ===

            // 褒奖要求
            if (options.IncludePraise)
            {
                // The praise and modification-example requests change what the reply should
                // contain, not which checks are made.
                sb.AppendLine("【褒奖要求】");
                sb.AppendLine("- 请指出本段的优点和亮点\n");
            }

            // 修改范例要求
            if (options.IncludeModificationExamples)
            {
                sb.AppendLine("【修改范例要求】");
                sb.AppendLine("- 如果发现问题，请提供具体的修改范例");
                sb.AppendLine("- 修改范例格式：【范例】原文：... → 修改为：...");
                sb.AppendLine("- 修改范例应保持原意，同时改善表达或格式问题\n");
            }

            // === 输出要求 ===
            sb.AppendLine("【输出要求】");
            sb.AppendLine("- 如果发现具体问题，请指出问题所在，并给出修改建议。");
            // The exact reply '无问题' is what the result below treats as issue-free, so this wording
            // and that comparison must stay in step.
            sb.AppendLine("- 如果没有明显问题，请只回复'无问题'三个字，不要添加其他内容。");
            sb.AppendLine("- 每条批注控制在100字以内。");
            sb.AppendLine("注意：直接使用纯文本，不要使用markdown格式（不要用#、##、**、*、-等符号）。");

            // === 章节上下文（用于日志） ===
            _log($"终稿评审 段落{currentIndex}: SectionContext={sectionContext}, 选项={options.GetEnabledOptions().Count}项");

            // The whole prompt is sent in one call. The returned token count is stored in the
            // result and also returned alongside it.
            var (commentText, tokensUsed) = await CallReviewApiAsync(sb.ToString());

            // HasIssues is false only for a blank reply or one exactly equal to '无问题', so any
            // extra text, even trailing punctuation, counts as an issue. IsCodeParagraph is
            // decided from the paragraph text, independent of the reply.
            var result = new ReviewResult
            {
                ParagraphIndex = para.Index,
                PageNumber = para.PageNumber,
                OriginalText = para.Text,
                Comment = commentText,
                TeacherName = teacherName,
                HasIssues = !string.IsNullOrWhiteSpace(commentText) && commentText != "无问题",
                IssueType = DetectIssueType(commentText),
                IsCodeParagraph = PaperFilter.IsCodeParagraph(para.Text),
                TokensUsed = tokensUsed
            };
            return (result, tokensUsed);
        }

        /// <summary>
        /// 获取论文区域的显示名称
        /// </summary>
        private static string GetSectionContextDisplayName(PaperSectionContext ctx)
        {
            // Any value not listed, including Unknown, maps to 未识别.
            return ctx switch
            {
                PaperSectionContext.Cover => "封面",
                PaperSectionContext.AbstractChinese => "中文摘要",
                PaperSectionContext.AbstractEnglish => "英文摘要",
                PaperSectionContext.TableOfContents => "目录",
                PaperSectionContext.Body => "正文",
                PaperSectionContext.References => "参考文献",
                PaperSectionContext.Acknowledgment => "致谢",
                PaperSectionContext.Appendix => "附录",
                PaperSectionContext.Declaration => "声明",
                _ => "未识别"
            };
        }
    }
}
