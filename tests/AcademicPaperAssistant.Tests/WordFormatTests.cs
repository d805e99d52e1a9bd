/*
 * Exercises the paper-formatting pipeline end to end against small .docx files built on the fly,
 * in which every run starts as 楷体/Arial at 10.5pt so any applied change shows up. Tests cover
 * paragraph analysis and AI-assisted style mapping, validation before and after formatting,
 * equation handling, the word_format tool, specification parsing from an LLM reply, template JSON
 * round trips, the platform template catalogue, edited rule rows, and missing-font detection.
 * Helpers create a document, reopen it, and read back cloned paragraphs and first-run formatting
 * for assertions. Tests that queue LLM replies or set the API key restore that shared state before
 * finishing.
 */
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.MCP.Tools;
using DocumentFormat.OpenXml.Packaging;
using M = DocumentFormat.OpenXml.Math;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Tests;

public class WordFormatTests
{
    /// <summary>
    /// Loads the bundled default thesis template from the test output directory; the null-forgiving
    /// operator means a failed parse surfaces as a NullReferenceException here rather than a null
    /// spec.
    /// </summary>
    private static PaperFormatSpecification DefaultSpec() => SpecificationParseService.DeserializeTemplateFromJson(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Specifications", "default_thesis.json")))!.Specification;

    /// <summary>每段 (Word 样式, 文字)，文字一律带错误格式：楷体 10.5pt</summary>
    private static string BuildDoc(params (string? Style, string Text)[] paras)
    {
        // Each call gets a fresh directory, so repeated builds never overwrite one another; later
        // tests place their outputs beside this file.
        var path = Path.Combine(Standin.NewDir(), "paper.docx");
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        // Every paragraph gets a ParagraphProperties element even when the style is null, because
        // an empty collection is passed. The equation test relies on this when it inserts after
        // ParagraphProperties. FontSize is in half-points, so "21" is 10.5pt.
        var body = new W.Body(paras.Select(p => new W.Paragraph(
            new W.ParagraphProperties(p.Style == null ? [] : [new W.ParagraphStyleId { Val = p.Style }]),
            new W.Run(new W.RunProperties(new W.RunFonts { EastAsia = "楷体", Ascii = "Arial" }, new W.FontSize { Val = "21" }),
                new W.Text(p.Text)))));
        // Disposing the document at the end of the method writes the package to disk before the
        // path is returned.
        doc.AddMainDocumentPart().Document = new W.Document(body);
        return path;
    }

    private static List<W.Paragraph> Paragraphs(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        // Paragraphs are deep-cloned so they stay usable after the read-only document is disposed.
        return doc.MainDocumentPart!.Document.Body!.Elements<W.Paragraph>().Select(p => (W.Paragraph)p.CloneNode(true)).ToList();
    }

    private static (string? EastAsia, string? Ascii, string? Size) RunFormat(W.Paragraph p)
    {
        // Reads only the first run; a paragraph without runs, or a first run without
        // RunProperties, throws here.
        var rPr = p.Descendants<W.Run>().First().RunProperties!;
        return (rPr.RunFonts?.EastAsia, rPr.RunFonts?.Ascii, rPr.FontSize?.Val);
    }

    [Fact]
    public async Task DefaultSpec_FormatsAbstractHeadingsAndBody_AndValidationClears()
    {
        Standin.UseLlm();
        await Standin.ClearRepliesAsync();
        // Gives the LLM path a key so analysis calls it, and clears the config cache so the new
        // value is read.
        await Standin.SetConfigAsync(new() { ["deepseek_api_key"] = "platform-key" });
        ConfigService.ClearCache();
        // Replies are consumed in order: the first maps paragraph 0, which the rules leave
        // unclassified, to body_text.
        await Standin.QueueReplyAsync("{\"mapping\": {\"0\": \"body_text\"}}");   // 规则未识别的封面行由 AI 归类
        await Standin.QueueReplyAsync("{\"mapping\": {}}");                       // 非正文段落的二次校正
        try
        {
            var src = BuildDoc((null, "本科毕业论文"), (null, "摘要"), (null, "本文研究学位论文的自动排版方法。"),
                (null, ""), (null, "关键词：自动排版；学位论文"), ("Heading1", "第1章 绪论"), ("Heading2", "1.1 研究背景"), (null, "排版规范要求正文使用宋体小四。"));
            var spec = DefaultSpec();

            // Expected keys start at paragraph 1. The empty paragraph 3 is still mapped as
            // body_text at this stage.
            var (analyses, tokens) = await PaperAnalysisService.AnalyzeParagraphsAsync(src, spec);
            Assert.Equal(MappingSource.AI, analyses[0].Source);
            Assert.True(tokens > 0);
            Assert.Equal(new[] { "abstract_title_cn", "abstract_body_cn", "body_text", "keyword_content", "heading1", "heading2", "body_text" },
                analyses.Skip(1).Select(a => a.MappedStyleKey));

            var mapping = analyses.Cast<ParagraphAnalysis>().ToList();
            var before = PaperFormatEngine.ValidateFormat(src, spec, mapping);
            // Paragraphs 0 and 3 carry no violations before formatting, although all text starts
            // in the wrong font.
            Assert.Equal(new[] { 1, 2, 4, 5, 6, 7 }, before.Select(v => v.ParagraphIndex).Distinct().Order());

            var output = Path.Combine(Path.GetDirectoryName(src)!, "formatted.docx");
            await PaperFormatEngine.ApplyFormatAsync(src, output, spec, mapping);
            // After formatting, the same mapping must produce no violations against the output
            // file.
            Assert.Empty(PaperFormatEngine.ValidateFormat(output, spec, mapping));

            var paras = Paragraphs(output);
            // Only the empty paragraph was dropped, so indices shift down by one from here on.
            // Output 4 is the Heading1 line, 5 is Heading2, 6 is the last body paragraph and 1 is
            // the abstract title.
            Assert.Equal(7, paras.Count);   // 空行已被删除
            // Half-point sizes: "32" is 16pt, "28" is 14pt and "24" is 12pt.
            Assert.Equal(("黑体", "Times New Roman", "32"), RunFormat(paras[4]));
            // Spacing values are twentieths of a point, so Before 480 is 24pt. On paragraph 6, a
            // FirstLine of 480 is 24pt, i.e. two 12pt characters.
            Assert.Equal(("480", "360"), (paras[4].ParagraphProperties!.SpacingBetweenLines!.Before?.Value, paras[4].ParagraphProperties!.SpacingBetweenLines!.Line?.Value));
            Assert.Equal(("黑体", "Times New Roman", "28"), RunFormat(paras[5]));
            Assert.Equal(("宋体", "Times New Roman", "24"), RunFormat(paras[6]));
            Assert.Equal(("360", "480"), (paras[6].ParagraphProperties!.SpacingBetweenLines!.Line?.Value, paras[6].ParagraphProperties!.Indentation!.FirstLine?.Value));
            Assert.Equal(W.JustificationValues.Center, paras[1].ParagraphProperties!.Justification!.Val!.Value);
            // 末节（正文）由 body 级分节属性定义，也有页码页脚
            using var doc = WordprocessingDocument.Open(output, false);
            // The body-level SectionProperties is the last element of that type in the body. Its
            // first FooterReference id must resolve to a real footer part.
            var footerRef = doc.MainDocumentPart!.Document.Body!.Elements<W.SectionProperties>().Last().Elements<W.FooterReference>().First();
            Assert.IsType<FooterPart>(doc.MainDocumentPart.GetPartById(footerRef.Id!.Value!));
        }
        finally
        {
            // Runs even on failure, so the cleared key, cache and reply queue cannot leak into
            // other tests.
            await Standin.SetConfigAsync(new() { ["deepseek_api_key"] = "" });
            ConfigService.ClearCache();
            await Standin.ClearRepliesAsync();
        }
    }

    [Fact]
    public async Task TypedContentsEntries_WithChapterPrefix_StayInContents()
    {
        // Paragraph 3 is a typed contents entry that begins like a chapter heading. Paragraph 5 is
        // the real Heading1.
        var src = BuildDoc((null, "摘要"), (null, "本文研究学位论文的自动排版方法。"), (null, "目录"),
            (null, "第1章 绪论......1"), (null, "参考文献......9"), ("Heading1", "第1章 绪论"), (null, "排版规范要求正文使用宋体小四。"));

        var contexts = (await PaperAnalysisService.GetSectionContextsAsync(src)).Select(a => a.SectionContext).ToList();

        // The chapter-like entry stays in the contents context, and only the styled heading and
        // what follows switch to Body.
        Assert.Equal(PaperSectionContext.TableOfContents, contexts[3]);
        Assert.Equal(PaperSectionContext.Body, contexts[5]);
        Assert.Equal(PaperSectionContext.Body, contexts[6]);
    }

    [Fact]
    public async Task Equations_KeepTheirParagraphAndSplitNumber()
    {
        // Paragraph 1 has no text and paragraph 3 holds only the opening part of an equation
        // number.
        var src = BuildDoc((null, "正文一。"), (null, ""), (null, "正文二。"), (null, "(3."));
        // The using block must close before formatting so the edits are saved to the file the
        // engine reads.
        using (var doc = WordprocessingDocument.Open(src, true))
        {
            var ps = doc.MainDocumentPart!.Document.Body!.Elements<W.Paragraph>().ToList();
            // Without this math element the paragraph would be empty, and empty paragraphs are
            // removed during formatting.
            ps[1].AppendChild(new M.OfficeMath(new M.Run(new M.Text("x=1"))));   // 无编号的公式
            // Inserting right after ParagraphProperties puts the formula before the existing "(3."
            // run, giving the order formula, "(3.", "1)".
            ps[3].InsertAfter(new M.OfficeMath(new M.Run(new M.Text("y=2"))), ps[3].ParagraphProperties);
            ps[3].AppendChild(new W.Run(new W.Text("1)")));                       // 编号拆在两个 run 中
        }
        var mapping = new[] { "body_text", "equation", "body_text", "equation" }
            .Select((key, i) => new ParagraphAnalysis { ParagraphIndex = i, MappedStyleKey = key }).ToList();
        var output = Path.Combine(Path.GetDirectoryName(src)!, "formatted.docx");

        await PaperFormatEngine.ApplyFormatAsync(src, output, DefaultSpec(), mapping);

        var paras = Paragraphs(output);
        // Four paragraphs remain: the text-less paragraph survives because it carries an equation.
        Assert.Equal(4, paras.Count);
        Assert.Single(paras[1].Descendants<M.OfficeMath>());
        Assert.Single(paras[3].Descendants<M.OfficeMath>());
        // Concatenating all text nodes checks that the number split over two runs still reads
        // "(3.1)" at the end of the paragraph.
        Assert.EndsWith("(3.1)", string.Concat(paras[3].Descendants<W.Text>().Select(t => t.Text)));
    }

    [Fact]
    public async Task WordFormatTool_FormatsWithTemplateOrDefaultSpec()
    {
        ToolRegistry.Initialize();
        var src = BuildDoc(("Heading1", "第1章 绪论"), (null, "正文段落。"));
        var template = Path.Combine(Path.GetDirectoryName(src)!, "bare_spec.json");
        // The bare spec sets only a Heading1 font, with no body rules.
        File.WriteAllText(template, JsonSerializer.Serialize(new PaperFormatSpecification
        {
            Name = "裸规范",
            Fonts = { Heading1 = new FontSpec { FontName = "仿宋", FontSize = 18 } }
        }));
        var custom = Path.Combine(Path.GetDirectoryName(src)!, "custom.docx");

        var withTemplate = await ToolRegistry.CallAsync("word_format",
            new() { ["sourcePath"] = src, ["outputPath"] = custom, ["templatePath"] = template });   // 命名参数不按位置顺序
        var withDefault = await ToolRegistry.CallAsync("word_format",
            new() { ["templatePath"] = "", ["sourcePath"] = src, ["outputPath"] = "" });

        Assert.True(withTemplate.Success && withDefault.Success, withTemplate.Message + withDefault.Message);
        // 18pt becomes "36" half-points. The western font comes out as Times New Roman even though
        // the template names only the Chinese font.
        Assert.Equal(("仿宋", "Times New Roman", "36"), RunFormat(Paragraphs(custom)[0]));
        Assert.Equal(("楷体", "Arial", "21"), RunFormat(Paragraphs(custom)[1]));   // 规范未规定正文，保持原样
        var formatted = Paragraphs(src.Replace(".docx", "_formatted.docx"));
        Assert.Equal(("黑体", "Times New Roman", "32"), RunFormat(formatted[0]));
        Assert.Equal(("宋体", "Times New Roman", "24"), RunFormat(formatted[1]));
    }

    [Fact]
    public async Task ParseSpecDocument_ReadsLlmReply_AndTemplateJsonRoundTrips()
    {
        Standin.UseLlm();
        await Standin.ClearRepliesAsync();
        var template = BuildDoc((null, "一、正文：仿宋小四号，1.5 倍行距，首行缩进 2 字符。"), (null, "二、摘要标题：黑体三号居中。"));
        // The reply is wrapped in a json code fence, so parsing has to pull the object out of it.
        await Standin.QueueReplyAsync("```json\n{\"Category\": \"本科\", \"Fonts\": {\"BodyText\": {\"FontName\": \"仿宋\", \"FontSize\": 12, \"FontSizeName\": \"小四\"}}," +
            " \"Styles\": {\"abstract_title_cn\": {\"Font\": {\"FontName\": \"黑体\", \"FontSize\": 16, \"Alignment\": \"Center\"}}}}\n```");

        var (spec, tokens) = await SpecificationParseService.ParseSpecDocumentAsync(template, null, CancellationToken.None);

        Assert.True(tokens > 0);
        // "paper" matches the stem of the file BuildDoc creates.
        Assert.Equal("paper", spec.Name);
        var map = spec.BuildStyleMap();
        // The map holds both abstract body keys even though the reply defined only body text and
        // the abstract title.
        Assert.Equal(new[] { "body_text", "abstract_title_cn", "abstract_body_cn", "abstract_body_en" }.Order(), map.Keys.Order());
        Assert.Equal(("仿宋", 12.0), (map["body_text"].Font.FontName, map["body_text"].Font.FontSize));
        Assert.Equal(("黑体", "中文摘要标题"), (map["abstract_title_cn"].Font.FontName, map["abstract_title_cn"].DisplayName));
        var markdown = SpecificationParseService.GenerateSpecMarkdown(spec);
        Assert.Contains("| 正文 | 仿宋 | Times New Roman | 小四（12pt） |", markdown);

        var json = SpecificationParseService.SerializeTemplateToJson(new FormatTemplateExport { Specification = spec, FormatDescription = markdown });
        var back = SpecificationParseService.DeserializeTemplateFromJson(json)!;
        // Serializing the deserialized export must reproduce the identical string.
        Assert.Equal(json, SpecificationParseService.SerializeTemplateToJson(back));
        // A bare specification, not wrapped in an export object, still deserializes and keeps its
        // Category.
        Assert.Equal("本科", SpecificationParseService.DeserializeTemplateFromJson(JsonSerializer.Serialize(spec))!.Specification.Category);
        Assert.Null(SpecificationParseService.DeserializeTemplateFromJson("不是 JSON"));

        await Standin.QueueReplyAsync("抱歉，无法从文档中识别格式要求。");
        // A reply with no JSON in it makes parsing throw rather than return an empty spec.
        await Assert.ThrowsAsync<InvalidOperationException>(() => SpecificationParseService.ParseSpecDocumentAsync(template, null, CancellationToken.None));
    }

    [Fact]
    public async Task TemplateCatalogue_ListsAndLoadsFromPlatform()
    {
        var list = await FormatTemplateService.GetTemplateListAsync();
        // Exactly one catalogue entry has id 101.
        var item = Assert.Single(list, t => t.Id == 101);
        Assert.Equal(("示例理工大学本科毕业论文", "本科"), (item.Name, item.Category));

        var export = await FormatTemplateService.GetTemplateAsync(item.Id);
        Assert.Equal(item.Name, export!.Specification.Name);
        var body = export.Specification.BuildStyleMap()["body_text"];
        // "Exact" spacing of 400 twips fixes lines at 20pt.
        Assert.Equal(("仿宋", "Exact", 400), (body.Font.FontName, body.LineSpacingType, body.LineSpacingTwips));

        // An unknown id surfaces as a BackendApiException carrying the backend's message.
        var ex = await Assert.ThrowsAsync<BackendApiException>(() => FormatTemplateService.GetTemplateAsync(999));
        Assert.Equal("模板不存在", ex.Message);
    }

    [Fact]
    public void EditedRuleRows_AreWrittenBackToSpec_AndSavedSpecLoads()
    {
        var spec = DefaultSpec();
        var rows = spec.BuildStyleMap().Select(kv => EditableRuleRow.FromStyle(kv.Key, kv.Value)).ToList();
        var h1 = rows.Single(r => r.StyleKey == StyleKeys.Heading1);
        (h1.FontNameCN, h1.FontSizeLabel, h1.SpaceBefore, h1.LineSpacing) = ("楷体", "小二", "30pt", "2×");
        rows.Single(r => r.StyleKey == StyleKeys.KeywordContent).FontNameCN = "仿宋";

        // Every row is written back, including the unchanged ones, so body_text must come through
        // with its original values.
        foreach (var row in rows) row.ApplyToSpec(spec);

        var map = spec.BuildStyleMap();
        Assert.Equal(("楷体", 18.0, 30.0, 2.0), (map["heading1"].Font.FontName, map["heading1"].Font.FontSize, map["heading1"].SpacingBefore, map["heading1"].LineSpacingValue));
        Assert.Equal(("宋体", 12.0, 2.0), (map["body_text"].Font.FontName, map["body_text"].Font.FontSize, map["body_text"].FirstLineIndentChars));
        Assert.Equal("仿宋", spec.Fonts.KeywordContent.FontName);   // 引擎排关键词时读取 Fonts

        var manager = new PaperSpecificationManager();
        manager.SaveSpecification(spec);
        // Only specs saved under the test data directory are considered, which excludes bundled
        // ones.
        var saved = Assert.Single(manager.ListAvailableSpecs(), i => i.FilePath.StartsWith(Standin.DataDir));
        Assert.Equal("楷体", manager.LoadSpecification(saved.FilePath).BuildStyleMap()["heading1"].Font.FontName);
    }

    [Fact]
    public void DetectMissingFonts_ReportsSpecFontsNotInstalled()
    {
        // Uses the per-user Windows fonts folder under local application data, created if absent.
        var fontDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
        Directory.CreateDirectory(fontDir);
        File.WriteAllBytes(Path.Combine(fontDir, "testsong.ttf"), FontWithNames("测试宋体", "TestSong"));
        var spec = new PaperFormatSpecification
        {
            Fonts =
            {
                BodyText = new FontSpec { FontName = "测试宋体", FontNameWestern = "TestSong" },
                Heading1 = new FontSpec { FontName = "未安装的标题体", FontNameWestern = "TestSong" }
            }
        };

        // Only the heading's Chinese name is missing; the expected tuple repeats that name in all
        // three positions.
        Assert.Equal(new[] { ("未安装的标题体", "未安装的标题体", "未安装的标题体") }, SpecificationParseService.DetectMissingFonts(spec));
    }

    /// <summary>只含 name 表（字体族名）的最小 TrueType 文件</summary>
    private static byte[] FontWithNames(params string[] familyNames)
    {
        // Names are stored as UTF-16 big-endian, two bytes per character: "测试宋体" takes 8 bytes and
        // "TestSong" 16.
        var strings = familyNames.Select(Encoding.BigEndianUnicode.GetBytes).ToList();
        using var ms = new MemoryStream();
        void U16(int v) { ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
        void U32(uint v) { U16((int)(v >> 16)); U16((int)(v & 0xFFFF)); }
        // The font header is 12 bytes and the single table record is 16, which is why the table
        // offset written next is 28.
        U32(0x00010000); U16(1); U16(0); U16(0); U16(0);
        U32(0x6E616D65); U32(0); U32(28); U32(0);
        // String storage starts after the 6-byte table header plus 12 bytes per record. With two
        // names that is 6 + 24 = 30.
        U16(0); U16(strings.Count); U16(6 + strings.Count * 12);
        int offset = 0;
        // Offsets accumulate per string. For the two names used here the first record gets offset
        // 0 and the second gets offset 8.
        foreach (var s in strings) { U16(3); U16(1); U16(0x804); U16(1); U16(s.Length); U16(offset); offset += s.Length; }
        strings.ForEach(s => ms.Write(s));
        return ms.ToArray();
    }
}
