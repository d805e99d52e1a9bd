/*
 * Holds the data that citation checking produces for the UI and for export, and builds a text
 * report from it. CitationFixSuggestion wraps one reference entry with its recommended action, its
 * search candidate and the user's choices. FinalText picks the user's edited text first, then
 * SuggestedFormatted, then the entry's RawText. MissingCitationSuggestion describes a paragraph
 * that lacks a citation, and SelectedRef returns null for any index outside SuggestedRefs.
 * DocumentCitationReport gathers both lists and computes its statistics from FixSuggestions each
 * time they are read, so the counts follow any later changes to the suggestions.
 */
using System.Text;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant;

/// <summary>
/// 单条参考文献的验证 + 修正建议（供 UI 展示）
/// </summary>
public class CitationFixSuggestion
{
    /// <summary>原始参考文献条目</summary>
    public RefListItem RefItem { get; set; } = new();

    /// <summary>推荐操作（验证后自动推断）</summary>
    public CitationAction RecommendedAction { get; set; }

    /// <summary>操作原因说明</summary>
    public string ActionReason { get; set; } = string.Empty;

    /// <summary>正文中引用到此条的标注列表</summary>
    public List<InTextCitationMark> RelatedMarks { get; set; } = new();

    /// <summary>正文中引用此条目的段落摘要（用于上下文分析）</summary>
    public string ContextSummary { get; set; } = string.Empty;

    // ── Search-Fix 扩展字段 ──────────────────────────────────────

    /// <summary>搜索回来的最佳候选真实条目</summary>
    public CitationResult? BestCandidate { get; set; }

    /// <summary>建议修正后的格式化文本</summary>
    public string? SuggestedFormatted { get; set; }

    /// <summary>需要人工核查（搜索无结果或结果质量低）</summary>
    public bool IsManualReviewNeeded { get; set; }

    /// <summary>需要人工核查的原因/提示</summary>
    public string ManualHint { get; set; } = string.Empty;

    /// <summary>用户是否接受此修正</summary>
    public bool UserAccepted { get; set; } = true;

    /// <summary>用户自行编辑后的文本（无则使用 SuggestedFormatted）</summary>
    public string UserEditedText { get; set; } = string.Empty;

    /// <summary>最终确定要写入的文本</summary>
    public string FinalText => string.IsNullOrWhiteSpace(UserEditedText)
        ? (SuggestedFormatted ?? RefItem.RawText)
        : UserEditedText;

    /// <summary>用户手动编辑时采用的操作</summary>
    public CitationAction UserEditedAction { get; set; }

    /// <summary>卡片上的接受状态（即 UserAccepted）</summary>
    public bool IsAccepted { get => UserAccepted; set => UserAccepted = value; }

    /// <summary>原文档中的编号</summary>
    public int OldNum => RefItem.Number;

    /// <summary>确定删除的条目（导出时从正文标注与参考文献表中去掉）</summary>
    public bool IsOrphanFix => RecommendedAction == CitationAction.Remove && UserAccepted;

    /// <summary>被删除条目的原编号</summary>
    public int OrphanOldNum => RefItem.Number;
}

/// <summary>
/// 一个段落被建议补充引用 —— 正文有断言性内容，但无任何引用标注
/// </summary>
public class MissingCitationSuggestion
{
    /// <summary>段落在文档中的顺序索引（0-based）</summary>
    public int ParagraphIndex { get; set; }

    /// <summary>段落原始文本</summary>
    public string ParagraphText { get; set; } = string.Empty;

    /// <summary>段落核心主张</summary>
    public string Claim { get; set; } = string.Empty;

    /// <summary>建议用于检索文献的关键词</summary>
    public string SearchKeywords { get; set; } = string.Empty;

    /// <summary>候选参考文献列表</summary>
    public List<CitationResult> SuggestedRefs { get; set; } = new();

    /// <summary>用户选中的参考文献索引（-1 = 未选/跳过）</summary>
    public int SelectedRefIndex { get; set; } = -1;

    /// <summary>用户手动输入的参考文献文本</summary>
    public string ManualRefText { get; set; } = string.Empty;

    /// <summary>用户最终采纳</summary>
    public bool UserAccepted { get; set; }

    /// <summary>同 UserAccepted（导出时读取）</summary>
    public bool Accepted { get => UserAccepted; set => UserAccepted = value; }

    /// <summary>用户手动输入了文献（而非选用推荐结果）</summary>
    public bool IsCustom { get; set; }

    /// <summary>当前选中的候选参考文献（索引无效时为 null）</summary>
    public CitationResult? SelectedRef =>
        SelectedRefIndex >= 0 && SelectedRefIndex < SuggestedRefs.Count
            ? SuggestedRefs[SelectedRefIndex]
            : null;

    /// <summary>推荐插入位置的文本</summary>
    public string InsertAfterText { get; set; } = string.Empty;

    /// <summary>插入方式："after_phrase" | "before_period"</summary>
    public string InsertPosition { get; set; } = "before_period";
}

