/*
 * Reads a .docx through the Open XML SDK and splits its top-level paragraphs into body text and a
 * reference list, then finds in-text citation markers and guesses the citation style. Parse drives
 * the whole flow. It maps endnote ids to the numbers printed in the endnote text, and flattens
 * each paragraph with endnote references rewritten as [N]. It then locates the reference section,
 * turns its entries into RefListItem objects through CitationParser, collects markers from the
 * body paragraphs and classifies the format. The endnote map must be built before paragraph text
 * is collected. The reference list must be parsed before markers are extracted, because its
 * numbers decide which numeric markers count.
 */
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 解析 Word (.docx) 中的参考文献与正文引用标记
    /// </summary>
    public static class WordCitationParser
    {
        // 数字引用标记：[1] [2,3] [1-3] （支持中英文括号和连字符）
        private static readonly Regex _numMarkRe =
            new(@"[\[\(（【](\d[\d,，、\-–~～\s]*)[\]\)）】]", RegexOptions.Compiled);

        // 文档类型标识码检测（[J] [M] [C] [D] [R] [S] [N] [P] [A]）
        private static readonly Regex _docTypeMarkRe =
            new(@"\[[JMCDRSNPA]\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 作者-年份引用标记：(Author, 2020) (Author et al., 2020) (作者, 2020)
        private static readonly Regex _authorYearRe =
            new(@"\(([A-Za-z\u4e00-\u9fff][A-Za-z\u4e00-\u9fff\s,，\.]*(?:et al\.?|等)?,?\s*(?:19|20)\d{2}[a-z]?)\)",
                RegexOptions.Compiled);

        // 参考文献段落标题检测（允许带序号前缀和字间空格）
        private static readonly Regex _refSectionTitleRe =
            new(@"^[\s\d\.]*(?:参\s*考\s*文\s*献|References?|Bibliography|文\s*献)[\s\.]*$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 参考文献条目段落起始检测：[1] 开头
        private static readonly Regex _refItemRe =
            new(@"^[\[\(（【]?(\d{1,3})[\]\)）】\.\s]", RegexOptions.Compiled);

        /// <summary>
        /// Fills one WordDocumentAnalysis in stages, and every later stage reads what the earlier
        /// stages stored.
        /// </summary>
        public static WordDocumentAnalysis Parse(string docxPath)
        {
            var result = new WordDocumentAnalysis { FilePath = docxPath };

            // Opened read-only and disposed when Parse returns; exceptions from opening the file
            // propagate to the caller.
            using var doc = WordprocessingDocument.Open(docxPath, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            // Without a body, only FilePath is set and every other property keeps its default.
            if (body is null) return result;

            // ── 构建尾注 ID → 显示编号 映射 ─────────────────────────────
            var endnoteIdToRefNum = new Dictionary<int, int>();
            var endnotesPart = doc.MainDocumentPart?.EndnotesPart;
            if (endnotesPart?.Endnotes is not null)
            {
                foreach (Endnote en in endnotesPart.Endnotes.Elements<Endnote>())
                {
                    long enId = en.Id?.Value ?? -1;
                    // Ids of 1 or less are skipped, including a missing Id, which becomes -1, so
                    // only higher ids can receive a mapping.
                    if (enId <= 1) continue; // -1 分隔符, 0 连续分隔符
                    // 从尾注内容查找 [N] 格式编号
                    string enText = string.Concat(en.Descendants<Text>().Select(t => t.Text)).Trim();
                    // The number must lead the endnote text, optionally bracketed, and be followed
                    // by a bracket, dot or space: "[12] Smith, ..." maps to 12. An endnote that
                    // starts with words gets no entry.
                    var m = Regex.Match(enText, @"^\s*[\[\(（]?(\d{1,3})[\]\)）\.\s]");
                    if (m.Success && int.TryParse(m.Groups[1].Value, out int num))
                        endnoteIdToRefNum[(int)enId] = num;
                }
            }
            result.EndnoteIdToRefNum = endnoteIdToRefNum;

            // ── 收集段落文本（尾注引用替换为 [N] 格式）────────────────────
            var paras = body.Elements<Paragraph>().ToList();
            result.TotalParagraphs = paras.Count;
            // Only direct Paragraph children of the body are read, and every paragraph index used
            // later refers to this list.
            var paraTexts = paras.Select(p => GetParagraphText(p, endnoteIdToRefNum)).ToList();

            // ── 定位参考文献段落 ──────────────────────────────────────────
            int refStart = FindRefSectionStart(paraTexts);
            result.RefSectionStartIndex = refStart;

            // 正文段落 = 参考文献段落之前
            var bodyParas = refStart >= 0 ? paraTexts.Take(refStart).ToList() : paraTexts;
            // The paragraph at refStart is treated as the heading and lands in neither list; with
            // no section found, every paragraph is body text and the reference list is empty.
            var refParas  = refStart >= 0 ? paraTexts.Skip(refStart + 1).ToList() : new List<string>();

            result.BodyParagraphs = bodyParas;
            // Sums string lengths, so this counts characters of body text, spaces included, not
            // separate words.
            result.TotalWords     = bodyParas.Sum(p => p.Length);

            // ── 解析文中参考文献列表 ──────────────────────────────────────
            result.RefList = ParseRefList(refParas);
            // Unnumbered entries are numbered sequentially, so this set is non-empty whenever any
            // entry was parsed, which switches ExtractInTextMarks to exact matching.
            var knownRefNums = new HashSet<int>(result.RefList.Select(r => r.Number));

            // ── 解析正文引用标记 ──────────────────────────────────────────
            result.InTextMarks = ExtractInTextMarks(bodyParas, knownRefNums);

            // ── 检测文献格式 ──────────────────────────────────────────────
            result.DetectedFormat = DetectCitationFormat(result.RefList, result.InTextMarks);

            return result;
        }

        /// <summary>
        /// Concatenates the Text of the paragraph's direct Run children, so runs nested in other
        /// containers contribute nothing.
        /// </summary>
        private static string GetParagraphText(Paragraph para,
            Dictionary<int, int>? endnoteIdMap = null)
        {
            var sb = new StringBuilder();
            foreach (var run in para.Elements<Run>())
            {
                // A run holding an endnote reference contributes only the rewritten marker, and
                // any Text in that same run is dropped by the continue below.
                var endnoteRef = run.Descendants<EndnoteReference>().FirstOrDefault();
                if (endnoteRef is not null)
                {
                    // 将尾注引用替换为 [N] 格式，使 BodyParagraphs 中的引用可被
                    // ExtractInTextMarks 的精确匹配检测到
                    long id = endnoteRef.Id?.Value ?? -1;
                    // An id missing from the map becomes "[E5]"-style text, which the numeric
                    // marker patterns never match because they need a digit right after the
                    // bracket.
                    if (endnoteIdMap is not null && endnoteIdMap.TryGetValue((int)id, out int num))
                        sb.Append($"[{num}]");
                    else
                        sb.Append($"[E{id}]"); // 未知编号时保持可识别的格式
                    continue;
                }
                foreach (var t in run.Elements<Text>()) sb.Append(t.Text);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Scans backward, so the last heading that passes the check wins.
        /// </summary>
        private static int FindRefSectionStart(List<string> paraTexts)
        {
            // 策略1：找标题行"参考文献"/"References"
            for (int i = paraTexts.Count - 1; i >= 0; i--)
            {
                string t = paraTexts[i].Trim();
                if (_refSectionTitleRe.IsMatch(t))
                {
                    // 验证标题后确有编号条目
                    int end = Math.Min(i + 6, paraTexts.Count);
                    bool hasNext = false;
                    for (int j = i + 1; j < end; j++)
                    {
                        if (_refItemRe.IsMatch(paraTexts[j]) || paraTexts[j].Length > 20)
                        { hasNext = true; break; }
                    }
                    if (hasNext) return i;
                }
            }

            // 策略2：从末尾往前找"[1] ..." 模式（不含标题的情况）
            return FindRefSectionByPattern(paraTexts);
        }

        /// <summary>
        /// Used when no heading qualifies. Paragraphs count only if they start like an entry and
        /// exceed 15 characters, and a run shorter than three resets at the first paragraph that
        /// breaks it.
        /// </summary>
        private static int FindRefSectionByPattern(List<string> paraTexts)
        {
            // 从末尾找至少 3 个连续匹配 _refItemRe 的段落，以最后那个的前一段为起点
            int consecutive = 0;
            int firstMatch  = -1;

            for (int i = paraTexts.Count - 1; i >= 0; i--)
            {
                if (_refItemRe.IsMatch(paraTexts[i]) && paraTexts[i].Length > 15)
                {
                    consecutive++;
                    firstMatch = i;
                }
                else
                {
                    if (consecutive >= 3)
                        return firstMatch > 0 ? firstMatch - 1 : firstMatch;
                    consecutive = 0;
                    firstMatch = -1;
                }
            }
            // A run that reaches the top of the document returns its first index without stepping
            // back.
            return consecutive >= 3 ? firstMatch : -1;
        }

        // ── 参考文献列表解析 ──────────────────────────────────────────────────

        private static List<RefListItem> ParseRefList(List<string> refParas)
        {
            var items = new List<RefListItem>();
            var currentLines = new List<string>();
            // Number of the entry being assembled, shared with FlushCurrent through the closure.
            int currentNum = 0;

            // Joins the lines gathered for one numbered entry with spaces and stores them under
            // currentNum. Joined text shorter than five characters is not stored.
            void FlushCurrent()
            {
                if (currentLines.Count == 0) return;
                var raw = string.Join(" ", currentLines).Trim();
                if (raw.Length < 5) return;

                var parsed = CitationParser.Parse(raw);
                items.Add(new RefListItem
                {
                    Number  = currentNum,
                    RawText = raw,
                    Parsed  = parsed
                });
                currentLines.Clear();
            }

            // A numbered paragraph starts a new entry, and an unnumbered one continues the open
            // entry. Unnumbered paragraphs before any numbered one become separate entries.
            foreach (string para in refParas)
            {
                if (string.IsNullOrWhiteSpace(para)) continue;
                var m = _refItemRe.Match(para);
                if (m.Success)
                {
                    FlushCurrent();
                    // Cannot fail, because the group holds one to three digits.
                    currentNum = int.Parse(m.Groups[1].Value);
                    currentLines.Add(para);
                }
                else if (currentLines.Count > 0)
                {
                    currentLines.Add(para);
                }
                else
                {
                    // 文献条目无编号前缀（APA/MLA 格式）
                    var parsed = CitationParser.Parse(para);
                    items.Add(new RefListItem
                    {
                        Number  = items.Count + 1,
                        RawText = para,
                        Parsed  = parsed
                    });
                }
            }
            FlushCurrent();
            return items;
        }

        // ── 正文引用标记解析 ──────────────────────────────────────────────────

        private static List<InTextCitationMark> ExtractInTextMarks(
            List<string> bodyParas, HashSet<int>? knownRefNums = null)
        {
            // Works per body paragraph. In numeric mode only known reference numbers count;
            // otherwise heuristics filter out look-alikes. Author-year markers are added in both
            // modes, and the result keeps the first mark for each paragraph, marker text and
            // number.
            var marks = new List<InTextCitationMark>();

            for (int paraIdx = 0; paraIdx < bodyParas.Count; paraIdx++)
            {
                string para = bodyParas[paraIdx];
                if (string.IsNullOrWhiteSpace(para)) continue;

                // 跳过参考文献条目段落（以 [N] 开头且含文献类型标识的条目本身不是正文引用）
                if (IsParagraphARefItem(para)) continue;

                // 数字引用 — 精确匹配：已知参考文献编号集合存在时，
                // 只把与已知编号对应的 [N] 视为引用
                if (knownRefNums is not null && knownRefNums.Count > 0)
                {
                    // 提取段落中所有已知引用编号，每个编号独立生成一个标记
                    foreach (int knownNum in knownRefNums)
                    {
                        // Each occurrence of "[N]" becomes a mark; searchFrom moves past the
                        // marker so the same occurrence is not found again.
                        string marker = $"[{knownNum}]";
                        int searchFrom = 0;
                        int found;
                        while ((found = para.IndexOf(marker, searchFrom, StringComparison.Ordinal)) >= 0)
                        {
                            marks.Add(new InTextCitationMark
                            {
                                ParagraphIndex = paraIdx,
                                ParagraphText  = para.Length > 200 ? para[..200] + "…" : para,
                                MarkerText     = marker,
                                RefNumber      = knownNum,
                                Context        = ExtractContext(para, found, 60)
                            });
                            searchFrom = found + marker.Length;
                        }
                    }

                    // 方括号内的多编号/范围引用，如 [2,3] [1-3]
                    foreach (Match m in _numMarkRe.Matches(para))
                    {
                        // Only square or 【 brackets count here, so "(2,3)" is ignored. "[2,3]"
                        // yields marks for 2 and 3 when both are known. A "[3]" already found
                        // above is removed again by the final grouping.
                        if (!m.Value.StartsWith('[') && !m.Value.StartsWith('【')) continue;
                        foreach (int num in ExtractNumbers(m.Value))
                        {
                            if (!knownRefNums.Contains(num)) continue;
                            marks.Add(new InTextCitationMark
                            {
                                ParagraphIndex = paraIdx,
                                ParagraphText  = para.Length > 200 ? para[..200] + "…" : para,
                                MarkerText     = m.Value,
                                RefNumber      = num,
                                Context        = ExtractContext(para, m.Index, 60)
                            });
                        }
                    }
                }
                else
                {
                    // 无已知参考列表时（如只有正文无参考文献的情况），退回原有启发式
                    foreach (Match m in _numMarkRe.Matches(para))
                    {
                        string markerText = m.Value;
                        if (markerText.Contains('.')) continue;
                        // A lone number above 200, such as "(2021)", is taken as a page or year,
                        // not a citation.
                        if (IsLikelyPageOrYear(markerText)) continue;
                        if (IsLikelyInlineEnum(markerText)) continue; // 跳过 (1) (2) 内联编号
                        // Despite its name, this window spans ten characters on each side of the
                        // marker start, so a type code like "[J]" just before or just after the
                        // marker causes a skip.
                        string before  = ExtractContext(para, m.Index, 10);
                        bool precededByDocType = _docTypeMarkRe.IsMatch(before);
                        if (precededByDocType) continue; // 跳过 [J] [M] [C] [D] [R] [S] [N] [P] [A]

                        var nums = ExtractNumbers(markerText);
                        foreach (int num in nums)
                        {
                            marks.Add(new InTextCitationMark
                            {
                                ParagraphIndex = paraIdx,
                                ParagraphText  = para.Length > 200 ? para[..200] + "…" : para,
                                MarkerText     = markerText,
                                RefNumber      = num,
                                Context        = ExtractContext(para, m.Index, 60)
                            });
                        }
                    }

                }

                    // 作者-年份引用
                    foreach (Match m in _authorYearRe.Matches(para))
                    {
                        // These marks set RefAuthorYear and leave RefNumber unset; the captured
                        // group omits the parentheses.
                        marks.Add(new InTextCitationMark
                        {
                            ParagraphIndex = paraIdx,
                            ParagraphText  = para.Length > 200 ? para[..200] + "…" : para,
                            MarkerText     = m.Value,
                            RefAuthorYear  = m.Groups[1].Value,
                            Context        = ExtractContext(para, m.Index, 60)
                        });
                    }
            }

            // 去重（同段落+同标记+同参考编号）
            return marks
                .GroupBy(m => $"{m.ParagraphIndex}_{m.MarkerText}_{m.RefNumber}")
                .Select(g => g.First())
                .ToList();
        }

        private static bool IsLikelyPageOrYear(string text)
        {
            // 排除纯数字 > 200 的情况（页码/年份）
            // 提取纯数字部分（去除 [ ] ( ) （）【】空格等）
            string pureNum = Regex.Replace(text, @"[\[\]\(\)（）【】]", "").Trim();
            // Only a single bare number parses; "[2, 3]" keeps its comma, fails TryParse and is
            // kept.
            if (int.TryParse(pureNum, out int n))
            {
                if (n > 200) return true;          // 年份或页码
                if (n >= 1900 && n <= 2100) return true; // 年份
            }
            return false;
        }

        /// <summary>
        /// 判断无已知引用编号时的独立标记，如 (1) (2) (3) (4) - 
        /// 单数字内联编号容易和 [1][2] 并列文档类型标码混淆
        /// </summary>
        private static bool IsLikelyInlineEnum(string markerText)
        {
            // Matches only one digit in full-width parentheses, such as "（3）"; an ASCII "(3)" does
            // not match.
            return Regex.IsMatch(markerText, @"^（\d）$");
        }

        /// <summary>判断整个段落是否是参考文献条目（含文献类型标识且以 [N] 起始）</summary>
        private static bool IsParagraphARefItem(string para)
        {
            // 参考文献条目格式通常为 [N] 作者. 标题[J]. 来源, 年份
            return _docTypeMarkRe.IsMatch(para) && _refItemRe.IsMatch(para);
        }

        /// <summary>
        /// Brackets and whitespace are removed first, so "[ 1 - 3 ]" becomes "1-3".
        /// </summary>
        private static List<int> ExtractNumbers(string text)
        {
            var result = new List<int>();
            // 去掉方括号、空格
            string clean = Regex.Replace(text, @"[\[\]\(\)（）【】\s]", "");

            // 范围格式：3-5 → 3,4,5
            var rangeM = Regex.Match(clean, @"^(\d+)[-–~～](\d+)$");
            if (rangeM.Success)
            {
                int from = int.Parse(rangeM.Groups[1].Value);
                int to   = int.Parse(rangeM.Groups[2].Value);
                // A range expands to at most 11 numbers: "1-30" gives 1 to 11, and a reversed
                // range like "5-3" gives nothing. Range ends skip the 1 to 500 filter applied to
                // lists below.
                for (int n = from; n <= Math.Min(to, from + 10); n++)
                    result.Add(n);
            }
            else
            {
                foreach (Match m in Regex.Matches(clean, @"\d+"))
                {
                    // In list form every digit run counts: "2,3、7" gives 2, 3 and 7, and values
                    // outside 1 to 500 are dropped.
                    if (int.TryParse(m.Value, out int n) && n >= 1 && n <= 500)
                        result.Add(n);
                }
            }

            // Repeated numbers collapse, so "[2,3,3]" yields 2 and 3.
            return result.Distinct().ToList();
        }

        /// <summary>
        /// Takes up to radius characters on each side of pos and marks each clipped side with an
        /// ellipsis. With length 100, pos 10 and radius 60, it returns characters 0 to 69 followed
        /// by "…".
        /// </summary>
        private static string ExtractContext(string para, int pos, int radius)
        {
            int from = Math.Max(0, pos - radius);
            int to   = Math.Min(para.Length, pos + radius);
            string ctx = para[from..to];
            if (from > 0) ctx = "…" + ctx;
            if (to < para.Length) ctx += "…";
            return ctx;
        }

        // ── 格式识别 ──────────────────────────────────────────────────────────

        private static string DetectCitationFormat(List<RefListItem> refs, List<InTextCitationMark> marks)
        {
            // Without reference entries the result is "Unknown" whatever markers were found.
            if (refs.Count == 0) return "Unknown";

            // 统计文中标记类型
            int numCount = marks.Count(m => m.RefNumber > 0);
            int authCount = marks.Count(m => !string.IsNullOrEmpty(m.RefAuthorYear));

            // A tie, including zero against zero, counts as AuthorYear.
            string dominant = numCount > authCount ? "Numeric" : "AuthorYear";

            // GB/T 7714 文后：包含 [J] [M] [C] 等文献类型标志
            bool hasBracketType = refs.Any(r =>
                Regex.IsMatch(r.RawText, @"\[[JMCDNRP]\]"));
            bool hasAuthorYear = refs.Any(r =>
                Regex.IsMatch(r.RawText, @"\(\d{4}\)" ));  // APA 文献日期含括号

            // Checked in order: a type code wins outright. APA needs a parenthesized year in the
            // references plus author-year markers in the majority. "Mixed" is left only when
            // author-year markers dominate but no entry has a parenthesized year.
            if (hasBracketType) return "GB/T 7714";
            if (hasAuthorYear && dominant == "AuthorYear") return "APA";
            if (dominant == "Numeric") return "Numeric";
            return "Mixed";
        }
    }
}
