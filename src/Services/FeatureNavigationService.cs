/*
 * Keeps an in-memory registry of application features keyed by a string Id and opens a feature's
 * tool window by that Id. Initialize fills the registry with fixed definitions through Register.
 * NavigateTo looks up an Id and passes the entry's PageName and Name to
 * WindowManager.OpenToolWindow, which resolves the page through its PageFactories table. The
 * lookup methods all read the same static dictionary, so Initialize must run before them or they
 * find nothing.
 */
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 功能导航服务，用于功能编号跳转
    /// </summary>
    public static class FeatureNavigationService
    {
        /// <summary>
        /// 初始化功能注册表
        /// </summary>
        public static void Initialize()
        {
            // 注册核心功能节点
            Register(new FeatureDefinition
            {
                Id = "ai_topic_selection",
                Name = "AI智能选题",
                Category = "论文写作",
                PageName = "TopicSelection",
                Description = "基于学科研究方向，AI推荐合适的论文选题",
                IsFree = false,
                Icons =
                {
                    ["emoji"] = "🎓",
                    ["color"] = "#FFA000"
                }
            });

            // diagram_generation and local_chart_generation share the 论文写作 category but open
            // separate pages, so their Ids and PageNames must stay distinct.
            Register(new FeatureDefinition
            {
                Id = "diagram_generation",
                Name = "图表生成",
                Category = "论文写作",
                PageName = "DiagramGeneration",
                Description = "AI辅助生成流程图、架构图等多种图表",
                IsFree = false,
                Icons =
                {
                    ["emoji"] = "📊",
                    ["color"] = "#E65100"
                }
            });

            Register(new FeatureDefinition
            {
                Id = "local_chart_generation",
                Name = "数据图表生成",
                Category = "论文写作",
                PageName = "LocalChartGeneration",
                Description = "在本地生成柱状图、折线图、散点图、饼图等常见数据图表",
                IsFree = false,
                Icons =
                {
                    ["emoji"] = "🎨",
                    ["color"] = "#2E7D32"
                }
            });

            // Shares its color value with local_chart_generation and word_translation, so color
            // alone does not identify a feature.
            Register(new FeatureDefinition
            {
                Id = "ai_humanizer",
                Name = "文本去AI化",
                Category = "论文写作",
                PageName = "AiHumanizer",
                Description = "检测并降低文本AI味，接近人类写作风格",
                IsFree = false,
                Icons =
                {
                    ["emoji"] = "🤖",
                    ["color"] = "#2E7D32"
                }
            });

            // paper_review and academic_review form the 论文评审 category returned by
            // GetFeaturesByCategory.
            Register(new FeatureDefinition
            {
                Id = "paper_review",
                Name = "毕业论文评审",
                Category = "论文评审",
                PageName = "PaperReview",
                Description = "分段评审论文内容，导出带批注的Word文档",
                IsFree = false,
                Icons =
                {
                    ["emoji"] = "📋",
                    ["color"] = "#D32F2F"
                }
            });

            // Reuses the emoji of ai_topic_selection; callers that need a unique key must use Id,
            // not Icons.
            Register(new FeatureDefinition
            {
                Id = "academic_review",
                Name = "学术论文评审",
                Category = "论文评审",
                PageName = "AcademicPaperReview",
                Description = "同行评审专家视角，生成结构化评审报告",
                IsFree = false,
                Icons =
                {
                    ["emoji"] = "🎓",
                    ["color"] = "#4F46E5"
                }
            });

            Register(new FeatureDefinition
            {
                Id = "word_translation",
                Name = "Word文档翻译",
                Category = "文档处理",
                PageName = "WordTranslation",
                Description = "导入Word文档，AI翻译全文，保持格式不变",
                IsFree = false,
                Icons =
                {
                    ["emoji"] = "🌐",
                    ["color"] = "#2E7D32"
                }
            });

            Register(new FeatureDefinition
            {
                Id = "word_format",
                Name = "Word文档自动排版",
                Category = "文档处理",
                PageName = "WordFormat",
                Description = "自动解析样式并套用格式，一键格式化",
                IsFree = false,
                Icons =
                {
                    ["emoji"] = "📀",
                    ["color"] = "#EA580C"
                }
            });

            // The format-conversion entries are marked IsFree = true; nothing in this service
            // reads IsFree, it only stores the flag for callers.
            Register(new FeatureDefinition
            {
                Id = "markdown_to_word",
                Name = "Markdown转Word",
                Category = "格式转换",
                PageName = "MarkdownExport",
                Description = "AI生成内容直接转换为Word文档",
                IsFree = true,
                Icons =
                {
                    ["emoji"] = "📝",
                    ["color"] = "#0097A7"
                }
            });

            Register(new FeatureDefinition
            {
                Id = "math_formula",
                Name = "数学公式转换",
                Category = "格式转换",
                PageName = "MathFormula",
                Description = "LaTeX/MathML公式转换，一键复制为Word格式",
                IsFree = true,
                Icons =
                {
                    ["emoji"] = "∑",
                    ["color"] = "#3B3FD4"
                }
            });

            Register(new FeatureDefinition
            {
                Id = "table_convert",
                Name = "表格转换",
                Category = "格式转换",
                PageName = "TableConverter",
                Description = "Markdown表格转换为带样式的Word表格",
                IsFree = true,
                Icons =
                {
                    ["emoji"] = "⊞",
                    ["color"] = "#0284C7"
                }
            });

            // The three citation features share the 引用管理 category; citation_intelligent is the
            // only one of them with IsFree = false.
            Register(new FeatureDefinition
            {
                Id = "citation_search",
                Name = "引用多源聚合检索",
                Category = "引用管理",
                PageName = "CitationSearch",
                Description = "同步检索8大学术数据源，自动生成引用格式",
                IsFree = true,
                Icons =
                {
                    ["emoji"] = "📚",
                    ["color"] = "#8B5CF6"
                }
            });

            Register(new FeatureDefinition
            {
                Id = "citation_verify",
                Name = "引用真实性验证",
                Category = "引用管理",
                PageName = "CitationVerify",
                Description = "联合多源学术数据库交叉核验引用",
                IsFree = true,
                Icons =
                {
                    ["emoji"] = "🔍",
                    ["color"] = "#F59E0B"
                }
            });

            Register(new FeatureDefinition
            {
                Id = "citation_intelligent",
                Name = "引用智能检测与修正",
                Category = "引用管理",
                PageName = "IntelligentCitation",
                Description = "自动解析引用并验真，生成修正建议",
                IsFree = false,
                Icons =
                {
                    ["emoji"] = "🧠",
                    ["color"] = "#2563EB"
                }
            });

            // Opens the TopicList page and shares its emoji with markdown_to_word.
            Register(new FeatureDefinition
            {
                Id = "my_topics",
                Name = "我的选题",
                Category = "其他",
                PageName = "TopicList",
                Description = "查看已保存的选题",
                IsFree = true,
                Icons =
                {
                    ["emoji"] = "📝",
                    ["color"] = "#FFA000"
                }
            });

            // mcp_server and python_service are the only entries in the 服务 category.
            Register(new FeatureDefinition
            {
                Id = "mcp_server",
                Name = "MCP服务管理",
                Category = "服务",
                PageName = "McpServer",
                Description = "启动MCP服务，开放功能供第三方调用",
                IsFree = true,
                Icons =
                {
                    ["emoji"] = "🔌",
                    ["color"] = "#2E7D32"
                }
            });

            Register(new FeatureDefinition
            {
                Id = "python_service",
                Name = "图表生成服务",
                Category = "服务",
                PageName = "PythonService",
                Description = "本地图表生成服务，可查看运行状态并启动/停止",
                IsFree = true,
                Icons =
                {
                    ["emoji"] = "🐍",
                    ["color"] = "#1565C0"
                }
            });

            // Shares the 其他 category with my_topics. After Initialize alone, GetAllCategories
            // yields seven categories.
            Register(new FeatureDefinition
            {
                Id = "api_settings",
                Name = "API 设置",
                Category = "其他",
                PageName = "ApiSettings",
                Description = "配置 AI Provider 和 API Key",
                IsFree = true,
                Icons =
                {
                    ["emoji"] = "⚙",
                    ["color"] = "#6B7280"
                }
            });
        }

        /// <summary>
        /// 用于存储功能定义的字典
        /// </summary>
        private static readonly Dictionary<string, FeatureDefinition> _features = new Dictionary<string, FeatureDefinition>();

        /// <summary>
        /// 注册功能
        /// </summary>
        /// <param name="feature">功能定义</param>
        public static void Register(FeatureDefinition feature)
        {
            // Assignment through the indexer replaces an entry with the same Id, so the last
            // registration wins and calling Initialize again does not throw. A null Id throws
            // ArgumentNullException, and Id matching is case-sensitive.
            _features[feature.Id] = feature;
        }

        /// <summary>
        /// 导航到指定功能
        /// </summary>
        /// <param name="featureId">功能编号</param>
        /// <returns>是否导航成功</returns>
        public static bool NavigateTo(string featureId)
        {
            // A null featureId throws ArgumentNullException from TryGetValue; an unknown Id
            // returns false without touching any window.
            if (!_features.TryGetValue(featureId, out var feature))
                return false;

            // True means only that the Id was registered; OpenToolWindow returns silently when the
            // PageName has no factory, so a window is not guaranteed.
            WindowManager.OpenToolWindow(feature.PageName, feature.Name);
            return true;
        }

        /// <summary>
        /// 获取功能定义
        /// </summary>
        /// <param name="featureId">功能编号</param>
        /// <returns>功能定义</returns>
        public static FeatureDefinition GetFeature(string featureId)
        {
            // Returns null for an unknown Id, so callers must check the result before use.
            _features.TryGetValue(featureId, out var feature);
            return feature;
        }

        /// <summary>
        /// 获取所有功能
        /// </summary>
        /// <returns>所有功能列表</returns>
        public static IEnumerable<FeatureDefinition> GetAllFeatures()
        {
            // Returns the dictionary's live value collection, in no guaranteed order; calling
            // Register while a caller enumerates it throws InvalidOperationException.
            return _features.Values;
        }

        /// <summary>
        /// 按分类获取功能
        /// </summary>
        /// <param name="category">功能分类</param>
        /// <returns>指定分类的功能列表</returns>
        public static IEnumerable<FeatureDefinition> GetFeaturesByCategory(string category)
        {
            // A deferred iterator: filtering runs only when the result is enumerated, and the
            // category must match exactly with case-sensitive comparison.
            foreach (var f in _features.Values)
                if (f.Category == category)
                    yield return f;
        }

        /// <summary>
        /// 获取所有分类
        /// </summary>
        /// <returns>所有分类列表</returns>
        public static IEnumerable<string> GetAllCategories()
        {
            // The HashSet drops duplicate category names and gives no guaranteed order.
            var categories = new HashSet<string>();
            foreach (var f in _features.Values)
                categories.Add(f.Category);
            return categories;
        }
    }
}
