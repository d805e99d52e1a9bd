/*
 * Checks whether each reference-list entry is a real publication. VerifyBatchAsync parses the
 * non-blank lines and hands each one to VerifySingleAsync. That method first tries an exact
 * CrossRef DOI lookup, and otherwise searches by title in two rounds through
 * CitationSearchService. The best candidate is scored with TitleSimilarity, which blends word
 * overlap with character bigrams. When the title clearly matches, CompareFields checks year,
 * authors and journal. Entries with no usable match are sorted into a likely database coverage gap
 * or a likely fabrication, each with a readable reason that lists the sources searched.
 */
using System.Collections.Concurrent;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Services;

/// <summary>
/// 文献引文真伪核验 —— 解析参考文献 + 多源检索 + 字段比对。
///
/// 目的：检测"参考文献虚假"问题，即 AI 生成内容里混入虚假参考文献。
/// 本服务对每条参考文献逐条检索权威数据库，给出置信判断：
///   VERIFIED    — 标题+作者+年份均匹配
///   SUSPICIOUS  — 标题高度相似但作者/年份/期刊有出入（可能是改了某字段）
///   NOT_FOUND   — 所有数据库均无此条（高度怀疑为编造，且明确告知搜索方法+来源）
/// </summary>
public class CitationVerifyService
{
    /// <summary>标题相似度阈值：≥ 0.82 认为是同一条</summary>
    private const double VerifiedThreshold = 0.82;
    /// <summary>低于此阈值可能有改动（Suspicious）</summary>
    private const double SuspiciousThreshold = 0.55;

    /// <summary>并发验证多条参考文献（受限于搜索 API 限流，默认 3 并发）</summary>
    public static async Task<List<VerifyResult>> VerifyBatchAsync(
        IEnumerable<string> lines,
        IProgress<(int Done, int Total, string Current)>? progress = null,
        CancellationToken ct = default)
    {
        // Blank lines are dropped before parsing, so result indices follow the non-blank lines,
        // not the raw input positions.
        var parsed = lines.Where(l => !string.IsNullOrWhiteSpace(l)).Select(CitationParser.Parse).ToList();
        // Each task writes only its own slot, so the returned list keeps input order whatever
        // order the lookups finish in.
        var results = new VerifyResult[parsed.Count];
        var done = 0;
        var semaphore = new SemaphoreSlim(3, 3);
        try
        {
            // The query is lazy: Task.WhenAll enumerates it, which starts every lambda at once,
            // and the semaphore then lets only three past WaitAsync at a time.
            var tasks = parsed.Select(async (p, i) =>
            {
                // The wait sits outside the try because a slot cancelled while waiting was never
                // acquired and must not be released.
                await semaphore.WaitAsync(ct);
                try
                {
                    ct.ThrowIfCancellationRequested();
                    results[i] = await VerifySingleAsync(p, ct);
                }
                finally
                {
                    // The finally also runs when verification throws, so a failed entry still
                    // frees its slot and still counts toward progress.
                    semaphore.Release();
                    // Interlocked keeps the counter exact while several tasks finish at the same
                    // moment.
                    var d = Interlocked.Increment(ref done);
                    progress?.Report((d, parsed.Count, $"正在验证第 {d}/{parsed.Count} 条"));
                }
            });
            // An exception from any VerifySingleAsync call surfaces here, after all tasks have
            // completed.
            await Task.WhenAll(tasks);
            return results.ToList();
        }
        finally
        {
            // This is reached only after every task has finished using the semaphore, so it is
            // disposed once nothing can touch it.
            semaphore.Dispose();
        }
    }

