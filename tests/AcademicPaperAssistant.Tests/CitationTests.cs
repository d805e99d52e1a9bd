/*
 * Tests the citation features against fixed source answers. Covered are multi-source search and
 * merging, a verdict for each reference, expansion of grouped in-text marks from a Word file, fix
 * and missing-citation suggestions, and the two services exposed as MCP tools. The constants are
 * reference lines shared across tests, each built to reach a different verdict.
 */
using System.Text.Json;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Tests;

// 文献检索、引用验真、智能引用分析：检索源由替身按 SourceRecords.json 回答（ZENTEVEL_OUTSIDE_BASE）
public class CitationTests
{
    /// <summary>
    /// A reference expected to match a source record exactly and be judged Verified.
    /// </summary>
    private const string Real = "[1] He K, Zhang X, Ren S, Sun J. Deep residual learning for image recognition[C]//Proceedings of the IEEE Conference on Computer Vision and Pattern Recognition. 2016: 770-778.";
    /// <summary>
    /// Its title differs from the matching record, so it should be Suspicious with a single title
    /// mismatch.
    /// </summary>
    private const string NearTitle = "[2] LeCun Y, Bengio Y, Hinton G. Deep learning methods[J]. Nature, 2015, 521(7553): 436-444.";
    /// <summary>
    /// Matches no source. It is expected to be NotFound, and in the analyzer to get a Remove
    /// suggestion.
    /// </summary>
    private const string Invented = "[3] Smith J, Brown A. Quantum blockchain synergies for sustainable urban vertical farming[J]. Journal of Imaginary Systems, 2021, 12(3): 45-67.";
    /// <summary>
    /// A title every source is expected to return for the query graph networks. It is also the
    /// expected missing-citation suggestion.
    /// </summary>
    private const string Gcn = "Semi-Supervised Classification with Graph Convolutional Networks";

    [Fact]
    public async Task Search_MergesMatchingRecordsAcrossSources()
    {
        // Merging must collapse the copies from different sources into two records.
        var merged = await CitationSearchService.MultiSourceSearchAsync("graph networks", topK: 5);
        // Order() sorts the titles, so the assertion does not depend on the order of sources.
        Assert.Equal(new[] { "Graph Attention Networks", Gcn }, merged.Select(r => r.Title).Order());
        // 合并保留的记录带有其他来源给出的期刊（OpenAlex 的记录没有期刊）
        Assert.All(merged, r => Assert.Equal("International Conference on Learning Representations", r.Journal));
        // 按服务报出的源名（带空格）指定数据源
        var named = await CitationSearchService.MultiSourceSearchAsync("graph networks", 5, new[] { "Semantic Scholar" });
        // Both results must carry that source label, which shows the spaced name selects it.
        Assert.Equal(2, named.Count(r => r.Source == "Semantic Scholar"));

        // 每个源按自己的格式解析（arXiv 无 DOI，给出链接；CORE 用平台配置的 Key）
        Func<string, int, Task<List<CitationResult>>>[] sources =
        {
            CitationSearchService.SearchOpenAlexAsync, CitationSearchService.SearchArXivAsync, CitationSearchService.SearchCrossRefAsync,
            CitationSearchService.SearchSemanticScholarAsync, CitationSearchService.SearchCoreAsync, CitationSearchService.SearchEuropePmcAsync,
            CitationSearchService.SearchPubMedAsync, CitationSearchService.SearchDblpAsync
        };
        foreach (var search in sources)
        {
            var results = await search("graph networks", 5);
            Assert.Equal(2, results.Count);
            // StartsWith accepts sources that add text after the title. Assert.Single also checks
            // that the title occurs only once.
            var gcn = Assert.Single(results, r => r.Title.StartsWith(Gcn));
            Assert.Equal("2017", gcn.Year);
            Assert.Contains("Kipf", gcn.Authors[0]);
            // A source passes with the record's DOI or, for arXiv only, with a URL that carries
            // the arXiv identifier.
            Assert.True(gcn.Doi == "10.48550/arXiv.1609.02907" || gcn.Source == "arXiv" && gcn.Url.Contains("1609.02907"), gcn.Source + ": " + gcn.Doi);
        }
    }

