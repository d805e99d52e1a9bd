/*
 * Tests whole-paper review on Word and PDF input, the fallbacks for malformed model replies, the
 * academic review request and its streaming, and the review services exposed to MCP. BuildPaper
 * writes a small thesis from styled paragraphs. The queued model replies refer to the parser's
 * paragraph indices, which skip the empty paragraph. ReadComments pairs each Word comment with the
 * paragraph it is anchored in. Each test calls Standin.UseLlm and queues the model reply the
 * service is expected to parse.
 */
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Features;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Tests;

/// <summary>论文评审（J2）、AI 大综述（J3）与 MCP paper_review / academic_review</summary>
public class ReviewTests
{
    /// <summary>
    /// Body paragraphs whose text is checked against comment anchors and the full-text output.
    /// </summary>
    private const string Body1 = "图像识别是计算机视觉的核心任务，近年来深度学习方法取得了显著进展。";
    private const string Body2 = "本文采用残差网络进行特征提取，并在公开数据集上进行了实验验证。";

    /// <summary>题目、空段、摘要、两章、参考文献（样式名, 文本）</summary>
    private static string BuildPaper()
    {
        // After parsing, the empty paragraph is gone. The indices are 0 title, 1 abstract heading,
        // 2 abstract, 3 introduction heading, 4 Body1, 5 method heading, 6 Body2, 7 references
        // heading and 8 reference.
        var path = Path.Combine(Standin.NewDir(), "paper.docx");
        (string Style, string Text)[] rows =
        {
            ("Title", "基于深度学习的图像识别研究"), ("Normal", ""),
            ("Heading1", "摘要"), ("Normal", "本文研究卷积神经网络在图像识别中的应用，提出一种改进的残差网络。"),
            ("Heading1", "1 绪论"), ("Normal", Body1), ("Heading1", "2 方法"), ("Normal", Body2),
            ("Heading1", "参考文献"), ("Normal", "[1] He K, Zhang X, Ren S, et al. Deep residual learning for image recognition[C]. CVPR, 2016: 770-778."),
        };
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        // Each row becomes a paragraph with a ParagraphStyleId, which is how unnumbered headings
        // get a level.
        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(rows.Select(r => new W.Paragraph(
            new W.ParagraphProperties(new W.ParagraphStyleId { Val = r.Style }), new W.Run(new W.Text(r.Text))))));
        return path;
    }

    /// <summary>
    /// The stage is passed twice, as an argument and inside ReviewOptions, so the two always agree.
    /// </summary>
    private static Task<WholePaperReviewResult> ReviewAsync(List<ParagraphInfo> paras, List<EnhancedParagraphAnalysis>? ctx, ReviewStage stage = ReviewStage.FirstDraft)
        => new WholePaperReviewService().ReviewAsync(paras, ctx, stage, "王老师", new ReviewOptions { Stage = stage }, CancellationToken.None);

    /// <summary>(批注文本, 所在段落文本)</summary>
    private static List<(string Comment, string Paragraph)> ReadComments(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        var main = doc.MainDocumentPart!;
        // Maps comment ids to comment text. The lookup throws if an anchor points at a comment
        // that does not exist.
        var texts = main.WordprocessingCommentsPart!.Comments!.Elements<W.Comment>().ToDictionary(c => c.Id!.Value!, c => c.InnerText);
        // Only CommentRangeStart elements placed directly in a paragraph are found, in document
        // order. Each is paired with that paragraph's text.
        return main.Document!.Body!.Elements<W.Paragraph>().SelectMany(p => p.Elements<W.CommentRangeStart>()
            .Select(s => (texts[s.Id!.Value!], p.InnerText))).ToList();
    }

    [Fact]
    public async Task ThesisReview_DocxGetsWordCommentsOnNamedParagraphs()
    {
        Standin.UseLlm();
        var path = BuildPaper();
        var paras = new PaperParser().ParseDocument(path);
        var ctx = await PaperAnalysisService.GetSectionContextsAsync(path);

        // 全文：标题带【标题】，章节标记落在对应段落之前（空段落不错位）
        var full = WholePaperReviewService.BuildFullPaperText(paras, ctx).Replace("\r\n", "\n");
        // The abstract heading is P1 and the introduction heading is P3, so the empty paragraph
        // does not shift later indices into the wrong sections.
        Assert.Contains("--- AbstractChinese ---\n[P1] 【标题】摘要", full);
        Assert.Contains("--- Body ---\n[P3] 【标题】1 绪论\n[P4] " + Body1, full);
        // 结构摘要：无编号的标题按样式定级
        var analyzer = new ParagraphAnalyzer();
        // The abstract heading has no number, so its level comes from its Heading1 style.
        Assert.Contains("【1级标题】摘要", analyzer.BuildPaperStructureSummary(analyzer.AnalyzeAllParagraphs(paras)));

        // The reply is wrapped in a fenced code block. Indices 4 and 6 point at Body1 and Body2.
        await Standin.QueueReplyAsync("```json\n{\"issues\":[" +
            "{\"severity\":\"critical\",\"comment\":\"缺少研究问题\",\"suggestion\":\"补充研究目标\",\"sectionName\":\"绪论\",\"paragraphIndices\":[4]}," +
            "{\"severity\":\"minor\",\"comment\":\"未说明数据集\",\"suggestion\":\"\",\"paragraphIndices\":[6]}],\"overall\":\"结构完整\"}\n```");
        var result = await ReviewAsync(paras, ctx, ReviewStage.RevisedDraft);

        Assert.Equal("结构完整", result.OverallComment);
        Assert.Equal(new[] { 4, 6 }, result.ReviewItems.Select(r => r.ParagraphIndex));
        // OriginalText is prefixed with the sectionName the model gave for that issue.
        Assert.Equal("【绪论】" + Body1, result.ReviewItems[0].OriginalText);

        var output = Path.Combine(Standin.NewDir(), "reviewed.docx");
        File.Copy(path, output);
        new PaperReviewExporter().AddCommentsToWord(output, result.ReviewItems, paras, "王老师");
        // Severity critical maps to [严重] and minor to [细节]. The suggestion follows a blank line
        // and is left out when empty.
        Assert.Equal(new[] { ("[严重] 缺少研究问题\n\n修改建议：补充研究目标", Body1), ("[细节] 未说明数据集", Body2) }, ReadComments(output));        // 批注起点写在段落属性之后（架构顺序）
        using (var doc = WordprocessingDocument.Open(output, false))
            Assert.All(doc.MainDocumentPart!.Document!.Body!.Descendants<W.CommentRangeStart>(), s => Assert.IsType<W.ParagraphProperties>(s.PreviousSibling()));
    }

    [Fact]
    public async Task ThesisReview_PdfIsParsedByPageAndExportedAsNewWord()
    {
        Standin.UseLlm();
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // Each inner array is one page: a numbered heading followed by a body line.
        var lines = new[] { new[] { "1 Introduction", "Deep convolutional networks are now widely used for image recognition tasks." },
                            new[] { "2 Method", "We train a residual network on a public benchmark dataset with standard settings." } };
        foreach (var pageLines in lines)
        {
            var page = builder.AddPage(PageSize.A4);
            for (int i = 0; i < pageLines.Length; i++)
                page.AddText(pageLines[i], 12, new PdfPoint(50, 750 - 30 * i), font);
        }
        var pdf = Path.Combine(Standin.NewDir(), "paper.pdf");
        File.WriteAllBytes(pdf, builder.Build());

        var paras = new PaperParser().ParseDocument(pdf);
        // Paragraph text, page number and heading flag all come from the PDF layout alone.
        Assert.Equal(lines.SelectMany(l => l), paras.Select(p => p.Text));
        Assert.Equal(new[] { 1, 1, 2, 2 }, paras.Select(p => p.PageNumber));
        Assert.Equal(new[] { true, false, true, false }, paras.Select(p => p.IsHeading));

        // Index 3 is the body line on the second page. Index -1 names no paragraph.
        await Standin.QueueReplyAsync("{\"issues\":[{\"severity\":\"major\",\"comment\":\"缺少超参数\",\"paragraphIndices\":[3]},{\"severity\":\"minor\",\"comment\":\"位置不明\",\"paragraphIndices\":[-1]}],\"overall\":\"\"}");
        var result = await ReviewAsync(paras, null, ReviewStage.FinalDraft);
        var output = Path.Combine(Standin.NewDir(), "reviewed.docx");
        new PaperReviewExporter().CreateNewWordWithComments(output, result.ReviewItems, paras, "王老师");
        // Only the issue with a real paragraph becomes a comment; the one at -1 is not placed in
        // the new document.
        Assert.Equal(new[] { ("[重要] 缺少超参数", lines[1][1]) }, ReadComments(output));
    }

    [Fact]
    public async Task ThesisReview_ReplyNotInJsonFormat_TakesFallbacks()
    {
        Standin.UseLlm();
        var paras = new PaperParser().ParseDocument(BuildPaper());

        // 没有 JSON：一条“未能解析”的占位，不算问题
        await Standin.QueueReplyAsync("论文整体结构完整，但实验部分论证不足。");
        // A reply with no JSON yields one placeholder item that does not count as an issue.
        var item = Assert.Single((await ReviewAsync(paras, null)).ReviewItems);
        Assert.False(item.HasIssues);
        Assert.Contains("未能解析出结构化结果", item.Comment);

        // JSON 无法解析：整段回复成为一条“综合”意见
        await Standin.QueueReplyAsync("评审意见：{实验部分论证不足}");
        item = Assert.Single((await ReviewAsync(paras, null)).ReviewItems);
        // The braces are present but not valid JSON, so the whole reply becomes one item of type
        // 综合, marked as having issues.
        Assert.Equal(("全文评审", "综合", true, "评审意见：{实验部分论证不足}"), (item.OriginalText, item.IssueType, item.HasIssues, item.Comment));

        // 被截断的 JSON：补齐后保留完整的问题
        await Standin.QueueReplyAsync("{\"issues\":[{\"severity\":\"major\",\"comment\":\"论证不足\",\"paragraphIndices\":[6]},{\"severity\":\"minor\",\"comment\":\"截");
        // Only the complete first issue survives the repair; the cut-off second one is dropped.
        item = Assert.Single((await ReviewAsync(paras, null)).ReviewItems);
        Assert.Equal((6, "重要", "论证不足"), (item.ParagraphIndex, item.IssueType, item.Comment));
        // JSON 前有较长的说明文字时同样补齐
        await Standin.QueueReplyAsync(new string('好', 80) + "\n{\"issues\":[{\"severity\":\"major\",\"comment\":\"论证不足\",\"paragraphIndices\":[6]},{\"severity\":\"minor\",\"comment\":\"截");
        item = Assert.Single((await ReviewAsync(paras, null)).ReviewItems);
        Assert.Equal((6, "重要", "论证不足"), (item.ParagraphIndex, item.IssueType, item.Comment));
    }

    [Fact]
    public async Task AcademicReview_StreamsReportWithScoreAndDecision()
    {
        Standin.UseLlm();
        var path = BuildPaper();
        var text = WordDocumentOperationService.ExtractFullText(path);
        Assert.Contains(Body2, text);

        // Each mode has its own decision wording, which the first message must list.
        foreach (var (mode, decision) in new[] { ("reviewer", "小修后接受"), ("researcher", "需要大修") })
        {
            var request = AcademicReviewService.BuildReviewRequest(text, mode);
            // The paper text is placed in the last message of the request.
            Assert.Contains(text, request.Messages.Last().Content);
            Assert.Contains(decision, request.Messages[0].Content);   // 模板列出页面识别的决定
            Assert.Contains("评分：N/10", request.Messages[0].Content);

            var report = $"## 评分与决定\n评分：7/10\n决定：{decision}";
            await Standin.QueueReplyAsync(report);
            var streamed = "";
            // Chunks delivered to the callback are joined and must equal the queued report.
            var response = await AiProviderFactory.Default.SendStreamingAsync(request, c => streamed += c, CancellationToken.None);
            Assert.True(response.Success, response.ErrorMessage);
            Assert.Equal(report, streamed);
        }
    }

    [Fact]
    public async Task Mcp_PaperAndAcademicReview_ReturnReviewText()
    {
        Standin.UseLlm();
        await Standin.ClearRepliesAsync();   // 替身回显用户消息：即渲染后的提示词
        const string paper = "本文研究卷积神经网络在图像识别中的应用。";

        var review = await new PaperReviewService().ExecuteAsync(paper, "终稿", "");
        Assert.True(review.Success, review.Message);
        // Data is read by reflection because its type is not visible here. The Content string must
        // include the paper text.
        var content = (string)review.Data!.GetType().GetProperty("Content")!.GetValue(review.Data)!;
        Assert.Contains(paper, content);

        await Standin.QueueReplyAsync("## 评分与决定\n评分：8/10\n决定：接受");
        var academic = await new AcademicReviewService().ExecuteAsync(paper, "期刊", "researcher");
        Assert.True(academic.Success, academic.Message);
        // The report property must hold the model reply unchanged.
        Assert.Equal("## 评分与决定\n评分：8/10\n决定：接受", academic.Data!.GetType().GetProperty("report")!.GetValue(academic.Data));

        // 逐项评审（ThesisReviewService / ThesisReviewBase 的 paper_review 模板）：“无问题”不算问题
        await Standin.QueueReplyAsync("无问题");
        // Reviews the single paragraph at index 0 of a one-paragraph list, with an empty
        // FullPaperContext.
        var (item, _) = await new ThesisReviewService().ReviewParagraphWithContext(
            new ParagraphInfo { Text = paper }, new List<ParagraphInfo> { new() { Text = paper } }, 0, "王老师", "standard", "moderate", new FullPaperContext());
        Assert.False(item.HasIssues);
    }
}