    /// <summary>验证单条已解析的参考文献。</summary>
    public static async Task<VerifyResult> VerifySingleAsync(ParsedCitation parsed, CancellationToken ct = default)
    {
        var vr = new VerifyResult { Input = parsed };

        // 如果标题内容过短（< 6 字符），说明解析可能出了问题，不要盲目搜索
        var queryTitle = string.IsNullOrEmpty(parsed.Title) ? parsed.Raw : parsed.Title;
        // The length check applies to whichever text will be searched: the parsed title, or the
        // raw line when the title is empty.
        if (queryTitle.Trim().Length < 6)
        {
            vr.Status = VerifyStatus.ParseFailed;
            vr.NotFoundReason = "标题解析内容过短（< 6 字符），无法进行文献检索。建议手动检查该引用。";
            return vr;
        }

        // 1. 有 DOI 的话优先查 CrossRef 精确匹配
        // 注：arXiv 伪 DOI（如 arXiv:2101.12345）不是正经的 CrossRef DOI，
        // 对这种 DOI 发 CrossRef 请求必定 404。先直接走标题搜索，不做无意义的 DOI 查询。
        if (!string.IsNullOrEmpty(parsed.Doi) && !parsed.Doi.StartsWith("arXiv:", StringComparison.OrdinalIgnoreCase))
        {
            // The source is recorded before the lookup, so a failed DOI lookup still appears in
            // the searched list and in the count set later.
            vr.SearchedSources.Add("CrossRef-DOI");
            var byDoi = await LookupByDoiAsync(parsed.Doi, ct);
            // A null result, from a failed request or unreadable JSON, falls through to the title
            // search below.
            if (byDoi != null)
            {
                vr.MatchedRecord = byDoi;
                vr.TitleSimilarity = TitleSimilarity(parsed.Title, byDoi.Title);
                vr.Mismatches = CompareFields(parsed, byDoi);
                // The title alarm needs both titles. It is skipped when the whole raw citation
                // text already contains the database title, which covers entries where the parser
                // cut the title wrongly.
                if (!string.IsNullOrEmpty(parsed.Title) && !string.IsNullOrEmpty(byDoi.Title) &&
                    vr.TitleSimilarity < VerifiedThreshold && !Normalize(parsed.Raw).Contains(Normalize(byDoi.Title)))
                    vr.Mismatches.Add($"标题相似度仅 {vr.TitleSimilarity:P0}，疑似标题被篡改");
                vr.SearchedSourceCount = 1; // 单源 CrossRef-DOI
                // A DOI hit can only end as Verified or Suspicious; NotFound and CoverageGap come
                // only from the title search.
                vr.Status = vr.Mismatches.Count == 0 ? VerifyStatus.Verified : VerifyStatus.Suspicious;
                return vr;
            }
            // fall through to title search
        }

        // 2. 按标题搜索 (分轮次检索)
        // Round 1: 核心综合源 (SemanticScholar, OpenAlex, CrossRef)
        var query = queryTitle.Length > 120 ? queryTitle[..120] : queryTitle;
        var candidates = new List<CitationResult>();

        // The query sent to every source is the searched text cut to its first 120 characters.
        var round1Sources = new[] { "SemanticScholar", "OpenAlex", "CrossRef" };
        try
        {
            candidates = await CitationSearchService.MultiSourceSearchAsync(query, 5, round1Sources);
            // Sources are recorded only when the call returns. If it throws, the candidate list
            // stays empty and round two runs.
            vr.SearchedSources.AddRange(round1Sources);
        }
        catch { }

        // Round 2: 扩展源 (如果第一轮找到较少结果或相似度过低)
        if (candidates.Count == 0 || BestSimilarity(candidates, queryTitle) < SuspiciousThreshold)
        {
            // Round two runs when round one found nothing or its best title score is below 0.55,
            // and its results are added to round one's.
            var round2Sources = new[] { "arXiv", "CORE", "EuropePMC", "PubMed", "DBLP" };
            try
            {
                var more = await CitationSearchService.MultiSourceSearchAsync(query, 3, round2Sources);
                candidates.AddRange(more);
                vr.SearchedSources.AddRange(round2Sources);
            }
            catch { }
        }

        // The count covers every recorded source, including CrossRef-DOI when a DOI lookup was
        // tried and failed.
        vr.SearchedSourceCount = vr.SearchedSources.Count;

        if (candidates.Count == 0)
        {
            // 区分：可能是数据库盲区还是真的编造
            if (IsPossibleCoverageGap(parsed))
            {
                vr.Status = VerifyStatus.CoverageGap;
                vr.NotFoundReason = BuildCoverageGapReason(parsed, vr.SearchedSources);
            }
            else
            {
                vr.Status = VerifyStatus.NotFound;
                vr.NotFoundReason = BuildNotFoundReason(parsed, vr.SearchedSources);
            }
            return vr;
        }

        // 取标题相似度最高的候选
        var best = candidates
            .Select(c => (Candidate: c, Sim: TitleSimilarity(queryTitle, c.Title)))
            .OrderByDescending(x => x.Sim)
            .First();

        // OrderByDescending is stable, so on a tie the earlier candidate wins, and round-one
        // results come before round-two ones.
        vr.MatchedRecord = best.Candidate;
        vr.TitleSimilarity = best.Sim;

        // Scores at 0.82 or above count as the same work. Between 0.55 and 0.82 the entry is
        // Suspicious, and below 0.55 it is handled as if nothing was found.
        if (best.Sim >= VerifiedThreshold)
        {
            // 候选标题已确认匹配，比较字段时忽略标题相似度的影响
            vr.Mismatches = CompareFields(parsed, best.Candidate);
            vr.Status = vr.Mismatches.Count == 0 ? VerifyStatus.Verified : VerifyStatus.Suspicious;
        }
        else if (best.Sim >= SuspiciousThreshold)
        {
            vr.Status = VerifyStatus.Suspicious;
            vr.Mismatches.Add($"标题相似度仅 {best.Sim:P0}，疑似标题被篡改");
        }
        else
        {
            // 区分可能的盲区
            if (IsPossibleCoverageGap(parsed))
            {
                vr.Status = VerifyStatus.CoverageGap;
                vr.NotFoundReason = BuildCoverageGapReason(parsed, vr.SearchedSources);
            }
            else
            {
                vr.Status = VerifyStatus.NotFound;
                vr.NotFoundReason = BuildNotFoundReason(parsed, vr.SearchedSources);
            }
        }
        return vr;
    }

