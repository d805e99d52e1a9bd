/*
 * Classifies the paragraphs of a paper as headings, special sections, captions or reference
 * entries, using Word style ids, numbering regexes and keyword lists, and works out heading
 * levels. AnalyzeAllParagraphs walks a list of ParagraphInfo items and calls AnalyzeParagraph on
 * each. AnalyzeParagraph combines IsHeading, GetHeadingLevel with a style-based fallback,
 * DetectParagraphType and the special-heading checks into one EnhancedParagraphInfo. That result
 * list feeds BuildPaperStructureSummary and the lookups that find headings or a paragraph's offset
 * below the nearest preceding heading. All checks share the static keyword and pattern arrays, and
 * the only instance state is the log callback.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

namespace AcademicPaperAssistant.Services
{
    public class SpecificationInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Version { get; set; }
        public string FilePath { get; set; }
        public bool IsLoaded { get; set; }
    }

    /// <summary>
    /// Holds one paragraph twice over: the Original* fields and StyleId are copied unchanged from
    /// the incoming ParagraphInfo, while IsHeading, HeadingLevel, ParagraphType and the
    /// special-heading fields are recomputed by AnalyzeParagraph.
    /// </summary>
    public class EnhancedParagraphInfo
    {
        public int Index { get; set; }
        public string Text { get; set; } = "";
        public int PageNumber { get; set; }
        public string StyleId { get; set; } = "Normal";
        public string OriginalParagraphType { get; set; } = "Normal";
        public bool OriginalIsHeading { get; set; }
        public bool IsHeading { get; set; }
        public int HeadingLevel { get; set; }
        public string ParagraphType { get; set; } = "Normal";
        public bool IsSpecialHeading { get; set; }
        public string SpecialHeadingType { get; set; } = "";
    }

    public class ParagraphAnalyzer
    {
        /// <summary>
        /// Matched with ordinal, case-sensitive substring tests, not whole-text equality, so any
        /// short text containing one of these entries counts as special; that is why both cases and
        /// spaced variants are listed.
        /// </summary>
        private static readonly string[] SpecialHeadingKeywords = new[]
        {
            // 首页与目录
            "摘要", "摘  要", "中文摘要",
            "Abstract", "ABSTRACT", "英文摘要",
            "参考文献", "References", "REFERENCE", "REFERENCES", "参考文献:", "参考文献 ",
            "引用文献", "文 献",
            "关键词", "Keywords", "KEYWORDS", "Keyword", "关键字", "索引词",
            // 尾页
            "致谢", "致 谢", "Acknowledgement", "ACKNOWLEDGEMENT", "Acknowledgments", "致谢辞",
            "声明", "Statement", "STATEMENT", "原创性声明", "学位论文原创性声明",
            // 目录页
            "目录", "Table of Contents", "CONTENTS", "目 录",
            "附录", "Appendix", "APPENDIX", "APPENDICES", "附 录",
            // 作者页
            "作者简介", "Author Info", "作者信息", "Author Information",
            "English Title", "Title",
            // 其他
            "基金项目", "Funding", "支持项目", "投稿日期", "Received", "Accepted", "Published"
        };

        /// <summary>
        /// Tried in order and the first match wins. Titles must start with a CJK ideograph or a
        /// Latin letter after the numbering, so "1 绪论" and "1.2 Method" match, but "1.2 3D" does
        /// not.
        /// </summary>
        private static readonly Regex[] HeadingPatterns = new[]
        {
            new Regex(@"^(?<num>\d+)(?!\.)[\s\u3000]*(?<title>[\u4e00-\u9fa5a-zA-Z]+.*)$"),
            new Regex(@"^(?<num>\d+\.\d+(\.\d+)?)\s+(?<title>[\u4e00-\u9fa5a-zA-Z]+.*)$"),
            new Regex(@"^(?<num>\d+\.\d+\.\d+)\s+(?<title>[\u4e00-\u9fa5a-zA-Z]+.*)$"),
            new Regex(@"^[一二三四五六七八九十]+[、.]\s*([\u4e00-\u9fa5a-zA-Z]+.*)$"),
            new Regex(@"^[一二三四五六七八九十]+[、.]\s*\d+\.\d+\s*([\u4e00-\u9fa5a-zA-Z]+.*)$", RegexOptions.IgnoreCase),
            new Regex(@"^[（\(]\d+[）\)]\s*([\u4e00-\u9fa5a-zA-Z]+.*)$"),
            new Regex(@"^[（\(][一二三四五六七八九十]+[）\)]\s*([\u4e00-\u9fa5a-zA-Z]+.*)$"),
            new Regex(@"^第[一二三四五六七八九十\d]+[章章节节节]\s*([\u4e00-\u9fa5a-zA-Z]+.*)$"),
            new Regex(@"^(Chapter|Section|Part)\s+\d+\s*[:\.\-]?\s*([\u4e00-\u9fa5a-zA-Z]+.*)$", RegexOptions.IgnoreCase),
        };

        /// <summary>
        /// Never null: the constructor substitutes an empty delegate, so logging calls need no null
        /// check.
        /// </summary>
        private readonly Action<string> _log;

        public ParagraphAnalyzer(Action<string>? log = null)
        {
            _log = log ?? delegate { };
        }

        /// <summary>
        /// Style ids take precedence: any id starting with Heading in any case, Title, Subtitle, an
        /// id starting with 标题, or a bare digit 1–9 makes the paragraph a heading. Otherwise the
        /// trimmed text goes through the content rules. Blank text is rejected before the style is
        /// examined.
        /// </summary>
        public static bool IsHeading(string text, string? styleId = null)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var t = text.Trim();

            if (!string.IsNullOrEmpty(styleId))
            {
                if (styleId.StartsWith("Heading") || styleId.ToLower().StartsWith("heading"))
                    return true;
                if (styleId == "Title" || styleId == "Subtitle")
                    return true;
                if (styleId.StartsWith("标题"))
                    return true;
                if (Regex.IsMatch(styleId, @"^[1-9]$"))
                    return true;
            }

            return IsHeadingByContent(t);
        }

        /// <summary>
        /// Text longer than 60 characters, or containing a dash, is never a heading. Otherwise a
        /// numbering pattern or any special keyword substring is enough. For example, "2.1 实验设计"
        /// matches the second pattern.
        /// </summary>
        public static bool IsHeadingByContent(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var t = text.Trim();

            if (t.Length > 60)
                return false;

            if (t.Contains("——") || t.Contains("—"))
                return false;

            foreach (var pattern in HeadingPatterns)
            {
                if (pattern.IsMatch(t))
                    return true;
            }

            foreach (var keyword in SpecialHeadingKeywords)
            {
                if (t.Contains(keyword))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks run in a fixed order, so text containing both 摘要 and 关键词 maps to 摘要. English
        /// forms are recognised only when they equal the whole trimmed text, ignoring case. Any
        /// other non-blank text falls through to 其他特殊章节, so null is returned only for blank input.
        /// </summary>
        public static string? GetSpecialHeadingType(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            var t = text.Trim();

            if (t.Contains("摘要") || t.Equals("Abstract", StringComparison.OrdinalIgnoreCase))
                return "摘要";
            if (t.Contains("关键词") || t.Equals("Keywords", StringComparison.OrdinalIgnoreCase))
                return "关键词";
            if (t.Contains("参考文献") || t.Equals("References", StringComparison.OrdinalIgnoreCase))
                return "参考文献";
            if (t.Contains("致谢"))
                return "致谢";
            if (t.Contains("声明") || t.Contains("原创性"))
                return "声明";
            if (t.Contains("附录") || t.Equals("Appendix", StringComparison.OrdinalIgnoreCase))
                return "附录";
            if (t.Contains("作者简介") || t.Contains("作者信息"))
                return "作者简介";
            if (t.Contains("目录"))
                return "目录";

            return "其他特殊章节";
        }

        /// <summary>
        /// Order matters: 1.1.1 must be tested before 1.1, because "1.1.1 x" would not match the
        /// two-part pattern anyway, but "1.1 x" must not become level 3. Examples: "第三章 方法" gives
        /// 1, "3.1.2 结果" gives 3, "2.3 分析" gives 2, "4 结论" gives 1. Unnumbered text gives 0.
        /// </summary>
        public static int GetHeadingLevel(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0;

            var t = text.Trim();

            // 章: 第X章
            if (Regex.IsMatch(t, @"^第[一二三四五六七八九十\d]+章"))
                return 1;

            // 三级标题: 1.1.1 标题
            if (Regex.IsMatch(t, @"^\d+\.\d+\.\d+\s"))
                return 3;

            // 二级标题: 1.1 标题
            if (Regex.IsMatch(t, @"^\d+\.\d+\s"))
                return 2;

            // 一级标题: 数字后跟空白(但不是1.1这种)
            if (Regex.IsMatch(t, @"^\d+\s") && !Regex.IsMatch(t, @"^\d+\.\s"))
            {
                // Group 2 captures an optional dot after the number. Level 1 is returned only when
                // that group is empty, meaning the number is followed directly by whitespace.
                var m = Regex.Match(t, @"^(\d+)(\.?)\s");
                if (m.Success && string.IsNullOrEmpty(m.Groups[2].Value))
                    return 1;
            }

            // 中文编号: 一、二、 等
            if (Regex.IsMatch(t, @"^[一二三四五六七八九十]+[、.]"))
                return 1;

            // 节: 第X节
            if (Regex.IsMatch(t, @"^第[一二三四五六七八九十\d]+节"))
                return 2;

            // Chapter / Section / Part
            if (Regex.IsMatch(t, @"^(Chapter|Section|Part)\s+\d+", RegexOptions.IgnoreCase))
                return 1;

            return 0;
        }

        public static string? GetHeadingPrefix(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            var t = text.Trim();

            // X.Y.Z 或 X.Y
            var m = Regex.Match(t, @"^(\d+\.\d+(?:\.\d+)?)");
            if (m.Success)
                return m.Groups[1].Value;

            return null;
        }

        /// <summary>
        /// Uses the same substring keyword test as IsHeadingByContent, without its length and dash
        /// limits.
        /// </summary>
        public static bool IsSpecialHeading(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var t = text.Trim();

            foreach (var keyword in SpecialHeadingKeywords)
            {
                if (t.Contains(keyword))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The allParagraphs list and the index argument do not affect the result. Each field is
        /// derived independently, so a paragraph can be a special heading without being a heading,
        /// and the reverse.
        /// </summary>
        public EnhancedParagraphInfo AnalyzeParagraph(ParagraphInfo para, List<ParagraphInfo> allParagraphs, int index)
        {
            var info = new EnhancedParagraphInfo
            {
                Index = para.Index,
                Text = para.Text,
                PageNumber = para.PageNumber,
                StyleId = para.StyleId,
                OriginalParagraphType = para.ParagraphType,
                OriginalIsHeading = para.IsHeading
            };

            // 1. 基于样式识别
            info.IsHeading = IsHeading(para.Text, para.StyleId);
            
            if (info.IsHeading)
            {
                // When the text has no recognised numbering, the level comes from the style id
                // instead: "Heading2" gives 2 and "标题 3" gives 3. A style such as "Title" has no
                // trailing digit, so TryParse fails and the level becomes 1.
                info.HeadingLevel = GetHeadingLevel(para.Text);
                // 无编号的标题：级别取自样式（Heading2 / 标题 2 → 2），否则按一级
                if (info.HeadingLevel == 0)
                    info.HeadingLevel = int.TryParse(Regex.Match(para.StyleId ?? "", @"^(?:heading|标题)?\s*([1-9])$", RegexOptions.IgnoreCase).Groups[1].Value, out var styleLevel) ? styleLevel : 1;
            }

            // 2. 基于内容推断段落类型
            if (string.IsNullOrEmpty(para.ParagraphType) || para.ParagraphType == "Normal")
            {
                info.ParagraphType = DetectParagraphType(para.Text);
            }
            else
            {
                // A type already assigned upstream, such as Caption, is kept. Only empty or
                // "Normal" types are re-detected from the text.
                info.ParagraphType = para.ParagraphType;
            }

            // 3. 识别特殊章节（摘要、参考文献等）
            if (IsSpecialHeading(para.Text))
            {
                // GetSpecialHeadingType cannot return null here, because IsSpecialHeading has
                // already rejected blank text.
                info.IsSpecialHeading = true;
                info.SpecialHeadingType = GetSpecialHeadingType(para.Text);
            }

            // Text longer than 20 characters is cut to its first 20 for the log line; the ellipsis
            // is appended either way.
            _log($"段落分析: '{para.Text.Substring(0, Math.Min(20, para.Text.Length))}...' -> " +
                 $"IsHeading={info.IsHeading}, Level={info.HeadingLevel}, Type={info.ParagraphType}");

            return info;
        }

        /// <summary>
        /// Produces exactly one result per input paragraph, in input order, so result positions
        /// line up with the input list.
        /// </summary>
        public List<EnhancedParagraphInfo> AnalyzeAllParagraphs(List<ParagraphInfo> paragraphs)
        {
            var results = new List<EnhancedParagraphInfo>();

            for (int i = 0; i < paragraphs.Count; i++)
            {
                results.Add(AnalyzeParagraph(paragraphs[i], paragraphs, i));
            }

            _log($"段落分析完成: 共 {results.Count} 个段落，" +
                 $"识别标题 {results.Count(r => r.IsHeading)} 个，" +
                 $"特殊标题 {results.Count(r => r.IsSpecialHeading)} 个");

            return results;
        }

        /// <summary>
        /// Instance variant of the content check that adds logging and a short-text keyword rule,
        /// but has no dash rejection. It starts a fresh index set on every call.
        /// </summary>
        public bool IsHeadingByContent(string text, int index, List<ParagraphInfo> allParagraphs)
        {
            var checkedIndices = new HashSet<int>();
            return IsHeadingByContentWithHistory(text, index, allParagraphs, checkedIndices);
        }

        private bool IsHeadingByContentWithHistory(string text, int index, List<ParagraphInfo> allParagraphs, HashSet<int> checkedIndices)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var t = text.Trim();

            if (t.Length > 60)
                return false;

            foreach (var pattern in HeadingPatterns)
            {
                if (pattern.IsMatch(t))
                {
                    _log($"标题匹配成功: '{t}' 匹配模式 {pattern}");
                    return true;
                }
            }

            if (IsSpecialHeading(t))
                return true;

            // The short-text rule applies only after the first six paragraphs and to trimmed
            // lengths of 2 to 30 characters. Text ending in 。, ： or : is treated as a sentence or
            // a lead-in rather than a title.
            if (index > 5 && t.Length <= 30 && t.Length >= 2)
            {
                if (t.EndsWith("。") || t.EndsWith("：") || t.EndsWith(":"))
                    return false;

                // The index is recorded before the keyword scan, so a second check of the same
                // index within one history set returns false.
                if (checkedIndices.Contains(index))
                    return false;
                
                checkedIndices.Add(index);

                // These are matched as substrings: "实验结果与讨论" matches on 实验.
                var sectionKeywords = new[] { "绪论", "引言", "背景", "现状", "分析", "方法", "实验", "结果", "讨论", "结论", "总结", "概述", "理论", "研究" };
                foreach (var kw in sectionKeywords)
                {
                    if (t.Contains(kw))
                    {
                        _log($"短文本标题检测: '{t}' 包含关键词 '{kw}'");
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike GetHeadingLevel, numeric forms are tested before 第X章, and whitespace is required
        /// after the number. Special sections also get a level: 参考文献, 致谢, 声明, 附录 and 目录 give 1,
        /// while 摘要, 关键词, 作者简介 and any other text give 0.
        /// </summary>
        public int DetermineHeadingLevel(string text)
        {
            var t = text.Trim();

            // 三级标题: 1.1.1 标题
            if (Regex.IsMatch(t, @"^\d+\.\d+\.\d+\s+"))
                return 3;

            // 二级标题: 1.1 标题
            if (Regex.IsMatch(t, @"^\d+\.\d+(\.\d+)?\s+"))
                return 2;

            // 章: 第X章
            if (Regex.IsMatch(t, @"^第[一二三四五六七八九十\d]+章"))
                return 1;

            // A number followed by a dot and whitespace, as in "1. 背景", yields 0 here rather than
            // 1.
            if (Regex.IsMatch(t, @"^\d+\s+") && !Regex.IsMatch(t, @"^\d+\.\s"))
            {
                var m = Regex.Match(t, @"^(\d+)(\.)?\s");
                if (m.Success)
                {
                    if (string.IsNullOrEmpty(m.Groups[2].Value))
                        return 1;
                    else
                        return 0;
                }
            }

            if (Regex.IsMatch(t, @"^[一二三四五六七八九十]+[、.]"))
                return 1;

            if (Regex.IsMatch(t, @"^第[一二三四五六七八九十\d]+节"))
                return 2;

            var specialType = GetSpecialHeadingType(t);
            if (specialType != null)
            {
                if (specialType == "参考文献" || specialType == "致谢" || specialType == "声明" || specialType == "附录" || specialType == "目录")
                    return 1;
            }

            return 0;
        }

        /// <summary>
        /// Caption requires 图, 表, Figure, Table, Fig. or Tab. followed by a digit, and that the
        /// text does not read as body prose. For example, "图3-1 系统架构" becomes Caption, while
        /// "图3-1展示了系统架构。" stays Normal.
        /// </summary>
        public string DetectParagraphType(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "Normal";

            var t = text.Trim();

            // 图表标题检测
            if (Regex.IsMatch(t, @"^(图|表|Figure|Table|Fig\.|Tab\.|fig\.|tab\.|FIG\.|TAB\.)\s*\d+", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(t, @"^Fig\.\s*\d+", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(t, @"^Tab\.\s*\d+", RegexOptions.IgnoreCase))
            {
                // 排除正文中描述图表的段落
                if (!IsBodyTextAboutFigureOrTable(t))
                    return "Caption";
            }

            // Bracketed numbering at the very start, as in "[12] Smith…", marks a bibliography
            // entry.
            if (Regex.IsMatch(t, @"^\[\d+\]"))
                return "References";

            return "Normal";
        }

        /// <summary>
        /// Any one of three signals marks prose: a closing 。 or ；, a length over 60 characters, or
        /// a figure or table number followed by a descriptive verb such as 展示 or 表明.
        /// </summary>
        public static bool IsBodyTextAboutFigureOrTable(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var t = text.Trim();

            // 如果以句号、分号等结束，通常是完整的正文描述，不是标题
            if (t.EndsWith("。") || t.EndsWith("；"))
                return true;

            // 如果段落较长（超过60字符），通常是正文描述
            if (t.Length > 60)
                return true;

            // 检查是否包含典型的正文描述模式
            // 如"如图1.1所示"、"图1.2展示了"等
            var bodyDescPattern = @"[图表](?:\s*\d+(?:[\.\-]\d+)?)\s*(?:展示|说明|表明|显示|表示|反映|呈现|描述|给出|列出|归纳|总结|对比|示意|列举|统计|记录|汇总|揭示|阐述)";
            if (Regex.IsMatch(t, bodyDescPattern))
                return true;

            return false;
        }

        /// <summary>
        /// Headings are indented two spaces per level above 1, so level 3 gets four spaces; level 0
        /// or 1 gets none. Body text is cut to 80 characters plus an ellipsis and indented by two
        /// spaces.
        /// </summary>
        public string BuildPaperStructureSummary(List<EnhancedParagraphInfo> analyzedParagraphs)
        {
            var sb = new System.Text.StringBuilder();
            int totalLength = 0;

            foreach (var para in analyzedParagraphs)
            {
                if (para.IsHeading)
                {
                    var prefix = new string(' ', Math.Max(0, (para.HeadingLevel - 1) * 2));
                    var line = $"{prefix}【{para.HeadingLevel}级标题】{para.Text}";
                    sb.AppendLine(line);
                    // Heading lines are counted with their indent and label, but body lines only
                    // by their preview text, so the budget is not an exact character count of the
                    // output.
                    totalLength += line.Length;
                }
                else
                {
                    var text = para.Text ?? "";
                    var preview = text.Length > 80 ? text.Substring(0, 80) + "…" : text;
                    var line = $"  {preview}";
                    sb.AppendLine(line);
                    totalLength += preview.Length;
                }

                // The check runs after the line is appended, so the paragraph that crosses 15000
                // is still included before the omission notice.
                if (totalLength > 15000)
                {
                    sb.AppendLine("\n[... 论文过长，后续内容已省略 ...]");
                    break;
                }
            }

            return sb.ToString();
        }

        public List<EnhancedParagraphInfo> GetAllHeadings(List<EnhancedParagraphInfo> paragraphs)
        {
            return paragraphs.Where(p => p.IsHeading).ToList();
        }

        public List<EnhancedParagraphInfo> GetHeadingsByLevel(List<EnhancedParagraphInfo> paragraphs, int level)
        {
            return paragraphs.Where(p => p.IsHeading && p.HeadingLevel == level).ToList();
        }

        /// <summary>
        /// Scans backwards from index inclusive and returns the nearest heading of any level, which
        /// is the paragraph itself if it is a heading. The index must lie within the list.
        /// </summary>
        public EnhancedParagraphInfo? FindChapterForParagraph(List<EnhancedParagraphInfo> paragraphs, int index)
        {
            for (int i = index; i >= 0; i--)
            {
                if (paragraphs[i].IsHeading)
                    return paragraphs[i];
            }
            return null;
        }

        /// <summary>
        /// Example: with a heading at position 4, index 7 gives (4, 3), and a heading's own index
        /// gives an offset of 0. With no preceding heading the result is (0, index).
        /// </summary>
        public (int ChapterIndex, int PositionInChapter) GetPositionInChapter(List<EnhancedParagraphInfo> paragraphs, int index)
        {
            var chapter = FindChapterForParagraph(paragraphs, index);
            if (chapter == null)
                return (0, index);

            // EnhancedParagraphInfo does not override Equals, so IndexOf locates the heading by
            // reference, returning the first position where that same object appears.
            var chapterIndex = paragraphs.IndexOf(chapter);
            var position = index - chapterIndex;

            return (chapterIndex, position);
        }
    }
}
