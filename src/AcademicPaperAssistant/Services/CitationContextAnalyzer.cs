/*
 * Checks a paper's reference list against external records and finds body paragraphs that lack
 * citations. AnalyzeExistingAsync verifies each reference in turn and stores the result on the
 * reference item. It builds a suggestion from the reference's in-text marks, then counts uncited
 * paragraphs into a DocumentCitationReport. AnalyzeMissingAsync reads UncitedParaIndices and
 * TargetAddCount from that report, so it must follow the first call. It asks the selected AI model
 * to pick claims, parses the JSON reply and runs a literature search for each claim.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant;

/// <summary>
/// 引用智能分析（IntelligentCitationPage）：
/// 第一步逐条验真已有参考文献，结合正文引用标注给出保留/替换/删除/手动核查建议；
/// 第二步由 AI 找出正文中缺少引用的论断并给出检索关键词，再多源检索可补充的文献。
/// </summary>
public static class CitationContextAnalyzer
{
    /// <summary>自动估算补充数量的上限（页面上可另填目标数量）</summary>
    private const int MaxAutoTarget = 10;
    /// <summary>短于此长度的段落（标题、短句）不作为补充引用的候选</summary>
    private const int MinClaimLength = 30;
    /// <summary>一次发给 AI 的候选段落上限</summary>
    private const int MaxPromptParagraphs = 40;

    public static async Task<DocumentCitationReport> AnalyzeExistingAsync(WordDocumentAnalysis analysis,
        IProgress<(int cur, int total, string msg)> progress, CancellationToken ct)
    {
        var report = new DocumentCitationReport { OriginalAnalysis = analysis };
        int total = analysis.RefList.Count;
        // References are verified one at a time. Cancellation is checked before each one, and
        // progress reports how many are finished so far.
        for (int i = 0; i < total; i++)
        {
            ct.ThrowIfCancellationRequested();
            var item = analysis.RefList[i];
            progress.Report((i, total, $"正在验真第 {i + 1}/{total} 条参考文献…"));
            // The verification result is written back onto the reference item in the original
            // analysis, and BuildSuggestion reads it from there.
            item.VerifyResult = await CitationVerifyService.VerifySingleAsync(item.Parsed, ct);
            report.FixSuggestions.Add(BuildSuggestion(item, analysis));
        }

        var body = analysis.BodyParagraphs;
        // A paragraph counts as cited if any mark points to it, however many marks it has.
        var citedParas = analysis.InTextMarks.Select(m => m.ParagraphIndex).ToHashSet();
        var textParas = Enumerable.Range(0, body.Count).Where(i => !string.IsNullOrWhiteSpace(body[i])).ToList();
        report.TotalParagraphCount = textParas.Count;
        report.CitedParagraphCount = citedParas.Count;
        // Candidates must be non-blank, uncited and at least MinClaimLength characters long. For
        // example, 25 such paragraphs give a TargetAddCount of 10, while 4 give 4.
        report.UncitedParaIndices = textParas.Where(i => !citedParas.Contains(i) && body[i].Length >= MinClaimLength).ToList();
        report.UnusedRefCount = report.FixSuggestions.Count(f => f.RelatedMarks.Count == 0);
        report.TargetAddCount = Math.Min(report.UncitedParaIndices.Count, MaxAutoTarget);

        progress.Report((total, total, "已有引用分析完成"));
        return report;
    }

    private static CitationFixSuggestion BuildSuggestion(RefListItem item, WordDocumentAnalysis analysis)
    {
        var vr = item.VerifyResult;
        // Marks are matched to the reference by number. ContextSummary shows the first three of
        // them with 1-based paragraph numbers.
        var marks = analysis.InTextMarks.Where(m => m.RefNumber == item.Number).ToList();
        var s = new CitationFixSuggestion
        {
            RefItem = item,
            RelatedMarks = marks,
            BestCandidate = vr.MatchedRecord,
            ContextSummary = string.Join("；", marks.Take(3).Select(m => $"第 {m.ParagraphIndex + 1} 段：{m.Context}")),
        };

        if (marks.Count == 0)
        {
            // 正文没有引用的条目导出时不会保留
            s.RecommendedAction = CitationAction.Remove;
            s.ActionReason = $"正文中没有任何位置引用该条目，建议删除（验真：{vr.StatusLabel}）";
            return s;
        }

        switch (vr.Status)
        {
            case VerifyStatus.Verified:
                s.RecommendedAction = CitationAction.Keep;
                s.ActionReason = $"已在 {vr.MatchedRecord?.Source} 找到一致的记录（标题相似度 {vr.TitleSimilarity:P0}）";
                break;
            case VerifyStatus.Suspicious:
                s.RecommendedAction = CitationAction.Replace;
                // Any detected format other than APA or MLA falls back to GB/T style. This branch
                // expects the verifier to have supplied a matched record.
                s.SuggestedFormatted = analysis.DetectedFormat switch
                {
                    "APA" => vr.MatchedRecord!.ToAPA(),
                    "MLA" => vr.MatchedRecord!.ToMLA(),
                    _ => vr.MatchedRecord!.ToGBT()
                };
                s.ActionReason = $"疑似篡改：{string.Join("；", vr.Mismatches)}。建议按 {vr.MatchedRecord.Source} 的记录替换";
                break;
            case VerifyStatus.NotFound:
                s.RecommendedAction = CitationAction.Remove;
                s.ActionReason = vr.NotFoundReason;
                break;
            default: // 未覆盖 / 解析失败：无法自动判断
                s.RecommendedAction = CitationAction.NeedManual;
                s.IsManualReviewNeeded = true;
                s.ActionReason = vr.NotFoundReason;
                s.ManualHint = vr.Status == VerifyStatus.CoverageGap
                    ? "请在 CNKI/万方/维普等平台手动核查该文献"
                    : "请手动检查该条目的格式与标题";
                break;
        }
        return s;
    }

    public static async Task AnalyzeMissingAsync(DocumentCitationReport report,
        IProgress<(int cur, int total, string msg)> progress, CancellationToken ct)
    {
        // Earlier suggestions are cleared, so running this again replaces the list rather than
        // appending to it.
        report.MissingSuggestions.Clear();
        var body = report.OriginalAnalysis.BodyParagraphs;
        var candidates = report.UncitedParaIndices.Take(MaxPromptParagraphs).ToList();
        // Only the first 40 uncited paragraphs are offered, and the target cannot exceed that. For
        // example, a TargetAddCount of 15 with 50 uncited paragraphs sends 40 paragraphs and asks
        // for at most 15 claims.
        int target = Math.Min(report.TargetAddCount, candidates.Count);
        if (target <= 0)
        {
            progress.Report((1, 1, "没有需要补充引用的段落"));
            return;
        }

        // The progress total is target + 1: one step for the AI call and one per search. Later
        // reports use the actual number of picks.
        progress.Report((0, target + 1, "AI 正在分析缺少引用的论断…"));
        var paras = new StringBuilder();
        foreach (var i in candidates)
            paras.AppendLine($"[P{i}] {(body[i].Length > 400 ? body[i][..400] + "…" : body[i])}");
        // Paragraphs longer than 400 characters were cut to 400 plus an ellipsis. Each carries its
        // body index, so the model's paragraph numbers map straight back to body. The doubled
        // braces keep the JSON example literal in the interpolated string.
        var prompt = $@"以下是论文正文中没有任何引用标注的段落，格式为「[P序号] 段落内容」。
请找出其中最需要文献支撑的论断（研究现状、数据、结论、他人观点等），最多 {target} 处，每个段落最多一处。
每一处给出：
- paragraph：段落序号（整数）
- claim：需要引用支撑的核心论断（一句话）
- keywords：用于检索学术文献的英文关键词（3~6 个词，空格分隔）
- insertAfter：应在其后插入引用标注的原文片段（必须与段落原文完全一致，通常是该论断句末尾的若干字）
只输出 JSON 数组，例如：[{{""paragraph"":3,""claim"":""…"",""keywords"":""…"",""insertAfter"":""…""}}]

{paras}";

        var request = new AiRequest
        {
            Model = ApiSettings.Load().GetSelectedModel(),
            Temperature = 0.3,
            MaxTokens = 2000,
            Messages =
            {
                new AiMessage { Role = "system", Content = "你是学术论文引用规范专家，只输出 JSON，不要任何解释文字。" },
                new AiMessage { Role = "user", Content = prompt }
            }
        };
        var response = await AiProviderFactory.Default.SendAsync(request, ct);
        // A failed AI call aborts with an InvalidOperationException and leaves the cleared
        // suggestion list empty.
        if (!response.Success) throw new InvalidOperationException($"AI 分析失败：{response.ErrorMessage}");

        // The model may return fewer claims than asked, or invalid ones that ParseClaims drops.
        var picks = ParseClaims(response.Content, candidates, body).Take(target).ToList();
        for (int n = 0; n < picks.Count; n++)
        {
            ct.ThrowIfCancellationRequested();
            var ms = picks[n];
            progress.Report((n + 1, picks.Count + 1, $"正在检索第 {n + 1}/{picks.Count} 处补充引用的文献…"));
            // Searches run one after another and ask for 3 results per claim. This call is not
            // given the cancellation token, so cancellation is only noticed between claims.
            ms.SuggestedRefs = await CitationSearchService.MultiSourceSearchAsync(ms.SearchKeywords, 3);
            report.MissingSuggestions.Add(ms);
        }
        progress.Report((1, 1, $"补充引用分析完成：共 {report.MissingCount} 处"));
    }

    /// <summary>解析 AI 返回的 JSON 数组；只保留候选段落，每段一处</summary>
    private static List<MissingCitationSuggestion> ParseClaims(string content, List<int> candidates, List<string> body)
    {
        // Slicing from the first [ to the last ] ignores any text or code fences around the array.
        // A reply without brackets throws here, and invalid JSON inside them throws from Parse.
        int start = content.IndexOf('['), end = content.LastIndexOf(']');
        if (start < 0 || end <= start) throw new InvalidOperationException("AI 返回的内容不是 JSON 数组");
        using var doc = JsonDocument.Parse(content[start..(end + 1)]);

        // ToString lets a value be either a JSON number or a string; a missing property gives an
        // empty string.
        string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.ToString().Trim() : "";
        var list = new List<MissingCitationSuggestion>();
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            // The first digit run is taken, so P3 and 3 both give 3. Indices not among the
            // candidates are skipped, which also keeps body[idx] in range. Repeats of a paragraph
            // already kept are skipped too.
            if (!int.TryParse(Regex.Match(Str(e, "paragraph"), @"\d+").Value, out var idx)
                || !candidates.Contains(idx) || list.Any(x => x.ParagraphIndex == idx)) continue;
            var para = body[idx];
            var claim = Str(e, "claim");
            var keywords = Str(e, "keywords");
            var after = Str(e, "insertAfter");
            // Without keywords the claim itself is searched. Without insertAfter, the last 12
            // characters of the paragraph are used, or the whole paragraph if it is shorter than
            // 12.
            list.Add(new MissingCitationSuggestion
            {
                ParagraphIndex = idx,
                ParagraphText = para,
                Claim = claim,
                SearchKeywords = keywords.Length > 0 ? keywords : claim,
                // 未给出位置时插在段落末句之后
                InsertAfterText = after.Length > 0 ? after : para[^Math.Min(12, para.Length)..],
            });
        }
        return list;
    }
}
