using AcademicPaperAssistant.Services.Features;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Tests;

public class TableConvertTests
{
    [Fact]
    public async Task MarkdownTable_IsExportedAsWordTable()
    {
        var output = Path.Combine(Standin.NewDir(), "table.docx");
        var markdown = "| 指标 | 数值 |\n| --- | --- |\n| 样本量 | 120 |\n| 准确率 | 0.93 |";

        var result = await new TableConvertService().ExecuteAsync(markdown, output, 0);

        Assert.True(result.Success, result.Message);
        using var doc = WordprocessingDocument.Open(output, false);
        var table = Assert.Single(doc.MainDocumentPart!.Document.Body!.Elements<W.Table>());
        var rows = table.Elements<W.TableRow>().Select(r => r.Elements<W.TableCell>().Select(c => c.InnerText).ToArray()).ToList();
        Assert.Equal(new[] { "指标", "数值" }, rows[0]);
        Assert.Equal(new[] { "准确率", "0.93" }, rows[2]);
    }
}
