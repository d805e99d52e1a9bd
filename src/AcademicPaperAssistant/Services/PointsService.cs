/*
 * Reads, pre-checks and reports the user's points against the backend, and caches the balance for
 * five minutes in static fields. GetBalanceAsync fills the cache; ReportUsageAsync and ClearCache
 * empty it, so the next read fetches again. Pre-check and usage reporting first scale the token
 * count by the ModelPricing multiplier, so a model name containing "pro" or "reasoner" counts ten
 * times the tokens. PreCheckPointsAsync falls back to a balance-based estimate when the backend
 * fails, and a successful report raises OnPointsChanged with the remaining balance.
 */
using AcademicPaperAssistant.Helpers;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services
{
    public static class PointsService
    {
        private static PointsBalance? _cachedBalance;
        private static DateTime _lastRefreshTime = DateTime.MinValue;
        private static readonly TimeSpan CacheExpiration = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Raised only by ReportUsageAsync after a successful server report. Handlers run
        /// synchronously on the reporting thread before that method returns.
        /// </summary>
        public static event Action<int>? OnPointsChanged;

        public static async Task<PointsBalance> GetBalanceAsync(bool forceRefresh = false)
        {
            // Example: a balance fetched four minutes ago comes from the cache; at five minutes or
            // more, with forceRefresh, or after the cache was cleared, the server is asked again.
            if (!forceRefresh && _cachedBalance != null &&
                DateTime.Now - _lastRefreshTime < CacheExpiration)
            {
                return _cachedBalance;
            }

            try
            {
                var json = await BackendApiClient.GetRawAsync("points/balance");

                if (json == null)
                {
                    throw new Exception("获取积分余额失败");
                }

                // total_points, permanent_points and monthly_points are required, and a missing
                // one throws KeyNotFoundException, which is logged and rethrown below; package_id
                // and package_expiretime default to 0 and null when absent.
                _cachedBalance = new PointsBalance
                {
                    TotalPoints = json.Value.GetProperty("total_points").GetInt32(),
                    PermanentPoints = json.Value.GetProperty("permanent_points").GetInt32(),
                    MonthlyPoints = json.Value.GetProperty("monthly_points").GetInt32(),
                    PackageId = json.Value.TryGetProperty("package_id", out var pkgId) ? pkgId.GetInt32() : 0,
                    PackageExpireTime = json.Value.TryGetProperty("package_expiretime", out var expire) ? expire.GetString() : null
                };
                // The assignment and timestamp happen only after the whole object parsed, so a
                // failed fetch leaves any older cache and time untouched.
                _lastRefreshTime = DateTime.Now;

                return _cachedBalance;
            }
            catch (Exception ex) when (ex is not BackendApiException)
            {
                // The filter lets BackendApiException pass up unlogged; only other failures are
                // logged here before being rethrown.
                await LoggerService.LogErrorAsync("get_points_balance", ex);
                throw;
            }
        }

        /// <summary>
        /// 预检查积分是否足够（调用前预估 token 数量）
        /// 当模型名被传入时，会应用模型系数：
        ///   快速模型(flash/mini/nano)*1, 高级模型(pro/reasoner)*10
        /// </summary>
        public static async Task<PreCheckResult> PreCheckPointsAsync(int estimatedTokens, string? modelName = null)
        {
            // 应用模型系数到预估 token 数
            int effectiveTokens = ApplyModelMultiplier(estimatedTokens, modelName);

            try
            {
                var data = new { estimated_tokens = effectiveTokens };
                // Example: 2,000 estimated tokens with a "pro" model are sent as estimated_tokens
                // 20,000; with no model name they are sent as 2,000.
                var json = await BackendApiClient.PostRawAsync("points/pre_check", data);

                if (json != null)
                {
                    var result = new PreCheckResult
                    {
                        IsEnough = true,
                        PointsNeeded = json.Value.GetProperty("points_needed").GetInt32(),
                        CurrentPoints = json.Value.GetProperty("current_points").GetInt32()
                    };
                    return result;
                }

                // 后端无响应 → 降级到余额检查
                return await FallbackBalanceCheck(effectiveTokens);
            }
            catch (BackendApiException ex)
            {
                // Code 0 falls back silently, and any other code is logged at Info first; every
                // branch ends in the balance estimate, so a failed pre_check never reaches the
                // caller, only a failed fallback does.
                if (ex.Code == 0)
                {
                    // Code=0 表示后端返回不了 pre_check 数据 → 降级
                    return await FallbackBalanceCheck(effectiveTokens);
                }
                else
                {
                    // 其他错误：记录后降级到余额检查
                    await LoggerService.LogAsync("points_pre_check_fallback",
                        $"pre_check 失败(code={ex.Code})，降级到余额检查: {ex.Message}", LogLevel.Info);
                    return await FallbackBalanceCheck(effectiveTokens);
                }
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("pre_check_points", ex);
                return await FallbackBalanceCheck(effectiveTokens);
            }
        }

        /// <summary>
        /// 降级方案：通过获取余额来粗略判断积分是否充足
        /// </summary>
        private static async Task<PreCheckResult> FallbackBalanceCheck(int estimatedTokens)
        {
            try
            {
                var balance = await GetBalanceAsync();
                // Rough rate of one point per 1,000 tokens, rounded up: 2,500 tokens need 3
                // points, 20,000 need 20, and 0 need 0. The balance may come from the five-minute
                // cache.
                var pointsNeeded = (int)Math.Ceiling(estimatedTokens / 1000.0);
                var isEnough = balance.TotalPoints >= pointsNeeded;

                return new PreCheckResult
                {
                    IsEnough = isEnough,
                    PointsNeeded = pointsNeeded,
                    CurrentPoints = balance.TotalPoints,
                    Message = "基于余额的粗略估算"
                };
            }
            catch
            {
                // 获取余额也失败了，直接 throw 让上层处理
                throw;
            }
        }

        /// <summary>
        /// 上报积分消耗
        /// 当模型名被传入时，会应用模型系数：
        ///   快速模型(flash/mini/nano)*1, 高级模型(pro/reasoner)*10
        /// </summary>
        public static async Task<ConsumeResult> ReportUsageAsync(
            int tokenCount,
            string actionType,
            string actionDetail = "",
            string? modelName = null)
        {
            // 自有 Key 模式：不扣除平台积分
            if (Models.ApiSettings.Load().IsUserKey)
            {
                // Own-key mode returns before any server call with PointsConsumed 0 and
                // RemainingPoints -1, which marks that no balance is known; the cache stays and
                // OnPointsChanged is not raised.
                await LoggerService.LogAsync("usage_self_key",
                    $"自有Key模式 - {actionType}: {tokenCount} tokens, detail: {actionDetail}",
                    LogLevel.Info);
                return new ConsumeResult { Success = true, PointsConsumed = 0, RemainingPoints = -1,
                    Message = "自有 Key 模式，不消耗平台积分" };
            }

            // 应用模型系数
            int effectiveTokens = ApplyModelMultiplier(tokenCount, modelName);

            try
            {
                var data = new
                {
                    token_count = effectiveTokens,
                    action_type = actionType,
                    action_detail = actionDetail
                };

                var json = await BackendApiClient.PostRawAsync("points/report_usage", data);

                if (json == null)
                {
                    // This generic exception is not a BackendApiException, so the catch below logs
                    // and rethrows it instead of returning a failed result.
                    throw new Exception("上报积分消耗失败");
                }

                var result = new ConsumeResult
                {
                    Success = true,
                    PointsConsumed = json.Value.GetProperty("points_consumed").GetInt32(),
                    RemainingPoints = json.Value.GetProperty("remaining_points").GetInt32()
                };

                // Dropping the cached balance makes the next GetBalanceAsync fetch the deducted
                // balance instead of a stale one.
                _cachedBalance = null;

                await LoggerService.LogAsync("points_consumed",
                    $"{actionType}: 消耗 {result.PointsConsumed} 积分，剩余 {result.RemainingPoints} 积分",
                    LogLevel.Info);

                OnPointsChanged?.Invoke(result.RemainingPoints);

                return result;
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("report_usage", ex);
                // A BackendApiException becomes Success = false with its message, so callers see
                // server refusals as a result; every other exception propagates after logging.
                if (ex is BackendApiException bex)
                {
                    return new ConsumeResult
                    {
                        Success = false,
                        Message = bex.Message
                    };
                }
                throw;
            }
        }

        public static async Task<ConsumptionHistory> GetHistoryAsync(int page = 1, int limit = 20)
        {
            try
            {
                // page and limit go into the query string unchanged; the Total, Page and Limit
                // returned are read from the server response, not copied from these arguments.
                var json = await BackendApiClient.GetRawAsync(
                    $"points/history?page={page}&limit={limit}");

                if (json == null)
                {
                    throw new Exception("获取积分历史失败");
                }

                var historyData = new ConsumptionHistory
                {
                    Total = json.Value.GetProperty("total").GetInt32(),
                    Page = json.Value.GetProperty("page").GetInt32(),
                    Limit = json.Value.GetProperty("limit").GetInt32(),
                    List = System.Text.Json.JsonSerializer.Deserialize<ConsumptionRecord[]>(
                        json.Value.GetProperty("list").GetRawText())
                };

                return historyData;
            }
            catch (Exception ex) when (ex is not BackendApiException)
            {
                await LoggerService.LogErrorAsync("get_points_history", ex);
                throw;
            }
        }

        public static void ClearCache()
        {
            _cachedBalance = null;
        }

        // ═══════════ 模型系数计算 ═══════════

        /// <summary>
        /// 根据模型名称计算积分系数，应用到 token 数量上
        /// 快速模型 * 1, 均衡模型 * 1, 高级模型 * 10
        /// </summary>
        private static int ApplyModelMultiplier(int tokenCount, string? modelName)
        {
            // int multiplication in the default unchecked context wraps on overflow instead of
            // throwing, which a ten-times model reaches above 214,748,364 tokens.
            int multiplier = ModelPricing.GetMultiplier(modelName);
            return tokenCount * multiplier;
        }
    }

    public class PointsBalance
    {
        public int TotalPoints { get; set; }
        public int PermanentPoints { get; set; }
        public int MonthlyPoints { get; set; }
        public int PackageId { get; set; }
        public string? PackageExpireTime { get; set; }
    }

    public class PreCheckResult
    {
        public bool IsEnough { get; set; }
        public int PointsNeeded { get; set; }
        public int CurrentPoints { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// RemainingPoints is -1 in own-key mode and stays at the default 0 when Success is false.
    /// </summary>
    public class ConsumeResult
    {
        public bool Success { get; set; }
        public int PointsConsumed { get; set; }
        public int RemainingPoints { get; set; }
        public string? Message { get; set; }
    }

    public class ConsumptionHistory
    {
        public int Total { get; set; }
        public int Page { get; set; }
        public int Limit { get; set; }
        public ConsumptionRecord[]? List { get; set; }
    }

    public class ConsumptionRecord
    {
        public int Id { get; set; }
        public int Amount { get; set; }
        public int TokenCount { get; set; }
        public string? ActionType { get; set; }
        public string? ActionDetail { get; set; }
        public long CreateTime { get; set; }

        /// <summary>
        /// CreateTime is read as seconds since the Unix epoch; ToLocalTime treats the
        /// unspecified-kind epoch as UTC, so 3,600 becomes one hour past the epoch, shifted into
        /// the local zone.
        /// </summary>
        public DateTime CreateDateTime =>
            new DateTime(1970, 1, 1).AddSeconds(CreateTime).ToLocalTime();
    }
}
