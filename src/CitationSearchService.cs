/*
 * Searches up to eight public scholarly APIs for papers matching a free-text query and turns each
 * hit into a CitationResult with title, authors, year, venue, DOI or identifier, citation count,
 * abstract and link. Each per-source search builds its own request URL, parses JSON or Atom XML,
 * fills what fields that source provides, keeps only items with a non-empty title, and returns an
 * empty or partial list instead of throwing. MultiSourceSearchAsync runs the chosen searches at
 * once, merges their lists in a fixed source order, drops repeated DOIs and sorts by citation
 * count. All requests go through one static HttpClient whose timeout and User-Agent are set once.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace AcademicPaperAssistant;

/// <summary>
/// Stateless static service; the only shared state is the HttpClient, so every method can be called
/// concurrently.
/// </summary>
public class CitationSearchService
{
    /// <summary>
    /// Shared by all searches; the 20-second timeout applies to each request, so PubMed, which
    /// makes two requests in sequence, can take up to about 40 seconds.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>全局共享 HttpClient。</summary>
    public static HttpClient SharedHttpClient => _http;

    /// <summary>
    /// Runs once before the first use of the class, so every outgoing request carries the same
    /// User-Agent header without each search setting it.
    /// </summary>
    static CitationSearchService()
    {
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "AcademicPaperAssistant/1.0 (mailto:support@example.com)");
    }

    /// <summary>
    /// Returns an empty list for a blank query. A null sources list enables all eight APIs;
    /// otherwise only names in the set run, matched ignoring case, and unknown names are ignored.
    /// Each source gets the same topK, so the merge can hold up to eight times topK items.
    /// </summary>
    public static async Task<List<CitationResult>> MultiSourceSearchAsync(string query, int topK = 5, IEnumerable<string>? sources = null)
    {
        if (string.IsNullOrWhiteSpace(query)) return new List<CitationResult>();

        // Case-insensitive set so "arxiv" and "arXiv" both enable the arXiv search.
        var enabled = sources?.ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool Include(string name) => enabled == null || enabled.Contains(name);

        // The order of these Add calls decides which copy of a duplicate DOI survives, because
        // Task.WhenAll returns results in task order, not completion order.
        var tasks = new List<Task<List<CitationResult>>>();
        if (Include("OpenAlex"))        tasks.Add(SearchOpenAlexAsync(query, topK));
        if (Include("arXiv"))           tasks.Add(SearchArXivAsync(query, topK));
        if (Include("CrossRef"))        tasks.Add(SearchCrossRefAsync(query, topK));
        if (Include("SemanticScholar")) tasks.Add(SearchSemanticScholarAsync(query, topK));
        if (Include("CORE"))            tasks.Add(SearchCoreAsync(query, topK));
        if (Include("EuropePMC"))       tasks.Add(SearchEuropePmcAsync(query, topK));
        if (Include("PubMed"))          tasks.Add(SearchPubMedAsync(query, topK));
        if (Include("DBLP"))            tasks.Add(SearchDblpAsync(query, topK));

        // Each search catches its own errors, so one failing API leaves the other sources' results
        // intact. With no sources enabled this yields an empty array and the method returns an
        // empty list.
        var results = await Task.WhenAll(tasks);

        // 去重（按 DOI）
        var merged = new List<CitationResult>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var batch in results)
        {
            foreach (var r in batch)
            {
                if (!string.IsNullOrEmpty(r.Doi))
                {
                    // The first item seen with a DOI wins; later ones with the same DOI are
                    // dropped even if they carry a higher citation count or more fields.
                    if (seen.Add(r.Doi))
                        merged.Add(r);
                }
                else
                {
                    // Items without a DOI can't be matched, so all of them are kept, even if
                    // another source returned the same paper.
                    merged.Add(r);
                }
            }
        }

        // OrderByDescending is a stable sort, so items with equal counts, such as sources that
        // never set CitedByCount, keep their source order.
        return merged.OrderByDescending(r => r.CitedByCount).ToList();
    }

    // ── OpenAlex 搜英文实质论文 ──────────────────────────────

    public static async Task<List<CitationResult>> SearchOpenAlexAsync(string query, int topK = 5)
    {
        // Items are added as they are parsed, so an exception partway through returns the items
        // already collected rather than nothing.
        var results = new List<CitationResult>();
        try
        {
            // The select parameter limits the response to the fields read below; per_page caps the
            // number of hits at topK.
            string url = $"https://api.openalex.org/works?search={Uri.EscapeDataString(query)}&per_page={topK}&select=title,authorships,publication_year,primary_location,doi,cited_by_count,abstract_inverted_index";

            string response = await _http.GetStringAsync(url);
            using var doc = JsonDocument.Parse(response);
            if (!doc.RootElement.TryGetProperty("results", out var items))
                return results;

            foreach (var item in items.EnumerateArray())
            {
                var paper = new CitationResult { Source = "OpenAlex" };

                if (item.TryGetProperty("title", out var t) && t.ValueKind != JsonValueKind.Null)
                    paper.Title = t.GetString() ?? string.Empty;

                // Only authorship entries that have an author object with display_name contribute
                // a name; the order follows the API's author order.
                if (item.TryGetProperty("authorships", out var auths))
                {
                    foreach (var a in auths.EnumerateArray())
                    {
                        if (a.TryGetProperty("author", out var authObj) &&
                            authObj.TryGetProperty("display_name", out var name))
                            paper.Authors.Add(name.GetString() ?? "");
                    }
                }

                if (item.TryGetProperty("publication_year", out var yr) && yr.ValueKind == JsonValueKind.Number)
                    paper.Year = yr.GetInt32().ToString();

                if (item.TryGetProperty("primary_location", out var loc) &&
                    loc.ValueKind != JsonValueKind.Null &&
                    loc.TryGetProperty("source", out var src) &&
                    src.ValueKind != JsonValueKind.Null &&
                    src.TryGetProperty("display_name", out var jName))
                    paper.Journal = jName.GetString() ?? string.Empty;

                if (item.TryGetProperty("doi", out var doi) && doi.ValueKind != JsonValueKind.Null)
                    paper.Doi = (doi.GetString() ?? "").Replace("https://doi.org/", "");

                // GetInt32 throws on a non-number; the catch below then ends the loop with the
                // items collected so far.
                if (item.TryGetProperty("cited_by_count", out var cit))
                    paper.CitedByCount = cit.GetInt32();

                // The abstract arrives as a word-to-positions map rather than text and is rebuilt
                // by InvertedIndexToAbstract.
                if (item.TryGetProperty("abstract_inverted_index", out var abst) &&
                    abst.ValueKind == JsonValueKind.Object)
                    paper.Abstract = InvertedIndexToAbstract(abst);

                // Entries without a title are dropped here and in every other search.
                if (!string.IsNullOrEmpty(paper.Title))
                    results.Add(paper);
            }
        }
        catch (Exception ex)
        {
        }
        return results;
    }

    // ── arXiv 搜计算机/AI 论文 ──────────────────────────────

    public static async Task<List<CitationResult>> SearchArXivAsync(string query, int topK = 5)
    {
        var results = new List<CitationResult>();
        try
        {
            // The all: prefix searches every arXiv field; results come back as an Atom feed, not
            // JSON.
            string url = $"http://export.arxiv.org/api/query?search_query=all:{Uri.EscapeDataString(query)}&max_results={topK}&sortBy=relevance&sortOrder=descending";
            string response = await _http.GetStringAsync(url);
            var doc = XDocument.Parse(response);
            // Every element in the feed lives in the Atom namespace, so each lookup must combine
            // this namespace with the local name or it finds nothing.
            XNamespace atom = "http://www.w3.org/2005/Atom";

            foreach (var entry in doc.Descendants(atom + "entry"))
            {
                var paper = new CitationResult { Source = "arXiv" };
                paper.Title = entry.Element(atom + "title")?.Value.Trim() ?? string.Empty;
                paper.Abstract = entry.Element(atom + "summary")?.Value.Trim() ?? string.Empty;

                var published = entry.Element(atom + "published")?.Value;
                // published is a timestamp starting with the year, for example
                // 2021-03-05T12:00:00Z gives 2021.
                if (!string.IsNullOrEmpty(published) && published.Length >= 4)
                    paper.Year = published[..4];

                foreach (var author in entry.Elements(atom + "author"))
                    paper.Authors.Add(author.Element(atom + "name")?.Value ?? "");

                string id = entry.Element(atom + "id")?.Value ?? "";
                if (id.Contains("abs/"))
                {
                    paper.Doi = "arXiv:" + id.Split("abs/")[1];
                }
                // Url takes the raw id whether or not it held abs/, and every arXiv item gets the
                // same fixed journal label.
                paper.Url = id;
                paper.Journal = "arXiv preprint";

                if (!string.IsNullOrEmpty(paper.Title))
                    results.Add(paper);
            }
        }
        catch (Exception ex)
        {
        }
        return results;
    }

    // ── CrossRef 搜英文论文 ──────────────────────────────

    public static async Task<List<CitationResult>> SearchCrossRefAsync(string query, int topK = 5)
    {
        var results = new List<CitationResult>();
        try
        {
            // rows caps the hit count at topK and select limits the returned fields; items sit
            // under message.items.
            string url = $"https://api.crossref.org/works?query={Uri.EscapeDataString(query)}&rows={topK}&select=title,author,published,container-title,DOI,is-referenced-by-count,abstract";

            string response = await _http.GetStringAsync(url);
            using var doc = JsonDocument.Parse(response);
            if (!doc.RootElement.TryGetProperty("message", out var msg) ||
                !msg.TryGetProperty("items", out var items))
                return results;

            foreach (var item in items.EnumerateArray())
            {
                var paper = new CitationResult { Source = "CrossRef" };

                // CrossRef sends title and container-title as arrays, so only the first element is
                // used. GetArrayLength throws if the value isn't an array, which ends the loop
                // through the catch.
                if (item.TryGetProperty("title", out var titles) && titles.GetArrayLength() > 0)
                    paper.Title = titles[0].GetString() ?? string.Empty;

                if (item.TryGetProperty("author", out var auths))
                {
                    foreach (var a in auths.EnumerateArray())
                    {
                        string given = a.TryGetProperty("given", out var gn) ? gn.GetString() ?? "" : "";
                        string family = a.TryGetProperty("family", out var fm) ? fm.GetString() ?? "" : "";
                        // Joins given and family names with a space and trims, so a missing given
                        // name leaves just the family name; an author with neither adds an empty
                        // string.
                        paper.Authors.Add((given + " " + family).Trim());
                    }
                }

                if (item.TryGetProperty("published", out var pub) &&
                    pub.TryGetProperty("date-parts", out var dateParts))
                {
                    // date-parts is an array of arrays like [[2019, 5, 2]]; the first number of
                    // the first inner array is the year, here 2019.
                    var first = dateParts.EnumerateArray().FirstOrDefault();
                    if (first.ValueKind == JsonValueKind.Array && first.GetArrayLength() > 0)
                        paper.Year = first[0].GetInt32().ToString();
                }

                if (item.TryGetProperty("container-title", out var ct) && ct.GetArrayLength() > 0)
                    paper.Journal = ct[0].GetString() ?? string.Empty;

                if (item.TryGetProperty("DOI", out var doi))
                    paper.Doi = doi.GetString() ?? string.Empty;

                if (item.TryGetProperty("is-referenced-by-count", out var cit))
                    paper.CitedByCount = cit.GetInt32();

                // CrossRef abstracts can contain markup tags, which StripHtmlTags removes before
                // storing.
                if (item.TryGetProperty("abstract", out var abst))
                    paper.Abstract = StripHtmlTags(abst.GetString() ?? "");

                if (!string.IsNullOrEmpty(paper.Title))
                    results.Add(paper);
            }
        }
        catch (Exception ex)
        {
        }
        return results;
    }

    // ── Semantic Scholar (CS/AI) ───────────────────────────

    public static async Task<List<CitationResult>> SearchSemanticScholarAsync(string query, int topK = 5)
    {
        var results = new List<CitationResult>();
        try
        {
            // limit caps the hits and fields names exactly the properties read below; results
            // arrive under data.
            string url = $"https://api.semanticscholar.org/graph/v1/paper/search" +
                         $"?query={Uri.EscapeDataString(query)}&limit={topK}&fields=title,authors,year,venue,externalIds,citationCount,abstract";
            string response = await _http.GetStringAsync(url);
            using var doc = JsonDocument.Parse(response);
            if (!doc.RootElement.TryGetProperty("data", out var data)) return results;

            foreach (var item in data.EnumerateArray())
            {
                var paper = new CitationResult { Source = "SemanticScholar" };
                if (item.TryGetProperty("title", out var t) && t.ValueKind != JsonValueKind.Null)
                    paper.Title = t.GetString() ?? "";
                if (item.TryGetProperty("authors", out var auths))
                {
                    foreach (var a in auths.EnumerateArray())
                    {
                        if (a.TryGetProperty("name", out var n)) paper.Authors.Add(n.GetString() ?? "");
                    }
                }
                if (item.TryGetProperty("year", out var year) && year.ValueKind == JsonValueKind.Number)
                    paper.Year = year.GetInt32().ToString();
                if (item.TryGetProperty("venue", out var ven) && ven.ValueKind != JsonValueKind.Null)
                    paper.Journal = ven.GetString() ?? "";
                if (item.TryGetProperty("citationCount", out var cc))
                    paper.CitedByCount = cc.GetInt32();
                if (item.TryGetProperty("abstract", out var abs) && abs.ValueKind != JsonValueKind.Null)
                    paper.Abstract = abs.GetString() ?? "";
                // A DOI is preferred; when absent the arXiv id is stored with the same arXiv:
                // prefix SearchArXivAsync uses.
                if (item.TryGetProperty("externalIds", out var ext) && ext.ValueKind != JsonValueKind.Null)
                {
                    if (ext.TryGetProperty("DOI", out var doi) && doi.ValueKind != JsonValueKind.Null)
                        paper.Doi = doi.GetString() ?? "";
                    else if (ext.TryGetProperty("ArXiv", out var ax) && ax.ValueKind != JsonValueKind.Null)
                        paper.Doi = "arXiv:" + ax.GetString();
                }
                if (!string.IsNullOrEmpty(paper.Title)) results.Add(paper);
            }
        }
        catch (Exception ex)
        {
        }
        return results;
    }

    // ── CORE (Open Access) ─────────────────────────────────

    public static async Task<List<CitationResult>> SearchCoreAsync(string query, int topK = 5)
    {
        var results = new List<CitationResult>();
        try
        {
            // The query goes in q and limit caps the hits; results arrive under results.
            string url = $"https://api.core.ac.uk/v3/search/works" +
                         $"?q={Uri.EscapeDataString(query)}&limit={topK}";
            string response = await _http.GetStringAsync(url);
            using var doc = JsonDocument.Parse(response);
            if (!doc.RootElement.TryGetProperty("results", out var items)) return results;

            foreach (var item in items.EnumerateArray())
            {
                var paper = new CitationResult { Source = "CORE" };
                if (item.TryGetProperty("title", out var t) && t.ValueKind != JsonValueKind.Null)
                    paper.Title = t.GetString() ?? "";
                if (item.TryGetProperty("authors", out var authors))
                {
                    foreach (var a in authors.EnumerateArray())
                    {
                        if (a.TryGetProperty("name", out var n) && n.ValueKind != JsonValueKind.Null)
                            paper.Authors.Add(n.GetString() ?? "");
                    }
                }
                if (item.TryGetProperty("yearPublished", out var yr) && yr.ValueKind == JsonValueKind.Number)
                    paper.Year = yr.GetInt32().ToString();
                // The publisher name fills Journal, since no venue field is read from this source.
                if (item.TryGetProperty("publisher", out var pub) && pub.ValueKind != JsonValueKind.Null)
                    paper.Journal = pub.GetString() ?? "";
                // Stripped of the resolver prefix, as in the OpenAlex search, so DOIs from both
                // compare equal in the merge.
                if (item.TryGetProperty("doi", out var doi) && doi.ValueKind != JsonValueKind.Null)
                    paper.Doi = (doi.GetString() ?? "").Replace("https://doi.org/", "");
                if (item.TryGetProperty("abstract", out var abs) && abs.ValueKind != JsonValueKind.Null)
                    paper.Abstract = abs.GetString() ?? "";
                if (item.TryGetProperty("downloadUrl", out var dl) && dl.ValueKind != JsonValueKind.Null)
                    paper.Url = dl.GetString() ?? "";
                if (!string.IsNullOrEmpty(paper.Title)) results.Add(paper);
            }
        }
        catch (Exception ex)
        {
        }
        return results;
    }

    // ── EuropePMC (Medicine) ───────────────────────────────

    public static async Task<List<CitationResult>> SearchEuropePmcAsync(string query, int topK = 5)
    {
        var results = new List<CitationResult>();
        try
        {
            // resultType=core asks for full records, which carry the abstract and the author
            // string read below.
            string url = $"https://www.ebi.ac.uk/europepmc/webservices/rest/search" +
                         $"?query={Uri.EscapeDataString(query)}&resultType=core" +
                         $"&pageSize={topK}&format=json";
            string response = await _http.GetStringAsync(url);
            using var doc = JsonDocument.Parse(response);
            if (!doc.RootElement.TryGetProperty("resultList", out var rl) ||
                !rl.TryGetProperty("result", out var articles)) return results;

            foreach (var item in articles.EnumerateArray())
            {
                var paper = new CitationResult { Source = "EuropePMC" };
                if (item.TryGetProperty("title", out var t) && t.ValueKind != JsonValueKind.Null)
                    paper.Title = t.GetString() ?? "";
                if (item.TryGetProperty("authorString", out var auth) && auth.ValueKind != JsonValueKind.Null)
                {
                    string raw = auth.GetString() ?? "";
                    // Authors arrive as one comma-separated string, for example "Smith J, Lee K."
                    // becomes "Smith J" and "Lee K."; empty pieces are dropped.
                    paper.Authors.AddRange(raw.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).Where(a => a.Length > 0));
                }
                if (item.TryGetProperty("pubYear", out var yr) && yr.ValueKind != JsonValueKind.Null)
                    paper.Year = yr.GetString() ?? "";
                if (item.TryGetProperty("journalTitle", out var j) && j.ValueKind != JsonValueKind.Null)
                    paper.Journal = j.GetString() ?? "";
                if (item.TryGetProperty("doi", out var doi) && doi.ValueKind != JsonValueKind.Null)
                    paper.Doi = doi.GetString() ?? "";
                if (item.TryGetProperty("citedByCount", out var cit))
                    paper.CitedByCount = cit.GetInt32();
                if (item.TryGetProperty("abstractText", out var abs) && abs.ValueKind != JsonValueKind.Null)
                    paper.Abstract = abs.GetString() ?? "";
                if (!string.IsNullOrEmpty(paper.Title)) results.Add(paper);
            }
        }
        catch (Exception ex)
        {
        }
        return results;
    }

    // ── PubMed E-utilities (Medicine) ──────────────────────

    public static async Task<List<CitationResult>> SearchPubMedAsync(string query, int topK = 5)
    {
        var results = new List<CitationResult>();
        try
        {
            // PubMed needs two calls: esearch returns only matching PubMed ids, ranked, and
            // esummary then fetches the details for those ids.
            string searchUrl = $"https://eutils.ncbi.nlm.nih.gov/entrez/eutils/esearch.fcgi" +
                               $"?db=pubmed&term={Uri.EscapeDataString(query)}&retmax={topK}&retmode=json";
            string searchResp = await _http.GetStringAsync(searchUrl);
            using var searchDoc = JsonDocument.Parse(searchResp);
            if (!searchDoc.RootElement.TryGetProperty("esearchresult", out var esr) ||
                !esr.TryGetProperty("idlist", out var idlist)) return results;

            var ids = idlist.EnumerateArray().Select(x => x.GetString()).Where(x => x != null).ToList();
            // With no ids there is nothing to summarize, so the second request is skipped.
            if (ids.Count == 0) return results;

            string ids_str = string.Join(",", ids);

            // The ids are plain PubMed numbers joined by commas, for example 123,456; the summary
            // result is an object keyed by each id.
            string summaryUrl = $"https://eutils.ncbi.nlm.nih.gov/entrez/eutils/esummary.fcgi?db=pubmed&id={ids_str}&retmode=json";
            string summaryResp = await _http.GetStringAsync(summaryUrl);
            using var summDoc = JsonDocument.Parse(summaryResp);
            if (!summDoc.RootElement.TryGetProperty("result", out var result)) return results;

            // Walking the id list instead of the summary object keeps the search's ranking order;
            // ids missing from the summary are skipped.
            foreach (var id in ids)
            {
                if (id == null || !result.TryGetProperty(id, out var art)) continue;

                var paper = new CitationResult { Source = "PubMed" };
                if (art.TryGetProperty("title", out var t) && t.ValueKind != JsonValueKind.Null)
                    paper.Title = StripHtmlTags(t.GetString() ?? "");
                // Only the first author is available from this field, so PubMed items carry at
                // most one author.
                if (art.TryGetProperty("sortfirstauthor", out var fa) && fa.ValueKind != JsonValueKind.Null)
                    paper.Authors.Add(fa.GetString() ?? "");
                if (art.TryGetProperty("pubdate", out var pd) && pd.ValueKind != JsonValueKind.Null)
                {
                    // pubdate is free text such as "2020 Jan 15"; the first run of four digits,
                    // here 2020, becomes the year, and without one Year stays unset.
                    var m = Regex.Match(pd.GetString() ?? "", @"\d{4}");
                    if (m.Success) paper.Year = m.Value;
                }
                if (art.TryGetProperty("fulljournalname", out var fj) && fj.ValueKind != JsonValueKind.Null)
                    paper.Journal = fj.GetString() ?? "";
                if (art.TryGetProperty("articleids", out var aids))
                {
                    foreach (var aid in aids.EnumerateArray())
                    {
                        // Takes the first articleids entry whose idtype is doi and stops there.
                        if (aid.TryGetProperty("idtype", out var it) && it.GetString() == "doi" &&
                            aid.TryGetProperty("value", out var val))
                        { paper.Doi = val.GetString() ?? ""; break; }
                    }
                }
                // The link is built from the PubMed id because the summary fields read here don't
                // include one.
                paper.Url = "https://pubmed.ncbi.nlm.nih.gov/" + id + "/";
                if (!string.IsNullOrEmpty(paper.Title)) results.Add(paper);
            }
        }
        catch (Exception ex)
        {
        }
        return results;
    }

    // ── DBLP (Computer Science) ────────────────────────────

    public static async Task<List<CitationResult>> SearchDblpAsync(string query, int topK = 5)
    {
        var results = new List<CitationResult>();
        try
        {
            // h sets how many hits DBLP returns; each hit keeps its record under info.
            string url = $"https://dblp.org/search/publ/api" +
                         $"?q={Uri.EscapeDataString(query)}&h={topK}&format=json";
            string response = await _http.GetStringAsync(url);
            using var doc = JsonDocument.Parse(response);
            if (!doc.RootElement.TryGetProperty("result", out var res) ||
                !res.TryGetProperty("hits", out var hits) ||
                !hits.TryGetProperty("hit", out var hitArray)) return results;

            foreach (var item in hitArray.EnumerateArray())
            {
                // Hits without an info object are skipped rather than producing an empty item.
                if (!item.TryGetProperty("info", out var info)) continue;

                var paper = new CitationResult { Source = "DBLP" };
                if (info.TryGetProperty("title", out var t) && t.ValueKind != JsonValueKind.Null)
                    paper.Title = t.GetString() ?? "";
                if (info.TryGetProperty("year", out var year) && year.ValueKind != JsonValueKind.Null)
                    paper.Year = year.GetString() ?? "";
                if (info.TryGetProperty("venue", out var ven) && ven.ValueKind != JsonValueKind.Null)
                    paper.Journal = ven.GetString() ?? "";
                if (info.TryGetProperty("doi", out var doi) && doi.ValueKind != JsonValueKind.Null)
                    paper.Doi = doi.GetString() ?? "";
                if (info.TryGetProperty("url", out var urlV) && urlV.ValueKind != JsonValueKind.Null)
                    paper.Url = urlV.GetString() ?? "";
                if (info.TryGetProperty("authors", out var auths) &&
                    auths.TryGetProperty("author", out var author))
                {
                    // DBLP's author value can be an array or a single value, and each entry can be
                    // a plain string or an object holding the name in text; all four shapes are
                    // handled below.
                    if (author.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var a in author.EnumerateArray())
                        {
                            string name = a.ValueKind == JsonValueKind.String
                                ? a.GetString() : (a.TryGetProperty("text", out var tn) ? tn.GetString() : null);
                            if (!string.IsNullOrEmpty(name)) paper.Authors.Add(name);
                        }
                    }
                    else if (author.ValueKind == JsonValueKind.String)
                    {
                        paper.Authors.Add(author.GetString() ?? "");
                    }
                    else if (author.ValueKind == JsonValueKind.Object && author.TryGetProperty("text", out var tn))
                    {
                        paper.Authors.Add(tn.GetString() ?? "");
                    }
                }
                if (!string.IsNullOrEmpty(paper.Title)) results.Add(paper);
            }
        }
        catch (Exception ex)
        {
        }
        return results;
    }

    // ── 工具 ──────────────────────────────

    private static string InvertedIndexToAbstract(JsonElement invertedIndex)
    {
        try
        {
            var wordPositions = new Dictionary<int, string>();
            foreach (var prop in invertedIndex.EnumerateObject())
            {
                string word = prop.Name;
                var positions = prop.Value;
                foreach (var pos in positions.EnumerateArray())
                {
                    wordPositions[pos.GetInt32()] = word;
                }
            }
            // An empty map gives an empty string rather than a blank join.
            if (wordPositions.Count == 0) return string.Empty;
            var ordered = wordPositions.OrderBy(kvp => kvp.Key).Select(kvp => kvp.Value);
            return string.Join(" ", ordered);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Removes every span from &lt; to the next &gt;, then trims, so
    /// "&lt;jats:p&gt;Text&lt;/jats:p&gt;" becomes "Text"; a &lt; with no closing &gt; stays. Null
    /// or empty input is returned unchanged.
    /// </summary>
    private static string StripHtmlTags(string html)
    {
        if (string.IsNullOrEmpty(html)) return html;
        return Regex.Replace(html, @"<[^>]*>", "").Trim();
    }
}