    [Fact]
    public async Task VerifyBatch_JudgesEachReferenceByTheSources()
    {
        // Results are read by position, so their order must follow the input order.
        var results = await CitationVerifyService.VerifyBatchAsync(new[]
        {
            Real, NearTitle, Invented,
            "[4] Hochreiter S, Schmidhuber J. Long short-term memory[J]. Neural Computation, 1998, 9(8): 1735-1780. DOI: 10.1162/neco.1997.9.8.1735",
            "[5] 张伟, 李明. 基于深度学习的城市交通流量预测研究[J]. 计算机学报, 2020, 43(5): 1-10.",
            Real.Replace("2016:", "2015:"),
            "[7] Hochreiter S, Schmidhuber J. Long-range memory networks for speech[J]. Neural Computation, 1997, 9(8): 1735-1780. DOI: 10.1162/neco.1997.9.8.1735",
        });

        Assert.Equal(VerifyStatus.Verified, results[0].Status);
        Assert.Equal("Deep Residual Learning for Image Recognition", results[0].MatchedRecord!.Title);
        Assert.Equal(VerifyStatus.Suspicious, results[1].Status);
        Assert.Contains("疑似标题被篡改", Assert.Single(results[1].Mismatches));
        Assert.Equal(VerifyStatus.NotFound, results[2].Status);
        // The reason text reports how many databases were searched.
        Assert.Contains("已在 8 个数据库中检索", results[2].NotFoundReason);
        // DOI 精确查询（Crossref works/{doi}）命中，但年份不符
        Assert.Equal(new[] { "CrossRef-DOI" }, results[3].SearchedSources);
        Assert.Equal(VerifyStatus.Suspicious, results[3].Status);
        Assert.Contains("年份不符", Assert.Single(results[3].Mismatches));
        // 中文文献查不到：数据库未覆盖，而非编造
        Assert.Equal(VerifyStatus.CoverageGap, results[4].Status);
        Assert.Contains("中文文献", results[4].NotFoundReason);
        // 会议论文年份写在冒号前（2015: 770-778）：年份不符
        Assert.Equal(VerifyStatus.Suspicious, results[5].Status);
        Assert.Contains("年份不符", Assert.Single(results[5].Mismatches));
        // DOI 真实但标题被改写：不能判为已验证
        Assert.Equal(VerifyStatus.Suspicious, results[6].Status);
        Assert.Contains("疑似标题被篡改", Assert.Single(results[6].Mismatches));
    }