    private static double BestSimilarity(List<CitationResult> candidates, string title)
    {
        // With no candidates this returns 0, which is below 0.55, so round two is triggered.
        if (candidates.Count == 0 || string.IsNullOrWhiteSpace(title)) return 0;
        return candidates.Max(c => TitleSimilarity(title, c.Title));
    }

    /// <summary>
    /// 判断是否属于数据库覆盖盲区（而非编造）。
    /// 中文文献可能在免费源中都没收录全文元数据；也可能是小众期刊或较老文献。
    /// </summary>
    private static bool IsPossibleCoverageGap(ParsedCitation parsed)
    {
        // 含中文字符 → 国际数据库收录较少
        if ((parsed.Title + parsed.Raw).Count(c => c >= 0x4E00 && c <= 0x9FFF) > 5) return true;

        // 年份 < 2000 → 数字化较晚
        if (!string.IsNullOrEmpty(parsed.Year) && int.TryParse(parsed.Year, out var y) && y < 2000)
            return true;

        // 含特定期刊关键词 → 可能是小众期刊
        var raw = parsed.Raw.ToLowerInvariant();
        // The raw text is lowercased first, so "China" and "CHINA" both match; any one of these
        // substrings marks a possible gap.
        if (raw.Contains("中国") || raw.Contains("china") || raw.Contains("日本") || raw.Contains("proceedings of") ||
            raw.Contains("学报") || raw.Contains("期刊"))
            return true;

        return false;
    }

