/*
 * Writes a corrected copy of a Word document: the source file is copied to the destination,
 * citation numbers are reassigned in paragraph order, references whose final text is identical
 * share one number, accepted new citations are inserted into body paragraphs, and the reference
 * list is rebuilt or appended. ExportModifiedWord drives everything and builds the shared maps
 * (old number → export number, export number → entry text) before touching the document. The
 * helpers then work on the direct child paragraphs of the body that come before the reference
 * heading. Citations end up either as bracketed text marks, optionally superscript, or as real
 * Word endnotes. A diagnostic log is appended next to the exported file on both success and
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AcademicPaperAssistant.Services;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using Markdig;

namespace AcademicPaperAssistant
{
    public partial class IntelligentCitationPage : UserControl
    {
        private static void ExportModifiedWord(string sourcePath, string destPath, DocumentCitationReport report,
            string targetFormat, bool superscript = false, bool useEndnote = false)
        {
            // The log goes beside the exported file; when destPath has no directory part, the
            // empty string makes Path.Combine return a bare file name, so the log lands in the
            // current working directory.
            string exportDir = Path.GetDirectoryName(destPath) ?? "";
            var logPath = Path.Combine(exportDir, "export_debug.log");
            var log = new StringBuilder();
            log.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 开始导出");
            log.AppendLine($"superscript={superscript} useEndnote={useEndnote}");
            try
            {
                // The source is only read: the copy overwrites any existing file at destPath and
                // all edits happen on it, so the early return below still leaves an unmodified
                // copy there.
                File.Copy(sourcePath, destPath, true);
                using var doc = WordprocessingDocument.Open(destPath, true);
                var body = doc.MainDocumentPart?.Document?.Body;
                // A package without a body gets no edits, but the log is still flushed before
                // returning.
                if (body == null) { File.AppendAllText(logPath, log.ToString()); return; }

                var analysis = report.OriginalAnalysis;

                // 核心概念：
                //   oldToNew     : 原文档旧编号 → 导出 Word 编号
                //   numToFix     : 原文档旧编号 → CitationFixSuggestion
                //   newNumToText : 最终统一引用表 导出Word编号 → 新文本（AI 修正 + 补充文献均在此）

                // 诊断：记录各类集合，便于后续排查
                var removedOldNums = new HashSet<int>(report.FixSuggestions
                    .Where(f => f.IsOrphanFix).Select(f => f.OrphanOldNum));
                var keptOldNums = new HashSet<int>(report.FixSuggestions
                    .Where(f => !f.IsOrphanFix).Select(f => f.OldNum));
                // Only accepted suggestions with an anchor text take part; one without
                // InsertAfterText gets neither a number nor a reference entry.
                var acceptedMissing = report.MissingSuggestions
                    .Where(m => m.Accepted && !string.IsNullOrWhiteSpace(m.InsertAfterText))
                    .ToList();

                log.AppendLine($"removedOldNums: [{string.Join(",", removedOldNums)}]");
                log.AppendLine($"keptOldNums: [{string.Join(",", keptOldNums)}]");
                log.AppendLine($"acceptedMissing: {acceptedMissing.Count}条");

                // 建旧编号 → 段落映射（用于确定 isMissing 去重）
                var fixInserts = analysis.InTextMarks
                    .Where(m => !string.IsNullOrEmpty(m.ExistingRefNum))
                    .Select(m => (paraIdx: m.ParagraphIndex,
                                  isMissing: false,
                                  oldNum: int.Parse(m.ExistingRefNum!),
                                  missing: (MissingCitationSuggestion?)null))
                    .Where(x => !removedOldNums.Contains(x.oldNum)) // 删除的条目不分配新编号
                    .ToList();
                // Accepted missing citations become entries with oldNum 0; each is identified by
                // the suggestion object itself, which later serves as a dictionary key.
                var missingInserts = acceptedMissing
                    .Select(m => (paraIdx: m.ParagraphIndex,
                                  isMissing: true,
                                  oldNum: 0,
                                  missing: (MissingCitationSuggestion?)m))
                    .ToList();
                // Sorting by paragraph index interleaves existing marks and new citations. OrderBy
                // is stable, so within one paragraph existing marks keep their analysis order and
                // come before new citations.
                var allInserts = fixInserts.Concat(missingInserts).OrderBy(x => x.paraIdx).ToList();

                // 在原始 DOM 上一次性完成编号分配

                // ---- 计算导出前的新编号分配（在移除段落之前）----
                var oldToNew = new Dictionary<int, int>();
                var missingToNew = new Dictionary<MissingCitationSuggestion, int>();
                int newIdCounter = 0;

                // First pass: each distinct old number and each distinct accepted suggestion takes
                // the next counter value in paragraph order, so a number cited several times keeps
                // the number of its first citation.
                foreach (var p in allInserts)
                {
                    if (!p.isMissing) // 修正类
                    {
                        if (!oldToNew.ContainsKey(p.oldNum))
                            oldToNew[p.oldNum] = ++newIdCounter;
                        continue;
                    }
                    // 补充类的编号由升序顺序确定。
                    if (!missingToNew.ContainsKey(p.missing!))
                        missingToNew[p.missing!] = ++newIdCounter;
                }

                // [诊断] 打印编号映射
                log.AppendLine($"oldToNew: [{string.Join(",", oldToNew.Select(kv => $"{kv.Key}→{kv.Value}"))}]");
                log.AppendLine($"missingToNew: {missingToNew.Count}条");

                var newNumToText = new Dictionary<int, string>();
                // Grouping by OldNum keeps only the first suggestion for each old number; later
                // duplicates for the same number are ignored.
                var numToFix = report.FixSuggestions
                    .GroupBy(f => f.OldNum)
                    .ToDictionary(g => g.Key, g => g.First());

                // 修正文本相同的旧编号合并为同一个导出编号，补充类编号接在其后
                var textToNewNum = new Dictionary<string, int>(StringComparer.Ordinal);
                int dedupCounter = 0;
                var dedupOldToNew = new Dictionary<int, int>();
                // Matching is ordinal and exact, and an empty final text never merges. Example:
                // old marks [1], [4], [2] in that order, with [4] corrected to the same text as
                // [1], give 1→1, 4→1, 2→2.
                foreach (var fixInsert in allInserts.Where(x => !x.isMissing))
                {
                    int oldNum = fixInsert.oldNum;
                    if (dedupOldToNew.ContainsKey(oldNum)) continue;
                    var fixText = GetFixedText(numToFix, oldNum);
                    if (!string.IsNullOrEmpty(fixText) && textToNewNum.TryGetValue(fixText, out var existingNum))
                    {
                        dedupOldToNew[oldNum] = existingNum;
                        log.AppendLine($"  去重: oldNum={oldNum} 与 newNum={existingNum} 文本相同，合并");
                    }
                    else
                    {
                        int assignedNum = ++dedupCounter;
                        dedupOldToNew[oldNum] = assignedNum;
                        if (!string.IsNullOrEmpty(fixText))
                            textToNewNum[fixText] = assignedNum;
                    }
                }

                var dedupMissingToNew = new Dictionary<MissingCitationSuggestion, int>();
                // With the merge above leaving export numbers 1 and 2, the first accepted
                // suggestion in paragraph order gets 3, even if it sits before every existing
                // mark.
                foreach (var missingInsert in allInserts.Where(x => x.isMissing))
                {
                    if (!dedupMissingToNew.ContainsKey(missingInsert.missing!))
                        dedupMissingToNew[missingInsert.missing!] = ++dedupCounter;
                }

                // Both passes see the same keys, so the deduplicated numbers replace every
                // first-pass entry and are the ones used from here on.
                foreach (var entry in dedupOldToNew)
                    oldToNew[entry.Key] = entry.Value;
                foreach (var entry in dedupMissingToNew)
                    missingToNew[entry.Key] = entry.Value;

                log.AppendLine($"去重后 oldToNew: [{string.Join(",", oldToNew.Select(kv => $"{kv.Key}→{kv.Value}"))}]");
                log.AppendLine($"去重后 missingToNew: {missingToNew.Count}条");

                // 为每个保留的编号在统一引用表中写入新文本
                foreach (var entry in oldToNew)
                {
                    int oldNum = entry.Key;
                    int newNum = entry.Value;
                    // Old numbers without a suggestion get no entry. For merged numbers the text
                    // is written once, from whichever old number is enumerated first; the texts
                    // are identical by construction.
                    if (!numToFix.TryGetValue(oldNum, out _) || newNumToText.ContainsKey(newNum)) continue;

                    var fixText = GetFixedText(numToFix, oldNum);
                    var trimmed = fixText.TrimStart();
                    var oldPrefix = $"[{oldNum}]";
                    // The old label is swapped for the export number. With oldNum 3 and newNum 1,
                    // "[3] Smith" becomes "[1] Smith", while text not starting with "[3]" is
                    // prefixed, giving "[1] " plus the text.
                    fixText = !trimmed.StartsWith(oldPrefix)
                        ? $"[{newNum}] {trimmed}"
                        : $"[{newNum}]{trimmed.Substring(oldPrefix.Length)}";
                    newNumToText[newNum] = fixText;
                }

                // 补充文献沿用原参考文献的格式
                var effectiveFormat = targetFormat;
                // The first suggestion in the map decides the style of added entries. A leading
                // "[digits]" means GBT; otherwise a four-digit number in parentheses means APA; if
                // neither is found, the requested targetFormat stays.
                var sampleFix = numToFix.Values.FirstOrDefault();
                if (sampleFix != null)
                {
                    var sampleText = sampleFix.RefItem.RawText?.TrimStart() ?? string.Empty;
                    if (Regex.IsMatch(sampleText, @"^\[\d+\]"))
                        effectiveFormat = "GBT";
                    else if (Regex.IsMatch(sampleText, @"\(\d{4}\)"))
                        effectiveFormat = "APA";
                }

                foreach (var missing in acceptedMissing)
                {
                    if (!missingToNew.TryGetValue(missing, out var missingNum)) continue;

                    string refText;
                    if (missing.SelectedRef != null)
                    {
                        // Any format other than APA or MLA, including an unrecognised one, falls
                        // back to GBT.
                        refText = effectiveFormat switch
                        {
                            "APA" => missing.SelectedRef.ToAPA(),
                            "MLA" => missing.SelectedRef.ToMLA(),
                            _ => missing.SelectedRef.ToGBT()
                        };
                    }
                    else if (!string.IsNullOrWhiteSpace(missing.ManualRefText))
                    {
                        refText = missing.ManualRefText.Trim();
                    }
                    else
                    {
                        // With neither a selected nor a manual reference, a placeholder entry is
                        // built from the claim, else the search keywords, else a fixed default
                        // text; trailing ellipsis and period characters are trimmed.
                        var hint = !string.IsNullOrWhiteSpace(missing.Claim)
                            ? missing.Claim
                            : !string.IsNullOrWhiteSpace(missing.SearchKeywords)
                                ? missing.SearchKeywords
                                : "待补充文献";
                        refText = "[待网络检索] " + hint.TrimEnd('…').TrimEnd('.');
                    }
                    // Added numbers start above every corrected entry's number, so this assignment
                    // never overwrites a corrected entry.
                    newNumToText[missingNum] = $"[{missingNum}] {refText}";
                }

                log.AppendLine($"统一引用表共 {newNumToText.Count} 条:");
                // Only the first 80 characters of each entry are logged.
                foreach (var entry in newNumToText.OrderBy(kv => kv.Key))
                    log.AppendLine($"  [{entry.Key}] {entry.Value.Substring(0, Math.Min(80, entry.Value.Length))}");

                // liveParas holds only direct children of the body, while allParasDesc also
                // includes paragraphs nested in tables and other containers. descToElemIdx
                // translates a descendant paragraph to its direct-child index; nested paragraphs
                // have no entry.
                var liveParas = body.Elements<Paragraph>().ToList();
                var allParasDesc = body.Descendants<Paragraph>().ToList();
                var descToElemIdx = new Dictionary<Paragraph, int>();
                for (int idx = 0; idx < liveParas.Count; idx++)
                    descToElemIdx[liveParas[idx]] = idx;
                log.AppendLine($"[DIAG] liveParas(Elements).Count={liveParas.Count}, allParas(Descendants).Count={allParasDesc.Count}");

                // 参考文献标题：先在后半部分倒序找，找不到再从头找
                int liveRefStart = -1;
                // With 40 paragraphs this loop checks indices 39 down to 20, and the first match
                // from the end wins, so the last heading-like paragraph in the back half is taken.
                for (int idx = liveParas.Count - 1; idx >= Math.Max(0, liveParas.Count / 2); idx--)
                {
                    if (IsRefSectionHeader(string.Concat(liveParas[idx].Descendants<Text>().Select(t => t.Text))))
                    {
                        liveRefStart = idx;
                        break;
                    }
                }
                if (liveRefStart < 0)
                {
                    for (int idx = 0; idx < liveParas.Count; idx++)
                    {
                        if (IsRefSectionHeader(string.Concat(liveParas[idx].Descendants<Text>().Select(t => t.Text))))
                        {
                            liveRefStart = idx;
                            break;
                        }
                    }
                }
                log.AppendLine($"[DIAG] liveRefStart={liveRefStart}, liveParas.Count={liveParas.Count}");

                // Paragraphs from the heading on are treated as the reference list. Body edits
                // below touch only indices below bodyParaCount, which covers the whole document
                // when no heading is found.
                int bodyParaCount = liveRefStart < 0 ? liveParas.Count : liveRefStart;
                log.AppendLine($"[DIAG] bodyParaCount={bodyParaCount}");

                var bodyParaMap = new Dictionary<int, Paragraph>();
                for (int idx = 0; idx < allParasDesc.Count; idx++)
                {
                    int elemIdx = idx < allParasDesc.Count && descToElemIdx.TryGetValue(allParasDesc[idx], out var mappedIdx)
                        ? mappedIdx
                        : idx;
                    if (elemIdx >= 0 && elemIdx < bodyParaCount)
                        bodyParaMap[idx] = liveParas[elemIdx];
                    else if (elemIdx < liveParas.Count)
                        bodyParaMap[idx] = liveParas[elemIdx];
                }
                log.AppendLine($"[DIAG] bodyParaMap.Count={bodyParaMap.Count}");

                var endnoteIdToRefNum = analysis.EndnoteIdToRefNum;
                var endnoteIdToNewNum = new Dictionary<int, int>();
                // Original endnote ids are mapped straight to export numbers. Ids whose reference
                // was removed or never renumbered are dropped here, and their references are
                // deleted further down.
                foreach (var entry in endnoteIdToRefNum)
                {
                    if (!removedOldNums.Contains(entry.Value) && oldToNew.TryGetValue(entry.Value, out var mappedNum))
                        endnoteIdToNewNum[entry.Key] = mappedNum;
                }
                log.AppendLine($"原文档尾注映射: {endnoteIdToRefNum.Count}条, endnoteIdToNewNum: {endnoteIdToNewNum.Count}条");

                // Accepts square, round, full-width round and lenticular brackets around digit
                // lists with commas, enumeration commas, dashes, tildes and spaces, for example
                // "(1, 3–5)" or "【2】".
                var citationRegex = new Regex(@"[\[\(（【](\d[\d,，、\-–~～\s]*)[\]\)）】]", RegexOptions.Compiled);

                if (useEndnote)
                {
                    // Endnote 路径：把尾注引用和尾注正文放到 endnotes 区。
                    var mainPart = doc.MainDocumentPart!;
                    // The existing endnotes part is discarded and rebuilt from scratch. Body runs
                    // still carry references with the old ids, and these are collected next so
                    // they can be remapped.
                    if (mainPart.EndnotesPart != null)
                    {
                        mainPart.DeletePart(mainPart.EndnotesPart);
                        log.AppendLine("已删除旧 EndnotesPart");
                    }

                    var staleEndnoteRefs = new List<(Run Run, EndnoteReference Ref)>();
                    // Only runs in paragraphs before the reference heading are scanned.
                    for (int idx = 0; idx < bodyParaCount; idx++)
                    {
                        foreach (var run in liveParas[idx].Descendants<Run>().ToList())
                        {
                            var enRef = run.Descendants<EndnoteReference>().FirstOrDefault();
                            if (enRef != null)
                                staleEndnoteRefs.Add((run, enRef));
                        }
                    }

                    var endnotesPart = mainPart.AddNewPart<EndnotesPart>();
                    endnotesPart.Endnotes = new Endnotes();

                    // The separator and continuation-separator notes take ids 0 and 1, with single
                    // line spacing and no space after.
                    var separatorNote = new Endnote(
                        new Paragraph(
                            new ParagraphProperties(
                                new SpacingBetweenLines { After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto }),
                            new Run(new SeparatorMark())))
                    {
                        Type = FootnoteEndnoteValues.Separator,
                        Id = 0
                    };
                    endnotesPart.Endnotes.AppendChild(separatorNote);

                    var continuationNote = new Endnote(
                        new Paragraph(
                            new ParagraphProperties(
                                new SpacingBetweenLines { After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto }),
                            new Run(new ContinuationSeparatorMark())))
                    {
                        Type = FootnoteEndnoteValues.ContinuationSeparator,
                        Id = 1
                    };
                    endnotesPart.Endnotes.AppendChild(continuationNote);

                    // Decimal endnote numbering is set on the first section-properties element
                    // directly under the body, which is created at the body's end if absent.
                    // Existing endnote properties and numbering-format elements are reused.
                    var sectPr = body.Elements<SectionProperties>().FirstOrDefault()
                                 ?? body.AppendChild(new SectionProperties());
                    var endnotePr = sectPr.GetFirstChild<EndnoteProperties>()
                                    ?? sectPr.AppendChild(new EndnoteProperties());
                    var numFormat = endnotePr.GetFirstChild<NumberingFormat>()
                                    ?? endnotePr.AppendChild(new NumberingFormat());
                    numFormat.Val = NumberFormatValues.Decimal;

                    // 导出编号 → 尾注 ID
                    var endnoteIdMap = new Dictionary<int, int>();
                    // Ids follow ascending export number starting at 2, after the two separator
                    // notes. Export numbers 1, 2 and 5 get ids 2, 3 and 4.
                    int nextEndnoteId = 2;
                    foreach (var entry in newNumToText.OrderBy(kv => kv.Key))
                    {
                        int endnoteId = nextEndnoteId++;
                        endnoteIdMap[entry.Key] = endnoteId;
                        // The "[n]" label is stripped from the entry, because the note already
                        // shows its number through the superscript reference mark.
                        var noteText = Regex.Replace(entry.Value.TrimStart(), @"^\[\d+\]\s*", "");

                        var endnote = new Endnote { Id = endnoteId };
                        var notePara = endnote.AppendChild(new Paragraph());
                        var markRun = notePara.AppendChild(new Run());
                        markRun.AppendChild(new RunProperties(
                            new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }));
                        markRun.AppendChild(new EndnoteReferenceMark());
                        var textRun = notePara.AppendChild(new Run());
                        textRun.AppendChild(new Text(" " + noteText) { Space = SpaceProcessingModeValues.Preserve });
                        endnotesPart.Endnotes.AppendChild(endnote);
                    }
                    log.AppendLine($"创建了 {endnoteIdMap.Count} 个 Word Endnote");

                    // 原文档尾注引用改指向新尾注；无对应编号的引用移除
                    foreach (var (noteRun, noteRef) in staleEndnoteRefs)
                    {
                        // A surviving reference is repointed in two steps: original id → export
                        // number → new endnote id. One whose number was removed, or whose number
                        // has no new endnote, loses its whole run.
                        if (noteRef.Id != null && endnoteIdToNewNum.TryGetValue((int)noteRef.Id.Value, out var mappedNewNum)
                            && endnoteIdMap.TryGetValue(mappedNewNum, out var mappedEid))
                            noteRef.Id = mappedEid;
                        else
                            noteRun.Remove();
                    }

                    // 正文中的 [N] 替换为尾注引用（先把每个 [N] 整理为独立 run，尾注引用插在原位置）
                    NormalizeCitationRuns(liveParas, bodyParaCount, true, log);
                    // Passing true makes every mark get its own run, even one that shares a Text
                    // element with other words.
                    for (int idx = 0; idx < bodyParaCount; idx++)
                    {
                        foreach (var run in liveParas[idx].Descendants<Run>().ToList())
                        {
                            foreach (var textElem in run.Elements<Text>().ToList())
                            {
                                var original = textElem.Text;
                                // Only square-bracket marks are handled in this path;
                                // parenthesised numbers stay as plain text.
                                if (string.IsNullOrEmpty(original) || !_bracketMarkRx.IsMatch(original)) continue;

                                var insertIds = new List<int>();
                                // Each match is replaced by the text that ReplaceWithEndnoteIds
                                // returns, and the endnote ids it adds to insertIds are inserted
                                // afterwards.
                                textElem.Text = _bracketMarkRx.Replace(original,
                                    match => ReplaceWithEndnoteIds(match, oldToNew, removedOldNums, endnoteIdMap, insertIds));

                                // Advancing the anchor to each new run keeps several references in
                                // the order they were collected; all of them follow the whole run,
                                // not the match position inside it.
                                Run anchor = run;
                                foreach (var insertId in insertIds)
                                {
                                    var refRun = new Run();
                                    refRun.AppendChild(new RunProperties(
                                        new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }));
                                    refRun.AppendChild(new EndnoteReference { Id = insertId });
                                    anchor.InsertAfterSelf(refRun);
                                    anchor = refRun;
                                }
                            }
                        }
                    }

                    // 尾注补充
                    foreach (var missing in acceptedMissing)
                    {
                        // A suggestion is skipped unless both its export number and that number's
                        // endnote exist.
                        if (!missingToNew.TryGetValue(missing, out var refNum)
                            || !endnoteIdMap.TryGetValue(refNum, out var endnoteId)) continue;

                        // An index that maps outside the body, including -1 for an unmapped nested
                        // paragraph, falls back to the last paragraph before the heading. With no
                        // body paragraph at all, the index stays -1 and only a warning is logged.
                        int targetIdx = MapAnalysisParaIndex(allParasDesc, descToElemIdx, missing.ParagraphIndex);
                        if (targetIdx < 0 || targetIdx >= bodyParaCount)
                        {
                            log.AppendLine($"[WARN] 尾注补充[{refNum}] analysisIdx={missing.ParagraphIndex} mapped={targetIdx} 越界(bodyParaCount={bodyParaCount})，改用最后一段");
                            targetIdx = bodyParaCount - 1;
                        }

                        if (targetIdx >= 0 && targetIdx < liveParas.Count)
                        {
                            var targetPara = liveParas[targetIdx];
                            var paraText = string.Concat(targetPara.Descendants<Text>().Select(t => t.Text));
                            // Paragraphs that IsFrontMatterParagraph flags get no inserted
                            // reference, although the suggestion's endnote was still created
                            // above.
                            if (IsFrontMatterParagraph(paraText))
                            {
                                log.AppendLine($"尾注补充[{refNum}] 跳过前置内容段落{targetIdx}: '{paraText.Substring(0, Math.Min(50, paraText.Length))}'");
                            }
                            else
                            {
                                // The id is copied into a local that the run factory passed to
                                // InsertCitationRun reads.
                                int localEid = endnoteId;
                                bool sentenceEnd = InsertCitationRun(targetPara, missing.InsertAfterText, missing.InsertPosition,
                                    () => CreateEndnoteReferenceRun(localEid));
                                log.AppendLine($"尾注补充[{refNum}] enId={endnoteId} 插入段落{targetIdx} sentenceEnd={sentenceEnd}");
                            }
                        }
                        else
                        {
                            log.AppendLine($"[WARN] 尾注补充[{refNum}] mappedIdx={targetIdx} 超出liveParas范围");
                        }
                    }

                    // In this path the reference list is rebuilt only when a heading was found;
                    // nothing is appended otherwise.
                    if (liveRefStart >= 0)
                        RebuildReferenceSection(body, liveParas, newNumToText, liveRefStart, true, log);
                }
                else
                {
                    // Marks are split into their own runs only when superscript is requested, so
                    // that only the mark receives the superscript property below.
                    NormalizeCitationRuns(liveParas, bodyParaCount, superscript, log);

                    for (int idx = 0; idx < bodyParaCount; idx++)
                    {
                        foreach (var run in liveParas[idx].Descendants<Run>().ToList())
                        {
                            foreach (var textElem in run.Elements<Text>().ToList())
                            {
                                var original = textElem.Text;
                                // Unlike the endnote path, every bracket style matched by
                                // citationRegex is renumbered here.
                                if (string.IsNullOrEmpty(original) || !citationRegex.IsMatch(original)) continue;

                                var replaced = citationRegex.Replace(original,
                                    match => RenumberCitation(match, oldToNew, removedOldNums));
                                if (replaced != original)
                                    textElem.Text = replaced;

                                // A run still holding a square-bracket mark gets superscript added
                                // or kept, or has it removed when superscript is off. A run whose
                                // text became empty loses its vertical alignment. Parenthesised
                                // marks leave the run's alignment as it was.
                                if (!string.IsNullOrEmpty(replaced) && _bracketMarkRx.IsMatch(replaced))
                                {
                                    var runPr = run.GetFirstChild<RunProperties>() ?? run.PrependChild(new RunProperties());
                                    var vertAlign = runPr.GetFirstChild<VerticalTextAlignment>();
                                    if (superscript)
                                    {
                                        if (vertAlign == null)
                                            runPr.AppendChild(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript });
                                        else
                                            vertAlign.Val = VerticalPositionValues.Superscript;
                                    }
                                    else
                                    {
                                        vertAlign?.Remove();
                                    }
                                }
                                else if (string.IsNullOrEmpty(replaced))
                                {
                                    run.GetFirstChild<RunProperties>()?.GetFirstChild<VerticalTextAlignment>()?.Remove();
                                }
                            }
                        }
                    }

                    foreach (var missing in acceptedMissing)
                    {
                        if (!missingToNew.TryGetValue(missing, out var refNum)) continue;

                        // Uses the same fallback as the endnote path: an out-of-range target goes
                        // to the last body paragraph.
                        int targetIdx = MapAnalysisParaIndex(allParasDesc, descToElemIdx, missing.ParagraphIndex);
                        if (targetIdx < 0 || targetIdx >= bodyParaCount)
                        {
                            log.AppendLine($"[WARN] 补充引用[{refNum}] analysisIdx={missing.ParagraphIndex} mapped={targetIdx} 越界(bodyParaCount={bodyParaCount})，改用最后一段");
                            targetIdx = bodyParaCount - 1;
                        }

                        if (targetIdx >= 0 && targetIdx < liveParas.Count)
                        {
                            var targetPara = liveParas[targetIdx];
                            var paraText = string.Concat(targetPara.Descendants<Text>().Select(t => t.Text));
                            if (IsFrontMatterParagraph(paraText))
                            {
                                log.AppendLine($"补充引用[{refNum}] 跳过前置内容段落{targetIdx}: '{paraText.Substring(0, Math.Min(50, paraText.Length))}'");
                            }
                            else
                            {
                                // The number and the superscript flag are copied into locals that
                                // the run factory reads.
                                int localNum = refNum;
                                bool applySuperLocal = superscript;
                                bool sentenceEnd = InsertCitationRun(targetPara, missing.InsertAfterText, missing.InsertPosition,
                                    () => CreateCitationRun(localNum, applySuperLocal));
                                log.AppendLine($"补充引用[{refNum}] 插入到段落 {targetIdx} sentenceEnd={sentenceEnd}");
                            }
                        }
                    }

                    // With a heading, the list is rebuilt and the heading is centred and bolded.
                    // Without one, a new reference section is appended only when there are
                    // entries.
                    if (liveRefStart >= 0)
                    {
                        RebuildReferenceSection(body, liveParas, newNumToText, liveRefStart, false, log);
                        FormatReferenceHeading(liveParas[liveRefStart]);
                    }
                    else if (newNumToText.Count > 0)
                    {
                        AppendReferenceSection(body, newNumToText);
                    }
                }

                // The modification note is added in both paths, and the main document part is
                // saved before the log is written.
                AppendModificationNote(body, report, targetFormat);
                doc.MainDocumentPart!.Document.Save();
                log.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 导出完成");
                File.AppendAllText(logPath, log.ToString());
            }
            catch (Exception ex)
            {
                // Failures are logged with type, message, stack trace and the inner exception's
                // message, then rethrown unchanged; the file already copied to destPath is left in
                // place.
                log.AppendLine($"异常: {ex.GetType().Name}: {ex.Message}");
                log.AppendLine(ex.StackTrace);
                if (ex.InnerException != null) log.AppendLine($"内部: {ex.InnerException.Message}");
                File.AppendAllText(logPath, log.ToString());
                throw;
            }
        }

        // 旧编号的最终文本：接受且非保留 → 修正后文本；否则原文；无此编号 → 空
        private static string GetFixedText(Dictionary<int, CitationFixSuggestion> numToFix, int oldNum)
        {
            if (!numToFix.TryGetValue(oldNum, out var fix)) return "";
            // An empty result counts as a unique text during deduplication, because empty text
            // never merges.
            return fix.UserAccepted && fix.RecommendedAction != CitationAction.Keep ? fix.FinalText : fix.RefItem.RawText;
        }

        // 分析段落序号 → body 直接子段落序号（解析器按 body.Elements<Paragraph>() 计数）
        private static int MapAnalysisParaIndex(List<Paragraph> allParasDesc, Dictionary<Paragraph, int> descToElemIdx, int idx)
        {
            // An index below the number of direct paragraphs is taken as already a direct-child
            // index. Otherwise it is read as a descendant index: with 10 direct and 15 total
            // paragraphs, index 12 maps to that descendant's direct-child index if it is a direct
            // child, or to -1 if it is nested, such as in a table cell.
            if (idx >= 0 && idx < descToElemIdx.Count) return idx;
            if (idx >= 0 && idx < allParasDesc.Count && descToElemIdx.TryGetValue(allParasDesc[idx], out var elemIdx)) return elemIdx;
            return -1;
        }

        /// <summary>
        /// Matches square brackets only, around a digit followed by digits, ASCII or full-width
        /// commas, enumeration commas, hyphens, en dashes, tildes or spaces. "[1]" and "[2, 5–7]"
        /// match; "(3)" and "[a1]" do not.
        /// </summary>
        private static readonly Regex _bracketMarkRx = new(@"\[(\d[\d,，、\-–~～\s]*)\]", RegexOptions.Compiled);

        // 正文中被拆到多个 run 的 [n] / [n,m] 标注合并为一个独立 run（上标时与正文文字分开，只让标注上标）
        private static void NormalizeCitationRuns(List<Paragraph> liveParas, int bodyParaCount, bool superscript, StringBuilder log)
        {
            int count = 0;
            foreach (var para in liveParas.Take(bodyParaCount))
            {
                var full = string.Concat(para.Descendants<Text>().Select(t => t.Text));
                foreach (Match m in _bracketMarkRx.Matches(full))
                {
                    // 段落全文不变，每次按当前 Text 划分重新定位
                    var parts = new List<(Text T, int Start)>();
                    int pos = 0;
                    foreach (var t in para.Descendants<Text>().ToList())
                    {
                        // A Text element joins parts when its span overlaps the match span; empty
                        // elements are skipped. Example: "[", "12" and "] x" at offsets 0, 1 and 3
                        // all overlap the match "[12]" at offset 0 with length 4.
                        if (t.Text.Length > 0 && pos < m.Index + m.Length && pos + t.Text.Length > m.Index) parts.Add((t, pos));
                        pos += t.Text.Length;
                    }
                    var (first, firstStart) = parts[0];
                    var (last, lastStart) = parts[^1];
                    // prefix is the part of the first element before the match, and suffix the
                    // part of the last element after it; in the example prefix is "" and suffix is
                    // " x".
                    string prefix = first.Text[..(m.Index - firstStart)];
                    string suffix = last.Text[(m.Index + m.Length - lastStart)..];
                    // A mark already inside one Text element is left alone when superscript is
                    // off, or when it fills the element. Under superscript, a mark sharing its
                    // element with other text is still split, as in "see [2] above".
                    if (parts.Count == 1 && (!superscript || prefix.Length + suffix.Length == 0)) continue;
                    // Splitting needs the first element's run as an anchor; an element with any
                    // other kind of parent is left as is.
                    if (first.Parent is not Run anchor) continue;

                    // Every overlapping element is cleared and then the first gets its prefix
                    // back; the mark goes into a new run right after the anchor run.
                    foreach (var (t, _) in parts) t.Text = "";
                    first.Text = prefix;
                    first.Space = SpaceProcessingModeValues.Preserve;
                    // New runs deep-copy the anchor's run properties, so the mark and any
                    // split-off suffix keep the first fragment's formatting.
                    Run NewRun(string text)
                    {
                        var run = new Run();
                        if (anchor.RunProperties != null) run.AppendChild(anchor.RunProperties.CloneNode(true));
                        run.AppendChild(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
                        return run;
                    }
                    var markRun = anchor.InsertAfterSelf(NewRun(m.Value));
                    // With one element the suffix needs its own run after the mark; with several,
                    // it stays in the last element's original run. The example ends as "" in the
                    // first run, "[12]" in a new run, "" in the middle and " x" in the last.
                    if (parts.Count == 1) markRun.InsertAfterSelf(NewRun(suffix));
                    else { last.Text = suffix; last.Space = SpaceProcessingModeValues.Preserve; }
                    count++;
                }
            }
            log.AppendLine($"NormalizeCitationRuns: 整理 {count} 处引用标注 (superscript={superscript})");
        }

        // 参考文献标题：居中、加粗
        private static void FormatReferenceHeading(Paragraph heading)
        {
            // Properties are created when missing. The centre justification replaces any existing
            // one, and every run in the heading, including nested ones, gets bold.
            var pPr = heading.ParagraphProperties ?? heading.PrependChild(new ParagraphProperties());
            pPr.Justification = new Justification { Val = JustificationValues.Center };
            foreach (var run in heading.Descendants<Run>())
                (run.RunProperties ?? run.PrependChild(new RunProperties())).Bold = new Bold();
        }
    }
}
