using System;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// AI 模型积分系数表
    /// 快速模型(flash/mini/nano) → 1倍积分
    /// 其余模型 → 1倍积分
    /// 高级模型(pro/reasoner) → 10倍积分
    /// </summary>
    public static class ModelPricing
    {
        /// <summary>
        /// 根据模型名称返回积分系数
        /// </summary>
        public static int GetMultiplier(string? modelName)
        {
            // Null, empty or whitespace names are billed at 1x.
            if (string.IsNullOrWhiteSpace(modelName))
                return 1;

            // Substring tests are case-insensitive, and the pro/reasoner test runs first. A name
            // containing both "pro" and "flash" gets 10, while "gpt-4o-mini" gets 1.
            string lower = modelName.ToLowerInvariant();

            // 高级模型（推理更强，积分系数更高）
            if (lower.Contains("pro") || lower.Contains("reasoner"))
                return 10;

            // 快速模型（Flash、Mini、Nano）
            if (lower.Contains("flash") || lower.Contains("mini") || lower.Contains("nano"))
                return 1;

            // 其余模型（包括 chat、plus、及自定义端点模型），均衡模型
            return 1;
        }
    }
}
