/*
 * Fetches the list of cloud format templates, and single templates, from the backend through
 * BackendApiClient. List items are mapped field by field, and a template's data is passed as JSON
 * text to SpecificationParseService.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 学校格式模板云端目录（平台后端 format_template/list、format_template/detail）
    /// </summary>
    public static class FormatTemplateService
    {
        /// <summary>模板列表；平台出错时抛出（页面改列本地 Specifications）</summary>
        public static async Task<List<FormatTemplateSummary>> GetTemplateListAsync()
        {
            var data = await BackendApiClient.GetRawAsync("format_template/list");
            // Null or non-array data gives an empty list; backend errors still propagate.
            if (data is not { ValueKind: JsonValueKind.Array } list) return new List<FormatTemplateSummary>();
            // Each item needs an integer id, or GetProperty throws. Other fields become empty
            // strings when missing or not strings.
            return list.EnumerateArray().Select(t => new FormatTemplateSummary
            {
                Id = t.GetProperty("id").GetInt32(),
                Name = Text(t, "name"),
                Category = Text(t, "category"),
                Description = Text(t, "description")
            }).ToList();
        }

        /// <summary>一个模板（FormatTemplateExport）；平台无数据或数据无效时返回 null</summary>
        public static async Task<FormatTemplateExport?> GetTemplateAsync(int templateId)
        {
            var data = await BackendApiClient.GetRawAsync($"format_template/detail?id={templateId}");
            // Null data returns null without parsing; otherwise the whole data element is
            // re-serialized and handed to the parser.
            return data == null ? null : SpecificationParseService.DeserializeTemplateFromJson(data.Value.GetRawText());
        }

        private static string Text(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    }

    /// <summary>云端模板列表项</summary>
    public class FormatTemplateSummary
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string Description { get; set; } = "";
    }
}
