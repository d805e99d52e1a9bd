/*
 * Holds the static catalog of tools: for each tool key, a points rule, a Chinese display entry
 * with name, description and category, and the list of parameters the tool accepts. The three
 * dictionaries use the same twelve keys, and McpPointsMiddleware reads them by key: it checks the
 * rule before running a tool, and GetAllTools joins all three into one list. A new tool needs an
 * entry under an identical key in each dictionary. A key missing from ToolDescriptions is never
 * listed. A missing rule shows as "未知" and a missing schema as an empty parameter list. The fields
 * are readonly but the dictionaries themselves stay mutable, so a change made at runtime is seen
 * by every caller.
 */
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services.MCP;

public static class McpConstants
{
    public const int DefaultPort = 8765;
    public const string ServerPrefix = "http://localhost";

    /// <summary>绘图服务（数据图表 + 概念图类型）</summary>
    public const string DiagramServiceUrl = "http://203.0.113.10:6002";

    /// <summary>
    /// Maps each tool key to how it is charged: seven tools are ByToken, so their cost grows with
    /// the tokens reported for the call, and five are Fixed, which PointsRule.CalculateCost prices
    /// at 0. A key absent here makes ExecuteWithPointsAsync fail with "未知的工具" before the tool runs,
    /// even if it has a description and a schema.
    /// </summary>
    public static readonly Dictionary<string, PointsRule> ToolPointsRules = new()
    {
        ["ai_topic_selection"] = new PointsRule { Type = PointsRuleType.ByToken },
        ["diagram_generation"] = new PointsRule { Type = PointsRuleType.ByToken },
        ["ai_humanizer"] = new PointsRule { Type = PointsRuleType.ByToken },
        ["paper_review"] = new PointsRule { Type = PointsRuleType.ByToken },
        ["academic_review"] = new PointsRule { Type = PointsRuleType.ByToken },
        ["word_translation"] = new PointsRule { Type = PointsRuleType.ByToken },
        ["citation_intelligent"] = new PointsRule { Type = PointsRuleType.ByToken },

        ["markdown_to_word"] = new PointsRule { Type = PointsRuleType.Fixed },
        ["word_format"] = new PointsRule { Type = PointsRuleType.Fixed },
        ["math_formula"] = new PointsRule { Type = PointsRuleType.Fixed },
        ["table_convert"] = new PointsRule { Type = PointsRuleType.Fixed },
        ["citation_search"] = new PointsRule { Type = PointsRuleType.Fixed },
    };

    /// <summary>
    /// Drives which tools GetAllTools returns, since that method enumerates this dictionary and not
    /// the rules. Category is free text, and the same string groups tools together, as the three
    /// "论文写作", "文档处理" and "格式转换" values do, so a spelling difference would start a separate group.
    /// </summary>
    public static readonly Dictionary<string, ToolDescription> ToolDescriptions = new()
    {
        ["ai_topic_selection"] = new ToolDescription { Name = "AI智能选题", Description = "基于研究方向推荐合适的论文选题，并提供选题分析报告", Category = "论文写作" },
        ["diagram_generation"] = new ToolDescription { Name = "数据图表生成", Description = "基于本地Python服务生成数据图表（柱状图、饼图、折线图、散点图、热力图等）和概念图，AI生成代码本地渲染", Category = "论文写作" },
        ["ai_humanizer"] = new ToolDescription { Name = "文本去AI化", Description = "检测并降低文本AI味，改写为更接近人类写作风格", Category = "文档处理" },
        ["markdown_to_word"] = new ToolDescription { Name = "Markdown转Word", Description = "将Markdown文本或内容转换为Word文档", Category = "格式转换" },
        ["paper_review"] = new ToolDescription { Name = "毕业论文评审", Description = "以指导老师视角，根据稿件类型（初稿/修改稿/终稿）采用不同评审标准：初稿关注框架格式，修改稿关注论证质量，终稿关注语言细节", Category = "论文评审" },
        ["academic_review"] = new ToolDescription { Name = "学术论文评审", Description = "以同行评审专家视角进行全面评审，生成结构化评审报告", Category = "论文评审" },
        ["word_translation"] = new ToolDescription { Name = "Word文档翻译", Description = "导入Word文档，DeepSeek AI翻译全文，保持原文格式", Category = "文档处理" },
        ["word_format"] = new ToolDescription { Name = "Word文档自动排版", Description = "程序自动解析样式并套用格式，一键排版为标准要求", Category = "文档处理" },
        ["math_formula"] = new ToolDescription { Name = "数学公式转换", Description = "粘贴LaTeX/MathML公式，即时预览，一键复制为Word可粘贴格式", Category = "格式转换" },
        ["table_convert"] = new ToolDescription { Name = "表格转换", Description = "粘贴Markdown表格，转换为带样式的Word表格", Category = "格式转换" },
        ["citation_search"] = new ToolDescription { Name = "引用多源聚合检索", Description = "同步检索多个学术数据源，自动生成多种引用格式", Category = "引用管理" },
        ["citation_intelligent"] = new ToolDescription { Name = "引用验真", Description = "导入论文引用列表，多源检索验真引用真实性，识别编造或篡改的参考文献", Category = "引用管理" },
    };

