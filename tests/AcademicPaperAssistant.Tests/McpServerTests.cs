/*
 * Runs the singleton MCP server on its default loopback port and talks to it with JSON-RPC 2.0
 * over HTTP POST. RpcAsync wraps each request in a fresh envelope, checks that the reply is JSON
 * and parses it. CallToolAsync unwraps a tools/call result a second time, because the first
 * content item carries the tool's own JSON as text. The first test goes through initialize,
 * notifications, tool listing and calls, error codes, resources and prompts, then checks that
 * stopping raises the right events and frees the port. The second test checks that tools write
 * their output to the given outputPath. Each test starts the server after ToolRegistry.Initialize
 * and stops it in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Helpers;
using AcademicPaperAssistant.Services.MCP;
using AcademicPaperAssistant.Services.MCP.Tools;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Tests;

public class McpServerTests
{
    /// <summary>
    /// Uses the IP address form; the initialize call goes through the localhost form instead, so
    /// both host names are exercised against the same port.
    /// </summary>
    private static readonly string Endpoint = $"http://127.0.0.1:{McpConstants.DefaultPort}/mcp";
    /// <summary>
    /// Static counter shared by all requests in the class; it is pre-incremented, so the first id
    /// is 1.
    /// </summary>
    private static int _nextId;

    private static async Task<HttpResponseMessage> PostAsync(string body, string url) =>
        await Standin.Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));

    /// <summary>发送一条 JSON-RPC 请求，返回整个响应</summary>
    private static async Task<JsonElement> RpcAsync(string method, object? @params = null, string? url = null)
    {
        // An omitted @params is serialized as "params": null, because System.Text.Json writes null
        // members by default, so the server must accept a null params value.
        var body = JsonSerializer.Serialize(new { jsonrpc = "2.0", id = ++_nextId, method, @params });
        var response = await PostAsync(body, url ?? Endpoint);
        // Every RPC reply must be labelled application/json, including error replies.
        Assert.Equal("application/json", response.Content.Headers.ContentType?.MediaType);
        return JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync());
    }

    /// <summary>tools/call：返回 isError 与内容中的 ToolCallResult</summary>
    private static async Task<(bool IsError, JsonElement Call)> CallToolAsync(string name, object arguments)
    {
        var result = (await RpcAsync("tools/call", new { name, arguments })).GetProperty("result");
        // The tool result is the text of the first content item, which is itself serialized JSON
        // and is parsed again on the next line.
        var text = result.GetProperty("content")[0].GetProperty("text").GetString()!;
        return (result.GetProperty("isError").GetBoolean(), JsonSerializer.Deserialize<JsonElement>(text));
    }

    [Fact]
    public async Task Server_AnswersMcpOverHttp_AndFreesPortOnStop()
    {
        // Tools must be registered before the server starts, or tools/list and ToolsCount would
        // come back empty.
        ToolRegistry.Initialize(); // 与 App 启动时相同
        var statuses = new List<ServerStatus>();
        // The handler is kept in a variable so the same delegate can be unsubscribed in finally.
        Action<ServerStatus> onStatus = statuses.Add;
        McpServerService.OnStatusChanged += onStatus;
        var server = McpServerService.Instance;
        try
        {
            await server.StartServiceAsync();
            Assert.Equal(ServerStatus.Running, server.Status);

            // initialize（经 localhost 前缀）与通知
            var init = (await RpcAsync("initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "test", version = "1" } },
                $"http://localhost:{McpConstants.DefaultPort}/mcp")).GetProperty("result");
            Assert.Equal("zentevel", init.GetProperty("serverInfo").GetProperty("name").GetString());
            foreach (var cap in new[] { "tools", "resources", "prompts" })
                Assert.True(init.GetProperty("capabilities").TryGetProperty(cap, out _), cap);
            // Posted raw because a notification has no id; the server answers 202 Accepted with no
            // JSON-RPC body.
            var notified = await PostAsync("""{"jsonrpc":"2.0","method":"notifications/initialized"}""", Endpoint);
            Assert.Equal(HttpStatusCode.Accepted, notified.StatusCode);

            // tools/list：十二个工具及其 schema
            var tools = (await RpcAsync("tools/list")).GetProperty("result").GetProperty("tools").EnumerateArray().ToList();
            // Twelve tools are expected; the status resource reports the same count further down.
            Assert.Equal(12, tools.Count);
            var table = tools.Single(t => t.GetProperty("name").GetString() == "table_convert").GetProperty("inputSchema");
            Assert.Equal("object", table.GetProperty("type").GetString());
            // styleIndex is declared as "number" in the schema, not "integer".
            Assert.Equal("number", table.GetProperty("properties").GetProperty("styleIndex").GetProperty("type").GetString());
            Assert.Equal(new[] { "markdownTable" }, table.GetProperty("required").EnumerateArray().Select(e => e.GetString()));

            // tools/call：参数顺序与 schema 不同
            var output = Path.Combine(Standin.NewDir(), "mcp-table.docx");
            // The arguments are sent in a different order from the schema, so they must be bound
            // by name; styleIndex 2 must map to entry 2 of GetAllStyles.
            var (isError, call) = await CallToolAsync("table_convert", new
            {
                styleIndex = 2,
                outputPath = output,
                markdownTable = "| 方法 | 准确率 |\n| --- | --- |\n| 基线 | 0.81 |"
            });
            Assert.False(isError, call.ToString());
            var data = call.GetProperty("Data");
            Assert.Equal(output, data.GetProperty("OutputPath").GetString());
            Assert.Equal(TableConvertStyleHelper.GetAllStyles()[2].Name, data.GetProperty("Style").GetString());
            using (var doc = WordprocessingDocument.Open(output, false))
                Assert.Equal("基线", doc.MainDocumentPart!.Document.Body!.Descendants<W.TableRow>().ElementAt(1).Elements<W.TableCell>().First().InnerText);

            // 缺少必需参数、未知工具 → isError 结果
            var (missingError, missingCall) = await CallToolAsync("table_convert", new { outputPath = output });
            // A missing required argument comes back as a tool result with isError set, not as a
            // JSON-RPC error, and its message names the missing parameter.
            Assert.True(missingError);
            Assert.Contains("markdownTable", missingCall.GetProperty("Message").GetString());
            // An unknown tool name is likewise reported through isError.
            Assert.True((await CallToolAsync("no_such_tool", new { })).IsError);

            // 未知方法、坏参数、坏 JSON → JSON-RPC 错误
            Assert.Equal(-32601, (await RpcAsync("tools/unknown")).GetProperty("error").GetProperty("code").GetInt32());
            // An unknown resource URI is reported as invalid params (-32602), not as method not
            // found.
            Assert.Equal(-32602, (await RpcAsync("resources/read", new { uri = "zentevel://nothing" })).GetProperty("error").GetProperty("code").GetInt32());
            // The malformed body is posted directly, because RpcAsync would always send valid
            // JSON; the reply must still carry a parse error (-32700).
            var bad = JsonSerializer.Deserialize<JsonElement>(await (await PostAsync("{not json", Endpoint)).Content.ReadAsStringAsync());
            Assert.Equal(-32700, bad.GetProperty("error").GetProperty("code").GetInt32());

            // 资源与提示词
            var content = (await RpcAsync("resources/read", new { uri = "zentevel://service/status" })).GetProperty("result").GetProperty("contents")[0];
            // The status resource returns its data as JSON text inside the contents array, so it
            // is parsed a second time.
            var status = JsonSerializer.Deserialize<JsonElement>(content.GetProperty("text").GetString()!);
            Assert.True(status.GetProperty("ServerRunning").GetBoolean());
            Assert.Equal(12, status.GetProperty("ToolsCount").GetInt32());
            var prompt = (await RpcAsync("prompts/get", new { name = "ai_topic_selection", arguments = new { researchField = "联邦学习" } })).GetProperty("result");
            var text = prompt.GetProperty("messages")[0].GetProperty("content").GetProperty("text").GetString();
            // The prompt text must contain the template's fixed heading and the researchField
            // argument that was passed in.
            Assert.Contains("【AI智能选题助手】", text);
            Assert.Contains("联邦学习", text);
        }
        finally
        {
            // Stopping in finally releases the port even when an assertion fails, so later tests
            // can start the server again.
            await server.StopServiceAsync();
            McpServerService.OnStatusChanged -= onStatus;
        }

        // 停止：状态为 Stopped，端口可再绑定
        Assert.Equal(ServerStatus.Stopped, server.Status);
        // Exactly one Running and one Stopped event are raised, in that order; the list is filled
        // only while the handler is subscribed.
        Assert.Equal(new[] { ServerStatus.Running, ServerStatus.Stopped }, statuses);
        var probe = new TcpListener(IPAddress.Loopback, McpConstants.DefaultPort);
        // Start throws if the port is still held, so binding a listener here proves the server
        // released it.
        probe.Start();
        probe.Stop();
    }

    [Fact]
    public async Task Server_ToolsWriteToOutputPath()
    {
        ToolRegistry.Initialize();
        // Chart generation is set up the same way ChartTests uses it, and a reply with a two-row
        // Python snippet is queued for the diagram tool to consume.
        await ChartTests.UseChartStandinAsync();
        await Standin.QueueReplyAsync(ChartTests.PythonReply("rows = [{'score': 7}, {'score': 5}]"));
        var dir = Standin.NewDir();
        var server = McpServerService.Instance;
        try
        {
            await server.StartServiceAsync();

            // diagram_generation：图片复制到 outputPath，并返回该路径
            var png = Path.Combine(dir, "diagram.png");
            // The image is written to the given png path, and imageUrl returns that same path.
            var (isError, call) = await CallToolAsync("diagram_generation", new { description = "各组得分柱状图", type = "bar", outputPath = png });
            Assert.False(isError, call.ToString());
            Assert.Equal(png, call.GetProperty("Data").GetProperty("imageUrl").GetString());
            // ChartTests.PngSize must read (2, 7) from the copied file, which ties the image on
            // disk to the queued reply.
            Assert.Equal((2, 7), ChartTests.PngSize(png));

            // citation_intelligent：返回的报告写入 outputPath
            var report = Path.Combine(dir, "report.json");
            (isError, call) = await CallToolAsync("citation_intelligent", new
            {
                content = "[1] Kipf T N, Welling M. Semi-Supervised Classification with Graph Convolutional Networks[C]//ICLR. 2017.",
                outputPath = report
            });
            Assert.False(isError, call.ToString());
            // The report file must hold the Data object's raw JSON exactly, with no reformatting.
            Assert.Equal(call.GetProperty("Data").GetRawText(), File.ReadAllText(report));
        }
        finally
        {
            await server.StopServiceAsync();
        }
    }
}
