/*
 * Exercises the Markdown-to-Word pipeline end to end on real .docx files. MarkdownToWordService
 * writes the document first, then WordFormulaReplacementService reopens it and swaps LaTeX sources
 * for the OMML supplied in its dictionary, so the two calls must run in that order. The tests read
 * the result back with the Open XML SDK and check headings, styles, inline and block formulas,
 * lists, tables, cached Mermaid images and blank-line handling. They also cover the HTML preview
 * and the file-based ExecuteAsync entry point.
 */
using System.Buffers.Binary;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;
using DocumentFormat.OpenXml.Packaging;
using M = DocumentFormat.OpenXml.Math;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Tests;

public class MarkdownTests
{
    /// <summary>
    /// Builds a minimal OMML fragment with a single run, so the InnerText of the inserted m:oMath
    /// equals the text passed in and tests can identify each formula by that text.
    /// </summary>
    private static string Omml(string text) =>
        $"<m:oMath xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\"><m:r><m:t>{text}</m:t></m:r></m:oMath>";

    [Fact]
    public async Task Markdown_IsConvertedToWord_ThenFormulasBecomeOmml()
    {
        // Covers two headings, bold text with an inline formula, a paragraph that starts with a
        // formula, a three-line $$ block, a bullet list and a two-column table.
        var markdown = "# 第一章 绪论\n\n## 1.1 研究背景\n\n本文提出 **加粗结论**，其中 $x^2$ 为变量。\n\n$y$ 为常数。\n\n$$\n\\frac{a}{b}\n$$\n\n" +
                       "- 第一项\n- 第二项\n\n| 指标 | 数值 |\n| --- | --- |\n| 准确率 | 0.93 |\n";
        var path = Path.Combine(Standin.NewDir(), "paper.docx");

        new MarkdownToWordService().ConvertMarkdownToWord(markdown, path, new MarkdownToWordService.ExportOptions());
        // The dictionary keys are the LaTeX sources exactly as they sit between the delimiters, so
        // a formula is replaced only when its source text matches a key.
        await new WordFormulaReplacementService(new Dictionary<string, string> { ["x^2"] = Omml("x2"), ["y"] = Omml("y"), ["\\frac{a}{b}"] = Omml("ab") })
            .ReplaceFormulasInWordAsync(path);

        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart!.Document.Body!;
        var paras = body.Elements<W.Paragraph>().ToList();
        string? Style(W.Paragraph p) => p.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        Assert.Equal("第一章 绪论", Assert.Single(paras, p => Style(p) == "Heading1").InnerText);
        Assert.Equal("1.1 研究背景", Assert.Single(paras, p => Style(p) == "Heading2").InnerText);
        // The Heading1 style definition is checked apart from the paragraphs, because the East
        // Asian font lives on the style rather than on the runs.
        var heading1 = doc.MainDocumentPart.StyleDefinitionsPart!.Styles!.Elements<W.Style>().Single(s => s.StyleId == "Heading1");
        Assert.Equal("黑体", heading1.StyleRunProperties!.RunFonts!.EastAsia!.Value);

        // 行内公式：文字与加粗保留，$x^2$ 处换成 m:oMath；正文首行缩进 2 字符
        var inline = paras.Single(p => p.InnerText.StartsWith("本文提出"));
        // The bold run keeps its text whole, so the formula split must not cut into neighbouring
        // runs.
        Assert.Contains(inline.Descendants<W.Run>(), r => r.RunProperties?.Bold != null && r.InnerText == "加粗结论");
        Assert.Equal("x2", Assert.Single(inline.Descendants<M.OfficeMath>()).InnerText);
        Assert.EndsWith("为变量。", inline.InnerText);
        // FirstLineChars counts hundredths of a character, so 200 is a two-character indent.
        Assert.Equal(200, inline.ParagraphProperties!.Indentation!.FirstLineChars!.Value);
        var leading = paras.Single(p => p.InnerText.EndsWith("为常数。"));
        // When the formula opens the paragraph, the OfficeMath must sit straight after the
        // paragraph properties and before the first text run.
        Assert.Equal(new[] { typeof(W.ParagraphProperties), typeof(M.OfficeMath), typeof(W.Run) }, leading.ChildElements.Select(e => e.GetType()));

        // 块公式：$$ 三段合为一个公式段落
        Assert.IsType<M.OfficeMath>(Assert.Single(paras, p => p.InnerText == "ab").LastChild);
        // No paragraph may keep a stray $, whether from the inline delimiters or from the $$
        // fences.
        Assert.DoesNotContain(paras, p => p.InnerText.Contains('$'));

        // List items come out as plain paragraphs whose text begins with a bullet character and a
        // space.
        Assert.Contains(paras, p => p.InnerText == "• 第一项");
        var table = Assert.Single(body.Elements<W.Table>());
        // Each row is flattened to its cell texts joined by "|", so the header row and the data
        // row are compared in order.
        Assert.Equal(new[] { "指标|数值", "准确率|0.93" },
            table.Elements<W.TableRow>().Select(r => string.Join("|", r.Elements<W.TableCell>().Select(c => c.InnerText))));
        var borders = table.GetFirstChild<W.TableProperties>()!.TableBorders!;
        // The top border is single and the inside vertical lines are none, so the table has
        // horizontal rules only.
        Assert.Equal(W.BorderValues.Single, borders.TopBorder!.Val!.Value);
        Assert.Equal(W.BorderValues.None, borders.InsideVerticalBorder!.Val!.Value);
    }

