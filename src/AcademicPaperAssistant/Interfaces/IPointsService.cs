/*
 * Exposes the static PointsService through IPointsService. Each method forwards to its static
 * counterpart, so all adapter instances share one cached balance and one change event.
 */
using System;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services
{
    public class PointsServiceAdapter : IPointsService
    {
        /// <summary>
        /// Subscribing here attaches the handler directly to the static PointsService event, so it
        /// stays referenced until it is removed through an adapter or through the static event.
        /// </summary>
        public event Action<int>? OnPointsChanged
        {
            add => PointsService.OnPointsChanged += value;
            remove => PointsService.OnPointsChanged -= value;
        }

        public Task<PointsBalance> GetBalanceAsync(bool forceRefresh = false) =>
            PointsService.GetBalanceAsync(forceRefresh);
        public Task<PreCheckResult> PreCheckPointsAsync(int estimatedTokens, string? modelName = null) =>
            PointsService.PreCheckPointsAsync(estimatedTokens, modelName);
        public Task<ConsumeResult> ReportUsageAsync(int tokenCount, string actionType, string actionDetail = "", string? modelName = null) =>
            PointsService.ReportUsageAsync(tokenCount, actionType, actionDetail, modelName);
        public Task<ConsumptionHistory> GetHistoryAsync(int page = 1, int limit = 20) =>
            PointsService.GetHistoryAsync(page, limit);
        public void ClearCache() => PointsService.ClearCache();
    }
}
