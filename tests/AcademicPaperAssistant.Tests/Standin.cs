// 测试辅助：在 127.0.0.1 的空闲端口启动替身服务（stubs/Standins），
// 并在任何程序代码运行前把程序指向它（ZENTEVEL_API_BASE、ZENTEVEL_OUTSIDE_BASE），
// 本地数据目录（%LOCALAPPDATA% → XDG_DATA_HOME）放在临时目录。
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AcademicPaperAssistant.Tests;

/// <summary>
/// Holds process-wide test state: one stub host, its base Url, the temp DataDir and an HttpClient
/// for the stub's /_test control endpoints. The reply queue, points, config and environment
/// variables are shared by every test. The assembly attribute above turns off test parallelization,
/// so queued replies are consumed by the test that queued them.
/// </summary>
public static class Standin
{
    /// <summary>
    /// Passed to the stub host as Standin:User and Standin:Password configuration when it starts.
    /// </summary>
    public const string User = "demo";
    public const string Password = "demo123";

    public static string Url { get; private set; } = "";
    public static string DataDir { get; private set; } = "";
    public static HttpClient Http { get; } = new();
    private static WebApplication? _app;

    /// <summary>
    /// Runs once when the test assembly loads, before any test code, so the environment variables
    /// are set before program code reads them.
    /// </summary>
    [ModuleInitializer]
    internal static void Start()
    {
        // A GUID-named folder keeps each run's local data apart from earlier runs.
        DataDir = Path.Combine(Path.GetTempPath(), "apa-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataDir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);

        // Port 0 lets the OS pick a free port; the real bound address is read back from the server
        // after it starts.
        _app = Standins.StandinHost.Build(new[]
        {
            "--urls", "http://127.0.0.1:0",
            "--Standin:User=" + User, "--Standin:Password=" + Password
        });
        // A module initializer cannot be async, so startup blocks until the host is listening.
        _app.StartAsync().GetAwaiter().GetResult();
        // Dropping the trailing slash lets callers append paths such as /_test/replies or /v1.
        Url = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/');

        Environment.SetEnvironmentVariable("ZENTEVEL_API_BASE", Url + "/");
        Environment.SetEnvironmentVariable("ZENTEVEL_OUTSIDE_BASE", Url);
    }

    /// <summary>排队一条 LLM 回复</summary>
    public static async Task QueueReplyAsync(string content)
        => (await Http.PostAsJsonAsync(Url + "/_test/replies", new { content })).EnsureSuccessStatusCode();

    public static async Task ClearRepliesAsync()
        => (await Http.DeleteAsync(Url + "/_test/replies")).EnsureSuccessStatusCode();

    /// <summary>设置平台积分（替身默认未付费：0 分）</summary>
    public static async Task SetPointsAsync(int totalPoints)
        => (await Http.PostAsJsonAsync(Url + "/_test/points", new { total_points = totalPoints })).EnsureSuccessStatusCode();

    /// <summary>设置平台配置项（config/list）</summary>
    public static async Task SetConfigAsync(Dictionary<string, object> values)
        => (await Http.PostAsJsonAsync(Url + "/_test/config", values)).EnsureSuccessStatusCode();

    /// <summary>
    /// 用户自有 Key 模式，指向 LLM 替身：写入 api_settings.json 并注册默认 Provider（与 App 启动时相同）
    /// </summary>
    public static void UseLlm()
    {
        // Settings are loaded, changed and saved. A provider with the same URL, empty key and
        // model is then registered as default, so AiProviderFactory.Default reaches the stub.
        // Tests that switch providers call this again afterwards to restore it.
        var settings = ApiSettings.Load();
        settings.KeySource = "user";
        settings.DefaultProvider = "CustomOpenAI";
        settings.CustomApiUrl = Url + "/v1";
        settings.CustomModelName = "local-model";
        settings.CustomApiKey = "";
        settings.Save();
        AiProviderFactory.Register(new CustomOpenAiProvider(settings.CustomApiUrl, settings.CustomApiKey, settings.CustomModelName), isDefault: true);
    }

    /// <summary>测试用临时目录</summary>
    public static string NewDir()
    {
        // Each folder sits under DataDir with its own GUID, so files from different tests never
        // share a path.
        var dir = Path.Combine(DataDir, "work-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
