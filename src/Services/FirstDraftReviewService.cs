/*
 * Runs the whole-document checks of a first draft: citations, cover, overall structure, abstract,
 * chapter framework with length statistics, and Word formatting. Each method first selects the
 * relevant paragraphs, either from a section range found by the inherited FindSectionRange or by
 * keyword and ParagraphType rules when no range is found. It then builds a Chinese prompt, sends
 * it through the inherited CallReviewApiAsync and returns one ReviewResult anchored to the first
 * selected paragraph. HasIssues is set by searching the reply, and in some checks local findings,
 * for fixed keywords.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 初稿评审服务 - 负责初稿阶段的通用评审
    /// 职责：参考文献、目录、封面、结构、摘要、章节框架、Word格式评审
    /// </summary>
    public class FirstDraftReviewService : ThesisReviewBase
    {
        /// <summary>
        /// The log callback is passed to ThesisReviewBase and used for the startup message and the
        /// range diagnostics below.
        /// </summary>
        public FirstDraftReviewService(Action<string>? log = null) : base(log)
        {
            _log("[FirstDraftReview] 初稿评审服务已初始化");
        }

        /// <summary>
        /// 评审参考文献
        /// </summary>
        public async Task<ReviewResult> ReviewCitations(List<ParagraphInfo> paragraphs, string teacherName)
        {
            // 使用 PaperAnalysis 定位参考文献区域
            var (refIdx, refEndIdx) = FindSectionRange(PaperSectionContext.References);

            List<ParagraphInfo> refParagraphs;
            // A located range is used only when both ends are non-negative; otherwise the
            // rule-based fallback runs.
            if (refIdx >= 0 && refEndIdx >= 0)
            {
                // 用定位到的区域段落
                _log($"PaperAnalysis 定位到参考文献区域: [{refIdx}, {refEndIdx}]");
                // Both range ends are inclusive, so [40, 59] yields 20 paragraphs starting at
                // position 40. The range values are used directly as positions in paragraphs.
                refParagraphs = paragraphs.Skip(refIdx).Take(refEndIdx - refIdx + 1).ToList();
            }
            else
            {
                // fallback: 规则匹配
                _log("PaperAnalysis 未定位到参考文献区域, 使用规则匹配");
                // The fallback picks any paragraph typed References, any paragraph starting with
                // '[' (numbered entries such as [1]), and any paragraph containing 参考文献 anywhere,
                // so body text that mentions the word is also included.
                refParagraphs = paragraphs.Where(p =>
                    p.ParagraphType == "References" ||
                    p.Text.StartsWith("[") ||
                    p.Text.Contains("参考文献")).ToList();
            }

            string content = "你是一位毕业论文评审老师，请检查以下论文的参考文献格式是否规范。\n\n" +
                "【检查要求】\n" +
                "1. 是否使用标准引用格式（GB/T 7714-2015或APA等）\n" +
                "2. 文献信息是否完整（作者、题目、期刊/出版社、年份、卷期、页码）\n" +
                "3. 格式是否统一\n" +
                "4. 是否有足够的文献数量（本科≥15篇，硕士≥30篇，博士≥50篇）\n\n" +
                "【参考文献】\n";

            // Only the first 20 selected paragraphs are sent, which caps the prompt size, so a
            // reference list longer than 20 entries reaches the model truncated.
            foreach (var p in refParagraphs.Take(20))
            {
                content += p.Text + "\n";
            }

            content += "\n\n请给出评审意见，直接使用纯文本，不要使用markdown格式。";
            var (result, tokens) = await CallReviewApiAsync(content);
            // With nothing selected, the result falls back to page 1, index 0 and the label 参考文献.
            int pageNum = refParagraphs.Count > 0 ? refParagraphs[0].PageNumber : 1;
            // HasIssues is true when the reply contains any of the listed words, including broad
            // ones such as 建议 and 未, so a reply that only offers a suggestion is flagged as well.
            return new ReviewResult
            {
                ParagraphIndex = refParagraphs.Count > 0 ? refParagraphs[0].Index : 0,
                PageNumber = pageNum,
                OriginalText = refParagraphs.Count > 0 ? refParagraphs[0].Text : "参考文献",
                Comment = result,
                TeacherName = teacherName,
                HasIssues = result.Contains("不规范") || result.Contains("缺失") || result.Contains("不完整") || result.Contains("不统一") || result.Contains("不足") || result.Contains("问题") || result.Contains("建议") || result.Contains("未"),
                IssueType = "引用",
                IsCodeParagraph = false,
                TokensUsed = tokens
            };
        }

        /// <summary>
        /// 评审封面完整性
        /// </summary>
        public async Task<ReviewResult> ReviewCover(List<ParagraphInfo> paragraphs, string teacherName)
        {
            // 使用 PaperAnalysis 定位封面区域
            var (coverIdx, coverEndIdx) = FindSectionRange(PaperSectionContext.Cover);

            List<ParagraphInfo> coverParagraphs;
            // Both ends must be found. A located cover is capped at 10 paragraphs, and the
            // fallback takes the first 5, or fewer if the document is shorter.
            if (coverIdx >= 0 && coverEndIdx >= 0)
            {
                _log($"PaperAnalysis 定位到封面区域: [{coverIdx}, {coverEndIdx}]");
                coverParagraphs = paragraphs.Skip(coverIdx).Take(Math.Min(coverEndIdx - coverIdx + 1, 10)).ToList();
            }
            else
            {
                // fallback: 取前几段
                coverParagraphs = paragraphs.Take(Math.Min(5, paragraphs.Count)).ToList();
            }

            // This keyword test runs locally and does not depend on the model. Any selected
            // paragraph mentioning 毕业设计, 毕业论文 or 学院 counts as a cover title. The test decides the
            // prefix of the comment and forces HasIssues when it fails.
            bool hasTitle = coverParagraphs.Any(p => p.Text.Contains("毕业设计") || p.Text.Contains("毕业论文") || p.Text.Contains("学院"));

            string content = "你是一位毕业论文评审老师，请检查以下论文是否有封面。\n\n" +
                "【检查要求】\n" +
                "1. 文档开头是否有封面页\n" +
                "2. 封面是否包含以下要素：\n" +
                "   - 论文题目\n" +
                "   - 作者姓名\n" +
                "   - 指导教师\n" +
                "   - 学院/专业\n" +
                "   - 提交日期\n\n" +
                "【论文开头内容】\n";

            foreach (var p in coverParagraphs)
                content += p.Text + "\n";

            content += "\n\n请给出简短的评审意见，指出缺失的要素。如果没有封面，请明确指出。";

            var (result, tokens) = await CallReviewApiAsync(content);
            // The comment always starts with the local verdict, followed by the model's text.
            // HasIssues is also raised when the reply contains 缺失.
            return new ReviewResult
            {
                ParagraphIndex = 0,
                PageNumber = paragraphs.Count > 0 ? paragraphs[0].PageNumber : 1,
                OriginalText = "[封面检查]",
                Comment = hasTitle ? "封面基本完整。" + result : "未检测到封面。" + result,
                TeacherName = teacherName,
                HasIssues = !hasTitle || result.Contains("缺失"),
                IssueType = "格式",
                IsCodeParagraph = false,
                TokensUsed = tokens
            };
        }

        /// <summary>
        /// 评审论文结构完整性
        /// </summary>
        public async Task<ReviewResult> ReviewStructure(List<ParagraphInfo> paragraphs, string teacherName)
        {
            // 检查论文是否有标题（通过样式或位置）
            var headings = paragraphs.Where(p => p.IsHeading).ToList();
            // Structure is judged only from paragraphs flagged IsHeading, so a document without
            // heading flags sends an empty title list. The abstract flag accepts a paragraph typed
            // Abstract, or any text under 50 characters containing 摘要, so a long body sentence
            // with that word does not count.
            var headingTexts = headings.Select(h => h.Text).ToList();

            // 检查是否有摘要和结论
            bool hasAbstract = paragraphs.Any(p => p.ParagraphType == "Abstract" || (p.Text.Contains("摘要") && p.Text.Length < 50));
            // A conclusion is looked for only among headings, while references are looked for in
            // any paragraph. These flags become the ✓/✗ marks in the prompt.
            bool hasConclusion = headings.Any(h => h.Text.Contains("结论") || h.Text.Contains("结语"));
            bool hasReferences = paragraphs.Any(p => p.ParagraphType == "References" || p.Text.Contains("参考文献"));

            string content = $"你是一位毕业论文评审老师，请检查以下论文的目录结构是否符合毕业论文规范。\n\n" +
                $"【论文所有章节标题】\n" +
                $"{string.Join("\n", headingTexts)}\n\n" +
                $"【必要章节检查】\n" +
                $"- 摘要/Abstract: {(hasAbstract ? "✓ 存在" : "✗ 缺失")}\n" +
                $"- 结论/结语: {(hasConclusion ? "✓ 存在" : "✗ 缺失")}\n" +
                $"- 参考文献: {(hasReferences ? "✓ 存在" : "✗ 缺失")}\n\n" +
                $"【标准毕业论文结构】\n" +
                $"1. 摘要/Abstract\n" +
                $"2. 目录\n" +
                $"3. 引言/绪论\n" +
                $"4. 文献综述/相关研究\n" +
                $"5. 研究方法/理论框架\n" +
                $"6. 实验/实证分析\n" +
                $"7. 结果与讨论\n" +
                $"8. 结论\n" +
                $"9. 参考文献\n" +
                $"10. 致谢（可选）\n\n" +
                $"请检查：\n" +
                $"1. 是否包含必要的章节\n" +
                $"2. 章节顺序是否合理\n" +
                $"3. 章节层级是否清晰（一级、二级、三级标题）\n\n" +
                $"请给出评审意见，直接使用纯文本，不要使用markdown格式。";

            var (result, tokens) = await CallReviewApiAsync(content);
            // The result is anchored to the first heading, or to page 1 and index 0 when there are
            // no headings.
            int pageNum = headings.Count > 0 ? headings[0].PageNumber : 1;
            return new ReviewResult
            {
                ParagraphIndex = headings.Count > 0 ? headings[0].Index : 0,
                PageNumber = pageNum,
                OriginalText = "[结构检查]",
                Comment = result,
                TeacherName = teacherName,
                HasIssues = result.Contains("缺失") || result.Contains("不合理") || result.Contains("混乱"),
                IssueType = "框架",
                IsCodeParagraph = false,
                TokensUsed = tokens
            };
        }

        /// <summary>
        /// 评审摘要
        /// </summary>
        public async Task<ReviewResult> ReviewAbstract(List<ParagraphInfo> paragraphs, string teacherName)
        {
            // 使用 PaperAnalysis 定位中文摘要区域
            var (absIdx, absEndIdx) = FindSectionRange(PaperSectionContext.AbstractChinese);

            List<ParagraphInfo> abstractParagraphs;
            if (absIdx >= 0)
            {
                _log($"PaperAnalysis 定位到中文摘要区域: [{absIdx}, {absEndIdx}]");
                // The range is inclusive, so a start of 3 and an end of 6 yield four paragraphs.
                abstractParagraphs = paragraphs.Skip(absIdx).Take(absEndIdx - absIdx + 1).ToList();
            }
            else
            {
                // fallback: 规则匹配
                abstractParagraphs = paragraphs.Where(p =>
                    p.ParagraphType == "Abstract" || p.Text.Contains("摘要") ||
                    p.Text.Contains("Abstract") || p.Text.Contains("关键词") || p.Text.Contains("Keywords")).ToList();

                // 如果没找到，尝试在靠前位置查找
                if (abstractParagraphs.Count == 0)
                {
                    abstractParagraphs = paragraphs.Take(100)
                        .Where(p => p.Text.Contains("摘要") || p.Text.Contains("Abstract") ||
                                    p.Text.Contains("关键词") || p.Text.Contains("Keywords")).ToList();
                }
            }

            string content = "你是一位毕业论文评审老师，请检查以下论文的摘要是否完整规范。\n\n" +
                "【检查要求】\n" +
                "1. 是否有中文摘要\n" +
                "2. 是否有英文摘要（Abstract）\n" +
                "3. 是否有中文关键词\n" +
                "4. 是否有英文关键词（Keywords）\n" +
                "5. 摘要内容是否包含：研究目的、方法、结果、结论\n\n" +
                "【摘要相关内容】\n";

            // At most 15 abstract paragraphs are sent. When none were found, the prompt says so
            // explicitly, so the model is told about the absence instead of receiving an empty
            // section.
            if (abstractParagraphs.Count > 0)
            {
                foreach (var p in abstractParagraphs.Take(15))
                {
                    content += p.Text + "\n";
                }
            }
            else
            {
                content += "（未检测到摘要相关内容）\n";
            }

            content += "\n\n请给出评审意见。如果摘要存在但内容不完整，请指出缺失的部分。直接使用纯文本，不要使用markdown格式。";
            var (result, tokens) = await CallReviewApiAsync(content);
            int pageNum = abstractParagraphs.Count > 0 ? abstractParagraphs[0].PageNumber : 1;
            // An empty selection both prefixes 未检测到摘要内容 to the comment and sets HasIssues,
            // whatever the reply says.
            return new ReviewResult
            {
                ParagraphIndex = abstractParagraphs.Count > 0 ? abstractParagraphs[0].Index : 0,
                PageNumber = pageNum,
                OriginalText = "[摘要检查]",
                Comment = abstractParagraphs.Count > 0 ? result : "未检测到摘要内容。" + result,
                TeacherName = teacherName,
                HasIssues = abstractParagraphs.Count == 0 || result.Contains("缺失") || result.Contains("不完整"),
                IssueType = "规范",
                IsCodeParagraph = false,
                TokensUsed = tokens
            };
        }

        /// <summary>
        /// 评审章节框架和字数
        /// </summary>
        public async Task<ReviewResult> ReviewChapters(List<ParagraphInfo> paragraphs, string teacherName)
        {
            // The chapter statistics walk the heading list. Each heading's span ends at the next
            // heading that is not a subsection heading, or at the end of the document.
            var headings = paragraphs.Where(p => p.IsHeading).ToList();

            // 统计各章节字数（不含标题本身）
            var chapterStats = new List<string>();
            for (int i = 0; i < headings.Count; i++)
            {
                var heading = headings[i];
                // 章节范围延伸到下一个非小节标题（跳过 1.1、（一）等小节标题）
                int nextIndex = paragraphs.Count;
                // Subsection headings match this pattern: dotted numbers such as 1.1 or 2.3.4, or
                // bracketed numerals such as （一） or (3). A heading like '2 方法' or '三、结果' does not
                // match, so it closes the span.
                for (int k = i + 1; k < headings.Count; k++)
                {
                    if (!Regex.IsMatch(headings[k].Text.Trim(), @"^(\d+(\.\d+)+|[（(][一二三四五六七八九十\d]+[)）])"))
                    {
                        nextIndex = headings[k].Index;
                        break;
                    }
                }
                int wordCount = 0;
                // Counting starts at the heading's own paragraph and uses heading.Index and
                // nextIndex as positions in paragraphs. Characters are counted with Text.Length,
                // so punctuation and spaces also count as 字.
                for (int j = heading.Index; j < nextIndex && j < paragraphs.Count; j++)
                {
                    wordCount += paragraphs[j].Text.Length;
                }
                // Pages are estimated at 1500 characters each, so 4500 characters gives 3.0,
                // printed with one decimal place.
                double estimatedPages = wordCount / 1500.0;

                // 只统计主要章节（数字开头或中文数字开头）
                if (Regex.IsMatch(heading.Text.Trim(), @"^\d+\s") ||
                    Regex.IsMatch(heading.Text.Trim(), @"^[一二三四五六七八九十]+[、.]"))
                {
                    // Only headings that start with digits followed by whitespace ('3 实验') or
                    // Chinese numerals followed by 、 or . ('三、结果') are reported. '1.1 背景' fails
                    // the first pattern because a dot follows the digit, so subsection spans are
                    // computed but not listed.
                    chapterStats.Add($"- {heading.Text}: {wordCount}字（约{estimatedPages:F1}页）");
                }
            }

            // The prompt lists every heading, but only the main-chapter statistics.
            string content = $"你是一位毕业论文评审老师，请检查以下论文的章节框架和字数是否合理。\n\n" +
                $"【论文章节标题】\n{string.Join("\n", headings.Select(h => h.Text))}\n\n" +
                $"【主要章节字数统计】\n{string.Join("\n", chapterStats)}\n\n" +
                $"【检查要求】\n" +
                $"1. 章节编号是否统一（阿拉伯数字1.1.1或中文数字一、二、三，不要混用）\n" +
                $"2. 章节层级是否合理（最多4级标题）\n" +
                $"3. 每个章节是否有实质性内容（不是只有标题没有正文）\n" +
                $"4. 章节字数是否合理（本科论文每章建议3000-8000字）\n" +
                $"5. 章节标题表达是否清晰\n\n" +
                $"请给出评审意见，指出存在的问题。直接使用纯文本，不要使用markdown格式。";

            var (result, tokens) = await CallReviewApiAsync(content);
            int pageNum = headings.Count > 0 ? headings[0].PageNumber : 1;
            // Same anchoring as the structure check. HasIssues looks for 问题, 不合理 or 不足 in the
            // reply.
            return new ReviewResult
            {
                ParagraphIndex = headings.Count > 0 ? headings[0].Index : 0,
                PageNumber = pageNum,
                OriginalText = "[章节检查]",
                Comment = result,
                TeacherName = teacherName,
                HasIssues = result.Contains("问题") || result.Contains("不合理") || result.Contains("不足"),
                IssueType = "框架",
                IsCodeParagraph = false,
                TokensUsed = tokens
            };
        }

        /// <summary>
        /// 评审Word格式（简化版，提示用户手动检查）
        /// </summary>
        public async Task<ReviewResult> ReviewWordFormat(string filePath, string teacherName, List<ParagraphInfo>? paragraphs = null)
        {
            // No document content is read here. The prompt only states the formatting standard and
            // asks the model to tell the user to check it by hand.
            string content = "你是一位毕业论文评审老师，请根据以下信息检查论文的Word格式是否符合要求。\n\n" +
                "【基础格式要求】\n" +
                "1. 纸张大小：A4\n" +
                "2. 页边距：上3.5cm，下2.5cm，左2.5cm，右2.5cm\n" +
                "3. 正文字体：小四号宋体\n" +
                "4. 标题字体：三号/四号黑体\n" +
                "5. 行距：1.5倍行距\n" +
                "6. 首行缩进：2字符\n\n" +
                "由于无法直接读取Word格式，请提示用户手动检查以上格式要求。";

            content += "\n\n请输出格式检查提示。";

            var (result, tokens) = await CallReviewApiAsync(content);
            // HasIssues is always false for this check. paragraphs is used only to pick the page
            // number, which defaults to 1 when the list is absent or empty.
            return new ReviewResult
            {
                ParagraphIndex = 0,
                PageNumber = paragraphs != null && paragraphs.Count > 0 ? paragraphs[0].PageNumber : 1,
                OriginalText = "[Word格式检查]",
                Comment = result,
                TeacherName = teacherName,
                HasIssues = false,
                IssueType = "规范",
                IsCodeParagraph = false,
                TokensUsed = tokens
            };
        }
    }
}
