// 平台后端的作业：登录/退出、用户刷新、积分（余额、预检查、上报）、使用日志、更新检查、平台配置
using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant.Tests;

/// <summary>
/// These tests share the static login token, the Config and Points caches, ApiSettings on disk and
/// the backend's points and config, so each one restores what it changes in finally, for example
/// points back to 0 and the user logged out.
/// </summary>
public class PlatformTests
{
    // LoginWindow.PerformLogin 的同一请求与解析（窗口本身在 Linux 上无法加载）
    private static async Task<ApiResponse> LoginAsync(string password)
    {
        // Posts username and password as JSON with no token and a 30-second timeout; the reply is
        // deserialized case-insensitively into ApiResponse.
        using var response = await HttpClientManager.PostJsonAsync(BackendApiClient.ApiBaseUrl + "user/login",
            new { username = Standin.User, password }, null, TimeSpan.FromSeconds(30));
        return JsonSerializer.Deserialize<ApiResponse>(await response.Content.ReadAsStringAsync(),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    private static async Task<JsonElement> LogInAsync()
    {
        // Data is a nullable JsonElement; its userinfo object carries the token that is saved for
        // later calls.
        var userInfo = (await LoginAsync(Standin.Password)).Data!.Value.GetProperty("userinfo");
        BackendApiClient.SaveToken(userInfo.GetProperty("token").GetString()!);
        return userInfo;
    }

    // 退出登录（UserInfoControl / MainWindow 的 Logout_Click）
    private static void LogOut()
    {
        // The token and both caches are cleared, so cached config or balance cannot leak into the
        // next test.
        BackendApiClient.ClearToken();
        ConfigService.ClearCache();
        PointsService.ClearCache();
    }

    /// <summary>
    /// Reads the backend's test endpoint, which returns all usage logs received so far as one
    /// string.
    /// </summary>
    private static async Task<string> UsageLogsAsync() => await Standin.Http.GetStringAsync(Standin.Url + "/_test/usage_logs");

    [Fact]
    public async Task Login_SavesToken_VerifyRefreshesUser_LogoutClears()
    {
        var wrong = await LoginAsync("wrong-password");
        // A wrong password yields code 0 and the error message rather than an exception.
        Assert.Equal((0, "账号或密码错误"), (wrong.Code, wrong.Msg));

        try
        {
            var userInfo = await LogInAsync();
            Assert.Equal((1, Standin.User), (userInfo.GetProperty("id").GetInt32(), userInfo.GetProperty("username").GetString()));
            Assert.True(BackendApiClient.IsLoggedIn());

            // MainWindow.RefreshUserInfoFromServer
            using var verify = await HttpClientManager.GetAsync(BackendApiClient.ApiBaseUrl + "user/verify",
                BackendApiClient.GetUserToken(), TimeSpan.FromSeconds(5));
            var user = JsonSerializer.Deserialize<JsonElement>(await verify.Content.ReadAsStringAsync()).GetProperty("data").GetProperty("user");
            Assert.Equal(Standin.User, user.GetProperty("username").GetString());
        }
        finally { LogOut(); }

        Assert.False(BackendApiClient.IsLoggedIn());
        // Once logged out, a forced balance fetch throws BackendApiException with code 401 instead
        // of returning a zero balance.
        var ex = await Assert.ThrowsAsync<BackendApiException>(() => PointsService.GetBalanceAsync(true));
        Assert.Equal(401, ex.Code);
    }

    [Fact]
    public async Task Points_UnpaidPreCheckFallsBackToBalance_ModelMultiplierApplied()
    {
        await LogInAsync();
        try
        {
            await Standin.SetPointsAsync(0);
            Assert.Equal(0, (await PointsService.GetBalanceAsync(true)).TotalPoints);
            // With zero points, 1000 tokens cost 1 point; the result carries that need together
            // with the current balance of 0.
            var unpaid = await PointsService.PreCheckPointsAsync(1000);
            Assert.Equal((false, 1, 0), (unpaid.IsEnough, unpaid.PointsNeeded, unpaid.CurrentPoints));

            await Standin.SetPointsAsync(5);
            // The cache is cleared because the balance of 0 was cached above; without this the
            // precheck could still see 0 points.
            PointsService.ClearCache();
            var flash = await PointsService.PreCheckPointsAsync(3000, "deepseek-v4-flash");
            // 3000 tokens on the flash model cost 3 points, which 5 points cover, and no message
            // is set.
            Assert.Equal((true, 3, 5, null), (flash.IsEnough, flash.PointsNeeded, flash.CurrentPoints, flash.Message));
            // pro ×10 → 后端 code 0（积分不足）→ 降级到余额检查
            var pro = await PointsService.PreCheckPointsAsync(3000, "deepseek-v4-pro");
            Assert.Equal((false, 30, 5), (pro.IsEnough, pro.PointsNeeded, pro.CurrentPoints));
        }
        finally { await Standin.SetPointsAsync(0); LogOut(); }
    }

    [Fact]
    public async Task ReportUsage_RaisesPointsChanged_SkippedWithUserKey()
    {
        // The settings are saved before the test changes KeySource, so the original file can be
        // written back in finally.
        var original = ApiSettings.Load();
        var changes = new List<int>();
        Action<int> onChanged = changes.Add;
        PointsService.OnPointsChanged += onChanged;
        await LogInAsync();
        try
        {
            await Standin.SetPointsAsync(5);
            var settings = ApiSettings.Load();
            // A "platform" key source makes ReportUsageAsync charge points.
            settings.KeySource = "platform";
            settings.Save();
            var used = await PointsService.ReportUsageAsync(2000, "ai_paper_review", "测试", "deepseek-v4-flash");
            // 2000 tokens on flash cost 2 points, leaving 5 - 2 = 3, and OnPointsChanged fires
            // once with that 3.
            Assert.Equal((true, 2, 3), (used.Success, used.PointsConsumed, used.RemainingPoints));
            Assert.Equal(new[] { 3 }, changes);
            // 1000 tokens on pro cost 10 points, more than the 3 left, so the report fails with
            // the insufficient-points message.
            var tooMuch = await PointsService.ReportUsageAsync(1000, "ai_paper_review", "测试", "deepseek-v4-pro");
            Assert.Equal((false, "积分不足"), (tooMuch.Success, tooMuch.Message));

            settings.KeySource = "user";
            settings.Save();
            // With the user's own key, usage is not charged: 0 points are consumed, the balance
            // stays 3 and no further change event fires.
            var skipped = await PointsService.ReportUsageAsync(2000, "ai_paper_review");
            Assert.Equal((true, 0), (skipped.Success, skipped.PointsConsumed));
            Assert.Equal(3, (await PointsService.GetBalanceAsync(true)).TotalPoints);
            Assert.Single(changes);
        }
        finally
        {
            PointsService.OnPointsChanged -= onChanged;
            original.Save();
            await Standin.SetPointsAsync(0);
            LogOut();
        }
    }

    [Fact]
    public async Task UsageLogs_PostedOnlyWhenLoggedIn()
    {
        // Logging out first makes sure the guest export is recorded without a token and is never
        // posted.
        LogOut();
        await UsageLogService.RecordMarkdownExportAsync("guest-export.md", 10);
        await LogInAsync();
        try
        {
            await UsageLogService.RecordMarkdownExportAsync("member-export.md", 1200);
            await LoggerService.LogAsync("logger_upload_probe", "已登录时上传");
            // LoggerService uploads in the background, so this polls for up to 50 × 100 ms (5
            // seconds) until the probe shows up in the backend logs.
            for (int i = 0; i < 50 && !(await UsageLogsAsync()).Contains("logger_upload_probe"); i++)
                await Task.Delay(100);
        }
        finally { LogOut(); }

        var logs = await UsageLogsAsync();
        Assert.Contains("member-export.md", logs);
        Assert.Contains("logger_upload_probe", logs);
        Assert.DoesNotContain("guest-export.md", logs);
    }

    [Fact]
    public async Task UpdateCheck_ReportsNoUpdate()
    {
        // Both "already up to date" and a failed check return (false, null), which is why the log
        // file is checked next.
        var (hasUpdate, info) = await UpdateService.CheckForUpdatesAsync();

        Assert.False(hasUpdate);
        Assert.Null(info);
        // 出错时同样返回 (false, null)：以日志区分“已是最新版本”
        using var log = new StreamReader(new FileStream(LoggerService.GetLocalLogPath(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        Assert.Contains("update_check_no_update", await log.ReadToEndAsync());
    }

    [Fact]
    public async Task ConfigService_ReadsPlatformKeysAndValues()
    {
        // Mixes strings, a number and a nested object, so each config getter's conversion is
        // covered.
        var values = new Dictionary<string, object>
        {
            ["deepseek_api_key"] = "sk-platform-ds",
            ["openai_api_key"] = "sk-platform-oa",
            ["azure_openai_endpoint"] = Standin.Url,
            ["azure_openai_api_key"] = "az-platform",
            ["azure_openai_deployment"] = "paper-gpt",
            ["ai_max_tokens"] = 2048,
            ["paper_template_thesis"] = new { name = "学位论文", sections = new[] { "摘要", "引言" } }
        };
        await Standin.SetConfigAsync(values);
        try
        {
            await ConfigService.InitializeAsync();
            Assert.Equal("sk-platform-ds", await ConfigService.GetDeepSeekApiKeyAsync());
            Assert.Equal("sk-platform-oa", await ConfigService.GetOpenAiApiKeyAsync());
            // The API version is not among the configured values, so the tuple's last item comes
            // from ConfigService's own default.
            Assert.Equal(("az-platform", Standin.Url, "paper-gpt", "2024-02-15-preview"), await ConfigService.GetAzureOpenAiConfigAsync());
            Assert.Equal(2048, await ConfigService.GetConfigValueAsync("ai_max_tokens", 4000));
            // A key the platform does not send falls back to the default that was passed in.
            Assert.Equal("deepseek-v4-flash", await ConfigService.GetConfigValueAsync("ai_model_default", "deepseek-v4-flash"));
            var template = await ConfigService.GetPaperTemplateAsync("thesis");
            Assert.Equal("学位论文", template["name"]);
            // The nested sections array comes back as a JSON string and has to be deserialized
            // again.
            Assert.Equal(new[] { "摘要", "引言" }, JsonSerializer.Deserialize<string[]>((string)template["sections"]));
        }
        finally
        {
            // 其他测试依赖“默认无平台 LLM Key”
            await Standin.SetConfigAsync(values.ToDictionary(kv => kv.Key, _ => (object)""));
            // The cache is dropped after the values are blanked, so the old keys are not served
            // from memory.
            ConfigService.ClearCache();
        }
    }
}
