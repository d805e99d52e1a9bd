/*
 * Classifies each paragraph of a Word document against the format rules of a
 * PaperFormatSpecification and returns the mappings with the AI token count. Phase 0 reads the
 * body once, read-only, and runs a section state machine (cover, abstracts, table of contents,
 * body, references and so on). It tags every paragraph with a context, including paragraphs in
 * table cells. Phase 2 tries section-aware rules, then plain keyword rules, then looser
 * heuristics. Leftovers go to one AI request, anything still unmapped becomes body_text, and
 * rule-matched non-body paragraphs get a second AI pass that can overwrite them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using AcademicPaperAssistant.Models;
using System.Windows;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// Every member is static and the only fields are read-only keyword arrays, so each call
    /// carries its state through parameters and the returned analysis list.
    /// </summary>
    public class PaperAnalysisService
    {
        /// <summary>
        /// Returns the analyses in document order, where list position equals ParagraphIndex,
        /// together with the tokens reported by both AI passes. Cancellation is checked once per
        /// paragraph in the rule loop and is also passed to the AI calls. The document file is
        /// closed before any AI work starts. Progress climbs through 5, 10, 20, 25, 50, 55, 90 and
        /// 100, and steps whose branch is not taken send no report.
        /// </summary>
        public static async Task<(List<EnhancedParagraphAnalysis> Results, int TotalTokens)> AnalyzeParagraphsAsync(
            string docPath,
            PaperFormatSpecification spec,
            IProgress<FormatProgress>? progress = null,
            CancellationToken ct = default)
        {
            progress?.Report(new FormatProgress { Message = "读取目标文档段落...", Percent = 5 });

            List<EnhancedParagraphAnalysis> results;
            // The package is opened read-only and disposed at the end of this block, so everything
            // after it works only on the analysis list built inside.
            using (var doc = WordprocessingDocument.Open(docPath, false))
            {
                var body = doc.MainDocumentPart?.Document?.Body
                    ?? throw new InvalidOperationException("无法读取目标文档");

                progress?.Report(new FormatProgress { Message = "Phase 0: 章节边界识别...", Percent = 10 });
                results = BuildEnhancedAnalyses(body, doc);
            }

            int total = results.Count;

            // 🔍 诊断：输出章节标记分布（Phase 0 结果）
            var sectionCounts = results.GroupBy(r => r.SectionContext).OrderBy(g => g.Key)
                .Select(g => $"{g.Key}={g.Count()}");
            // Writes one Context=count pair per section, ordered by the enum's underlying value.
            // The statistics and the logs that follow only read the results and change nothing.
            System.Diagnostics.Debug.WriteLine($"[Phase0] 段落章节分布: {string.Join(", ", sectionCounts)}");
            int tocEntries = results.Count(r => r.IsTocEntry);
            int tocInTocSection = results.Count(r => r.IsTocEntry && r.SectionContext == PaperSectionContext.TableOfContents);
            System.Diagnostics.Debug.WriteLine($"[Phase0] 目录条目: 总共{tocEntries}个, 其中标记为TOC区域={tocInTocSection}个");

            // 确认摘要章节边界识别
            PaperSectionContext? lastSection = null;
            // Logs only at transitions. A paragraph is printed when its context differs from the
            // previous one, so contexts Cover, Cover, AbstractChinese produce two lines, at #0 and
            // #2.
            for (int i = 0; i < results.Count; i++)
            {
                var r = results[i];
                if (r.SectionContext != lastSection)
                {
                    // Previews are trimmed and cut to 40 characters plus "...", so a 100-character
                    // paragraph logs only its first 40 characters.
                    string preview = r.Text.Trim().Length <= 40 ? r.Text.Trim() : r.Text.Trim().Substring(0, 40) + "...";
                    System.Diagnostics.Debug.WriteLine($"[Phase0] 段落#{i} 进入章节 {r.SectionContext}: \"{preview}\"");
                    lastSection = r.SectionContext;
                }
            }

            // 确认摘要章节被正确标记
            for (int i = 70; i <= Math.Min(81, results.Count - 1); i++)
            {
                var p = results[i];
                string preview = p.Text.Trim().Length <= 50 ? p.Text.Trim() : p.Text.Trim().Substring(0, 50) + "...";
                System.Diagnostics.Debug.WriteLine($"[Phase0-确认] #{i} Section={p.SectionContext} Style='{p.WordStyleHint}' IsTocEntry={p.IsTocEntry} Text='{preview}'");
            }

            // 🔍 前10个段落Section确认
            for (int i = 0; i < Math.Min(10, results.Count); i++)
            {
                var r = results[i];
                string preview = r.Text.Trim().Length <= 40 ? r.Text.Trim() : r.Text.Trim().Substring(0, 40) + "...";
                System.Diagnostics.Debug.WriteLine($"[Phase0-Dbg] #{i} Section={r.SectionContext} TOC={r.IsTocEntry} Style={r.OriginalStyleId} WordHint={r.WordStyleHint} Text=\"{preview}\"");
            }

            progress?.Report(new FormatProgress { Message = $"共 {total} 个段落，Phase 0 完成", Percent = 20 });

            progress?.Report(new FormatProgress { Message = "Phase 2: 章节感知规则匹配...", Percent = 25 });

            // Every key stored in the loop below comes from FindStyleKey or a TryGetValue check,
            // and both only return keys present in this map, so the styleMap[...] indexers in the
            // loop cannot miss.
            var styleMap = spec.BuildStyleMap();
            // Collects positions in results of paragraphs no rule matched; this list becomes the
            // set sent to the AI.
            var unmatched = new List<int>();

            for (int i = 0; i < results.Count; i++)
            {
                // A cancel here throws OperationCanceledException before this paragraph is mapped;
                // paragraphs before it keep the mappings already written to them.
                ct.ThrowIfCancellationRequested();
                var r = results[i];

                // TOC/TOC-field paragraphs MUST be skipped — they would otherwise be
                // matched as reference/中图分类号/heading and repeatedly change their styles.
                if (r.IsTocEntry)
                {
                    // TOC entries get only a label. MappedStyleKey stays unset, and that empty key
                    // also keeps them out of the second AI pass further down.
                    r.MappedRuleName = "目录条目(跳过)";
                    r.Source = MappingSource.Heuristic;
                    continue;
                }

                // 在明确的目录区域内跳过所有段落（不仅仅是目录条目）
                if (r.SectionContext == PaperSectionContext.TableOfContents)
                {
                    // Unlike the entry check above, this skips every paragraph in the
                    // TableOfContents context, including its title line and plain text between
                    // entries. They get the same kind of label and never reach the AI.
                    r.MappedRuleName = "目录区域(跳过)";
                    r.Source = MappingSource.Heuristic;

                    // 🔍 诊断：目录区域段落确实被跳过了
                    if (i < 200)
                    {
                        // The skip log is limited to the first 200 results.
                        string preview = r.Text.Length <= 40 ? r.Text : r.Text.Substring(0, 40) + "...";
                        System.Diagnostics.Debug.WriteLine($"[Phase2-Skip] #{i} TOC area skip: \"{preview}\"");
                    }
                    continue;
                }

                if (string.IsNullOrWhiteSpace(r.Text))
                {
                    // Blank paragraphs map straight to body_text without consulting any rule.
                    // Image-only paragraphs also land here, because their text is empty. The
                    // display name falls back to the literal 正文 when the map has no body_text
                    // rule, but the key is set to body_text either way.
                    r.MappedStyleKey = "body_text";
                    r.MappedRuleName = styleMap.TryGetValue("body_text", out var body) ? body.DisplayName : "正文";
                    r.Source = MappingSource.Heuristic;
                    continue;
                }

                // Mixed paragraph: drawing + caption text (e.g. "[image]算法流程图" or "[image]图1 系统架构图")
                if (r.HasDrawing && !r.IsImageOnly)
                {
                    // Check if the text after drawing is a caption
                    // ParagraphAnalysis already has this info from the caption detection in AnalyzeParagraphElement
                    if (r.ImageCaptionText != null)
                    {
                        // Try to match the caption text in the mixed paragraph.
                        string? mixedCaptionKey = TryMatchFigureCaptionInMixedParagraph(r.ImageCaptionText, styleMap);
                        // Only a drawing followed by caption-like text is mapped, using the text
                        // of the runs after the image. For example, "[image]图1 系统架构图" yields
                        // figure_caption if that rule exists.
                        if (mixedCaptionKey != null)
                        {
                            r.MappedStyleKey = mixedCaptionKey;
                            r.MappedRuleName = styleMap[mixedCaptionKey].DisplayName;
                            r.Source = MappingSource.Heuristic;
                            continue;
                        }
                    }
                    // Drawing paragraphs without a recognised caption keep no style key and are
                    // not queued for the AI, so their formatting is not reassigned.
                    continue; // Keep drawings untouched
                }

                // 第一层：章节感知规则匹配（最高精度）
                string? sectionMatched = TrySectionContextMatch(r, styleMap);
                // Section-aware and content matches are recorded as DirectId and heuristic ones as
                // Heuristic. Both sources qualify for the second AI pass unless their key is
                // body_text.
                if (sectionMatched != null)
                {
                    r.MappedStyleKey = sectionMatched;
                    r.MappedRuleName = styleMap[sectionMatched].DisplayName;
                    r.Source = MappingSource.DirectId;

                    // 🔍 诊断：前50段成功匹配信息
                    if (i < 50)
                    {
                        // Match logs cover only the first 50 paragraphs.
                        string preview = r.Text.Length <= 30 ? r.Text : r.Text.Substring(0, 30) + "...";
                        System.Diagnostics.Debug.WriteLine($"[Phase2-Match] #{i} -> {sectionMatched} \"{preview}\" (SectionContext={r.SectionContext})");
                    }
                    continue;
                }

                // 回退：通用内容匹配（frontmatter 关键字等）
                string? contentMatched = TryContentMatch(r.Text, styleMap);
                // Content matching runs only when the section rules returned null. Examples are a
                // Cover line longer than 60 characters, a short unnumbered References line, or a
                // body rule whose key the map lacks.
                if (contentMatched != null)
                {
                    r.MappedStyleKey = contentMatched;
                    r.MappedRuleName = styleMap[contentMatched].DisplayName;
                    r.Source = MappingSource.DirectId;
                    if (i < 50)
                    {
                        string preview = r.Text.Length <= 30 ? r.Text : r.Text.Substring(0, 30) + "...";
                        System.Diagnostics.Debug.WriteLine($"[Phase2-Match] #{i} -> {contentMatched} \"{preview}\" (content fallback)");
                    }
                    continue;
                }

                // 回退：增强启发式（WordStyleHint + 更宽松的模式）
                string? enhanced = TryEnhancedHeuristicMatch(r, styleMap);
                // The last rule layer relies on Word style hints and numbering patterns. Its
                // results are marked Heuristic rather than DirectId.
                if (enhanced != null)
                {
                    r.MappedStyleKey = enhanced;
                    r.MappedRuleName = styleMap[enhanced].DisplayName;
                    r.Source = MappingSource.Heuristic;
                    if (i < 50)
                    {
                        string preview = r.Text.Length <= 30 ? r.Text : r.Text.Substring(0, 30) + "...";
                        System.Diagnostics.Debug.WriteLine($"[Phase2-Match] #{i} -> {enhanced} \"{preview}\" (heuristic fallback)");
                    }
                    continue;
                }

                // Nothing matched, so the index is queued for the AI. MappedStyleKey stays unset
                // until the AI or the body_text fallback below fills it.
                r.Source = MappingSource.Unmatched;
                unmatched.Add(i);
            }

            // 🔍 Phase 2 匹配统计
            var matchDist = results.Select((r, idx) => new { r, idx, matched = !unmatched.Contains(idx) })
                .GroupBy(x => $"{x.r.SectionContext}_{(x.matched ? "已匹配" : "待AI")}")
                .OrderBy(g => g.Key)
                .Select(g => $"{g.Key}={g.Count()}");
            // Groups every paragraph by context and by whether it was queued, for example
            // "Body_待AI=4, Body_已匹配=96". unmatched.Contains scans the list once per paragraph.
            System.Diagnostics.Debug.WriteLine($"[Phase2] 匹配结果: {string.Join(", ", matchDist)}");

            progress?.Report(new FormatProgress { Message = $"匹配完成，{unmatched.Count} 个段落待 AI 识别...", Percent = 50 });

            // Sums tokens from both AI passes. It stays 0 when no request is made or every request
            // fails.
            int totalTokens = 0;

            // ── Deep think: all unmatched paragraphs in ONE request ──
            // Every paragraph is a pending JSON mapping entry. No batching, no windowing.
            if (unmatched.Count > 0)
            {
                progress?.Report(new FormatProgress { Message = $"正在调用 AI 一次性识别 {unmatched.Count} 个段落...", Percent = 55 });

                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Cast builds a new list holding the same analysis objects. They are class
                // instances, since they are cast to a base type, so AI writes through that list
                // show up in results.
                totalTokens = await AiMatchAllAsync(results.Cast<ParagraphAnalysis>().ToList(), unmatched, styleMap, "body_text", progress, ct);
                sw.Stop();
                // 所有 AI 未能映射的段落全部归 body_text
                foreach (var idx in unmatched)
                {
                    // Runs whether or not the AI answered. With no API key or a failed call,
                    // AiMatchAllAsync maps nothing, so every queued paragraph becomes body_text
                    // with Source Heuristic, and these are then excluded from the second pass.
                    var r = results[idx];
                    if (r.MappedStyleKey == null)
                    {
                        r.MappedStyleKey = "body_text";
                        r.MappedRuleName = styleMap.TryGetValue("body_text", out var bodyRule) ? bodyRule.DisplayName : "正文";
                        r.Source = MappingSource.Heuristic;
                    }
                }
            }

            // ── Layer 2: second-pass on remaining non-body paragraphs ──
            var remaining = new List<int>();
            // Second-pass selection takes rule-mapped paragraphs with text and a key other than
            // body_text, such as headings, captions, abstract parts and reference items. AI-mapped
            // paragraphs (Source AI) and the labelled TOC paragraphs (no key) fall out here.
            for (int i = 0; i < results.Count; i++)
            {
                var r = results[i];
                if (r.Source != MappingSource.DirectId && r.Source != MappingSource.Heuristic) continue;
                if (string.IsNullOrWhiteSpace(r.Text)) continue;
                string key = r.MappedStyleKey ?? "";
                if (key == "body_text" || key == "") continue;
                remaining.Add(i);
            }

            if (remaining.Count > 0)
            {
                progress?.Report(new FormatProgress { Message = $"AI 二次校正中（{remaining.Count} 个非正文段落）...", Percent = 90 });

                // The AI routine treats these indices as its queued set, so it may overwrite a
                // rule result with any key present in the map and set Source to AI. If the call
                // fails, the rule results stand.
                totalTokens += await AiMatchAllAsync(results.Cast<ParagraphAnalysis>().ToList(), remaining, styleMap, "body_text", progress, ct);
            }

            progress?.Report(new FormatProgress { Message = "段落分析完成", Percent = 100 });
            // Returns the same list built in Phase 0; its objects carry every mapping made above.
            return (results, totalTokens);
        }

        /// <summary>
        /// 仅执行 Phase 0：返回带章节上下文的段落分析
        /// </summary>
        public static async Task<List<EnhancedParagraphAnalysis>> GetSectionContextsAsync(string docPath)
        {
            // Runs Phase 0 alone on the thread pool, so the synchronous OpenXML reading does not
            // block the caller. No style map, rule matching or AI call is involved.
            return await Task.Run(() =>
            {
                using (var doc = WordprocessingDocument.Open(docPath, false))
                {
                    var body = doc.MainDocumentPart?.Document?.Body
                        ?? throw new InvalidOperationException("无法读取目标文档");
                    return BuildEnhancedAnalyses(body, doc);
                }
            });
        }

        // ═══════════════════════════════════════════════
        //  章节上下文系统（Phase 0）
        // ═══════════════════════════════════════════════

        /// <summary>
        /// 摘要关键词（中文、英文）
        /// </summary>
        static readonly string[] AbstractCnKeywords = { "摘要", "摘　要", "摘  要", "内容摘要" };
        /// <summary>
        /// These keyword lists drive DetectSectionBoundary, which compares them case-insensitively
        /// as exact text or as a prefix. The variants with full-width or doubled spaces cover
        /// titles typed with spacing. The Ack and Appendix lists are reused by
        /// TrySectionContextMatch to spot those section titles.
        /// </summary>
        static readonly string[] AbstractEnKeywords = { "Abstract", "ABSTRACT", "Summary", "SUMMARY" };
        static readonly string[] TocKeywords = { "目录", "目　录", "目  录", "Table of Contents", "TABLE OF CONTENTS", "Contents" };
        static readonly string[] RefKeywords = { "参考文献", "参 考 文 献", "References", "REFERENCES", "Bibliography" };
        static readonly string[] AckKeywords = { "致谢", "致　谢", "致  谢", "鸣谢", "Acknowledgment", "Acknowledgement", "ACKNOWLEDGMENT" };
        static readonly string[] AppendixKeywords = { "附录", "附　录", "Appendix", "APPENDIX" };
        static readonly string[] DeclarationKeywords = { "独创性声明", "学位论文原创性声明", "原创性声明", "声明", "Declaration" };

        /// <summary>
        /// 构建带章节上下文的段落分析（Phase 0 核心）
        ///
        /// 设计原则：只用 Word 原始属性（StyleId, NumberingProperties）+ 最少量的文本关键词
        /// </summary>
        private static List<EnhancedParagraphAnalysis> BuildEnhancedAnalyses(
            Body body, WordprocessingDocument doc)
        {
            var results = new List<EnhancedParagraphAnalysis>();

            // 只遍历 Body 的直接子元素（段落与表格）
            PaperSectionContext currentContext = PaperSectionContext.Cover;
            // The context starts at Cover and changes only when a boundary is detected.
            // globalIndex counts every paragraph added, including table-cell paragraphs, and
            // becomes both ParagraphIndex and the list position.
            int globalIndex = 0;

            // ═══ 识别目录 TOC 区域（通过 Word TOC 字段）═══
            // 目录条目的特征是带有 Word 字段（TOC），而非章节正文开头的特征
            var tocFieldParaIndices = new HashSet<int>();
            // This pre-scan must count paragraphs exactly as the main loop below does, table-cell
            // paragraphs row by row and cell by cell, so that paraIdxScan equals globalIndex. For
            // a body of paragraph, 2x2 table with one paragraph per cell, paragraph, the last
            // paragraph gets index 5.
            int paraIdxScan = 0;
            foreach (var e in body.ChildElements)
            {
                if (e is Table scanTable)
                {
                    paraIdxScan += scanTable.Elements<TableRow>()
                        .SelectMany(row => row.Elements<TableCell>())
                        .SelectMany(cell => cell.Elements<Paragraph>())
                        .Count();
                    continue;
                }
                if (e is not Paragraph scanPara) continue;
                // 段落级字段
                foreach (var fldChar in scanPara.Descendants<DocumentFormat.OpenXml.Wordprocessing.FieldChar>())
                {
                    // A paragraph counts as a TOC field paragraph when a Begin field character's
                    // run is directly followed by a run whose field code starts with TOC. One hit
                    // is enough, hence the break.
                    if (fldChar.FieldCharType?.Value == DocumentFormat.OpenXml.Wordprocessing.FieldCharValues.Begin)
                    {
                        var nextRun = fldChar.Parent?.NextSibling<Run>();
                        if (nextRun?.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.FieldCode>()?.Text?.TrimStart()?.StartsWith("TOC", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            tocFieldParaIndices.Add(paraIdxScan);
                            break;
                        }
                    }
                }
                paraIdxScan++;
            }

            // 构建列表编号前缀 Map
            var numberingPrefixMap = WordNumberingHelper.BuildNumberingPrefixMap(body, doc);

            foreach (var element in body.ChildElements)
            {
                if (element is Paragraph para)
                {
                    // Each body paragraph is analysed and first given the current context, so the
                    // checks below can still replace that context for this same paragraph when it
                    // opens a section.
                    var analysis = AnalyzeParagraphElement(para, globalIndex, insideTable: false, numberingPrefixMap);

                    analysis.SectionContext = currentContext;

                    // ═══ 章节边界检测（只做关键词匹配，不做全局递归搜索）═══
                    if (currentContext != PaperSectionContext.TableOfContents)
                    {
                        // Boundary detection is suspended inside the table of contents. Entry
                        // lines such as a short "参考文献 …… 45" start with section keywords and would
                        // otherwise switch the context.
                        var sectionBoundary = DetectSectionBoundary(analysis.Text, analysis.WordStyleHint);
                        if (sectionBoundary != null)
                        {
                            currentContext = sectionBoundary.Value;
                            analysis.SectionContext = currentContext;
                        }
                        // 防御：摘要后面没有标准的结构化分隔符时，
                        // 英文摘要区域内累计的正文字符数超过 3000 → 退出摘要，进入正文
                        else if (currentContext == PaperSectionContext.AbstractEnglish
                              && globalIndex > 30 && globalIndex < 100)
                        {
                            // Fallback exit from the English abstract when no later title is
                            // recognised; it applies only to results 31 to 99. It sums the trimmed
                            // lengths of up to 80 earlier results of any context, skipping keyword
                            // lines, exact titles and lines under 5 characters. Once the sum
                            // passes 3000, this paragraph starts Body; for example, ten earlier
                            // 320-character paragraphs reach 3200 at the tenth.
                            int consecutiveAbstractChars = 0;
                            for (int back = globalIndex - 1; back >= Math.Max(0, globalIndex - 80); back--)
                            {
                                var prev = results[back];
                                string prevText = prev.Text.Trim();
                                bool isAbstractKeywordLine = prevText.StartsWith("关键词") || prevText.StartsWith("关键字")
                                    || prevText.StartsWith("Keywords") || prevText.StartsWith("Key words")
                                    || prevText.Length < 5; // 标签行
                                bool isAbstractTitle = prevText.Equals("摘要") || prevText.Equals("Abstract")
                                    || prevText.Equals("ABSTRACT") || prevText.Equals("Summary");
                                if (isAbstractKeywordLine || isAbstractTitle) continue; // 跳过关键词和标题

                                consecutiveAbstractChars += prevText.Length;
                                if (consecutiveAbstractChars > 3000)
                                {
                                    currentContext = PaperSectionContext.Body;
                                    analysis.SectionContext = currentContext;
                                    break; // 已经切换上下文
                                }
                            }
                        }
                    }

                    // ═══ 目录结束后进入正文的检测 ═══
                    if (currentContext == PaperSectionContext.Unknown
                        || currentContext == PaperSectionContext.AbstractChinese
                        || currentContext == PaperSectionContext.AbstractEnglish
                        || currentContext == PaperSectionContext.TableOfContents)
                    {
                        // 检测"第N章"等正文章首标记
                        if (IsFirstBodyChapter(analysis.Text)
                            && !(currentContext == PaperSectionContext.TableOfContents
                                 && (analysis.IsTocEntry
                                     || para.Descendants<Hyperlink>().Any(h => h.Anchor?.Value?.StartsWith("_Toc", StringComparison.Ordinal) == true)
                                     || Regex.IsMatch(analysis.Text.Trim(), @"(\.{3,}|…+)\s*\d+$"))))
                        {
                            // A chapter-start line moves an Unknown, abstract or TOC context to
                            // Body. Inside the TOC the line still counts as an entry if it is a
                            // TOC field paragraph, links to a _Toc bookmark, or ends in dot
                            // leaders or an ellipsis plus a page number. So "第1章 绪论……1" stays in
                            // the TOC while "第1章 绪论" opens the body.
                            currentContext = PaperSectionContext.Body;
                            analysis.SectionContext = currentContext;
                        }
                    }

                    if (currentContext == PaperSectionContext.AbstractEnglish
                        || currentContext == PaperSectionContext.Unknown
                        || currentContext == PaperSectionContext.AbstractChinese)
                    {
                        // Detects a TOC that has no title line, between results 11 and 199. An
                        // abstract or Unknown paragraph switches to TableOfContents when it
                        // contains a TOC word, contains six dots or ends in dot leaders and a page
                        // number (these two need more than 10 characters), or was found as a TOC
                        // field paragraph.
                        if (globalIndex > 10 && globalIndex < 200)
                        {
                            string trimmedText = analysis.Text.Trim();
                            bool hasTocMarker = trimmedText.Contains("目录") || trimmedText.Contains("目  录")
                                || trimmedText.Contains("Contents") || trimmedText.Contains("TABLE OF CONTENTS");
                            bool hasTocDots = trimmedText.Length > 10
                                && (trimmedText.Contains("......")
                                    || System.Text.RegularExpressions.Regex.IsMatch(trimmedText, @"\.{3,}\s*\d+$"));
                            bool isTocFieldParagraph = tocFieldParaIndices.Contains(globalIndex);

                            if (hasTocMarker || hasTocDots || isTocFieldParagraph)
                            {
                                if (currentContext != PaperSectionContext.TableOfContents)
                                {
                                    // From here on, only a chapter-start line that is not an
                                    // entry, tested in the Body check above, can leave the TOC
                                    // context.
                                    currentContext = PaperSectionContext.TableOfContents;
                                    analysis.SectionContext = currentContext;
                                }
                            }
                        }
                    }

                    if (currentContext != PaperSectionContext.TableOfContents &&
                        currentContext != PaperSectionContext.Unknown &&
                        (currentContext == PaperSectionContext.AbstractEnglish
                         || currentContext == PaperSectionContext.AbstractChinese))
                    {
                        // 也要检测正文章首标记（和上面的章节边界检测一样）
                        if (IsFirstBodyChapter(analysis.Text))
                        {
                            currentContext = PaperSectionContext.Body;
                            analysis.SectionContext = currentContext;
                        }
                    }

                    results.Add(analysis);
                    globalIndex++;
                }
                else if (element is Table table)
                {
                    // Table-cell paragraphs inherit the current context but never change it, so a
                    // table cannot open a section. Every paragraph in the first row is hinted
                    // TableHeader, replacing its Word style hint. TrySectionContextMatch maps
                    // those to table_header and the rest to table_body.
                    int tableRowIndex = 0;
                    foreach (var row in table.Elements<TableRow>())
                    {
                        foreach (var cell in row.Elements<TableCell>())
                        {
                            foreach (var cellPara in cell.Elements<Paragraph>())
                            {
                                var analysis = AnalyzeParagraphElement(cellPara, globalIndex, insideTable: true, numberingPrefixMap);
                                analysis.SectionContext = currentContext;
                                analysis.IsInsideTable = true;

                                if (tableRowIndex == 0)
                                    analysis.WordStyleHint = "TableHeader";

                                results.Add(analysis);
                                globalIndex++;
                            }
                        }
                        tableRowIndex++;
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// 分析单个段落元素
        /// </summary>
        private static EnhancedParagraphAnalysis AnalyzeParagraphElement(
            Paragraph para, int index, bool insideTable, Dictionary<int, string> numberingPrefixMap)
        {
            // 获取段落文本（含列表自动编号前缀）
            string text = WordNumberingHelper.GetFullText(para, numberingPrefixMap, index);

            // 获取原始段落样式 ID
            string? styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;

            // 检查是否包含图片
            bool hasDrawing = HasAnyImage(para);

            // 检查是否包含公式
            bool hasMath = para.Descendants<OfficeMath>().Any() || para.Descendants<DocumentFormat.OpenXml.Math.Paragraph>().Any();

            // 检查是否包含 Word 字段 (TOC)
            bool isTocFieldParagraph = IsTocFieldParagraph(para);

            // 图片段落无文字 或 纯公式段落 → 跳过
            bool textEmpty = string.IsNullOrWhiteSpace(text);
            // Image-only needs an image and no text. A picture with text in the same paragraph has
            // HasDrawing set but is not image-only, which sends it to the mixed-paragraph caption
            // path in the rule loop.
            bool isImageOnly = hasDrawing && textEmpty;
            // Math-only means the paragraph has math and either no text, or no direct Run with
            // visible text besides the math.
            bool isMathOnly = hasMath && (textEmpty || IsOnlyMathContent(para));

            // 图注检测：含 Drawing 的段落中，Drawing 后的 Run 文本会被当作图注识别
            string? imageCaptionText = null;
            // Caption text is extracted only when both an image and text are present; otherwise it
            // stays null and the rule loop leaves the drawing paragraph unmapped.
            if (hasDrawing && !textEmpty)
            {
                // 段落中有Drawing且有文本 → 提取Drawing之后的文本
                imageCaptionText = ExtractCaptionAfterDrawing(para);
            }

            // WordStyleHint is normalised so later checks can compare against Heading N, TOC,
            // Caption, FootnoteText, Title or Subtitle instead of raw style IDs.
            return new EnhancedParagraphAnalysis
            {
                ParagraphIndex = index,
                Text = text,
                OriginalStyleId = styleId,
                IsInsideTable = insideTable,
                HasDrawing = hasDrawing,
                HasMath = hasMath,
                IsTocEntry = isTocFieldParagraph,
                IsImageOnly = isImageOnly,
                IsMathOnly = isMathOnly,
                ImageCaptionText = imageCaptionText,
                WordStyleHint = NormalizeStyleHint(styleId)
            };
        }

        /// <summary>
        /// 检测段落是否包含 Word 字段 (TOC)
        /// Word 字段格式: BEGIN → FIELD_CHAR(TOC) → FIELD_CODE(TOC) → FIELD_CHAR(SEPARATE) → TEXT → FIELD_CHAR(END)
        /// </summary>
        private static bool IsTocFieldParagraph(Paragraph para)
        {
            // 方式1: 开始是 FieldChar(Begin) 且下一个 run 是 FieldCode(TOC)
            foreach (var fldChar in para.Descendants<DocumentFormat.OpenXml.Wordprocessing.FieldChar>())
            {
                // Mirrors the pre-scan in BuildEnhancedAnalyses. The run holding the Begin
                // character must be directly followed by a sibling Run whose first FieldCode child
                // starts with TOC, ignoring case and leading spaces.
                if (fldChar.FieldCharType?.Value == DocumentFormat.OpenXml.Wordprocessing.FieldCharValues.Begin)
                {
                    // 看这个 Begin 的下一个 run 是不是 TOC 指令
                    var nextRun = fldChar.Parent?.NextSibling<Run>();
                    if (nextRun != null)
                    {
                        var fc = nextRun.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.FieldCode>();
                        if (fc?.Text?.TrimStart()?.StartsWith("TOC", StringComparison.OrdinalIgnoreCase) == true)
                            return true;
                    }
                }
            }

            // 方式2: SimpleField Instruction 包含 TOC（简化字段格式）
            if (para.Descendants<SimpleField>().Any(sf =>
                sf.Instruction?.Value?.TrimStart()?.StartsWith("TOC", StringComparison.OrdinalIgnoreCase) == true))
                return true;

            // 方式3：段落样式 ID 以 "TOC" 开头（Word 生成的 TOC 级别样式）
            string? s = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            // Catches paragraphs whose style ID starts with TOC, such as TOC1 or toc2, even when
            // they carry no field.
            if (s?.StartsWith("TOC", StringComparison.OrdinalIgnoreCase) == true) return true;

            return false;
        }

        /// <summary>
        /// 检测段落是否只包含数学公式元素（无有意义的文本）
        /// </summary>
        private static bool IsOnlyMathContent(Paragraph para)
        {
            // Only direct children are inspected. Math elements and whitespace-only Runs keep the
            // result true, and a Run with visible text returns false at once. Any other child
            // kind, such as a hyperlink, is passed over without effect.
            foreach (var child in para.ChildElements)
            {
                if (child is OfficeMath or DocumentFormat.OpenXml.Math.Paragraph) continue;
                if (child is Run run)
                {
                    string runText = string.Concat(run.Descendants<Text>().Select(t => t.Text));
                    if (!string.IsNullOrWhiteSpace(runText)) return false;
                }
                if (child is ParagraphProperties or BookmarkStart) continue;
            }
            return true;
        }

        /// <summary>
        /// 将 Word 样式 ID 规范化为统一的内部格式
        /// 用于判断样式类型（Heading1 / TOC1 / Caption 等）
        /// </summary>
        private static string? NormalizeStyleHint(string? styleId)
        {
            // A missing style gives null, so callers' null-or-empty checks skip style-based rules
            // for that paragraph.
            if (string.IsNullOrEmpty(styleId)) return null;

            // 标准 Heading 样式（Heading1, Heading2, ...）
            if (styleId.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) ||
                styleId.StartsWith("heading", StringComparison.OrdinalIgnoreCase))
                return styleId;

            // 中文 Word 模版常用样式（标题1, 标题2, ...）
            if (styleId.StartsWith("标题", StringComparison.OrdinalIgnoreCase))
            {
                // RightToLeft finds the last digit run, so 标题2 becomes Heading2. A 标题 style with
                // no digits yields null rather than the raw ID.
                var match = System.Text.RegularExpressions.Regex.Match(styleId, @"(\d+)", System.Text.RegularExpressions.RegexOptions.RightToLeft);
                if (match.Success)
                {
                    return "Heading" + match.Groups[1].Value;  // 标题1 → Heading1
                }
                return null;
            }

            // TOC 样式
            if (styleId.StartsWith("TOC", StringComparison.OrdinalIgnoreCase))
                return "TOC";

            // 特殊样式
            if (styleId.Equals("Title", StringComparison.OrdinalIgnoreCase))
                return "Title";
            if (styleId.Equals("Subtitle", StringComparison.OrdinalIgnoreCase))
                return "Subtitle";

            // Caption 类
            if (styleId.Contains("Caption", StringComparison.OrdinalIgnoreCase) ||
                styleId.Contains("题注", StringComparison.OrdinalIgnoreCase))
                return "Caption";

            // 脚注
            if (styleId.Contains("FootnoteText", StringComparison.OrdinalIgnoreCase) ||
                styleId.Contains("脚注", StringComparison.OrdinalIgnoreCase))
                return "FootnoteText";

            // Any other ID passes through unchanged, for example Normal or a custom ID;
            // VerifyHeadingByWordStyle compares against such raw values.
            return styleId; // 未知样式，保留原始值
        }

        /// <summary>
        /// 检测章节边界（摘要/目录/参考文献/致谢/附录等）
        /// 
        /// 安全策略：只在文本恰好是或开头是关键词、且段落足够短时触发。
        /// 不使用样式ID判断——不同AAF文件的标题样式命名不统一，会导致误判。
        /// </summary>
        private static PaperSectionContext? DetectSectionBoundary(string text, string? styleHint)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            string trimmed = text.Trim();
            // Only titles qualify: text over 40 trimmed characters never opens a section. The
            // lists are tried in a fixed order and the first prefix hit wins, so "参考文献" gives
            // References and "Summary of findings" gives AbstractEnglish.
            if (trimmed.Length > 40) return null; // 超过40字的不是标题

            if (MatchesAnyKeyword(trimmed, AbstractCnKeywords))
                return PaperSectionContext.AbstractChinese;
            if (MatchesAnyKeyword(trimmed, AbstractEnKeywords))
                return PaperSectionContext.AbstractEnglish;
            if (MatchesAnyKeyword(trimmed, TocKeywords))
                return PaperSectionContext.TableOfContents;
            if (MatchesAnyKeyword(trimmed, RefKeywords))
                return PaperSectionContext.References;
            if (MatchesAnyKeyword(trimmed, AckKeywords))
                return PaperSectionContext.Acknowledgment;
            if (MatchesAnyKeyword(trimmed, AppendixKeywords))
                return PaperSectionContext.Appendix;
            if (MatchesAnyKeyword(trimmed, DeclarationKeywords))
                return PaperSectionContext.Declaration;

            return null;
        }

        private static bool MatchesAnyKeyword(string text, string[] keywords)
        {
            foreach (var kw in keywords)
            {
                // Matching is a case-insensitive prefix test, so "Abstract：This paper…" counts as
                // a hit for the abstract keywords.
                if (text.Equals(kw, StringComparison.OrdinalIgnoreCase) ||
                    text.StartsWith(kw, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 检测是否是正文第一章的首个标记
        /// </summary>
        private static bool IsFirstBodyChapter(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Date lines such as "2026年5月" are rejected before any chapter pattern is tried.
            string t = text.Trim();

            // === 负匹配检查（先拒绝非章首文本）===
            // 1. 年月日格式（摘要中的日期）
            // 2. 年月格式（如"2026年5月"）
            // 3. 中文数字年份
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d+\s*年\s*月\s*日") ||
                System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d{4}\s*年\s*\d{1,2}\s*月") ||
                System.Text.RegularExpressions.Regex.IsMatch(t, @"^二[○0oO]\s*二[○0oO]\s*二[○0oO]\s*年"))
                return false;

            // 1. "第X章 标题" 或 "第X节 标题"
            bool chinesePattern = System.Text.RegularExpressions.Regex.IsMatch(t, @"^第\s*[一二三四五六七八九十百0-9]+\s*[章节]");
            // 2. "1 绪论" / "1 引言"（纯数字+空+中文标题词，常出现在无 Heading 样式的情况）
            bool numberedPattern = System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d+[\s\.、]+(绪论|引言|概述|前言|研究背景|本文的工作)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // 3. 正文开启语：如"(一) 课题来源与..."
            bool bodyMarker = System.Text.RegularExpressions.Regex.IsMatch(t, @"^\([一二三四五六七八九十]+\)");
            // 4. "Introduction" / "CHAPTER 1"
            bool engPattern = System.Text.RegularExpressions.Regex.IsMatch(t, @"^(Introduction|CHAPTER\s*\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Any one pattern is enough. Examples are "第一章 绪论", "1 引言", "(一) 课题来源" with ASCII
            // parentheses, and "Introduction" or "CHAPTER 2" in any case.
            return chinesePattern || numberedPattern || bodyMarker || engPattern;
        }

        private static string? TrySectionContextMatch(EnhancedParagraphAnalysis analysis,
            Dictionary<string, ResolvedParagraphStyle> styleMap)
        {
            // Table, image and math flags are checked before the section switch, so a table cell
            // inside the abstract still maps to table_body. A null return means no section rule
            // applied, and the caller moves on to content matching.
            string text = analysis.Text.Trim();

            // ═══ 表格内段落 ═══
            if (analysis.IsInsideTable)
            {
                if (analysis.WordStyleHint == "TableHeader")
                    return FindStyleKey(styleMap, "table_header");
                return FindStyleKey(styleMap, "table_body");
            }

            // ═══ 图片专用段落 ═══
            if (analysis.IsImageOnly) return null;
            // Any drawing paragraph returns null here; the rule loop has already handled drawings
            // with captions before calling this method.
            if (analysis.HasDrawing) return null; // 有图片的段落保持不变

            // ═══ 公式专用段落 ═══
            if (analysis.IsMathOnly)
                return FindStyleKey(styleMap, "equation");

            // ═══ 特殊区域处理 ═══
            switch (analysis.SectionContext)
            {
                case PaperSectionContext.Cover:
                    // On the cover, lines of 1 to 10 characters naming a thesis type become
                    // cover_type, and other lines up to 60 characters become cover_info. Longer
                    // cover text falls through to the later layers.
                    if (text.Length > 0 && text.Length <= 10
                        && (text.Contains("学位论文") || text.Contains("毕业论文") || text.Contains("毕业设计")))
                        return FindStyleKey(styleMap, "cover_type");
                    if (text.Length > 0 && text.Length <= 60)
                        return FindStyleKey(styleMap, "cover_info");
                    break; // 继续到通用处理

                // ═══ 中文摘要 ═══
                case PaperSectionContext.AbstractChinese:
                    // In both abstract contexts, an exact title comes first. Then keyword lines
                    // are split by whether they already carry keywords, and everything else in the
                    // section is abstract body. For example, "Keywords: deep learning; vision"
                    // gives keyword_content_en.
                    if (IsAbstractTitle(text, true))
                        return FindStyleKey(styleMap, "abstract_title_cn");
                    if (IsKeywordLine(text, true))
                        return ContainsKeywordContent(text)
                            ? FindStyleKey(styleMap, "keyword_content")
                            : FindStyleKey(styleMap, "keyword_label");
                    return FindStyleKey(styleMap, "abstract_body_cn");

                // ═══ 英文摘要 ═══
                case PaperSectionContext.AbstractEnglish:
                    if (IsAbstractTitle(text, false))
                        return FindStyleKey(styleMap, "abstract_title_en");
                    if (IsKeywordLine(text, false))
                        return ContainsKeywordContent(text)
                            ? FindStyleKey(styleMap, "keyword_content_en")
                            : FindStyleKey(styleMap, "keyword_label_en");
                    return FindStyleKey(styleMap, "abstract_body_en");

                // ═══ 参考文献 ═══
                case PaperSectionContext.References:
                    // In References, "[n]" lines and any line over 10 characters are items. Short
                    // unnumbered lines return null and reach content matching, where the "参考文献"
                    // title line itself can match ref_title.
                    if (Regex.IsMatch(text, @"^\[\d+\]"))
                        return FindStyleKey(styleMap, "ref_item");
                    if (text.Length > 10)
                        return FindStyleKey(styleMap, "ref_item");
                    break;

                // ═══ 致谢 ═══
                case PaperSectionContext.Acknowledgment:
                    // Section titles are recognised by a keyword prefix, and the rest of the
                    // section becomes that section's body style.
                    if (MatchesAnyKeyword(text, AckKeywords))
                        return FindStyleKey(styleMap, "acknowledgment_title");
                    return FindStyleKey(styleMap, "acknowledgement");

                // ═══ 附录 ═══
                case PaperSectionContext.Appendix:
                    if (MatchesAnyKeyword(text, AppendixKeywords))
                        return FindStyleKey(styleMap, "appendix_title");
                    return FindStyleKey(styleMap, "appendix_body");

                // ═══ 声明 ═══
                case PaperSectionContext.Declaration:
                    // Declaration paragraphs are formatted as ordinary body text.
                    return FindStyleKey(styleMap, "body_text");

                // ═══ 正文区域（含编号识别）═══
                case PaperSectionContext.Body:
                    // 先尝试从 Word 已有样式属性中直接识别（优先级最高）
                    if (!string.IsNullOrEmpty(analysis.WordStyleHint))
                    {
                        // In Body, an explicit Word heading style wins over any text pattern, with
                        // Heading1 to Heading5 prefixes mapping to heading1 to heading5.
                        if (analysis.WordStyleHint.StartsWith("Heading1", StringComparison.OrdinalIgnoreCase))
                            return FindStyleKey(styleMap, "heading1");
                        if (analysis.WordStyleHint.StartsWith("Heading2", StringComparison.OrdinalIgnoreCase))
                            return FindStyleKey(styleMap, "heading2");
                        if (analysis.WordStyleHint.StartsWith("Heading3", StringComparison.OrdinalIgnoreCase))
                            return FindStyleKey(styleMap, "heading3");
                        if (analysis.WordStyleHint.StartsWith("Heading4", StringComparison.OrdinalIgnoreCase))
                            return FindStyleKey(styleMap, "heading4");
                        if (analysis.WordStyleHint.StartsWith("Heading5", StringComparison.OrdinalIgnoreCase))
                            return FindStyleKey(styleMap, "heading5");
                    }

                    // ⚠️ 编号标题优先于图表题注检查
                    if (TryHeadingMatch(text, styleMap, out string? headingKey))
                    {
                        // 用 Word 样式交叉验证文本匹配的标题
                        headingKey = VerifyHeadingByWordStyle(analysis, headingKey, styleMap);
                        // VerifyHeadingByWordStyle can replace the text-based level with the Word
                        // style's level. It may return null when that level's key is absent, which
                        // sends the paragraph on to content matching.
                        return headingKey;
                    }

                    // 图题注：正文引用（如"关于图4-4的一阶差分结果"）由 IsBodyTextAboutFigureOrTable 过滤
                    if (TryCaptionMatch(text, styleMap, out string? captionKey))
                    {
                        return captionKey;
                    }

                    // 参考文献条目（[N] 开头）
                    if (Regex.IsMatch(text, @"^\[\d+\]") || Regex.IsMatch(text, @"^\d+\.\s+\S"))
                        return FindStyleKey(styleMap, "ref_item");

                    // Reaching here means no heading, caption or reference-like test hit. The
                    // reference test above also catches lines like "12. Smith J. …": the heading
                    // test treats a Latin word after the number as formula-like and rejects them.
                    return FindStyleKey(styleMap, "body_text");

                // ═══ 目录区域 ═══
                case PaperSectionContext.TableOfContents:
                    // 目录条目被排除（return null），表示不需要映射（用户指定应保持目录原样式不变）
                    // 否则第二次运行时目录被误判为正文/参考文献导致样式变化
                    return null;
            }

            return null;
        }

        /// <summary>
        /// 标题文本匹配（不依赖章节上下文的标题识别）
        /// </summary>
        private static bool TryHeadingMatch(string text, Dictionary<string, ResolvedParagraphStyle> styleMap, out string? key)
        {
            key = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim();
            if (string.IsNullOrEmpty(t)) return false;

            // ═══ H3 三级标题 ═══
            if (Regex.IsMatch(t, @"^\d+\.\d+\.\d+"))
            {
                // The deepest numbering is tested first, because "1.2.3" also matches the
                // two-level pattern. A level whose key is missing returns false instead of trying
                // a shallower one, so "1.2.3 实验" with no heading3 rule returns false.
                key = FindStyleKey(styleMap, "heading3");
                return key != null;
            }

            // ═══ H2 二级标题 ═══
            if (Regex.IsMatch(t, @"^\d+\.\d+") || Regex.IsMatch(t, @"^（[一二三四五六七八九十]+）"))
            {
                key = FindStyleKey(styleMap, "heading2");
                return key != null;
            }

            // ═══ H1 一级标题 ═══
            // 1. "N. 标题" / "N 标题"（含别名 1、2、3）
            if (Regex.IsMatch(t, @"^\d{1,2}[\.\s、]"))
            {
                // afterNum is the text after a one- or two-digit number and its separator. "1 绪论"
                // gives "绪论", which is not formula-like and contains CJK, so it becomes heading1.
                // "2 1×(1-7) 30" gives "1×(1-7) 30", which starts with a digit and is rejected.
                string afterNum = Regex.Replace(t, @"^\d{1,2}[\.\s、]\s*", "");
                // 后面为空或跟的是数字/数学符号/公式 → 这不是章标题，是公式编号串
                // 如 "1 (1-7)+(1-7)-(1-7)×(1-7)/..."
                // 如 "2 1×(1-7) 30" → 实际是乘法表达式
                bool isFormulaNumber =
                    string.IsNullOrEmpty(afterNum) ||
                    Regex.IsMatch(afterNum, @"^[\d\.\-+]+") ||
                    Regex.IsMatch(afterNum, @"^[a-zA-Z]{2,}[\s\.]") ||
                    Regex.IsMatch(afterNum, @"^[\(\)\d\s\.\-+×÷%‰]+$");

                if (!isFormulaNumber)
                {
                    // 不是公式/表达式，且后面含中文 → 章标题
                    bool hasChineseAfter = Regex.IsMatch(afterNum, @"[一-鿿]");
                    if (hasChineseAfter)
                    {
                        key = FindStyleKey(styleMap, "heading1");
                        return key != null;
                    }
                }
            }

            // 2. 特殊章："结论"、"附录" 等
            if (Regex.IsMatch(t, @"^(结论|结语|致谢|附录|参考文献|攻读学位)"))
            {
                // Closing-section words are matched as prefixes, so "结论与展望" is heading1 too.
                key = FindStyleKey(styleMap, "heading1");
                return key != null;
            }

            // 3. "第N章 / 节 标题"（章节前缀）—但不能有完整句子特征
            if (Regex.IsMatch(t, @"^\u7b2c\s*[\u4e00-\u9fa5\d]+\s*[\u7ae0\u8282]"))
            {
                // 章号后紧跟标点/虚词，或包含句号、逗号 → 完整句子（正文段落）
                bool hasSentencePunct = Regex.IsMatch(t, @"^\u7b2c\s*[\u4e00-\u9fa5\d]+\s*[\u7ae0\u8282][\uff0c\u3002\u3001\uff1b\u4e3a\u662f\u7684]")
                                      || t.Contains("。") || t.Contains("，");
                // A chapter-prefixed line is body text if it has sentence punctuation or a
                // function word right after the chapter character, or a full-width comma or period
                // anywhere. In that case the method returns false without trying anything else.
                if (hasSentencePunct)
                {
                    return false; // 不标记为标题，后续会被映射为正文
                }
                key = FindStyleKey(styleMap, "heading1");
                return key != null;
            }

            return false;
        }

        /// <summary>
        /// Word 样式属性交叉验证
        /// 规则：如果 WordStyleHint 是 Heading N，以 Word 样式为准；其他样式保持文本匹配结果
        /// </summary>
        private static string? VerifyHeadingByWordStyle(
            EnhancedParagraphAnalysis analysis,
            string textMatchedKey,
            Dictionary<string, ResolvedParagraphStyle> styleMap)
        {
            if (textMatchedKey == null) return null;

            // The Word style outranks the text pattern only for Heading1 to Heading5 hints. For
            // example, text "1.1 背景" (heading2) in a Heading3-styled paragraph returns heading3.
            // Every other hint, including none, keeps the text result.
            var wordHint = analysis.WordStyleHint;
            if (string.IsNullOrEmpty(wordHint))
                return textMatchedKey;

            // Word 说真是 Heading N → 使用对应的标题样式
            if (wordHint.StartsWith("Heading1", StringComparison.OrdinalIgnoreCase))
            {
                return FindStyleKey(styleMap, "heading1");
            }
            if (wordHint.StartsWith("Heading2", StringComparison.OrdinalIgnoreCase))
            {
                return FindStyleKey(styleMap, "heading2");
            }
            if (wordHint.StartsWith("Heading3", StringComparison.OrdinalIgnoreCase))
            {
                return FindStyleKey(styleMap, "heading3");
            }
            if (wordHint.StartsWith("Heading4", StringComparison.OrdinalIgnoreCase))
            {
                return FindStyleKey(styleMap, "heading4");
            }
            if (wordHint.StartsWith("Heading5", StringComparison.OrdinalIgnoreCase))
            {
                return FindStyleKey(styleMap, "heading5");
            }

            // Word 说是 Normal / Body / 正文 → 保持文本匹配结果
            if (wordHint.Equals("Normal", StringComparison.OrdinalIgnoreCase) ||
                wordHint.Equals("Body", StringComparison.OrdinalIgnoreCase) ||
                wordHint.Equals("正文", StringComparison.OrdinalIgnoreCase))
            {
                return textMatchedKey;
            }

            // 其他样式（Caption、FootnoteText等）→ 无法确定 → 保持原始匹配
            return textMatchedKey;
        }

        /// <summary>
        /// 文本截断（诊断输出用）
        /// </summary>
        private static string TruncateText(string? text, int maxLen = 40)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Length <= maxLen ? text : text.Substring(0, maxLen) + "...";
        }

        /// <summary>
        /// 图题注/表题注识别
        /// </summary>
        private static bool TryCaptionMatch(string text, Dictionary<string, ResolvedParagraphStyle> styleMap, out string? key)
        {
            key = null;
            // Captions are capped at 80 characters. "图4-4 定位误差计算方法" matches the figure pattern and
            // "表 2 参数" the table pattern. The Latin prefixes here are case-sensitive: Figure, FIG,
            // Table, TABLE.
            if (string.IsNullOrWhiteSpace(text) || text.Length > 80) return false;

            // ⚠️ 先用IsBodyTextAboutFigureOrTable过滤：
            // "关于图4-4的一阶差分结果"这类正文引用不应该匹配为图注
            if (ParagraphAnalyzer.IsBodyTextAboutFigureOrTable(text)) return false;

            // 图N-N 格式：如"图4-4 定位误差计算方法"
            if (Regex.IsMatch(text, @"^(图|Figure|FIG)\s*[\d\-]+") ||
                Regex.IsMatch(text, @"^图\s*\d"))
            {
                key = FindStyleKey(styleMap, "figure_caption");
                return key != null;
            }
            if (Regex.IsMatch(text, @"^(表|Table|TABLE)\s*[\d\-]+") ||
                Regex.IsMatch(text, @"^表\s*\d"))
            {
                key = FindStyleKey(styleMap, "table_caption");
                return key != null;
            }
            return false;
        }

        // ─────────────────────────────────────
        //  工具方法
        // ─────────────────────────────────────

        /// <summary>
        /// 检测元素（含）段落及其子段落是否包含任何图片元素
        /// </summary>
        private static bool HasAnyImage(OpenXmlElement el)
        {
            // Covers DrawingML drawings, VML pictures and VML image data across all descendants,
            // so any nested image element makes the element qualify.
            return el.Descendants<Drawing>().Any()
                || el.Descendants<Picture>().Any()
                || el.Descendants<DocumentFormat.OpenXml.Vml.ImageData>().Any();
        }

        /// <summary>
        /// 提取段落中 Drawing 之后出现的文本（图注）
        /// 用于处理"图片 + 文本"在同一段落的情况
        /// </summary>
        private static string? ExtractCaptionAfterDrawing(Paragraph para)
        {
            bool foundImage = false;
            var captionParts = new List<string>();

            // Walks only direct Run children. Runs before the first image are ignored and image
            // runs are skipped. Later runs with visible text are joined with no separator and
            // trimmed, so runs [image][" 图1"][" 系统架构"] give "图1 系统架构". Null means no text followed
            // the image.
            foreach (var child in para.Elements<Run>())
            {
                bool runHasImage = HasAnyImage(child);
                if (runHasImage)
                {
                    foundImage = true;
                    continue;
                }

                if (foundImage)
                {
                    string runText = string.Concat(child.Descendants<Text>().Select(t => t.Text));
                    if (!string.IsNullOrWhiteSpace(runText))
                    {
                        captionParts.Add(runText);
                    }
                }
            }

            if (captionParts.Count > 0)
            {
                return string.Join("", captionParts).Trim();
            }
            return null;
        }

        /// <summary>
        /// 尝试匹配混合段落中的图题注/表题注
        ///
        /// 例如："[图片] 图1 系统架构图"
        /// 如果图片后面的文本是图注格式 → 匹配为图题注/表题注
        /// </summary>
        private static string? TryMatchFigureCaptionInMixedParagraph(
            string captionText, Dictionary<string, ResolvedParagraphStyle> styleMap)
        {
            // Unlike TryCaptionMatch, this applies no length cap and no body-reference filter. A
            // pattern hit whose style key is absent returns null, which leaves the mixed paragraph
            // untouched.
            string text = captionText.Trim();

            // 检查是否为图注："图 N Title"
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^(图|Figure|FIG)\s*[\d\-]+"))
                return FindStyleKey(styleMap, "figure_caption");

            // 检查是否为表注："表 N Title"
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^(表|Table|TABLE)\s*[\d\-]+"))
                return FindStyleKey(styleMap, "table_caption");

            return null;
        }

        // Helper：检查是否是摘要标题
        private static bool IsAbstractTitle(string text, bool chinese)
        {
            // Comparison is exact, so "摘要：" with a colon is not a title and falls to the keyword
            // or abstract-body checks.
            if (chinese)
                return text.Equals("摘要") || text.Equals("摘　要") || text.Equals("摘  要") || text.Equals("内容摘要");
            return text.Equals("Abstract", StringComparison.OrdinalIgnoreCase) || text.Equals("ABSTRACT");
        }

        // Helper：检查是否是关键词行
        private static bool IsKeywordLine(string text, bool chinese)
        {
            // Chinese labels are plain prefix checks. English ones ignore case, so "KEYWORDS:" and
            // "Key Words" both count.
            if (chinese) return text.StartsWith("关键词") || text.StartsWith("关键字");
            return text.StartsWith("Keywords", StringComparison.OrdinalIgnoreCase) ||
                   text.StartsWith("Key words", StringComparison.OrdinalIgnoreCase);
        }

        // Helper: check if keyword line contains actual keyword content (after the label)
        private static bool ContainsKeywordContent(string text)
        {
            // Cuts off the matched label by a fixed length and trims colons and spaces. The rest
            // counts as content when it holds a semicolon (full-width or ASCII) or an ASCII comma,
            // or is longer than 5 characters. "Keywords: deep learning" leaves "deep learning" (13
            // characters), so true; "Keywords:" leaves nothing, so false.
            string rest = text;
            if (text.StartsWith("关键词"))
                rest = text.Substring(2).TrimStart('：', ':', ' ', '　');
            else if (text.StartsWith("关键字"))
                rest = text.Substring(2).TrimStart('：', ':', ' ', '　');
            else if (text.StartsWith("Keywords", StringComparison.OrdinalIgnoreCase))
                rest = text.Substring(8).TrimStart('：', ':', ' ', '　');
            else if (text.StartsWith("Key words", StringComparison.OrdinalIgnoreCase) ||
                     text.StartsWith("Key Words", StringComparison.OrdinalIgnoreCase))
                rest = text.Substring(9).TrimStart('：', ':', ' ', '　');

            if (!string.IsNullOrWhiteSpace(rest))
            {
                // Check for separators indicating actual keywords
                if (rest.Contains('；') || rest.Contains(';')
                    || rest.Contains(','))
                    return true;
                // Longer content = likely actual keywords (not just a label)
                if (rest.Length > 5)
                    return true;
            }
            return false;
        }

        private static string? TryEnhancedHeuristicMatch(EnhancedParagraphAnalysis analysis,
            Dictionary<string, ResolvedParagraphStyle> styleMap)
        {
            string text = analysis.Text.Trim();

            // ═══ 优先：Word 样式提示 ═══
            if (!string.IsNullOrEmpty(analysis.WordStyleHint))
            {
                // Word hints come first. Heading1 to Heading5 map to heading levels, a Caption
                // style is sorted into figure or table caption by its text, and FootnoteText maps
                // to footnote. If the hint's key is missing, the method returns null immediately.
                if (analysis.WordStyleHint.StartsWith("Heading1", StringComparison.OrdinalIgnoreCase))
                    return FindStyleKey(styleMap, "heading1");
                if (analysis.WordStyleHint.StartsWith("Heading2", StringComparison.OrdinalIgnoreCase))
                    return FindStyleKey(styleMap, "heading2");
                if (analysis.WordStyleHint.StartsWith("Heading3", StringComparison.OrdinalIgnoreCase))
                    return FindStyleKey(styleMap, "heading3");
                if (analysis.WordStyleHint.StartsWith("Heading4", StringComparison.OrdinalIgnoreCase))
                    return FindStyleKey(styleMap, "heading4");
                if (analysis.WordStyleHint.StartsWith("Heading5", StringComparison.OrdinalIgnoreCase))
                    return FindStyleKey(styleMap, "heading5");
                if (analysis.WordStyleHint == "Caption")
                    return FindFigureOrTableCaption(text, styleMap);
                if (analysis.WordStyleHint == "FootnoteText")
                    return FindStyleKey(styleMap, "footnote");
            }

            // [N] 开头的参考文献
            if (Regex.IsMatch(text, @"^\[\d+\]"))
            {
                // A "[n]" line returns only when ref_item exists; otherwise the checks continue.
                var key = FindStyleKey(styleMap, "ref_item");
                if (key != null) return key;
            }

            // 章首特征（与上下文检测逻辑统一）:
            // 条件1: "第N章/节 标题" 格式且没有句子特征
            bool headingPattern1 = System.Text.RegularExpressions.Regex.IsMatch(text,
                @"^第\s*[一-龥\d]+\s*[章节]\s+[一-龥\S]{1,15}$");
            // headingPattern1 needs a space after 章 or 节 and then 1 to 15 title characters running
            // to the end. The sentence test rejects punctuation or a function word right after 章
            // or 节, 20 or more characters after it, or any full-width comma or period. "第一章 绪论"
            // passes, while "第一章主要介绍了研究背景，…" does not.
            bool hasSentenceContentPunct = System.Text.RegularExpressions.Regex.IsMatch(text,
                @"^第\s*[一-龥\d]+\s*[章节][，。、；为是的]") ||
                System.Text.RegularExpressions.Regex.IsMatch(text, @"^第\s*[一-龥\d]+\s*[章节][\s\S]{20,}") ||
                text.Contains("。") || text.Contains("，");

            if (headingPattern1 && !hasSentenceContentPunct)
            {
                var key = FindStyleKey(styleMap, "heading1");
                if (key != null) return key;
            }

            // 条件2: "N 标题" 格式（前导数字后跟空格再跟 1-15 字标题）
            // 例如："1 概述"、"2 研究方法"
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d+\s+[一-龥\S]{1,15}$")
                && !text.Contains("，") && !text.Contains("。"))
            {
                // Accepts a bare number, whitespace and a title of 1 to 15 characters running to
                // the end, with no full-width comma or period, such as "2 研究方法".
                var key = FindStyleKey(styleMap, "heading1");
                if (key != null) return key;
            }

            // 条件3: 文本匹配
            try
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^(结论|结语|致谢|附录)[　 ]*$") && text.Length <= 15)
                {
                    var key = FindStyleKey(styleMap, "heading1");
                    if (key != null) return key;
                }
            }
            catch (System.Text.RegularExpressions.RegexParseException) { }

            // 条件4: "一、标题"（中文序号 + 标题）
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^[一二三四五六七八九十]+[、，\s][一-龥]")
                && text.Length <= 20 && !text.Contains("，") && !text.Contains("。"))
            {
                // Chinese-numeral headings such as "一、绪论" must stay within 20 characters and
                // contain no full-width comma or period.
                var key = FindStyleKey(styleMap, "heading1");
                if (key != null) return key;
            }

            // "1.1 标题" 或 "1.1.1 标题" 格式
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d+\.\d+") && text.Length <= 60)
            {
                // 1.1.1.1.1
                if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d+\.\d+\.\d+\.\d+\.\d+"))
                {
                    // Depth is tested deepest first, and a missing key drops to the next shallower
                    // level. With no heading3 rule, "3.1.2 实验设置" ends up heading2. Text longer
                    // than 60 characters skips this whole block.
                    var key = FindStyleKey(styleMap, "heading5");
                    if (key != null) return key;
                }
                // 1.1.1.1
                if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d+\.\d+\.\d+\.\d+"))
                {
                    var key = FindStyleKey(styleMap, "heading4");
                    if (key != null) return key;
                }
                // 1.1.1 → Heading3
                if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d+\.\d+\.\d+"))
                {
                    var key = FindStyleKey(styleMap, "heading3");
                    if (key != null) return key;
                }
                // 1.1 → Heading2（只有2级编号没有3级）
                var heading2Key = FindStyleKey(styleMap, "heading2");
                if (heading2Key != null) return heading2Key;
            }

            // "（一）" 格式 → Heading2
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^（[一二三四五六七八九十百]+）") && text.Length <= 60)
            {
                // Full-width parenthesised Chinese numerals such as "（一）" mean heading2 here,
                // while "（1）" below means heading4; both are capped at 60 characters.
                var key = FindStyleKey(styleMap, "heading2");
                if (key != null) return key;
            }

            // "1.中文" 格式 → Heading3
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d+\.[一-龥]")
                && text.Length <= 60)
            {
                // A number and dot directly followed by a CJK character, such as "1.方法", is
                // heading3. Dotted multi-level numbers were already handled above.
                var key = FindStyleKey(styleMap, "heading3");
                if (key != null) return key;
            }

            // "（1）中文" 格式 → Heading4
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^（\d+）")
                && text.Length <= 60)
            {
                var key = FindStyleKey(styleMap, "heading4");
                if (key != null) return key;
            }

            // 图题注/表题注
            var caption = FindFigureOrTableCaption(text, styleMap);
            // The caption test is the last resort. Null here sends the paragraph to the AI queue.
            if (caption != null) return caption;

            return null;
        }

        private static string? FindFigureOrTableCaption(string text, Dictionary<string, ResolvedParagraphStyle> styleMap)
        {
            // ⚠️ 先用IsBodyTextAboutFigureOrTable过滤：
            // "关于图4-4的一阶差分结果"这类正文引用不应该匹配为图注
            if (ParagraphAnalyzer.IsBodyTextAboutFigureOrTable(text)) return null;

            // Accepts 图 or 表 followed by digits or a Chinese numeral, or Figure, Fig., Table or
            // Tab. plus digits in any case. The leading 表, Table or Tab. selects the table branch,
            // so "Fig. 3 Results" gives figure_caption and "表2-1 参数" gives table_caption.
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^[图表](\s*\d+|\s*[一二三四五六七八九十])") ||
                System.Text.RegularExpressions.Regex.IsMatch(text, @"^(Figure|Fig\.|Table|Tab\.)\s*\d+",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                if (text.StartsWith("表") || text.StartsWith("Table", StringComparison.OrdinalIgnoreCase) ||
                    text.StartsWith("Tab.", StringComparison.OrdinalIgnoreCase))
                    return FindStyleKey(styleMap, "table_caption");
                return FindStyleKey(styleMap, "figure_caption");
            }
            return null;
        }

        private static string? FindStyleKey(Dictionary<string, ResolvedParagraphStyle> styleMap, params string[] keys)
        {
            // Returns the first candidate present in the map, or null. Every caller passes a
            // single key, so null means the spec defines no such rule.
            foreach (var key in keys)
            {
                if (styleMap.ContainsKey(key)) return key;
            }
            return null;
        }

        private static string? TryContentMatch(string text, Dictionary<string, ResolvedParagraphStyle> styleMap)
        {
            string t = text.Trim();
            if (string.IsNullOrWhiteSpace(t)) return null;

            // 章节关键词匹配
            var sectionPatterns = new (string pattern, string key)[]
            {
                ("摘要", "abstract_title_cn"), ("摘　要", "abstract_title_cn"),
                ("Abstract", "abstract_title_en"), ("ABSTRACT", "abstract_title_en"),
                ("目录", "toc_title"), ("目　录", "toc_title"),
                ("参考文献", "ref_title"), ("References", "ref_title"),
                ("致谢", "heading1"), ("致　谢", "heading1"),
                ("附录", "heading1"), ("附　录", "heading1"),
                ("结论", "heading1"), ("结　论", "heading1")
            };

            // Entries are tried in order as case-insensitive prefixes. The first hit returns even
            // when its key is absent from the map, so a "目录" line with no toc_title rule gives
            // null without reaching the keyword checks. "摘要：本文…" gives abstract_title_cn.
            foreach (var (pattern, key) in sectionPatterns)
            {
                if (t.Equals(pattern, StringComparison.OrdinalIgnoreCase) ||
                    t.StartsWith(pattern, StringComparison.OrdinalIgnoreCase))
                {
                    return FindStyleKey(styleMap, key);
                }
            }

            // 关键词行（独立段落 + 内容）
            if (t.StartsWith("Keywords", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("Key words", StringComparison.OrdinalIgnoreCase))
            {
                // Keyword lines found outside the abstract contexts are classified here the same
                // way as inside them.
                return ContainsKeywordContent(t)
                    ? FindStyleKey(styleMap, "keyword_content_en")
                    : FindStyleKey(styleMap, "keyword_label_en");
            }
            if (t.StartsWith("关键词") || t.StartsWith("关键字"))
            {
                return ContainsKeywordContent(t)
                    ? FindStyleKey(styleMap, "keyword_content")
                    : FindStyleKey(styleMap, "keyword_label");
            }

            return null;
        }

        private static string GetParagraphText(Paragraph para)
        {
            return string.Concat(para.Descendants<Text>().Select(t => t.Text));
        }

        /// <summary>
        /// 根据 Word 编号属性检查段落编号；当前对所有段落返回原文本
        /// </summary>
        private static string ExtractAndPrependNumbering(Paragraph para, string originalText)
        {
            try
            {
                var paraProps = para.ParagraphProperties;
                if (paraProps == null) return originalText;

                var numProps = paraProps.NumberingProperties;
                if (numProps == null) return originalText;

                var numId = numProps.NumberingId?.Val?.Value;
                var ilvl = numProps.NumberingLevelReference?.Val?.Value;

                if (numId == null || ilvl == null) return originalText;

                // 段落样式判断
                var styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                if (string.IsNullOrEmpty(styleId)) return originalText;

                // 检查是否为 Heading 类型
                bool isHeading = styleId.StartsWith("Heading", StringComparison.OrdinalIgnoreCase);

                if (isHeading)
                {
                    var trimmed = originalText.Trim();
                    if (string.IsNullOrEmpty(trimmed)) return originalText;

                    // 跳过已经有编号的标题
                    if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^\d") ||
                        trimmed.StartsWith("第"))
                        return originalText;
                }

                return originalText;
            }
            catch
            {
                return originalText;
            }
        }

        /// <summary>
        /// AI 一次性识别所有未匹配段落。
        ///
        /// 所有未匹配段落在一次请求中发送，附带上下文标签（表格内、含图片、含公式、章节）。
        /// AI 返回映射 JSON，再写回 ParagraphAnalysis。
        /// </summary>
        private static async Task<int> AiMatchAllAsync(
            List<ParagraphAnalysis> results,
            List<int> unmatchedIndices,
            Dictionary<string, ResolvedParagraphStyle> styleMap,
            string defaultKey,
            IProgress<FormatProgress>? progress,
            CancellationToken ct)
        {
            // With no API key configured, no request is made: 0 tokens and no mappings, so the
            // caller's fallback applies.
            string? apiKey = await ConfigService.GetDeepSeekApiKeyAsync();
            if (string.IsNullOrEmpty(apiKey)) return 0;

            // Build rules description for prompt.
            string rulesDesc = string.Join("\n", styleMap.Select(kv => $"{kv.Key}:{kv.Value.DisplayName}"));

            // Default body_text attribution.
            string defaultKeyDisplay;
            {
                // The prompt receives the default key's display name, or 正文 when the map lacks
                // that key, together with the key itself.
                if (styleMap.TryGetValue(defaultKey, out var body))
                    defaultKeyDisplay = body.DisplayName;
                else defaultKeyDisplay = "正文";
            }

            // ── Build ONE prompt for ALL unmatched paragraphs ──
            var unmatchedSet = new HashSet<int>(unmatchedIndices);

            var paraList = new System.Text.StringBuilder();
            // Each line uses the paragraph's position in results as its id, so the mapping keys
            // returned by the AI are global indices. Whitespace-only paragraphs in the set are
            // left out and stay unmapped. Example line: "[57|?待判][表格内,[References]]" followed by
            // up to 80 characters of text.
            for (int ui = 0; ui < results.Count; ui++)
            {
                var r = results[ui];
                string text = r.Text.Trim();
                if (!unmatchedSet.Contains(ui)) continue;  // only unmatched
                if (string.IsNullOrWhiteSpace(text)) continue;  // skip blanks from AI bulk request

                string preview = text.Length > 80 ? text[..80] + "..." : text;
                // Build rich context tags for each paragraph
                string tags = "";
                if (r is EnhancedParagraphAnalysis eap)
                {
                    var tagList = new List<string>();
                    if (eap.IsInsideTable) tagList.Add("表格内");
                    if (eap.HasDrawing) tagList.Add("含图片");
                    if (eap.HasMath) tagList.Add("含公式");
                    // Body and Unknown paragraphs get no section tag; every other context is
                    // tagged.
                    if (eap.SectionContext != PaperSectionContext.Unknown && eap.SectionContext != PaperSectionContext.Body)
                        tagList.Add($"[{eap.SectionContext}]");
                    if (tagList.Count > 0)
                        tags = $"[{string.Join(",", tagList)}]";
                }

                paraList.AppendLine($"[{ui}|?待判]{tags}{preview}");
            }

            var promptVars = new Dictionary<string, string>
            {
                ["rulesDesc"] = rulesDesc,
                ["defaultDisplayName"] = defaultKeyDisplay,
                ["defaultKey"] = defaultKey,
                ["paragraphsDesc"] = paraList.ToString()
            };

            // The paragraph_analyze template receives the four variables. The response carries a
            // success flag, the content and the token usage.
            var promptService = new AcademicPaperAssistant.Services.Prompt.PromptService(null, null);
            var aiResponse = await promptService.ExecuteAsync("paragraph_analyze", promptVars, ct);

            if (!aiResponse.Success)
            {
                // AI 调用失败：不做映射
                return 0;
            }

            // Tokens are counted only for successful calls, after the mapping is applied.
            ParseAiResponseAndApply(results, aiResponse.Content, unmatchedSet, styleMap);
            return aiResponse.TotalTokens;
        }

        /// <summary>
        /// Parse the AI mapping JSON and write matched styles back to ParagraphAnalysis.
        /// </summary>
        private static void ParseAiResponseAndApply(
            List<ParagraphAnalysis> results,
            string aiContent,
            HashSet<int> unmatchedSet,
            Dictionary<string, ResolvedParagraphStyle> styleMap)
        {
            try
            {
                // Strips a Markdown code fence: an opening ``` line with an optional language tag
                // and a closing ```. It then expects an object such as {"mapping": {"12":
                // "heading1"}}.
                string json = aiContent.Trim();
                if (json.StartsWith("```")) json = System.Text.RegularExpressions.Regex.Replace(json, @"^```[^\n]*\n?", "");
                if (json.EndsWith("```")) json = json[..^3];
                using var doc = System.Text.Json.JsonDocument.Parse(json.Trim());
                if (doc.RootElement.TryGetProperty("mapping", out var mapping))
                {
                    foreach (var prop in mapping.EnumerateObject())
                    {
                        // A mapping is applied only when the name parses as an in-range index, the
                        // value is a non-empty key present in the style map, and the index was in
                        // the set sent to the AI. Anything else is ignored, so answers about other
                        // paragraphs have no effect.
                        if (int.TryParse(prop.Name, out int idx) && idx >= 0 && idx < results.Count)
                        {
                            string key = prop.Value.GetString()!;
                            if (!string.IsNullOrEmpty(key) && styleMap.ContainsKey(key) && unmatchedSet.Contains(idx))
                            {
                                var r = results[idx];
                                r.MappedStyleKey = key;
                                r.MappedRuleName = styleMap[key].DisplayName;
                                r.Source = MappingSource.AI;
                            }
                        }
                    }
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // AI 返回的 JSON 格式错误：忽略，不做映射
            }
        }

        /// <summary>
        /// Windowed form of the AI step. Paragraphs are split into chapters at heading1 mappings
        /// and then into windows of at most 100. Only windows holding queued paragraphs are sent,
        /// up to four requests run at once, and tokens are summed over the successful windows.
        /// </summary>
        [Obsolete("建议使用 AiMatchAllAsync 利用 V4 1M 上下文一次性处理")]
        private static async Task<int> AiMatchParagraphsAsync(
            List<ParagraphAnalysis> results,
            List<int> unmatchedIndices,
            Dictionary<string, ResolvedParagraphStyle> styleMap,
            string defaultKey,
            IProgress<FormatProgress>? progress,
            CancellationToken ct)
        {
            string? apiKey = await ConfigService.GetDeepSeekApiKeyAsync();
            if (string.IsNullOrEmpty(apiKey)) return 0;

            int totalTokens = 0;

            // 构建规则说明
            string rulesDesc = string.Join("\n", styleMap.Select(kv => $"{kv.Key}:{kv.Value.DisplayName}"));
            string defaultKeyDisplay;
            {
                // defaultKey 必须对应 styleMap 中存在的键（防止 AI 返回 NULL）
                if (styleMap.TryGetValue(defaultKey, out var bodyRule))
                    defaultKeyDisplay = bodyRule.DisplayName;
                else
                    defaultKeyDisplay = "正文";  // 最后回退
            }

            // ── 按 heading1 切分段落序列，段内再按 100 切窗口 ──
            var segments = SplitIntoSegments(results);

            // ── 构建任务列表：每个含未匹配段落的段内切100窗口，一个任务一个窗口 ──
            var unmatchedSet = new HashSet<int>(unmatchedIndices);
            // Each task pairs a window with its segment number. A chapter of 250 paragraphs yields
            // windows of 100, 100 and 50, and only those containing a queued index become tasks.
            var tasks = new List<(List<int> window, int segIdx)>();

            for (int si = 0; si < segments.Count; si++)
            {
                var segment = segments[si];                                // 一个章节内所有段落
                var segUnmatched = segment.Any(idx => unmatchedSet.Contains(idx)); // 本段是否有段落要 AI 匹配
                if (!segUnmatched) continue;                               // 全部已匹配，跳过

                var windows = SplitWindow(segment, 100);                  // 单章内按 100 切窗口
                foreach (var win in windows)
                {
                    // 窗口里只要有一个段落需要 AI 就需要发送请求，纯粹已匹配的窗口跳过
                    bool winNeedsAi = win.Any(idx => unmatchedSet.Contains(idx));
                    if (winNeedsAi)
                        tasks.Add((win, si));
                }
            }

            // ── 并发请求调用 AI，并发度 4 ──
            var semaphore = new SemaphoreSlim(4);
            // All window tasks start at once and wait on the semaphore, which lets four of them
            // run at a time.
            var processTasks = new List<Task<(int tokens, bool ok)>>();

            foreach (var (window, segIdx) in tasks)
            {
                processTasks.Add(ProcessWindowAsync(window, segIdx, results, rulesDesc, defaultKeyDisplay, defaultKey,
                    unmatchedSet, styleMap, semaphore, ct));
            }

            var allResults = await Task.WhenAll(processTasks);

            // Failed windows add no tokens.
            foreach (var (t, ok) in allResults)
            {
                if (ok) totalTokens += t;
            }

            return totalTokens;
        }

        /// <summary>
        /// 处理单个窗口：构建参数 → 发 API → 解析
        /// </summary>
        private static async Task<(int tokens, bool ok)> ProcessWindowAsync(
            List<int> window, int segIdx,
            List<ParagraphAnalysis> results, string rulesDesc, string defaultDisplayName, string defaultKey,
            HashSet<int> unmatchedSet, Dictionary<string, ResolvedParagraphStyle> styleMap,
            SemaphoreSlim semaphore, CancellationToken ct)
        {
            // WaitAsync sits outside the try, so Release in finally runs only after a slot was
            // actually taken. Cancellation while waiting propagates out of Task.WhenAll instead of
            // counting as a failed window.
            await semaphore.WaitAsync(ct);
            try
            {
                ct.ThrowIfCancellationRequested();

                // 构建段落描述（未匹配显示"待判"，已匹配显示已确认的规则名）
                var paraList = new System.Text.StringBuilder();
                // The prompt lists every paragraph in the window, with matched ones shown as
                // "已确认:<rule name>" for context. Ids are window positions 0 to n-1, not global
                // indices.
                for (int wi = 0; wi < window.Count; wi++)
                {
                    var r = results[window[wi]];
                    string text = r.Text.Trim();
                    string preview = text.Length > 80 ? text[..80] + "..." : text;
                    // Build rich context tags
                    string tags = "";
                    if (r is EnhancedParagraphAnalysis eap)
                    {
                        var tagList = new List<string>();
                        if (eap.IsInsideTable) tagList.Add("表格内");
                        if (eap.HasDrawing) tagList.Add("含图片");
                        if (eap.HasMath) tagList.Add("含公式");
                        if (tagList.Count > 0) tags = $"[{string.Join(",", tagList)}]";
                    }
                    if (unmatchedSet.Contains(window[wi]))
                        paraList.AppendLine($"[{wi}|?待判]{tags}{preview}");
                    else
                        paraList.AppendLine($"[{wi}|已确认:{r.MappedRuleName ?? "正文"}]{tags}{preview}");
                }

                // AI 调用
                var promptVars = new Dictionary<string, string>
                {
                    ["rulesDesc"] = rulesDesc,
                    ["defaultDisplayName"] = defaultDisplayName,
                    ["defaultKey"] = defaultKey,
                    ["paragraphsDesc"] = paraList.ToString()
                };

                var promptService = new AcademicPaperAssistant.Services.Prompt.PromptService(null, null);
                var aiResponse = await promptService.ExecuteAsync("paragraph_analyze", promptVars, ct);

                if (aiResponse.Success)
                {
                    string json = aiResponse.Content.Trim();
                    if (json.StartsWith("```")) json = System.Text.RegularExpressions.Regex.Replace(json, @"^```[^\n]*\n?", "");
                    if (json.EndsWith("```")) json = json[..^3];
                    using var doc = System.Text.Json.JsonDocument.Parse(json.Trim());
                    if (doc.RootElement.TryGetProperty("mapping", out var mapping))
                    {
                        foreach (var prop in mapping.EnumerateObject())
                        {
                            if (int.TryParse(prop.Name, out int winIdx) && winIdx >= 0 && winIdx < window.Count)
                            {
                                string key = prop.Value.GetString()!;
                                // AI 返回有效的样式键 → 更新段落的映射
                                if (!string.IsNullOrEmpty(key) && styleMap.ContainsKey(key))
                                {
                                    // The window position is mapped back to the global index, and
                                    // only queued paragraphs are written. The lock serialises
                                    // writes from concurrent windows to the shared objects.
                                    int resultsIdx = window[winIdx];
                                    if (unmatchedSet.Contains(resultsIdx))
                                    {
                                        var r = results[resultsIdx];
                                        lock (results)
                                        {
                                            r.MappedStyleKey = key;
                                            r.MappedRuleName = styleMap[key].DisplayName;
                                            r.Source = MappingSource.AI;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    return (aiResponse.TotalTokens, true);
                }
                return (0, false);  // API 调用失败，AI 无响应
            }
            catch (Exception)
            {
                // Any exception inside the slot, including malformed JSON or cancellation, counts
                // as a failed window with no tokens.
                return (0, false);
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// 按 heading1 段落切段。一个章节内包含所有段落，循环匹配不跨章节。
        /// </summary>
        private static List<List<int>> SplitIntoSegments(List<ParagraphAnalysis> results)
        {
            var segments = new List<List<int>>();
            var current = new List<int>();

            // A new segment starts at each paragraph already mapped to heading1, except at index 0
            // where the current segment is still empty. Keys [body, heading1, body, heading1] give
            // segments [0], [1, 2] and [3].
            for (int i = 0; i < results.Count; i++)
            {
                // 遇到 heading1 → 开始新章节
                if (results[i].MappedStyleKey == "heading1" && current.Count > 0)
                {
                    segments.Add(current);
                    current = new List<int>();
                }
                current.Add(i);
            }
            if (current.Count > 0)
                segments.Add(current);

            // 如果没有任何段，作为一个整体
            if (segments.Count == 0 && results.Count > 0)
                segments.Add(Enumerable.Range(0, results.Count).ToList());

            return segments;
        }

        /// <summary>
        /// 将段落段再切分为多个最大 maxSize 的窗口
        /// </summary>
        private static List<List<int>> SplitWindow(List<int> segment, int maxSize)
        {
            var windows = new List<List<int>>();
            // Produces consecutive chunks of maxSize with the remainder in the last one; an empty
            // segment yields no windows.
            for (int i = 0; i < segment.Count; i += maxSize)
                windows.Add(segment.Skip(i).Take(maxSize).ToList());
            return windows;
        }

        /// <summary>
        /// 从段落段中提取章节标题（用于进度显示）
        /// </summary>
        private static string GetSegmentTitle(
            List<ParagraphAnalysis> results, List<int> segment)
        {
            // 取第一个段落的前20字作为章节标题
            if (segment.Count == 0) return "未知区块";
            // Uses the first paragraph's trimmed text, cut to 20 characters plus "...", or 段落N起
            // when that text is empty.
            string t = results[segment[0]].Text.Trim();
            if (t.Length > 20) return t[..20] + "...";
            return t.Length > 0 ? t : $"段落{segment[0]}起";
        }
    }
}
