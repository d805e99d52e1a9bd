/*
 * PaperFilter classifies single paragraphs by text pattern. It sorts them into section types,
 * flags boilerplate to skip, scores how code-like a paragraph looks, and spots review comments
 * that talk about code. PaperParser turns a .docx, .pdf or .doc file into a flat list of
 * ParagraphInfo records, tagging each with DetectParagraphType and with ParagraphAnalyzer's
 * heading verdict. Word parsing gives each top-level paragraph its position in a scan that also
 * counts table-cell paragraphs, then hands that position to WordNumberingHelper to recover
 * numbering prefixes. PDF parsing rebuilds lines from word coordinates, and .doc input is
 * converted to .docx, parsed by the Word path, and the converted file is then deleted.
 */
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services;

public static class PaperFilter
{
    /// <summary>
    /// 检测段落类型：Abstract/Keywords/References/Caption/Normal
    /// </summary>
    public static string DetectParagraphType(string text)
    {
        // Empty or whitespace input is treated as ordinary body text rather than as an error.
        if (string.IsNullOrWhiteSpace(text)) return "Normal";

        // The checks run in order and the first match wins. The Chinese prefixes are tested with
        // spaces removed, so "摘 要" still counts, while "Abstract" and "Keywords" must match
        // exactly in one of the two casings shown. References are recognised only by a leading
        // bracketed number, so "[3] Smith..." becomes References but "3. Smith..." does not.
        // Caption-shaped text such as "Figure 2 shows..." becomes Caption only if
        // ParagraphAnalyzer.IsBodyTextAboutFigureOrTable returns false.
        var trimmed = text.Trim();

        // 摘要/Abstract
        if (trimmed.Replace(" ", "").StartsWith("摘要") ||
            trimmed.StartsWith("Abstract") || trimmed.StartsWith("ABSTRACT"))
            return "Abstract";

        // 关键词/Keywords
        if (trimmed.Replace(" ", "").StartsWith("关键词") ||
            trimmed.Replace(" ", "").StartsWith("关键字") ||
            trimmed.StartsWith("Keywords") || trimmed.StartsWith("KEYWORDS"))
            return "Keywords";

        // 参考文献 [1], [2]
        if (Regex.IsMatch(trimmed, @"^\[\d+\]"))
            return "References";

        // 图题/表题（但需要排除正文中提到图表的段落）
        if (Regex.IsMatch(trimmed, @"^(图|表|Figure|Table|Fig\.|Tab\.|fig\.|tab\.|FIG\.|TAB\.)\s*\d+", RegexOptions.IgnoreCase) ||
            Regex.IsMatch(trimmed, @"^Fig\.\s*\d+", RegexOptions.IgnoreCase) ||
            Regex.IsMatch(trimmed, @"^Tab\.\s*\d+", RegexOptions.IgnoreCase))
        {
            // 如果正文中也提到图表（如"如图 3 所示"），不应作为题注排除
            if (!ParagraphAnalyzer.IsBodyTextAboutFigureOrTable(trimmed))
                return "Caption";
        }

        // Caption-shaped text that the analyzer judged to be body text also ends up here.
        return "Normal";
    }

