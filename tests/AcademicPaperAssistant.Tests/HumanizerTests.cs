using System.Text.Json;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Prompt;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Tests;

public class HumanizerTests
{
    /// <summary>
    /// The AI sample is split in two so the document test can put the parts in separate paragraphs
    /// with an empty paragraph between them.
    /// </summary>
    private const string AiPart1 = "随着人工智能技术的不断发展，深度学习在图像识别领域发挥着至关重要的作用。首先，卷积神经网络能够有效提升特征提取的精度。其次，注意力机制进一步增强了模型的表达能力。";
    /// <summary>
    /// Holds the phrases 值得注意的是 and 综上所述, which the assertions below expect AutoFix to remove.
    /// </summary>
    private const string AiPart2 = "此外，值得注意的是，迁移学习为小样本场景提供了有力支撑。综上所述，本研究具有重要的理论意义和现实意义。";
    private const string AiText = AiPart1 + AiPart2;
    /// <summary>
    /// Concrete, plain text that must score below the threshold of 40. Placed in the second
    /// chapter, it keeps that section from being picked for rewriting.
    /// </summary>
    private const string PlainText = "我们在三所中学收集了二百份问卷。回收率不高，只有六成。数据里缺项不少，逐条核对后删掉了十九份，剩下的样本里男生略多于女生；初三学生偏少，因为那几周正赶上模拟考试。";

    [Fact]
    public void Analyzer_ScoresStockPhrasesAbovePlainText_AndAutoFixRemovesThem()
    {
        var ai = AiPatternAnalyzer.Analyze(AiText);
        var plain = AiPatternAnalyzer.Analyze(PlainText);

        // 页面默认阈值 40：AI 文本应被选中改写，朴素文本不应
        Assert.True(ai.Score >= 40, ai.Summary);
        Assert.True(plain.Score < 40, plain.Summary);
        Assert.Contains(ai.Findings, f => f.Matches.Contains("综上所述"));
        // The prompt hint built from the findings must name the matched phrase, so the model is
        // told what to avoid.
        Assert.Contains("综上所述", AiPatternAnalyzer.BuildPromptInjection(ai));

        // AutoFix removes both stock phrases, records which it changed, and its output must score
        // lower than the original.
        var fix = AiPatternAnalyzer.AutoFix(AiText);
        Assert.DoesNotContain("综上所述", fix.Text);
        Assert.DoesNotContain("值得注意的是", fix.Text);
        Assert.Contains(fix.Fixes, f => f.Contains("综上所述"));
        Assert.True(AiPatternAnalyzer.Analyze(fix.Text).Score < ai.Score);
    }

