/*
 * Runs a local HTTP endpoint that takes JSON-RPC 2.0 messages by POST on /mcp and answers with
 * tool, resource and prompt results. StartServiceAsync binds the listener, captures the caller's
 * task scheduler and starts a background accept loop. HandleHttpAsync filters each request by
 * path, method and Origin. HandleMessageAsync then parses the body, and DispatchAsync routes it by
 * method name. Tool calls pass through the points middleware on the captured scheduler, and
 * prompts are found by reflection on McpPrompts. Status changes and log lines go out through
 * static events.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using AcademicPaperAssistant.Services.MCP.Prompts;
using AcademicPaperAssistant.Services.MCP.Resources;
using AcademicPaperAssistant.Services.MCP.Tools;

namespace AcademicPaperAssistant.Services.MCP
{
    /// <summary>
    /// MCP 服务（Streamable HTTP）：在本机端口上以 JSON-RPC 2.0 提供工具、资源和提示词，供第三方 MCP 客户端调用
    /// </summary>
    public class McpServerService
    {
        /// <summary>
        /// Single shared instance. Status, the listener and the captured scheduler live on it, so
        /// start and stop must go through this same object.
        /// </summary>
        public static McpServerService Instance { get; } = new();

        /// <summary>服务状态变化</summary>
        public static event Action<ServerStatus>? OnStatusChanged;

        /// <summary>运行日志（级别 info/warn/error，消息）</summary>
        public static event Action<string, string>? OnLog;

        /// <summary>
        /// Sent back as protocolVersion in the initialize reply. The version a client requests in
        /// params is never read.
        /// </summary>
        private const string ProtocolVersion = "2025-06-18";
        private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>
        /// Listed by resources/list. These URIs must stay in step with the switch in
        /// resources/read, which throws -32602 for any URI it does not name.
        /// </summary>
        private static readonly (string Uri, string Name, string Description)[] ResourceList =
        {
            ("zentevel://user/info", "用户信息", "当前登录用户的基本信息"),
            ("zentevel://points/balance", "积分余额", "当前账户的积分余额"),
            ("zentevel://service/status", "服务状态", "MCP 服务运行状态、版本和工具数量"),
        };

        /// <summary>
        /// Set only after Start succeeds and cleared on stop. The accept loop holds its own
        /// reference, and closing the listener is what ends that loop.
        /// </summary>
        private HttpListener? _listener;
        private DateTime _startTime;
        // 启动服务时的 UI 线程上下文（WebView2 只在该线程响应）；没有时用线程池
        private TaskScheduler _toolScheduler = TaskScheduler.Default;

        public ServerStatus Status { get; private set; } = ServerStatus.Stopped;

        public string ServerUrl => $"{McpConstants.ServerPrefix}:{McpConstants.DefaultPort}/mcp";

        /// <summary>
        /// Measured from the moment Start succeeded. It reads zero in the Stopped or Error state.
        /// </summary>
        public TimeSpan RunningTime => Status == ServerStatus.Running ? DateTime.Now - _startTime : TimeSpan.Zero;

        /// <summary>
        /// Completes synchronously despite the Task return: the listener is bound before returning,
        /// and a second call while Running does nothing. Call it on the thread whose context the
        /// tools need, because the scheduler is captured here.
        /// </summary>
        public Task StartServiceAsync()
        {
            if (Status == ServerStatus.Running) return Task.CompletedTask;
            var listener = new HttpListener();
            // Both host spellings are registered, so clients using either one reach the same
            // listener.
            listener.Prefixes.Add($"http://localhost:{McpConstants.DefaultPort}/");
            listener.Prefixes.Add($"http://127.0.0.1:{McpConstants.DefaultPort}/");
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                // The listener is closed before the rethrow and _listener is left unchanged.
                // Status moves to Error and the caller still gets the exception.
                listener.Close();
                Log("error", $"端口 {McpConstants.DefaultPort} 监听失败: {ex.Message}");
                SetStatus(ServerStatus.Error);
                throw;
            }
            _listener = listener;
            // When the starting thread has a synchronization context, such as a UI thread, tool
            // delegates later start on that thread. Otherwise they run on the thread pool.
            _toolScheduler = SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default;
            _startTime = DateTime.Now;
            SetStatus(ServerStatus.Running);
            Log("info", $"MCP 服务监听于 {ServerUrl}");
            // Fire-and-forget: the loop runs on the pool and this method returns at once.
            _ = Task.Run(() => AcceptLoopAsync(listener));
            return Task.CompletedTask;
        }

        public Task StopServiceAsync()
        {
            // Closing the listener ends AcceptLoopAsync through its catch. A stop without a prior
            // start still reports Stopped and logs.
            _listener?.Close();
            _listener = null;
            SetStatus(ServerStatus.Stopped);
            Log("info", "MCP 服务已停止监听");
            return Task.CompletedTask;
        }

        private void SetStatus(ServerStatus status)
        {
            Status = status;
            // Handlers run synchronously on whichever thread changed the status; for Error, that
            // is the caller of StartServiceAsync.
            OnStatusChanged?.Invoke(status);
        }

        private static void Log(string level, string message) => OnLog?.Invoke(level, message);

        private async Task AcceptLoopAsync(HttpListener listener)
        {
            // The listener is taken as a parameter instead of reading _listener, so a restart with
            // a new listener does not redirect an old loop.
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { break; } // 监听已关闭
                // Each request gets its own task and is not awaited. A slow tool call therefore
                // does not hold up accepting the next connection, and requests may run
                // concurrently.
                _ = Task.Run(() => HandleHttpAsync(context));
            }
        }

        private async Task HandleHttpAsync(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                // The path is checked first, so any other path gets 404 whatever its method.
                // TrimEnd lets /mcp/ match as well.
                if (context.Request.Url?.AbsolutePath.TrimEnd('/') != "/mcp") { response.StatusCode = 404; return; }
                if (context.Request.HttpMethod != "POST") { response.StatusCode = 405; return; }
                var origin = context.Request.Headers["Origin"];
                if (!string.IsNullOrEmpty(origin) && !(Uri.TryCreate(origin, UriKind.Absolute, out var originUri) && (originUri.Host == "localhost" || originUri.Host == "127.0.0.1")))
                {
                    response.StatusCode = 403; return;
                }

                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var reply = await HandleMessageAsync(await reader.ReadToEndAsync());
                if (reply == null) { response.StatusCode = 202; return; } // 通知：无响应体

                var bytes = Encoding.UTF8.GetBytes(reply);
                response.ContentType = "application/json; charset=utf-8";
                // The length is the UTF-8 byte count, not the string length; each CJK character in
                // a reply takes three bytes.
                response.ContentLength64 = bytes.Length;
                await response.OutputStream.WriteAsync(bytes);
            }
            catch (Exception ex)
            {
                Log("error", $"处理请求失败: {ex.Message}");
            }
            finally
            {
                // The response is closed on every path, including the early status-code returns
                // and after a logged exception. An exception from Close itself is ignored.
                try { response.Close(); } catch { }
            }
        }

        /// <summary>
        /// 处理一条 JSON-RPC 消息；通知（无 id）返回 null
        /// </summary>
        private async Task<string?> HandleMessageAsync(string body)
        {
            JsonElement root;
            // A body that is not valid JSON gets -32700 with a null id, because no id could be
            // read.
            try { root = JsonSerializer.Deserialize<JsonElement>(body); }
            catch (JsonException) { return Reply(null, error: new { code = -32700, message = "Parse error" }); }

            JsonElement? id = null;
            try
            {
                // An id present as JSON null still counts, so that message is handled as a
                // request, not a notification. A body that is not an object, such as a batch
                // array, makes TryGetProperty throw; the last catch then answers with -32603.
                if (root.TryGetProperty("id", out var idElement)) id = idElement;
                var method = root.TryGetProperty("method", out var m) ? m.GetString() ?? "" : "";
                // If params is absent, p is a default element of Undefined kind. Member then
                // yields Undefined for every key, and Arg raises -32602.
                var p = root.TryGetProperty("params", out var pe) ? pe : default;
                if (id == null)
                {
                    Log("info", $"收到通知: {method}");
                    return null;
                }
                Log("info", $"收到请求: {method}");
                // Reply writes back the same id element, so a string or numeric id returns in the
                // form the client sent it.
                return Reply(id, await DispatchAsync(method, p));
            }
            catch (McpException ex)
            {
                Log("warn", ex.Message);
                // McpException carries its own JSON-RPC code. Any other exception is reported as
                // -32603 with its message.
                return Reply(id, error: new { code = ex.Code, message = ex.Message });
            }
            catch (Exception ex)
            {
                Log("error", ex.Message);
                return Reply(id, error: new { code = -32603, message = ex.Message });
            }
        }

        /// <summary>
        /// Exactly one of result and error is written. The error shape has no result member; the
        /// success shape keeps result even when it is null.
        /// </summary>
        private static string Reply(JsonElement? id, object? result = null, object? error = null) =>
            JsonSerializer.Serialize(error == null ? new { jsonrpc = "2.0", id, result } : (object)new { jsonrpc = "2.0", id, error }, JsonOptions);

        /// <summary>
        /// The returned object becomes the result member; an unknown method throws -32601.
        /// </summary>
        private async Task<object> DispatchAsync(string method, JsonElement p)
        {
            switch (method)
            {
                case "initialize":
                    // Client capabilities in p are not read. The reply always announces tools,
                    // resources and prompts.
                    return new
                    {
                        protocolVersion = ProtocolVersion,
                        capabilities = new { tools = new { }, resources = new { }, prompts = new { } },
                        serverInfo = new { name = "zentevel", version = UpdateService.CurrentVersion }
                    };
                case "ping":
                    return new { };
                case "tools/list":
                    // Each tool's Parameters build its input schema: properties maps a name to its
                    // type and description, and required lists the names marked Required.
                    // ToDictionary throws if two parameters share a name.
                    return new
                    {
                        tools = McpPointsMiddleware.GetAllTools().Select(t => new
                        {
                            name = t.ToolName,
                            description = t.Description,
                            inputSchema = new
                            {
                                type = "object",
                                properties = t.Parameters.ToDictionary(s => s.Name, s => new { type = s.Type, description = s.Description }),
                                required = t.Parameters.Where(s => s.Required).Select(s => s.Name)
                            }
                        })
                    };
                case "tools/call":
                    // The tool name must be a JSON string. arguments may be absent, in which case
                    // Member yields Undefined.
                    return await CallToolAsync(Arg(p, "name"), Member(p, "arguments"));
                case "resources/list":
                    return new { resources = ResourceList.Select(r => new { uri = r.Uri, name = r.Name, description = r.Description, mimeType = "application/json" }) };
                case "resources/read":
                    var uri = Arg(p, "uri");
                    object data = uri switch
                    {
                        "zentevel://user/info" => await McpResources.GetUserInfoAsync(),
                        "zentevel://points/balance" => await McpResources.GetPointsBalanceAsync(),
                        "zentevel://service/status" => McpResources.GetServiceStatus(),
                        _ => throw new McpException(-32602, $"未知资源: {uri}")
                    };
                    // The resource data is serialized again into text, so the client receives JSON
                    // inside a JSON string.
                    return new { contents = new[] { new { uri, mimeType = "application/json", text = JsonSerializer.Serialize(data, JsonOptions) } } };
                case "prompts/list":
                    return new
                    {
                        prompts = McpPrompts.GetAllPrompts().Select(t => new
                        {
                            name = t.Name,
                            description = t.Description,
                            arguments = PromptMethod(t.Name).GetParameters().Select(a => new { name = a.Name, required = !a.IsOptional })
                        })
                    };
                case "prompts/get":
                    return GetPrompt(Arg(p, "name"), Member(p, "arguments"));
                default:
                    throw new McpException(-32601, $"Method not found: {method}");
            }
        }

        /// <summary>
        /// 调用工具：取 schema 中给出的参数（FeatureServiceExecutor 按 schema 顺序传给服务），经积分中间件执行
        /// </summary>
        private async Task<object> CallToolAsync(string name, JsonElement arguments)
        {
            // An unknown tool name gets an empty schema, so nothing is checked or forwarded and
            // the call goes ahead with no parameters.
            var schema = McpConstants.ToolParameterSchemas.GetValueOrDefault(name) ?? new List<ToolParameterSchema>();
            // An explicit null counts as missing for a required parameter. Example: with a schema
            // of query (required) and topK, arguments {"topK":5} give missing = [query], and a
            // failure result is built without calling the tool.
            var missing = schema.Where(s => s.Required && Member(arguments, s.Name).ValueKind is JsonValueKind.Undefined or JsonValueKind.Null).Select(s => s.Name).ToList();
            ToolCallResult call;
            if (missing.Count > 0)
            {
                call = new ToolCallResult { Success = false, Message = $"缺少必需参数: {string.Join(", ", missing)}" };
            }
            else
            {
                // Only keys listed in the schema are forwarded, and extra client keys are dropped.
                // An explicit null passes this filter and arrives as a null value. Example:
                // {"query":"x","topK":5,"foo":1} becomes query→"x", topK→5.
                var parameters = schema.Where(s => Member(arguments, s.Name).ValueKind != JsonValueKind.Undefined)
                    .ToDictionary(s => s.Name, s => ToValue(Member(arguments, s.Name))!);

                ToolCallResult? toolResult = null;
                try
                {
                    // StartNew on the captured scheduler starts the middleware on the UI thread
                    // when one was captured. HideScheduler stops tasks created inside from
                    // inheriting that scheduler as Current. Unwrap flattens the nested task, so
                    // the await waits for the tool itself.
                    var result = await Task.Factory.StartNew(() => McpPointsMiddleware.ExecuteAsync(name, async () =>
                    {
                        // Assigned to the outer variable so the tool's full ToolCallResult,
                        // including Data, is returned instead of the middleware's McpResult.
                        toolResult = await ToolRegistry.CallAsync(name, parameters);
                        return new McpResult { Success = toolResult.Success, Content = toolResult.Message, Data = toolResult.Data };
                    }), CancellationToken.None, TaskCreationOptions.HideScheduler, _toolScheduler).Unwrap();
                    // toolResult stays null if the middleware returns without running the
                    // delegate. The reply then carries the middleware's ErrorMessage.
                    call = toolResult ?? new ToolCallResult { Success = false, Message = result.ErrorMessage ?? "" };
                }
                catch (Exception ex)
                {
                    call = new ToolCallResult { Success = false, Message = $"工具执行异常: {ex.Message}" };
                }
            }
            Log(call.Success ? "info" : "warn", $"工具 {name}: {(call.Success ? "完成" : "失败")} {call.Message}");
            // Tool failures are not JSON-RPC errors. The serialized ToolCallResult goes into one
            // text block, and isError flags the failure.
            return new
            {
                content = new[] { new { type = "text", text = JsonSerializer.Serialize(call, JsonOptions) } },
                isError = !call.Success
            };
        }

        /// <summary>
        /// 提示词：McpPrompts 中与名称对应的方法（ai_topic_selection → AiTopicSelectionPrompt），参数取自 arguments
        /// </summary>
        private static object GetPrompt(string name, JsonElement arguments)
        {
            // An unknown name fails with -32602 before any reflection. The template supplies only
            // the description.
            var template = McpPrompts.GetAllPrompts().FirstOrDefault(t => t.Name == name)
                ?? throw new McpException(-32602, $"未知提示词: {name}");
            var method = PromptMethod(name);
            // Values are matched to the method's parameters by name, in declaration order. Only
            // JSON strings count as supplied. A number or null falls back to the default when the
            // parameter is optional; otherwise it raises -32602.
            var values = method.GetParameters().Select(a => Member(arguments, a.Name!).ValueKind == JsonValueKind.String
                ? Member(arguments, a.Name!).GetString()
                : a.IsOptional ? a.DefaultValue : throw new McpException(-32602, $"缺少必需参数: {a.Name}")).ToArray();
            // The method is static, so the target is null. The cast expects the prompt method to
            // return a string.
            var text = (string)method.Invoke(null, values)!;
            return new { description = template.Description, messages = new[] { new { role = "user", content = new { type = "text", text } } } };
        }

        /// <summary>
        /// Splits the name on underscores, upper-cases the first letter of each segment and appends
        /// Prompt: paper_review becomes PaperReviewPrompt.
        /// </summary>
        private static MethodInfo PromptMethod(string name) =>
            typeof(McpPrompts).GetMethod(string.Concat(name.Split('_').Select(w => char.ToUpper(w[0]) + w[1..])) + "Prompt")!;

        /// <summary>
        /// Returns a default element of Undefined kind when the element is not an object or lacks
        /// the key. Callers test ValueKind instead of catching exceptions.
        /// </summary>
        private static JsonElement Member(JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;

        /// <summary>
        /// Only a JSON string is accepted. A missing key, a number or a null raises -32602.
        /// </summary>
        private static string Arg(JsonElement p, string name) =>
            Member(p, name) is { ValueKind: JsonValueKind.String } v ? v.GetString()! : throw new McpException(-32602, $"缺少参数: {name}");

        /// <summary>JSON 值 → 服务参数：字符串、int/double、string[]</summary>
        private static object? ToValue(JsonElement v) => v.ValueKind switch
        {
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            JsonValueKind.Number => v.TryGetInt32(out var n) ? (object)n : v.GetDouble(),
            JsonValueKind.Array => v.EnumerateArray().Select(e => e.ToString()).ToArray(),
            _ => v.ToString()
        };

        /// <summary>
        /// Carries a JSON-RPC error code to HandleMessageAsync, which copies it into the error
        /// object. The codes raised here are -32601 and -32602.
        /// </summary>
        private class McpException : Exception
        {
            public int Code { get; }
            public McpException(int code, string message) : base(message) => Code = code;
        }
    }
}
