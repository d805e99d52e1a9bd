/*
 * Opens pages of the backend website in the system's default browser, passing the signed-in user's
 * token as an escaped query parameter. Each public method first checks for a token. Without one it
 * shows a warning and opens nothing.
 */
using System;
using System.Windows;
using System.Diagnostics;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    public static class WebBrowserHelper
    {
        /// <summary>
        /// Trimmed once when the class is initialized, so the paths appended below, which start
        /// with "/", never produce a double slash.
        /// </summary>
        private static readonly string BASE_URL = BackendApiClient.BaseUrl.TrimEnd('/');

        public static void OpenUserCenter()
        {
            string userToken = GetUserToken();
            if (string.IsNullOrEmpty(userToken))
            {
                MessageBox.Show("未找到登录信息，请先登录", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string url = $"{BASE_URL}/index/user/index.html?token={Uri.EscapeDataString(userToken)}";
            OpenUrlInBrowser(url);
        }

        public static void OpenRechargePage()
        {
            string userToken = GetUserToken();
            if (string.IsNullOrEmpty(userToken))
            {
                MessageBox.Show("未找到登录信息，请先登录", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string url = $"{BASE_URL}/index/packages/index.html?token={Uri.EscapeDataString(userToken)}";
            OpenUrlInBrowser(url);
        }

        public static void OpenAccountSettings()
        {
            string userToken = GetUserToken();
            if (string.IsNullOrEmpty(userToken))
            {
                MessageBox.Show("未找到登录信息，请先登录", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The "#/profile" fragment follows the query string, so the token still reaches the
            // server and the fragment stays with the browser.
            string url = $"{BASE_URL}/index/user/index.html?token={Uri.EscapeDataString(userToken)}#/profile";
            OpenUrlInBrowser(url);
        }

        private static string GetUserToken()
        {
            var token = BackendApiClient.GetUserToken();
            // Null is turned into an empty string so callers need only one emptiness check.
            return token ?? "";
        }

        private static void OpenUrlInBrowser(string url)
        {
            try
            {
                // UseShellExecute must be true for a URL to open through the registered browser;
                // without it the URL is treated as an executable file name and the start fails.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开网页失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