/// <summary>
/// 引用处理完整报告
/// </summary>
public class DocumentCitationReport
{
    /// <summary>原始文档分析结果</summary>
    public WordDocumentAnalysis OriginalAnalysis { get; set; } = new();

    /// <summary>所有参考文献的修正建议</summary>
    public List<CitationFixSuggestion> FixSuggestions { get; set; } = new();

    /// <summary>未引用的段落序号（0-based）</summary>
    public List<int> UncitedParaIndices { get; set; } = new();

    /// <summary>报告生成时间</summary>
    public DateTime GeneratedAt { get; set; } = DateTime.Now;

    /// <summary>正文缺少引用标注的段落（内容需引用但未给引用）</summary>
    public List<MissingCitationSuggestion> MissingSuggestions { get; set; } = new();

    // ── 统计摘要 ─────────────────────────────────────────────────

    /// <summary>总计需要补充引用的段落数</summary>
    public int TargetAddCount { get; set; }

    /// <summary>有引用标注的段落数</summary>
    public int CitedParagraphCount { get; set; }

    /// <summary>无标注的段落数（需补充）</summary>
    public int MissingCount => MissingSuggestions.Count;

    /// <summary>正文引用次数为 0 的参考文献条目数</summary>
    public int UnusedRefCount { get; set; }

    // ── 引用核查统计（来自 fix 结果）─────────────────────────────

    /// <summary>正文总段落数</summary>
    public int TotalParagraphCount { get; set; }

    /// <summary>
    /// Counts only Verified entries whose action is not Remove, so a verified entry marked for
    /// removal is counted under FabricatedCount instead. An entry with a null VerifyResult gives a
    /// null status and is never counted.
    /// </summary>
    public int VerifiedCount =>
        FixSuggestions.Count(f =>
            f.RefItem.VerifyResult?.Status == VerifyStatus.Verified
            && f.RecommendedAction != CitationAction.Remove);

    /// <summary>
    /// Suspicious entries are not filtered by action, so one entry can be counted both here and in
    /// FabricatedCount or ReplaceCount. The category counts can therefore add up to more than
    /// FixSuggestions.Count.
    /// </summary>
    public int SuspiciousCount =>
        FixSuggestions.Count(f => f.RefItem.VerifyResult?.Status == VerifyStatus.Suspicious);

    /// <summary>
    /// Counts by recommended action, not by verify status. It also includes entries the user has
    /// rejected, unlike IsOrphanFix, which requires UserAccepted.
    /// </summary>
    public int FabricatedCount =>
        FixSuggestions.Count(f => f.RecommendedAction == CitationAction.Remove);

    /// <summary>
    /// Overlaps with SuspiciousCount and ManualCount, because each of these counts checks a
    /// different field.
    /// </summary>
    public int ReplaceCount =>
        FixSuggestions.Count(f => f.RecommendedAction == CitationAction.Replace);

    /// <summary>
    /// The manual-review flag is independent of the action, so entries set for Remove or Replace
    /// can also be counted here.
    /// </summary>
    public int ManualCount =>
        FixSuggestions.Count(f => f.IsManualReviewNeeded);

    /// <summary>
    /// Builds the report from the current state on each call, reading each computed count once and
    /// enumerating FixSuggestions once per count.
    /// </summary>
    public string FormatSummary()
    {
        var sb = new StringBuilder();
        sb.AppendLine("# 引用智能检测与补充修正报告");
        sb.AppendLine($"文件：{OriginalAnalysis.FileName}");
        // The custom format gives a 24-hour time. GeneratedAt is local time, set when the object
        // is constructed unless it is assigned later.
        sb.AppendLine($"生成时间：{GeneratedAt:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"引用格式：{OriginalAnalysis.DetectedFormat}");
        // This is the count of the analysed reference list, which can differ from
        // FixSuggestions.Count if the suggestions cover only some of the entries.
        sb.AppendLine($"参考文献总数：{OriginalAnalysis.RefList.Count}");
        sb.AppendLine($"正文引用标注：{OriginalAnalysis.InTextMarks.Count} 处");
        sb.AppendLine();
        sb.AppendLine($"✅ 已验证真实：{VerifiedCount}");
        // U+FE0F is the Unicode variation selector that asks for the warning sign to be drawn as
        // an emoji.
        sb.AppendLine($"⚠\uFE0F 疑似篡改：{SuspiciousCount}");
        sb.AppendLine($"❌ 建议删除（编造）：{FabricatedCount}");
        sb.AppendLine($"🔄 建议替换修正：{ReplaceCount}");
        sb.AppendLine($"🔍 需手动核查：{ManualCount}");
        // Uses MissingSuggestions.Count rather than TargetAddCount, so the two figures can
        // disagree.
        sb.AppendLine($"📌 正文可补充引用段落：{MissingCount}");
        // Every line, the last one included, ends with Environment.NewLine because AppendLine is
        // used throughout.
        return sb.ToString();
    }
}
