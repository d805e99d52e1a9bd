// 文献检索源替身：代替 OpenAlex、arXiv、Crossref（检索与 works/{doi} 查询）、Semantic Scholar、CORE、Europe PMC、
// PubMed（esearch/esummary）、DBLP。程序设置 ZENTEVEL_OUTSIDE_BASE 后把 https://HOST/PATH?Q 改发到 /HOST/PATH?Q。
// 小型可用替身：按查询词在 SourceRecords.json（十余篇论文）的标题与摘要中检索（至少命中 60% 的词），
// 按各源自己的格式返回程序读取的字段；DOI 查询按 DOI 精确匹配，查不到返回 404。
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Standins;

public static class Sources
{
    private sealed record Paper(string Title, string[] Authors, int Year, string Journal, string Doi, string Url, string Abstract, int CitedBy);

    private static readonly JsonSerializerOptions Plain = new();
    private static readonly HashSet<string> StopWords = new() { "the", "and", "for", "with", "from", "via" };
    private static readonly Lazy<List<Paper>> Records = new(() => JsonSerializer.Deserialize<List<Paper>>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SourceRecords.json")),
        new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!);

    public static void MapSources(this WebApplication app)
    {
        app.MapGet("/api.openalex.org/works", (string? search, int? per_page) => Json(new
        {
            results = Search(search, per_page).Select(x => new
            {
                id = $"https://openalex.org/W{x.Id + 2000000000}",
                title = x.P.Title,
                doi = "https://doi.org/" + x.P.Doi,
                publication_year = x.P.Year,
                cited_by_count = x.P.CitedBy,
                authorships = x.P.Authors.Select(a => new { author = new { display_name = a } })
            })
        }));

        app.MapGet("/export.arxiv.org/api/query", (string? search_query, int? max_results) =>
        {
            XNamespace atom = "http://www.w3.org/2005/Atom";
            // Only a leading all: is stripped; other field prefixes such as ti: and the AND
            // operator fall away later as short or stop words, so arXiv's fielded search becomes
            // plain word matching.
            var query = Regex.Replace(search_query ?? "", "^all:", "");
            var feed = new XElement(atom + "feed", new XElement(atom + "title", "ArXiv Query: " + search_query),
                Search(query, max_results).Select(x => new XElement(atom + "entry",
                    new XElement(atom + "id", x.P.Url),
                    new XElement(atom + "published", $"{x.P.Year}-01-01T00:00:00Z"),
                    new XElement(atom + "title", x.P.Title),
                    new XElement(atom + "summary", x.P.Abstract),
                    x.P.Authors.Select(a => new XElement(atom + "author", new XElement(atom + "name", a))))));
            return Results.Text(feed.ToString(), "application/atom+xml; charset=utf-8");
        });

        app.MapGet("/api.crossref.org/works", (string? query, int? rows) => Json(new
        {
            status = "ok",
            message = new { items = Search(query, rows).Select(x => Crossref(x.P)) }
        }));

        app.MapGet("/api.crossref.org/works/{**doi}", (string doi) =>
        {
            var p = Records.Value.FirstOrDefault(r => r.Doi.Equals(Uri.UnescapeDataString(doi), StringComparison.OrdinalIgnoreCase));
            return p == null ? Results.Text("Resource not found.", statusCode: 404) : Json(new { status = "ok", message = Crossref(p) });
        });

        app.MapGet("/api.semanticscholar.org/graph/v1/paper/search", (string? query, int? limit) =>
        {
            var hits = Search(query, limit);
            return Json(new
            {
                total = hits.Count,
                offset = 0,
                data = hits.Select(x => new
                {
                    paperId = x.Id.ToString("x40"),
                    title = x.P.Title,
                    year = x.P.Year,
                    citationCount = x.P.CitedBy,
                    @abstract = x.P.Abstract,
                    journal = new { name = x.P.Journal },
                    externalIds = new { DOI = x.P.Doi },
                    authors = x.P.Authors.Select(a => new { name = a })
                })
            });
        });

        app.MapGet("/api.core.ac.uk/v3/search/works", (HttpRequest r, string? q, int? limit) =>
        {
            // Any header starting with Bearer passes; the key itself is never checked, unlike
            // CORE, which rejects an invalid key.
            if (!r.Headers.Authorization.ToString().StartsWith("Bearer "))
                return Results.Json(new { message = "API key is required" }, Plain, statusCode: 401);
            var hits = Search(q, limit);
            return Json(new
            {
                totalHits = hits.Count,
                results = hits.Select(x => new
                {
                    id = x.Id + 100000,
                    title = x.P.Title,
                    yearPublished = x.P.Year,
                    doi = x.P.Doi,
                    @abstract = x.P.Abstract,
                    authors = x.P.Authors.Select(a => new { name = a })
                })
            });
        });

        app.MapGet("/www.ebi.ac.uk/europepmc/webservices/rest/search", (string? query, int? pageSize) =>
        {
            var hits = Search(query, pageSize);
            return Json(new
            {
                hitCount = hits.Count,
                resultList = new
                {
                    result = hits.Select(x => new
                    {
                        id = PubMedId(x.Id),
                        source = "MED",
                        title = x.P.Title,
                        doi = x.P.Doi,
                        journalTitle = x.P.Journal,
                        pubYear = x.P.Year.ToString(),
                        citedByCount = x.P.CitedBy,
                        authorString = string.Join(", ", x.P.Authors.Select(ShortName)) + "."
                    })
                }
            });
        });

        app.MapGet("/eutils.ncbi.nlm.nih.gov/entrez/eutils/esearch.fcgi", (string? term, int? retmax) =>
        {
            var ids = Search(term, retmax).Select(x => PubMedId(x.Id)).ToList();
            return Json(new { esearchresult = new { count = ids.Count.ToString(), retmax = ids.Count.ToString(), retstart = "0", idlist = ids } });
        });

        app.MapGet("/eutils.ncbi.nlm.nih.gov/entrez/eutils/esummary.fcgi", (string? id) =>
        {
            var ids = (id ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            var result = new Dictionary<string, object> { ["uids"] = ids };
            foreach (var uid in ids)
            {
                if (!int.TryParse(uid, out var n) || n < PubMedBase || n - PubMedBase >= Records.Value.Count) continue;
                var p = Records.Value[n - PubMedBase];
                result[uid] = new
                {
                    uid,
                    pubdate = p.Year.ToString(),
                    source = p.Journal,
                    title = p.Title,
                    elocationid = "doi: " + p.Doi,
                    authors = p.Authors.Select(a => new { name = ShortName(a), authtype = "Author" })
                };
            }
            return Json(new { result });
        });

        app.MapGet("/dblp.org/search/publ/api", (string? q, int? h) => Json(new
        {
            result = new
            {
                query = q,
                hits = new
                {
                    hit = Search(q, h).Select(x => new
                    {
                        info = new
                        {
                            // DBLP：只有一位作者时 author 是对象而不是数组
                            authors = new { author = x.P.Authors.Length == 1 ? (object)new { text = x.P.Authors[0] } : x.P.Authors.Select(a => new { text = a }) },
                            title = x.P.Title + ".",
                            venue = x.P.Journal,
                            year = x.P.Year.ToString(),
                            doi = x.P.Doi,
                            url = x.P.Url
                        }
                    })
                }
            }
        }));
    }

    private const int PubMedBase = 40000001;
    private static string PubMedId(int index) => (PubMedBase + index).ToString();

    private static IResult Json(object value) => Results.Json(value, Plain);

    /// <summary>按查询词检索：标题 + 摘要中至少出现 60% 的查询词；按命中数、被引次数排序，取前 k 条</summary>
    private static List<(Paper P, int Id)> Search(string? query, int? k)
    {
        // Without a count every source returns at most 10 hits, while the real services use their
        // own defaults, e.g. OpenAlex 25 and Crossref 20.
        var words = Regex.Split((query ?? "").ToLowerInvariant(), @"[^\p{L}\p{N}]+")
            .Where(w => w.Length >= 3 && !StopWords.Contains(w)).Distinct().ToList();
        if (words.Count == 0) return new();
        return Records.Value
            .Select((p, i) => (P: p, Id: i, Hits: words.Count(w => (p.Title + " " + p.Abstract).ToLowerInvariant().Contains(w))))
            .Where(x => x.Hits >= words.Count * 0.6)
            .OrderByDescending(x => x.Hits).ThenByDescending(x => x.P.CitedBy)
            .Take(k ?? 10).Select(x => (x.P, x.Id)).ToList();
    }

    /// <summary>Crossref 条目（检索结果与 works/{doi} 共用）</summary>
    private static Dictionary<string, object> Crossref(Paper p) => new()
    {
        ["DOI"] = p.Doi,
        ["URL"] = "https://doi.org/" + p.Doi,
        ["title"] = new[] { p.Title },
        ["container-title"] = new[] { p.Journal },
        ["is-referenced-by-count"] = p.CitedBy,
        ["published"] = new Dictionary<string, object> { ["date-parts"] = new[] { new[] { p.Year } } },
        ["published-print"] = new Dictionary<string, object> { ["date-parts"] = new[] { new[] { p.Year } } },
        ["author"] = p.Authors.Select(a => new { given = a[..Math.Max(0, a.LastIndexOf(' '))], family = a[(a.LastIndexOf(' ') + 1)..] })
    };

    /// <summary>PubMed / Europe PMC 的作者写法：姓 + 名首字母（"Kipf TN"）</summary>
    private static string ShortName(string name)
    {
        var parts = name.Split(' ');
        return parts[^1] + " " + string.Concat(parts[..^1].Select(x => char.ToUpperInvariant(x[0])));
    }
}
