// LLM 替身（OpenAI Chat Completions 兼容，含 SSE 流式）：代替 DeepSeek / OpenAI / Azure OpenAI / 自定义接口。
// 朴素替身：回复测试排队的下一条文本（POST /_test/replies），队列为空时回显最后一条用户消息。
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Standins;

public static class Llm
{
    private static readonly ConcurrentQueue<string> Replies = new();

    public static void MapLlm(this WebApplication app)
    {
        app.MapPost("/v1/chat/completions", Complete);
        app.MapPost("/chat/completions", Complete);
        app.MapPost("/openai/deployments/{deployment}/chat/completions", Complete);

        app.MapPost("/_test/replies", async (HttpRequest r) =>
        {
            var body = await Platform.ReadJson(r);
            Replies.Enqueue(body?["content"]?.GetValue<string>() ?? "");
            return Results.Ok();
        });
        app.MapDelete("/_test/replies", () => { Replies.Clear(); return Results.Ok(); });
    }

    private static async Task Complete(HttpContext ctx)
    {
        // No API key is checked, while the real services reject requests without one.
        var body = await Platform.ReadJson(ctx.Request) as JsonObject;
        if (body?["messages"] is not JsonArray messages || messages.Count == 0)
        {
            ctx.Response.StatusCode = 400;
            await ctx.Response.WriteAsJsonAsync(new { error = new { message = "messages is required" } });
            return;
        }

        string? lastUser = null;
        int promptChars = 0;
        foreach (var m in messages)
        {
            var content = (m?["content"] ?? m?["Content"])?.GetValue<string>() ?? "";
            promptChars += content.Length;
            var role = (m?["role"] ?? m?["Role"])?.GetValue<string>();
            if (role == "user") lastUser = content;
        }
        var reply = Replies.TryDequeue(out var queued) ? queued : lastUser ?? "";
        // Usage counts characters where the real API counts tokens, e.g. a 40-character prompt
        // gives prompt_tokens 40.
        var usage = new { prompt_tokens = promptChars, completion_tokens = reply.Length, total_tokens = promptChars + reply.Length };

        if (body["stream"]?.GetValue<bool>() == true)
        {
            ctx.Response.ContentType = "text/event-stream";
            for (int i = 0; i < reply.Length; i += 16)
            {
                var chunk = new { choices = new[] { new { index = 0, delta = new { content = reply.Substring(i, Math.Min(16, reply.Length - i)) }, finish_reason = (string?)null } } };
                await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize(chunk) + "\n\n");
            }
            // Sent on every stream; OpenAI sends a usage chunk only when
            // stream_options.include_usage is set.
            await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize(new { choices = Array.Empty<object>(), usage }) + "\n\n");
            await ctx.Response.WriteAsync("data: [DONE]\n\n");
            return;
        }

        await ctx.Response.WriteAsJsonAsync(new
        {
            id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            @object = "chat.completion",
            model = body["model"]?.GetValue<string>() ?? "",
            choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
            usage
        });
    }
}
