/*
 * Turns pasted table text into a list of column headers and data rows, and can optionally write
 * them into a new Word document as a formatted table. ExecuteAsync reads positional parameters and
 * passes the text to ParseMarkdownTableWithMeta. That parser uses pipe-delimited Markdown mode
 * when any line starts with "|"; otherwise DetectDelimiter picks a tab, comma or space, and
 * SplitDelimitedRow splits each line with it. When an output path is given, ExportToWord builds
 * the table borders from the chosen TableStyle and makes every cell through CreateCell, which
 * applies shading, header borders, margins, bold and colour. The helpers are static and keep no
 * state between calls.
 */
using AcademicPaperAssistant.Helpers;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.IO;
using System.Text.RegularExpressions;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 表格格式转换（Excel/TXT → Word三线表）- 标准 Markdown 表格
/// </summary>
public class TableConvertService : IFeatureService
{
    public string FeatureId => "table_convert";

    /// <summary>
    /// Parameters are positional: [0] the table text, [1] the output path (null or empty means
    /// parse only), [2] a style index and [3] an optional TableStyle that overrides the index. Any
    /// exception, including one from the export, is returned as a failed result rather than thrown.
    /// </summary>
    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            // A null first element becomes null through ?. and is then rejected by the whitespace
            // check below.
            var markdown = parameters.Length > 0 ? parameters[0]?.ToString() : "";
            var outputPath = parameters.Length > 1 ? parameters[1]?.ToString() : null;
            // A non-numeric value here makes Convert.ToInt32 throw, which the catch turns into a
            // failure result.
            var styleIndex = parameters.Length > 2 ? Convert.ToInt32(parameters[2]) : 0;

            if (string.IsNullOrWhiteSpace(markdown))
            {
                return ServiceResult.Fail("表格内容不能为空");
            }

            // 解析表格
            var parseResult = ParseMarkdownTableWithMeta(markdown);
            // Empty headers mean no table was found, for example pipe text with fewer than two
            // pipe lines.
            if (parseResult.Headers.Length == 0)
            {
                return ServiceResult.Fail("无法识别表格格式，请检查输入");
            }

            var styles = TableConvertStyleHelper.GetAllStyles();
            // An out-of-range index falls back to the first style without reporting it; e.g. index
            // 7 with five styles uses styles[0].
            if (styleIndex < 0 || styleIndex >= styles.Count)
                styleIndex = 0;
            // 界面可传入当前选中的样式（含自定义样式）
            var style = parameters.Length > 3 && parameters[3] is TableStyle selected ? selected : styles[styleIndex];

            // 构建警告信息
            var warning = "";
            // Only the delimited-text path sets InconsistentRowCount, so pipe tables never produce
            // this warning, even when their row widths differ.
            if (parseResult.InconsistentRowCount > 0)
            {
                warning = $"注意：检测到 {parseResult.InconsistentRowCount} 行数据列数与表头({parseResult.Headers.Length}列)不一致，可能是表头中包含空格导致。请删除表头中的多余空格后重新输入。";
            }

            // 生成Word文档
            if (!string.IsNullOrEmpty(outputPath))
            {
                // The export runs on a thread-pool task, and any exception it raises surfaces at
                // the await and reaches the catch below.
                await Task.Run(() => ExportToWord(parseResult.Headers, parseResult.Rows, outputPath, style));
            }

