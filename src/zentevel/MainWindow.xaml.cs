/*
 * Runs the application's main window, a custom-chrome shell that sizes itself to the screen, hides
 * to the tray instead of closing, and shows the user's name and points. A window-procedure hook
 * rewrites WM_GETMINMAXINFO so that maximizing fills the current monitor's work area, while
 * StateChanged adjusts the border and the maximize glyph to match. The constructor hosts the home
 * page and starts a user session. After that the display is refreshed on window activation, on a
 * five-minute timer and on points-change events, each refresh going from the server to the local
 * JSON cache to the named text blocks. The session is torn down in Closed, which Closing lets
 * through only after RequestClose has set its flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in InitializeUserInfoRefreshTimer, then stopped and cleared in StopUserSession;
        /// it is null before the session starts and after it ends.
        /// </summary>
        private DispatcherTimer? _userInfoRefreshTimer;
        /// <summary>
        /// Time of the last throttled refresh. MinValue passes any interval check, so the first
        /// RefreshUserInfoIfNeeded call always refreshes. Only RefreshUserInfoIfNeeded sets it; the
        /// direct refreshes in StartUserSession and Logout_Click leave it unchanged.
        /// </summary>
        private DateTime _lastUserInfoUpdate = DateTime.MinValue;

        /// <summary>
        /// Set only by RequestClose; while it is false, every Closing is cancelled and the window
        /// is hidden instead.
        /// </summary>
        private bool _isReallyClosing;

        /// <summary>
        /// WindowProc uses this to find the monitor the window is on, so maximizing works on a
        /// secondary screen too.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr handle, uint flags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        // 物理像素结构体定义 (解决高DPI或非主屏幕下由于逻辑像素截断导致的遮挡问题)
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; public POINT(int x, int y) { X = x; Y = y; } }

        /// <summary>
        /// Mirrors the native structure that Windows passes through lParam with WM_GETMINMAXINFO.
        /// The field order must match the native layout because WindowProc marshals it in and out
        /// of that memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO { public POINT ptReserved; public POINT ptMaxSize; public POINT ptMaxPosition; public POINT ptMinTrackSize; public POINT ptMaxTrackSize; }

        /// <summary>
        /// cbSize has to hold the structure size before GetMonitorInfo is called, which WindowProc
        /// does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }

        /// <summary>
        /// Edges in physical pixels; width is Right minus Left and height is Bottom minus Top.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        public MainWindow()
        {
            App.TraceStartup("MainWindow.ctor enter");
            // InitializeComponent must run first so that named elements such as ContentArea and
            // MaxRestoreBtn exist before ShowHomePage and the event handlers touch them.
            InitializeComponent();
            App.TraceStartup("MainWindow.InitializeComponent done");

            // 适配屏幕分辨率
            AdaptToScreen();

            // 监听最大化状态变化
            StateChanged += MainWindow_StateChanged;

            // 窗口初始化后设置钩子
            SourceInitialized += MainWindow_SourceInitialized;

            // 清理会话事件
            Closed += MainWindow_Closed;

            // 拦截关闭（最小化到托盘）
            Closing += MainWindow_Closing;
            App.TraceStartup("MainWindow events wired");

            // 预初始化 Markdown 渲染 WebView2（提前到首屏期间预热）
            Loaded += async (s, e) =>
            {
                // The Loaded handler is async void, so this catch keeps a failed WebView2 warm-up
                // from escaping; the failure only writes a debug line and the window carries on.
                try
                {
                    await MarkdownRenderService.Instance.InitializeAsync(WebView2Host);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[MainWindow] Markdown 渲染预初始化失败: {ex.Message}");
                }
            };

            App.TraceStartup("MainWindow ctor done, calling ShowHomePage");
            // 默认加载首页（首帧渲染）
            ShowHomePage();
            App.TraceStartup("MainWindow.ShowHomePage done, calling StartUserSession");

            // 注册积分变化事件监听器和用户会话初始化
            StartUserSession();
            App.TraceStartup("MainWindow ctor complete");
        }

        /// <summary>
        /// 适配屏幕分辨率
        /// </summary>
        private void AdaptToScreen()
        {
            // 获取工作区宽度（排除任务栏）
            var workAreaWidth = SystemParameters.WorkArea.Width;
            // Example: a 1920×1040 work area gives 1766.4×956.8, while a 2560×1400 work area is
            // capped at 1920×1080.
            var workAreaHeight = SystemParameters.WorkArea.Height;

            // 窗口宽度：工作区宽度的 92%，最大 1920
            this.Width = Math.Min(1920, workAreaWidth * 0.92);

            // 窗口高度：工作区高度的 92%，最大 1080
            this.Height = Math.Min(1080, workAreaHeight * 0.92);
        }

        /// <summary>
        /// 窗口状态改变处理
        /// </summary>
        private void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            // When maximized, a 6-pixel border on each side adds 12 pixels to each dimension,
            // which matches the 12 pixels added to the maximum size below.
            if (WindowState == WindowState.Maximized)
            {
                // 最大化时设置工作区限制
                // Windows 会自动给最大化窗口留边距，所以实际显示时会填满整个工作区
                MaxHeight = SystemParameters.WorkArea.Height + 12;
                MaxWidth = SystemParameters.WorkArea.Width + 12;
                BorderThickness = new Thickness(6);
                MaxRestoreBtn.Content = "❐"; // 还原图标
            }
            else
            {
                // Leaving the maximized state resets the limits to infinity and removes the
                // border, so the restored window can be resized freely.
                MaxHeight = double.PositiveInfinity;
                MaxWidth = double.PositiveInfinity;
                BorderThickness = new Thickness(0);
                MaxRestoreBtn.Content = "□"; // 最大化图标
            }
        }

        /// <summary>
        /// 窗口初始化后设置窗口过程钩子 (WindowProc Hook)
        /// </summary>
        private void MainWindow_SourceInitialized(object? sender, EventArgs e)
        {
            // The native handle exists only once SourceInitialized fires, which is why the hook is
            // installed here and not in the constructor.
            var handle = new WindowInteropHelper(this).Handle;
            var source = HwndSource.FromHwnd(handle);
            // If no HwndSource is found, no hook is installed and maximizing uses the default
            // sizes from Windows.
            source?.AddHook(WindowProc);
        }

        /// <summary>
        /// 消息处理函数，用以拦截并重绘 WM_GETMINMAXINFO 消息
        /// </summary>
        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_GETMINMAXINFO = 0x0024;
            if (msg == WM_GETMINMAXINFO)
            {
                // 提取原生 MINMAXINFO 结构体
                var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);

                // 获取当前显示窗口所依附的显示器句柄
                var monitor = MonitorFromWindow(hwnd, 2); // MONITOR_DEFAULTTONEAREST = 2

                // If no monitor handle comes back, the structure is left as Windows filled it in,
                // but the message is still marked handled below.
                if (monitor != IntPtr.Zero)
                {
                    var monitorInfo = new MONITORINFO();
                    // cbSize must be set before the call so that GetMonitorInfo accepts the
                    // structure.
                    monitorInfo.cbSize = Marshal.SizeOf(monitorInfo);
                    GetMonitorInfo(monitor, ref monitorInfo);

                    // rcWork 表示显示器可用工作区 (即不遮挡任务栏)
                    // rcMonitor 表示整个显示器物理区域
                    var rcWork = monitorInfo.rcWork;
                    // Both rectangles are in virtual-screen pixels. The maximized position is made
                    // relative to the monitor by subtracting rcMonitor: on a monitor at Left 1920
                    // with a 48-pixel taskbar on its left edge, rcWork.Left is 1968, so X becomes
                    // 48.
                    var rcMonitor = monitorInfo.rcMonitor;

                    // 设置最大化位置和大小为工作区，保证不被 Windows 传递为预估偏移值
                    mmi.ptMaxPosition.X = rcWork.Left - rcMonitor.Left;
                    mmi.ptMaxPosition.Y = rcWork.Top - rcMonitor.Top;
                    // The maximized size is the work area's size. For example, a 1920×1080 monitor
                    // with a 40-pixel bottom taskbar gives 1920×1040.
                    mmi.ptMaxSize.X = rcWork.Right - rcWork.Left;
                    mmi.ptMaxSize.Y = rcWork.Bottom - rcWork.Top;

                    // 重新打包更新内存并返回
                    Marshal.StructureToPtr(mmi, lParam, true);
                }

                // Marking the message handled makes WPF return IntPtr.Zero without default
                // processing, so Windows uses the edited structure.
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// 窗口关闭事件
        /// </summary>
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Reached only after RequestClose, so the close goes ahead and Closed then stops the
            // user session.
            if (_isReallyClosing)
            {
                return;
            }

            // Cancelling keeps the window object alive so it can be shown again from the tray.
            // Closed and StopUserSession do not run on this path.
            e.Cancel = true;
            Hide();
            LoggerService.Log("app_minimize_to_tray", "应用已最小化到系统托盘", LogLevel.Info);
        }

        /// <summary>
        /// 真正关闭窗口（不再最小化到托盘）
        /// </summary>
        public void RequestClose()
        {
            // The flag must be set before Close, because Close raises Closing synchronously and
            // Closing reads the flag.
            _isReallyClosing = true;
            Close();
        }

        /// <summary>
        /// 显示首页
        /// </summary>
        public void ShowHomePage()
        {
            // An existing HomePage is kept, so repeated calls neither rebuild it nor reset its
            // state.
            if (ContentArea.Content is not HomePage)
            {
                ContentArea.Content = new HomePage();
            }
        }

        public void ShowHelpPage()
        {
            // Help opens as a separate tool window through WindowManager and does not replace
            // ContentArea.
            WindowManager.OpenToolWindow("Help", "使用帮助");
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click toggles maximize. MaximizeButton_Click never reads its event
            // arguments, so passing null! there is harmless.
            if (e.ClickCount == 2)
            {
                MaximizeButton_Click(sender, null!);
            }
            else
            {
                // DragMove requires the left mouse button to be down, which this handler's event
                // guarantees.
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Hides the window directly without calling Close, so Closing is not raised. It writes
            // the same log entry as the Closing path.
            Hide();
            LoggerService.Log("app_minimize_to_tray", "应用已最小化到系统托盘", LogLevel.Info);
        }

        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            // Closed is raised only for a close that was not cancelled, which happens after
            // RequestClose.
            StopUserSession();
        }

        /// <summary>
        /// 启动用户会话 - 监听积分变化、定时刷新用户信息
        /// </summary>
        private void StartUserSession()
        {
            // 监听窗口激活事件 - 积分使用后回到窗口时主动刷新
            Activated += MainWindow_Activated;

            // 注册积分变化通知(供 DocumentFormattingPage 使用)
            AcademicPaperAssistant.Services.PointsService.OnPointsChanged += OnPointsServiceChanged;

            // 立即刷新一次用户信息
            _ = UpdateUserInfoDisplay();

            // 启动定时刷新(5分钟)，补偿外部浏览器支付等场景
            InitializeUserInfoRefreshTimer();
        }

        /// <summary>
        /// 初始化用户信息定时刷新计时器(5分钟后刷新)
        /// </summary>
        private void InitializeUserInfoRefreshTimer()
        {
            // Ticks every five minutes. Each tick goes through RefreshUserInfoIfNeeded with its
            // default 30-second throttle, so a tick soon after an activation refresh does nothing.
            _userInfoRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(5)
            };
            // The async lambda needs no catch of its own, because RefreshUserInfoIfNeeded catches
            // refresh failures.
            _userInfoRefreshTimer.Tick += async (s, e) => await RefreshUserInfoIfNeeded();
            _userInfoRefreshTimer.Start();
        }

        /// <summary>
        /// 窗口激活事件 - 积分使用后回到窗口时主动刷新
        /// </summary>
        private async void MainWindow_Activated(object? sender, EventArgs e)
        {
            // Uses a 10-second throttle: returning to the window 7 seconds after the last refresh
            // does nothing, while returning after 12 seconds refreshes.
            await RefreshUserInfoIfNeeded(TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// 积分服务变化事件回调(供 DocumentFormattingPage 扣费后触发)
        /// </summary>
        private void OnPointsServiceChanged(int remainingPoints)
        {
            // Invoke runs the update on the window's UI thread whatever thread raised the event,
            // and it blocks that caller until the update is done.
            Dispatcher.Invoke(() =>
            {
                // FindName returns null for a missing element, and each null check then skips that
                // element.
                var pointsText = FindName("PointsTextBlock") as TextBlock;
                var popupPointsText = FindName("PopupPointsTextBlock") as TextBlock;
                if (pointsText != null)
                    pointsText.Text = $"{remainingPoints} 积分";
                if (popupPointsText != null)
                    popupPointsText.Text = $"剩余积分: {remainingPoints}";
            });
        }

        /// <summary>
        /// 按最小刷新间隔刷新用户信息(避免频繁请求服务器)
        /// </summary>
        private async Task RefreshUserInfoIfNeeded(TimeSpan? minInterval = null)
        {
            // Example: with the default 30 seconds and a last update 20 seconds ago, 20 < 30 and
            // the method returns; at 31 seconds it refreshes.
            var interval = minInterval ?? TimeSpan.FromSeconds(30);
            if (DateTime.Now - _lastUserInfoUpdate < interval)
                return;
            // The time is stamped before the await, so an activation or tick that arrives while a
            // request is running is throttled instead of starting a second request.
            _lastUserInfoUpdate = DateTime.Now;
            try
            {
                await UpdateUserInfoDisplay();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MainWindow] 刷新用户信息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 更新用户信息显示
        /// </summary>
        private async Task UpdateUserInfoDisplay()
        {
            try
            {
                // A logged-in user gets the server and cache path; anyone else is shown as a guest
                // with 0 points.
                if (BackendApiClient.IsLoggedIn())
                {
                    await UpdatePointsDisplay();
                }
                else
                {
                    SetUserInfoDisplay("游客", "0 积分");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MainWindow] 更新用户显示失败: {ex.Message}");
                // Any failure, including one while checking login state, falls back to the guest
                // display.
                SetUserInfoDisplay("游客", "0 积分");
            }
        }

        /// <summary>
        /// 更新积分显示
        /// </summary>
        private async Task UpdatePointsDisplay()
        {
            try
            {
                // 先从服务器获取最新用户信息，确保昵称和积分都是最新的
                await RefreshUserInfoFromServer();

                // The balance is fetched after the server refresh. If fetching the balance throws,
                // control goes to the outer catch, which shows the fetch-failed text.
                var balance = await PointsService.GetBalanceAsync();
                var pointsText = $"{balance.TotalPoints} 积分";

                // 读取本地缓存的用户信息获取昵称
                string userName = "正式用户";
                try
                {
                    // Reads back the cache that RefreshUserInfoFromServer has just written. If
                    // that refresh returned early or failed, an older cache file or the default
                    // name is used.
                    var userInfoPath = GetUserInfoFilePath();
                    if (File.Exists(userInfoPath))
                    {
                        var userInfoJson = File.ReadAllText(userInfoPath);
                        var userInfo = JsonSerializer.Deserialize<UserInfo>(userInfoJson);
                        // Nickname comes first and Username second. The ?? operator skips only
                        // null, so an empty nickname string is shown as an empty name.
                        if (userInfo != null)
                            userName = userInfo.Nickname ?? userInfo.Username ?? "正式用户";
                    }
                }
                catch (Exception ex) { Debug.WriteLine($"[MainWindow] 读取用户信息缓存失败: {ex.Message}"); }

                SetUserInfoDisplay(userName, pointsText);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MainWindow] 更新积分显示失败: {ex.Message}");
                // Keeps the logged-in label but signals that the points could not be read.
                SetUserInfoDisplay("正式用户", "积分获取失败");
            }
        }

        /// <summary>
        /// 从服务器刷新用户信息并更新本地缓存
        /// </summary>
        private async Task RefreshUserInfoFromServer()
        {
            try
            {
                // With no token, no request is made and the cache file stays as it was.
                var token = BackendApiClient.GetUserToken();
                if (string.IsNullOrEmpty(token))
                    return;

                // The request has a 5-second timeout; a timeout or network error lands in the
                // catch below and is only logged.
                var result = await HttpClientManager.GetAsync(BackendApiClient.ApiBaseUrl + "user/verify", token, TimeSpan.FromSeconds(5));

                if (result.IsSuccessStatusCode)
                {
                    var verifyResponseStr = await result.Content.ReadAsStringAsync();
                    var verifyResponse = JsonSerializer.Deserialize<JsonElement>(verifyResponseStr);

                    // The cache is rewritten only when code is 1 and data.user exists. A code
                    // value that is not a number makes GetInt32 throw, which the catch below
                    // handles.
                    if (verifyResponse.TryGetProperty("code", out var codeElement) && codeElement.GetInt32() == 1
                        && verifyResponse.TryGetProperty("data", out var dataElement)
                        && dataElement.TryGetProperty("user", out var userElement))
                    {
                        // 更新本地缓存
                        var userInfo = new UserInfo
                        {
                            Id = userElement.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0,
                            Username = userElement.TryGetProperty("username", out var uNameEl) ? uNameEl.GetString() : "",
                            Nickname = userElement.TryGetProperty("nickname", out var nickEl) ? nickEl.GetString() : "",
                            Email = userElement.TryGetProperty("email", out var emailEl) ? emailEl.GetString() : "",
                            Mobile = userElement.TryGetProperty("mobile", out var mobileEl) ? mobileEl.GetString() : "",
                            Avatar = userElement.TryGetProperty("avatar", out var avatarEl) ? avatarEl.GetString() : ""
                        };

                        // Fields missing from the response are stored as 0 for the id and as an
                        // empty string for the others.
                        var userInfoJson = JsonSerializer.Serialize(userInfo);
                        // Overwrites the whole cache file. A write failure, such as a missing
                        // folder, is caught below and only logged.
                        File.WriteAllText(GetUserInfoFilePath(), userInfoJson);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MainWindow] 从服务器刷新用户信息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 设置用户信息显示
        /// </summary>
        private void SetUserInfoDisplay(string userName, string pointsText)
        {
            // Marshals onto the UI thread, so refresh code that resumes on another thread can call
            // this method.
            Dispatcher.Invoke(() =>
            {
                // 更新导航栏显示
                var pointsTextBlock = FindName("PointsTextBlock") as TextBlock;
                var userNameTextBlock = FindName("UserNameTextBlock") as TextBlock;
                var userLevelTextBlock = FindName("UserLevelTextBlock") as TextBlock;

                if (pointsTextBlock != null)
                    pointsTextBlock.Text = pointsText;
                if (userNameTextBlock != null)
                    userNameTextBlock.Text = userName;
                // The level label follows the login state at the time of the call, not the
                // userName argument.
                if (userLevelTextBlock != null)
                    userLevelTextBlock.Text = BackendApiClient.IsLoggedIn() ? "正式用户" : "普通用户";

                // 更新弹出面板显示
                var popupUserName = FindName("PopupUserNameTextBlock") as TextBlock;
                var popupPoints = FindName("PopupPointsTextBlock") as TextBlock;

                if (popupUserName != null)
                    popupUserName.Text = userName;
                // The popup strips " 积分" from the points text: "120 积分" becomes "剩余积分: 120". The
                // failure text "积分获取失败" has no leading space, so it is shown unchanged after the
                // prefix.
                if (popupPoints != null)
                    popupPoints.Text = "剩余积分: " + pointsText.Replace(" 积分", "");
            });
        }

        /// <summary>
        /// 获取用户信息文件路径
        /// </summary>
        private static string GetUserInfoFilePath()
        {
            // Reading and writing both use this one path, under the local application data folder.
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var appFolder = Path.Combine(appDataPath, "AcademicPaperAssistant");
            return Path.Combine(appFolder, "user_info.json");
        }

        /// <summary>
        /// 用户信息按钮点击
        /// </summary>
        private void UserInfoButton_Click(object sender, MouseButtonEventArgs e)
        {
            var popup = FindName("UserMenuPopup") as System.Windows.Controls.Primitives.Popup;
            if (popup != null)
            {
                // Toggles the popup and marks the mouse event handled so it stops routing further.
                popup.IsOpen = !popup.IsOpen;
                e.Handled = true;
            }
        }

        /// <summary>
        /// 充值积分点击
        /// </summary>
        private void RechargePoints_Click(object sender, RoutedEventArgs e)
        {
            // Each menu action closes the popup first so that it does not stay open over the page
            // or browser it opens.
            CloseUserMenu();
            WebBrowserHelper.OpenRechargePage();
        }

        /// <summary>
        /// 注册点击 - 从用户菜单进入
        /// </summary>
        private void RegisterAccount_Click(object sender, RoutedEventArgs e)
        {
            CloseUserMenu();
            try
            {
                // UseShellExecute = true lets the operating system open the URL in the default
                // browser. If that fails, an error box is shown.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "http://www.research-portal.example/index/user/register.html",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开注册页面失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 账户设置点击
        /// </summary>
        private void AccountSettings_Click(object sender, RoutedEventArgs e)
        {
            CloseUserMenu();
            WebBrowserHelper.OpenAccountSettings();
        }

        /// <summary>
        /// 帮助中心点击
        /// </summary>
        private void HelpCenter_Click(object sender, RoutedEventArgs e)
        {
            CloseUserMenu();
            ShowHelpPage();
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            CloseUserMenu();

            // Any answer other than Yes returns without changing any state.
            var result = MessageBox.Show("确定要退出登录吗？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // 清除登录状态和本地缓存
                BackendApiClient.ClearToken();
                ConfigService.ClearCache();
                PointsService.ClearCache();

                MessageBox.Show("已退出当前账号，请重新登录以继续使用。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);

                // 强制显示登录窗口
                var loginWindow = new LoginWindow();
                // ShowDialog blocks until the login window closes. Only true counts as success;
                // false or null shuts down the whole application.
                var loginResult = loginWindow.ShowDialog();

                if (loginResult == true)
                {
                    // 登录成功，刷新积分和导航
                    _ = UpdateUserInfoDisplay();
                    // The user display is refreshed without waiting for it, and the home page is
                    // kept if it is already shown.
                    ShowHomePage();
                }
                else
                {
                    // 用户取消登录，关闭应用
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                // A failure while clearing state or showing the login window is reported, and the
                // window stays open.
                MessageBox.Show($"退出登录失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 关闭用户菜单Popup(通用帮助方法)
        /// </summary>
        private void CloseUserMenu()
        {
            var popup = FindName("UserMenuPopup") as System.Windows.Controls.Primitives.Popup;
            if (popup != null)
                popup.IsOpen = false;
        }

        /// <summary>
        /// 停止用户会话 - 清理事件监听器
        /// </summary>
        private void StopUserSession()
        {
            // The timer is stopped before the reference is cleared so that no further ticks fire.
            _userInfoRefreshTimer?.Stop();
            _userInfoRefreshTimer = null;

            // 取消积分变化事件监听(静态事件,不 unhook 会导致 MainWindow 永远无法被 GC 回收)
            AcademicPaperAssistant.Services.PointsService.OnPointsChanged -= OnPointsServiceChanged;
        }
    }
}