    /// <summary>
    /// 判断是否应该跳过的内容（目录/代码/页眉/日期等）
    /// </summary>
    public static bool IsSkippableContent(string text, out string paragraphType)
    {
        // The out value must be set before the early return; blank text is reported as skippable
        // with type "Normal".
        paragraphType = "Normal";

        if (string.IsNullOrWhiteSpace(text))
            return true;

        var trimmed = text.Trim();
        // Untrimmed text is passed, but DetectParagraphType trims it itself, so the result is the
        // same.
        paragraphType = DetectParagraphType(text);

        // 允许摘要/关键词/参考文献
        if (paragraphType is "Abstract" or "Keywords" or "References")
            return false;

        // 过滤超短文本（但允许章节编号标题）
        if (trimmed.Length < 5)
        {
            // Text under 5 characters is kept only if it looks like a numbered Chinese heading: "1
            // 绪论" matches the first pattern and "一、引言" the third. Caption type gives no exemption
            // here, so "图1" (2 characters) is skipped even though paragraphType reports Caption.
            bool isNumberedTitle = Regex.IsMatch(trimmed, @"^\d+\s+[\u4e00-\u9fa5]+") ||
                                   Regex.IsMatch(trimmed, @"^\d+\.[\d.]*\s+[\u4e00-\u9fa5]+") ||
                                   Regex.IsMatch(trimmed, @"^[一二三四五六七八九十]+[、.][\u4e00-\u9fa5]+");
            if (!isNumberedTitle)
                return true;
        }

        // 目录分隔线
        if (Regex.IsMatch(trimmed, @"^[-=_*•·─━]{5,}$"))
            return true;

        // 目录竖线
        if (Regex.IsMatch(trimmed, @"^[│|║]{3,}$"))
            return true;

        // 目录标题
        if (Regex.IsMatch(trimmed, @"^目\s*录$"))
            return true;
        // This match is case-sensitive and exact, so "CONTENTS" or "Contents:" does not match.
        if (Regex.IsMatch(trimmed, @"^Contents$"))
            return true;

        // 目录条目（带点线+页码）
        if (Regex.IsMatch(trimmed, @"^[\u4e00-\u9fa5a-zA-Z0-9\s]+\.{10,}\s*\d+$"))
            return true;

        // 章节编号+标题+点线（常见目录格式）
        if (Regex.IsMatch(trimmed, @"^\d+\s+[\u4e00-\u9fa5]+\.{10,}\s*\d+$"))
            return true;

        // 页眉页脚页码
        if (Regex.IsMatch(trimmed, @"^(第|Page|页)\s*\d+\s*(页|Page|of)"))
            return true;
        // These are substring tests anywhere in the text, so any paragraph that mentions one of
        // these words is skipped, not only lines that begin with it.
        if (trimmed.Contains("页码") || trimmed.Contains("页眉") || trimmed.Contains("页脚"))
            return true;

        // 打印信息行（"生成时间: XXXX" 或 "Printed XXXX"）
        if (Regex.IsMatch(trimmed, @"^(生成时间|生成日期|创建时间|Printed|Generated)[:：]"))
            return true;

        // 日期格式行（2026-05-17, 2026/5/17 等）
        if (Regex.IsMatch(trimmed, @"^\d{4}[-/]\d{1,2}[-/]\d{1,2}"))
            return true;

        // 纯版权声明
        if (trimmed.Contains("版权所有") || trimmed.Contains("Copyright") ||
            trimmed.Contains("保留所有权利") || trimmed.Contains("All rights reserved"))
            return true;

        // 作者信息行
        if (Regex.IsMatch(trimmed, @"^(作者|Author|单位|Affiliation|通信作者|Corresponding|姓\s*名|指导教师|指导老[帅师]|专业|学院)[:：]"))
            return true;

        // DOI/ISBN/ISSN
        if (Regex.IsMatch(trimmed, @"^(DOI|ISBN|ISSN)[:：]"))
            return true;

        // 纯数字或纯符号的独立段落（公式编号等）
        if (Regex.IsMatch(trimmed, @"^\(\d+\)$"))
            return true;

        // 单独的方括号编号
        if (Regex.IsMatch(trimmed, @"^\[\d+\]$"))
            return true;

        // 短的致谢/声明
        if ((trimmed.StartsWith("感谢") || trimmed.StartsWith("致谢") ||
             trimmed.StartsWith("声明") || trimmed.StartsWith("Statement") ||
             trimmed.Contains("Acknowledgement")) &&
            trimmed.Length < 50)
            return true;

        // A paragraph that no skip rule matched is kept.
        return false;
    }