    /// <summary>
    /// Describes the inputs of each tool for listing purposes; nothing in the shown code checks a
    /// call's arguments against these entries. Ranges and defaults such as styleIndex 0-20 or topK
    /// 5 live only in the Description text, so the code that handles each tool has to apply them
    /// itself.
    /// </summary>
    public static readonly Dictionary<string, List<ToolParameterSchema>> ToolParameterSchemas = new()
    {
        ["ai_topic_selection"] = new List<ToolParameterSchema>
        {
            new() { Name = "researchField", Type = "string", Required = true, Description = "研究方向" },
            new() { Name = "keywords", Type = "string", Required = false, Description = "关键词（可选）" },
            new() { Name = "degree", Type = "string", Required = false, Description = "学位层次（如：本科、硕士、博士）" },
        },
        ["diagram_generation"] = new List<ToolParameterSchema>
        {
            new() { Name = "description", Type = "string", Required = true, Description = "图表描述" },
            new() { Name = "type", Type = "string", Required = false, Description = "图表类型：scientific/pie/bar/line/scatter/histogram/heatmap（数据图），flowchart/sequence/class（概念图）" },
            new() { Name = "outputPath", Type = "string", Required = false, Description = "输出文件路径（可选）" },
        },
        ["ai_humanizer"] = new List<ToolParameterSchema>
        {
            new() { Name = "text", Type = "string", Required = true, Description = "需要去AI化的文本内容" },
            new() { Name = "intensity", Type = "string", Required = false, Description = "改写强度：light/medium/strong，默认 medium" },
            new() { Name = "style", Type = "string", Required = false, Description = "写作风格：academic/colloquial，默认 academic" },
        },
        ["markdown_to_word"] = new List<ToolParameterSchema>
        {
            new() { Name = "markdown", Type = "string", Required = true, Description = "Markdown 内容或文件路径" },
            new() { Name = "outputPath", Type = "string", Required = true, Description = "输出 Word 文件路径" },
            new() { Name = "title", Type = "string", Required = false, Description = "文档标题（可选）" },
            new() { Name = "inputPath", Type = "string", Required = false, Description = "输入文件路径（替代 markdown 参数）" },
        },
        ["paper_review"] = new List<ToolParameterSchema>
        {
            new() { Name = "content", Type = "string", Required = true, Description = "论文内容" },
            new() { Name = "draftType", Type = "string", Required = false, Description = "稿件类型：初稿（框架格式）/修改稿（论证质量）/终稿（语言细节），默认 初稿" },
            new() { Name = "teacherName", Type = "string", Required = false, Description = "指导老师姓名（可选，用于评审口吻）" },
        },
        ["academic_review"] = new List<ToolParameterSchema>
        {
            new() { Name = "content", Type = "string", Required = true, Description = "论文内容" },
            new() { Name = "paperType", Type = "string", Required = false, Description = "论文类型：期刊/会议/学位，默认 期刊" },
            new() { Name = "mode", Type = "string", Required = false, Description = "评审模式：reviewer/researcher，默认 reviewer" },
        },
        ["word_translation"] = new List<ToolParameterSchema>
        {
            new() { Name = "content", Type = "string", Required = true, Description = "需要翻译的文本或 Word 文件路径" },
            new() { Name = "sourceLang", Type = "string", Required = false, Description = "源语言，默认 中文" },
            new() { Name = "targetLang", Type = "string", Required = false, Description = "目标语言，默认 英文" },
            new() { Name = "outputPath", Type = "string", Required = false, Description = "输出文件路径（可选）" },
        },
        ["word_format"] = new List<ToolParameterSchema>
        {
            new() { Name = "templatePath", Type = "string", Required = false, Description = "模板文件路径" },
            new() { Name = "sourcePath", Type = "string", Required = true, Description = "源 Word 文件路径" },
            new() { Name = "outputPath", Type = "string", Required = false, Description = "输出文件路径（可选，默认在源文件名后加 _formatted）" },
        },
        ["math_formula"] = new List<ToolParameterSchema>
        {
            new() { Name = "formula", Type = "string", Required = true, Description = "公式内容（LaTeX 或 MathML）" },
            new() { Name = "inputFormat", Type = "string", Required = false, Description = "输入格式：LaTeX/MathML，默认 LaTeX" },
            new() { Name = "outputFormat", Type = "string", Required = false, Description = "输出格式：OMML/MathML，默认 OMML" },
        },
        ["table_convert"] = new List<ToolParameterSchema>
        {
            new() { Name = "markdownTable", Type = "string", Required = true, Description = "Markdown 表格内容（支持 Tab/逗号/空格分隔）" },
            new() { Name = "outputPath", Type = "string", Required = false, Description = "输出 Word 文件路径（可选）" },
            new() { Name = "styleIndex", Type = "number", Required = false, Description = "表格样式索引（0-20），默认 0" },
        },
        ["citation_search"] = new List<ToolParameterSchema>
        {
            new() { Name = "query", Type = "string", Required = true, Description = "检索关键词" },
            new() { Name = "format", Type = "string", Required = false, Description = "引用格式：gb/apa/mla，默认 gb" },
            new() { Name = "topK", Type = "number", Required = false, Description = "返回结果数量，默认 5" },
            new() { Name = "sources", Type = "array", Required = false, Description = "指定数据源（可选，如 OpenAlex,arXiv,CrossRef 等）" },
        },
        ["citation_intelligent"] = new List<ToolParameterSchema>
        {
            new() { Name = "content", Type = "string", Required = true, Description = "论文内容或文件路径" },
            new() { Name = "format", Type = "string", Required = false, Description = "引用格式：gb/apa/mla，默认 gb" },
            new() { Name = "outputPath", Type = "string", Required = false, Description = "输出修正报告路径（可选）" },
        },
    };
}

/// <summary>
/// Describes one input parameter of a tool. Type is a loose type label, not a .NET type: the
/// catalog uses "string", "number" and "array", and the default of "string" means an entry that
/// leaves out Type is treated as a string parameter.
/// </summary>
public class ToolParameterSchema
{
    /// <summary>
    /// Parameter key as callers must spell it, in camelCase, for example "researchField" or
    /// "outputPath".
    /// </summary>
    public string Name { get; set; } = "";
    public string Type { get; set; } = "string";
    /// <summary>
    /// Defaults to false, so a parameter is optional unless its entry sets Required = true.
    /// </summary>
    public bool Required { get; set; }
    /// <summary>
    /// Human-readable hint in Chinese that also carries the allowed values and defaults, for
    /// example "light/medium/strong，默认 medium".
    /// </summary>
    public string Description { get; set; } = "";
}