    [Fact]
    public async Task DocumentMode_RewritesHighScoreSection_AndExportsIt_TocAndNumberedHeadingsUnchanged()
    {
        Standin.UseLlm();
        await Standin.ClearRepliesAsync();
        var dir = Standin.NewDir();
        // 章标题由 Word 编号（lvlText "第%1章"，chineseCounting），Run 文本只有"绪论"
        static W.Paragraph Chapter(string text)
        {
            // The run holds only "绪论". The number comes from the numbering properties added below,
            // so the expected heading "第一章绪论" depends on the numbering definitions added after the
            // build.
            var p = TestDocx.Para(text, "Heading1");
            p.ParagraphProperties!.Append(new W.NumberingProperties(new W.NumberingLevelReference { Val = 0 }, new W.NumberingId { Val = 1 }));
            return p;
        }
        // Body order: abstract heading and text, chapter one with the two AI parts around an empty
        // paragraph, chapter two with plain text, then references.
        var src = TestDocx.Build(Path.Combine(dir, "paper.docx"),
            TestDocx.Para("摘要"), TestDocx.Para("本文研究小样本图像识别。"),
            Chapter("绪论"), TestDocx.Para(AiPart1), TestDocx.Para(""), TestDocx.Para(AiPart2),
            Chapter("数据"), TestDocx.Para(PlainText),
            TestDocx.Para("参考文献"), TestDocx.Para("[1] 张三. 图像识别[J]. 2020."));
        using (var doc = WordprocessingDocument.Open(src, true))
        {
            // 目录内容控件（w:sdt）放在摘要之后
            doc.MainDocumentPart!.Document!.Body!.InsertAt(new W.SdtBlock(new W.SdtContentBlock(
                TestDocx.Para("目录"), TestDocx.Para("第一章 绪论 1"), TestDocx.Para("第二章 数据 2"))), 2);
            // Level 0 uses Chinese counting with "第%1章", so numbering instance 1 renders the
            // chapters as 第一章 and 第二章.
            doc.MainDocumentPart.AddNewPart<NumberingDefinitionsPart>().Numbering = new W.Numbering(
                new W.AbstractNum(new W.Level(new W.NumberingFormat { Val = W.NumberFormatValues.ChineseCounting }, new W.LevelText { Val = "第%1章" }) { LevelIndex = 0 }) { AbstractNumberId = 0 },
                new W.NumberingInstance(new W.AbstractNumId { Val = 0 }) { NumberID = 1 });
        }

        // 与 AiHumanizerPage 相同的流程：解析 → 分节 → 评分 → 高分节改写 → 映射回段落 → 复评 → 导出
        var parsed = AiHumanizerService.ExtractParagraphsOnly(src);
        var sections = await SectionHumanizerService.ExtractSectionsAsync(src, parsed);
        var body = sections.Where(s => s.IsBodyContent).ToList();
        // The headings include the rendered chapter number without a space. The table of contents
        // inside the content control does not count as a body section.
        Assert.Equal(new[] { "第一章绪论", "第二章数据" }, body.Select(s => s.Heading));
        SectionHumanizerService.AnalyzeSections(body);
        // Only the chapter holding the AI text reaches 40; the plain-text chapter stays below.
        var section = Assert.Single(body, s => s.AiScore >= 40);
        Assert.Equal("第一章绪论", section.Heading);

        // The reply starts with the section heading in 【】 and then one line per rewritten
        // paragraph. In the export the heading line is not written into any paragraph, and the
        // empty paragraph stays empty.
        await Standin.QueueReplyAsync("【第一章绪论】\n深度学习已是图像识别的常用方法，卷积网络负责提取特征。\n迁移学习让小样本任务也能训练出可用的模型。");
        var result = await SectionHumanizerService.HumanizeSectionAsync(section, HumanizeIntensity.Medium, HumanizeStyle.Academic);
        Assert.True(result.Success, result.ErrorMessage);
        var mapped = SectionHumanizerService.MapSectionToParagraphs(result.HumanizedText, section.Paragraphs);
        // Export takes rewritten text from TranslatedText on the parsed paragraphs. Each mapped
        // line goes to the paragraph whose ParagraphIndex the section recorded.
        for (int i = 0; i < mapped.Count; i++)
            parsed[section.Paragraphs[i].ParagraphIndex].TranslatedText = mapped[i];
        Assert.True(AiPatternAnalyzer.Analyze(result.HumanizedText).Score < section.AiScore);

        var dst = Path.Combine(dir, "out.docx");
        await AiHumanizerService.ExportHumanizedDocumentAsync(src, dst, parsed);
        // The table-of-contents entries and the chapter headings' run text ("绪论", "数据") must come
        // out unchanged, and chapter two is not rewritten.
        Assert.Equal(new[] { "摘要", "本文研究小样本图像识别。", "目录", "第一章 绪论 1", "第二章 数据 2", "绪论",
                "深度学习已是图像识别的常用方法，卷积网络负责提取特征。", "", "迁移学习让小样本任务也能训练出可用的模型。", "数据", PlainText,
                "参考文献", "[1] 张三. 图像识别[J]. 2020." }, TestDocx.Texts(dst));
    }

    /// <summary>
    /// The plain "第一章 绪论" has no numbering, so the Word numbers run 方法 = 1, 模型 = 1.1, 实验 = 2, 数据集 =
    /// 2.1. The level-2 count restarts under each level-1 heading.
    /// </summary>
    [Fact]
    public async Task DocumentMode_BodyWithoutHeadingStyles_IsBodyContent_AndSubNumberingRestartsPerChapter()
    {
        // 正文章标题没有标题样式，紧跟在摘要之后；节号由 Word 多级编号（%1 / %1.%2）给出
        static W.Paragraph Numbered(string text, int level)
        {
            var p = TestDocx.Para(text, level == 0 ? "Heading1" : "Heading2");
            p.ParagraphProperties!.Append(new W.NumberingProperties(new W.NumberingLevelReference { Val = level }, new W.NumberingId { Val = 1 }));
            return p;
        }
        var src = TestDocx.Build(Path.Combine(Standin.NewDir(), "paper.docx"),
            TestDocx.Para("摘要"), TestDocx.Para("本文研究小样本图像识别。"), TestDocx.Para("第一章 绪论"), TestDocx.Para(AiPart1),
            Numbered("方法", 0), Numbered("模型", 1), Numbered("实验", 0), Numbered("数据集", 1));
        using (var doc = WordprocessingDocument.Open(src, true))
            doc.MainDocumentPart!.AddNewPart<NumberingDefinitionsPart>().Numbering = new W.Numbering(
                new W.AbstractNum(
                    new W.Level(new W.NumberingFormat { Val = W.NumberFormatValues.Decimal }, new W.LevelText { Val = "%1" }) { LevelIndex = 0 },
                    new W.Level(new W.NumberingFormat { Val = W.NumberFormatValues.Decimal }, new W.LevelText { Val = "%1.%2" }) { LevelIndex = 1 }) { AbstractNumberId = 0 },
                new W.NumberingInstance(new W.AbstractNumId { Val = 0 }) { NumberID = 1 });

        var sections = await SectionHumanizerService.ExtractSectionsAsync(src, AiHumanizerService.ExtractParagraphsOnly(src));

        // The AI paragraph under a heading without a heading style must still land in a body
        // section, so it can be scored.
        Assert.Contains(sections, s => s.IsBodyContent && s.Paragraphs.Any(p => p.Text == AiPart1));
        // The last section's heading must be "2.1数据集", not 2.2; this shows the sub-number
        // restarted when the second chapter began.
        Assert.Equal("2.1数据集", sections.Last().Heading);
    }

