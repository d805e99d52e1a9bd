/*
 * Provides the shared base for thesis reviewers. A subclass first passes SetPaperAnalysis the
 * paragraph list and a per-paragraph analysis list, which are kept as parallel lists indexed by
 * paragraph position. The protected helpers read those lists. If nothing was injected or an index
 * is out of range, they fall back to Unknown, (-1, -1), an empty list or false. CallReviewApiAsync
 * sends a prompt through the "paper_review" template, and DetectIssueType sorts the returned
 * comments into categories by keyword.
 */
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 论文整体评审服务抽象基类
    /// 子类通过 SetPaperAnalysis() 注入全局分析结果,获得双层分析能力(规则 + 上下文)
    /// </summary>
    public abstract class ThesisReviewBase
    {
        /// <summary>
        /// The log delegate is never null; without a logger it becomes a no-op.
        /// </summary>
        protected readonly Action<string> _log;
        protected List<EnhancedParagraphAnalysis>? _enhancedAnalyses;
        protected List<ParagraphInfo>? _paragraphs;

        protected ThesisReviewBase(Action<string>? log = null)
        {
            _log = log ?? (_ => { });
        }

        /// <summary>
        /// Stores both references as given, without copying or checking that the two lengths match.
        /// A null or empty analysis list is also stored, and the helpers then act as if no analysis
        /// existed.
        /// </summary>
        public void SetPaperAnalysis(List<ParagraphInfo> paragraphs,
            List<EnhancedParagraphAnalysis> enhancedAnalyses)
        {
            _paragraphs = paragraphs;
            _enhancedAnalyses = enhancedAnalyses;

            if (enhancedAnalyses != null && enhancedAnalyses.Count > 0)
            {
                // Counts paragraphs per section for the log line; three paragraphs in one section
                // log that section as "=3".
                var sectionStats = new Dictionary<PaperSectionContext, int>();
                foreach (var a in enhancedAnalyses)
                {
                    if (!sectionStats.ContainsKey(a.SectionContext))
                        sectionStats[a.SectionContext] = 0;
                    sectionStats[a.SectionContext]++;
                }

                var statsStr = string.Join(", ", sectionStats.Select(kv => $"{kv.Key}={kv.Value}"));
                _log($"PaperAnalysis 已注入, 各区域分布: {statsStr}");
            }
            else
            {
                _log("PaperAnalysis 未注入, 降级为纯规则模式");
            }
        }

        protected async Task<(string Content, int TokensUsed)> CallReviewApiAsync(string prompt)
        {
            // A new PromptService is created on every call; the prompt is bound to the template
            // variable "reviewPrompt".
            var svc = new PromptService(null, null);
            var vars = new Dictionary<string, string> { ["reviewPrompt"] = prompt };
            var response = await svc.ExecuteAsync("paper_review", vars);

            // Failure surfaces as an exception carrying the service's error message, so callers
            // must catch it.
            if (!response.Success)
                throw new Exception($"API调用失败: {response.ErrorMessage}");

            return (response.Content.Trim(), response.TotalTokens);
        }

        /// <summary>
        /// Keyword groups are tested in a fixed order, so the first match wins. A comment
        /// containing both "结构" and "引用" becomes "框架". Blank text or no match yields "综合".
        /// </summary>
        protected string DetectIssueType(string comment)
        {
            if (string.IsNullOrWhiteSpace(comment)) return "综合";
            if (comment.Contains("框架") || comment.Contains("结构") || comment.Contains("逻辑") || comment.Contains("论点")) return "框架";
            if (comment.Contains("引用") || comment.Contains("参考文献") || comment.Contains("数据来源") || comment.Contains("标注")) return "引用";
            if (comment.Contains("规范") || comment.Contains("格式") || comment.Contains("学术") || comment.Contains("专业")) return "规范";
            if (comment.Contains("语法") || comment.Contains("错别字") || comment.Contains("标点") || comment.Contains("用词")) return "语言";
            if (comment.Contains("创新") || comment.Contains("深度") || comment.Contains("分析") || comment.Contains("论证")) return "内容";
            return "综合";
        }

        protected PaperSectionContext GetSectionContext(int paragraphIndex)
        {
            if (_enhancedAnalyses != null && paragraphIndex >= 0 && paragraphIndex < _enhancedAnalyses.Count)
                return _enhancedAnalyses[paragraphIndex].SectionContext;
            return PaperSectionContext.Unknown;
        }

        /// <summary>
        /// Only the first and last matching indices are returned, so paragraphs from other sections
        /// may lie between them.
        /// </summary>
        protected (int firstIdx, int lastIdx) FindSectionRange(PaperSectionContext target)
        {
            if (_enhancedAnalyses == null || _enhancedAnalyses.Count == 0)
                return (-1, -1);

            int first = -1, last = -1;
            for (int i = 0; i < _enhancedAnalyses.Count; i++)
            {
                if (_enhancedAnalyses[i].SectionContext == target)
                {
                    if (first == -1) first = i;
                    last = i;
                }
            }
            return (first, last);
        }

        protected List<string> GetSectionTexts(PaperSectionContext target, int maxCount = 30)
        {
            var texts = new List<string>();
            if (_paragraphs == null || _enhancedAnalyses == null)
                return texts;

            // The loop stops at the shorter list, so lists of different lengths cannot overrun.
            // With the default maxCount of 30, it stops after the 30th match.
            for (int i = 0; i < Math.Min(_paragraphs.Count, _enhancedAnalyses.Count); i++)
            {
                if (_enhancedAnalyses[i].SectionContext == target)
                {
                    texts.Add(_paragraphs[i].Text);
                    if (texts.Count >= maxCount) break;
                }
            }
            return texts;
        }

        protected bool HasFeature(int paragraphIndex, Func<EnhancedParagraphAnalysis, bool> predicate)
        {
            // Short-circuiting keeps the predicate from ever seeing an invalid index.
            return _enhancedAnalyses != null
                && paragraphIndex >= 0
                && paragraphIndex < _enhancedAnalyses.Count
                && predicate(_enhancedAnalyses[paragraphIndex]);
        }
    }
}
