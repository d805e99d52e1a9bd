/*
 * Builds fixed Chinese prompt texts for the paper tools, with each static method interpolating its
 * few arguments into a verbatim template and returning the whole string. None of the methods
 * checks its arguments against the options the text lists, so any value is inserted as given.
 * GetAllPrompts separately returns a catalogue of twelve short entries keyed by snake_case names.
 * Each PromptTemplate works out its Category on every read from the prefix or substring of its
 * Name.
 */
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services.MCP.Prompts
{
    /// <summary>
    /// MCP Prompts（提示词）实现 - 提供结构化的提示词模板
    /// 每个提示词对应一个功能工具
    /// </summary>
    public static class McpPrompts
    {
        /// <summary>
        /// AI 智能选题提示词
        /// </summary>
        public static string AiTopicSelectionPrompt(string researchField, string? keywords = null)
        {
            // A null keywords value is shown as 未指定 rather than left blank, while researchField is
            // inserted unchanged, and a null value there interpolates as an empty string.
            return $@"【AI智能选题助手】

请根据以下信息推荐合适的论文选题：

【研究方向】
{researchField}

【关键词】（可选）
{keywords ?? "未指定"}

【选题要求】
1. 选题应具有理论意义或实践价值
2. 题目大小适中，本科论文一般 1-2 个研究问题
3. 研究问题明确、可操作
4. 考虑研究条件的可行性

请推荐 3-5 个合适的选题，并对每个选题进行简要分析。";
        }

        /// <summary>
        /// 数据图表生成提示词
        /// </summary>
        public static string DiagramGenerationPrompt(string description, string type = "scientific")
        {
            // The type value is printed above the list of supported types but is not matched
            // against it, so a type of "radar" still yields a prompt that names radar.
            return $@"【数据图表生成助手】

请根据以下描述生成图表：

【图表描述】
{description}

【图表类型】
{type}

【支持的类型】
- scientific: 科学数据图表（柱状图、折线图、散点图等）
- pie: 饼图
- bar: 柱状图
- line: 折线图
- scatter: 散点图
- histogram: 直方图
- heatmap: 热力图
- flowchart: 流程图
- sequence: 时序图
- class: 类图

图表通过本地 Python 服务渲染为 PNG/SVG 图片。";
        }

        /// <summary>
        /// 文本去 AI 化提示词
        /// </summary>
        public static string AiHumanizerPrompt(string intensity = "medium", string style = "academic")
        {
            // Neither intensity nor style is validated; the text lists light/medium/strong and
            // academic/colloquial and leaves the model to interpret whatever value is given. The
            // text asks for the passage afterwards, so the caller must send it separately.
            return $@"【文本去AI化助手】

请对以下文本进行去AI化改写：

【改写强度】
{intensity}
- light: 轻度调整，仅替换AI特征词汇
- medium: 中度改写，重组句式结构
- strong: 深度改写，完全重构表达

【写作风格】
{style}
- academic: 学术化表达，适合期刊投稿
- colloquial: 口语化表达，适合毕业论文

【改写规则】
1. 消除AI套话（综上所述、总而言之、深入探讨等）
2. 句式自然多样，有长有短
3. 用词具体而非宽泛
4. 避免排比和机械序列
5. 保持专业术语和核心论点不变

请提供需要改写的文本。";
        }

        /// <summary>
        /// Word 文档翻译提示词
        /// </summary>
        public static string WordTranslationPrompt(string sourceLang = "中文", string targetLang = "英文")
        {
            // Language names are inserted as free text, and the defaults are a Chinese source and
            // an English target, both written in Chinese.
            return $@"【Word文档翻译助手】

请翻译以下文档内容：

【源语言】
{sourceLang}

【目标语言】
{targetLang}

【翻译要求】
1. 保持原文格式和排版
2. 学术术语翻译准确
3. 保持原文的语气和风格
4. 图表标题和公式说明一并翻译

请提供需要翻译的文档内容。";
        }

        /// <summary>
        /// Word 文档格式化提示词
        /// </summary>
        public static string WordFormatPrompt(string format = "本科毕业论文")
        {
            // Only the format label varies; the A4 and margin example block stays the same
            // whatever format is passed, so a non-undergraduate label still comes with the
            // undergraduate example.
            return $@"【Word文档格式化助手】

请根据以下格式要求格式化文档：

【格式标准】
{format}

【格式要求示例】（本科毕业论文）
1. 纸张：A4
2. 页边距：上3.5cm，下2.5cm，左2.5cm，右2.5cm
3. 正文字体：小四号宋体，1.5倍行距
4. 标题字体：一级标题三号黑体居中，二级标题四号黑体
5. 页眉：论文题目居右
6. 页码：从正文开始编页

请提供模板文件和分析说明。";
        }

        /// <summary>
        /// 数学公式转换提示词
        /// </summary>
        public static string MathFormulaPrompt()
        {
            // Not interpolated, so this returns the identical text on every call, LaTeX dollar
            // signs included.
            return @"【数学公式转换助手】

请将以下 LaTeX 公式转换为 Word 可用的 OMML 格式：

【支持格式】
- LaTeX: $E=mc^2$ 或 $$积分公式$$
- MathML: <math>...</math>

【转换规则】
1. 提取公式内容
2. 转换为 OMML（Office Math Markup Language）
3. 处理常见 LaTeX 命令
4. 保持公式语义正确

请提供需要转换的公式。";
        }

        /// <summary>
        /// 表格转换提示词
        /// </summary>
        public static string TableConvertPrompt()
        {
            // Also not interpolated; the pipe-and-dash rows are a literal sample table that shows
            // the model the expected Markdown layout.
            return @"【Markdown表格转换助手】

请将以下 Markdown 表格转换为带样式的 Word 表格：

【Markdown表格格式】
| 列1 | 列2 | 列3 |
|-----|-----|-----|
| 内容1 | 内容2 | 内容3 |

【转换要求】
1. 识别表头并应用加粗样式
2. 保持单元格对齐方式
3. 添加边框和底纹
4. 处理合并单元格（如有）

请提供需要转换的 Markdown 表格。";
        }

        /// <summary>
        /// Markdown 转 Word 提示词
        /// </summary>
        public static string MarkdownToWordPrompt()
        {
            return @"【Markdown转Word助手】

请将以下 Markdown 内容转换为 Word 文档：

【支持格式】
- 标题（一级到六级）
- 段落和换行
- 粗体、斜体、删除线
- 有序和无序列表
- 链接和图片
- 代码块
- 引用块
- 表格
- 数学公式

【转换要求】
1. 保持文档结构清晰
2. 应用合适的样式
3. 处理特殊格式元素

请提供需要转换的 Markdown 内容。";
        }

        /// <summary>
        /// 论文评审提示词
        /// </summary>
        public static string PaperReviewPrompt(string draftType = "初稿")
        {
            // draftType appears twice, in the request line and as the heading of the stage notes,
            // and the notes still list all three stages; for example, "修改稿" produces 请对以下修改稿进行评审.
            return $@"【毕业论文评审助手】

请对以下{draftType}进行评审：

【评审重点】
1. 内容完整性（摘要、关键词、目录、正文、结论、参考文献）
2. 逻辑连贯性（段落之间、章节之间）
3. 论证充分性（数据支撑、文献引用）
4. 语言规范性（专业术语、学术表达）
5. 格式规范性（引用格式、图表编号）

【{draftType}评审要点】
- 初稿：关注整体框架和内容完整性
- 修改稿：关注修改是否到位，问题是否解决
- 终稿：关注细节问题和最终质量

请提供论文内容进行评审。";
        }

        /// <summary>
        /// 学术论文评审提示词
        /// </summary>
        public static string AcademicReviewPrompt(string paperType = "期刊")
        {
            // The five criterion weights, 30+25+20+15+10, add up to 100%, so changing one of them
            // means rebalancing the others.
            return $@"【学术论文评审助手】

请对以下{paperType}论文进行同行评审：

【评审标准】
1. 创新性（30%）
   - 研究问题是否具有创新性
   - 方法是否有改进或突破

2. 科学性（25%）
   - 研究方法是否科学合理
   - 数据是否真实可靠

3. 规范性（20%）
   - 论文格式是否规范
   - 引用是否准确完整

4. 实用性（15%）
   - 研究结论是否有实际意义

5. 可读性（10%）
   - 结构是否清晰
   - 图表是否规范

【输出要求】
1. 整体评价
2. 优点总结
3. 不足分析
4. 具体修改建议

请提供论文内容进行评审。";
        }

        /// <summary>
        /// 引文检索提示词
        /// </summary>
        public static string CitationSearchPrompt(string query, string format = "gb")
        {
            // The query is inserted raw, and format is shown as given above the gb/apa/mla list,
            // with gb as the default.
            return $@"【引文检索助手】

请检索以下主题的相关文献：

【检索主题】
{query}

【引用格式】
{format}
- gb: GB/T 7714-2015（中国国家标准）
- apa: APA（第7版）
- mla: MLA（第9版）

【检索要求】
1. 来源权威（核心期刊、知名数据库）
2. 时效性（近5年为主）
3. 相关性高
4. 格式规范

请提供检索结果（题目、作者、期刊、年份等）。";
        }

        /// <summary>
        /// 引用验真提示词
        /// </summary>
        public static string CitationFixPrompt(string format = "gb")
        {
            // Uses the same format keys as CitationSearchPrompt but takes no query; the reference
            // list itself is requested as a follow-up.
            return $@"【引用验真助手】

请对以下参考文献进行验真检测：

【引用格式】
{format}
- gb: GB/T 7714-2015
- apa: APA 第7版
- mla: MLA 第9版

【验真要求】
1. 多源检索验证引用真实性
2. 识别编造或篡改的参考文献
3. 标记疑似不实引用并提供理由
4. 对无法验证的引用给出覆盖范围说明

请提供需要验真的参考文献列表。";
        }

        /// <summary>
        /// 获取所有提示词模板列表
        /// </summary>
        public static List<PromptTemplate> GetAllPrompts()
        {
            // A new list is built on each call, so callers may modify it; these Prompt strings are
            // one-line summaries, not the full texts returned by the methods above, and nothing
            // ties the two together.
            return new List<PromptTemplate>
            {
                new PromptTemplate { Name = "ai_topic_selection", Description = "AI智能选题", Prompt = "请根据研究方向推荐合适的论文选题" },
                new PromptTemplate { Name = "diagram_generation", Description = "数据图表生成", Prompt = "根据描述生成数据图表或概念图" },
                new PromptTemplate { Name = "ai_humanizer", Description = "文本去AI化", Prompt = "消除文本的AI写作痕迹" },
                new PromptTemplate { Name = "word_translation", Description = "Word文档翻译", Prompt = "翻译Word文档内容" },
                new PromptTemplate { Name = "word_format", Description = "Word文档自动排版", Prompt = "根据模板自动排版文档" },
                new PromptTemplate { Name = "math_formula", Description = "数学公式转换", Prompt = "LaTeX公式转Word格式" },
                new PromptTemplate { Name = "table_convert", Description = "表格转换", Prompt = "Markdown表格转Word" },
                new PromptTemplate { Name = "markdown_to_word", Description = "Markdown转Word", Prompt = "将Markdown转为Word文档" },
                new PromptTemplate { Name = "paper_review", Description = "毕业论文评审", Prompt = "指导老师视角评审毕业论文" },
                new PromptTemplate { Name = "academic_review", Description = "学术论文评审", Prompt = "同行评审学术论文" },
                new PromptTemplate { Name = "citation_search", Description = "引文检索", Prompt = "检索相关学术文献" },
                new PromptTemplate { Name = "citation_fix", Description = "引用验真", Prompt = "多源检索验证引用真实性" }
            };
        }
    }

    /// <summary>
    /// Catalogue entry whose Category is computed rather than stored, so it follows any later
    /// change to Name.
    /// </summary>
    public class PromptTemplate
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Prompt { get; set; } = "";
        public string Category => GetCategory();

        /// <summary>
        /// The tests run in order and the first match wins, with prefix tests before the Contains
        /// tests. For example, "ai_humanizer" does not start with "ai_topic", so it reaches the
        /// second test and maps to 文档处理, while "paper_review" fails the first three and matches on
        /// Contains("review").
        /// </summary>
        private string GetCategory()
        {
            if (Name.StartsWith("ai_topic") || Name.StartsWith("diagram") || Name.StartsWith("outline"))
                return "论文写作";
            // The word_ prefix includes the underscore, and both word_translation and word_format
            // match it.
            if (Name.StartsWith("ai_humanizer") || Name.StartsWith("word_"))
                return "文档处理";
            if (Name.StartsWith("math") || Name.StartsWith("table") || Name.StartsWith("markdown"))
                return "格式转换";
            // Contains is used rather than StartsWith, so paper_review and academic_review both
            // land here.
            if (Name.Contains("review") || Name.Contains("writing"))
                return "论文评审";
            // citation_search and citation_fix both map to 引用管理.
            if (Name.StartsWith("citation"))
                return "引用管理";
            // Any name that matches none of the tests, including the empty default Name, falls
            // back to 通用.
            return "通用";
        }
    }
}
