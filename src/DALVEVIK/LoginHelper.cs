/*
 * Gates UI features on the login state reported by BackendApiClient, using WPF message boxes and,
 * where offered, a modal LoginWindow when the user is not signed in. Guests get a per-feature free
 * quota, counted in plain-text files under the local application data folder, one file per feature
 * key holding the number of uses. When a session has lapsed, RequireLogin clears the token and the
 * cached config and points data, launches a new copy of the executable and shuts the current
 * application down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 登录状态检查助手
    /// </summary>
    public static class LoginHelper
    {
        /// <summary>
        /// 检查用户是否已登录
        /// </summary>
        public static bool IsLoggedIn()
        {
            return BackendApiClient.IsLoggedIn();
        }

        /// <summary>
        /// 检查用户是否已登录（别名）
        /// </summary>
        public static bool IsUserLoggedIn()
        {
            return IsLoggedIn();
        }

        /// <summary>
        /// 获取当前登录用户的Token
        /// </summary>
        public static string GetUserToken()
        {
            return BackendApiClient.GetUserToken();
        }

        /// <summary>
        /// 检查登录状态，如果未登录则提示并阻止操作
        /// </summary>
        /// <param name="featureName">功能名称（用于提示信息）</param>
        /// <returns>true=已登录可以继续，false=未登录需要登录</returns>
        public static bool CheckLogin(string featureName = "此功能")
        {
            if (IsLoggedIn())
            {
                return true;
            }

            // The Yes button opens LoginWindow modally, but the method returns false whether or
            // not the user then logs in, so the caller has to check again before going on.
            var result = MessageBox.Show(
                $"您需要登录才能使用{featureName}。\n\n" +
                $"点击\"是\"前往登录。",
                "需要登录",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // 打开登录窗口
                var loginWindow = new LoginWindow();
                loginWindow.ShowDialog();
            }

            return false;
        }

        /// <summary>
        /// 检查登录状态，如果未登录则直接提示警告（不打开登录窗口）
        /// 适用于已经在登录界面的情况
        /// </summary>
        /// <param name="featureName">功能名称（用于提示信息）</param>
        /// <returns>true=已登录可以继续，false=未登录</returns>
        public static bool CheckLoginWithWarning(string featureName = "此功能")
        {
            if (IsLoggedIn())
            {
                return true;
            }

            // Only warns: no login window is opened, which suits callers already on the login
            // screen.
            MessageBox.Show(
                $"您需要登录才能使用{featureName}。\n\n" +
                $"请先登录您的账户。",
                "需要登录",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return false;
        }

        /// <summary>
        /// 强制要求登录，未登录则退出当前操作并跳转登录
        /// 前置检查：如果Token已过期，主动重启应用
        /// </summary>
        /// <param name="featureName">功能名称</param>
        public static void RequireLogin(string featureName = "此功能")
        {
            // A logged-in user passes through with no effect; otherwise the user is warned and the
            // application is restarted.
            if (!IsLoggedIn())
            {
                MessageBox.Show(
                    $"会话已过期或未登录，请重新登录以继续使用{featureName}。",
                    "会话过期",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // 主动退出登录状态并重启
                LogoutAndRestart();
            }
        }

        /// <summary>
        /// 访客模式：检查功能使用次数限制
        /// 登录用户无限制（需在调用前先判断 IsLoggedIn）
        /// 访客每个功能最多免费 2 次，第2次时弹确认
        /// </summary>
        /// <param name="featureKey">功能唯一键名（如 "proofread", "topic_selection"）</param>
        /// <param name="maxCount">最大免费次数（默认2）</param>
        /// <param name="featureName">功能中文名（用于提示）</param>
        /// <param name="consumeOnAllow">是否在通过时立即消费一次免费配额（默认true）</param>
        /// <returns>true=可以使用（已重置/消费了次数），false=被限制（已弹提示，禁止继续）</returns>
        public static bool CheckGuestLimit(string featureKey, int maxCount, string featureName, bool consumeOnAllow = true)
        {
            // Logged-in users skip the quota entirely and nothing is counted for them.
            if (IsLoggedIn())
                return true; // 登录用户无限制

            int used = GetGuestUsageCount(featureKey);

            // Example with maxCount 2: used 0 passes without a prompt and records 1; used 1 leaves
            // remaining 1, so the last-chance confirmation appears and Yes records 2; used 2 lands
            // here and is refused, with an offer to log in.
            if (used >= maxCount)
            {
                // 用完了，弹登录提示
                var result = MessageBox.Show(
                    $"访客模式最多可免费使用 {maxCount} 次【{featureName}】。\n\n" +
                    $"您已用完所有免费次数，登录后可无限使用。\n\n" +
                    $"是否前往登录？",
                    "免费次数已用完",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    var loginWindow = new LoginWindow();
                    loginWindow.ShowDialog();
                }

                return false;
            }

            // 还有剩余次数
            int remaining = maxCount - used;

            // 最后一次免费机会：弹确认
            if (remaining == 1)
            {
                var confirm = MessageBox.Show(
                    $"这是您最后 1 次免费使用【{featureName}】的机会。\n\n" +
                    $"登录后可无限使用。\n\n" +
                    $"是否继续？",
                    "最后一次免费机会",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                // Declining the last chance returns false without counting, so that use is still
                // available later.
                if (confirm != MessageBoxResult.Yes)
                {
                    // 用户选择取消，不计入配额
                    return false;
                }
            }

            // 确认可以使用，计入配额
            if (consumeOnAllow)
            {
                // With consumeOnAllow false the count is left unchanged here, and the caller has
                // to call IncrementGuestUsage itself when the feature actually runs.
                IncrementGuestUsage(featureKey);
            }
            return true;
        }

        /// <summary>
        /// 访客模式：获取某功能已使用次数
        /// </summary>
        public static int GetGuestUsageCount(string featureKey)
        {
            // A missing file, a read error or non-numeric content all count as zero uses.
            try
            {
                // The feature key becomes the file name directly; for example, proofread maps to
                // proofread.txt.
                string filePath = Path.Combine(_usageDir, featureKey + ".txt");
                if (!File.Exists(filePath))
                    return 0;
                string val = File.ReadAllText(filePath).Trim();
                return int.TryParse(val, out var n) ? n : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 访客模式：增加某功能使用次数并保存
        /// </summary>
        public static void IncrementGuestUsage(string featureKey)
        {
            try
            {
                // Creates the folder on first use, then re-reads the current count and writes it
                // back plus one; any I/O error is swallowed, so the count may stay unchanged.
                Directory.CreateDirectory(_usageDir);
                string filePath = Path.Combine(_usageDir, featureKey + ".txt");
                int current = GetGuestUsageCount(featureKey);
                File.WriteAllText(filePath, (current + 1).ToString());
            }
            catch
            {
                // 静默处理，不影响业务
            }
        }

        /// <summary>
        /// Per-user folder AcademicPaperAssistant\GuestUsage under local application data, shared
        /// by the read and increment methods.
        /// </summary>
        private static readonly string _usageDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AcademicPaperAssistant", "GuestUsage");

        /// <summary>
        /// 退出登录并重启应用
        /// </summary>
        public static void LogoutAndRestart()
        {
            try
            {
                // 1. 清除所有本地Token
                BackendApiClient.ClearToken();
                // The token and the config and points caches are cleared before the relaunch.
                ConfigService.ClearCache();
                PointsService.ClearCache();

                // 2. 获取当前应用路径（兼容单文件发布）
                string? exePath = null;

                try
                {
                    // Environment.ProcessPath is tried first, and the main module's file name is
                    // used when it is empty; an exception from either lookup is swallowed.
                    exePath = Environment.ProcessPath;
                }
                catch { }

                if (string.IsNullOrWhiteSpace(exePath))
                {
                    try
                    {
                        using var currentProcess = Process.GetCurrentProcess();
                        exePath = currentProcess.MainModule?.FileName;
                    }
                    catch { }
                }

                if (string.IsNullOrWhiteSpace(exePath))
                {
                    // When no path is found the user is told to restart manually, yet Shutdown
                    // below still runs, so the application closes without starting a new instance.
                    MessageBox.Show("无法确定应用路径，请手动重启。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    // 3. 启动新实例（UseShellExecute=true 让系统自动选择正确方式启动可执行文件）
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exePath,
                        UseShellExecute = true
                    });
                }

                // 4. 关闭当前应用
                Application.Current.Shutdown();
            }
            catch (Exception)
            {
                // Reached when clearing, launching or shutting down throws; because Shutdown is
                // skipped in that case, the application stays open.
                MessageBox.Show("无法重启应用，请手动重启。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