            // Rows is the parser's own list and can include rows whose width differs from the
            // header count.
            return ServiceResult.Ok("表格解析完成", new
            {
                Headers = parseResult.Headers,
                Rows = parseResult.Rows,
                RowCount = parseResult.Rows.Count,
                ColCount = parseResult.Headers.Length,
                Style = style.Name,
                OutputPath = outputPath,
                Warning = warning,
                HasInconsistency = parseResult.InconsistentRowCount > 0
            });
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail($"转换失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 解析标准 Markdown 表格，支持 | 分隔格式
    /// 内容中包含上下箭头 ↑↓ 和空格，必须严格保留
    /// </summary>
    public static ParseResult ParseMarkdownTableWithMeta(string markdown)
    {
        var result = new ParseResult();
        // "\r\n" is listed first so it is treated as one break and not two. Every line is trimmed
        // and blank lines are dropped, so empty lines anywhere in the input are ignored.
        var lines = markdown.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
            .Select(l => l.Trim())
            .Where(l => !string.IsNullOrEmpty(l))
            .ToList();

        if (lines.Count == 0) return result;

        // 检查是否有 | 格式
        bool hasPipeFormat = lines.Any(l => l.StartsWith("|"));
        
        // A single line starting with "|" is enough to choose pipe mode. All lines that do not
        // start with "|" are then discarded, e.g. a caption above the table.
        if (hasPipeFormat)
        {
            // 标准 Markdown 表格格式（有 | 分隔符）
            var tableLines = lines.Where(l => l.StartsWith("|")).ToList();
            // At least a header line and a separator line are required; input with only those two
            // gives headers and no rows.
            if (tableLines.Count < 2) return result;

            result.Headers = SplitRow(tableLines[0]);
            if (result.Headers.Length == 0) return result;

            // 从第3行开始是数据（跳过分隔行）
            for (int i = 2; i < tableLines.Count; i++)
            {
                // Index 1 is taken to be the separator row (e.g. |---|---|) and is skipped by
                // position, without checking its content.
                var cells = SplitRow(tableLines[i]);
                if (cells.Length == 0) continue;
                result.Rows.Add(cells);
            }
        }
        else
        {
            // 自动检测分隔符
            var delimiter = DetectDelimiter(lines);

            // 第一行：表头
            result.Headers = SplitDelimitedRow(lines[0], delimiter);

            if (result.Headers.Length == 0) return result;

            var inconsistentRows = new List<int>();
            // 后续行：数据行
            for (int i = 1; i < lines.Count; i++)
            {
                var cells = SplitDelimitedRow(lines[i], delimiter);
                // Rows of the wrong width are counted but still kept; e.g. with three header
                // columns, "a,b" is added as two cells and counted once.
                if (cells.Length != result.Headers.Length)
                {
                    inconsistentRows.Add(i);
                }
                // The mismatch is counted before this skip, so an empty split would still add to
                // the inconsistent count.
                if (cells.Length == 0) continue;
                result.Rows.Add(cells);
            }
            
            // 检测到不一致
            if (inconsistentRows.Count > 0)
            {
                result.InconsistentRowCount = inconsistentRows.Count;
                // ExecuteAsync writes its own message from the count and does not read this
                // Warning.
                result.Warning = $"检测到 {inconsistentRows.Count} 行数据列数与表头不一致。";
            }
        }

        return result;
    }

    /// <summary>
    /// 检测文本中的分隔符
    /// </summary>
    private static char DetectDelimiter(List<string> lines)
    {
        // The delimiter is chosen in this order: tab if any line has one; space if there are runs
        // of two or more spaces and not every line has a comma; single space if word counts are
        // steady; then comma; else tab.
        if (lines.Count == 0) return '\t';

        // 统计包含各分隔符的行数
        int tabCount = lines.Count(l => l.Contains('\t'));
        // The space checks below are skipped only when every line has a comma; e.g. "x,y" and
        // "1,2" give comma.
        int commaCount = lines.Count(l => l.Contains(','));
        
        // Tab > Comma 优先
        if (tabCount > 0) return '\t';
        
        // 检查是否有连续多空格（来自Excel带格式的文本）
        bool hasMultiSpace = commaCount < lines.Count && lines.Any(l => Regex.IsMatch(l, @"\s{2,}"));
        // Example: "Name    Age" with no tabs gives a space delimiter, which SplitDelimitedRow
        // then splits on runs of spaces.
        if (hasMultiSpace) return ' ';
        
        // 检查一致性：单空格用作分隔符时，各行的列数应该相似（不超过1的差异）
        // 如果各行差异较大，很可能是Excel原始数据中的空格
        if (commaCount < lines.Count && lines.Any(l => l.Contains(' ')))
        {
            // 统计每行的列数
            var colCounts = lines.Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length).ToList();
            // 如果各行列数都是2以上（表头+数据），且列数变化不超过1，认为是空格分隔
            if (colCounts.All(c => c >= 2) && colCounts.Max() - colCounts.Min() <= 1)
            {
                // Example: "Name Age City" and "Tom 20 NY" both give 3 words, so space is used.
                // "Name Age" (2) against "Tom Lee 20 New York" (5) differ by 3 and fall through to
                // comma or tab.
                return ' ';
            }
        }
        
        // 如果有逗号，默认使用逗号
        if (commaCount > 0) return ',';
        
        // 默认使用Tab
        return '\t';
    }

