/*
 * Drives a local HTTP chart service through one shared singleton. InitializeAsync checks GET
 * /health and, when nothing answers, runs the shell command from an environment variable and polls
 * health until it answers, the process exits, or about a minute passes. Status changes made here
 * go through SetStatus, which also raises the static OnStatusChanged event, and failures raised
 * here go through Fail, which sets Error before throwing. Upload, code execution and draw.io
 * rendering all post through PostAsync and read snake_case JSON, without checking Status first.
 * StopAsync kills only a process this instance started and is still running.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace AcademicPaperAssistant.Services.ChartService;

/// <summary>
/// 本地 Python 图表服务客户端（FastAPI：/health、/upload、/execute、/render/drawio）。
/// 服务未响应时，用环境变量 ZENTEVEL_CHART_SERVICE_CMD 给出的命令启动服务程序，并等待其就绪。
/// </summary>
public class PythonChartService
{
    public const string CommandVariable = "ZENTEVEL_CHART_SERVICE_CMD";
    /// <summary>
    /// SnakeCaseLower maps a property such as ServerPath to the response key server_path.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    /// <summary>
    /// This timeout bounds every post; health checks set their own two-second token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static PythonChartService Instance { get; } = new();
    public static event Action<PythonServiceStatus>? OnStatusChanged;

    private Process? _process;

    public PythonServiceStatus Status { get; private set; } = PythonServiceStatus.Stopped;
    public bool IsRunning => Status == PythonServiceStatus.Running;

    /// <summary>图表服务地址（默认本机）</summary>
    public string ServiceUrl { get; set; } = "http://127.0.0.1:8766";

    /// <summary>
    /// 连接图表服务；未响应时启动服务程序并等待 GET /health 就绪，失败则置为 Error 并抛出异常
    /// </summary>
    public async Task InitializeAsync(IProgress<string> progress)
    {
        SetStatus(PythonServiceStatus.Starting);
        progress.Report($"正在连接图表服务 {ServiceUrl} ...");
        if (await IsHealthyAsync())
        {
            SetStatus(PythonServiceStatus.Running);
            progress.Report("图表服务已就绪");
            return;
        }

        var command = Environment.GetEnvironmentVariable(CommandVariable);
        // Fail always throws, so a missing command ends the call here with status Error, and
        // command is non-null from here on.
        if (string.IsNullOrWhiteSpace(command))
            Fail($"图表服务未响应（{ServiceUrl}），且未设置启动命令（环境变量 {CommandVariable}）");

        var output = new System.Text.StringBuilder();
        // A process still alive from an earlier call is reused, not started twice; its lines then
        // go to the earlier call's progress and buffer, so output stays empty for this call.
        if (_process == null || _process.HasExited)
        {
            progress.Report($"正在启动图表服务: {command}");
            _process = StartProcess(command, line =>
            {
                // Lines from stdout and stderr arrive on different threads, so the shared buffer
                // is locked.
                lock (output) output.AppendLine(line);
                progress.Report(line);
            });
        }

        // Local copy so the exit check and the error message still use this process after _process
        // is set to null.
        var process = _process;
        // 120 polls of 500 ms give about 60 seconds before the timeout failure.
        for (int i = 1; i <= 120; i++)
        {
            await Task.Delay(500);
            if (await IsHealthyAsync())
            {
                SetStatus(PythonServiceStatus.Running);
                progress.Report("图表服务已就绪");
                return;
            }
            // Health is tested first, so a service that answered before exiting still counts as
            // ready.
            if (process.HasExited)
            {
                // The parameterless wait after exit lets the redirected readers finish, so the
                // buffer holds the last lines before they are quoted.
                process.WaitForExit();
                _process = null;
                Fail($"图表服务进程已退出（代码 {process.ExitCode}）: {output.ToString().Trim()}");
            }
            // Every fourth poll is two seconds apart; i / 2 gives seconds, e.g. i = 8 reports 4s.
            if (i % 4 == 0) progress.Report($"等待图表服务就绪... ({i / 2}s)");
        }
        Fail("图表服务启动超时，请查看运行日志");
    }

    private Process StartProcess(string command, Action<string> onLine)
    {
        // The command runs through cmd /c or sh -c, so one string may hold arguments, quoting or
        // pipes.
        var windows = OperatingSystem.IsWindows();
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(windows ? "cmd.exe" : "/bin/sh")
            {
                ArgumentList = { windows ? "/c" : "-c", command },
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };
        // Empty lines and the null that ends each stream are dropped.
        process.OutputDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) onLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) onLine(e.Data); };
        // On a start failure Fail sets Error and throws with the reason, so no unstarted process
        // is returned.
        try { process.Start(); }
        catch (Exception ex) { Fail($"无法启动图表服务: {ex.Message}"); }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>停止由本程序启动的图表服务</summary>
    public async Task StopAsync()
    {
        // own is true only for a process this instance started that is still running.
        var own = _process != null && !_process.HasExited;
        if (own)
        {
            // The started process is the shell, so the whole tree is killed to stop the server it
            // launched.
            _process!.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process?.Dispose();
        _process = null;
        // 不是本程序启动的服务：状态以健康检查为准，并告知用户
        if (!own && await IsHealthyAsync())
        {
            // A healthy service this instance did not start is left Running and the call throws
            // instead of reporting Stopped.
            SetStatus(PythonServiceStatus.Running);
            throw new InvalidOperationException($"图表服务（{ServiceUrl}）不是由本程序启动的，请在启动它的地方停止");
        }
        SetStatus(PythonServiceStatus.Stopped);
    }

    /// <summary>上传数据文件，返回服务端绝对路径（供生成的代码读取）</summary>
    public async Task<string> UploadDataFileAsync(string localPath)
    {
        using var form = new MultipartFormDataContent();
        form.Add(new ByteArrayContent(await File.ReadAllBytesAsync(localPath)), "file", Path.GetFileName(localPath));
        // The default token means only the HttpClient timeout bounds an upload.
        var result = await PostAsync<UploadResult>("/upload", form, default);
        // A 2xx reply can still carry Success false, which becomes an exception here.
        if (!result.Success)
            throw new InvalidOperationException($"上传失败: {result.ErrorMessage}");
        return result.ServerPath;
    }

    /// <summary>执行绘图代码，返回生成的图片路径</summary>
    public Task<RenderResult> ExecutePythonCodeAsync(string code, CancellationToken ct = default)
        => PostAsync<RenderResult>("/execute", JsonContent.Create(new { code }), ct);

    /// <summary>渲染 draw.io XML</summary>
    public Task<RenderResult> RenderDrawIoXmlAsync(string xml, string format, CancellationToken ct = default)
        => PostAsync<RenderResult>("/render/drawio", JsonContent.Create(new { xml, format }), ct);

    private async Task<T> PostAsync<T>(string route, HttpContent content, CancellationToken ct)
    {
        using var response = await Http.PostAsync(ServiceUrl.TrimEnd('/') + route, content, ct);
        // A non-2xx status throws HttpRequestException before any body is read; a JSON null body
        // throws InvalidOperationException below.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct)
               ?? throw new InvalidOperationException("图表服务返回为空");
    }

    private async Task<bool> IsHealthyAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // The two-second token keeps each poll short even though the shared client allows five
            // minutes.
            using var response = await Http.GetAsync(ServiceUrl.TrimEnd('/') + "/health", cts.Token);
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            // Refused connections, timeouts and any other error all count as not healthy rather
            // than escaping.
            return false;
        }
    }

    private void SetStatus(PythonServiceStatus status)
    {
        Status = status;
        // Handlers run synchronously on the caller's thread before the method continues.
        OnStatusChanged?.Invoke(status);
    }

    /// <summary>
    /// DoesNotReturn lets the compiler treat code after a Fail call as unreachable, which is what
    /// makes command non-null after its check.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    private void Fail(string message)
    {
        SetStatus(PythonServiceStatus.Error);
        throw new InvalidOperationException(message);
    }
}
