/*
 * Holds one bibliographic record and renders it as GB/T 7714, APA or MLA text. Each formatter
 * builds a string by appending the author, title, journal, year and DOI pieces in that style's
 * order, and skips any empty optional field. The title is always appended, so a record with no
 * authors begins with the title's separator. FormatAPAAuthor supports ToAPA by turning "Given
 * Middle Family" names into "Family, G.M.".
 */
namespace AcademicPaperAssistant.Services.Features
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// All string fields default to empty and Authors to an empty list, so the formatters can test
    /// emptiness without null checks.
    /// </summary>
    public class CitationResult
    {
        /// <summary>
        /// 文章标题
        /// </summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// 作者列表
        /// </summary>
        public List<string> Authors { get; set; } = new();

        /// <summary>
        /// 发表年份
        /// </summary>
        public string Year { get; set; } = string.Empty;

        /// <summary>
        /// 期刊名称
        /// </summary>
        public string Journal { get; set; } = string.Empty;

        /// <summary>
        /// DOI
        /// </summary>
        public string Doi { get; set; } = string.Empty;

        /// <summary>
        /// URL
        /// </summary>
        public string Url { get; set; } = string.Empty;

        /// <summary>
        /// 摘要
        /// </summary>
        public string Abstract { get; set; } = string.Empty;

        /// <summary>
        /// 引用次数
        /// </summary>
        public int CitedByCount { get; set; } = 0;

        /// <summary>
        /// 数据来源
        /// </summary>
        public string Source { get; set; } = string.Empty;

        /// <summary>
        /// 生成GB/T 7714格式引用
        /// </summary>
        public string ToGBT()
        {
            // Example: authors A, B, C, D, title T, journal J and year 2020 give "A, B, C, 等.
            // T[J]. J, 2020".
            var result = new StringBuilder();

            // 作者
            if (Authors.Count > 0)
            {
                // At most three authors are listed, and ", 等" marks that more exist.
                result.Append(string.Join(", ", Authors.Take(3)));
                if (Authors.Count > 3)
                    result.Append(", 等");
            }

            // 标题
            result.Append($". {Title}");

            // 期刊
            if (!string.IsNullOrEmpty(Journal))
                result.Append($"[J]. {Journal}");

            // 年份
            if (!string.IsNullOrEmpty(Year))
                result.Append($", {Year}");

            // DOI
            if (!string.IsNullOrEmpty(Doi))
                result.Append($". DOI:{Doi}");

            // With no authors the result starts with ". ", because the title separator is always
            // added.
            return result.ToString();
        }

        /// <summary>
        /// 生成APA格式引用
        /// </summary>
        public string ToAPA()
        {
            var result = new StringBuilder();

            // 作者
            if (Authors.Count > 0)
            {
                // Up to seven authors are reformatted. When there are more, the last author is
                // added after ", ... ", so eight authors print as seven names and then the eighth.
                var formattedAuthors = Authors.Take(7).Select(FormatAPAAuthor);
                result.Append(string.Join(", ", formattedAuthors));
                if (Authors.Count > 7)
                    result.Append(", ... " + FormatAPAAuthor(Authors.Last()));
            }

            // 年份
            if (!string.IsNullOrEmpty(Year))
                result.Append($" ({Year}).");

            // 标题
            result.Append($" {Title}.");

            // 期刊
            if (!string.IsNullOrEmpty(Journal))
                result.Append($" {Journal}.");

            // DOI
            if (!string.IsNullOrEmpty(Doi))
                result.Append($" https://doi.org/{Doi}");

            return result.ToString();
        }

        /// <summary>
        /// 生成MLA格式引用
        /// </summary>
        public string ToMLA()
        {
            // Example: authors A and B, title T, journal J and year 2020 give "A, et al. \"T.\" J,
            // 2020.".
            var result = new StringBuilder();

            // 作者
            if (Authors.Count > 0)
            {
                // Only the first author is printed, as given with no name reordering, and ", et
                // al" is added when any other author exists.
                result.Append($"{Authors[0]}");
                if (Authors.Count > 1)
                    result.Append(", et al");
            }

            // 标题 (引号)
            result.Append($". \"{Title}.\"");

            // 期刊
            if (!string.IsNullOrEmpty(Journal))
                result.Append($" {Journal},");

            // 年份
            if (!string.IsNullOrEmpty(Year))
                result.Append($" {Year}.");

            // DOI
            if (!string.IsNullOrEmpty(Doi))
                result.Append($" DOI:{Doi}.");

            return result.ToString();
        }

        /// <summary>
        /// Treats the last space-separated token as the family name and the earlier tokens as given
        /// names. Example: "John Ronald Smith" becomes "Smith, J.R.".
        /// </summary>
        private static string FormatAPAAuthor(string name)
        {
            // 简化处理
            var parts = name.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Single-word or blank names are returned unchanged, untrimmed.
            if (parts.Length < 2) return name;

            var lastName = parts.Last();
            // Takes the first character of each given name followed by a period and joins them
            // with no spaces.
            var initials = string.Concat(parts.Take(parts.Length - 1).Select(p => p[0] + "."));
            return $"{lastName}, {initials}";
        }
    }
}