    /// <summary>
    /// 判断是否为代码段落
    /// </summary>
    public static bool IsCodeParagraph(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Each keyword adds 2 once, however often it occurs, and overlapping tokens each count, so
        // "///" scores for both "//" and "///". Matching is case-sensitive substring search.
        // Example "int x = 0;" (length 10): "int " gives 2, one bracket/semicolon character
        // exceeds 10 × 0.05 = 0.5 for 3 more, and the trailing ";" gives 2, for a total of 7,
        // which passes.
        var codeKeywords = new[] { "public ", "private ", "protected ", "static ", "void ", "class ",
            "interface ", "function ", "def ", "return ", "import ", "using ", "namespace ",
            "if (", "else {", "for (", "while (", "switch (", "case ", "try {", "catch (", "finally {",
            "throw ", "int ", "bool ", "float ", "double ", "var ", "let ", "const ",
            "null", "true", "false", "#include", "#define", "#ifdef",
            "Console.", "System.", "Math.", "->", "=>", "::", "++", "--", "+=", "-=",
            "//", "///", "/*", "*/", "&&", "||", "!=", "<=", ">=",
            "{", "}", "();", "[];" };
        // These pseudocode words, including the uppercase English ones, use the same weight of 2
        // per distinct match.
        var chineseCodeKeywords = new[] { "输入", "输出", "循环", "判断", "调用", "返回",
            "BEGIN", "END", "INPUT", "OUTPUT", "WHILE", "FOR", "IF", "THEN", "ELSE",
            "PROCEDURE", "FUNCTION", "CALL", "RETURN" };

        int score = 0;
        foreach (var kw in codeKeywords)
            if (text.Contains(kw)) score += 2;
        foreach (var kw in chineseCodeKeywords)
            if (text.Contains(kw)) score += 2;

        // 代码缩进特征
        if (text.StartsWith("    ") || text.StartsWith("\t")) score += 1;
        // 高密度括号/分号
        if (text.Count(c => c == '{' || c == '}' || c == '(' || c == ')' || c == ';' || c == '[' || c == ']') > text.Length * 0.05)
            score += 3;
        // 以分号结尾的代码行（独立一行）
        if (text.TrimEnd().EndsWith(";") || text.TrimEnd().EndsWith("{") || text.TrimEnd().EndsWith("}"))
            score += 2;

        // A score of 5 needs at least three keyword hits, or, for example, two hits plus the
        // density bonus.
        return score >= 5;
    }

    /// <summary>
    /// 检查评论是否直接指出代码问题（用于写入Word批注）
    /// </summary>
    public static bool IsCodeRelatedComment(string comment)
    {
        if (string.IsNullOrWhiteSpace(comment)) return false;
        var codePhrases = new[] { "代码片段", "代码行", "单行代码", "代码块", "程序代码",
            "伪代码", "源代码", "代码应", "代码置于", "代码放入", "孤立的代码",
            "插入代码", "展示代码", "该段落仅为", "仅为单行",
            "不具备完整的论述", "不具备论述功能", "无法进行有效的学术评审",
            "置于代码块", "置于附录", "破坏了行文", "破坏行文的连贯",
            "未经解释的代码" };
        // A single matching phrase anywhere in the comment is enough.
        return codePhrases.Any(p => comment.Contains(p));
    }
}

/// <summary>
/// 论文解析器 - 支持 Word/PDF 解析，使用 WordNumberingHelper 识别编号
/// </summary>
public class PaperParser
{
    private readonly Action<string> _log;

