/*
 * Checks table conversion. A Markdown table and the same data as CSV must parse to identical
 * headers and rows. The CSV exported with style index 1 must become a Word table with three-line
 * borders, checked both at table level and on the first cell of each row.
 */
using AcademicPaperAssistant.Services.Features;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Tests;

public class TableConvertTests
{
    private const string Markdown = "| 指标 | 数值 |\n| --- | --- |\n| 样本量 | 120 |\n| 准确率 | 0.93 |";
    private const string Csv = "指标,数值\n样本量,120\n准确率,0.93";

    [Fact]
    public void MarkdownAndCsvTables_ParseToTheSameCells()
    {
        // The same parser also takes the CSV. Rows exclude the header and the Markdown separator
        // line, so Rows[1] is the 准确率 row.
        var markdown = TableConvertService.ParseMarkdownTableWithMeta(Markdown);
        var csv = TableConvertService.ParseMarkdownTableWithMeta(Csv);

        Assert.Equal(new[] { "指标", "数值" }, markdown.Headers);
        Assert.Equal(new[] { "准确率", "0.93" }, markdown.Rows[1]);
        Assert.Equal(markdown.Headers, csv.Headers);
        Assert.Equal(markdown.Rows, csv.Rows);
        // 逗号后带空格的 CSV 仍按逗号分列；空格分隔的数值里可有千分位逗号
        var spacedCsv = TableConvertService.ParseMarkdownTableWithMeta("指标, 数值\n样本 量, 120");
        Assert.Equal(new[] { "样本 量", "120" }, spacedCsv.Rows[0]);
        var spaced = TableConvertService.ParseMarkdownTableWithMeta("指标 数值\n样本量 1,200");
        Assert.Equal(new[] { "样本量", "1,200" }, spaced.Rows[0]);
    }

    [Fact]
    public async Task Table_IsExportedAsThreeLineWordTable()
    {
        var output = Path.Combine(Standin.NewDir(), "table.docx");

        var result = await new TableConvertService().ExecuteAsync(Csv, output, 1);   // 02 三线表（学术）

        Assert.True(result.Success, result.Message);
        using var doc = WordprocessingDocument.Open(output, false);
        // Assert.Single also checks that the export writes exactly one table into the body.
        var table = Assert.Single(doc.MainDocumentPart!.Document.Body!.Elements<W.Table>());
        var rows = table.Elements<W.TableRow>().ToList();
        Assert.Equal(new[] { "指标", "数值" }, rows[0].Elements<W.TableCell>().Select(c => c.InnerText));
        Assert.Equal(new[] { "准确率", "0.93" }, rows[2].Elements<W.TableCell>().Select(c => c.InnerText));

        // 三线表：表格上下边线 + 表头下边线，没有竖线和内部横线
        var borders = table.GetFirstChild<W.TableProperties>()!.GetFirstChild<W.TableBorders>()!;
        Assert.Equal(W.BorderValues.Single, borders.TopBorder!.Val!.Value);
        Assert.Equal(W.BorderValues.Single, borders.BottomBorder!.Val!.Value);
        Assert.All(new W.BorderType[] { borders.LeftBorder!, borders.RightBorder!, borders.InsideHorizontalBorder!, borders.InsideVerticalBorder! },
            b => Assert.Equal(W.BorderValues.None, b.Val!.Value));
        // Reads the first cell's bottom border, or null when any level of the chain is absent. The
        // header row and the last row are expected to have a single bottom line and the middle row
        // none.
        W.BorderValues? CellBottom(W.TableRow row) => row.Elements<W.TableCell>().First().TableCellProperties?.TableCellBorders?.BottomBorder?.Val?.Value;
        Assert.Equal(W.BorderValues.Single, CellBottom(rows[0]));
        Assert.Null(CellBottom(rows[1]));
        Assert.Equal(W.BorderValues.Single, CellBottom(rows[2]));
        // 单元格边框按架构顺序写在底纹、边距之前
        Assert.All(new[] { rows[0], rows[2] }, r => Assert.IsType<W.TableCellBorders>(r.Elements<W.TableCell>().First().TableCellProperties!.FirstChild));
    }
}
