// 学校格式模板目录替身：代替平台后端的 format_template/list 与 format_template/detail（FormatTemplateService 调用）。
// 模板来自同目录的 format_templates.json（每项：id、name、category、description、template = FormatTemplateExport）。
using System.Text.Json.Nodes;

namespace Standins;

/// <summary>
/// Rereads format_templates.json on every request; detail answers with a copy of the entry's
/// template.
/// </summary>
public static class FormatTemplates
{
    public static void MapFormatTemplates(this WebApplication app)
    {
        var file = Path.Combine(AppContext.BaseDirectory, "format_templates.json");
        JsonArray Load() => JsonNode.Parse(File.ReadAllText(file))!.AsArray();

        app.MapGet("/api/format_template/list", () => Platform.Ok(Load().Select(t => new
        {
            id = t!["id"]!.GetValue<int>(),
            name = t["name"]?.GetValue<string>(),
            category = t["category"]?.GetValue<string>(),
            description = t["description"]?.GetValue<string>()
        }).ToList()));

        app.MapGet("/api/format_template/detail", (int id) =>
            Load().FirstOrDefault(t => t!["id"]!.GetValue<int>() == id)?["template"] is JsonNode template
                ? Platform.Ok(template.DeepClone())
                : Platform.Fail(0, "模板不存在"));
    }
}
