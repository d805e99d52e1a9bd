/*
 * Routes tool calls by name to feature services through one static dictionary shared by all
 * callers. Initialize fills it with twelve names, each paired with a FeatureServiceExecutor whose
 * feature id equals the name, so it must run before CallAsync or every call reports the tool as
 * not found. For each call, the executor creates a fresh service, turns the named parameters into
 * positional arguments, and copies Success, Message and Data from the service's result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant.Services.MCP.Tools
{
    public static class ToolRegistry
    {
        private static readonly Dictionary<string, IToolExecutor> _tools = new();

        public static void Register(string name, IToolExecutor executor)
        {
            // Indexer assignment lets a duplicate name replace the earlier executor instead of
            // throwing.
            _tools[name] = executor;
        }

        public static async Task<ToolCallResult> CallAsync(string toolName, Dictionary<string, object> parameters)
        {
            if (_tools.TryGetValue(toolName, out var executor))
            {
                return await executor.ExecuteAsync(parameters);
            }
            // An unknown name returns a failed result rather than throwing.
            return new ToolCallResult { Success = false, Message = $"工具未找到: {toolName}" };
        }

        public static IEnumerable<string> GetAllToolNames()
        {
            return _tools.Keys;
        }

        public static void Initialize()
        {
            Register("ai_topic_selection", new FeatureServiceExecutor("ai_topic_selection"));
            Register("diagram_generation", new FeatureServiceExecutor("diagram_generation"));
            Register("ai_humanizer", new FeatureServiceExecutor("ai_humanizer"));
            Register("markdown_to_word", new FeatureServiceExecutor("markdown_to_word"));
            Register("paper_review", new FeatureServiceExecutor("paper_review"));
            Register("academic_review", new FeatureServiceExecutor("academic_review"));
            Register("word_translation", new FeatureServiceExecutor("word_translation"));
            Register("word_format", new FeatureServiceExecutor("word_format"));
            Register("math_formula", new FeatureServiceExecutor("math_formula"));
            Register("table_convert", new FeatureServiceExecutor("table_convert"));
            Register("citation_search", new FeatureServiceExecutor("citation_search"));
            Register("citation_intelligent", new FeatureServiceExecutor("citation_intelligent"));
        }
    }

    public class FeatureServiceExecutor : IToolExecutor
    {
        private readonly string _featureId;

        public FeatureServiceExecutor(string featureId)
        {
            _featureId = featureId;
        }

        public async Task<ToolCallResult> ExecuteAsync(Dictionary<string, object> parameters)
        {
            // A new service instance is created on every call, so no service state carries over
            // between calls.
            var service = FeatureServiceFactory.CreateService(_featureId);
            if (service == null)
            {
                return new ToolCallResult { Success = false, Message = $"未找到服务: {_featureId}" };
            }

            // 服务按位置取参数：按工具 schema 的顺序排列，中间缺省的位置传 null，末尾缺省的交给服务默认值
            var schema = McpConstants.ToolParameterSchemas.GetValueOrDefault(_featureId);
            // Example: schema [a, b, c] with parameters a and c gives FindLastIndex 2, Take(3),
            // args [a, null, c]. With only a, args is [a]. With no schema names present, index -1
            // gives an empty array. Without a schema, values go in the dictionary's own
            // enumeration order.
            var args = schema == null ? parameters.Values.ToArray()
                : schema.Take(schema.FindLastIndex(s => parameters.ContainsKey(s.Name)) + 1).Select(s => parameters.GetValueOrDefault(s.Name)).ToArray();
            var result = await service.ExecuteAsync(args);
            
            return new ToolCallResult
            {
                Success = result.Success,
                Message = result.Message,
                Data = result.Data
            };
        }
    }
}