    [Fact]
    public async Task TextMode_UsesTemplateWithAutoFixAndHints_HeadingFallsBackWhenTooLong()
    {
        Standin.UseLlm();
        await Standin.ClearRepliesAsync();

        // MCP ai_humanizer：无排队回复时替身回显提示词，可见所用模板与送出的文本
        var r = await new AiHumanizerService().ExecuteAsync(AiText, "strong", "colloquial");
        Assert.True(r.Success, r.Message);
        var data = JsonSerializer.SerializeToElement(r.Data);
        // The reported score must equal the analyzer's score on the original, not on the
        // auto-fixed text.
        Assert.Equal(AiPatternAnalyzer.Analyze(AiText).Score, data.GetProperty("aiScore").GetInt32());
        var prompt = data.GetProperty("humanized").GetString()!;
        // "深度改写" should come from the strong template and "自然口语化" from the colloquial style.
        Assert.Contains("深度改写", prompt);
        Assert.Contains("自然口语化", prompt);
        Assert.Contains("【AI痕迹检测】", prompt);
        // Everything after the last "原文：" (3 characters, hence +3) is the text actually sent. It
        // keeps the content but has already lost the auto-fixed phrase.
        var sent = prompt[(prompt.LastIndexOf("原文：") + 3)..];
        Assert.Contains("迁移学习", sent);
        Assert.DoesNotContain("值得注意的是", sent);

        // A short rewrite of the heading is accepted. The long reply below is expected to be
        // rejected, leaving the original heading.
        await Standin.QueueReplyAsync("绪论与研究背景");
        Assert.Equal("绪论与研究背景", (await AiHumanizerService.HumanizeHeadingAsync("第一章 绪论")).HumanizedText);
        await Standin.QueueReplyAsync("关于本研究的背景、意义以及全文结构安排的详细说明");
        Assert.Equal("第一章 绪论", (await AiHumanizerService.HumanizeHeadingAsync("第一章 绪论")).HumanizedText);

        // Three intensities times two styles plus the merge template give seven templates, and
        // each must validate.
        foreach (var name in new[] { "light", "medium", "strong" }.SelectMany(i => new[] { $"humanize_{i}_academic", $"humanize_{i}_colloquial" }).Append("humanize_merge"))
            Assert.True(TemplateManager.ValidateTemplate(name, out var error), error);
        // 改写请求失败：MCP 结果为失败并带上错误
        AiProviderFactory.Register(new CustomOpenAiProvider(Standin.Url + "/missing/v1", "", "local-model"), isDefault: true);
        try
        {
            var failed = await new AiHumanizerService().ExecuteAsync(AiText, "medium", "academic");
            Assert.False(failed.Success);
            Assert.Contains("处理失败", failed.Message);
        }
        finally
        {
            Standin.UseLlm();
        }
    }
}

/// <summary>测试里构建与读取 .docx</summary>
internal static class TestDocx
{
    /// <summary>
    /// Empty text gives a paragraph with no run, which is how the tests build empty paragraphs.
    /// Callers that append to ParagraphProperties must pass a style, because properties are only
    /// created then.
    /// </summary>
    public static W.Paragraph Para(string text, string? style = null, W.RunProperties? props = null)
    {
        var p = new W.Paragraph();
        if (style != null) p.Append(new W.ParagraphProperties(new W.ParagraphStyleId { Val = style }));
        if (text.Length > 0) p.Append(new W.Run(props ?? new W.RunProperties(), new W.Text(text)));
        return p;
    }

    /// <summary>
    /// Returns the path so a test can build a file and keep its location in one expression.
    /// </summary>
    public static string Build(string path, params W.Paragraph[] paragraphs)
    {
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(paragraphs));
        return path;
    }

    /// <summary>全部段落文本（含内容控件内的段落）</summary>
    public static List<string> Texts(string path)
    {
        // Descendants also reaches paragraphs inside content controls, and InnerText joins the
        // runs. Numbering that Word renders is therefore not part of the text.
        using var doc = WordprocessingDocument.Open(path, false);
        return doc.MainDocumentPart!.Document!.Body!.Descendants<W.Paragraph>().Select(p => p.InnerText).ToList();
    }

    /// <summary>
    /// Elements takes only direct body children, skipping paragraphs inside content controls. The
    /// clones stay usable after the document is closed.
    /// </summary>
    public static List<W.Paragraph> Paragraphs(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        return doc.MainDocumentPart!.Document!.Body!.Elements<W.Paragraph>().Select(p => (W.Paragraph)p.CloneNode(true)).ToList();
    }
}
