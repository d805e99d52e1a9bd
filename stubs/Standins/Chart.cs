// 本地图表服务替身：代替 PythonChartService.ServiceUrl 指向的 Python 图表服务（FastAPI + figrecipe，此处无法获得）。
// 小型可用替身：上传的数据文件保存在本机临时目录；/execute 在新建的工作目录里用 python3 运行发来的代码，
// 返回代码写出的 .png/.svg 文件的绝对路径，失败时返回 stderr；draw.io 渲染答复为不可用。
using System.Diagnostics;

namespace Standins;

/// <summary>
/// Each upload and run gets its own GUID folder under a per-process temp root. /execute reads
/// stdout while awaiting stderr, so neither pipe fills and stalls python3. A run succeeds on exit
/// code zero with at least one .png or .svg, taking the alphabetically first of each.
/// </summary>
public static class Chart
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "standin-chart-" + Environment.ProcessId);

    public static void MapChart(this WebApplication app)
    {
        app.MapGet("/health", () => Results.Json(new { status = "ok" }));

        app.MapPost("/upload", async (HttpRequest r) =>
        {
            var file = r.HasFormContentType ? (await r.ReadFormAsync()).Files["file"] : null;
            if (file == null)
                return Results.Json(new { success = false, error_message = "缺少上传文件 file" });
            var path = Path.Combine(NewDir("uploads"), Path.GetFileName(file.FileName));
            await using (var stream = File.Create(path)) await file.CopyToAsync(stream);
            return Results.Json(new { success = true, file_name = file.FileName, server_path = path });
        });

        app.MapPost("/execute", async (HttpRequest r) =>
        {
            var code = (await Platform.ReadJson(r))?["code"]?.GetValue<string>() ?? "";
            var dir = NewDir("runs");
            await File.WriteAllTextAsync(Path.Combine(dir, "chart.py"), code);
            var psi = new ProcessStartInfo("python3", "chart.py") { WorkingDirectory = dir, RedirectStandardError = true, RedirectStandardOutput = true };
            using var process = Process.Start(psi)!;
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = await process.StandardError.ReadToEndAsync();
            await stdout;
            await process.WaitForExitAsync();
            string Find(string ext) => Directory.GetFiles(dir, "*" + ext, SearchOption.AllDirectories).OrderBy(f => f).FirstOrDefault() ?? "";
            var (png, svg) = (Find(".png"), Find(".svg"));
            if (process.ExitCode != 0 || png == "" && svg == "")
                return Results.Json(new { success = false, error_message = process.ExitCode != 0 ? stderr : "代码未生成图片文件" });
            return Results.Json(new { success = true, image_path = png, svg_path = svg, format = png != "" ? "png" : "svg" });
        });

        app.MapPost("/render/drawio", () => Results.Json(new { success = false, error_message = "本地图表服务不提供 draw.io 渲染" }));
    }

    private static string NewDir(string kind)
    {
        var dir = Path.Combine(Root, kind, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
