using System.Collections.Generic;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 单条 AI 模式匹配结果
    /// </summary>
    public class PatternMatch
    {
        /// <summary>
        /// 模式名称
        /// </summary>
        public string PatternName { get; set; } = string.Empty;

        /// <summary>
        /// 分类：word_choice / phrase_pattern / formatting / tone / structure / syntax / vocabulary
        /// </summary>
        public string Category { get; set; } = string.Empty;

        /// <summary>
        /// 匹配到的文本片段
        /// </summary>
        public List<string> Matches { get; set; } = new();

        /// <summary>
        /// 修改建议
        /// </summary>
        public string Suggestion { get; set; } = string.Empty;

        /// <summary>
        /// 模式的原始权重（0-10）
        /// </summary>
        public int Weight { get; set; }
    }

    /// <summary>
    /// AI痕迹检测结果
    /// </summary>
    public class AiAnalysisResult
    {
        /// <summary>AI痕迹总评分（0-100），越高越可能是AI生成</summary>
        public int Score { get; set; }

        /// <summary>各模式命中的原始百分比均值</summary>
        public int PatternScore { get; set; }

        /// <summary>均匀性信号加分（TypeTokenRatio、Burstiness、三元组重复率等）</summary>
        public int UniformityScore { get; set; }

        /// <summary>AI痕迹命中总数（用于调试）</summary>
        public int TotalMatches { get; set; }

        /// <summary>所有命中的 AI 模式列表</summary>
        public List<PatternMatch> Findings { get; set; } = new();

        /// <summary>一段摘要说明</summary>
        public string Summary { get; set; } = string.Empty;

        /// <summary>文本突发度</summary>
        public double Burstiness { get; set; }
        /// <summary>类型-记号比 - 唯一词/总词数</summary>
        public double TypeTokenRatio { get; set; }
        /// <summary>三元组重复率 - 出现次数≥2的三元组比例</summary>
        public double TrigramRepetition { get; set; }
        /// <summary>句子长度变异系数 - 标准差/均值，越低越均匀</summary>
        public double SentenceLengthVariation { get; set; }
        /// <summary>平均句子长度（词数）</summary>
        public double AvgSentenceLength { get; set; }
        /// <summary>总词数</summary>
        public int WordCount { get; set; }
        /// <summary>总句数</summary>
        public int SentenceCount { get; set; }
    }
}
