/*
 * Hosts a diagram tool inside a WebView2 control, but only for users whose stored token passes a
 * points-balance check; guests see a register/login panel instead. On Loaded, InitializeAsync
 * validates the token, initializes the browser core, and hands off to LoadDiagramPage, which
 * navigates to the service URL with the token as a query parameter. With the mode constant set to
 * true, no local server is started. Otherwise a Node.js dev server is launched through cmd.exe and
 * polled until it answers. The launched process is kept in _nodeProcess and killed when the page
 * unloads. Status labels are written through Dispatcher.Invoke so the helpers can be called from
 * any thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    public partial class DiagramGenerationPage : UserControl
    {
        /// <summary>
        /// Compile-time switch read only in InitializeAsync: true goes straight to loading the
        /// page, false first runs StartDiagramService and then WaitForServiceReady.
        /// </summary>
        private const bool USE_SERVER_MODE = true;
/// <summary>
/// Remote endpoint that the WebView opens; LoadDiagramPage appends the user token to it as a query
/// string.
/// </summary>
private const string REMOTE_SERVICE_URL = "http://203.0.113.10:6002/zh";
        
        /// <summary>
        /// Single address shared by the readiness probe in IsServiceRunning and by navigation in
        /// LoadDiagramPage; it returns the remote constant.
        /// </summary>
        private string ServiceUrl => REMOTE_SERVICE_URL;
        private const int DIAGRAM_SERVICE_PORT = 6002;
        private const string LOCAL_SERVICE_URL = "http://localhost:6002";
        
        /// <summary>
        /// Handle to the cmd.exe process running the dev server. It is assigned only by
        /// StartDiagramService and cleared by StopDiagramService on unload. It stays null when the
        /// service was already answering or when no local server is launched.
        /// </summary>
        private Process? _nodeProcess;
        /// <summary>
        /// Token read from BackendApiClient. Null or empty means guest. CheckUserLoginOptional sets
        /// it and nulls it on a validation exception; LoadDiagramPage reads it to build the URL and
        /// pick the status colour.
        /// </summary>
        private string? _userToken;

        public DiagramGenerationPage()
        {
            InitializeComponent();
            // Async setup runs on Loaded rather than in the constructor, which cannot await. Each
            // time the control is loaded, InitializeAsync runs again.
            Loaded += DiagramGenerationPage_Loaded;
            Unloaded += DiagramGenerationPage_Unloaded;
        }

        // 返回退出按钮事件
        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            WindowManager.GoBack(this);
        }

        // 注册横幅按钮事件（游客模式用）- 打开浏览器注册页面
        private void RegisterBannerBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser. Any
                // failure, such as a missing browser association, is swallowed, so the button then
                // simply does nothing.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "http://www.paper-portal.example/index/user/register.html",
                    UseShellExecute = true
                });
            }
            catch (Exception) { }
        }

        // 登录跳转按钮事件（游客模式用）
        private void GuestLoginBtn_Click(object sender, RoutedEventArgs e)
        {
            // The home window is shown first, and then this page is removed through WindowManager.
            WindowManager.ShowHomeWindow();
            WindowManager.GoBack(this);  // 退出当前页面
        }

        /// <summary>
        /// The handler is async void because event handlers must return void. InitializeAsync
        /// catches its own exceptions, so nothing escapes here.
        /// </summary>
        private async void DiagramGenerationPage_Loaded(object sender, RoutedEventArgs e)
        {
            await InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            try
            {
                UpdateStatus("正在检查服务状态...", "检查中...");
                
                // Login is checked before WebView2 setup, so guests never create the browser core
                // or contact the diagram service.
                bool isLoggedIn = await CheckUserLoginOptional();
                
                if (!isLoggedIn)
                {
                    // Swaps the loading panel for the guest panel and keeps the WebView hidden.
                    // The nested UpdateStatus call issues its own Invoke, which runs inline
                    // because this lambda is already on the dispatcher thread.
                    Dispatcher.Invoke(() =>
                    {
                        LoadingPanel.Visibility = Visibility.Collapsed;
                        GuestPanel.Visibility = Visibility.Visible;
                        DiagramWebView.Visibility = Visibility.Collapsed;
                        UpdateStatus("未登录", "请先注册并登录");
                    });
                    return;
                }
                
                // The core is created before any navigation so that it uses the shared
                // App.WebView2Environment. This also attaches the NavigationCompleted handler
                // before LoadDiagramPage sets Source.
                await InitializeWebView2();
                
                // In this branch only a status line is shown; no local process is started and no
                // polling happens.
                if (USE_SERVER_MODE)
                {
                    UpdateLoadingDetail("使用远程服务器模式...");
                }
                else
                {
                    // StartDiagramService returns early if the service already answers.
                    // WaitForServiceReady throws if the service never responds within its retries.
                    await StartDiagramService();
                    await WaitForServiceReady();
                }
                
                // LoadDiagramPage only starts navigation. The loading panel stays visible until
                // NavigationCompleted reports the outcome.
                LoadDiagramPage();
            }
            catch (Exception ex)
            {
                // Each step rethrows its failure with a prefixed message, so ex.Message shows
                // which stage failed. The loading panel stays visible; only the labels and a modal
                // error dialog change.
                UpdateStatus("初始化失败", "错误");
                System.Diagnostics.Debug.WriteLine($"初始化错误详情: {ex}");
                ServiceStatusText.Text = "服务状态: 启动失败";
                
                MessageBox.Show($"图表服务连接失败：\n\n{ex.Message}\n\n" +
                    $"请检查：\n1. 服务器是否正常运行\n2. 网络连接是否正常\n3. 服务地址配置是否正确",
                    "初始化错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true only when a token exists and the authenticated balance request yields a
        /// value. The integer total_points is then shown; for example, 120 gives "已登录 | 积分: 120". A
        /// missing or non-integer property throws in GetProperty or GetInt32 and lands in the catch
        /// block, which returns false.
        /// </summary>
        private async Task<bool> CheckUserLoginOptional()
        {
            try
            {
                UpdateLoadingDetail("正在验证登录状态...");
                
                // The token is stored in the field so that LoadDiagramPage can pass it to the web
                // page later.
                _userToken = BackendApiClient.GetUserToken();
                
                if (string.IsNullOrEmpty(_userToken))
                {
                    System.Diagnostics.Debug.WriteLine("Token 为空，跳过登录验证，以访客模式使用");
                    UpdateLoadingDetail("未登录");
                    ServiceStatusText.Text = "服务状态: 未登录";
                    return false;
                }
                
                // The balance endpoint serves as an authenticated probe: a returned value means
                // the token was accepted. A null result takes the else branch and returns false.
                var response = await BackendApiClient.GetRawAsync("points/balance", requireAuth: true);
                
                if (response.HasValue)
                {
                    var data = response.Value;
                    int points = data.GetProperty("total_points").GetInt32();
                    
                    UpdateLoadingDetail($"登录成功，当前积分：{points}");
                    ServiceStatusText.Text = $"服务状态: 已登录 | 积分: {points}";
                    return true;
                }
                else
                {
                    UpdateLoadingDetail("登录状态验证失败");
                    ServiceStatusText.Text = "服务状态: 登录状态验证失败";
                    return false;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"登录验证错误: {ex.Message}");
                UpdateLoadingDetail("登录验证失败");
                ServiceStatusText.Text = "服务状态: 验证失败";
                // The token is cleared on an exception, so later code treats the session as a
                // guest session.
                _userToken = null;
                return false;
            }
        }

        /// <summary>
        /// Attaches the control to the application-wide WebView2 environment. It then enables
        /// scripts, default script dialogs, web messages and dev tools. Any failure is rewrapped
        /// with a prefix and rethrown to InitializeAsync.
        /// </summary>
        private async Task InitializeWebView2()
        {
            try
            {
                UpdateLoadingDetail("正在初始化浏览器组件...");
                await DiagramWebView.EnsureCoreWebView2Async(App.WebView2Environment);
                
                DiagramWebView.CoreWebView2.Settings.IsScriptEnabled = true;
                DiagramWebView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = true;
                DiagramWebView.CoreWebView2.Settings.IsWebMessageEnabled = true;
                DiagramWebView.CoreWebView2.Settings.AreDevToolsEnabled = true;
                
                // The handler is attached after the core exists; it reveals the WebView when a
                // navigation succeeds.
                DiagramWebView.NavigationCompleted += DiagramWebView_NavigationCompleted;
            }
            catch (Exception ex)
            {
                throw new Exception("WebView2 初始化失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Reuses a server that already answers. Otherwise it locates the project folder, confirms
        /// Node.js runs, installs dependencies when they are absent, and launches `npm run dev`. It
        /// returns without waiting for the server to be ready.
        /// </summary>
        private async Task StartDiagramService()
        {
            try
            {
                UpdateLoadingDetail("正在检查 Node.js 服务...");
                
                bool isRunning = await IsServiceRunning();
                if (isRunning)
                {
                    UpdateLoadingDetail("检测到服务已在运行");
                    return;
                }

                UpdateLoadingDetail("正在启动 Node.js 服务...");

                // Climbs five levels above the executable folder. For example, a base directory of
                // C:\w\src\app\bin\Debug\out\ resolves through Debug, bin, app, src and w, giving
                // C:\w\next-ai-draw-io-main.
                string projectRoot = Path.GetFullPath(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "..", "..", "..", "..", "..", "next-ai-draw-io-main"));

                if (!Directory.Exists(projectRoot))
                {
                    throw new Exception($"找不到图表生成项目目录：{projectRoot}\n\n" +
                        "请确保 next-ai-draw-io-main 项目位于正确的路径。");
                }

                if (!IsNodeInstalled())
                {
                    throw new Exception("未检测到 Node.js 安装。\n\n" +
                        "请先安装 Node.js (https://nodejs.org/) 后再使用此功能。");
                }

                string nodeModulesPath = Path.Combine(projectRoot, "node_modules");
                // A missing node_modules folder is treated as a first run. npm install is awaited
                // before the dev server is started, so the server never starts without
                // dependencies.
                if (!Directory.Exists(nodeModulesPath))
                {
                    UpdateLoadingDetail("首次运行，正在安装依赖包（可能需要几分钟）...");
                    await RunNpmInstall(projectRoot);
                }

                // The command goes through cmd.exe /c because npm on Windows is a batch script,
                // which cannot be launched directly with UseShellExecute false. The redirected,
                // windowless process keeps the console hidden.
                _nodeProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = "/c npm run dev",
                        WorkingDirectory = projectRoot,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };

                // The handlers must be attached before Start. BeginOutputReadLine and
                // BeginErrorReadLine can only be called after Start; they keep both pipes drained
                // so the server cannot block on a full buffer.
                _nodeProcess.OutputDataReceived += (s, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        System.Diagnostics.Debug.WriteLine($"[Node.js] {e.Data}");
                    }
                };

                _nodeProcess.ErrorDataReceived += (s, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        System.Diagnostics.Debug.WriteLine($"[Node.js Error] {e.Data}");
                    }
                };

                _nodeProcess.Start();
                _nodeProcess.BeginOutputReadLine();
                _nodeProcess.BeginErrorReadLine();

                UpdateLoadingDetail("服务启动中，请稍候...");
            }
            catch (Exception ex)
            {
                throw new Exception("启动服务失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Each failing iteration costs one probe of up to 2 seconds plus a 1-second delay. With
        /// the default of 30 retries, timeout arrives after roughly 30 to 90 seconds. The counter
        /// shown is i + 1, so the final message reads (30/30) before the throw.
        /// </summary>
        private async Task WaitForServiceReady(int maxRetries = 30)
        {
            UpdateLoadingDetail("等待服务就绪...");
            
            for (int i = 0; i < maxRetries; i++)
            {
                if (await IsServiceRunning())
                {
                    UpdateLoadingDetail("服务已就绪");
                    // Adds a one-second pause after the first successful probe before returning.
                    await Task.Delay(1000);
                    return;
                }
                
                await Task.Delay(1000);
                UpdateLoadingDetail($"等待服务就绪... ({i + 1}/{maxRetries})");
            }
            
            throw new Exception("服务启动超时，请检查控制台输出或手动启动服务。");
        }

        /// <summary>
        /// Uses a new HttpClient per probe with a 2-second timeout. Only a success status code
        /// returns true. Any exception, such as a refused connection or a timeout, returns false,
        /// so callers can poll repeatedly.
        /// </summary>
        private async Task<bool> IsServiceRunning()
        {
            try
            {
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(2);
                var response = await httpClient.GetAsync(ServiceUrl);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        private bool IsNodeInstalled()
        {
            try
            {
                // Starting the process throws when node is not found on PATH, which the catch
                // turns into false.
                var process = Process.Start(new ProcessStartInfo
                {
                    FileName = "node",
                    Arguments = "--version",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                });
                process?.WaitForExit();
                // If Process.Start returned null, the comparison is null == 0, which yields false.
                return process?.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Completes a TaskCompletionSource from the Exited event, so the install can be awaited
        /// without blocking the UI thread. The result is true only for exit code 0.
        /// </summary>
        private async Task RunNpmInstall(string projectPath)
        {
            var tcs = new TaskCompletionSource<bool>();
            
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c npm install",
                    WorkingDirectory = projectPath,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            process.Exited += (s, e) =>
            {
                tcs.SetResult(process.ExitCode == 0);
            };

            // Exited is raised only when EnableRaisingEvents is true, so it is set before Start;
            // without it, the await below would never finish.
            process.EnableRaisingEvents = true;
            process.Start();
            // No line handlers are attached, so output is read and discarded; this only keeps npm
            // from stalling on a full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            await tcs.Task;
            
            // A non-zero exit becomes an exception, which StartDiagramService wraps with its own
            // prefix.
            if (!tcs.Task.Result)
            {
                throw new Exception("依赖安装失败，请手动运行 'npm install' 命令。");
            }
        }

        /// <summary>
        /// Percent-escapes the token before appending it. For example, "a b+c" becomes
        /// ?token=a%20b%2Bc, so the query string is not broken. The status colour is orange without
        /// a token and green with one.
        /// </summary>
        private void LoadDiagramPage()
        {
            try
            {
                UpdateLoadingDetail("正在加载页面...");
                
                string url = ServiceUrl;
                if (!string.IsNullOrEmpty(_userToken))
                {
                    url = $"{ServiceUrl}?token={Uri.EscapeDataString(_userToken)}";
                }
                
                // Setting Source starts navigation asynchronously; its result arrives in
                // DiagramWebView_NavigationCompleted.
                DiagramWebView.Source = new Uri(url);
                
                string serviceInfo;
                if (string.IsNullOrEmpty(_userToken))
                {
                    serviceInfo = $"服务状态: 远程服务 ({ServiceUrl}) - 访客模式";
                    ServiceStatusText.Text = serviceInfo;
                    ServiceStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Orange);
                }
                else
                {
                    serviceInfo = $"服务状态: 远程服务 ({ServiceUrl})";
                    ServiceStatusText.Text = serviceInfo;
                    ServiceStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("加载页面失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Fires for every navigation, including reloads from RefreshButton_Click. On success it
        /// hides the loading panel and shows the WebView. On failure the loading panel stays and a
        /// warning shows the WebErrorStatus value.
        /// </summary>
        private void DiagramWebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                DiagramWebView.Visibility = Visibility.Visible;
                UpdateStatus("已就绪", "运行中");
            }
            else
            {
                UpdateStatus("加载失败", "错误");
                MessageBox.Show($"页面加载失败，错误代码: {e.WebErrorStatus}", "加载错误", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so callers on worker threads wait until both labels
        /// are updated.
        /// </summary>
        private void UpdateStatus(string status, string detail)
        {
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = status;
                LoadingDetailText.Text = detail;
            });
        }

        private void UpdateLoadingDetail(string detail)
        {
            Dispatcher.Invoke(() =>
            {
                LoadingDetailText.Text = detail;
            });
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Before the core is initialized, CoreWebView2 is null and the click does nothing.
            if (DiagramWebView.CoreWebView2 != null)
            {
                DiagramWebView.CoreWebView2.Reload();
            }
        }

        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // The guide is shown only after the core exists; otherwise an information message asks
            // the user to wait.
            if (DiagramWebView.CoreWebView2 != null)
            {
                await ShowExportGuide();
            }
            else
            {
                MessageBox.Show("图表工具尚未加载完成,请稍后再试。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async Task ShowExportGuide()
        {
            // Task.Run hops to a pool thread, which immediately marshals back with
            // Dispatcher.Invoke. The dialog is therefore built and shown on the UI thread, while
            // the pool thread waits in Invoke until ShowDialog returns. As a result, the awaited
            // task completes only after the guide is closed.
            await Task.Run(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    // Setting Owner to the hosting window lets CenterOwner centre the guide over
                    // it and keeps the guide above it.
                    var guideWindow = new Window
                    {
                        Title = "导出图表操作指引",
                        Width = 500,
                        Height = 420,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Owner = Window.GetWindow(this),
                        ResizeMode = ResizeMode.NoResize
                    };

                    var scrollViewer = new ScrollViewer
                    {
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Padding = new Thickness(20)
                    };

                    var guideContent = new StackPanel();

                    var titleBlock = new TextBlock
                    {
                        Text = "📄 如何导出图表",
                        FontSize = 18,
                        FontWeight = FontWeights.Bold,
                        Margin = new Thickness(0, 0, 0, 20),
                        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 51, 51))
                    };
                    guideContent.Children.Add(titleBlock);

                    var steps = new string[]
                    {
                        "📍 步骤 1：打开导出菜单",
                        "在图表工具的左上角，点击【绘图】菜单",
                        "",
                        "📍 步骤 2：选择导出选项",
                        "在弹出的菜单中，将鼠标悬停在【导出为】选项上",
                        "",
                        "📍 步骤 3：选择导出格式",
                        "在子菜单中选择您需要的格式：",
                        "  • PNG... - 适合网页展示，支持透明背景",
                        "  • JPEG... - 文件较小，适合打印和分享",
                        "  • SVG... - 矢量图，可无损缩放",
                        "  • PDF... - 适合文档嵌入和打印",
                        "  • HTML... - 网页格式",
                        "  • XML... - 数据交换格式",
                        "",
                        "📍 步骤 4：完成导出",
                        "在弹出的导出对话框中：",
                        "  • 选择保存位置",
                        "  • 设置文件名称",
                        "  • 调整导出选项（如图片质量、尺寸等）",
                        "  • 点击【导出】或【保存】按钮"
                    };

                    // Each line is styled by content. A line starting with the pin emoji becomes a
                    // 14-point bold heading with a 5-unit bottom margin. An empty string becomes a
                    // 10-unit gap. Every other line is 13-point normal text in the body brush.
                    foreach (var step in steps)
                    {
                        var stepBlock = new TextBlock
                        {
                            Text = step,
                            FontSize = step.StartsWith("📍") ? 14 : 13,
                            FontWeight = step.StartsWith("📍") ? FontWeights.Bold : FontWeights.Normal,
                            Margin = new Thickness(0, 0, 0, step == "" ? 10 : 5),
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = step.StartsWith("📍") 
                                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(91, 95, 237))
                                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(102, 102, 102))
                        };
                        guideContent.Children.Add(stepBlock);
                    }

                    var tipBorder = new Border
                    {
                        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 244, 253)),
                        BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(91, 95, 237)),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(12),
                        Margin = new Thickness(0, 15, 0, 0)
                    };

                    var tipContent = new StackPanel();
                    var tipTitle = new TextBlock
                    {
                        Text = "💡 小贴士",
                        FontWeight = FontWeights.Bold,
                        FontSize = 13,
                        Margin = new Thickness(0, 0, 0, 8),
                        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(91, 95, 237))
                    };
                    tipContent.Children.Add(tipTitle);

                    var tipText = new TextBlock
                    {
                        Text = "如果找不到导出菜单，请尝试在图表区域右键点击，通常会有“导出”或“另存为”选项。",
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 51, 51))
                    };
                    tipContent.Children.Add(tipText);

                    tipBorder.Child = tipContent;
                    guideContent.Children.Add(tipBorder);

                    var buttonPanel = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 20, 0, 0)
                    };

                    var closeButton = new Button
                    {
                        Content = "我知道了",
                        Width = 100,
                        Height = 35,
                        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(91, 95, 237)),
                        Foreground = System.Windows.Media.Brushes.White,
                        BorderThickness = new Thickness(0),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        FontSize = 13
                    };
                    // Closing ends ShowDialog, which releases the Dispatcher.Invoke and completes
                    // the awaited task.
                    closeButton.Click += (s, e) => guideWindow.Close();
                    buttonPanel.Children.Add(closeButton);

                    guideContent.Children.Add(buttonPanel);

                    scrollViewer.Content = guideContent;
                    guideWindow.Content = scrollViewer;
                    guideWindow.ShowDialog();
                });
            });
        }

        /// <summary>
        /// Shows a fixed usage text in a modal information box; it does not depend on page state.
        /// </summary>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "AI图表生成工具使用说明\n\n" +
                "📋 功能介绍：\n" +
                "• 支持通过自然语言描述生成各种图表\n" +
                "• 支持流程图、架构图、UML图、思维导图等\n" +
                "• 支持云服务架构图（AWS、GCP、Azure）\n" +
                "• 支持图片上传和图表复制\n\n" +
                "💡 使用方法：\n" +
                "1. 在右侧聊天框中描述您想要的图表\n" +
                "2. AI 将自动生成对应的图表\n" +
                "3. 可以继续对话来修改和优化图表\n" +
                "4. 使用工具栏按钮导出或保存图表\n\n" +
                "🎨 示例提示词：\n" +
                "• \"画一个用户登录的流程图\"\n" +
                "• \"生成一个微服务架构图\"\n" +
                "• \"创建一个 AWS 部署架构图\"\n" +
                "• \"画一个数据处理的时序图\"\n\n" +
                "⚙️ 技术要求：\n" +
                "• 需要安装 Node.js 环境\n" +
                "• 需要配置 AI API（OpenAI、Claude等）\n" +
                "• 首次使用会自动安装依赖包\n\n" +
                "❓ 遇到问题？\n" +
                "• 检查 Node.js 是否正确安装\n" +
                "• 确保网络连接正常\n" +
                "• 查看控制台日志获取详细错误信息",
                "使用帮助",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
        }

        private void DiagramGenerationPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unloading the page stops any locally launched dev server.
            StopDiagramService();
        }

        private void StopDiagramService()
        {
            try
            {
                // Kill(true) ends the whole process tree, because node runs under cmd.exe; killing
                // only cmd would leave the server running. The field is then cleared so a later
                // load can start a fresh process. Exceptions, such as the process exiting in
                // between, are swallowed.
                if (_nodeProcess != null && !_nodeProcess.HasExited)
                {
                    _nodeProcess.Kill(true);
                    _nodeProcess.Dispose();
                    _nodeProcess = null;
                }
            }
            catch (Exception)
            {
            }
        }

        public static void ShutdownService()
        {
        }
    }
}
