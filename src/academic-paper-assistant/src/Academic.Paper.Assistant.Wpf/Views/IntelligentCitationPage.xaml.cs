/*
 * Renumbers bracketed citation markers in a Word document body and rebuilds its reference list
 * with Open XML elements. RenumberCitation rewrites one matched marker: it drops removed numbers
 * and maps old numbers to new ones. ReplaceWithEndnoteIds instead erases the marker and collects
 * endnote ids for the surviving numbers, so the caller can insert endnote reference runs.
 * RebuildReferenceSection deletes the old entry paragraphs after a heading index and, unless
 * endnotes are used, writes the new entries after that heading, while AppendReferenceSection adds
 * a titled list at the end of the body. Each static entry point builds a fresh helper object
 * holding the maps it needs, so no state survives between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using RegexMatch = System.Text.RegularExpressions.Match;

namespace AcademicPaperAssistant
{
    public partial class IntelligentCitationPage : UserControl
    {
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct BodyScope { public Body body; }
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct LogScope { public System.Text.StringBuilder log; }
        /// <summary>
        /// Builds a superscript run whose only content is an endnote reference, so Word shows the
        /// endnote's own number at that spot.
        /// </summary>
        private sealed class EndnoteRunFactory
        {
            public int endnoteId;
            public Run CreateEndnoteRun()
            {
                var run = new Run();
                run.AppendChild(new RunProperties(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }));
                run.AppendChild(new EndnoteReference { Id = endnoteId });
                return run;
            }
        }
        private sealed class NumberRunFactory
        {
            public int number; public bool superscript;
            /// <summary>
            /// Produces the visible marker text, e.g. number 4 gives "[4]", and adds superscript
            /// run properties only when requested.
            /// </summary>
            public Run CreateNumberRun()
            {
                var run = new Run();
                if (superscript)
                    run.AppendChild(new RunProperties(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }));
                run.AppendChild(new Text($"[{number}]") { Space = SpaceProcessingModeValues.Preserve });
                return run;
            }
        }
        /// <summary>
        /// Pairs the new-number-to-endnote-id map with a renumber scope whose removed set and
        /// old-to-new map the collector reads.
        /// </summary>
        private sealed class EndnoteMapScope
        {
            public Dictionary<int, int> endnoteIdMap; public RenumberScope renumber;
        }
        private sealed partial class RenumberScope
        {
            /// <summary>
            /// Returns the replacement text for one citation match; group 1 holds the numbers
            /// between the brackets, and the match's first and last characters are reused as the
            /// new brackets.
            /// </summary>
            public string RenumberCitation(RegexMatch m)
            {
                // A match containing a period is returned untouched and never renumbered.
                if (m.Value.Contains('.')) return m.Value;
                // Every digit run in group 1 becomes a number, and zeros are discarded.
                var nums = Regex.Matches(m.Groups[1].Value, @"\d+").Select(n => int.Parse(n.Value)).Where(n => n > 0).ToList();
                if (nums.Count == 0) return m.Value;
                // Removed numbers are dropped before mapping, unmapped numbers keep their old
                // value, and duplicates created by mapping collapse; e.g. "[5,3,7]" with 3
                // removed, 5→2 and 7→2 yields "[2]". The delegates are cached on first use.
                var keep = nums.Where(isKeptPredicate ??= new Func<int, bool>(IsKept))
                               .Select(mapToNewSelector ??= new Func<int, int>(MapToNew)).Where(n => n > 0)
                               .Distinct().OrderBy(n => n).ToList();
                // When every cited number was removed, the whole marker, brackets included, is
                // replaced by nothing.
                if (keep.Count == 0) return string.Empty;
                // Reusing the original first and last characters keeps the bracket style,
                // full-width ones included.
                return $"{m.Value[0]}{string.Join(",", keep)}{m.Value[^1]}";
            }
            public bool IsKept(int n)
            {
                return !removedOldNums.Contains(n);
            }
            public int MapToNew(int n)
            {
                return oldToNew.TryGetValue(n, out var newNum) ? newNum : n;
            }
            /// <summary>
            /// Writes one plain paragraph per entry in ascending new-number order; with an anchor,
            /// each new paragraph becomes the next anchor so entries stay in order after it,
            /// otherwise they are appended to the end of the body.
            /// </summary>
            public void InsertReferenceEntries(Paragraph insertAfterPara)
            {
                foreach (var kv in newNumToText.OrderBy(x => x.Key))
                {
                    var newPara = new Paragraph();
                    var run = newPara.AppendChild(new Run());
                    var t = new Text(kv.Value) { Space = SpaceProcessingModeValues.Preserve };
                    run.AppendChild(t);
                    if (insertAfterPara != null) { insertAfterPara.InsertAfterSelf(newPara); insertAfterPara = newPara; }
                    else body.AppendChild(newPara);
                }
            }
            public void AppendReferenceSection()
            {
                var titlePara = body.AppendChild(new Paragraph());
                var titleRun = titlePara.AppendChild(new Run());
                // FontSize is in half-points, so "24" gives a 12-point bold title.
                titleRun.AppendChild(new RunProperties(new Bold(), new FontSize { Val = "24" }));
                titleRun.AppendChild(new Text("参考文献") { Space = SpaceProcessingModeValues.Preserve });
                // Passing null makes the entries follow the title at the end of the body.
                InsertReferenceEntries(null);
            }
            /// <summary>
            /// Removes paragraphs of the old reference list, starting at the heading index refStart
            /// when includeTitle is set or at the paragraph after it otherwise, and stops at the
            /// first paragraph that does not look like an entry.
            /// </summary>
            public void ClearOldReferenceEntries(int refStart, bool includeTitle, ref LogScope logScope)
            {
                int refEntryStart = includeTitle ? refStart : refStart + 1;
                var log = logScope.log;
                int deleted = 0;
                var refNumStarter = new Regex(@"^[\[\(（【]?\d{1,3}[\]\)）】\.\s,，]", RegexOptions.Compiled);
                var sectionHeadingRx = new Regex(@"^(致\s*谢|Acknowledgements?|附\s*录|Appendix|附\s*件|作者\s*(简介|信息)|声明|原创性|Declaration|版权|Copyright|攻读|发表\s*论文|研究成果|个人\s*简历|Resume|Biography)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                // Iterates a copy; liveParas itself still holds the removed paragraphs, so the
                // caller's indexes into it remain valid.
                var toDelete = liveParas.Skip(refEntryStart).ToList();
                foreach (var para in toDelete)
                {
                    string txt = string.Concat(para.Descendants<Text>().Select(t => t.Text)).Trim();
                    // In title mode the first paragraph is the heading and is deleted without
                    // checks.
                    if (includeTitle && deleted == 0)
                    {
                        log.AppendLine($"  ClearOld 删除标题[{refEntryStart}]: '{txt}'");
                        para.Remove(); deleted++;
                        continue;
                    }
                    // A short paragraph starting with a known back-matter heading ends the list;
                    // the length limit keeps longer entries that begin with such a word from
                    // stopping it.
                    if (!string.IsNullOrEmpty(txt) && txt.Length < 50 && sectionHeadingRx.IsMatch(txt))
                    {
                        log.AppendLine($"  ClearOld STOP at section heading '{txt}'");
                        break;
                    }
                    // Matches an optional opening bracket, one to three digits, then a closing
                    // bracket, period, whitespace or comma, e.g. "[12]", "3." or "（7）".
                    bool hasRefNum = txt.Length > 0 && refNumStarter.IsMatch(txt);
                    bool emptyParaInsideRefs = string.IsNullOrEmpty(txt);
                    // After at least one deletion, an unnumbered paragraph under 300 characters is
                    // treated as part of the list and deleted too.
                    bool longCitation = deleted > 0 && !emptyParaInsideRefs && !hasRefNum && txt.Length < 300;
                    if (emptyParaInsideRefs || hasRefNum || longCitation)
                    {
                        log.AppendLine($"  ClearOld[{refEntryStart + deleted}] '{txt.Replace("\n", " ")[..Math.Min(60, txt.Length)]}' -> 删除");
                        para.Remove();
                        deleted++;
                        continue;
                    }
                    // Any other paragraph, such as a long body paragraph, ends the scan and is
                    // kept.
                    log.AppendLine($"  ClearOld STOP at non-ref paragraph '{txt[..Math.Min(60, txt.Length)]}'");
                    break;
                }
                log.AppendLine($"ClearOldRefEntries: 从第{refEntryStart}段共删除 {deleted} 个段落");
            }
        }
        // RenumberScope 的字段（上面的方法读取）
        private sealed partial class RenumberScope
        {
            /// <summary>
            /// removedOldNums are old numbers to delete, oldToNew maps surviving old numbers to new
            /// ones, and newNumToText holds the entry text per new number.
            /// </summary>
            public HashSet<int> removedOldNums; public Dictionary<int, int> oldToNew; public Dictionary<int, string> newNumToText;
            public Body body; public List<Paragraph> liveParas;
            public Func<int, bool>? isKeptPredicate; public Func<int, int>? mapToNewSelector;
        }

        // ── 导出用的静态入口（方法体由上面的嵌套辅助类完成）
        private static Run CreateEndnoteReferenceRun(int endnoteId) => new EndnoteRunFactory { endnoteId = endnoteId }.CreateEndnoteRun();

        private static Run CreateCitationRun(int number, bool superscript)
            => new NumberRunFactory { number = number, superscript = superscript }.CreateNumberRun();

        /// <summary>
        /// Each call builds a new scope, so the cached delegates last for one match only.
        /// </summary>
        private static string RenumberCitation(RegexMatch m, Dictionary<int, int> oldToNew, HashSet<int> removedOldNums)
            => new RenumberScope { oldToNew = oldToNew, removedOldNums = removedOldNums }.RenumberCitation(m);

        private static string ReplaceWithEndnoteIds(RegexMatch m, Dictionary<int, int> oldToNew, HashSet<int> removedOldNums,
            Dictionary<int, int> endnoteIdMap, List<int> insertIds)
            => new EndnoteCollector
            {
                insertIds = insertIds,
                mapScope = new EndnoteMapScope { endnoteIdMap = endnoteIdMap, renumber = new RenumberScope { oldToNew = oldToNew, removedOldNums = removedOldNums } }
            }.CollectEndnoteIds(m);

        private static void AppendReferenceSection(Body body, Dictionary<int, string> newNumToText)
            => new RenumberScope { body = body, newNumToText = newNumToText }.AppendReferenceSection();

        // 清除旧参考文献条目后写入新表；尾注模式连标题一起删除（条目已在尾注中）
        private static void RebuildReferenceSection(Body body, List<Paragraph> liveParas, Dictionary<int, string> newNumToText,
            int refStart, bool useEndnote, System.Text.StringBuilder log)
        {
            var scope = new RenumberScope { body = body, liveParas = liveParas, newNumToText = newNumToText };
            var logScope = new LogScope { log = log };
            scope.ClearOldReferenceEntries(refStart, useEndnote, ref logScope);
            // liveParas[refStart] is still the heading here, because clearing only detaches
            // paragraphs from the document and, in this mode, skipped the heading; the new entries
            // go right after it.
            if (!useEndnote) scope.InsertReferenceEntries(liveParas[refStart]);
        }

        private sealed class EndnoteCollector
        {
            public List<int> insertIds; public EndnoteMapScope mapScope;
            /// <summary>
            /// Strips the marker text and instead appends to insertIds the endnote id of each
            /// surviving number in ascending new-number order; numbers with no endnote id are
            /// skipped, yet their text is still removed.
            /// </summary>
            public string CollectEndnoteIds(RegexMatch m)
            {
                // Matches containing a period are left as they were and add no ids.
                if (m.Value.Contains('.')) return m.Value;
                // TryParse turns a digit run too large for int into 0, which the positive filter
                // then discards.
                var nums = Regex.Matches(m.Groups[1].Value, @"\d+").Select(n => { int.TryParse(n.Value, out var v); return v; }).Where(n => n > 0).ToList();
                // A marker with no positive number is left unchanged.
                if (nums.Count == 0) return m.Value;
                // Same filter, mapping, deduplication and order as RenumberCitation; e.g. "[4,2]"
                // with 4→1 and 2→3 adds the ids for 1 then 3.
                foreach (var n in nums.Where(n => !mapScope.renumber.removedOldNums.Contains(n))
                        .Select(n => mapScope.renumber.oldToNew.TryGetValue(n, out var newNum) ? newNum : n).Where(n => n > 0)
                        .Distinct().OrderBy(n => n))
                {
                    if (mapScope.endnoteIdMap.TryGetValue(n, out var eid)) insertIds.Add(eid);
                }
                return string.Empty;
            }
        }
    }
}
