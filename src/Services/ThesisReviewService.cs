/*
 * Builds Chinese-language review prompts for a thesis and sends each one through a single private
 * helper to the "paper_review" prompt template. Each model reply is turned into a ReviewResult.
 * Callers pass the parsed ParagraphInfo list and, for some methods, a FullPaperContext from an
 * earlier whole-paper analysis. There are three kinds of review: per paragraph, per section (using
 * the SectionInfo groups that GroupParagraphsByHeading2 produces), and whole-document checks for
 * the cover, structure, abstract, chapters, citations and format. Apart from the prompt text and
 * the reply itself, every result is derived locally: HasIssues and IssueType come from keyword
 * searches on the reply, and page and index anchors fall back to page 1 and index 0. The only
 * instance state is the log callback, so the methods can be called in any order.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant.Services;

public class ThesisReviewService
{
    private readonly Action<string> _log;

    public ThesisReviewService(Action<string>? log = null)
    {
        // A null argument becomes a lambda that discards the message, so _log is never null and
        // can be invoked without a check.
        _log = log ?? (msg => { });
    }

    /// <summary>
    /// Produces the review for one paragraph with a single model call. currentIndex is the
    /// paragraph's position in allParagraphs and drives the chapter lookup and the neighbour
    /// excerpts. para.Index supplies the number shown in the prompt and stored in the result. A
    /// failed call surfaces as the exception thrown by CallReviewApiAsync. The token count is
    /// returned both in the tuple and in result.TokensUsed.
    /// </summary>
    public async Task<(ReviewResult result, int tokens)> ReviewParagraphWithContext(
        ParagraphInfo para, 
        List<ParagraphInfo> allParagraphs, 
        int currentIndex,
        string teacherName, 
        string reviewMode, 
        string strictness, 
        FullPaperContext globalContext)
    {
        var prompt = BuildReviewPromptWithContext(para, allParagraphs, currentIndex, reviewMode, strictness, globalContext);
        var (comment, tokens) = await CallReviewApiAsync(prompt);

        // HasIssues is false only for a blank reply or a reply that is exactly "无问题" after
        // trimming. For example, "无问题。" with a trailing full stop counts as an issue. An exact
        // "无问题" still gets IssueType "综合", because it contains none of DetectIssueType's keywords.
        var result = new ReviewResult
        {
            ParagraphIndex = para.Index,
            PageNumber = para.PageNumber,
            OriginalText = para.Text,
            Comment = comment,
            TeacherName = teacherName,
            HasIssues = !string.IsNullOrWhiteSpace(comment) && comment != "无问题",
            IssueType = DetectIssueType(comment),
            IsCodeParagraph = PaperFilter.IsCodeParagraph(para.Text),
            TokensUsed = tokens
        };

        return (result, tokens);
    }

    /// <summary>
    /// Two prompt shapes are built. Headings get a short standalone prompt. All other paragraphs
    /// get these blocks in order: role, optional global context, current chapter, a checklist
    /// chosen by ParagraphType, the paragraph text, optional neighbour excerpts, and output rules.
    /// </summary>
    private string BuildReviewPromptWithContext(ParagraphInfo para, List<ParagraphInfo> allParagraphs,
        int currentIndex, string mode, string strictness, FullPaperContext globalContext)
    {
        var sb = new StringBuilder();
        
        // The heading prompt returns early. It ignores mode, strictness, globalContext and
        // neighbours, and it tells the model to answer "无问题" for the main title or a well-formed
        // heading.
        if (para.IsHeading)
        {
            sb.AppendLine("你是一位资深的高校指导老师，正在审阅学生的论文初稿。");
            sb.AppendLine();
            sb.AppendLine("【当前段落】这是一个标题段落");
            sb.AppendLine($"标题内容：{para.Text}");
            sb.AppendLine();
            sb.AppendLine("【评审要求】");
            sb.AppendLine("- 如果这是论文主标题（通常在文档最开头，可能包含副标题如“——以...为例”），请直接输出“无问题”。");
            sb.AppendLine("- 如果这是章节标题（如“1 引言”、“1.1 研究背景”、“一、绪论”等），请检查：");
            sb.AppendLine("  1. 编号格式是否统一（全文使用阿拉伯数字1.1.1或中文数字一、二、三，不要混用）");
            sb.AppendLine("  2. 编号层级是否合理（如1.1后面应该是1.1.1，不要跳到1.2）");
            sb.AppendLine("  3. 标题表达是否清晰准确");
            sb.AppendLine("- 如果标题格式规范（有编号、表达清晰、层级正确），请直接输出“无问题”。");
            sb.AppendLine("- 不要对正常的章节编号格式提出修改建议（如“1.2”是标准格式，不需要改为“1.2.1”）。");
            sb.AppendLine("- 批注控制在30字以内。");
            return sb.ToString();
        }

        sb.AppendLine("你是一位资深的高校指导老师，正在审阅学生的论文初稿。");
        sb.AppendLine("请以指导老师的口吻对该段落进行批注，语气要专业简洁。");
        sb.AppendLine();

        // Global context is added only when the analysis is not empty. The cross-paragraph block,
        // with its trailing blank line, appears only when at least one issue was recorded.
        if (!globalContext.IsEmpty)
        {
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

        // The chapter is looked up by the paragraph's position (currentIndex), not by para.Index.
        var currentChapter = FullPaperAnalyzer.FindChapterForParagraph(allParagraphs, currentIndex);
        sb.AppendLine($"【当前章节】{currentChapter.Title}");
        sb.AppendLine($"章节核心：{currentChapter.MainIdea}");
        sb.AppendLine();

        sb.AppendLine("【当前段落评审要求】");
        // ParagraphType is compared exactly and case-sensitively. Any other value, null included,
        // falls through to the body-paragraph checklist.
        switch (para.ParagraphType)
        {
            case "Abstract":
                sb.AppendLine("这是一个摘要段落，请重点关注：");
                sb.AppendLine("- 研究目的是否清晰");
                sb.AppendLine("- 研究方法是否合理");
                sb.AppendLine("- 主要结论是否明确");
                sb.AppendLine("- 是否突出创新点");
                break;
            case "Keywords":
                sb.AppendLine("这是一个关键词段落，请重点关注：");
                sb.AppendLine("- 关键词数量是否适当（3-5个）");
                sb.AppendLine("- 关键词是否准确反映研究主题");
                sb.AppendLine("- 关键词是否规范（符合学术惯例）");
                sb.AppendLine("- 关键词是否过于宽泛或过于狭窄");
                break;
            case "References":
                sb.AppendLine("这是一个参考文献段落，请重点关注：");
                sb.AppendLine("- 引用格式是否规范");
                sb.AppendLine("- 文献是否权威和时效");
                sb.AppendLine("- 是否存在自引过多");
                sb.AppendLine("- 中外文献比例是否合理");
                break;
            // Captions add a 30-character limit and a "无问题" rule. The general 50-character rule
            // near the end is still appended, so caption prompts contain both limits.
            case "Caption":
                sb.AppendLine("这是一个图表标题段落，请重点关注：");
                sb.AppendLine("- 标题是否准确描述图表内容");
                sb.AppendLine("- 编号是否正确（如图1、表2、Fig.1、Tab.2等）");
                sb.AppendLine("- 中英文标题是否对应（如果有双语标题）");
                sb.AppendLine("- 是否在正文中有引用说明（如“如图1所示”）");
                sb.AppendLine("- 批注控制在30字以内。");
                sb.AppendLine("- 如果标题格式规范，直接输出“无问题”。");
                break;
            default:
                sb.AppendLine("这是一个正文段落，请重点关注：");
                sb.AppendLine("- 论述逻辑是否清晰");
                sb.AppendLine("- 论点是否有数据/文献支持");
                sb.AppendLine("- 表达是否规范专业");
                sb.AppendLine("- 前后是否与全文一致");
                break;
        }
        sb.AppendLine();

        sb.AppendLine("【当前段落内容】");
        // The displayed paragraph number is one-based: Index 0 is shown as 段落1.
        sb.AppendLine($"段落{para.Index + 1}：{para.Text}");
        sb.AppendLine();

        // Neighbour excerpts are sent only for the exact mode strings "detailed" and "standard".
        // Any other mode sends the paragraph without its surroundings.
        if (mode == "detailed" || mode == "standard")
        {
            if (currentIndex > 0)
            {
                var prev = allParagraphs[currentIndex - 1].Text;
                // Each neighbour is cut to its first 100 UTF-16 characters plus "...". A
                // 250-character paragraph therefore becomes 103 characters, and one of 100 or
                // fewer is sent whole.
                if (prev.Length > 100) prev = prev.Substring(0, 100) + "...";
                sb.AppendLine($"【上一段】{prev}");
            }
            // The first paragraph gets no previous excerpt and the last gets no next excerpt, so
            // the index never goes out of range.
            if (currentIndex < allParagraphs.Count - 1)
            {
                var next = allParagraphs[currentIndex + 1].Text;
                if (next.Length > 100) next = next.Substring(0, 100) + "...";
                sb.AppendLine($"【下一段】{next}");
            }
        }

        sb.AppendLine("【输出要求】");
        sb.AppendLine("- 如果发现具体问题，请指出问题所在，并给出修改建议。");
        sb.AppendLine("- 如果没有明显问题，请只回复“无问题”三个字，不要添加其他内容。");
        sb.AppendLine("- 每条批注控制在50字以内。");
        // strictness is inserted verbatim. Whatever string the caller passes is what the model
        // reads.
        sb.AppendLine($"- 评审严格度：{strictness}");

        return sb.ToString();
    }

    /// <summary>
    /// Every review method sends its prompt through here. A new PromptService is created for each
    /// call and the whole prompt is passed as the single "reviewPrompt" variable of the
    /// "paper_review" template. An unsuccessful response becomes an Exception whose message
    /// includes ErrorMessage. On success the content is trimmed, which keeps the exact "无问题"
    /// comparisons working when the model adds surrounding whitespace or newlines.
    /// </summary>
    private async Task<(string comment, int tokens)> CallReviewApiAsync(string prompt)
    {
        var promptService = new PromptService(null, null);
        var variables = new Dictionary<string, string> { { "reviewPrompt", prompt } };
        
        var response = await promptService.ExecuteAsync("paper_review", variables);
        
        if (!response.Success)
            throw new Exception("API调用失败: " + response.ErrorMessage);
        
        return (response.Content.Trim(), response.TotalTokens);
    }

    /// <summary>
    /// The reply is classified by the first keyword group that matches, checked in this order:
    /// framework, citation, convention, language, content. Order decides ties: "建议补充数据来源并规范格式"
    /// contains "数据来源" and "格式", and returns "引用" because the citation group is checked before the
    /// convention group. A reply matching no group gets "综合".
    /// </summary>
    private string DetectIssueType(string comment)
    {
        if (comment.Contains("框架") || comment.Contains("结构") || comment.Contains("逻辑") || comment.Contains("论点")) return "框架";
        if (comment.Contains("引用") || comment.Contains("参考文献") || comment.Contains("数据来源") || comment.Contains("标注")) return "引用";
        if (comment.Contains("规范") || comment.Contains("格式") || comment.Contains("学术") || comment.Contains("专业")) return "规范";
        if (comment.Contains("语法") || comment.Contains("错别字") || comment.Contains("标点") || comment.Contains("用词")) return "语言";
        if (comment.Contains("创新") || comment.Contains("深度") || comment.Contains("分析") || comment.Contains("论证")) return "内容";
        return "综合";
    }

    /// <summary>
    /// 评审初稿的封面
    /// </summary>
    public async Task<ReviewResult> ReviewFirstDraftCover(List<ParagraphInfo> paragraphs, string teacherName)
    {
        // Only the first five paragraphs are treated as a possible cover, fewer if the document is
        // shorter. hasTitle is a local keyword verdict that does not depend on the model.
        var coverParagraphs = paragraphs.Take(Math.Min(5, paragraphs.Count)).ToList();
        var hasTitle = coverParagraphs.Any(p => p.Text.Contains("毕业设计") || p.Text.Contains("毕业论文") || p.Text.Contains("学院"));
        
        var prompt = $@"你是一位毕业论文评审老师，请检查以下论文是否有封面。

【检查要求】
1. 文档开头是否有封面页
2. 封面是否包含以下要素：
   - 论文题目
   - 作者姓名
   - 指导教师
   - 学院/专业
   - 提交日期

【论文开头内容】
";

        // The candidate cover lines are appended one per line after the prompt header, in document
        // order.
        foreach (var p in coverParagraphs)
        {
            prompt += p.Text + "\n";
        }

        prompt += "\n\n请给出简短的评审意见，指出缺失的要素。如果没有封面，请明确指出。";

        var (comment, tokens) = await CallReviewApiAsync(prompt);

        // The local verdict is prefixed to the model's reply. HasIssues is set when the keyword
        // check failed or the reply mentions "缺失". An empty paragraph list anchors the result to
        // page 1.
        return new ReviewResult
        {
            ParagraphIndex = 0,
            PageNumber = paragraphs.Count > 0 ? paragraphs[0].PageNumber : 1,
            OriginalText = "[封面检查]",
            Comment = hasTitle ? "封面基本完整。" + comment : "未检测到封面。" + comment,
            TeacherName = teacherName,
            HasIssues = !hasTitle || comment.Contains("缺失"),
            IssueType = "格式",
            IsCodeParagraph = false,
            TokensUsed = tokens
        };
    }

    /// <summary>
    /// 评审初稿的目录结构（正确检查章节标题）
    /// </summary>
    public async Task<ReviewResult> ReviewFirstDraftStructure(List<ParagraphInfo> paragraphs, string teacherName)
    {
        // Headings are taken from the IsHeading flag alone. Their texts are listed in document
        // order for the model.
        var headings = paragraphs.Where(p => p.IsHeading).ToList();
        var allTitles = headings.Select(h => h.Text).ToList();
        
        // && binds tighter than ||, so this reads: typed as Abstract, or (contains "摘要" and is
        // shorter than 50 characters). A 200-character body paragraph that mentions 摘要 does not
        // count.
        var hasAbstract = paragraphs.Any(p => p.ParagraphType == "Abstract" || p.Text.Contains("摘要") && p.Text.Length < 50);
        var hasConclusion = headings.Any(h => h.Text.Contains("结论") || h.Text.Contains("结语"));
        // Unlike the abstract test, any paragraph containing "参考文献" qualifies, whatever its
        // length.
        var hasReferences = paragraphs.Any(p => p.ParagraphType == "References" || p.Text.Contains("参考文献"));
        
        // The three presence flags are computed locally and written into the prompt as ✓/✗. The
        // model receives these verdicts rather than judging presence itself.
        var prompt = $@"你是一位毕业论文评审老师，请检查以下论文的目录结构是否符合毕业论文规范。

【论文所有章节标题】
{string.Join("\n", allTitles)}

【必要章节检查】
- 摘要/Abstract: {(hasAbstract ? "✓ 存在" : "✗ 缺失")}
- 结论/结语: {(hasConclusion ? "✓ 存在" : "✗ 缺失")}
- 参考文献: {(hasReferences ? "✓ 存在" : "✗ 缺失")}

【标准毕业论文结构】
1. 摘要/Abstract
2. 目录
3. 引言/绪论
4. 文献综述/相关研究
5. 研究方法/理论框架
6. 实验/实证分析
7. 结果与讨论
8. 结论
9. 参考文献
10. 致谢（可选）

请检查：
1. 是否包含必要的章节
2. 章节顺序是否合理
3. 章节层级是否清晰（一级、二级、三级标题）

请给出评审意见，直接使用纯文本，不要使用markdown格式。";

        var (comment, tokens) = await CallReviewApiAsync(prompt);

        // The result is anchored to the first heading. With no headings it falls back to page 1
        // and index 0.
        var pageNum = headings.Count > 0 ? headings[0].PageNumber : 1;

        // HasIssues depends only on whether the reply contains "缺失", "不合理" or "混乱".
        return new ReviewResult
        {
            ParagraphIndex = headings.Count > 0 ? headings[0].Index : 0,
            PageNumber = pageNum,
            OriginalText = "[结构检查]",
            Comment = comment,
            TeacherName = teacherName,
            HasIssues = comment.Contains("缺失") || comment.Contains("不合理") || comment.Contains("混乱"),
            IssueType = "框架",
            IsCodeParagraph = false,
            TokensUsed = tokens
        };
    }

    /// <summary>
    /// 评审初稿的摘要
    /// </summary>
    public async Task<ReviewResult> ReviewFirstDraftAbstract(List<ParagraphInfo> paragraphs, string teacherName)
    {
        // Collects every paragraph anywhere in the document that is typed Abstract or mentions 摘要,
        // Abstract, 关键词 or Keywords, in document order.
        var abstractParagraphs = paragraphs.Where(p => 
            p.ParagraphType == "Abstract" || 
            p.Text.Contains("摘要") || 
            p.Text.Contains("Abstract") ||
            p.Text.Contains("关键词") ||
            p.Text.Contains("Keywords")).ToList();
        
        if (abstractParagraphs.Count == 0)
        {
            abstractParagraphs = paragraphs.Take(100).Where(p => 
                p.Text.Contains("摘要") || 
                p.Text.Contains("Abstract") ||
                p.Text.Contains("关键词") ||
                p.Text.Contains("Keywords")).ToList();
        }

        var prompt = $@"你是一位毕业论文评审老师，请检查以下论文的摘要是否完整规范。

【检查要求】
1. 是否有中文摘要
2. 是否有英文摘要（Abstract）
3. 是否有中文关键词
4. 是否有英文关键词（Keywords）
5. 摘要内容是否包含：研究目的、方法、结果、结论

【摘要相关内容】
";

        if (abstractParagraphs.Count > 0)
        {
            // At most the first 15 matching paragraphs are sent, which bounds the prompt size for
            // long documents.
            foreach (var p in abstractParagraphs.Take(15))
            {
                prompt += p.Text + "\n";
            }
        }
        else
        {
            prompt += "（未检测到摘要相关内容）\n";
        }

        prompt += "\n\n请给出评审意见。如果摘要存在但内容不完整，请指出缺失的部分。直接使用纯文本，不要使用markdown格式。";

        var (comment, tokens) = await CallReviewApiAsync(prompt);

        var pageNum = abstractParagraphs.Count > 0 ? abstractParagraphs[0].PageNumber : 1;

        // When nothing matched, the comment is prefixed with a local "not detected" note and
        // HasIssues is forced true, whatever the reply says.
        return new ReviewResult
        {
            ParagraphIndex = abstractParagraphs.Count > 0 ? abstractParagraphs[0].Index : 0,
            PageNumber = pageNum,
            OriginalText = "[摘要检查]",
            Comment = abstractParagraphs.Count > 0 ? comment : "未检测到摘要内容。" + comment,
            TeacherName = teacherName,
            HasIssues = abstractParagraphs.Count == 0 || comment.Contains("缺失") || comment.Contains("不完整"),
            IssueType = "规范",
            IsCodeParagraph = false,
            TokensUsed = tokens
        };
    }

    /// <summary>
    /// 评审修改稿的摘要部分（中英文摘要、中英文关键词）
    /// </summary>
    public async Task<ReviewResult> ReviewRevisedDraftAbstract(List<ParagraphInfo> paragraphs, string teacherName)
    {
        // Finds four anchors in sequence: Chinese abstract title, Chinese keywords, English
        // abstract and English keywords. Each search begins at the previous anchor when that
        // anchor is above 0 and is capped at 100, 150, 200 and 250 paragraphs respectively. A
        // missing anchor stays -1.
        int abstractTitleIndex = -1;
        for (int i = 0; i < Math.Min(100, paragraphs.Count); i++)
        {
            var text = paragraphs[i].Text.Trim();
            // The first pass accepts a short line (under 20 characters after trimming) that
            // contains 摘要 but not Abstract or 关键词. This skips body sentences and bilingual lines.
            if (text.Contains("摘要") && !text.Contains("Abstract") && !text.Contains("关键词") && text.Length < 20)
            {
                abstractTitleIndex = i;
                break;
            }
        }
        
        // The second pass catches spaced titles such as "摘  要". These fail the first pass because
        // 摘要 is not a contiguous substring of them.
        if (abstractTitleIndex == -1)
        {
            for (int i = 0; i < Math.Min(100, paragraphs.Count); i++)
            {
                var text = paragraphs[i].Text.Trim();
                if (text.Equals("摘要") || text.Equals("摘  要") || text.Replace(" ", "").Equals("摘要"))
                {
                    abstractTitleIndex = i;
                    break;
                }
            }
        }
        
        int keywordIndex = -1;
        // A title at index 0 and a missing title (-1) both start the search at 0.
        for (int i = abstractTitleIndex > 0 ? abstractTitleIndex : 0; i < Math.Min(150, paragraphs.Count); i++)
        {
            var text = paragraphs[i].Text.Trim();
            // This also matches an English "Keywords" line. If the Chinese keywords are absent,
            // the English keyword line can become keywordIndex.
            if (text.Contains("关键词") || text.Contains("Keywords") || text.Contains("KEYWORDS"))
            {
                keywordIndex = i;
                break;
            }
        }
        
        int englishAbstractIndex = -1;
        for (int i = keywordIndex > 0 ? keywordIndex : 0; i < Math.Min(200, paragraphs.Count); i++)
        {
            var text = paragraphs[i].Text.Trim();
            if (text.Contains("Abstract") || text.Contains("ABSTRACT"))
            {
                englishAbstractIndex = i;
                break;
            }
        }
        
        int englishKeywordIndex = -1;
        // Lines that also contain 关键词 are skipped, so a combined "关键词/Keywords" line is not taken
        // as the English keywords.
        for (int i = englishAbstractIndex > 0 ? englishAbstractIndex : 0; i < Math.Min(250, paragraphs.Count); i++)
        {
            var text = paragraphs[i].Text.Trim();
            if (text.Contains("Keywords") || text.Contains("KEYWORDS"))
            {
                if (!text.Contains("关键词"))
                {
                    englishKeywordIndex = i;
                    break;
                }
            }
        }

        var prompt = $@"你是一位毕业论文评审老师，正在评审论文的修改稿。请对摘要部分进行详细评审。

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
            // The Chinese abstract runs up to the keywords, otherwise up to the English abstract,
            // otherwise 30 paragraphs. For example, a title at 12 and keywords at 18 send
            // paragraphs 12 to 17.
            var endIndex = keywordIndex > 0 ? keywordIndex : (englishAbstractIndex > 0 ? englishAbstractIndex : abstractTitleIndex + 30);
            for (int i = abstractTitleIndex; i < endIndex && i < paragraphs.Count; i++)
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
            // Keywords at 18 with the English abstract at 20 send paragraphs 18 and 19. Without an
            // English abstract, at most five paragraphs are sent.
            var endIndex = englishAbstractIndex > 0 ? englishAbstractIndex : keywordIndex + 5;
            for (int i = keywordIndex; i < endIndex && i < paragraphs.Count; i++)
            {
                prompt += paragraphs[i].Text + "\n";
            }
        }
        else
        {
            prompt += "（未检测到中文关键词）\n";
        }

        prompt += "\n【英文摘要】\n";
        if (englishAbstractIndex >= 0)
        {
            // The English abstract stops before the English keywords, or after 30 paragraphs when
            // none were found. The bound against paragraphs.Count keeps the loop in range near the
            // end of the list.
            var endIndex = englishKeywordIndex > 0 ? englishKeywordIndex : englishAbstractIndex + 30;
            for (int i = englishAbstractIndex; i < endIndex && i < paragraphs.Count; i++)
            {
                prompt += paragraphs[i].Text + "\n";
            }
        }
        else
        {
            prompt += "（未检测到英文摘要）\n";
        }

        prompt += "\n【英文关键词】\n";
        if (englishKeywordIndex >= 0)
        {
            // Sends the English keyword line plus up to four following paragraphs, limited by the
            // end of the list.
            for (int i = englishKeywordIndex; i < englishKeywordIndex + 5 && i < paragraphs.Count; i++)
            {
                prompt += paragraphs[i].Text + "\n";
            }
        }
        else
        {
            prompt += "（未检测到英文关键词）\n";
        }

        prompt += "\n\n请给出详细的评审意见，指出摘要存在的问题并给出修改建议。直接使用纯文本，不要使用markdown格式。";

        var (comment, tokens) = await CallReviewApiAsync(prompt);

        // Anchors to the Chinese abstract title when found, otherwise to page 1 with the
        // placeholder text "摘要".
        var pageNum = abstractTitleIndex >= 0 ? paragraphs[abstractTitleIndex].PageNumber : 1;
        var originalText = abstractTitleIndex >= 0 ? paragraphs[abstractTitleIndex].Text : "摘要";

        // HasIssues is true when no title was found or the reply contains any of 问题, 不足, 建议 or 不.
        return new ReviewResult
        {
            ParagraphIndex = abstractTitleIndex >= 0 ? abstractTitleIndex : 0,
            PageNumber = pageNum,
            OriginalText = originalText,
            Comment = comment,
            TeacherName = teacherName,
            HasIssues = abstractTitleIndex == -1 || comment.Contains("问题") || comment.Contains("不足") || comment.Contains("建议") || comment.Contains("不"),
            IssueType = "摘要",
            IsCodeParagraph = false,
            TokensUsed = tokens
        };
    }

    /// <summary>
    /// 评审初稿的章节框架和字数
    /// </summary>
    public async Task<ReviewResult> ReviewFirstDraftChapters(List<ParagraphInfo> paragraphs, string teacherName)
    {
        var headings = paragraphs.Where(p => p.IsHeading).ToList();
        var chapterWordCounts = new List<string>();
        
        for (int i = 0; i < headings.Count; i++)
        {
            var heading = headings[i];
            // Levels come from GetHeadingLevel. Parenthesised subheadings rank 9, so they never
            // end a chapter.
            var level = GetHeadingLevel(heading.Text);
            // A heading's span ends at the next heading of the same or a higher level. For "2 方法"
            // (level 1), the span runs past "2.1 数据" (level 2) and stops at "3 结果" (level 1). With
            // no such heading, the span reaches the end of the document.
            var nextSameLevel = headings.Skip(i + 1).FirstOrDefault(h => GetHeadingLevel(h.Text) <= level);
            // heading.Index and nextSameLevel.Index are used as positions in paragraphs. The
            // counts are correct only when each paragraph's Index equals its list position.
            var nextHeadingIndex = nextSameLevel != null ? nextSameLevel.Index : paragraphs.Count;
            var wordCount = 0;
            for (int idx = heading.Index; idx < nextHeadingIndex && idx < paragraphs.Count; idx++)
            {
                // The "word" count is the sum of UTF-16 string lengths. It includes the heading
                // itself and all nested subsections.
                wordCount += paragraphs[idx].Text.Length;
            }
            // Assumes 1500 characters per page: 4500 characters gives 3.0, printed as "3.0页".
            var pageEstimate = wordCount / 1500.0;
            
            var text = heading.Text.Trim();
            // Only headings starting with digits followed by whitespace ("3 实验") or a Chinese
            // numeral followed by 、 or . ("三、结论") get a count line. "3.1 方法" fails the first
            // pattern because a dot follows the 3.
            bool isMainChapter = System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d+\s") ||
                                 System.Text.RegularExpressions.Regex.IsMatch(text, @"^[一二三四五六七八九十]+[、.]");
            
            if (isMainChapter)
            {
                chapterWordCounts.Add($"- {heading.Text}: {wordCount}字（约{pageEstimate:F1}页）");
            }
        }

        // Every heading is listed for the model, but counts appear only for the main chapters
        // selected above.
        var prompt = $@"你是一位毕业论文评审老师，请检查以下论文的章节框架和字数是否合理。

【论文章节标题】
{string.Join("\n", headings.Select(h => h.Text))}

【主要章节字数统计】
{string.Join("\n", chapterWordCounts)}

【检查要求】
1. 章节编号是否统一（阿拉伯数字1.1.1或中文数字一、二、三，不要混用）
2. 章节层级是否合理（最多4级标题）
3. 每个章节是否有实质性内容（不是只有标题没有正文）
4. 章节字数是否合理（本科论文每章建议3000-8000字）
5. 章节标题表达是否清晰

请给出评审意见，指出存在的问题。直接使用纯文本，不要使用markdown格式。";

        var (comment, tokens) = await CallReviewApiAsync(prompt);

        var pageNum = headings.Count > 0 ? headings[0].PageNumber : 1;

        // HasIssues is true when the reply contains 问题, 不合理 or 不足.
        return new ReviewResult
        {
            ParagraphIndex = headings.Count > 0 ? headings[0].Index : 0,
            PageNumber = pageNum,
            OriginalText = "[章节检查]",
            Comment = comment,
            TeacherName = teacherName,
            HasIssues = comment.Contains("问题") || comment.Contains("不合理") || comment.Contains("不足"),
            IssueType = "框架",
            IsCodeParagraph = false,
            TokensUsed = tokens
        };
    }

    /// <summary>
    /// 评审初稿的参考文献格式
    /// </summary>
    public async Task<ReviewResult> ReviewFirstDraftCitations(List<ParagraphInfo> paragraphs, string teacherName)
    {
        // A reference candidate is typed References, starts with "[" (anywhere in the document) or
        // mentions 参考文献. Only the first 20 are sent.
        var refParagraphs = paragraphs.Where(p => 
            p.ParagraphType == "References" || 
            p.Text.StartsWith("[") ||
            p.Text.Contains("参考文献")).ToList();

        var prompt = $@"你是一位毕业论文评审老师，请检查以下论文的参考文献格式是否规范。

【检查要求】
1. 是否使用标准引用格式（GB/T 7714-2015或APA等）
2. 文献信息是否完整（作者、题目、期刊/出版社、年份、卷期、页码）
3. 格式是否统一
4. 是否有足够的文献数量（本科≥15篇，硕士≥30篇，博士≥50篇）

【参考文献】
";

        foreach (var p in refParagraphs.Take(20))
        {
            prompt += p.Text + "\n";
        }

        prompt += "\n\n请给出评审意见，直接使用纯文本，不要使用markdown格式。";

        var (comment, tokens) = await CallReviewApiAsync(prompt);

        var pageNum = refParagraphs.Count > 0 ? refParagraphs[0].PageNumber : 1;

        // HasIssues is true when the reply contains any of eight keywords, including 建议 and 未. The
        // result is anchored to the first candidate, or to page 1 with the text "参考文献".
        return new ReviewResult
        {
            ParagraphIndex = refParagraphs.Count > 0 ? refParagraphs[0].Index : 0,
            PageNumber = pageNum,
            OriginalText = refParagraphs.Count > 0 ? refParagraphs[0].Text : "参考文献",
            Comment = comment,
            TeacherName = teacherName,
            HasIssues = comment.Contains("不规范") || comment.Contains("缺失") || comment.Contains("不完整") || comment.Contains("不统一") || comment.Contains("不足") || comment.Contains("问题") || comment.Contains("建议") || comment.Contains("未"),
            IssueType = "引用",
            IsCodeParagraph = false,
            TokensUsed = tokens
        };
    }

    /// <summary>
    /// 评审初稿的Word格式
    /// </summary>
    public async Task<ReviewResult> ReviewFirstDraftWordFormat(string filePath, string teacherName, List<ParagraphInfo>? paragraphs = null)
    {
        // The prompt contains only fixed layout requirements and no document content, and it asks
        // the model for a reminder to check manually. The result's HasIssues is always false.
        // paragraphs is used only to choose the page number.
        var prompt = $@"你是一位毕业论文评审老师，请根据以下信息检查论文的Word格式是否符合要求。

【基础格式要求】
1. 纸张大小：A4
2. 页边距：上3.5cm，下2.5cm，左2.5cm，右2.5cm
3. 正文字体：小四号宋体
4. 标题字体：三号/四号黑体
5. 行距：1.5倍行距
6. 首行缩进：2字符

由于无法直接读取Word格式，请提示用户手动检查以上格式要求。

请输出格式检查提示。";

        var (comment, tokens) = await CallReviewApiAsync(prompt);

        return new ReviewResult
        {
            ParagraphIndex = 0,
            PageNumber = paragraphs != null && paragraphs.Count > 0 ? paragraphs[0].PageNumber : 1,
            OriginalText = "[Word格式检查]",
            Comment = comment,
            TeacherName = teacherName,
            HasIssues = false,
            IssueType = "规范",
            IsCodeParagraph = false,
            TokensUsed = tokens
        };
    }

    /// <summary>
    /// 评审初稿的目录结构（使用AI预分析结果）
    /// </summary>
    public async Task<ReviewResult> ReviewFirstDraftStructureWithAI(List<ParagraphInfo> paragraphs, string teacherName, FullPaperContext globalContext)
    {
        // Headings are collected before the branch so that both the AI path and the fallback use
        // the same IsHeading selection.
        var headings = paragraphs.Where(p => p.IsHeading).ToList();
        
        // The AI-assisted prompt is used only when the context is non-null and not empty.
        // Otherwise the method returns the plain ReviewFirstDraftStructure result.
        if (globalContext != null && !globalContext.IsEmpty)
        {
            // 构建基于AI预分析的评审prompt
            var aiIssues = globalContext.CrossParagraphIssues.Any() 
                ? $"\n【AI发现的跨章节问题】\n{string.Join("\n", globalContext.CrossParagraphIssues.Select(i => "- " + i))}"
                : "";
            
            // These presence flags use the same rules as ReviewFirstDraftStructure, so both paths
            // report the same ✓/✗ verdicts.
            var hasAbstract = paragraphs.Any(p => p.ParagraphType == "Abstract" || p.Text.Contains("摘要") && p.Text.Length < 50);
            var hasConclusion = headings.Any(h => h.Text.Contains("结论") || h.Text.Contains("结语"));
            var hasReferences = paragraphs.Any(p => p.ParagraphType == "References" || p.Text.Contains("参考文献"));
            
            // Compared with the plain structure prompt, this one adds the analysed summary, the
            // evaluation and the AI chapter list. Any cross-chapter issues are appended straight
            // after check item 4.
            var prompt = $@"你是一位毕业论文评审老师，请根据以下信息检查论文的目录结构。

【AI预分析结果】
全文摘要：{globalContext.Abstract}
整体评价：{globalContext.OverallEvaluation}

【AI识别的章节】
{string.Join("\n", globalContext.Chapters.Select(c => $"- {c.Title}: {c.MainIdea}"))}

【论文实际章节标题】
{string.Join("\n", headings.Select(h => h.Text))}

【必要章节检查】
- 摘要: {(hasAbstract ? "✓ 存在" : "✗ 缺失")}
- 结论: {(hasConclusion ? "✓ 存在" : "✗ 缺失")}
- 参考文献: {(hasReferences ? "✓ 存在" : "✗ 缺失")}

请检查：
1. AI识别的章节是否完整
2. 实际章节与AI识别是否一致
3. 章节顺序是否合理
4. 章节层级是否清晰{aiIssues}

请给出评审意见，直接使用纯文本，不要使用markdown格式。";

            // The reply is scored with the same keywords as the plain structure check, so
            // HasIssues means the same thing on both paths.
            var (comment, tokens) = await CallReviewApiAsync(prompt);
            var pageNum = headings.Count > 0 ? headings[0].PageNumber : 1;
            
            return new ReviewResult
            {
                ParagraphIndex = headings.Count > 0 ? headings[0].Index : 0,
                PageNumber = pageNum,
                OriginalText = "[结构检查]",
                Comment = comment,
                TeacherName = teacherName,
                HasIssues = comment.Contains("缺失") || comment.Contains("不合理") || comment.Contains("混乱"),
                IssueType = "框架",
                IsCodeParagraph = false,
                TokensUsed = tokens
            };
        }
        
        // 如果没有AI预分析结果，回退到原来的方法
        return await ReviewFirstDraftStructure(paragraphs, teacherName);
    }

    /// <summary>
    /// 评审初稿的章节框架和字数（使用AI预分析结果）
    /// </summary>
    public async Task<ReviewResult> ReviewFirstDraftChaptersWithAI(List<ParagraphInfo> paragraphs, string teacherName, FullPaperContext globalContext)
    {
        var headings = paragraphs.Where(p => p.IsHeading).ToList();
        
        // Takes the same fallback route as the structure method: a null or empty context delegates
        // to ReviewFirstDraftChapters.
        if (globalContext != null && !globalContext.IsEmpty)
        {
            // 统计章节字数
            var chapterWordCounts = new List<string>();
            for (int i = 0; i < headings.Count; i++)
            {
                var heading = headings[i];
                var level = GetHeadingLevel(heading.Text);
                var nextSameLevel = headings.Skip(i + 1).FirstOrDefault(h => GetHeadingLevel(h.Text) <= level);
                var nextHeadingIndex = nextSameLevel != null ? nextSameLevel.Index : paragraphs.Count;
                var wordCount = 0;
                for (int idx = heading.Index; idx < nextHeadingIndex && idx < paragraphs.Count; idx++)
                {
                    wordCount += paragraphs[idx].Text.Length;
                }
                var pageEstimate = wordCount / 1500.0;
                
                var text = heading.Text.Trim();
                // This main-chapter test is broader than the plain version. The extra pattern also
                // admits dotted numbers followed by whitespace, so "2.1 背景" and "2.1.3 样本" also
                // get count lines.
                bool isMainChapter = System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d+\s") ||
                                     System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d+\.[\d.]*\s") ||
                                     System.Text.RegularExpressions.Regex.IsMatch(text, @"^[一二三四五六七八九十]+[、.]");
                
                if (isMainChapter)
                {
                    chapterWordCounts.Add($"- {heading.Text}: {wordCount}字（约{pageEstimate:F1}页）");
                }
            }
            
            // 构建基于AI预分析的评审prompt
            var aiIssues = globalContext.CrossParagraphIssues.Any() 
                ? $"\n【AI发现的跨章节问题】\n{string.Join("\n", globalContext.CrossParagraphIssues.Select(i => "- " + i))}"
                : "";
            
            // Adds the analysed summary, the chapter ideas and a sixth check comparing them with
            // the real headings. Cross-chapter issues follow item 6.
            var prompt = $@"你是一位毕业论文评审老师，请检查以下论文的章节框架和字数是否合理。

【AI预分析结果】
全文摘要：{globalContext.Abstract}
整体评价：{globalContext.OverallEvaluation}

【AI识别的章节及其核心内容】
{string.Join("\n", globalContext.Chapters.Select(c => $"- {c.Title}: {c.MainIdea}"))}

【论文实际章节标题】
{string.Join("\n", headings.Select(h => h.Text))}

【主要章节字数统计】
{string.Join("\n", chapterWordCounts)}

【检查要求】
1. 章节编号是否统一（阿拉伯数字1.1.1或中文数字一、二、三，不要混用）
2. 章节层级是否合理（最多4级标题）
3. 每个章节是否有实质性内容（不是只有标题没有正文）
4. 章节字数是否合理（本科论文每章建议3000-8000字）
5. 章节标题表达是否清晰
6. AI识别的核心内容是否与实际章节匹配{aiIssues}

请给出评审意见，指出存在的问题。直接使用纯文本，不要使用markdown格式。";

            // The reply is scored with the same keywords as the plain chapters check.
            var (comment, tokens) = await CallReviewApiAsync(prompt);
            var pageNum = headings.Count > 0 ? headings[0].PageNumber : 1;
            
            return new ReviewResult
            {
                ParagraphIndex = headings.Count > 0 ? headings[0].Index : 0,
                PageNumber = pageNum,
                OriginalText = "[章节检查]",
                Comment = comment,
                TeacherName = teacherName,
                HasIssues = comment.Contains("问题") || comment.Contains("不合理") || comment.Contains("不足"),
                IssueType = "框架",
                IsCodeParagraph = false,
                TokensUsed = tokens
            };
        }
        
        // 如果没有AI预分析结果，回退到原来的方法
        return await ReviewFirstDraftChapters(paragraphs, teacherName);
    }

    /// <summary>
    /// Returns 9 for a parenthesised subheading, otherwise the number of dot-separated parts in the
    /// leading number. "2.1.3 方法" gives 3. "2. 方法" gives 1, because the pattern needs a digit after
    /// each dot. Headings without a leading number, such as "一、绪论" or "结论", also give 1.
    /// </summary>
    private static int GetHeadingLevel(string text)
    {
        // （一）、(1) 等括号小节标题不结束任何上级章节
        if (System.Text.RegularExpressions.Regex.IsMatch(text.Trim(), @"^[（(][一二三四五六七八九十\d]+[)）]")) return 9;
        var m = System.Text.RegularExpressions.Regex.Match(text.Trim(), @"^\d+(\.\d+)*");
        return m.Success ? m.Value.Split('.').Length : 1;
    }

    /// <summary>
    /// Splits paragraphs into sections that start at second-level numbered headings, reference
    /// headings or exact abstract headings. Paragraphs before the first such boundary belong to no
    /// section and are dropped. First-level headings such as "2 方法" do not start a section and are
    /// absorbed into the section in progress.
    /// </summary>
    public List<SectionInfo> GroupParagraphsByHeading2(List<ParagraphInfo> paragraphs)
    {
        var sections = new List<SectionInfo>();
        SectionInfo? currentSection = null;

        foreach (var para in paragraphs)
        {
            // The pattern requires whitespace right after "N.N". "1.1.1 标题" fails it (a dot
            // follows) and stays inside the current section.
            bool isHeading2 = para.IsHeading && System.Text.RegularExpressions.Regex.IsMatch(para.Text.Trim(), @"^\d+\.\d+\s");
            // Matching is case-sensitive: "References", "REFERENCE" and "REFERENCES" qualify, but
            // "references" does not.
            bool isReference = para.IsHeading && (para.Text.Contains("参考文献") || para.Text.Contains("References") || para.Text.Contains("REFERENCE") || para.Text.Contains("REFERENCES"));
            // Abstract headings must equal one of five exact trimmed texts. A heading such as "摘
            // 要" does not open a section.
            bool isAbstract = para.IsHeading && (para.Text.Trim() == "Abstract" || para.Text.Trim() == "ABSTRACT" || para.Text.Trim() == "摘要" || para.Text.Trim() == "英文摘要" || para.Text.Trim() == "中文摘要");

            if (isHeading2 || isReference || isAbstract)
            {
                if (currentSection != null)
                {
                    // The previous section ends just before the new boundary's Index, which keeps
                    // the ranges contiguous and non-overlapping.
                    currentSection.EndIndex = para.Index - 1;
                    sections.Add(currentSection);
                }
                // The boundary heading becomes both the title and the first entry of Paragraphs.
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

        // The last section needs no EndIndex update, because each appended paragraph already
        // advanced it.
        if (currentSection != null)
            sections.Add(currentSection);

        return sections;
    }

    /// <summary>
    /// StartIndex and EndIndex are inclusive ParagraphInfo.Index values. Paragraphs includes the
    /// heading paragraph.
    /// </summary>
    public class SectionInfo
    {
        public string HeadingTitle { get; set; } = "";
        public int StartIndex { get; set; }
        public int EndIndex { get; set; }
        public List<ParagraphInfo> Paragraphs { get; set; } = new();
    }

    /// <summary>
    /// Reviews one section in a single call. The prompt carries the strictness display name, the
    /// optional summary and evaluation (without cross-paragraph issues) and the optional praise and
    /// example blocks, according to options.
    /// </summary>
    public async Task<(ReviewResult result, int tokens)> ReviewSection(SectionInfo section,
        List<ParagraphInfo> allParagraphs, string teacherName, ReviewOptions options, 
        FullPaperContext globalContext)
    {
        var sb = new StringBuilder();
        sb.AppendLine("你是一位毕业论文评审老师，正在评审论文的修改稿。");
        sb.AppendLine($"请以【{options.GetStrictnessDisplayName()}】的严格程度进行评审。\n");

        if (!globalContext.IsEmpty)
        {
            sb.AppendLine($"【论文整体情况】");
            sb.AppendLine($"全文摘要：{globalContext.Abstract}");
            sb.AppendLine($"整体评价：{globalContext.OverallEvaluation}\n");
        }

        sb.AppendLine($"【当前章节】{section.HeadingTitle}");
        sb.AppendLine($"段落数量：{section.Paragraphs.Count}\n");

        sb.AppendLine("【章节内容】");
        // At most 20 paragraphs, heading included, are sent, while the count line above reports
        // the full number.
        foreach (var para in section.Paragraphs.Take(20))
        {
            sb.AppendLine(para.Text);
        }
        sb.AppendLine();

        sb.AppendLine("【评审要求】");
        sb.AppendLine("1. 内容是否紧扣章节主题");
        sb.AppendLine("2. 论证是否充分，是否有数据/文献支撑");
        sb.AppendLine("3. 段落之间逻辑是否连贯");
        sb.AppendLine("4. 表达是否规范专业\n");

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

        var (comment, tokens) = await CallReviewApiAsync(sb.ToString());

        // PageNumber indexes allParagraphs by StartIndex, treating Index as a list position. The
        // ?. operator only covers a null element. Because this prompt does not ask for "无问题",
        // HasIssues is true for any non-blank reply other than exactly that text.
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
            TokensUsed = tokens
        };

        return (result, tokens);
    }

    /// <summary>
    /// The final-draft variant of the paragraph review. It has no heading or ParagraphType
    /// branching, always includes neighbour excerpts, adds option-controlled check blocks, and
    /// raises the comment limit to 100 characters.
    /// </summary>
    public async Task<(ReviewResult result, int tokens)> ReviewParagraphWithFinalOptions(ParagraphInfo para,
        List<ParagraphInfo> allParagraphs, int currentIndex, string teacherName, ReviewOptions options, 
        FullPaperContext globalContext)
    {
        var sb = new StringBuilder();
        sb.AppendLine("你是一位资深的高校指导老师，正在审阅学生的论文终稿。");
        sb.AppendLine($"请以【{options.GetStrictnessDisplayName()}】的严格程度进行评审。\n");

        if (!globalContext.IsEmpty)
        {
            sb.AppendLine($"【论文整体情况】");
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

        // As in the context prompt, the chapter is found by list position. It is added whether or
        // not the global context is empty.
        var currentChapter = FullPaperAnalyzer.FindChapterForParagraph(allParagraphs, currentIndex);
        sb.AppendLine($"【当前章节】{currentChapter.Title}");
        sb.AppendLine($"章节核心：{currentChapter.MainIdea}\n");

        sb.AppendLine("【当前段落内容】");
        sb.AppendLine($"段落{para.Index + 1}：{para.Text}\n");

        // Neighbour excerpts are always sent here, whatever the review mode. They are truncated to
        // 100 characters plus "...", as in the per-paragraph prompt.
        if (currentIndex > 0)
        {
            var prev = allParagraphs[currentIndex - 1].Text;
            if (prev.Length > 100) prev = prev.Substring(0, 100) + "...";
            sb.AppendLine($"【上一段】{prev}");
        }
        if (currentIndex < allParagraphs.Count - 1)
        {
            var next = allParagraphs[currentIndex + 1].Text;
            if (next.Length > 100) next = next.Substring(0, 100) + "...";
            sb.AppendLine($"【下一段】{next}");
        }
        sb.AppendLine();

        sb.AppendLine("【评审要求】");
        sb.AppendLine("- 论述逻辑是否清晰");
        sb.AppendLine("- 论点是否有数据/文献支持");
        sb.AppendLine("- 表达是否规范专业");
        sb.AppendLine("- 前后是否与全文一致\n");

        // Each enabled option appends its own block, independent of the others. When all are off,
        // only the base checklist remains.
        if (options.CheckAcademicMisconduct)
        {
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

        if (options.IncludePraise)
        {
            sb.AppendLine("【褒奖要求】");
            sb.AppendLine("- 请指出本段的优点和亮点\n");
        }

        if (options.IncludeModificationExamples)
        {
            sb.AppendLine("【修改范例要求】");
            sb.AppendLine("- 如果发现问题，请提供具体的修改范例");
            sb.AppendLine("- 修改范例格式：【范例】原文：... → 修改为：...");
            sb.AppendLine("- 修改范例应保持原意，同时改善表达或格式问题\n");
        }

        sb.AppendLine("【输出要求】");
        sb.AppendLine("- 如果发现具体问题，请指出问题所在，并给出修改建议。");
        sb.AppendLine("- 如果没有明显问题，请只回复'无问题'三个字，不要添加其他内容。");
        sb.AppendLine("- 每条批注控制在100字以内。");
        sb.AppendLine("注意：直接使用纯文本，不要使用markdown格式（不要用#、##、**、*、-等符号）。");

        var (comment, tokens) = await CallReviewApiAsync(sb.ToString());

        // Uses the same exact "无问题" rule and the same keyword classification as
        // ReviewParagraphWithContext, so results from both paths can be compared directly.
        var result = new ReviewResult
        {
            ParagraphIndex = para.Index,
            PageNumber = para.PageNumber,
            OriginalText = para.Text,
            Comment = comment,
            TeacherName = teacherName,
            HasIssues = !string.IsNullOrWhiteSpace(comment) && comment != "无问题",
            IssueType = DetectIssueType(comment),
            IsCodeParagraph = PaperFilter.IsCodeParagraph(para.Text),
            TokensUsed = tokens
        };

        return (result, tokens);
    }
}
