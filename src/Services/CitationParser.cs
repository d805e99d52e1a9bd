/*
 * Turns one reference-list line into a ParsedCitation using regular expressions only. Parse strips
 * a leading list number, then pulls out a DOI and a four-digit year. ExtractTitle picks a title,
 * and ExtractAuthors splits the text before that title into author names. The title has to be
 * found first, because author extraction cuts the text at the title's position. VerifyResult wraps
 * a parsed citation with a verification status and maps that status to a display label and a hex
 * color.
 */
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Services
{
    /// <summary>解析后的引用数据</summary>
    public class ParsedCitation
    {
        public string Raw { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public List<string> Authors { get; set; } = new();
        public string Year { get; set; } = string.Empty;
        public string Journal { get; set; } = string.Empty;
        public string Doi { get; set; } = string.Empty;
    }

    /// <summary>验真结果</summary>
    public class VerifyResult
    {
        public ParsedCitation Input { get; set; } = new();
        public VerifyStatus Status { get; set; } = VerifyStatus.Pending;
        public Features.CitationResult? MatchedRecord { get; set; }
        public List<string> Mismatches { get; set; } = new();
        public double TitleSimilarity { get; set; }
        public string NotFoundReason { get; set; } = string.Empty;
        public List<string> SearchedSources { get; set; } = new();
        public int SearchedSourceCount { get; set; }

        /// <summary>
        /// Pending and any status not listed here fall to the last arm, so a new VerifyStatus
        /// member shows the pending label until it gets its own arm.
        /// </summary>
        public string StatusLabel => Status switch
        {
            VerifyStatus.Verified    => "✅ 已验证",
            VerifyStatus.Suspicious  => "⚠️ 疑似篡改",
            VerifyStatus.NotFound    => "❌ 未找到（疑似编造）",
            VerifyStatus.CoverageGap => "🔵 未覆盖（可能真实）",
            VerifyStatus.ParseFailed => "🔶 解析失败",
            _ => "⏳ 待验证"
        };

        /// <summary>
        /// Has the same default arm as StatusLabel, so the label and the color stay in step for any
        /// status not listed.
        /// </summary>
        public string StatusColor => Status switch
        {
            VerifyStatus.Verified    => "#16A34A",
            VerifyStatus.Suspicious  => "#D97706",
            VerifyStatus.NotFound    => "#DC2626",
            VerifyStatus.CoverageGap => "#2563EB",
            VerifyStatus.ParseFailed => "#EA580C",
            _ => "#6B7280"
        };
    }

    /// <summary>无 LLM 规则解析参考文献条目</summary>
    public static class CitationParser
    {
        /// <summary>
        /// Group 1 captures the DOI body after either a "doi" prefix followed by a colon, space or
        /// slash, or a doi.org URL; the character class stops at whitespace and commas.
        /// </summary>
        private static readonly Regex _doiRe = new(@"(?:doi[:\s/]+|https?://doi\.org/)([\w.\-/()]+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Only years 1900–2099 match, and each must be bounded by the start or end of the text,
        /// whitespace, or the listed punctuation, so "(2019)." matches while digits inside a longer
        /// number do not.
        /// </summary>
        private static readonly Regex _yearRe = new(@"(?:^|[\s,\(\[])((19|20)\d{2})(?:[\s,\.\)\]:：]|$)");

        public static ParsedCitation Parse(string line)
        {
            // Raw is set even for null or blank input, so callers always get an object; blank
            // input returns with every other field empty.
            var result = new ParsedCitation { Raw = line?.Trim() ?? string.Empty };
            if (string.IsNullOrWhiteSpace(line)) return result;

            // Removes a leading list marker such as "[3] ", "(3)" or "12. " so the numbering is
            // not read as a year or as author text.
            var text = Regex.Replace(line.Trim(), @"^[\[\(]?\d+[\]\)\.\s]+", "").Trim();

            var doiM = _doiRe.Match(text);
            // Trailing periods are trimmed because a DOI at the end of a sentence would otherwise
            // capture the full stop.
            if (doiM.Success) result.Doi = doiM.Groups[1].Value.TrimEnd('.');

            var yearM = _yearRe.Match(text);
            if (yearM.Success) result.Year = yearM.Groups[1].Value;

            result.Title = ExtractTitle(text);
            result.Authors = ExtractAuthors(text, result.Title);
            return result;
        }

        private static string ExtractTitle(string text)
        {
            // Quoted text of at least 8 characters wins first, with double quotes tried before
            // single quotes.
            var qm = Regex.Match(text, @"""([^""]{8,})""");
            if (qm.Success) return qm.Groups[1].Value.Trim();
            qm = Regex.Match(text, @"'([^']{8,})'");
            if (qm.Success) return qm.Groups[1].Value.Trim();

            // Handles a type tag such as [J] or [M] that follows the title, taking the shortest
            // run of 10 or more characters after a period.
            var gb = Regex.Match(text, @"\.\s*([^.\[\]]{10,}?)\s*\[[JMCDNRP]\]");
            if (gb.Success) return gb.Groups[1].Value.Trim();

            // As a fallback, skips the first period-separated segment and returns the first later
            // one that is longer than 10 characters and not a URL, capped at 200 characters.
            foreach (var part in text.Split('.').Skip(1))
            {
                var c = part.Trim();
                if (c.Length > 10 && !c.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    return c.Length > 200 ? c[..200] : c;
            }
            return text.Length > 200 ? text[..200] : text;
        }

        private static List<string> ExtractAuthors(string text, string title)
        {
            var authors = new List<string>();
            // When the title is found after position 0, only the text before it is searched for
            // authors; otherwise the whole text is used.
            var beforeTitle = title.Length > 0 && text.IndexOf(title, StringComparison.OrdinalIgnoreCase) is int idx and > 0
                ? text[..idx] : text;
            // Full-width semicolons and commas are normalized first, so lists punctuated that way
            // split the same as ASCII ones.
            foreach (var p in beforeTitle.Replace("；", ";").Replace("，", ",")
                                          .Split(new[] { ';', ',', '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var ac = p.Trim().TrimEnd('.');
                // Keeps segments of 2–49 characters that are not a bare year; for example "Smith
                // J, Lee K, 2020." splits into "Smith J", "Lee K" and "2020", and the last is
                // dropped.
                if (ac.Length > 1 && ac.Length < 50 && !Regex.IsMatch(ac, @"^\d{4}$"))
                    authors.Add(ac);
            }
            return authors;
        }
    }
}
