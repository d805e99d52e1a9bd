/*
 * Decides whether a feature may run for the current user. Logged-in users and unregistered
 * features always pass. Guests are checked against a fixed table of per-feature quotas, and their
 * use counts are kept as small text files under the local application data folder. Check shows the
 * dialogs and is the only path that increments a count, while the public helpers read, reset or
 * look up these counts and settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 功能访问配置
    /// </summary>
    public class FeatureConfig
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Number of free uses a guest gets. Zero or less means no limit.
        /// </summary>
        public int GuestMaxCount { get; set; }
        /// <summary>
        /// Makes Check ask a guest to log in first. If the guest declines or the login fails, Check
        /// still falls through to the free-use quota.
        /// </summary>
        public bool RequireLogin { get; set; }
        /// <summary>
        /// File name stem for the count file; for example, topic_selection is stored as
        /// topic_selection.txt in the usage folder.
        /// </summary>
        public string StorageKey { get; set; } = string.Empty;
    }

    /// <summary>
    /// 登录 + 次数限制 统一访问控制
    /// 规则：登录用户无限制；未登录用户每个功能有免费次数，用完后引导登录
    /// </summary>
    public static class AccessControlHelper
    {
        /// <summary>
        /// Every feature flagged RequireLogin here allows one guest use, and the others allow
        /// three. Features missing from this table are never restricted.
        /// </summary>
        private static readonly Dictionary<FeatureKey, FeatureConfig> FeatureRegistry = new()
        {
            [FeatureKey.TopicSelection] = new() { Name = "AI智能选题", GuestMaxCount = 1, RequireLogin = true, StorageKey = "topic_selection" },
            [FeatureKey.OutlineDesign] = new() { Name = "大纲AI生成", GuestMaxCount = 1, RequireLogin = true, StorageKey = "outline_design" },
            [FeatureKey.PaperWriting] = new() { Name = "论文AI内容生成", GuestMaxCount = 1, RequireLogin = true, StorageKey = "paper_writing" },
            [FeatureKey.ProposalWriting] = new() { Name = "开题报告生成", GuestMaxCount = 1, RequireLogin = true, StorageKey = "proposal_writing" },
            [FeatureKey.AcademicReview] = new() { Name = "学术论文评审", GuestMaxCount = 1, RequireLogin = true, StorageKey = "academic_review" },
            [FeatureKey.WordTranslation] = new() { Name = "Word文档翻译", GuestMaxCount = 1, RequireLogin = true, StorageKey = "word_translation" },
            [FeatureKey.WordFormat] = new() { Name = "Word文档自动排版", GuestMaxCount = 1, RequireLogin = true, StorageKey = "word_format" },
            [FeatureKey.AiHumanizer] = new() { Name = "论文去AI化", GuestMaxCount = 1, RequireLogin = true, StorageKey = "ai_humanizer" },
            [FeatureKey.IntelligentCitation] = new() { Name = "引用智能检测与补充修正", GuestMaxCount = 1, RequireLogin = true, StorageKey = "intelligent_citation" },
            [FeatureKey.MathFormula] = new() { Name = "数学公式转换", GuestMaxCount = 3, RequireLogin = false, StorageKey = "math_formula" },
            [FeatureKey.TableConverter] = new() { Name = "表格转换", GuestMaxCount = 3, RequireLogin = false, StorageKey = "table_converter" },
            [FeatureKey.CitationSearch] = new() { Name = "引用多源聚合检索", GuestMaxCount = 3, RequireLogin = false, StorageKey = "citation_search" },
            [FeatureKey.CitationVerify] = new() { Name = "引用真实性验证", GuestMaxCount = 3, RequireLogin = false, StorageKey = "citation_verify" },
            [FeatureKey.MarkdownExport] = new() { Name = "Markdown转Word导出", GuestMaxCount = 3, RequireLogin = false, StorageKey = "markdown_export" },
        };

        /// <summary>
        /// 检查是否允许使用某功能
        /// </summary>
        /// <param name="key">功能键</param>
        /// <returns>true=允许使用，false=已拒绝</returns>
        public static bool Check(FeatureKey key)
        {
            if (!FeatureRegistry.TryGetValue(key, out var config))
                return true; // 未登记的功能默认允许

            // 已登录 = 无限制
            if (LoginHelper.IsLoggedIn())
                return true;

            // 该功能必须登录才能用 → 引导登录
            if (config.RequireLogin)
            {
                var result = MessageBox.Show(
                    $"【{config.Name}】需要登录后才能使用。\n\n是否前往登录？",
                    "需要登录",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    var loginWindow = new LoginWindow();
                    // This passes only when the dialog reports success and the login check
                    // confirms it. Otherwise the quota logic below still applies.
                    if (loginWindow.ShowDialog() == true && LoginHelper.IsLoggedIn())
                        return true;
                }
            }

            // 未设免费额度 → 不限制
            if (config.GuestMaxCount <= 0)
                return true;

            // 获取已用次数
            int used = GetUsageCount(config.StorageKey);
            // Example with max 3: used 0 or 1 passes silently, used 2 asks for confirmation as the
            // last free use, and used 3 or more is refused.
            int max = config.GuestMaxCount;

            // 是否用完
            if (used >= max)
            {
                var result = MessageBox.Show(
                    $"访客模式最多可免费使用 {max} 次【{config.Name}】。\n\n" +
                    $"您已用完所有免费次数，登录后可无限使用。\n\n" +
                    $"是否前往登录？",
                    "免费次数已用完",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    var loginWindow = new LoginWindow();
                    loginWindow.ShowDialog();
                }

                // This refuses even when the guest logs in from this dialog, so the caller has to
                // run Check again to proceed.
                return false;
            }

            // 还剩1次 → 提示
            if (max - used == 1)
            {
                var result = MessageBox.Show(
                    $"这是您最后 1 次免费使用【{config.Name}】的机会。\n\n" +
                    $"登录后可无限使用。\n\n" +
                    $"是否继续？",
                    "最后一次免费机会",
                    MessageBoxButton.YesNo, MessageBoxImage.Information);

                // With max 1 and no prior use, this confirmation appears on the very first
                // attempt. Declining returns false without counting a use.
                if (result != MessageBoxResult.Yes)
                    return false;
            }

            // 记录使用
            IncrementUsage(config.StorageKey);
            // The count is recorded before the caller runs the feature, so the use counts whatever
            // happens afterwards.
            return true;
        }

        /// <summary>
        /// 获取某功能已使用次数
        /// </summary>
        public static int GetUsageCount(FeatureKey key)
        {
            if (!FeatureRegistry.TryGetValue(key, out var config))
                return 0;
            return GetUsageCount(config.StorageKey);
        }

        /// <summary>
        /// 重置某功能的使用计数
        /// </summary>
        public static void ResetUsage(FeatureKey key)
        {
            if (!FeatureRegistry.TryGetValue(key, out var config))
                return;
            try
            {
                // Deleting the file resets the count, because a missing file reads as zero. Errors
                // are ignored.
                var file = Path.Combine(_usageDir, $"{config.StorageKey}.txt");
                if (File.Exists(file))
                    File.Delete(file);
            }
            catch { }
        }

        /// <summary>
        /// 重置所有功能的使用计数
        /// </summary>
        public static void ResetAllUsage()
        {
            try
            {
                if (Directory.Exists(_usageDir))
                {
                    // This removes every .txt file in the usage folder, including any that is not
                    // tied to a registered feature.
                    foreach (var f in Directory.GetFiles(_usageDir, "*.txt"))
                        File.Delete(f);
                }
            }
            catch { }
        }

        /// <summary>
        /// 获取功能配置
        /// </summary>
        public static FeatureConfig? GetConfig(FeatureKey key)
        {
            // Returns null for features that are not in the registry.
            FeatureRegistry.TryGetValue(key, out var config);
            return config;
        }

        // ====== 内部方法 ======

        private static readonly string _usageDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AcademicPaperAssistant", "GuestUsage");

        private static int GetUsageCount(string storageKey)
        {
            try
            {
                var file = Path.Combine(_usageDir, $"{storageKey}.txt");
                // A missing file, unreadable content or non-integer text all count as zero uses.
                if (!File.Exists(file)) return 0;
                var text = File.ReadAllText(file).Trim();
                return int.TryParse(text, out var n) ? n : 0;
            }
            catch { return 0; }
        }

        private static void IncrementUsage(string storageKey)
        {
            try
            {
                // This reads, changes and writes back the count: it creates the folder if needed,
                // reads the current count and writes count + 1, so a file holding 2 becomes 3.
                // Errors are swallowed, so the count may stay unchanged.
                Directory.CreateDirectory(_usageDir);
                var file = Path.Combine(_usageDir, $"{storageKey}.txt");
                var count = GetUsageCount(storageKey);
                File.WriteAllText(file, (count + 1).ToString());
            }
            catch { }
        }
    }
}
