using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using AcademicPaperAssistant.Services.ChartService;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Tests;

public class ChartTests
{
    /// <summary>
    /// This is a process-wide instance, so a ServiceUrl set here stays in force for later tests;
    /// that is why the last test puts Standin.Url back.
    /// </summary>
    private static readonly PythonChartService Service = PythonChartService.Instance;

    /// <summary>LLM 回复的绘图代码：只用标准库写出 output.png，宽 = 行数，高 = 最大得分</summary>
    internal static string PythonReply(string readRows) => $$"""
        ```python
        import csv, io, struct, zlib
        {{readRows}}
        w, h = len(rows), max(int(r['score']) for r in rows)
        def chunk(t, d): return struct.pack('>I', len(d)) + t + d + struct.pack('>I', zlib.crc32(t + d))
        raw = b''.join(b'\x00' + bytes([40, 90, 200] * w) for _ in range(h))
        open('output.png', 'wb').write(b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', w, h, 8, 2, 0, 0, 0)) + chunk(b'IDAT', zlib.compress(raw)) + chunk(b'IEND', b''))
        ```
        """;

    private const string Raising = "```python\nraise ValueError('列 score 不存在')\n```";

    /// <summary>
    /// Must run before any reply is queued; otherwise replies left over from another test would be
    /// used first.
    /// </summary>
    internal static async Task UseChartStandinAsync()
    {
        Standin.UseLlm();
        await Standin.ClearRepliesAsync();
        Service.ServiceUrl = Standin.Url;
    }