    [Fact]
    public async Task InlineFormulas_DollarAndParenthesis_BothBecomeOmml()
    {
        var path = Path.Combine(Standin.NewDir(), "inline.docx");
        // Both the $...$ and \(...\) inline delimiters appear in one sentence and must resolve
        // through the same dictionary lookup.
        new MarkdownToWordService().ConvertMarkdownToWord("已知 $a^2$ 成立，设 \\(b_1\\) 为变量。", path, new MarkdownToWordService.ExportOptions());
        await new WordFormulaReplacementService(new Dictionary<string, string> { ["a^2"] = Omml("a2"), ["b_1"] = Omml("b1") })
            .ReplaceFormulasInWordAsync(path);

        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart!.Document.Body!;
        Assert.Equal(new[] { "a2", "b1" }, body.Descendants<M.OfficeMath>().Select(m => m.InnerText));
        Assert.DoesNotContain("\\(", body.InnerText);
        // Checking "(b_1)" as well makes sure the parentheses of the \( \) pair were removed along
        // with the backslashes.
        Assert.DoesNotContain("(b_1)", body.InnerText);
    }

    [Fact]
    public void MermaidBlocks_UseCachedImage_ElseStayCode_AndBlankLinesFollowTheOption()
    {
        // A 40-byte buffer with only offsets 16 and 20 filled, which are the width and height
        // fields of a PNG header; all other bytes stay zero.
        var png = new byte[40];
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), 200);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(20), 100);
        // Only the first diagram's source is in the image cache; the second must stay as code
        // text. Three blank lines separate the two blocks.
        var markdown = "```mermaid\ngraph TD\n  A-->B\n```\n\n\n\n```mermaid\ngraph LR\n  C-->D\n```\n";

        foreach (var removeBlankLines in new[] { true, false })
        {
            var path = Path.Combine(Standin.NewDir(), "mermaid.docx");
            // The cache key is the diagram body without the fence lines and without a trailing
            // newline.
            new MarkdownToWordService(new Dictionary<string, byte[]> { ["graph TD\n  A-->B"] = png })
                .ConvertMarkdownToWord(markdown, path, new MarkdownToWordService.ExportOptions { RemoveExtraBlankLines = removeBlankLines });

            using var doc = WordprocessingDocument.Open(path, false);
            var image = Assert.Single(doc.MainDocumentPart!.ImageParts);
            // The image part must hold the cached bytes unchanged, so its length equals the
            // buffer's.
            using (var stream = image.GetStream()) Assert.Equal(png.Length, stream.Length);
            var extent = Assert.Single(doc.MainDocumentPart.Document.Body!.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>());
            // 9525 EMU make one pixel, so the drawing is expected to be 100 pixels wide, which
            // differs from the 200 written at offset 16.
            Assert.Equal(100 * 9525L, extent.Cx!.Value);
            var texts = doc.MainDocumentPart.Document.Body!.Elements<W.Paragraph>().Select(p => p.InnerText).ToList();
            Assert.Equal(new[] { "graph LR", "  C-->D" }, texts.Where(t => t.Length > 0));
            // The minus one discounts an empty-text paragraph that is there in both runs; beyond
            // it, the extra blank lines add two empty paragraphs only when RemoveExtraBlankLines
            // is false.
            Assert.Equal(removeBlankLines ? 0 : 2, texts.Count(t => t.Length == 0) - 1);
        }
    }

    [Fact]
    public void Preview_KeepsDollarSignsInsideCode()
    {
        // MathJax is turned off, and the $ signs sit inside a fenced bash block, so the renderer
        // must leave them as literal text.
        var html = AcademicPaperAssistant.Helpers.MarkdownPreviewRenderer.ConvertToHtml("```bash\necho $HOME and $PATH\n```", includeMathJax: false);
        Assert.Contains("echo $HOME and $PATH", html);
    }

    [Fact]
    public async Task ExecuteAsync_ReadsInputPath_AddsTitle_AndRejectsMissingInput()
    {
        var dir = Standin.NewDir();
        var input = Path.Combine(dir, "in.md");
        await File.WriteAllTextAsync(input, "正文内容");
        var output = Path.Combine(dir, "out.docx");
        var service = new MarkdownToWordService();

        // With empty content and an input path, the Markdown is read from the file, and the title
        // is put in front as its own paragraph.
        var result = await service.ExecuteAsync("", output, "实验报告", input);

        Assert.True(result.Success, result.Message);
        using (var doc = WordprocessingDocument.Open(output, false))
        {
            var paras = doc.MainDocumentPart!.Document.Body!.Elements<W.Paragraph>().ToList();
            // The title paragraph comes first and uses the Heading1 style.
            Assert.Equal("Heading1", paras[0].ParagraphProperties!.ParagraphStyleId!.Val!.Value);
            Assert.Equal(new[] { "实验报告", "正文内容" }, paras.Select(p => p.InnerText));
        }
        // A missing input file fails even though an output path is given.
        Assert.False((await service.ExecuteAsync("", output, "", Path.Combine(dir, "missing.md"))).Success);
        // Whitespace-only content with no input path also fails.
        Assert.False((await service.ExecuteAsync("  ", output)).Success);
    }
}