    private static string BuildCoverageGapReason(ParsedCitation parsed, List<string> sources)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"已在 {sources.Count} 个数据库中检索（{string.Join("、", sources)}），未找到匹配结果。\n");
        sb.Append("可能原因：");
        var reasons = new List<string>();
        // The reasons repeat the checks in IsPossibleCoverageGap, except that "proceedings" is
        // matched here without "of".
        if ((parsed.Title + parsed.Raw).Count(c => c >= 0x4E00 && c <= 0x9FFF) > 5) reasons.Add("中文文献在国际数据库收录有限");
        if (!string.IsNullOrEmpty(parsed.Year) && int.TryParse(parsed.Year, out var cy) && cy < 2000) reasons.Add("较老文献可能未被开放获取库收录");
        if (parsed.Raw.ToLowerInvariant().Contains("proceedings")) reasons.Add("会议论文在部分数据库中覆盖较差");
        // The fallback covers gaps flagged only by the keyword checks, such as a raw line
        // containing "学报" with few Chinese characters and a recent year.
        if (reasons.Count == 0) reasons.Add("小众期刊或类型文献覆盖不足");
        sb.Append(string.Join("、", reasons));
        sb.Append("\n建议：可手动在 CNKI/万方/维普斯等平台核查该引用。");
        return sb.ToString();
    }

    private static string BuildNotFoundReason(ParsedCitation parsed, List<string> sources)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"已在 {sources.Count} 个数据库中检索（{string.Join("、", sources)}），没有找到相似内容。\n");
        sb.Append("对于英文学术文献，这通常表明该引用可能属于编造内容。");
        return sb.ToString();
    }

    private static async Task<CitationResult?> LookupByDoiAsync(string doi, CancellationToken ct)
    {
        try
        {
            // The DOI is escaped, so a slash inside it becomes %2F and stays one path segment.
            // GetStringAsync throws on a non-success status, which lands in the catch below.
            var resp = await CitationSearchService.SharedHttpClient.GetStringAsync($"https://api.crossref.org/works/{Uri.EscapeDataString(doi)}", ct);
            using var doc = System.Text.Json.JsonDocument.Parse(resp);
            if (!doc.RootElement.TryGetProperty("message", out var msg)) return null;
            var r = new CitationResult { Source = "CrossRef", Doi = doi };
            if (msg.TryGetProperty("title", out var t) && t.GetArrayLength() > 0)
                r.Title = t[0].GetString() ?? "";
            if (msg.TryGetProperty("container-title", out var containerTitle) && containerTitle.GetArrayLength() > 0)
                r.Journal = containerTitle[0].GetString() ?? "";
            if (msg.TryGetProperty("published", out var pub) && pub.TryGetProperty("date-parts", out var dp))
            {
                // Only the first date-parts entry is read, and its first element is taken as the
                // year.
                var first = dp.EnumerateArray().FirstOrDefault();
                if (first.ValueKind == System.Text.Json.JsonValueKind.Array && first.GetArrayLength() > 0)
                    r.Year = first[0].GetInt32().ToString();
            }
            if (msg.TryGetProperty("author", out var authors))
            {
                foreach (var a in authors.EnumerateArray())
                {
                    var given = a.TryGetProperty("given", out var gv) ? gv.GetString() : "";
                    var family = a.TryGetProperty("family", out var fv) ? fv.GetString() : "";
                    // Missing name parts become empty, so an author with neither "given" nor
                    // "family" is added as an empty string, which AuthorSimilar never matches.
                    r.Authors.Add($"{given} {family}".Trim());
                }
            }
            return r;
        }
        catch { return null; }
    }

    /// <summary>
    /// 单标题相似度比较（忽略作者和期刊的影响）。
    /// 用归一化词重叠 + 子串匹配。
    /// </summary>
    public static double TitleSimilarity(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return 0;
        var na = Normalize(a);
        var nb = Normalize(b);
        // An exact match after normalization returns 1.0 before any set work, so two titles that
        // differ only in case or punctuation count as identical.
        if (na == nb) return 1.0;

        // 词重叠
        var wa = new HashSet<string>(na.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var wb = new HashSet<string>(nb.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var inter = wa.Intersect(wb).Count();
        var union = wa.Union(wb).Count();
        // Jaccard overlap of distinct words. For example, "deep learning" against "deep learning
        // models" shares 2 of 3 words, giving 0.667.
        var wordSim = union == 0 ? 0 : (double)inter / union;

        // 子串匹配权重
        var ngramSim = BigramSimilarity(na, nb);
        // Continuing the example: the bigram score is 24/31 ≈ 0.774, so 0.667×0.55 + 0.774×0.45 ≈
        // 0.715, which falls in the Suspicious band.
        return wordSim * 0.55 + ngramSim * 0.45;
    }

    private static double BigramSimilarity(string a, string b)
    {
        // Strings under two characters have no bigrams and score only on exact equality.
        if (a.Length < 2 || b.Length < 2) return a == b ? 1.0 : 0.0;
        var bigrams = Bigrams(a);
        var bigramsB = Bigrams(b);
        int overlap = 0;
        foreach (var bg in bigrams)
        {
            // Each matched bigram is removed from B's list, so a repeated bigram counts only as
            // often as it occurs in both strings.
            if (bigramsB.Contains(bg)) { overlap++; bigramsB.Remove(bg); }
        }
        // The denominator recounts B's bigrams because the working list has been shrunk by the
        // removals above.
        return 2.0 * overlap / (bigrams.Count + Bigrams(b).Count);
    }

    private static List<string> Bigrams(string s)
    {
        var list = new List<string>();
        for (int i = 0; i < s.Length - 1; i++) list.Add(s.Substring(i, 2));
        return list;
    }

    /// <summary>比较解析出的关键字段 vs 数据库中的匹配结果，列出差异。</summary>
    private static List<string> CompareFields(ParsedCitation input, CitationResult found)
    {
        var list = new List<string>();

        // 年份
        if (!string.IsNullOrEmpty(input.Year) && !string.IsNullOrEmpty(found.Year) && input.Year != found.Year)
            list.Add($"年份不符（引用:{input.Year} / 数据库:{found.Year}）");

        // 作者
        if (input.Authors.Count > 0 && found.Authors.Count > 0)
        {
            // One shared author is enough, so a reordered or partly changed author list does not
            // count as a mismatch.
            var inAny = input.Authors.Any(ia => found.Authors.Any(fa => AuthorSimilar(ia, fa)));
            if (!inAny)
                list.Add($"作者不符（引用: {string.Join(", ", input.Authors.Take(2))} ≠ 数据库: {string.Join(", ", found.Authors.Take(2))}）");
        }

        // 期刊
        if (!string.IsNullOrEmpty(input.Journal) && !string.IsNullOrEmpty(found.Journal))
        {
            var ni = Normalize(input.Journal);
            var nf = Normalize(found.Journal);
            // A journal is flagged only when neither name contains the other and their similarity
            // is below 0.6, so an abbreviated form contained in the full name passes.
            if (!ni.Contains(nf) && !nf.Contains(ni) && TitleSimilarity(ni, nf) < 0.6)
                list.Add($"期刊不符（引用:{input.Journal} / 数据库:{found.Journal}）");
        }

        return list;
    }

    private static bool AuthorSimilar(string a, string b)
    {
        var na = Normalize(a);
        var nb = Normalize(b);
        if (na.Length == 0 || nb.Length == 0) return false;
        var wordsA = na.Split(' ');
        var wordsB = nb.Split(' ');
        // Single-letter words such as initials are ignored. For example, "smith  j" and "john
        // smith" match on "smith".
        return wordsA.Any(w => w.Length > 1 && nb.Contains(w)) ||
               wordsB.Any(w => w.Length > 1 && na.Contains(w));
    }

    private static string Normalize(string s)
    {
        // Only case and the five listed punctuation marks are changed; repeated spaces remain and
        // are removed by the splits that follow.
        return s.ToLowerInvariant()
            .Replace("-", " ").Replace("_", " ").Replace(":", " ").Replace(",", " ").Replace(".", " ")
            .Trim();
    }
}