    /// <summary>
    /// A PNG starts with an 8-byte signature, then the IHDR chunk's 4-byte length and 4-byte type;
    /// width and height follow as big-endian 32-bit values at offsets 16 (8+4+4) and 20.
    /// </summary>
    internal static (int Width, int Height) PngSize(string path)
    {
        var png = File.ReadAllBytes(path);
        return (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    /// <summary>
    /// The CSV has 3 rows with a top score of 42, so a chart actually built from the uploaded data
    /// must measure 3 × 42.
    /// </summary>
    [Fact]
    public async Task LocalChart_FromUploadedCsv_ReturnsChartOfTheData()
    {
        await UseChartStandinAsync();
        await Service.InitializeAsync(new Progress<string>());
        Assert.True(Service.IsRunning);
        var csv = Path.Combine(Standin.NewDir(), "scores.csv");
        File.WriteAllText(csv, "group,score\nA,12\nB,42\nC,30\n");
        var serverPath = await Service.UploadDataFileAsync(csv);
        // 附带数据文件时按数据图处理，不再请 LLM 分类：排队的只有绘图代码
        await Standin.QueueReplyAsync(PythonReply($"rows = list(csv.DictReader(open(r'{serverPath}', encoding='utf-8')))"));

        var result = await new ChartGenerationService(Service).GenerateFromConversationAsync(new ConversationRequest
        {
            DataFileServerPath = serverPath,
            DataFileName = "scores.csv",
            History = { new ChatTurn { Content = "用柱状图对比各组得分" } }
        });

        Assert.True(result.Success);
        Assert.Equal("scientific", result.ChartType);
        // Width 3 comes from the three CSV rows and height 42 from the largest score, which shows
        // the code read the uploaded file.
        Assert.Equal((3, 42), PngSize(result.ImagePath));

        // 服务不是本程序启动的：停止时告知用户，状态仍为运行中
        var stop = await Assert.ThrowsAsync<InvalidOperationException>(Service.StopAsync);
        Assert.Contains("不是由本程序启动", stop.Message);
        Assert.True(Service.IsRunning);
    }

    /// <summary>
    /// Without a data file, one conversation uses two replies: first a chart-type classification,
    /// then the plotting code.
    /// </summary>
    [Fact]
    public async Task LocalChart_ClassifiesRequest_AndFailingCodeGivesErrorResult()
    {
        await UseChartStandinAsync();
        var charts = new ChartGenerationService(Service);
        var request = new ConversationRequest { History = { new ChatTurn { Content = "画一张得分对比图" } } };

        // Queue order matters: "scientific" is used for the classification and Raising for the
        // code, so the failed result still reports the scientific type.
        await Standin.QueueReplyAsync("scientific");
        await Standin.QueueReplyAsync(Raising);
        var failed = await charts.GenerateFromConversationAsync(request);
        Assert.Equal(("scientific", false, ""), (failed.ChartType, failed.Success, failed.ImagePath));

        // Only the classification reply is queued: a "diagram" answer is expected to redirect to
        // another feature without asking the LLM for code.
        await Standin.QueueReplyAsync("diagram");
        var redirect = await charts.GenerateFromConversationAsync(request);
        Assert.Equal((true, "diagram_generation"), (redirect.NeedsRedirect, redirect.RedirectFeatureId));

        await Standin.QueueReplyAsync(Raising);
        // The MCP tool uses the Raising reply, so the Python error has to come back as an
        // unsuccessful tool result.
        var mcp = await new DiagramGenerationService().ExecuteAsync("各组得分柱状图", "bar");
        Assert.False(mcp.Success);
    }

    [Fact]
    public async Task McpDiagramGeneration_ReturnsImagePath()
    {
        await UseChartStandinAsync();
        // Two hard-coded rows with scores 7 and 5 give a 2 × 7 image.
        await Standin.QueueReplyAsync(PythonReply("rows = [{'score': 7}, {'score': 5}]"));

        var result = await new DiagramGenerationService().ExecuteAsync("各组得分柱状图", "bar");

        Assert.True(result.Success, result.Message);
        // The tool's Data is read through its JSON form by property name, as an MCP client would
        // see it.
        var imageUrl = JsonSerializer.SerializeToElement(result.Data).GetProperty("imageUrl").GetString()!;
        Assert.Equal((2, 7), PngSize(imageUrl));
    }

    [Fact]
    public async Task ChartService_StartsConfiguredProgram_AndStopsIt_OrReportsItsError()
    {
        // Binding to port 0 lets the OS pick a free loopback port; the listener is then stopped so
        // the script can bind the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // A minimal HTTP server that answers 200 only on /health and takes its port from the first
        // argument; it is enough for the service's readiness check.
        var script = Path.Combine(Standin.NewDir(), "chart_service.py");
        File.WriteAllText(script, """
            import http.server, sys
            class H(http.server.BaseHTTPRequestHandler):
                def do_GET(self): self.send_response(200 if self.path == '/health' else 404); self.end_headers()
            http.server.HTTPServer(('127.0.0.1', int(sys.argv[1])), H).serve_forever()
            """);
        Service.ServiceUrl = $"http://127.0.0.1:{port}";
        var statuses = new List<PythonServiceStatus>();
        // OnStatusChanged is static, so the handler is kept in a variable and removed in finally
        // to keep it from collecting statuses in other tests.
        Action<PythonServiceStatus> record = statuses.Add;
        PythonChartService.OnStatusChanged += record;
        try
        {
            // The service launches this command line. The full status sequence below shows it went
            // through Starting to Running and then Stopped.
            Environment.SetEnvironmentVariable(PythonChartService.CommandVariable, $"python3 \"{script}\" {port}");
            await Service.InitializeAsync(new Progress<string>());
            Assert.True(Service.IsRunning);
            await Service.StopAsync();
            Assert.Equal(new[] { PythonServiceStatus.Starting, PythonServiceStatus.Running, PythonServiceStatus.Stopped }, statuses);
            // Once stopped, nothing listens on the port, so the health request fails with a
            // connection error instead of returning a status code.
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => Standin.Http.GetAsync(Service.ServiceUrl + "/health"));

            // This command exits at once with Python's ModuleNotFoundError. The test expects that
            // stderr text in the exception message and the status set to Error.
            Environment.SetEnvironmentVariable(PythonChartService.CommandVariable, "python3 -c \"import uvicorn_not_installed\"");
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Service.InitializeAsync(new Progress<string>()));
            Assert.Contains("No module named", error.Message);
            Assert.Equal(PythonServiceStatus.Error, Service.Status);
        }
        finally
        {
            PythonChartService.OnStatusChanged -= record;
            Environment.SetEnvironmentVariable(PythonChartService.CommandVariable, null);
            Service.ServiceUrl = Standin.Url;
        }
    }
}