    [Fact]
    public void Parser_ExpandsGroupedMarksToEachListedReference()
    {
        // The body holds a sentence with a grouped mark, the references heading, and then two
        // reference lines.
        var path = Path.Combine(Standin.NewDir(), "paper.docx");
        using (var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new W.Document(new W.Body(new[] { "深度学习已广泛用于图像识别[1,2]。", "参考文献", Real, NearTitle }
                .Select(text => new W.Paragraph(new W.Run(new W.Text(text))))));

        var marks = WordCitationParser.Parse(path).InTextMarks;

        // There is one mark per listed number, and each keeps the full marker text [1,2]. Ordering
        // the tuples sorts them by number.
        Assert.Equal(new[] { (1, "[1,2]"), (2, "[1,2]") }, marks.Select(m => (m.RefNumber, m.MarkerText)).Order());
    }

    [Fact]
    public async Task Analyzer_SuggestsFixesAndMissingCitations()
    {
        var path = Path.Combine(Standin.NewDir(), "paper.docx");
        using (var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var body = new W.Body();
            // Paragraph 0 cites [1] and [2], and paragraph 1 makes a claim without a citation. The
            // references heading and three references follow.
            foreach (var text in new[]
            {
                "深度残差网络显著提升了深层网络的训练效果[1]，深度学习方法已广泛用于图像识别[2]。",
                "图神经网络能够在图结构数据上进行半监督节点分类，并在引文网络数据集上取得了优于传统方法的结果。",
                "参考文献", Real, NearTitle, Invented,
            })
                body.AppendChild(new W.Paragraph(new W.Run(new W.Text(text))));
            doc.AddMainDocumentPart().Document = new W.Document(body);
        }
        // A Progress with no handlers, so reported updates are discarded.
        var progress = new Progress<(int cur, int total, string msg)>();

        var report = await CitationContextAnalyzer.AnalyzeExistingAsync(WordCitationParser.Parse(path), progress, CancellationToken.None);

        // One suggestion per reference, in list order. The exact one is kept, the altered title is
        // replaced by its matched record, and the invented one is removed.
        Assert.Equal(new[] { CitationAction.Keep, CitationAction.Replace, CitationAction.Remove },
            report.FixSuggestions.Select(f => f.RecommendedAction));
        Assert.Single(report.FixSuggestions[0].RelatedMarks);
        // The replacement text is the formatted record found for the altered title, including its
        // DOI.
        Assert.Contains("10.1038/nature14539", report.FixSuggestions[1].SuggestedFormatted);
        // The invented reference is cited nowhere, which is also why UnusedRefCount is 1.
        Assert.Empty(report.FixSuggestions[2].RelatedMarks);
        Assert.Equal(1, report.UnusedRefCount);
        // Paragraph 1 is the only index reported; headings and reference lines are not counted.
        Assert.Equal(new[] { 1 }, report.UncitedParaIndices);

        Standin.UseLlm();
        await Standin.ClearRepliesAsync();
        // The queued model reply names paragraph 1, the claim, the search keywords and the text
        // after which to insert.
        await Standin.QueueReplyAsync("""[{"paragraph":1,"claim":"图神经网络可用于半监督节点分类","keywords":"graph convolutional networks semi-supervised classification","insertAfter":"取得了优于传统方法的结果"}]""");
        // Fills MissingSuggestions on the same report; nothing new is returned.
        await CitationContextAnalyzer.AnalyzeMissingAsync(report, progress, CancellationToken.None);

        var missing = Assert.Single(report.MissingSuggestions);
        Assert.Equal(1, missing.ParagraphIndex);
        Assert.Equal("图神经网络可用于半监督节点分类", missing.Claim);
        Assert.Equal("取得了优于传统方法的结果", missing.InsertAfterText);
        // The keyword search must produce exactly one reference, the one with the Gcn title.
        Assert.Equal(Gcn, Assert.Single(missing.SuggestedRefs).Title);
    }

    [Fact]
    public async Task McpTools_ReturnSearchAndVerifyResults()
    {
        // Even limited to two sources, the search yields two citations formatted in APA.
        var search = await new CitationSearchService().ExecuteAsync("graph networks", "apa", 5, new[] { "OpenAlex", "DBLP" });
        Assert.True(search.Success, search.Message);
        var found = JsonSerializer.SerializeToElement(search.Data);
        Assert.Equal(2, found.GetProperty("count").GetInt32());
        // At least one formatted entry must contain the year in parentheses followed by a period.
        Assert.Contains(found.GetProperty("citations").EnumerateArray(), c => c.GetProperty("formatted").GetString()!.Contains("(2018)."));

        // References are passed as newline-separated text with GB style. The counts must come out
        // as one Verified and one NotFound.
        var verify = await new CitationIntelligentService().ExecuteAsync($"{Real}\n{Invented}", "gb", "");
        Assert.True(verify.Success, verify.Message);
        var counts = JsonSerializer.SerializeToElement(verify.Data);
        Assert.Equal(1, counts.GetProperty("verified").GetInt32());
        Assert.Equal(1, counts.GetProperty("notFound").GetInt32());
    }
}