    public PaperParser(Action<string>? log = null)
    {
        // A no-op default means the rest of the class can call _log without null checks.
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// 解析论文文档
    /// </summary>
    public List<ParagraphInfo> ParseDocument(string filePath)
    {
        // Lowercasing lets ".DOCX" and ".Pdf" through; any other extension throws
        // NotSupportedException.
        var extension = Path.GetExtension(filePath).ToLower();

        return extension switch
        {
            ".docx" => ParseWordDocument(filePath),
            ".pdf" => ParsePdfDocument(filePath),
            ".doc" => ParseDocDocument(filePath),
            _ => throw new NotSupportedException($"不支持的文件格式: {extension}")
        };
    }

    /// <summary>
    /// 解析 Word 文档（使用 WordNumberingHelper 获取自动编号）
    /// </summary>
    public List<ParagraphInfo> ParseWordDocument(string filePath)
    {
        var paragraphs = new List<ParagraphInfo>();

        // The document is opened read-only and disposed when the method returns.
        using var document = WordprocessingDocument.Open(filePath, false);
        var body = document.MainDocumentPart?.Document.Body;

        if (body == null)
            return paragraphs;

        // 构建段落编号前缀映射（用于识别章节标题）
        var prefixMap = WordNumberingHelper.BuildNumberingPrefixMap(body, document);
        // 编号前缀映射的序号也计入表格单元格中的段落
        var prefixIndex = new Dictionary<Paragraph, int>();
        // prefixIndex records each top-level paragraph's position in a sequence where paragraphs
        // directly inside table cells also take slots. Example: a paragraph, then a 2×2 table with
        // one paragraph per cell, then a paragraph, gives indices 0 and 5. Every paragraph visited
        // below is a direct body child, so the lookup at GetFullText always finds its key.
        int scanIndex = 0;
        foreach (var element in body.ChildElements)
        {
            if (element is Paragraph p) prefixIndex[p] = scanIndex++;
            else if (element is Table table)
                scanIndex += table.Elements<TableRow>().SelectMany(r => r.Elements<TableCell>()).SelectMany(c => c.Elements<Paragraph>()).Count();
        }
        // wordDocParaIndex advances for every top-level paragraph, including blank ones, so it
        // locates the paragraph among body paragraphs (tables excluded). filteredIndex counts only
        // the paragraphs that are emitted.
        int wordDocParaIndex = 0;
        int filteredIndex = 0;
        // pageNumber is only an estimate, built from explicit breaks plus the fallback every 30
        // paragraphs below.
        int pageNumber = 1;

        foreach (var para in body.Elements<Paragraph>())
        {
            var fullText = WordNumberingHelper.GetFullText(para, prefixMap, prefixIndex[para]);
            var originalStyle = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "Normal";

            // 检测分页符（论文页码）
            bool isPageBreak = false;
            foreach (var run in para.Elements<Run>())
            {
                // Only the first Break element in each run is inspected.
                var pbBreak = run.Elements<Break>().FirstOrDefault();
                if (pbBreak?.Type?.Value == BreakValues.Page)
                {
                    isPageBreak = true;
                    break;
                }
            }
            if (!isPageBreak)
            {
                var pageBreakBefore = para.ParagraphProperties?.PageBreakBefore;
                if (pageBreakBefore != null && pageBreakBefore.Val != null && pageBreakBefore.Val.Value)
                    isPageBreak = true;
            }
            if (!isPageBreak)
            {
                // A paragraph whose section properties carry a SectionType is treated as a page
                // boundary; any of the three signals adds exactly one page.
                var sectionProps = para.ParagraphProperties?.SectionProperties;
                if (sectionProps != null && sectionProps.Elements<SectionType>().Any())
                    isPageBreak = true;
            }

            if (isPageBreak)
            {
                // The page is bumped before the entry is built, so the paragraph carrying the
                // break gets the new page number. Blank paragraphs with breaks still bump it,
                // because the blank check comes later.
                pageNumber++;
                if (wordDocParaIndex < 50)
                    _log($"[分页符] 段落{wordDocParaIndex}: {fullText.Substring(0, Math.Min(30, fullText.Length))}...");
            }

            if (wordDocParaIndex < 20 && !string.IsNullOrWhiteSpace(fullText))
                _log($"段落{wordDocParaIndex}: 文本='{fullText.Substring(0, Math.Min(30, fullText.Length))}...', 样式='{originalStyle}'");

            if (string.IsNullOrWhiteSpace(fullText))
            {
                // Skipping blanks still advances wordDocParaIndex, which keeps WordDocumentIndex
                // aligned with the document's paragraph positions.
                wordDocParaIndex++;
                continue;
            }

            var paragraphType = PaperFilter.DetectParagraphType(fullText);

            // 核心检测：通过段落文本内容判断是否为标题（无论样式名）
            bool isHeadingByText = ParagraphAnalyzer.IsHeading(fullText, originalStyle);
            int level = isHeadingByText ? ParagraphAnalyzer.GetHeadingLevel(fullText) : 0;

            // 如果不是标题，保留原始样式名；只有内容判定为标题才替换为 Heading
            string styleId = isHeadingByText ? "Heading" : originalStyle;

            // The fallback fires only for non-blank paragraphs at indices 30, 60 and so on.
            // Example: a page break at paragraph 12 and text at paragraph 30 yield page 3; if
            // paragraph 30 is blank, no page is added.
            if (!isPageBreak && wordDocParaIndex > 0 && wordDocParaIndex % 30 == 0)
                pageNumber++;

            // ParagraphId falls back to "p" plus the body position when the paragraph has no
            // paraId.
            paragraphs.Add(new ParagraphInfo
            {
                Index = filteredIndex,
                Text = fullText,
                PageNumber = pageNumber,
                ParagraphId = para.ParagraphId?.Value ?? $"p{wordDocParaIndex}",
                StyleId = styleId,
                WordDocumentIndex = wordDocParaIndex,
                ParagraphType = paragraphType,
                IsHeadingByContent = isHeadingByText,
                HeadingLevel = level
            });

            wordDocParaIndex++;
            filteredIndex++;
        }
        return paragraphs;
    }

    /// <summary>
    /// Only the Text of runs that are direct children of the paragraph is collected, so runs nested
    /// inside other elements contribute nothing. Any run holding a CommentReference is dropped
    /// whole.
    /// </summary>
    private string ExtractParagraphTextWithoutComments(Paragraph para)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var run in para.Elements<Run>())
        {
            // 跳过包含批注引用的 Run
            bool hasCommentReference = run.Descendants<CommentReference>().Any();
            if (hasCommentReference) continue;

            foreach (var text in run.Elements<Text>())
            {
                sb.Append(text.Text);
            }
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// 解析 PDF 文档
    /// </summary>
    public List<ParagraphInfo> ParsePdfDocument(string filePath)
    {
        var paragraphs = new List<ParagraphInfo>();

        try
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(filePath);
            int paraIndex = 0;
            // pageNum is incremented first, so page numbers are 1-based. Pages without words are
            // still counted.
            int pageNum = 0;

            foreach (var page in document.GetPages())
            {
                pageNum++;
                var words = page.GetWords().ToList();
                if (words.Count == 0) continue;

                var lines = words
                    .GroupBy(w => Math.Round(w.BoundingBox.Bottom / 2) * 2)
                    .OrderByDescending(g => g.Key)
                    .Select(g => string.Join(" ", g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text)))
                    .ToList();

                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    if (string.IsNullOrWhiteSpace(trimmed) || trimmed.Length < 2)
                        continue;

                    var paragraphType = PaperFilter.DetectParagraphType(trimmed);
                    // PDF text carries no style, so null is passed in place of a style name.
                    bool isHeading = ParagraphAnalyzer.IsHeading(trimmed, null);
                    int level = isHeading ? ParagraphAnalyzer.GetHeadingLevel(trimmed) : 0;

                    // For PDFs, Index and WordDocumentIndex are the same running line count.
                    paragraphs.Add(new ParagraphInfo
                    {
                        Index = paraIndex,
                        Text = trimmed,
                        PageNumber = pageNum,
                        ParagraphId = $"pdf_p{paraIndex}",
                        StyleId = isHeading ? "Heading" : "Normal",
                        WordDocumentIndex = paraIndex,
                        ParagraphType = paragraphType,
                        IsHeadingByContent = isHeading,
                        HeadingLevel = level
                    });

                    paraIndex++;
                }
            }
        }
        catch (Exception ex)
        {
            _log("PDF解析失败: " + ex.Message);
            // Any failure inside the try, not only an open failure, surfaces as this generic
            // Exception, and the original is not attached as its inner exception.
            throw new Exception("PDF解析失败，请尝试使用Word格式");
        }

        return paragraphs;
    }

    /// <summary>
    /// 解析旧版 Word 文档
    /// </summary>
    public List<ParagraphInfo> ParseDocDocument(string filePath)
    {
        var docxPath = WordDocumentOperationService.ConvertDocToDocx(filePath);
        try
        {
            return ParseWordDocument(docxPath);
        }
        finally
        {
            // The converted file is deleted even when parsing throws, and a failed delete is
            // ignored so the parse result or the original exception still reaches the caller.
            try { File.Delete(docxPath); } catch { }
        }
    }
}
