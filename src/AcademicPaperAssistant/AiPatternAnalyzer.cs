/*
 * Scores text from 0 to 100 for signs of machine-generated writing, using fixed regular
 * expressions and sentence statistics, and offers a rule-based rewrite. Analyze splits the text
 * into tokens and sentences and measures sentence-length spread, burstiness, vocabulary ratio and
 * repeated trigrams. It then counts hits for each rule in Rules. The hit density gives a pattern
 * score of up to 70, and the statistics add up to 30 more. AutoFix runs the FixTable replacements
 * in order and is independent of Analyze. BuildPromptInjection turns an Analyze result into a
 * prompt fragment that lists the heaviest findings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// AI 写作痕迹检测器（纯规则，无需联网）
    ///
    /// - 模式命中：AI 套话、空泛拔高、机械连接词、AI 高频词、对仗排比、英文 AI 常用词、绝对化语气、Markdown 痕迹
    /// - 均匀性信号：句长变异系数、突发度、类型-记号比、三元组重复率
    /// - 总分 = 模式分（按每百字加权命中密度，≤70）+ 均匀性分（≤30），0-100，越高越像 AI
    /// </summary>
    public static class AiPatternAnalyzer
    {
        /// <summary>
        /// MinCount is how many matches a rule needs before it is reported at all; below that it
        /// adds nothing to the score. Weight multiplies each match in the density sum.
        /// </summary>
        private record Rule(string Name, string Category, int Weight, string Suggestion, Regex Pattern, int MinCount = 1);

        /// <summary>
        /// Every pattern is compiled because the same static instances are reused on each call;
        /// extra options such as IgnoreCase or Multiline are combined with that flag.
        /// </summary>
        private static Regex Rx(string pattern, RegexOptions extra = RegexOptions.None) =>
            new(pattern, RegexOptions.Compiled | extra);

        /// <summary>
        /// Each rule scans the whole text on its own, so the order here only sets the order of
        /// Findings, and text matched by two rules counts under both.
        /// </summary>
        private static readonly Rule[] Rules =
        {
            new("AI套话", "phrase_pattern", 5, "删除套话，直接陈述事实或结论",
                Rx(@"综上所述|总而言之|总的来说|值得注意的是|值得一提的是|需要指出的是|需要注意的是|不难发现|不难看出|显而易见|毋庸置疑|众所周知|由此可见|在当今(社会|时代|世界)|随着[^，。；]{1,20}的(不断|快速|飞速|迅速|日益)(发展|进步|普及)")),
            new("空泛拔高表述", "tone", 4, "用具体的数据、对象或结果代替空泛的意义评价",
                Rx(@"具有(十分)?(重要|深远)的?(理论|现实|实践)?意义|发挥着?(至关重要|重要|关键)的?作用|起(着|到)了?(至关重要|重要|关键)的?作用|奠定了?(坚实|良好)的?基础|提供了?(有力|重要)的?(支撑|支持|保障|参考)|至关重要|不可或缺|重中之重")),
            new("机械连接词", "structure", 3, "减少段首连接词，用内容本身的逻辑衔接上下句",
                Rx(@"首先|其次|再次|最后|此外|另外|与此同时|然而|因此|从而|进而|不仅如此|换言之|更重要的是"), MinCount: 3),
            new("AI高频词汇", "word_choice", 3, "换用朴素、具体的动词和名词",
                Rx(@"赋能|助力|深度融合|全方位|多维度|多层次|全面提升|显著提升|有效提升|切实|深入探讨|深入研究|深入分析|新范式|底层逻辑|闭环|抓手|无缝|引领")),
            new("对仗排比句式", "syntax", 2, "拆开成对的句式，改为长短不一的普通陈述",
                Rx(@"不仅[^。！？]{1,30}(而且|还|更)|既[^。！？]{1,20}又|无论是[^。！？]{1,30}还是|一方面[^。！？]{1,60}另一方面")),
            new("英文AI常用词", "vocabulary", 3, "换用更常见的词（use, show, important 等）",
                Rx(@"\b(delve[sd]?|delving|tapestry|moreover|furthermore|additionally|crucial|pivotal|comprehensive|leverag(e|es|ing)|landscape|realm|foster|underscores?|navigat(e|ing)|robust|seamless(ly)?|intricate|notably|in conclusion|it is worth noting)\b", RegexOptions.IgnoreCase)),
            new("绝对化语气", "tone", 2, "去掉绝对化、宣传式的修饰",
                Rx(@"毫无疑问|无疑|完美|彻底|必将|极大地|极其|革命性|颠覆性")),
            new("Markdown格式痕迹", "formatting", 2, "去掉加粗、井号标题和列表符号，写成连贯段落",
                Rx(@"\*\*[^*\n]+\*\*|^#{1,6}\s|^\s*[-*•]\s", RegexOptions.Multiline)),
        };

        /// <summary>AutoFix 替换表：套话 → 朴素表达（空串即删除）</summary>
        private static readonly (Regex Pattern, string Replacement)[] FixTable =
        {
            (Rx(@"(值得注意的是|值得一提的是|需要指出的是|需要注意的是|众所周知|毋庸置疑|显而易见)[，,]?"), ""),
            (Rx(@"综上所述|总而言之|总的来说"), "可见"),
            (Rx(@"发挥着?(至关重要|重要|关键)的?作用"), "作用明显"),
            (Rx(@"提供了?(有力|重要)的?支撑"), "提供了支持"),
            (Rx(@"奠定了?(坚实|良好)的?基础"), "打下了基础"),
            (Rx(@"至关重要"), "很重要"),
            (Rx(@"不可或缺"), "必要"),
            (Rx(@"(有效|显著|全面)提升"), "提高"),
            (Rx(@"深入(探讨|研究|分析)"), "$1"),
            (Rx(@"赋能"), "支持"),
            (Rx(@"助力"), "帮助"),
            (Rx(@"\*\*([^*\n]+)\*\*"), "$1"),
            (Rx(@"^#{1,6}\s+", RegexOptions.Multiline), ""),
            (Rx(@"\b(Moreover|Furthermore|Additionally),", RegexOptions.IgnoreCase), "Also,"),
            (Rx(@"\bIn conclusion,", RegexOptions.IgnoreCase), "Overall,"),
            (Rx(@"\bdelve into\b", RegexOptions.IgnoreCase), "examine"),
            (Rx(@"\bleverage\b", RegexOptions.IgnoreCase), "use"),
        };

        /// <summary>
        /// A token is one CJK character, one English word with an optional lowercase apostrophe
        /// suffix (don't), or one number with optional decimals. Punctuation and spaces are not
        /// tokens, so Chinese text is counted character by character.
        /// </summary>
        private static readonly Regex TokenRx = Rx(@"[\u4e00-\u9fff]|[A-Za-z]+(?:'[a-z]+)?|\d+(?:\.\d+)?");
        /// <summary>
        /// Splits after 。！？!?；; without removing them (zero-width lookbehind), at a period followed
        /// by whitespace (the whitespace is consumed), and at runs of newlines. A period with no
        /// space after it, as in 3.14, does not split.
        /// </summary>
        private static readonly Regex SentenceRx = Rx(@"(?<=[。！？!?；;])|(?<=\.)\s+|\n+");

        /// <summary>
        /// 检测一段文本的 AI 痕迹
        /// </summary>
        public static AiAnalysisResult Analyze(string text)
        {
            var result = new AiAnalysisResult();
            // Null or blank input returns a result with zero values and only the summary set.
            if (string.IsNullOrWhiteSpace(text))
            {
                result.Summary = "文本为空";
                return result;
            }

            // ── 统计信号 ──
            var tokens = TokenRx.Matches(text).Select(m => m.Value.ToLowerInvariant()).ToList();
            // Each piece's length is its token count. Pieces made only of punctuation or spaces
            // (count 0) are dropped, so they do not lower the mean.
            var lengths = SentenceRx.Split(text).Select(s => TokenRx.Matches(s).Count).Where(n => n > 0).ToList();
            result.WordCount = tokens.Count;
            result.SentenceCount = lengths.Count;
            // The ratio uses lowercased tokens: 10 tokens with 7 different values give 0.7.
            if (tokens.Count > 0)
                result.TypeTokenRatio = (double)tokens.Distinct().Count() / tokens.Count;
            if (tokens.Count >= 3)
            {
                // Trigrams are grouped by their text, and the ratio is the share of distinct
                // trigrams that occur at least twice. For tokens a b a b a the trigrams are aba,
                // bab, aba, so 1 of 2 groups repeats and the ratio is 0.5.
                var trigrams = Enumerable.Range(0, tokens.Count - 2)
                    .GroupBy(i => $"{tokens[i]} {tokens[i + 1]} {tokens[i + 2]}").ToList();
                result.TrigramRepetition = (double)trigrams.Count(g => g.Count() >= 2) / trigrams.Count;
            }
            if (lengths.Count > 0)
            {
                var mean = lengths.Average();
                result.AvgSentenceLength = mean;
                // This is the coefficient of variation with the population deviation; the mean is
                // positive because zero-length pieces were filtered out. For lengths 10, 12, 14
                // the mean is 12, the deviation about 1.63 and the variation about 0.14.
                result.SentenceLengthVariation = Math.Sqrt(lengths.Average(l => (l - mean) * (l - mean))) / mean;
                if (lengths.Count >= 2)
                    result.Burstiness = lengths.Zip(lengths.Skip(1), (a, b) => Math.Abs(a - b)).Average() / mean;
            }

            // ── 模式命中 ──
            foreach (var rule in Rules)
            {
                // Trim removes the leading whitespace that the Markdown list pattern can capture,
                // so the samples read cleanly.
                var matches = rule.Pattern.Matches(text).Select(m => m.Value.Trim()).ToList();
                if (matches.Count < rule.MinCount) continue;
                result.Findings.Add(new PatternMatch
                {
                    PatternName = rule.Name, Category = rule.Category, Weight = rule.Weight,
                    Suggestion = rule.Suggestion, Matches = matches
                });
            }
            var weighted = result.Findings.Sum(f => f.Matches.Count * f.Weight);
            // Density is weighted hits per 100 tokens, but texts under 100 tokens are still
            // divided by 100, so a few hits in a short text do not blow up the score. Example: 200
            // tokens and a weighted sum of 10 give density 5.
            var density = weighted * 100.0 / Math.Max(tokens.Count, 100);
            // Continuing the example: 12·√5 ≈ 26.8 rounds to 27. The cap of 70 is reached near
            // density 34. Math.Round rounds halves to the even neighbour.
            result.PatternScore = (int)Math.Min(70, Math.Round(12 * Math.Sqrt(density)));

            // ── 均匀性加分（至少 3 句才有意义）──
            int uniformity = 0;
            // With one or two sentences no bonus is added, so the total equals the pattern score.
            // The bonuses add up to at most 15+8+4+3 = 30. For lengths 10, 12, 14, a variation of
            // 0.14 and a burstiness of 0.17 already give 23.
            if (result.SentenceCount >= 3)
            {
                if (result.SentenceLengthVariation < 0.25) uniformity += 15;
                else if (result.SentenceLengthVariation < 0.4) uniformity += 8;
                if (result.Burstiness < 0.25) uniformity += 8;
                if (result.TrigramRepetition > 0.08) uniformity += 4;
                // Low vocabulary variety only counts for texts of more than 60 tokens.
                if (result.TypeTokenRatio < 0.4 && result.WordCount > 60) uniformity += 3;
                // This finding is added after PatternScore is computed. It therefore changes the
                // finding and match counts in the summary and the prompt fragment, but not the
                // pattern score.
                if (result.SentenceLengthVariation < 0.25)
                    result.Findings.Add(new PatternMatch
                    {
                        PatternName = "句长过于均匀", Category = "structure", Weight = 3,
                        Suggestion = "穿插短句和长句，打破整齐的节奏",
                        Matches = new() { $"{result.SentenceCount}句平均{result.AvgSentenceLength:F0}字，变异系数{result.SentenceLengthVariation:F2}" }
                    });
            }
            result.UniformityScore = uniformity;

            // The two parts already sum to at most 100 (70 + 30), so the clamp only guards the
            // range.
            result.Score = Math.Clamp(result.PatternScore + uniformity, 0, 100);
            result.TotalMatches = result.Findings.Sum(f => f.Matches.Count);
            result.Summary = result.Findings.Count == 0
                ? $"AI指数 {result.Score}/100，未发现明显AI痕迹"
                : $"AI指数 {result.Score}/100（{GetScoreLabel(result.Score)}），命中 {result.Findings.Count} 类模式共 {result.TotalMatches} 处";
            return result;
        }

        /// <summary>分数等级文字</summary>
        public static string GetScoreLabel(int score) =>
            score >= 60 ? "高AI风险" : score >= 30 ? "中AI风险" : "低AI风险";

        /// <summary>分数颜色（#RRGGBB）：红 / 橙 / 绿</summary>
        public static string GetScoreColor(int score) =>
            score >= 60 ? "#E74C3C" : score >= 30 ? "#E67E22" : "#27AE60";

        /// <summary>
        /// 本地自动修正：把常见套话替换为朴素表达（不调用大模型），返回修正文本与修改清单
        /// </summary>
        public static AutoFixResult AutoFix(string text)
        {
            // Null input becomes an empty string. Each table entry in turn rewrites the result
            // text.
            var result = new AutoFixResult { Text = text ?? "" };
            foreach (var (pattern, replacement) in FixTable)
            {
                // Entries run in table order, so longer phrases are replaced before the shorter
                // ones inside them: 发挥着至关重要的作用 becomes 作用明显 before the 至关重要 entry can touch it.
                result.Text = pattern.Replace(result.Text, m =>
                {
                    // Result expands $1 in the replacement, so 深入分析 becomes 分析. An empty expansion
                    // is listed as a deletion.
                    var to = m.Result(replacement);
                    var fix = to.Length == 0 ? $"删除「{m.Value.Trim()}」" : $"「{m.Value.Trim()}」→「{to}」";
                    // An identical fix description is listed once, however many times the same
                    // phrase is replaced.
                    if (!result.Fixes.Contains(fix)) result.Fixes.Add(fix);
                    return to;
                });
            }
            return result;
        }

        /// <summary>
        /// 把检测结果写成提示词片段，告诉大模型重点改哪些地方
        /// </summary>
        public static string BuildPromptInjection(AiAnalysisResult analysis)
        {
            // A null analysis or one without findings gives an empty string.
            if (analysis == null || analysis.Findings.Count == 0) return "";

            var sb = new StringBuilder();
            sb.AppendLine($"【AI痕迹检测】当前AI指数 {analysis.Score}/100（{GetScoreLabel(analysis.Score)}），改写时重点处理：");
            int n = 1;
            // The top six findings are ranked by match count times weight. For example, 4
            // connector hits at weight 3 (12) outrank 5 absolute-tone hits at weight 2 (10).
            foreach (var f in analysis.Findings.OrderByDescending(f => f.Matches.Count * f.Weight).Take(6))
            {
                // Up to five distinct sample matches per finding are quoted.
                var samples = string.Join("、", f.Matches.Distinct().Take(5).Select(m => $"「{m}」"));
                sb.AppendLine($"{n++}. {f.PatternName}：{samples} → {f.Suggestion}");
            }
            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>
    /// AutoFix 结果：修正后的文本与修改清单
    /// </summary>
    public class AutoFixResult
    {
        public string Text { get; set; } = "";
        public List<string> Fixes { get; set; } = new();
    }
}
