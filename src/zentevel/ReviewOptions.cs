/*
 * Holds the review settings for one of three draft stages and turns them into a list of labels, a
 * stage name, a strictness name and a cost multiplier. Stage decides a great deal. The six
 * first-draft checks are read-only and true only in FirstDraft, and in that stage
 * GetEnabledOptions ignores every settable flag. In later stages each set flag adds a label, and
 * two flags are listed only in FinalDraft.
 */
using System.Collections.Generic;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 评审选项 - 用户可配置的审稿选项
    /// </summary>
    public class ReviewOptions
    {
        /// <summary>
        /// 评审阶段
        /// </summary>
        public ReviewStage Stage { get; set; }

        #region 初稿评审选项

        /// <summary>
        /// 封面完整性检查
        /// </summary>
        public bool CheckCover => Stage == ReviewStage.FirstDraft;

        /// <summary>
        /// 目录结构检查
        /// </summary>
        public bool CheckStructure => Stage == ReviewStage.FirstDraft;

        /// <summary>
        /// 摘要完整性检查
        /// </summary>
        public bool CheckAbstract => Stage == ReviewStage.FirstDraft;

        /// <summary>
        /// 章节框架检查
        /// </summary>
        public bool CheckChapterFramework => Stage == ReviewStage.FirstDraft;

        /// <summary>
        /// 引用格式检查
        /// </summary>
        public bool CheckCitationFormat => Stage == ReviewStage.FirstDraft;

        /// <summary>
        /// Word基础格式检查
        /// </summary>
        public bool CheckWordFormat => Stage == ReviewStage.FirstDraft;

        #endregion

        #region 修改稿评审选项

        /// <summary>
        /// 跳过无问题段落(显著节省Token)
        /// </summary>
        public bool SkipNoIssueParagraphs { get; set; } = true;

        /// <summary>
        /// 包含褒奖和肯定内容
        /// </summary>
        public bool IncludePraise { get; set; }

        /// <summary>
        /// 学术不端风险检查
        /// </summary>
        public bool CheckAcademicMisconduct { get; set; }

        /// <summary>
        /// 创新性表达检查(虚夸与伪创新)
        /// </summary>
        public bool CheckExaggeratedClaims { get; set; }

        /// <summary>
        /// 统计方法检查
        /// </summary>
        public bool CheckStatisticalMethods { get; set; }

        /// <summary>
        /// 图表规范性检查
        /// </summary>
        public bool CheckFigureTable { get; set; }

        /// <summary>
        /// 公式格式检查
        /// </summary>
        public bool CheckFormula { get; set; }

        /// <summary>
        /// 专业术语检查
        /// </summary>
        public bool CheckTerminology { get; set; }

        /// <summary>
        /// 段落过渡检查
        /// </summary>
        public bool CheckTransitions { get; set; }

        /// <summary>
        /// 结论呼应检查
        /// </summary>
        public bool CheckConclusion { get; set; }

        /// <summary>
        /// 评审严格度 lenient/moderate/strict
        /// </summary>
        public string Strictness { get; set; } = "moderate";

        #endregion

        #region 终稿评审选项

        /// <summary>
        /// 英文摘要翻译检查
        /// </summary>
        public bool CheckEnglishAbstract { get; set; }

        /// <summary>
        /// 参考文献时效性检查
        /// </summary>
        public bool CheckReferenceTimeliness { get; set; }

        #endregion

        /// <summary>
        /// 包含修改范例
        /// </summary>
        public bool IncludeModificationExamples { get; set; }

        /// <summary>
        /// 获取启用的选项摘要
        /// </summary>
        public List<string> GetEnabledOptions()
        {
            var options = new List<string>();
            // FirstDraft always returns the same six labels, one for each computed Check property,
            // and never reads the settable flags.
            if (Stage == ReviewStage.FirstDraft)
            {
                options.Add("封面完整性检查");
                options.Add("目录结构检查");
                options.Add("摘要完整性检查");
                options.Add("章节框架检查");
                options.Add("引用格式检查");
                options.Add("Word基础格式检查");
                return options;
            }

            // SkipNoIssueParagraphs defaults to true, so a new options object in a later stage
            // lists at least this one label.
            if (SkipNoIssueParagraphs)
                options.Add("跳过无问题段落");
            if (IncludePraise)
                options.Add("包含褒奖和肯定内容");
            if (CheckAcademicMisconduct)
                options.Add("学术不端风险检查");
            if (CheckExaggeratedClaims)
                options.Add("创新性表达检查");
            if (CheckStatisticalMethods)
                options.Add("统计方法检查");
            if (CheckFigureTable)
                options.Add("图表规范性检查");
            if (CheckFormula)
                options.Add("公式格式检查");
            if (CheckTerminology)
                options.Add("专业术语检查");
            if (CheckTransitions)
                options.Add("段落过渡检查");
            if (CheckConclusion)
                options.Add("结论呼应检查");
            // The English abstract and reference timeliness labels appear only in FinalDraft. In
            // RevisedDraft these flags stay out of the list even when they are set.
            if (Stage == ReviewStage.FinalDraft)
            {
                if (CheckEnglishAbstract)
                    options.Add("英文摘要翻译检查");
                if (CheckReferenceTimeliness)
                    options.Add("参考文献时效性检查");
            }
            // In RevisedDraft and FinalDraft, this label is always added last.
            if (Stage != ReviewStage.FirstDraft && IncludeModificationExamples)
                options.Add("包含修改范例");

            return options;
        }

        /// <summary>
        /// 获取阶段显示名称
        /// </summary>
        public string GetStageDisplayName()
        {
            // Any value outside the three declared stages, such as a cast integer, maps to 未知评审.
            return Stage switch
            {
                ReviewStage.FirstDraft => "初稿评审",
                ReviewStage.RevisedDraft => "修改稿评审",
                ReviewStage.FinalDraft => "终稿评审",
                _ => "未知评审"
            };
        }

        /// <summary>
        /// 获取严格度显示名称
        /// </summary>
        public string GetStrictnessDisplayName()
        {
            // The match is exact and case-sensitive. Any other value, including "Strict", falls
            // back to 适中, the same result as the default "moderate".
            return Strictness switch
            {
                "lenient" => "宽松",
                "moderate" => "适中",
                "strict" => "严格",
                _ => "适中"
            };
        }

        /// <summary>
        /// 根据选项估算Token消耗的倍数，用于更准确的积分预估
        /// </summary>
        public double EstimateTokenMultiplier()
        {
            // The base value depends on the stage: 0.6 for a first draft, 1.0 for a revised draft
            // and 1.2 for a final draft.
            double stageBase = Stage switch
            {
                ReviewStage.FirstDraft => 0.6,
                ReviewStage.RevisedDraft => 1.0,
                ReviewStage.FinalDraft => 1.2,
                _ => 1.0
            };

            // Counts eleven settable check flags whatever the stage. SkipNoIssueParagraphs and
            // IncludeModificationExamples do not affect the estimate.
            int optionCount = 0;
            if (IncludePraise) optionCount++;
            if (CheckAcademicMisconduct) optionCount++;
            if (CheckExaggeratedClaims) optionCount++;
            if (CheckStatisticalMethods) optionCount++;
            if (CheckFigureTable) optionCount++;
            if (CheckFormula) optionCount++;
            if (CheckTerminology) optionCount++;
            if (CheckTransitions) optionCount++;
            if (CheckConclusion) optionCount++;
            if (CheckEnglishAbstract) optionCount++;
            if (CheckReferenceTimeliness) optionCount++;

            // Examples: FinalDraft with the formula and terminology checks gives 1.2 + 2 × 0.1 =
            // 1.4. FirstDraft with no flags set gives 0.6. RevisedDraft with all eleven flags set
            // gives 2.1.
            return stageBase + optionCount * 0.1;
        }
    }
}
