/*
 * Shows the current user's name and point balance in a header and a popup menu, and runs the
 * menu's actions. Loaded and the login paths call UpdateUserInfoDisplay, which reads the token,
 * the balance from PointsService and a saved name file. It hands these to SetUserInfoDisplay,
 * which switches to the UI thread and also sets the menu buttons through UpdateMenuVisibility.
 * Balance changes pushed through PointsService.OnPointsChanged update only the two points labels.
 * Logout clears the token and caches, then reopens the login dialog.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.Json;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// UserInfoControl.xaml 的交互逻辑
    /// </summary>
    public partial class UserInfoControl : UserControl
    {
        public UserInfoControl()
        {
            InitializeComponent();

            // 窗口加载时刷新用户信息
            this.Loaded += UserInfoControl_Loaded;
            // PointsService.OnPointsChanged is static, so it keeps this control reachable until
            // the handler is removed. The subscription is made once in the constructor and removed
            // on Unloaded.
            this.Unloaded += UserInfoControl_Unloaded;

            // 订阅积分变化事件
            PointsService.OnPointsChanged += OnPointsServiceChanged;
        }

        /// <summary>
        /// 窗口加载时刷新
        /// </summary>
        private async void UserInfoControl_Loaded(object sender, RoutedEventArgs e)
        {
            await UpdateUserInfoDisplay();
        }

        /// <summary>
        /// 窗口卸载时取消事件订阅
        /// </summary>
        private void UserInfoControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // 取消订阅积分变化事件
            PointsService.OnPointsChanged -= OnPointsServiceChanged;
        }

        /// <summary>
        /// 响应积分服务的变化事件
        /// </summary>
        private void OnPointsServiceChanged(int remainingPoints)
        {
            // 确保在UI线程上更新
            this.Dispatcher.Invoke(() =>
            {
                // 更新主界面积分显示
                string pointsText = $"{remainingPoints} 积分";
                // This runs inside Dispatcher.Invoke, which executes synchronously on the UI
                // thread and blocks the raising thread until both labels are set. For a balance of
                // 120, the main label reads "120 积分" and the popup label reads "剩余积分: 120".
                PointsTextBlock.Text = pointsText;

                // 如果菜单是打开的，也更新菜单中的积分显示
                if (PopupPointsTextBlock != null)
                {
                    PopupPointsTextBlock.Text = $"剩余积分: {remainingPoints}";
                }
            });
        }

        /// <summary>
        /// 更新用户信息显示
        /// </summary>
        public async Task UpdateUserInfoDisplay()
        {
            try
            {
                // 检查是否有token来判断用户是否登录
                var token = GetUserToken();
                // GetUserToken turns a null token into an empty string, so this single check
                // treats both as logged out, and no balance request is made for guests.
                if (string.IsNullOrEmpty(token))
                {
                    // 未登录状态，显示访客信息
                    SetUserInfoDisplay("访客用户", "0 积分", false);
                    return;
                }

                // 从后台获取实时积分数据（强制刷新）
                var balance = await PointsService.GetBalanceAsync(true);
                // The argument asks for a fresh fetch instead of a cached value, and a null
                // balance is shown as 0. If the call throws, the outer catch shows the guest
                // display even though a token exists.
                var pointsText = balance?.TotalPoints ?? 0;

                // 已登录状态，显示用户名（如果已保存）
                var userName = "用户";
                // The display name comes from user_info.json under the local application data
                // folder: Nickname when it is non-empty, otherwise Username. A missing file, bad
                // JSON or a null result keeps the fallback "用户". The empty catch stops name errors
                // from turning the whole display into guest mode.
                try
                {
                    var userInfoPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "AcademicPaperAssistant", "user_info.json");
                    if (File.Exists(userInfoPath))
                    {
                        var json = File.ReadAllText(userInfoPath);
                        var saved = JsonSerializer.Deserialize<UserInfo>(json);
                        if (saved != null)
                            userName = !string.IsNullOrEmpty(saved.Nickname) ? saved.Nickname : saved.Username;
                    }
                }
                catch { }
                // Points are passed with the " 积分" suffix already added, which is the form
                // SetUserInfoDisplay strips for the popup label.
                SetUserInfoDisplay(userName, $"{pointsText} 积分", true);
            }
            catch (Exception)
            {
                // 出错时显示默认信息
                SetUserInfoDisplay("访客用户", "0 积分", false);
            }
        }

        /// <summary>
        /// 设置用户信息显示
        /// </summary>
        private void SetUserInfoDisplay(string userName, string pointsText, bool isLoggedIn)
        {
            // 确保在UI线程上更新
            this.Dispatcher.Invoke(() =>
            {
                // 更新主界面显示
                if (PointsTextBlock != null)
                    PointsTextBlock.Text = pointsText;

                if (UserNameTextBlock != null)
                    UserNameTextBlock.Text = userName;

                if (UserLevelTextBlock != null)
                    UserLevelTextBlock.Text = isLoggedIn ? "正式用户" : "访客";

                // 更新弹出菜单信息
                if (PopupUserNameTextBlock != null)
                    PopupUserNameTextBlock.Text = userName;

                // The popup text is derived from the main text by removing " 积分", so "120 积分"
                // becomes "剩余积分: 120". Callers must pass text in that form, or the suffix stays in
                // the popup.
                if (PopupPointsTextBlock != null)
                    PopupPointsTextBlock.Text = $"剩余积分: {(pointsText.Replace(" 积分", ""))}";

                // Menu visibility is switched inside the same dispatcher call, so labels and
                // buttons change together on the UI thread.
                if (PopupVIPStatusTextBlock != null)
                    PopupVIPStatusTextBlock.Text = $"会员状态: {(isLoggedIn ? "正式用户" : "访客")}";

                // 更新菜单按钮显示状态
                UpdateMenuVisibility(isLoggedIn);
            });
        }

        /// <summary>
        /// 更新菜单按钮的可见性
        /// </summary>
        private void UpdateMenuVisibility(bool isLoggedIn)
        {
            // Logged-in users get recharge, settings, help and logout, and guests get register and
            // login. The API settings button is visible in both states.
            if (isLoggedIn)
            {
                // 已登录状态
                if (RegisterButton != null)
                    RegisterButton.Visibility = Visibility.Collapsed;
                if (LoginButton != null)
                    LoginButton.Visibility = Visibility.Collapsed;
                if (RechargeButton != null)
                    RechargeButton.Visibility = Visibility.Visible;
                if (SettingsButton != null)
                    SettingsButton.Visibility = Visibility.Visible;
                if (ApiSettingsButton != null)
                    ApiSettingsButton.Visibility = Visibility.Visible;
                if (HelpButton != null)
                    HelpButton.Visibility = Visibility.Visible;
                if (LogoutSeparator != null)
                    LogoutSeparator.Visibility = Visibility.Visible;
                if (LogoutButton != null)
                    LogoutButton.Visibility = Visibility.Visible;
            }
            else
            {
                // 访客状态
                if (RegisterButton != null)
                    RegisterButton.Visibility = Visibility.Visible;
                if (LoginButton != null)
                    LoginButton.Visibility = Visibility.Visible;
                if (RechargeButton != null)
                    RechargeButton.Visibility = Visibility.Collapsed;
                if (SettingsButton != null)
                    SettingsButton.Visibility = Visibility.Collapsed;
                if (ApiSettingsButton != null)
                    ApiSettingsButton.Visibility = Visibility.Visible;
                if (HelpButton != null)
                    HelpButton.Visibility = Visibility.Collapsed;
                if (LogoutSeparator != null)
                    LogoutSeparator.Visibility = Visibility.Collapsed;
                if (LogoutButton != null)
                    LogoutButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 获取用户token
        /// </summary>
        private static string GetUserToken()
        {
            return BackendApiClient.GetUserToken() ?? "";
        }

        /// <summary>
        /// 用户信息点击事件 - 切换弹出菜单显示状态
        /// </summary>
        private void UserInfoButton_Click(object sender, MouseButtonEventArgs e)
        {
            if (UserMenuPopup != null)
            {
                UserMenuPopup.IsOpen = !UserMenuPopup.IsOpen;
                // Marking the mouse event handled stops it from bubbling to parent elements, so
                // their handlers do not also react to the click that toggled the popup.
                e.Handled = true;
            }
        }

        /// <summary>
        /// 充值积分按钮点击事件
        /// </summary>
        private void RechargePoints_Click(object sender, RoutedEventArgs e)
        {
            // Each menu handler closes the popup before acting, so it does not stay open behind
            // the page, dialog or window that follows.
            if (UserMenuPopup != null)
            {
                UserMenuPopup.IsOpen = false;
            }
            WebBrowserHelper.OpenRechargePage();
        }

        /// <summary>
        /// 注册账号按钮点击事件
        /// </summary>
        private void RegisterAccount_Click(object sender, RoutedEventArgs e)
        {
            if (UserMenuPopup != null)
            {
                UserMenuPopup.IsOpen = false;
            }

            try
            {
                // UseShellExecute lets the operating system open the URL in the default browser,
                // which Process.Start cannot do with shell execution off. The path is appended
                // directly, so BaseUrl must end with a slash for the address to be well formed.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = BackendApiClient.BaseUrl + "index/user/register.html",
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开注册页面失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 登录按钮点击事件
        /// </summary>
        private void Login_Click(object sender, RoutedEventArgs e)
        {
            if (UserMenuPopup != null)
            {
                UserMenuPopup.IsOpen = false;
            }

            var loginWindow = new LoginWindow();
            // ShowDialog blocks until the login window closes and returns true only when it sets
            // DialogResult to true. The refresh is started without awaiting, and
            // UpdateUserInfoDisplay catches its own errors.
            if (loginWindow.ShowDialog() == true)
            {
                // 登录成功后刷新用户信息
                _ = UpdateUserInfoDisplay();
            }
        }

        /// <summary>
        /// API设置按钮点击事件
        /// </summary>
        private void ApiSettings_Click(object sender, RoutedEventArgs e)
        {
            if (UserMenuPopup != null)
            {
                UserMenuPopup.IsOpen = false;
            }

            // 打开API设置窗口
            var parentWindow = Window.GetWindow(this);
            // WindowManager opens the window by the key "ApiSettings", with "API 设置" as its title.
            WindowManager.OpenToolWindow("ApiSettings", "API 设置");
        }

        /// <summary>
        /// 账号设置按钮点击事件
        /// </summary>
        private void AccountSettings_Click(object sender, RoutedEventArgs e)
        {
            if (UserMenuPopup != null)
            {
                UserMenuPopup.IsOpen = false;
            }
            WebBrowserHelper.OpenAccountSettings();
        }

        /// <summary>
        /// 帮助中心按钮点击事件
        /// </summary>
        private void HelpCenter_Click(object sender, RoutedEventArgs e)
        {
            if (UserMenuPopup != null)
            {
                UserMenuPopup.IsOpen = false;
            }

            // 向上查找 MainWindow 并调用 ShowHelpPage
            if (Window.GetWindow(this) is MainWindow mainWindow)
            {
                // Nothing happens when the control is hosted in any window other than MainWindow.
                mainWindow.ShowHelpPage();
            }
        }

        /// <summary>
        /// 检查更新按钮点击事件
        /// </summary>
        private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (UserMenuPopup != null)
            {
                UserMenuPopup.IsOpen = false;
            }

            try
            {
                // The update window opens only when the flag is set and version details are
                // present. The version's ForceUpdate value is passed through as isForceUpdate.
                var (needsUpdate, versionInfo) = await UpdateService.CheckForUpdatesAsync();
                if (needsUpdate && versionInfo != null)
                {
                    var updateWindow = new UpdateWindow(versionInfo, isForceUpdate: versionInfo.ForceUpdate);
                    updateWindow.ShowDialog();
                }
                else
                {
                    MessageBox.Show($"当前已是最新版本！\n\n当前版本：{UpdateService.CurrentVersion}", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged under manual_check_update_failed before the message is
                // shown. Nothing awaits this async void handler, so any exception from the check
                // or the dialog has to be caught here.
                await LoggerService.LogErrorAsync("manual_check_update_failed", ex);
                MessageBox.Show($"检查更新失败：{ex.Message}\n\n请检查网络连接后重试。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 退出登录按钮点击事件
        /// </summary>
        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            if (UserMenuPopup != null)
            {
                UserMenuPopup.IsOpen = false;
            }

            var result = MessageBox.Show("确定要退出登录吗？", "确认",
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Token, configuration cache and points cache are all cleared before the login
                // dialog reopens, so a new login starts without the previous account's data.
                // Cancelling the dialog switches the control to the guest display.
                try
                {
                    // 清除本地存储的认证信息
                    BackendApiClient.ClearToken();

                    // 清除配置缓存
                    ConfigService.ClearCache();

                    // 清除积分缓存
                    PointsService.ClearCache();

                    MessageBox.Show("已退出当前账号，部分功能将受限，请重新登录以获得完整体验。",
                        "提示", MessageBoxButton.OK, MessageBoxImage.Information);

                    // 强制重新登录
                    var loginWindow = new LoginWindow();
                    if (loginWindow.ShowDialog() == true)
                    {
                        _ = UpdateUserInfoDisplay();
                    }
                    else
                    {
                        SetUserInfoDisplay("访客用户", "0 积分", false);
                    }
                }
                catch (Exception ex)
                {
                    // An exception from clearing or from the dialogs ends in this error box, and
                    // the display is left as it was.
                    MessageBox.Show($"退出登录失败：{ex.Message}", "错误",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
