/*
 * Checks pasted reference-list entries against open scholarly databases. CitationParser.Parse
 * turns each line into a ParsedCitation, using heuristics to pull out the DOI, year, title and
 * authors. VerifySingleAsync then looks the entry up, first by DOI on CrossRef and otherwise by
 * title through CitationSearchService. It keeps the record whose title scores highest and compares
 * year, authors and journal against it. VerifyBatchAsync runs this for many lines with at most
 * three lookups in flight and returns results in input order, and each VerifyResult's Status
 * drives the label and colour shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AcademicPaperAssistant
{
    /// <summary>从一条参考文献文本中解析出的字段</summary>
    public class ParsedCitation
    {
        /// <summary>
        /// Trimmed original line, kept so later checks can search the full text when the extracted
        /// title is incomplete or missing.
        /// </summary>
        public string Raw { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public List<string> Authors { get; set; } = new List<string>();
        public string Year { get; set; } = string.Empty;
        /// <summary>
        /// Parse never fills this, so the journal comparison in CompareFields only runs when a
        /// caller sets it.
        /// </summary>
        public string Journal { get; set; } = string.Empty;
        public string Doi { get; set; } = string.Empty;
    }

    /// <summary>单条引文的验证结果</summary>
    public class VerifyResult
    {
        public ParsedCitation Input { get; set; } = new ParsedCitation();
        public VerifyStatus Status { get; set; } = VerifyStatus.Pending;
        /// <summary>
        /// Null when nothing was found; it is set whenever a DOI lookup or title search produced a
        /// candidate, even if the status ends up NotFound.
        /// </summary>
        public CitationResult? MatchedRecord { get; set; }
        /// <summary>
        /// Score from TitleSimilarity, between 0 and 1, against MatchedRecord's title.
        /// </summary>
        public double TitleSimilarity { get; set; }
        public List<string> Mismatches { get; set; } = new List<string>();

        /// <summary>
        /// Pending is the default and shows only for results not yet processed, since
        /// VerifySingleAsync always assigns one of the other three statuses.
        /// </summary>
        public string StatusLabel => Status switch
        {
            VerifyStatus.Verified => "✅ 已验证",
            VerifyStatus.Suspicious => "⚠\uFE0F 疑似篡改",
            VerifyStatus.NotFound => "❌ 未找到",
            _ => "⏳ 待验证"
        };

        public string StatusColor => Status switch
        {
            VerifyStatus.Verified => "#16A34A",
            VerifyStatus.Suspicious => "#D97706",
            VerifyStatus.NotFound => "#DC2626",
            _ => "#6B7280"
        };
    }

    /// <summary>把一行参考文献文本拆成 DOI / 年份 / 标题 / 作者</summary>
    public static class CitationParser
    {
        /// <summary>
        /// Captures what follows a "doi" prefix or a doi.org link; the character class stops at
        /// spaces and commas, and Parse trims a trailing period.
        /// </summary>
        private static readonly Regex _doiRe = new Regex(@"(?:doi[:\s/]+|https?://doi\.org/)([\w.\-/()]+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Accepts 1900–2099 only when bounded by start, space, comma, bracket, period or end, so
        /// digits glued to other digits or hyphens are not taken.
        /// </summary>
        private static readonly Regex _yearRe = new Regex(@"(?:^|[\s,\(\[])((19|20)\d{2})(?:[\s,\.\)\]]|$)");

        public static ParsedCitation Parse(string line)
        {
            // Raw is set before the blank check so even a blank input returns a citation carrying
            // its text.
            var pc = new ParsedCitation { Raw = line.Trim() };
            if (string.IsNullOrWhiteSpace(line)) return pc;

            // 去掉行首编号 [1] / (1) / 1.
            var text = Regex.Replace(line.Trim(), @"^[\[\(]?\d+[\]\)\.\s]+", "").Trim();

            // Only the first DOI in the line is used.
            var doiMatch = _doiRe.Match(text);
            if (doiMatch.Success)
                pc.Doi = doiMatch.Groups[1].Value.TrimEnd('.');

            // First matching year wins; e.g. "Smith J. Title. Nature, 2020, 5(3)" yields "2020".
            var yearMatch = _yearRe.Match(text);
            if (yearMatch.Success)
                pc.Year = yearMatch.Groups[1].Value;

            // Authors are read from the text before the title, so the title must be extracted
            // first.
            pc.Title = ExtractTitle(text);
            pc.Authors = ExtractAuthors(text, pc.Title);
            return pc;
        }

        /// <summary>
        /// Tries patterns from most to least specific and returns the first hit; the last fallback
        /// returns the text itself, capped at 200 characters.
        /// </summary>
        private static string ExtractTitle(string text)
        {
            // 引号包住的标题
            var m = Regex.Match(text, "\"([^\"]{8,})\"");
            if (m.Success) return m.Groups[1].Value.Trim();

            m = Regex.Match(text, "'([^']{8,})'");
            if (m.Success) return m.Groups[1].Value.Trim();

            // 标题后紧跟文献类型标识 [J]/[M]/[C] 等
            m = Regex.Match(text, @"\.\s*([^.\[\]]{10,}?)\s*\[[JMCDNRP]\]");
            // The lazy match needs at least 10 characters after a period that contain no period or
            // bracket; e.g. "Zhang San, Li Si. Deep learning for X[J]. ..." gives "Deep learning
            // for X".
            if (m.Success) return m.Groups[1].Value.Trim();

            // 退而求其次：第一个句点之后、足够长且不是链接的片段
            foreach (var seg in text.Split('.').Skip(1))
            {
                var s = seg.Trim();
                // Short segments such as author initials, and link fragments, are skipped.
                if (s.Length > 10 && !s.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    return s.Length > 200 ? s[..200] : s;
            }

            return text.Length <= 200 ? text : text[..200];
        }

        /// <summary>
        /// Splits the text before the title on semicolons, commas and ampersands, full-width ones
        /// included; in the example above "Zhang San, Li Si. " yields "Zhang San" and "Li Si".
        /// </summary>
        private static List<string> ExtractAuthors(string text, string title)
        {
            var list = new List<string>();

            // 作者取标题之前的部分
            string head;
            if (title.Length <= 0)
            {
                head = text;
            }
            else
            {
                var idx = text.IndexOf(title, StringComparison.OrdinalIgnoreCase);
                // If the title is not found or starts the text (idx -1 or 0), the whole text is
                // split, so year, title and journal pieces can land in the list.
                head = idx > 0 ? text[..idx] : text;
            }

            foreach (var part in head.Replace("；", ";").Replace("，", ",")
                                     .Split(new[] { ';', ',', '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var name = part.Trim().TrimEnd('.');
                // Keeps pieces of 2 to 49 characters that are not a bare four-digit year.
                if (name.Length > 1 && name.Length < 50 && !Regex.IsMatch(name, @"^\d{4}$"))
                    list.Add(name);
            }
            return list;
        }
    }

    /// <summary>参考文献验证：
    /// 把粘贴的参考文献逐条拆开，每条去开放学术库（CrossRef/S2/OpenAlex）
    /// 查真实记录，把引用里写的「标题/年份/作者/期刊」和真实记录比一遍，
    /// 标出「已验证」「疑似篡改」「未找到」。</summary>
    public class CitationVerifyService
    {
        /// <summary>相似度阈值：≥0.82 视为同一篇；0.55~0.82 视为「疑似篡改」（标题大半对上但被改动/编造）；
        /// &lt;0.55 视为未命中真实文献。</summary>
        const double VerifiedThreshold = 0.82;
        /// <summary>
        /// Example: a best title score of 0.70 falls between the two thresholds and is reported as
        /// Suspicious.
        /// </summary>
        const double SuspiciousThreshold = 0.55;

        /// <summary>把粘贴的多行参考文献拆开逐条与真实库核对，并发上限 3，避免打满 API 限流。</summary>
        public static async Task<List<VerifyResult>> VerifyBatchAsync(
            IEnumerable<string> lines,
            IProgress<(int done, int total, string msg)>? progress = null,
            CancellationToken ct = default)
        {
            // Blank lines are dropped before indexing, so result positions follow the non-blank
            // lines only.
            var inputs = lines.Where(l => !string.IsNullOrWhiteSpace(l))
                              .Select(CitationParser.Parse)
                              .ToList();
            var results = new VerifyResult[inputs.Count];
            var done = 0;
            // Caps concurrent lookups at three; each task waits for a permit before calling
            // VerifySingleAsync.
            using var sem = new SemaphoreSlim(3, 3);
            await Task.WhenAll(inputs.Select(async (parsed, i) =>
            {
                // Cancellation while waiting throws here, before the try, so no permit is released
                // that was never taken.
                await sem.WaitAsync(ct);
                try
                {
                    ct.ThrowIfCancellationRequested();
                    // Writing by index keeps output order equal to input order although tasks
                    // finish out of order.
                    results[i] = await VerifySingleAsync(parsed, ct);
                }
                finally
                {
                    sem.Release();
                    // Interlocked keeps the counter correct across concurrent completions;
                    // progress is reported even when a lookup throws.
                    var d = Interlocked.Increment(ref done);
                    progress?.Report((d, inputs.Count, $"正在验证第 {d}/{inputs.Count} 条"));
                }
            }).ToArray());
            return results.ToList();
        }

        /// <summary>验证单条引文（优先 DOI 直查，次之标题多源检索）。</summary>
        public static async Task<VerifyResult> VerifySingleAsync(
            ParsedCitation parsed,
            CancellationToken ct = default)
        {
            // A citation whose DOI resolves on CrossRef is always rated Verified or Suspicious,
            // never NotFound; arXiv identifiers skip the DOI step and go to title search.
            var vr = new VerifyResult { Input = parsed };

            // 1. 有 DOI（非 arXiv）直接查 CrossRef，最权威
            if (!string.IsNullOrEmpty(parsed.Doi) &&
                !parsed.Doi.StartsWith("arXiv:", StringComparison.OrdinalIgnoreCase))
            {
                var byDoi = await LookupByDoiAsync(parsed.Doi, ct);
                if (byDoi != null)
                {
                    vr.MatchedRecord = byDoi;
                    vr.TitleSimilarity = TitleSimilarity(parsed.Title, byDoi.Title);
                    vr.Mismatches = CompareFields(parsed, byDoi);
                    // The title is flagged only when both titles exist, the score is under 0.82
                    // and the record title appears nowhere in the raw line, which covers titles
                    // the parser cut short.
                    if (!string.IsNullOrEmpty(parsed.Title) && !string.IsNullOrEmpty(byDoi.Title) &&
                        vr.TitleSimilarity < VerifiedThreshold && !Normalize(parsed.Raw).Contains(Normalize(byDoi.Title)))
                        vr.Mismatches.Add($"标题相似度仅 {vr.TitleSimilarity:P0}，疑似标题被篡改");
                    vr.Status = vr.Mismatches.Count == 0 ? VerifyStatus.Verified : VerifyStatus.Suspicious;
                    return vr;
                }
            }

            // 2. 按标题（无标题则退原文）多源检索
            var query = string.IsNullOrEmpty(parsed.Title) ? parsed.Raw : parsed.Title;
            if (query.Length > 120) query = query[..120];

            List<CitationResult> hits;
            // Three results per main source first, then two per source across all sources only if
            // nothing came back; any search exception counts as no hits.
            try
            {
                // 先查三个主要源
                hits = await CitationSearchService.MultiSourceSearchAsync(query, limitPerSource: 3,
                    sources: new[] { "SemanticScholar", "OpenAlex", "CrossRef" });
                // 一个都没命中再扩大到全部源
                if (hits.Count == 0)
                    hits = await CitationSearchService.MultiSourceSearchAsync(query, limitPerSource: 2);
            }
            catch
            {
                hits = new List<CitationResult>();
            }

            if (hits.Count == 0)
            {
                vr.Status = VerifyStatus.NotFound;
                return vr;
            }

            // 取标题相似度最高的一条
            var best = hits
                .Select(c => (rec: c, sim: TitleSimilarity(parsed.Title, c.Title)))
                .OrderByDescending(x => x.sim)
                .First();

            // OrderByDescending is stable, so among equal scores the earliest hit wins; with an
            // empty parsed title every score is 0 and the outcome is NotFound.
            vr.MatchedRecord = best.rec;
            vr.TitleSimilarity = best.sim;

            // At 0.82 or above the record is taken as the same work and field mismatches decide
            // Verified versus Suspicious; from 0.55 the title itself is flagged; below that the
            // best hit stays in MatchedRecord but the citation counts as NotFound.
            if (best.sim >= VerifiedThreshold)
            {
                vr.Mismatches = CompareFields(parsed, best.rec);
                vr.Status = vr.Mismatches.Count == 0 ? VerifyStatus.Verified : VerifyStatus.Suspicious;
            }
            else if (best.sim >= SuspiciousThreshold)
            {
                // 标题大半对得上但被改动/编造
                vr.Status = VerifyStatus.Suspicious;
                vr.Mismatches.Add($"标题相似度仅 {best.sim:P0}，疑似标题被篡改");
            }
            else
            {
                vr.Status = VerifyStatus.NotFound;
            }
            return vr;
        }

        // ── DOI 直查 CrossRef ────────────────────────────────

        private static async Task<CitationResult?> LookupByDoiAsync(string doi, CancellationToken ct)
        {
            // Any exception, whether from the network, a non-success status, cancellation or
            // unexpected JSON, yields null, which sends VerifySingleAsync on to the title search.
            try
            {
                // The DOI is escaped as a single path segment, so its slash is percent-encoded.
                var url = "https://api.crossref.org/works/" + Uri.EscapeDataString(doi);
                // 走共享 HttpClient
                var str = await CitationSearchService.SharedHttpClient.GetStringAsync(url, ct);
                using var doc = JsonDocument.Parse(str);
                if (!doc.RootElement.TryGetProperty("message", out var m)) return null;

                var c = new CitationResult { Source = "CrossRef", Doi = doi };
                if (m.TryGetProperty("title", out var t) && t.GetArrayLength() > 0)
                    c.Title = t[0].GetString() ?? "";
                if (m.TryGetProperty("container-title", out var containerTitle) && containerTitle.GetArrayLength() > 0)
                    c.Journal = containerTitle[0].GetString() ?? "";
                // Year comes from published.date-parts[0][0]; a missing or empty array leaves Year
                // empty.
                if (m.TryGetProperty("published", out var pub) && pub.TryGetProperty("date-parts", out var dp))
                {
                    var part = dp.EnumerateArray().FirstOrDefault();
                    if (part.ValueKind == JsonValueKind.Array && part.GetArrayLength() > 0)
                        c.Year = part[0].GetInt32().ToString();
                }
                if (m.TryGetProperty("author", out var authors))
                    foreach (var a in authors.EnumerateArray())
                    {
                        var given  = a.TryGetProperty("given",  out var gv) ? gv.GetString() : "";
                        var family = a.TryGetProperty("family", out var fv) ? fv.GetString() : "";
                        // A missing given or family name leaves just the other, since the joined
                        // string is trimmed.
                        c.Authors.Add($"{given} {family}".Trim());
                    }
                return c;
            }
            catch { return null; }
        }

        // ── 字段对比 ─────────────────────────────────────

        private static List<string> CompareFields(ParsedCitation input, CitationResult found)
        {
            // Returns one readable message per mismatched field; a field empty on either side is
            // not compared.
            var list = new List<string>();

            // 年份
            if (!string.IsNullOrEmpty(input.Year) && !string.IsNullOrEmpty(found.Year) &&
                input.Year != found.Year)
                list.Add($"年份不符（引用:{input.Year} / 数据库:{found.Year}）");

            // 作者（任一位对上即可，提示里列前两位）
            if (input.Authors.Count > 0 && found.Authors.Count > 0)
            {
                // Authors agree if any single pair passes AuthorSimilar.
                var matched = input.Authors.Any(ia =>
                    found.Authors.Any(fa => AuthorSimilar(ia, fa)));
                if (!matched)
                    list.Add($"作者不符（引用: {string.Join(", ", input.Authors.Take(2))} ≠ 数据库: {string.Join(", ", found.Authors.Take(2))}）");
            }

            // 期刊（简单模糊：包含 or 相同）
            if (!string.IsNullOrEmpty(input.Journal) && !string.IsNullOrEmpty(found.Journal))
            {
                var a = Normalize(input.Journal); var b = Normalize(found.Journal);
                // Journals match if one normalized name contains the other or their
                // TitleSimilarity is at least 0.6.
                if (!a.Contains(b) && !b.Contains(a) && TitleSimilarity(a, b) < 0.6)
                    list.Add($"期刊不符（引用:{input.Journal} / 数据库:{found.Journal}）");
            }

            return list;
        }

        // ── 文本相似度 ──────────────────────────────────

        /// <summary>词级 Jaccard + 字符二元组相似度加权混合，覆盖英文/中文标题。</summary>
        public static double TitleSimilarity(string a, string b)
        {
            // Mixes 55% word Jaccard with 45% bigram Dice; e.g. "Deep learning" vs "Deep learning
            // models": Jaccard 2/3≈0.667, bigrams 24/31≈0.774, total ≈0.715, which lands in
            // Suspicious.
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return 0;
            var na = Normalize(a); var nb = Normalize(b);
            if (na == nb) return 1.0;

            // 词级 Jaccard
            var ta = new HashSet<string>(na.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            var tb = new HashSet<string>(nb.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            var inter = ta.Intersect(tb).Count();
            var union = ta.Union(tb).Count();
            var tokenSim = union == 0 ? 0 : (double)inter / union;

            // 汉字/连续字符二元组相似（应对中文标题无空格的情况）
            var bigramSim = BigramSimilarity(na, nb);

            return 0.55 * tokenSim + 0.45 * bigramSim;
        }

        /// <summary>
        /// Dice coefficient over character bigrams, counting each bigram of b at most once; strings
        /// shorter than two characters score 1 only when equal.
        /// </summary>
        private static double BigramSimilarity(string a, string b)
        {
            if (a.Length < 2 || b.Length < 2) return a == b ? 1.0 : 0.0;
            var ba = Bigrams(a);
            var bb = Bigrams(b);
            var match = 0;
            // Matched bigrams are removed from bb so repeats are not double-counted, which is why
            // the denominator recomputes the bigram count of b.
            foreach (var bg in ba) if (bb.Contains(bg)) { match++; bb.Remove(bg); }
            return 2.0 * match / (ba.Count + Bigrams(b).Count);
        }

        private static List<string> Bigrams(string s)
        {
            var list = new List<string>();
            for (int i = 0; i < s.Length - 1; i++) list.Add(s.Substring(i, 2));
            return list;
        }

        /// <summary>作者名宽松匹配：任一名字片段（长度 &gt; 1）出现在对方名中即视为同一人。</summary>
        private static bool AuthorSimilar(string a, string b)
        {
            var na = Normalize(a); var nb = Normalize(b);
            // Empty names never match; one-character parts such as initials are ignored, so "J.
            // Smith" and "John Smith" match through "smith".
            if (na.Length == 0 || nb.Length == 0) return false;
            var pa = na.Split(' ');
            var pb = nb.Split(' ');
            return pa.Any(p => p.Length > 1 && nb.Contains(p)) ||
                   pb.Any(p => p.Length > 1 && na.Contains(p));
        }

        /// <summary>
        /// Lowercases and turns hyphens, underscores, colons, commas and periods into spaces; inner
        /// runs of spaces are kept as they are.
        /// </summary>
        private static string Normalize(string s) =>
            s.ToLowerInvariant()
             .Replace("-", " ").Replace("_", " ").Replace(":", " ")
             .Replace(",", " ").Replace(".", " ")
             .Trim();
    }
}
