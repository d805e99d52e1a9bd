/*
 * Converts LaTeX written as plain text in a .docx into native Word equations, using OMML strings
 * supplied by the caller. The public entry copies the input to a .tmp file, edits that copy on a
 * background thread, and then moves or copies it to the output path. The edit scans body and
 * table-cell paragraphs for $$…$$, \[…\] and $…$ spans and looks each span up in the cache. It
 * then rebuilds the affected paragraph or runs, working from the last span found back to the
 * first. The page text width is read from the document before any tagged block is laid out.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Math;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services;

/// <summary>
/// Word 公式替换服务。
/// 直接操作 .docx 的 OMML（Office Math Markup Language），将 LaTeX 文本公式替换为真正可编辑的 Word 公式对象。
/// 使用 DocumentFormat.OpenXml SDK，无需 Microsoft.Office.Interop.Word 或 Node.js 依赖。
/// </summary>
public class WordFormulaReplacementService
{
    /// <summary>
    /// Default LaTeX-to-OMML map from the constructor; a map passed to a replace call takes
    /// precedence, and when the chosen map is null or empty nothing is written.
    /// </summary>
    private readonly Dictionary<string, string>? _ommlCache;
    /// <summary>
    /// Invoked from inside the replacement work, so with the async entry point it runs on a
    /// thread-pool thread, not the caller's.
    /// </summary>
    private Action<string, double>? _progressCallback; // 进度回调：(消息, 百分比)

    /// <summary>
    /// 当前文档正文的实际文字宽度（twips），用于设置带标号公式的制表位
    /// </summary>
    private int _pageTextWidthTwips = 9026; // 默认值：A4 宽度 11906 - 左右各 1440 页边距

    /// <summary>
    /// 构造 Word 公式替换服务
    /// </summary>
    /// <param name="ommlCache">OMML 缓存，key 为 LaTeX 公式内容，value 为 OMML 字符串</param>
    public WordFormulaReplacementService(Dictionary<string, string>? ommlCache = null)
    {
        // The dictionary is stored by reference, so entries the caller adds to it later are seen
        // by later replace calls.
        _ommlCache = ommlCache;
    }

    /// <summary>
    /// 设置进度回调函数
    /// </summary>
    /// <param name="callback">进度回调函数 (消息, 百分比 0-100)</param>
    public void SetProgressCallback(Action<string, double> callback)
    {
        _progressCallback = callback;
    }

    /// <summary>
    /// 替换 Word 文档中的文本公式为真正的公式对象（异步版本）。
    /// 在后台线程执行，防止大型文档卡死主线程。
    /// </summary>
    /// <param name="inputPath">输入 Word 文件路径（.docx）</param>
    /// <param name="outputPath">输出 Word 文件路径（.docx）。如为 null 则覆盖原文件</param>
    /// <param name="ommlCache">OMML 缓存（可选，如果不提供则使用构造函数中的缓存）</param>
    public async Task ReplaceFormulasInWordAsync(string inputPath, string? outputPath = null, Dictionary<string, string>? ommlCache = null)
    {
        // An empty per-call map still wins over the constructor map and makes the call return
        // early, even if the constructor map has entries.
        var actualCache = ommlCache ?? _ommlCache;
        if (!File.Exists(inputPath))
        {
            throw new FileNotFoundException($"Word 文档不存在：{inputPath}");
        }

        // This return happens before any file is touched, so no output file is created when there
        // is nothing to look up.
        if (actualCache == null || actualCache.Count == 0)
        {
            // 没有公式需要替换
            return;
        }

        // 如果没有指定输出路径，覆盖输入文件
        if (outputPath == null)
        {
            outputPath = inputPath;
        }

        // 临时文件路径
        string tempPath = outputPath + ".tmp";

        // 复制原文件到临时文件
        File.Copy(inputPath, tempPath, overwrite: true);

        // Everything after the temp copy exists is guarded, so a failing edit or move removes the
        // .tmp file before the exception is rethrown.
        try
        {
            // 在后台线程执行替换操作
            await Task.Run(() =>
            {
                // The document is opened, edited and saved on a thread-pool thread; the caller
                // resumes once the .tmp file has been written and closed.
                ReplaceFormulasInWordInternal(tempPath, actualCache);
            });

            // 替换完成后，移动到目标路径
            if (outputPath == inputPath)
            {
                // 覆盖原文件
                File.Delete(inputPath);
                // File.Move with two arguments fails when the target exists, so the original is
                // deleted first.
                File.Move(tempPath, outputPath);
            }
            else
            {
                // With a distinct output path the temp file is copied rather than moved and then
                // deleted, leaving the input file untouched.
                File.Copy(tempPath, outputPath, overwrite: true);
                File.Delete(tempPath);
            }
        }
        catch
        {
            // 出错时清理临时文件
            if (File.Exists(tempPath))
            {
                // Cleanup errors are swallowed so that the original exception is the one rethrown.
                try { File.Delete(tempPath); } catch { }
            }
            throw;
        }
    }

    /// <summary>
    /// 替换 Word 文档中的文本公式为真正的公式对象（同步版本，保持向后兼容）
    /// </summary>
    public void ReplaceFormulasInWord(string inputPath, string? outputPath = null, Dictionary<string, string>? ommlCache = null)
    {
        // Blocks the calling thread until the background work finishes; exceptions arrive wrapped
        // in an AggregateException rather than as their original type.
        ReplaceFormulasInWordAsync(inputPath, outputPath, ommlCache).Wait();
    }

    /// <summary>
    /// 内部方法：实际执行 Word 公式替换
    /// </summary>
    private void ReplaceFormulasInWordInternal(string filePath, Dictionary<string, string> cache)
    {
        // Progress percentages run 10, 20, 40, then from 40 to 90 across the replacement loop,
        // then 100.
        ReportProgress("正在打开 Word 文档...", 10);

        // Disposal at method end closes the package, so the caller can move the file once this
        // method returns.
        using var doc = WordprocessingDocument.Open(filePath, true);
        var mainPart = doc.MainDocumentPart;
        if (mainPart?.Document?.Body == null)
        {
            // A document without a body is left as copied, and the caller still moves the
            // unchanged temp file to the output path.
            return;
        }

        var body = mainPart.Document.Body;

        // 计算当前文档正文实际宽度（twips），用于带标号公式的右对齐制表位定位
        _pageTextWidthTwips = GetPageTextWidthTwips(body);

        // 优化：预先规范化缓存键，避免每次匹配时都重新规范化
        var normalizedCache = BuildNormalizedCache(cache);

        ReportProgress("正在提取文档中的公式...", 20);

        // 第一步：提取文档中所有公式的位置信息
        var formulas = ExtractFormulasFromWord(body);

        // 统计唯一公式数量
        var uniqueFormulas = formulas.Select(f => f.LatexContent).Distinct().ToList();
        // The count of distinct LaTeX strings is reported even when no formula was found.
        ReportProgress($"提取到 {uniqueFormulas.Count} 个唯一公式", 40);

        if (formulas.Count == 0)
        {
            ReportProgress("未找到需要替换的公式", 100);
            return;
        }

        // 第二步：从后往前替换（避免位置偏移影响后续替换）
        int successCount = 0;
        int totalFormulas = formulas.Count;

        // Direct-body paragraphs come first in the list and table cells after them, so table
        // formulas are replaced first.
        for (int i = formulas.Count - 1; i >= 0; i--)
        {
            var formula = formulas[i];
            // With 4 formulas, i = 3 gives 40 + 1·50/4 = 52.5 and i = 0 gives 90, leaving 100 for
            // after the save.
            double progress = 40 + (totalFormulas - i) * 50.0 / totalFormulas;

            // 优化：使用规范化缓存查找
            string? ommlCode = FindOmmlInCache(formula.LatexContent, cache, normalizedCache);
            // A formula with no cache entry is skipped and stays as plain LaTeX text in the
            // document.
            if (ommlCode != null)
            {
                ReportProgress($"正在替换公式 ({totalFormulas - i}/{totalFormulas}): {Truncate(formula.LatexContent, 30)}", progress);
                // ReplaceFormula returns false instead of throwing, so one bad formula does not
                // stop the rest.
                if (ReplaceFormula(formula, ommlCode))
                {
                    successCount++;
                }
            }
        }

        // 保存文档
        mainPart.Document.Save();

        ReportProgress("公式替换完成", 100);
    }

    /// <summary>
    /// 构建规范化缓存（预先处理空格差异）
    /// </summary>
    private Dictionary<string, string> BuildNormalizedCache(Dictionary<string, string> cache)
    {
        // Keys are deduplicated after normalization; when several original keys collapse to the
        // same form, the first one enumerated keeps its OMML.
        var normalized = new Dictionary<string, string>();
        foreach (var kv in cache)
        {
            string normalizedKey = NormalizeForMatch(kv.Key);
            if (!normalized.ContainsKey(normalizedKey))
            {
                normalized[normalizedKey] = kv.Value;
            }
        }
        return normalized;
    }

    /// <summary>
    /// 规范化文本用于匹配（折叠空格）
    /// </summary>
    private string NormalizeForMatch(string latex)
    {
        if (string.IsNullOrEmpty(latex))
            return "";
        // Trims the ends and collapses every whitespace run, including newlines, to one space: '
        // a +\n  b ' becomes 'a + b'.
        return Regex.Replace(latex.Trim(), @"\s+", " ");
    }

    /// <summary>
    /// 从 Word 文档中提取所有文本公式（含 $$...$$ 块和行内 $...$，支持多段落 $$ 块）
    /// </summary>
    private List<WordFormula> ExtractFormulasFromWord(W.Body body)
    {
        var formulas = new List<WordFormula>();

        // 方法1：从 body 直接子段落中提取（处理 $$...$$ 和行内公式）
        var directParagraphs = body.Elements<W.Paragraph>().ToList();
        // Only paragraphs that are direct children of the body are scanned here; other paragraphs
        // are reached only through the table loop below.
        ExtractFormulasFromParagraphList(directParagraphs, formulas);

        // 方法2：从表格单元格段落中提取
        foreach (var table in body.Elements<W.Table>())
        {
            // Only tables directly under the body are visited, and only paragraphs directly in
            // their cells, so a table inside a cell is not scanned.
            foreach (var row in table.Elements<W.TableRow>())
            {
                foreach (var cell in row.Elements<W.TableCell>())
                {
                    var cellParagraphs = cell.Elements<W.Paragraph>().ToList();
                    ExtractFormulasFromParagraphList(cellParagraphs, formulas);
                }
            }
        }

        return formulas;
    }

    /// <summary>
    /// 从段落列表中提取公式（复用逻辑）
    /// </summary>
    private void ExtractFormulasFromParagraphList(List<W.Paragraph> paragraphs, List<WordFormula> formulas)
    {
        // Each branch below either consumes a block and moves i past it, or falls through to the
        // next test on the same paragraph; inline $…$ matching is tried only when no block branch
        // consumed the paragraph.
        int i = 0;
        while (i < paragraphs.Count)
        {
            var para = paragraphs[i];
            string fullText = para.InnerText;  // 保留原始空格，不裁剪
            string trimmedText = fullText.Trim();  // 裁剪版本仅用于判断分隔符

            // 检测多段落 $$ 块："$$" 单独成一段 → 收集后续段落直到下一个单独 "$$"
            if (trimmedText == "$$")
            {
                // The opening and closing delimiter paragraphs are both kept in blockParas, so the
                // replacement can remove every paragraph of the block.
                var blockParas = new List<W.Paragraph> { para };
                var innerParts = new List<string>();
                int end = i + 1;
                bool foundEnd = false;

                // Scans forward to a paragraph whose trimmed text is exactly $$; each paragraph
                // before it contributes its untrimmed text as one line.
                for (; end < paragraphs.Count; end++)
                {
                    var ep = paragraphs[end];
                    string et = ep.InnerText.Trim();
                    blockParas.Add(ep);

                    if (et == "$$")
                    {
                        foundEnd = true;
                        break;
                    }
                    innerParts.Add(ep.InnerText);
                }

                // Without a closing $$, or with nothing between the delimiters, no formula is
                // recorded and the paragraph falls through to the checks below; two adjacent $$
                // paragraphs are thus each retried on their own.
                if (foundEnd && innerParts.Count > 0)
                {
                    string combinedLatex = string.Join("\n", innerParts).Trim();
                    // 添加任何非空内容，包括含有 & 等特殊字符的公式
                    if (!string.IsNullOrWhiteSpace(combinedLatex))
                    {
                        formulas.Add(new WordFormula
                        {
                            LatexContent = combinedLatex,
                            Type = FormulaType.BlockMultiParagraph,
                            Paragraphs = blockParas
                        });
                    }
                    // Skips past the closing $$ paragraph so that it is not read as the start of
                    // another block.
                    i = end + 1;
                    continue;
                }
            }

            // 也检测 "$$" 开头但可能分布在多行的情况（$$ latex 在同一段但换行）
            if (trimmedText.StartsWith("$$") && !trimmedText.EndsWith("$$"))
            {
                var blockParas = new List<W.Paragraph> { para };
                var allText = new List<string> { fullText };
                int end = i + 1;
                bool foundEnd = false;

                for (; end < paragraphs.Count; end++)
                {
                    var ep = paragraphs[end];
                    string et = ep.InnerText;
                    string etTrimmed = et.Trim();
                    blockParas.Add(ep);
                    allText.Add(et);

                    // The block ends at the first later paragraph whose trimmed text ends with $$,
                    // which may be a bare $$ line.
                    if (etTrimmed.EndsWith("$$"))
                    {
                        foundEnd = true;
                        break;
                    }
                }

                // An unterminated opening leaves foundEnd false, and the same paragraph falls
                // through to the later checks.
                if (foundEnd)
                {
                    string combined = string.Join("\n", allText);
                    string latex = StripBlockDelimiters(combined, "$$", "$$");
                    // 添加任何非空内容
                    if (!string.IsNullOrWhiteSpace(latex))
                    {
                        formulas.Add(new WordFormula
                        {
                            LatexContent = latex,
                            Type = FormulaType.BlockMultiParagraph,
                            Paragraphs = blockParas
                        });
                    }
                    i = end + 1;
                    continue;
                }
            }

            // 块公式（单段落）：$$...$$
            if (trimmedText.StartsWith("$$") && trimmedText.EndsWith("$$") && trimmedText.Length > 4)
            {
                string latex = trimmedText.Substring(2, trimmedText.Length - 4).Trim();
                // 添加任何非空内容
                if (!string.IsNullOrWhiteSpace(latex))
                {
                    formulas.Add(new WordFormula
                    {
                        LatexContent = latex,
                        Type = FormulaType.BlockSingleParagraph,
                        Paragraphs = new List<W.Paragraph> { para }
                    });
                }
                i++;
                continue;
            }

            // 检测 \[ ... \] 多段落块公式
            if (trimmedText == "\\[")
            {
                // Same collection as the $$ block but with \[ and \] on lines of their own; only a
                // bare \[ line opens a multi-paragraph block here.
                var blockParas = new List<W.Paragraph> { para };
                var innerParts = new List<string>();
                int end = i + 1;
                bool foundEnd = false;

                for (; end < paragraphs.Count; end++)
                {
                    var ep = paragraphs[end];
                    string et = ep.InnerText.Trim();
                    blockParas.Add(ep);

                    if (et == "\\]")
                    {
                        foundEnd = true;
                        break;
                    }
                    innerParts.Add(ep.InnerText);
                }

                if (foundEnd && innerParts.Count > 0)
                {
                    string combinedLatex = string.Join("\n", innerParts).Trim();
                    if (!string.IsNullOrWhiteSpace(combinedLatex))
                    {
                        formulas.Add(new WordFormula
                        {
                            LatexContent = combinedLatex,
                            Type = FormulaType.BlockMultiParagraph,
                            Paragraphs = blockParas
                        });
                    }
                    i = end + 1;
                    continue;
                }
            }

            // 块公式（单段落）：\[...\]
            if (trimmedText.StartsWith("\\[") && trimmedText.EndsWith("\\]") && trimmedText.Length > 4)
            {
                // Same slicing as the $$ case because \[ and \] are also two characters each:
                // '\[x\]' yields 'x'.
                string latex = trimmedText.Substring(2, trimmedText.Length - 4).Trim();
                if (!string.IsNullOrWhiteSpace(latex))
                {
                    formulas.Add(new WordFormula
                    {
                        LatexContent = latex,
                        Type = FormulaType.BlockSingleParagraph,
                        Paragraphs = new List<W.Paragraph> { para }
                    });
                }
                i++;
                continue;
            }

            // 处理行内公式（同一个段落里有 $...$）
            // 优化：只在有可能的情况下才用正则匹配
            if (fullText.Contains('$'))
            {
                // Single $ delimiters only: the lookarounds reject a $ next to another $, so
                // '$$y$$' gives no match, and the content may not hold $ or a newline; 'cost $x$
                // and $y$' yields both x and y.
                var inlineMatches = Regex.Matches(fullText, @"(?<!\$)\$([^\$\n]+?)\$(?!\$)");
                foreach (Match match in inlineMatches)
                {
                    string latex = match.Groups[1].Value.Trim();
                    // 只排除空字符串和超长公式（500 字符及以上）
                    if (!string.IsNullOrWhiteSpace(latex) && latex.Length < 500)
                    {
                        // The match index and the full text with delimiters are kept so that the
                        // inline replacement can find the span again in the run text.
                        formulas.Add(new WordFormula
                        {
                            LatexContent = latex,
                            Type = FormulaType.Inline,
                            Paragraphs = new List<W.Paragraph> { para },
                            InlineStartIndex = match.Index,
                            InlineFullPattern = match.Value
                        });
                    }
                }
            }

            i++;
        }
    }

    /// <summary>
    /// 去除块公式两端的定界符，支持多行内容保留
    /// </summary>
    private string StripBlockDelimiters(string content, string startDelim, string endDelim)
    {
        // Each delimiter is removed once after trimming, and inner newlines are kept: '$$ a\nb $$'
        // becomes 'a\nb'.
        string result = content.Trim();
        if (result.StartsWith(startDelim))
            result = result.Substring(startDelim.Length);
        if (result.EndsWith(endDelim))
            result = result.Substring(0, result.Length - endDelim.Length);
        return result.Trim();
    }

    /// <summary>
    /// 优化：使用规范化缓存查找 OMML
    /// </summary>
    private string? FindOmmlInCache(string latex, Dictionary<string, string> originalCache, Dictionary<string, string> normalizedCache)
    {
        // 优先直接匹配原始缓存
        if (originalCache.TryGetValue(latex, out var omml))
            return omml;

        // 其次尝试规范化空格匹配（使用预构建的规范化缓存）
        string normalized = NormalizeForMatch(latex);
        // This lookup only sees the first OMML kept for each normalized key by
        // BuildNormalizedCache.
        if (normalizedCache.TryGetValue(normalized, out omml))
            return omml;

        // 最后尝试还原 HTML 转义后的匹配
        string unescaped = latex
            .Replace("&gt;", ">")
            .Replace("&lt;", "<")
            .Replace("&amp;", "&");
        // Covers text holding HTML entities while the cache keys hold raw characters: 'a &lt; b'
        // is retried as 'a < b'; &amp; is replaced last, so '&amp;lt;' becomes '&lt;', not '<'.
        if (originalCache.TryGetValue(unescaped, out omml))
            return omml;

        // 从规范化的 unescaped 再次尝试
        string unescapedNorm = NormalizeForMatch(unescaped);
        if (normalizedCache.TryGetValue(unescapedNorm, out omml))
            return omml;

        // Null tells the caller to leave this formula as text.
        return null;
    }

    /// <summary>
    /// 替换单个公式为 OMML
    /// </summary>
    private bool ReplaceFormula(WordFormula formula, string omml)
    {
        try
        {
            switch (formula.Type)
            {
                case FormulaType.BlockMultiParagraph:
                    // 多段落块公式：保留第一段落的格式，合并为一个居中段落
                    return ReplaceBlockFormulaMultiParagraph(formula, omml);

                case FormulaType.BlockSingleParagraph:
                    // 单段落块公式
                    return ReplaceBlockFormulaSingleParagraph(formula, omml);

                case FormulaType.Inline:
                    // 行内公式
                    return ReplaceInlineFormula(formula, omml);

                default:
                    return false;
            }
        }
        catch (Exception)
        {
            // 替换单个公式失败时不中断整体流程
            return false;
        }
    }

    /// <summary>
    /// 替换多段落块公式（$$\n公式内容\n$$）：保留第一段落容器格式，合并为居中单段落
    /// </summary>
    private bool ReplaceBlockFormulaMultiParagraph(WordFormula formula, string omml)
    {
        if (formula.Paragraphs.Count == 0)
            return false;

        // The first paragraph (the opening $$ or '$$ …' line) is reused as the equation paragraph,
        // so its properties carry over.
        var firstPara = formula.Paragraphs[0];
        var parentContainer = firstPara.Parent;
        if (parentContainer == null)
            return false;

        // 提取标号（如果有）
        var (tagValue, _) = ExtractTag(formula.LatexContent);

        // 创建 OMML 元素
        var ommlElement = CreateOmmlElement(omml, formula.LatexContent);

        // 构建公式段落内容（带可选标号制表位）
        BuildBlockFormulaWithTag(firstPara, ommlElement, tagValue);

        // 移除第 2~N 段落（属于同一公式块）
        for (int i = formula.Paragraphs.Count - 1; i >= 1; i--)
        {
            // Removes paragraphs from the last back to the second, including the closing delimiter
            // paragraph; a paragraph already detached is skipped.
            var extraPara = formula.Paragraphs[i];
            if (extraPara.Parent != null)
            {
                extraPara.Remove();
            }
        }

        return true;
    }

    /// <summary>
    /// 替换单段落块公式（支持 \tag{} 标号和制表位右对齐）
    /// </summary>
    private bool ReplaceBlockFormulaSingleParagraph(WordFormula formula, string omml)
    {
        if (formula.Paragraphs.Count == 0)
            return false;

        var para = formula.Paragraphs[0];
        var parentContainer = para.Parent;
        if (parentContainer == null)
            return false;

        // 提取标号（如果有）
        var (tagValue, _) = ExtractTag(formula.LatexContent);

        // 创建 OMML 元素
        var ommlElement = CreateOmmlElement(omml, formula.LatexContent);

        // 构建公式+ 标号段落（保留原段落格式）
        BuildBlockFormulaWithTag(para, ommlElement, tagValue);

        return true;
    }

    /// <summary>
    /// 替换行内公式（$...$）：只替换匹配到的公式部分，保留原有文字
    /// </summary>
    private bool ReplaceInlineFormula(WordFormula formula, string omml)
    {
        // An empty pattern cannot be located in the run text, so it is refused up front.
        if (formula.Paragraphs.Count == 0 || string.IsNullOrEmpty(formula.InlineFullPattern))
            return false;

        var para = formula.Paragraphs[0];
        var parentContainer = para.Parent;
        if (parentContainer == null)
            return false;

        // 获取段落包含的所有 Run
        var runs = para.Elements<W.Run>().ToList();
        // Only runs that are direct children of the paragraph count; a span whose text sits inside
        // a hyperlink or other wrapper is not in this list, so it is not found and false is
        // returned.
        if (runs.Count == 0)
            return false;

        // 构建 Run 的字符偏移映射
        List<(int start, int length, W.Run run)> runOffsets = new();
        // Each entry records where a run's text starts in the joined run texts; runs 'ab$x' and
        // '$cd' get (0,4) and (4,3).
        int offset = 0;
        foreach (var run in runs)
        {
            string text = run.InnerText;
            runOffsets.Add((offset, text.Length, run));
            offset += text.Length;
        }

        string paraText = string.Concat(runs.Select(r => r.InnerText));
        string matchedText = formula.InlineFullPattern;
        // The span is found as the first occurrence of its full text, so when one paragraph has
        // two identical spans the earlier one is replaced.
        int matchedStart = paraText.IndexOf(matchedText);
        if (matchedStart < 0)
            return false;

        int matchedEnd = matchedStart + matchedText.Length;

        // 找出公式覆盖的 Run 范围
        int startRunIdx = -1, endRunIdx = -1;
        // Trace: in 'ab$x$cd' the span '$x$' covers 2..5; run 0 covers 0..4 and holds the start,
        // and run 1 covers 4..7 and holds the end.
        for (int i = 0; i < runOffsets.Count; i++)
        {
            var (start, len, _) = runOffsets[i];
            if (startRunIdx < 0 && matchedStart < start + len)
                startRunIdx = i;
            if (matchedEnd <= start + len)
            {
                endRunIdx = i;
                break;
            }
        }

        if (startRunIdx < 0 || endRunIdx < 0)
            return false;

        var startRunInfo = runOffsets[startRunIdx];
        var endRunInfo = runOffsets[endRunIdx];

        // 分割文本
        string startRunText = startRunInfo.run.InnerText;
        string endRunText = endRunInfo.run.InnerText;

        // Offsets become run-local: in the example splitStart = 2 and splitEnd = 1, giving before
        // text 'ab' and after text 'cd'.
        int splitStart = matchedStart - startRunInfo.start;
        int splitEnd = matchedEnd - endRunInfo.start;

        string beforeText = startRunText.Substring(0, splitStart);
        string afterText = endRunText.Substring(splitEnd);

        // 获取原始 RunProperties
        var originalRunProps = startRunInfo.run.GetFirstChild<W.RunProperties>()?.CloneNode(true) as W.RunProperties;

        // 删除所有涉及的旧 Run
        for (int i = startRunIdx; i <= endRunIdx; i++)
        {
            // Every run from the start run to the end run is removed, including runs wholly inside
            // the span; only the start run's properties are reused on the rebuilt text.
            var runToRemove = runOffsets[i].run;
            if (runToRemove.Parent != null)
            {
                runToRemove.Remove();
            }
        }

        // 插入前段文字（段首公式插在段落属性之后）
        OpenXmlElement? insertAfter = para.ParagraphProperties;
        // The run before the start run is still in the paragraph, so new content goes right after
        // it; otherwise it goes after the paragraph properties, or at index 0 when there are none.
        if (startRunIdx > 0)
        {
            insertAfter = runOffsets[startRunIdx - 1].run;
        }

        if (!string.IsNullOrEmpty(beforeText))
        {
            var beforeRun = new W.Run();
            if (originalRunProps != null)
                beforeRun.AppendChild(originalRunProps.CloneNode(true));
            // Preserve keeps leading and trailing spaces of the split text, which Word would
            // otherwise drop.
            beforeRun.AppendChild(new W.Text(beforeText) { Space = SpaceProcessingModeValues.Preserve });
            if (insertAfter != null)
                para.InsertAfter(beforeRun, insertAfter);
            else
                para.InsertAt(beforeRun, 0);
            insertAfter = beforeRun;
        }

        // 插入公式元素（m:oMath 直接位于段落中，不能放在 w:r 内）
        var formulaRun = CreateOmmlElement(omml, formula.LatexContent);
        if (insertAfter != null)
            para.InsertAfter(formulaRun, insertAfter);
        else
            para.InsertAt(formulaRun, 0);
        // Later insertions chain after the last inserted element, so the before text, the equation
        // and the after text stay in order.
        insertAfter = formulaRun;

        // 插入后段文字
        if (!string.IsNullOrEmpty(afterText))
        {
            var afterRun = new W.Run();
            if (originalRunProps != null)
                afterRun.AppendChild(originalRunProps.CloneNode(true));
            afterRun.AppendChild(new W.Text(afterText) { Space = SpaceProcessingModeValues.Preserve });
            para.InsertAfter(afterRun, insertAfter);
        }

        return true;
    }

    /// <summary>
    /// 创建 OMML 公式元素：直接从 OMML 文本构造，保留原生 OMML 结构
    /// </summary>
    /// <param name="omml">OMML 字符串</param>
    /// <param name="latexFallback">LaTeX 原文（解析失败时作为占位文本）</param>
    private OpenXmlElement CreateOmmlElement(string omml, string latexFallback)
    {
        try
        {
            // The OMML string must be well-formed XML; a parse error drops to the plain-text run
            // below.
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(omml);

            // 查找 oMath 节点（支持有/无命名空间）
            var root = xmlDoc.SelectSingleNode("//*[local-name()='oMath']");
            // The XPath matches by local name, so both prefixed and unprefixed oMath elements are
            // found; only the first one in document order is wrapped.
            if (root != null)
            {
                // 使用 OfficeMath（DocumentFormat.OpenXml.Math）直接包装原始 OMML
                return new DocumentFormat.OpenXml.Math.OfficeMath(root.OuterXml);
            }
        }
        catch
        {
            // 继续使用 fallback
        }

        // 如果 OMML 解析失败，创建占位 Run（保留 LaTeX 原文，至少内容不丢失）
        return new W.Run(new W.Text(latexFallback) { Space = SpaceProcessingModeValues.Preserve });
    }

    /// <summary>
    /// 提取公式中的 \tag{} 标号
    /// </summary>
    private (string? tagValue, string latex) ExtractTag(string latex)
    {
        // The capture stops at the first closing brace, so \tag{1-1} yields '1-1', and a tag with
        // nested braces keeps only the text up to its first '}'.
        var tagMatch = Regex.Match(latex, @"\\tag\{([^}]*)\}");
        if (tagMatch.Success)
        {
            string tagContent = tagMatch.Groups[1].Value.Trim();
            string cleanLatex = Regex.Replace(latex, @"\s*\\tag\{[^}]*\}", "").Trim();
            return (tagContent, cleanLatex);
        }
        return (null, latex);
    }

    /// <summary>
    /// 获取文档正文的实际行宽度（twips）
    /// 行宽 = 纸张宽度 - 左边距 - 右边距
    /// 用于精确设置右对齐制表位位置，避免公式/标号换行
    /// </summary>
    private int GetPageTextWidthTwips(W.Body body)
    {
        try
        {
            // Only a section properties element directly under the body is read; missing values
            // use the defaults, and any exception falls back to 9026.
            var sectPr = body.Elements<W.SectionProperties>().FirstOrDefault();
            if (sectPr != null)
            {
                var pageSize = sectPr.GetFirstChild<W.PageSize>();
                var pageMargin = sectPr.GetFirstChild<W.PageMargin>();

                int pageWidth = 11906; // A4 默认宽度（twips）
                int leftMargin = 1440; // 默认左边距
                int rightMargin = 1440; // 默认右边距

                if (pageSize != null && pageSize.Width?.Value != null)
                    pageWidth = (int)pageSize.Width.Value;
                if (pageMargin != null && pageMargin.Left?.Value != null)
                    leftMargin = (int)pageMargin.Left.Value;
                if (pageMargin != null && pageMargin.Right?.Value != null)
                    rightMargin = (int)pageMargin.Right.Value;

                // Example: a page 12240 twips wide with 1800-twip margins gives 8640; results
                // outside 3000..20000 (both ends excluded) are rejected and 9026 is returned.
                int textWidth = pageWidth - leftMargin - rightMargin;
                if (textWidth > 3000 && textWidth < 20000)
                    return textWidth;
            }
        }
        catch { }

        // 9026 is 11906 minus two 1440 margins, the same figure as the field's initial value.
        return 9026; // A4 默认文字区域宽度
    }

    /// <summary>
    /// 构建带标号的块公式段落（Pandoc 风格）
    /// 使用右对齐制表位（right tab stop）将标号 (1-1) 固定在行宽右边缘，不受公式长度影响
    /// 制表位位置 = 当前文档正文实际宽度（由 GetPageTextWidthTwips 计算）
    /// </summary>
    private void BuildBlockFormulaWithTag(W.Paragraph para, OpenXmlElement ommlElement, string? tagValue)
    {
        // 保存原始段落属性，清除可能干扰的属性（居中、缩进等）
        var origPPr = para.ParagraphProperties?.CloneNode(true) as W.ParagraphProperties;

        // The properties are cloned before every child is removed so that they can be re-added
        // first, because w:pPr must be a paragraph's first child.
        foreach (var child in para.ChildElements.ToList())
        {
            child.Remove();
        }

        // A paragraph without properties gets a fresh set, so the justification or tab stops below
        // have somewhere to go.
        var pPr = origPPr ?? new W.ParagraphProperties();
        // 清除缩进（避免制表位位置偏移）
        pPr.Indentation = null;

        if (!string.IsNullOrEmpty(tagValue))
        {
            // 布局由制表位控制，清除段落对齐方式
            pPr.Justification = null;

            // 标号场景：布局为 [制表符 → 文本中心] [公式] [制表符 → 行尾右对齐制表位] [标号]
            // 右对齐制表位位置 = 当前文档正文实际宽度（由 GetPageTextWidthTwips 获取）
            // 中心制表位位置 = 右对齐位置的一半，使公式居中
            int rightTabPosition = _pageTextWidthTwips;
            // At the default 9026 twips the center stop sits at 4513, so the equation centers on
            // the text column and the tag's right edge lands at 9026.
            int centerTabPosition = _pageTextWidthTwips / 2;

            // 清除原有制表位（如有干扰）
            var oldTabs = pPr.GetFirstChild<W.Tabs>();
            // Only the first existing Tabs element is removed before the two new stops are added.
            oldTabs?.Remove();

            // 添加两个制表位：
            //   第 1 个：中心对齐制表位（让公式居中）
            //   第 2 个：右对齐制表位（让标号锁定在行尾）
            var tabs = new W.Tabs(
                new W.TabStop { Val = W.TabStopValues.Center, Position = (Int32Value)centerTabPosition },
                new W.TabStop { Val = W.TabStopValues.Right, Position = (Int32Value)rightTabPosition }
            );
            pPr.AppendChild(tabs);
            // The properties are appended before any run, so they end up as the paragraph's first
            // child.
            para.AppendChild(pPr);

            // 第 1 个 Tab：将公式推到中心制表位位置（让公式居中）
            para.AppendChild(new W.Run(new W.TabChar()));

            // 公式对象
            para.AppendChild(ommlElement);

            // 第 2 个 Tab：将标号推到右对齐制表位位置（让标号右对齐）
            para.AppendChild(new W.Run(new W.TabChar()));

            // 标号 Run（位置锁定在右对齐制表位处）
            var tagRun = new W.Run(new W.Text($"({tagValue})") { Space = SpaceProcessingModeValues.Preserve });
            // A tag of '1-1' taken from \tag{1-1} is shown as '(1-1)'.
            para.AppendChild(tagRun);
        }
        else
        {
            // 无标号：居中显示公式
            pPr.Justification = new W.Justification { Val = W.JustificationValues.Center };
            para.AppendChild(pPr);
            para.AppendChild(ommlElement);
        }
    }

    /// <summary>
    /// 报告进度
    /// </summary>
    private void ReportProgress(string message, double progress)
    {
        // Percentages are absolute values from 0 to 100, not increments.
        _progressCallback?.Invoke(message, progress);
    }

    /// <summary>
    /// 截断字符串
    /// </summary>
    private string Truncate(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text))
            return "";

        // Newlines become '|' and carriage returns are dropped so that a multi-line formula fits
        // on one progress line; a 40-character result is cut to 30 characters plus '...'.
        string replaced = text.Replace("\n", "|").Replace("\r", "");
        if (replaced.Length <= maxLength)
            return replaced;

        return replaced.Substring(0, maxLength) + "...";
    }

    // ===== 内部类 =====

    /// <summary>
    /// 公式类型
    /// </summary>
    private enum FormulaType
    {
        Inline,             // 行内公式 $...$
        /// <summary>
        /// Also assigned to \[…\] written on a single paragraph.
        /// </summary>
        BlockSingleParagraph, // 块公式（单段落）$$...$$
        /// <summary>
        /// Also assigned to \[ … \] blocks that span paragraphs.
        /// </summary>
        BlockMultiParagraph   // 块公式（多段落）$$\n...\n$$
    }

    /// <summary>
    /// Word 文档中的公式信息
    /// </summary>
    private class WordFormula
    {
        /// <summary>
        /// Text between the delimiters, trimmed; it is the key used for the cache lookup.
        /// </summary>
        public string LatexContent { get; set; } = "";
        public FormulaType Type { get; set; }
        /// <summary>
        /// For multi-paragraph blocks this holds every paragraph from the opening to the closing
        /// delimiter; for other types it holds just the one paragraph.
        /// </summary>
        public List<W.Paragraph> Paragraphs { get; set; } = new();
        public int InlineStartIndex { get; set; }          // 行内公式在段落文本中的起始位置
        public string InlineFullPattern { get; set; } = ""; // 行内公式完整匹配（含定界符）
    }
}