    /// <summary>
    /// 分割 Markdown 表格行
    /// </summary>
    private static string[] SplitRow(string line)
    {
        // Trim('|') strips every leading and trailing pipe before splitting, so "| A | B |" gives
        // ["A","B"]. "||" inside a line gives an empty cell, and a "|" inside cell text splits
        // that cell.
        return line.Trim('|')
                   .Split('|')
                   .Select(c => c.Trim())
                   .ToArray();
    }

    /// <summary>
    /// 分割非 Markdown 表格行（自动检测分隔符）
    /// </summary>
    private static string[] SplitDelimitedRow(string line, char delimiter)
    {
        // 空格分隔时优先按连续多空格切分
        if (delimiter == ' ')
        {
            // Splitting first on runs of two or more spaces keeps single spaces inside a cell;
            // e.g. "Blood pressure   120" gives ["Blood pressure","120"].
            var spaceResult = Regex.Split(line, @"\s{2,}").Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)).ToArray();
            // Falls back to single spaces only when the multi-space split gives one piece; e.g.
            // "Name Age" gives ["Name","Age"].
            if (spaceResult.Length == 1)
            {
                // 按多空格只得到一列时，退而求其次用单空格
                spaceResult = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)).ToArray();
            }
            return spaceResult;
        }
        
        // Tab and comma splits keep empty fields, so "a,,b" gives ["a","","b"]. Quotes are not
        // treated specially, so a quoted comma still splits the cell.
        return line.Split(delimiter)
                   .Select(c => c.Trim())
                   .ToArray();
    }

    /// <summary>
    /// 导出到 Word - 支持三线表、表头格式化
    /// </summary>
    private static void ExportToWord(string[] headers, List<string[]> rows, string filePath, TableStyle style)
    {
        var dir = Path.GetDirectoryName(filePath);
        // Makes sure the target folder exists before the package is created in it.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // The using declaration disposes the package when the method ends, after Save below.
        using var doc = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        mainPart.Document = new W.Document(new W.Body());
        var body = mainPart.Document.Body!;

        // 添加标题
        var titlePara = new W.Paragraph(
            new W.ParagraphProperties(new W.Justification { Val = W.JustificationValues.Left }),
            new W.Run(
                new W.RunProperties(new Bold(), new FontSize { Val = "28" }),
                new W.Text("表格数据"))
        );
        // Font sizes are in half-points, so the title's 28 is 14 pt.
        body.Append(titlePara);

        // 创建表格
        var table = new W.Table();
        
        // 根据样式决定边框
        TableBorders borders;
        // A three-line table puts 1 pt (size 8, in eighths of a point) rules only at the table's
        // top and bottom. The rule under the header and the rule under the last row are added per
        // cell; the grid branch sizes come from the style in the same eighth-point units.
        if (style.IsThreeLineTable)
        {
            // 三线表
            borders = new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 8, Color = style.BorderColor },
                new BottomBorder { Val = BorderValues.Single, Size = 8, Color = style.BorderColor },
                new LeftBorder { Val = BorderValues.None },
                new RightBorder { Val = BorderValues.None },
                new InsideHorizontalBorder { Val = BorderValues.None },
                new InsideVerticalBorder { Val = BorderValues.None }
            );
        }
        else
        {
            // 网格表格
            borders = new TableBorders(
                style.HasOuterBorder
                    ? new TopBorder { Val = BorderValues.Single, Size = (uint)style.OuterBorderSize, Color = style.BorderColor }
                    : new TopBorder { Val = BorderValues.None },
                style.HasOuterBorder
                    ? new BottomBorder { Val = BorderValues.Single, Size = (uint)style.OuterBorderSize, Color = style.BorderColor }
                    : new BottomBorder { Val = BorderValues.None },
                style.HasOuterBorder
                    ? new LeftBorder { Val = BorderValues.Single, Size = (uint)style.OuterBorderSize, Color = style.BorderColor }
                    : new LeftBorder { Val = BorderValues.None },
                style.HasOuterBorder
                    ? new RightBorder { Val = BorderValues.Single, Size = (uint)style.OuterBorderSize, Color = style.BorderColor }
                    : new RightBorder { Val = BorderValues.None },
                style.HasInnerHBorder
                    ? new InsideHorizontalBorder { Val = BorderValues.Single, Size = (uint)style.InnerBorderSize, Color = style.BorderColor }
                    : new InsideHorizontalBorder { Val = BorderValues.None },
                style.HasInnerVBorder
                    ? new InsideVerticalBorder { Val = BorderValues.Single, Size = (uint)style.InnerBorderSize, Color = style.BorderColor }
                    : new InsideVerticalBorder { Val = BorderValues.None }
            );
        }
        
        // Width 5000 in Pct units (fiftieths of a percent) means 100% of the text width.
        var tblProps = new TableProperties(
            borders,
            new W.TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct }
        );
        table.Append(tblProps);

        // 表头行
        var headerRow = new W.TableRow();
        // The header row is at least 500 twips (25 pt) tall and can grow with its content.
        var headerTrProps = new W.TableRowProperties(
            new W.TableRowHeight { Val = 500, HeightType = HeightRuleValues.AtLeast }
        );
        headerRow.Append(headerTrProps);
        
        // 创建表头单元格（使用支持间隔颜色的格式）
        foreach (var header in headers)
        {
            var cell = CreateCell(header, style, isHeader: true);
            headerRow.Append(cell);
        }
        table.Append(headerRow);

        // 数据行 - 支持间隔行变色和三线表样式
        for (int rowIdx = 0; rowIdx < rows.Count; rowIdx++)
        {
            var trow = new W.TableRow();
            var cells = rows[rowIdx];
            // Each row is padded with "" cells to the header width; a row longer than the header
            // keeps its extra cells, which leaves it ragged.
            var colCount = Math.Max(cells.Length, headers.Length);
            
            // 三线表的最后一行数据行：为单元格添加实线底边
            if (style.IsThreeLineTable && rowIdx == rows.Count - 1)
            {
                var bodyTrProps = new W.TableRowProperties();
                // An empty row-properties element is appended only on this last-row path.
                trow.Append(bodyTrProps);
                for (int c = 0; c < colCount; c++)
                {
                    string cellText = c < cells.Length ? cells[c] : "";
                    var firstCell = CreateCell(cellText, style, isHeader: false, dataRowIndex: rowIdx);
                    // 强制设置底边为实线
                    var tcPr = firstCell.Elements<TableCellProperties>().FirstOrDefault();
                    if (tcPr != null)
                    {
                        var tableCellBorders = new TableCellBorders();
                        tableCellBorders.Append(new BottomBorder { Val = BorderValues.Single, Size = 8, Color = style.BorderColor });
                        // CreateCell adds no borders for data cells, so this bottom rule is the
                        // only border the last row has. Inserting at 0 keeps tcBorders ahead of
                        // shading and margins, the order the cell-properties schema requires.
                        tcPr.InsertAt(tableCellBorders, 0);
                    }
                    trow.Append(firstCell);
                }
            }
            else
            {
                // 其他数据行
                for (int c = 0; c < colCount; c++)
                {
                    string val = c < cells.Length ? cells[c] : "";
                    var cell = CreateCell(val, style, isHeader: false, dataRowIndex: rowIdx);
                    trow.Append(cell);
                }
            }
            
            table.Append(trow);
        }

        body.Append(table);
        body.Append(new W.Paragraph());
        mainPart.Document.Save();
    }

    /// <summary>
    /// Empty Headers signals a failed parse; Rows may be ragged; InconsistentRowCount and Warning
    /// are filled only for delimited text.
    /// </summary>
    public class ParseResult
    {
        public string[] Headers { get; set; } = Array.Empty<string>();
        public List<string[]> Rows { get; set; } = new();
        public int InconsistentRowCount { get; set; } = 0;
        public string Warning { get; set; } = "";
    }
    
    /// <summary>
    /// 创建表格单元格 - 支持间隔行变色、三线表样式
    /// </summary>
    private static TableCell CreateCell(string text, TableStyle style, bool isHeader = false, int dataRowIndex = 0)
    {
        var cell = new TableCell();
        
        var tcPr = new TableCellProperties();
        
        // 单元格底纹颜色 - 用于间隔行变色
        string bgColor = "";
        if (isHeader && !string.IsNullOrEmpty(style.HeaderBgColor))
        {
            bgColor = style.HeaderBgColor;
        }
        else if (!isHeader)
        {
            // Parity uses the zero-based data row index, so the first data row (index 0) takes
            // EvenRowBgColor and the second takes OddRowBgColor.
            if (dataRowIndex % 2 == 0 && !string.IsNullOrEmpty(style.EvenRowBgColor))
            {
                bgColor = style.EvenRowBgColor;
            }
            else if (dataRowIndex % 2 == 1 && !string.IsNullOrEmpty(style.OddRowBgColor))
            {
                bgColor = style.OddRowBgColor;
            }
        }
        
        if (!string.IsNullOrEmpty(bgColor))
        {
            // A Clear pattern with a Fill gives the cell a solid background of bgColor.
            tcPr.Append(new Shading
            {
                Val = ShadingPatternValues.Clear,
                Color = "auto",
                Fill = bgColor
            });
        }
        
        // 三线表单元格边框
        if (style.IsThreeLineTable)
        {
            if (isHeader)
            {
                // 表头下边框为实线（三线表核心）
                var borders = new TableCellBorders();
                // The rule under the header is size 4 (half a point), thinner than the 1 pt top
                // and bottom lines. Inserting at 0 keeps it ahead of the shading added above.
                borders.Append(new BottomBorder { Val = BorderValues.Single, Size = 4, Color = style.BorderColor });
                borders.Append(new LeftBorder { Val = BorderValues.None });
                borders.Append(new RightBorder { Val = BorderValues.None });
                tcPr.InsertAt(borders, 0);
            }
        }
        
        // 单元格边距
        tcPr.Append(new TableCellMargin(
            new TopMargin { Width = "80", Type = TableWidthUnitValues.Dxa },
            new BottomMargin { Width = "80", Type = TableWidthUnitValues.Dxa },
            new LeftMargin { Width = "120", Type = TableWidthUnitValues.Dxa },
            new RightMargin { Width = "120", Type = TableWidthUnitValues.Dxa }
        ));
        
        // The margins above are in dxa (twips): 80 gives 4 pt top and bottom, 120 gives 6 pt left
        // and right. The properties are appended before the paragraph so they stay the cell's
        // first child.
        cell.Append(tcPr);
        
        // 表头格式化：加粗、字号
        var runProps = new W.RunProperties();
        
        if (isHeader && style.HeaderBold)
        {
            runProps.Append(new Bold());
        }
        
        // 设置文字颜色
        if (isHeader && !string.IsNullOrEmpty(style.HeaderFgColor))
        {
            // A header colour of "000000" is not written, so that cell keeps the default text
            // colour.
            if (style.HeaderFgColor != "000000")
            {
                runProps.Append(new DocumentFormat.OpenXml.Wordprocessing.Color { Val = style.HeaderFgColor });
            }
        }
        else if (!isHeader)
        {
            // 数据行文字颜色
            string fgColor = dataRowIndex % 2 == 0 ? style.EvenRowFgColor : style.OddRowFgColor;
            // Data text colour uses the same even/odd rule as the shading, and an empty colour
            // adds no Color element.
            if (!string.IsNullOrEmpty(fgColor))
            {
                runProps.Append(new DocumentFormat.OpenXml.Wordprocessing.Color { Val = fgColor });
            }
        }
        
        // Every cell, header included, gets size 22 (11 pt).
        runProps.Append(new FontSize { Val = "22" });
        // Each cell holds one paragraph with a single run holding the text as given.
        cell.Append(new W.Paragraph(
            new W.Run(runProps, new W.Text(text))
        ));
        
        return cell;
    }
}
