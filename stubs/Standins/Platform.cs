// 平台后端替身（登录、积分、配置、日志、更新检查）：代替 ZENTEVEL_API_BASE 指向的平台后端。
// 朴素的登录与计费替身：一个账号（--Standin:User / --Standin:Password，默认 demo / demo123），
// 积分默认为 0（未付费），只有测试自己调用 POST /_test/points 才会设置积分。
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Standins;

/// <summary>
/// All state sits in static fields, so every request and every app built in this process share it.
/// The point balance and history are guarded by one lock; usage logs and config use concurrent
/// collections. Each MapPlatform call creates a new random token. Login returns it, and Authorized
/// accepts it from the token header, a Bearer header or the query string. Points are charged per
/// started thousand tokens, so 1500 tokens cost 2. A shortfall answers code 0 and deducts nothing.
/// Ok and Fail wrap replies as code/msg/data, and ReadJson gives null for a body that is not valid
/// JSON.
/// </summary>
public static class Platform
{
    private static readonly object Gate = new();
    private static int _points;
    private static readonly List<JsonNode> History = new();
    private static readonly ConcurrentQueue<JsonNode?> UsageLogs = new();
    private static readonly ConcurrentDictionary<string, JsonNode?> Config = new();

    public static void MapPlatform(this WebApplication app)
    {
        var user = app.Configuration["Standin:User"] ?? "demo";
        var password = app.Configuration["Standin:Password"] ?? "demo123";
        var token = "tok-" + Guid.NewGuid().ToString("N");
        Config["core_api_key"] = "standin-core-key";

        bool Authorized(HttpRequest r)
        {
            var t = r.Headers["token"].FirstOrDefault()
                ?? r.Headers.Authorization.FirstOrDefault()?.Replace("Bearer ", "")
                ?? r.Query["token"].FirstOrDefault();
            return t == token;
        }

        var api = app.MapGroup("/api");

        api.MapPost("/user/login", async (HttpRequest r) =>
        {
            var body = await ReadJson(r);
            if (body?["username"]?.GetValue<string>() == user && body?["password"]?.GetValue<string>() == password)
                return Ok(new { userinfo = new { id = 1, username = user, nickname = user, token } }, "登录成功");
            return Fail(0, "账号或密码错误");
        });

        api.MapGet("/user/verify", (HttpRequest r) =>
            Authorized(r) ? Ok(new { user = new { id = 1, username = user, nickname = user } }) : Unauthorized());

        api.MapGet("/points/balance", (HttpRequest r) =>
        {
            if (!Authorized(r)) return Unauthorized();
            lock (Gate) return Ok(new { total_points = _points, permanent_points = _points, monthly_points = 0, package_id = 0 });
        });

        api.MapPost("/points/pre_check", async (HttpRequest r) =>
        {
            if (!Authorized(r)) return Unauthorized();
            var body = await ReadJson(r);
            int needed = (int)Math.Ceiling((body?["estimated_tokens"]?.GetValue<int>() ?? 0) / 1000.0);
            lock (Gate)
            {
                if (_points < needed) return Fail(0, "积分不足");
                return Ok(new { points_needed = needed, current_points = _points });
            }
        });

        api.MapPost("/points/report_usage", async (HttpRequest r) =>
        {
            if (!Authorized(r)) return Unauthorized();
            var body = await ReadJson(r);
            int tokens = body?["token_count"]?.GetValue<int>() ?? 0;
            int consumed = (int)Math.Ceiling(tokens / 1000.0);
            lock (Gate)
            {
                if (_points < consumed) return Fail(0, "积分不足");
                _points -= consumed;
                // 程序按 PascalCase 读取记录，CreateTime 为 Unix 秒
                History.Add(JsonSerializer.SerializeToNode(new
                {
                    Id = History.Count + 1,
                    Amount = -consumed,
                    TokenCount = tokens,
                    ActionType = body?["action_type"]?.GetValue<string>() ?? "",
                    ActionDetail = body?["action_detail"]?.GetValue<string>() ?? "",
                    CreateTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                })!);
                return Ok(new { points_consumed = consumed, remaining_points = _points });
            }
        });

        api.MapGet("/points/history", (HttpRequest r, int? page, int? limit) =>
        {
            if (!Authorized(r)) return Unauthorized();
            int p = Math.Max(page ?? 1, 1), l = Math.Max(limit ?? 20, 1);
            lock (Gate)
                return Ok(new { total = History.Count, page = p, limit = l, list = History.Skip((p - 1) * l).Take(l).ToList() });
        });

        api.MapPost("/logs/usage", async (HttpRequest r) =>
        {
            UsageLogs.Enqueue(await ReadJson(r));
            return Authorized(r) ? Ok(null) : Unauthorized();
        });

        api.MapGet("/app/checkUpdate", () => Ok(new { has_update = false }));

        api.MapGet("/config/list", () => Ok(Config.ToDictionary(kv => kv.Key, kv => kv.Value?.DeepClone())));

        // ── 仅供测试设置与查看状态 ──
        app.MapGet("/_test/usage_logs", () => UsageLogs.ToArray());

        app.MapPost("/_test/points", async (HttpRequest r) =>
        {
            var body = await ReadJson(r);
            lock (Gate) _points = body?["total_points"]?.GetValue<int>() ?? 0;
            return Ok(null);
        });

        app.MapPost("/_test/config", async (HttpRequest r) =>
        {
            if (await ReadJson(r) is JsonObject obj)
                foreach (var kv in obj) Config[kv.Key] = kv.Value?.DeepClone();
            return Ok(null);
        });
    }

    public static IResult Ok(object? data, string msg = "成功")
        => Results.Json(new { code = 1, msg, data }, contentType: "application/json; charset=utf-8");

    public static IResult Fail(int code, string msg)
        => Results.Json(new { code, msg, data = (object?)null }, contentType: "application/json; charset=utf-8");

    private static IResult Unauthorized() => Fail(401, "请登录");

    public static async Task<JsonNode?> ReadJson(HttpRequest r)
    {
        try { return await JsonNode.ParseAsync(r.Body); }
        catch (JsonException) { return null; }
    }
}
