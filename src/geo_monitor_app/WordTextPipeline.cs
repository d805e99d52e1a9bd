/*
 * Builds the visible list-number text that Word would show before each numbered paragraph, then
 * joins it to the paragraph's run text. BuildNumberingPrefixMap walks the body in document order
 * and gives each paragraph a running index. For each numbered paragraph it advances a per-list,
 * per-level counter. It then resolves the text through the paragraph's numbering instance, its
 * abstract definition and the matching level, and stores the prefix under that index. GetFullText
 * later looks up the same index, so callers must count paragraphs in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// Word 编号提取：用 NumberingDefinitionsPart 解析段落编号，并与段落正文合并
    /// </summary>
    public static class WordNumberingHelper
    {
        /// <summary>
        /// 从 NumberingDefinitionsPart 提取有序列表编号，返回：段落索引 → 编号前缀字符串 的映射。
        /// 编号格式如 "1." "1.1" "(1)" "a." 等。
        /// </summary>
        public static Dictionary<int, string> BuildNumberingPrefixMap(Body body, WordprocessingDocument doc)
        {
            var result = new Dictionary<int, string>();
            var numPart = doc.MainDocumentPart?.NumberingDefinitionsPart;
            if (numPart?.Numbering == null)
            {
                Log("[WordNumbering] NumberingDefinitionsPart 不存在或为空，跳过编号提取");
                return result;
            }

            // Counters are keyed by the paragraph's own numId, not by the abstract definition, so
            // two instances that share one definition count separately.
            var countMap = new Dictionary<(int numId, int ilvl), int>();
            // Only paragraphs that are direct children of the body, or direct children of cells in
            // body-level tables, receive an index; map keys refer to this numbering.
            int paraIdx = 0;
            int totalNumberedParas = 0;
            var levelStats = new Dictionary<int, int>(); // ilvl → 段落数

            var numbering = numPart.Numbering;

            foreach (var element in body.ChildElements)
            {
                if (element is Paragraph para)
                {
                    // Table cell paragraphs continue the same index sequence and the same counters
                    // as body paragraphs, so a list can run through a table.
                    ScanParagraphNumbering(para, paraIdx, numbering, countMap, levelStats, ref totalNumberedParas, result);
                    paraIdx++;
                }
                else if (element is Table table)
                {
                    foreach (var row in table.Elements<TableRow>())
                    {
                        foreach (var cell in row.Elements<TableCell>())
                        {
                            foreach (var paraInCell in cell.Elements<Paragraph>())
                            {
                                ScanParagraphNumbering(paraInCell, paraIdx, numbering, countMap, levelStats, ref totalNumberedParas, result);
                                paraIdx++;
                            }
                        }
                    }
                }
            }

            // 汇总统计
            var statParts = string.Join(", ", levelStats.OrderBy(kv => kv.Key).Select(kv => $"L{kv.Key}={kv.Value}"));
            Log($"[WordNumbering] 扫描完成: 总段落={paraIdx}, 有编号段落={totalNumberedParas}, 已解析前缀={result.Count}, 层级分布=[{statParts}]");
            return result;
        }

        /// <summary>提取段落中可扫描的文本（跳过含批注引用的 Run）</summary>
        public static string ExtractPlainText(Paragraph para)
        {
            var sb = new StringBuilder();
            foreach (var run in para.Descendants<Run>())
            {
                // A run that holds a comment reference is dropped whole, including any text it
                // carries.
                if (run.Descendants<CommentReference>().Any()) continue;
                // Only Text elements are read, so tabs and breaks inside a run add nothing to the
                // result.
                foreach (var textEl in run.Elements<Text>())
                    sb.Append(textEl.Text);
            }
            return sb.ToString().Trim();
        }

        /// <summary>获取段落的完整文本（编号前缀 + 段落正文）</summary>
        public static string GetFullText(Paragraph para, Dictionary<int, string> prefixMap, int paraIndex)
        {
            string plain = ExtractPlainText(para);
            // Paragraphs without a resolved prefix come back as their plain text alone.
            if (prefixMap.TryGetValue(paraIndex, out string? prefix))
            {
                // The prefix is joined with no separator; any spacing must already be in the level
                // text.
                string full = prefix + plain;
                // 编号匹配章节模式时，记录编号补全信息
                if (prefix.Contains("章"))
                {
                    Log($"[WordNumbering] 编号补全 段落{paraIndex}: \"{plain}\" → \"{full}\"");
                }
                return full;
            }
            return plain;
        }

        // ========== 内部方法 ==========

        private static void ScanParagraphNumbering(
            Paragraph para, int paraIndex,
            Numbering numbering,
            Dictionary<(int, int), int> countMap,
            Dictionary<int, int> levelStats,
            ref int totalNumberedParas,
            Dictionary<int, string> result)
        {
            var numProps = para.ParagraphProperties?.NumberingProperties;
            if (numProps == null) return;

            int? numId = numProps.NumberingId?.Val?.Value;
            int? ilvl = numProps.NumberingLevelReference?.Val?.Value;
            if (numId == null || ilvl == null) return;

            // 获取该 (numId, ilvl) 的下一个序号
            var key = (numId.Value, ilvl.Value);
            // Advancing a level restarts every deeper level of the same numId. For example, with
            // levels 0, 1, 1, 0, 1 the level-1 counts go 1, 2, then reset, then 1 again.
            if (!countMap.ContainsKey(key)) countMap[key] = 0;
            countMap[key]++;
            // The keys are copied to a list first so the loop does not enumerate the dictionary it
            // writes into.
            foreach (var k in countMap.Keys.Where(k => k.Item1 == numId.Value && k.Item2 > ilvl.Value).ToList())
                countMap[k] = 0;

            // These statistics count every paragraph with numId and level, whether or not a prefix
            // is resolved later.
            totalNumberedParas++;
            levelStats[ilvl.Value] = levelStats.GetValueOrDefault(ilvl.Value) + 1;

            // 解析编号文本
            string? prefix = ResolveNumberingText(numbering, numId.Value, ilvl.Value, countMap[key], paraIndex);
            if (!string.IsNullOrEmpty(prefix))
            {
                // Own-level placeholders are already filled; this loop fills %1 to %ilvl from the
                // parent counters. For example, "%1.%2" at level 1 with counts 3 and 2 becomes
                // "%1.2" and then "3.2". Placeholders for deeper levels stay as literal text.
                for (int p = 0; p < ilvl.Value; p++)
                    prefix = prefix.Replace($"%{p + 1}", FormatLevelCount(numbering, numId.Value, p, countMap.GetValueOrDefault((numId.Value, p))));
            }
            // Only a non-empty prefix is stored, so a failed lookup leaves the paragraph out of
            // the map.
            if (!string.IsNullOrEmpty(prefix))
            {
                result[paraIndex] = prefix;
                // 记录一级编号（ilvl=0）的解析结果
                if (ilvl.Value == 0)
                {
                    string plain = ExtractPlainText(para);
                    // Log previews are cut to 60 characters plus an ellipsis.
                    string plainPreview = plain.Length > 60 ? plain.Substring(0, 60) + "…" : plain;
                    Log($"[WordNumbering] 一级编号 段落{paraIndex}: numId={numId.Value}, count={countMap[key]}, prefix=\"{prefix}\", 原文=\"{plainPreview}\"");
                }
            }
            else if (ilvl.Value == 0)
            {
                // 一级编号解析失败，记录降级信息
                string plain = ExtractPlainText(para);
                string plainPreview = plain.Length > 60 ? plain.Substring(0, 60) + "…" : plain;
                Log($"[WordNumbering] ⚠ 一级编号解析失败 段落{paraIndex}: numId={numId.Value}, count={countMap[key]}, 原文=\"{plainPreview}\"");
            }
        }

        /// <summary>
        /// 从 Numbering 定义获取编号文本并格式化。
        /// 模板: LevelText = "%1." → 替换 %1 为当前编号值
        /// </summary>
        private static string? ResolveNumberingText(
            Numbering numbering, int numId, int ilvl, int count, int paraIndex)
        {
            // Each lookup step returns null when its element is absent; it logs only for level 0.
            var instance = numbering.Elements<NumberingInstance>()
                .FirstOrDefault(n => n.NumberID?.Value == numId);
            if (instance == null)
            {
                if (ilvl == 0) Log($"[WordNumbering]   numId={numId} 的 NumberingInstance 未找到");
                return null;
            }

            int? abstractNumId = instance.AbstractNumId?.Val?.Value;
            if (abstractNumId == null)
            {
                if (ilvl == 0) Log($"[WordNumbering]   numId={numId} 缺少 AbstractNumId");
                return null;
            }

            var abstractNum = numbering.Elements<AbstractNum>()
                .FirstOrDefault(a => a.AbstractNumberId?.Value == abstractNumId.Value);
            if (abstractNum == null)
            {
                if (ilvl == 0) Log($"[WordNumbering]   abstractNumId={abstractNumId.Value} 的 AbstractNum 未找到");
                return null;
            }

            var level = abstractNum.Elements<Level>()
                .FirstOrDefault(l => l.LevelIndex?.Value == ilvl);
            if (level == null)
            {
                if (ilvl == 0) Log($"[WordNumbering]   abstractNumId={abstractNumId.Value}, ilvl={ilvl} 的 Level 未找到");
                return null;
            }

            string? lvlText = level.LevelText?.Val?.Value;
            if (string.IsNullOrEmpty(lvlText))
            {
                if (ilvl == 0) Log($"[WordNumbering]   ilvl={ilvl} 的 LevelText 为空");
                return null;
            }

            var numFmt = level.NumberingFormat?.Val?.Value;

            // A level override's start value on the instance wins over the level's own start, and
            // 1 is the default.
            int startValue = instance.Elements<LevelOverride>()
                .FirstOrDefault(lo => lo.LevelIndex?.Value == ilvl)
                ?.StartOverrideNumberingValue?.Val?.Value
                ?? level.StartNumberingValue?.Val?.Value ?? 1;

            // The counter is 1-based, so with a start value of 5 the second paragraph shows 6.
            int actual = startValue + count - 1;
            string formatted = FormatNumberValue(actual, numFmt);

            if (ilvl == 0)
                Log($"[WordNumbering]   解析: lvlText=\"{lvlText}\", numFmt={(numFmt?.ToString() ?? "null")}, startValue={startValue}, count={count}, actual={actual}, formatted=\"{formatted}\"");

            // Only this level's placeholder is replaced here; parent placeholders are filled by
            // the caller.
            return lvlText.Replace($"%{ilvl + 1}", formatted);
        }

        /// <summary>按指定层级的起始值与格式，格式化该层级的序号</summary>
        private static string FormatLevelCount(Numbering numbering, int numId, int ilvl, int count)
        {
            // This mirrors the start-value rules of ResolveNumberingText but tolerates every
            // missing element and falls back to plain digits. A parent level that never appeared
            // has count 0, so with start 1 it prints 0.
            var instance = numbering.Elements<NumberingInstance>()
                .FirstOrDefault(n => n.NumberID?.Value == numId);
            int? abstractNumId = instance?.AbstractNumId?.Val?.Value;
            var level = numbering.Elements<AbstractNum>()
                .FirstOrDefault(a => a.AbstractNumberId?.Value == abstractNumId)
                ?.Elements<Level>().FirstOrDefault(l => l.LevelIndex?.Value == ilvl);
            int startValue = instance?.Elements<LevelOverride>()
                .FirstOrDefault(lo => lo.LevelIndex?.Value == ilvl)
                ?.StartOverrideNumberingValue?.Val?.Value
                ?? level?.StartNumberingValue?.Val?.Value ?? 1;
            return FormatNumberValue(startValue + count - 1, level?.NumberingFormat?.Val?.Value);
        }

        /// <summary>将数值格式化为指定数字格式</summary>
        private static string FormatNumberValue(int number, NumberFormatValues? numFmt)
        {
            // A level without a format gives decimal digits. Formats not listed below also fall
            // back to digits.
            if (numFmt == null) return number.ToString();

            // OpenXml 3.x 中 NumberFormatValues 为结构体，ToString() 不是 XML 取值，直接比较值
            var val = numFmt.Value;
            if (val == NumberFormatValues.Decimal) return number.ToString();
            if (val == NumberFormatValues.ChineseCounting || val == NumberFormatValues.ChineseCountingThousand)
                return NumberToChinese(number);
            if (val == NumberFormatValues.UpperLetter) return NumberToLetter(number, 'A');
            if (val == NumberFormatValues.LowerLetter) return NumberToLetter(number, 'a');
            if (val == NumberFormatValues.UpperRoman) return NumberToRoman(number, true);
            if (val == NumberFormatValues.LowerRoman) return NumberToRoman(number, false);
            return number.ToString();
        }

        private static string NumberToChinese(int n)
        {
            // Zero and negatives map to the Chinese zero character, and values above 99 fall back
            // to digits.
            if (n <= 0) return "零";
            if (n > 99) return n.ToString();
            string[] units = { "零", "一", "二", "三", "四", "五", "六", "七", "八", "九" };
            if (n < 10) return units[n];
            // The teens drop the leading one, so 10 is 十 and 15 is 十五, while 37 is 三十七 and 20 is
            // 二十.
            if (n < 20) return "十" + (n % 10 == 0 ? "" : units[n % 10]);
            if (n < 100) return units[n / 10] + "十" + (n % 10 == 0 ? "" : units[n % 10]);
            return n.ToString();
        }

        private static string NumberToLetter(int n, char start)
        {
            // Only 1 to 26 map to a single letter, so 1 gives A or a and 27 stays as "27".
            if (n < 1 || n > 26) return n.ToString();
            return ((char)(start + n - 1)).ToString();
        }

        private static string NumberToRoman(int n, bool upper)
        {
            // Values outside 1 to 3999 stay as digits.
            if (n < 1 || n > 3999) return n.ToString();
            string[] symbols = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            var sb = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
            {
                // Symbols are taken greedily from largest to smallest. For example, 1994 gives M,
                // CM, XC and IV, which is MCMXCIV.
                while (n >= values[i]) { sb.Append(symbols[i]); n -= values[i]; }
            }
            // Lowercase numerals are produced by lowering the uppercase result.
            return upper ? sb.ToString() : sb.ToString().ToLower();
        }

        private static void Log(string message)
        {
            try
            {
            }
            catch { }
        }
    }
}
