/*
 * Starts the desktop app as a single-instance tray application. OnStartup traces each step to a
 * local log, exits if another instance is running, requires the WebView2 runtime, and initialises
 * services in a fixed order. A background task then loads configuration, pre-warms a shared
 * WebView2 environment, registers AI providers and checks for updates, while the UI thread builds
 * the main window and the tray menu. Tray labels follow login state, point balance and MCP server
 * status through events marshalled to the dispatcher. ExitApplication stops running services
 * before calling Shutdown, and the Exit handler disposes the tray icon and releases the
 * single-instance mutex.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.MCP;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace AcademicPaperAssistant
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Named mutex held for the whole process lifetime. _ownsMutex is set once a Mutex
        /// constructor returns, and the Exit handler checks it before calling ReleaseMutex.
        /// </summary>
        private Mutex? _singleInstanceMutex;
        private bool _ownsMutex;

        /// <summary>
        /// Win32 imports used only by the single-instance check, to find an already running
        /// instance's window by its title and bring it to the front.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Set by PreWarmWebView2Async on a background task. It stays null until that task
        /// finishes, and stays null if creation fails, so every reader must handle null.
        /// </summary>
        public static CoreWebView2Environment? WebView2Environment { get; private set; }

        /// <summary>
        /// Appends a line with the time to the millisecond and the process id to startup_trace.log
        /// in the local app-data folder, creating the folder first. The catch takes every
        /// exception, so a failed trace write can never abort startup.
        /// </summary>
        public static void TraceStartup(string msg)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AcademicPaperAssistant");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "startup_trace.log"),
                    $"{DateTime.Now:HH:mm:ss.fff} [{Environment.ProcessId}] {msg}\n");
            }
            catch { }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            TraceStartup("=== OnStartup begin ===");
            base.OnStartup(e);
            TraceStartup("base.OnStartup done");

            // Early handlers cover the window before services exist. The dispatcher handler marks
            // the exception handled and shuts the app down instead of showing any UI.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                TraceStartup($"FATAL (early): {args.ExceptionObject}");
            };
            System.Windows.Threading.DispatcherUnhandledExceptionEventHandler earlyDispatcherHandler = (s, args) =>
            {
                TraceStartup($"UNHANDLED (early): {args.Exception.Message}");
                args.Handled = true;
                Shutdown();
            };
            DispatcherUnhandledException += earlyDispatcherHandler;

            TraceStartup("before single-instance check");
            // First guard: any other process with the same process name counts as a running
            // instance. When one is found, its window is looked up by the same title the tray icon
            // uses and brought forward if it exists, and this process exits whether or not the
            // window was found.
            var currentProc = Process.GetCurrentProcess();
            var allInstances = Process.GetProcessesByName(currentProc.ProcessName)
                .Where(p => p.Id != currentProc.Id)
                .ToList();
            if (allInstances.Count > 0)
            {
                TraceStartup($"found {allInstances.Count} other instance(s), activating window");
                var existingWindow = FindWindow(null, "zentevel");
                if (existingWindow != IntPtr.Zero)
                {
                    ShowWindowAsync(existingWindow, 9);
                    SetForegroundWindow(existingWindow);
                }
                Shutdown();
                return;
            }

            // Second guard, for two processes that start together and miss each other in the
            // process list. It requests initial ownership of a Global-named mutex and falls back
            // to a Local name if that constructor throws. If both throw, createdNew is false and
            // startup stops.
            bool createdNew;
            try
            {
                _singleInstanceMutex = new Mutex(true, "Global\\AcademicPaperAssistant_SingleInstance", out createdNew);
                _ownsMutex = true;
                TraceStartup($"Global mutex ok, createdNew={createdNew}");
            }
            catch
            {
                try
                {
                    _singleInstanceMutex = new Mutex(true, "Local\\AcademicPaperAssistant_SingleInstance", out createdNew);
                    _ownsMutex = true;
                }
                catch
                {
                    createdNew = false;
                }
            }

            if (!createdNew)
            {
                TraceStartup("race: mutex owned by another instance, exiting");
                Shutdown();
                return;
            }

            // This check runs before anything that uses WebView2, including the pre-warm task
            // below.
            TraceStartup("before CheckWebView2Runtime");
            if (!CheckWebView2Runtime())
            {
                TraceStartup("WebView2 NOT found, shutting down");
                Shutdown();
                return;
            }
            TraceStartup("WebView2 check passed");

            // The --uninstall argument only shows a message telling the user to uninstall through
            // the system's apps settings, then exits. Because it is checked after the instance and
            // runtime checks, those still apply to an uninstall launch.
            if (e.Args.Length > 0 && e.Args[0] == "--uninstall")
            {
                System.Windows.MessageBox.Show("请通过控制面板或设置中的「应用和功能」来卸载本程序。", "卸载提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                Shutdown();
                return;
            }

            // The returned task is discarded, so startup does not wait for the cleanup to finish.
            SetupHelper.CleanupOldVersionAsync();

            TraceStartup("before AppServiceProvider.Initialize");
            // AppServiceProvider must be initialised before the background task below calls
            // RegisterAiProvider on it.
            AppServiceProvider.Initialize();
            TraceStartup("AppServiceProvider initialized");

            ConfigureWebBrowser();

            FeatureNavigationService.Initialize();

            Services.MCP.Tools.ToolRegistry.Initialize();

            // Final handlers take over from the early dispatcher handler. From here on, a
            // dispatcher exception is logged, shown and marked handled, and the app keeps running
            // instead of shutting down. The early AppDomain handler is never removed, so both
            // AppDomain handlers run.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            DispatcherUnhandledException -= earlyDispatcherHandler;
            DispatcherUnhandledException += App_DispatcherUnhandledException;

            Services.LoggerService.Log("app_start", "应用程序启动", Services.LogLevel.Info);
            Services.LoggerService.CleanOldLogs(daysToKeep: 30);

            // Fire-and-forget background work. Configuration initialisation and the WebView2
            // pre-warm start together, and both are awaited before the API settings are read and
            // any provider is registered. Any exception ends the rest of the chain, including the
            // update check, and is only logged. The pre-warm catches its own errors, so it never
            // ends the chain.
            _ = Task.Run(async () =>
            {
                try
                {
                    var initTask = AcademicPaperAssistant.Services.ConfigService.InitializeAsync();
                    var preWarmTask = App.PreWarmWebView2Async();
                    await initTask;
                    await Services.LoggerService.LogAsync("config_initialized", "配置服务初始化成功", Services.LogLevel.Info);
                    await preWarmTask;

                    var apiSettings = ApiSettings.Load();
                    bool providerRegistered = false;

                    // IsUserKey chooses between the keys saved in the user's settings and the
                    // platform keys read from ConfigService.
                    if (apiSettings.IsUserKey)
                    {
                        await Services.LoggerService.LogAsync("ai_provider_init", "使用自有 API Key 模式", Services.LogLevel.Info);
                        providerRegistered = RegisterUserProviders(apiSettings);
                    }
                    else
                    {
                        await Services.LoggerService.LogAsync("ai_provider_init", "使用平台 API Key 模式", Services.LogLevel.Info);
                        providerRegistered = await RegisterPlatformProviders();
                    }

                    // The saved DefaultProvider wins only if a provider of that name was
                    // registered; otherwise the default set during registration stays. For
                    // example, with only an OpenAI key saved and DefaultProvider naming DeepSeek,
                    // DeepSeek is not registered, so OpenAI, registered with isDefault true,
                    // remains the default. When nothing was registered, no provider is handed to
                    // AppServiceProvider.
                    if (providerRegistered)
                    {
                        if (AiProviderFactory.IsRegistered(apiSettings.DefaultProvider))
                        {
                            AiProviderFactory.SetDefault(apiSettings.DefaultProvider);
                        }

                        AppServiceProvider.RegisterAiProvider(AiProviderFactory.Default);
                        await Services.LoggerService.LogAsync("ai_provider_initialized", $"AI Provider 初始化成功，共注册 {AiProviderFactory.GetProviderNames().Count()} 个 Provider", Services.LogLevel.Info);
                    }

                    // The update check starts 5000 ms after provider setup finishes.
                    await Task.Delay(5000);

                    await CheckForUpdatesAsync();
                }
                catch (Exception ex)
                {
                    await Services.LoggerService.LogErrorAsync("config_init_failed", ex);
                }
            });

            TraceStartup("before creating MainWindow");
            var mainWindow = new MainWindow();
            TraceStartup("MainWindow created");
            MainWindow = mainWindow;
            WindowManager.RegisterMainWindow(mainWindow);

            // From here, closing the main window does not end the process. Only an explicit
            // Shutdown does, such as the one reached from the tray Exit item through
            // ExitApplication.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            TraceStartup("before tray icon creation");
            // Uses the executable's own icon. It falls back to the stock application icon when the
            // process path is unknown or extraction returns null.
            var exePath = Environment.ProcessPath ?? "";
            var icon = !string.IsNullOrEmpty(exePath) ? Icon.ExtractAssociatedIcon(exePath) : null;
            var notifyIcon = new NotifyIcon
            {
                Icon = icon ?? SystemIcons.Application,
                Visible = true,
                Text = "zentevel"
            };

            // Disabled items act as read-only labels; UpdateTrayIconTooltipAsync rewrites their
            // text once data arrives.
            var userInfoMenuItem = new ToolStripMenuItem("👤 加载中...") { Enabled = false };
            var pointsMenuItem = new ToolStripMenuItem("💰 加载中...") { Enabled = false };

            // Builds the tray text from user_info.json and a forced refresh of the points balance.
            // It defaults to a guest label and zero points when the user is logged out, the file
            // is missing, or the JSON deserialises to null. The method runs on pool threads when
            // started from the OnPointsChanged handler, so the three UI updates go through
            // Dispatcher.Invoke. Any exception, such as unreadable JSON, is swallowed and leaves
            // the previous labels unchanged.
            async Task UpdateTrayIconTooltipAsync()
            {
                try
                {
                    string finalUser = "访客";
                    string finalPoints = "0 积分";

                    if (LoginHelper.IsUserLoggedIn())
                    {
                        string userFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AcademicPaperAssistant", "user_info.json");
                        if (File.Exists(userFilePath))
                        {
                            var json = await File.ReadAllTextAsync(userFilePath);
                            var userInfo = JsonSerializer.Deserialize<UserInfo>(json);
                            if (userInfo != null)
                            {
                                // Nickname is preferred; Username is used when the nickname is
                                // null or empty.
                                string displayName = !string.IsNullOrEmpty(userInfo.Nickname) ? userInfo.Nickname : userInfo.Username;
                                finalUser = displayName;
                            }
                        }

                        // The balance fetch has its own try, so a failed fetch still lets the user
                        // name update, with points left at zero.
                        try
                        {
                            var balance = await PointsService.GetBalanceAsync(forceRefresh: true);
                            if (balance != null)
                            {
                                finalPoints = $"{balance.TotalPoints} 积分";
                            }
                        }
                        catch { }
                    }

                    // Copies of the final values are captured by the dispatcher lambda below.
                    string capUser = finalUser;
                    string capPoints = finalPoints;

                    Dispatcher.Invoke(() =>
                    {
                        notifyIcon.Text = $"zentevel - {capUser} | {capPoints}";
                        userInfoMenuItem.Text = $"👤 {capUser}";
                        pointsMenuItem.Text = $"💰 {capPoints}";
                    });
                }
                catch
                {
                }
            }

            // First refresh is started without awaiting, so it does not block showing the window.
            _ = UpdateTrayIconTooltipAsync();

            // Each points change starts a fresh refresh on the thread pool. The value passed to
            // the handler is not used, because the refresh fetches the balance again itself.
            PointsService.OnPointsChanged += (newPoints) =>
            {
                _ = Task.Run(() => UpdateTrayIconTooltipAsync());
            };

            notifyIcon.DoubleClick += (s, args) =>
            {
                WindowManager.ShowHomeWindow();
            };

            notifyIcon.ContextMenuStrip = new ContextMenuStrip();
            notifyIcon.ContextMenuStrip.Items.Add(userInfoMenuItem);
            notifyIcon.ContextMenuStrip.Items.Add(pointsMenuItem);
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            notifyIcon.ContextMenuStrip.Items.Add("🏠 打开首页", null, (s, args) => { WindowManager.ShowHomeWindow(); });
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            notifyIcon.ContextMenuStrip.Items.Add("📝 Markdown转Word", null, (s, args) => { WindowManager.OpenToolWindow("MarkdownExport", "Markdown转Word"); });
            notifyIcon.ContextMenuStrip.Items.Add("📊 图表生成", null, (s, args) => { WindowManager.OpenToolWindow("DiagramGeneration", "图表生成"); });
            notifyIcon.ContextMenuStrip.Items.Add("📄 Word文档自动排版", null, (s, args) => { WindowManager.OpenToolWindow("WordFormat", "Word文档自动排版"); });
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            var mcpMenuItem = new ToolStripMenuItem("🔌 启动MCP服务");
            // Toggles the MCP server based on its current status. The item is disabled while a
            // start or stop is in progress, so further clicks do nothing until it ends. The
            // finally block re-enables it even after a failure, which is only logged.
            mcpMenuItem.Click += async (s, args) => {
                try
                {
                    var mcpService = McpServerService.Instance;
                    if (mcpService.Status == ServerStatus.Running)
                    {
                        mcpMenuItem.Enabled = false;
                        mcpMenuItem.Text = "🔌 正在停止MCP服务...";
                        await mcpService.StopServiceAsync();
                        mcpMenuItem.Text = "🔌 启动MCP服务";
                    }
                    else
                    {
                        mcpMenuItem.Enabled = false;
                        mcpMenuItem.Text = "🔌 正在启动MCP服务...";
                        await mcpService.StartServiceAsync();
                        mcpMenuItem.Text = "🔌 停止MCP服务";
                    }
                }
                catch (Exception ex)
                {
                    LoggerService.LogError("mcp_tray_toggle", ex);
                }
                finally
                {
                    mcpMenuItem.Enabled = true;
                }
            };
            notifyIcon.ContextMenuStrip.Items.Add(mcpMenuItem);
            // Keeps the label in step with status changes that do not come from this item, such as
            // the stop in ExitApplication. Dispatcher.Invoke runs the update on the UI thread
            // whichever thread raises the event.
            McpServerService.OnStatusChanged += (status) => {
                Dispatcher.Invoke(() => {
                    mcpMenuItem.Text = status == ServerStatus.Running ? "🔌 停止MCP服务" : "🔌 启动MCP服务";
                });
            };
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            notifyIcon.ContextMenuStrip.Items.Add("❌ 退出", null, (s, args) =>
            {
                ExitApplication();
            });

            // Runs on shutdown: the icon is hidden before it is disposed, and the mutex is
            // released only when a constructor succeeded. Release errors are ignored, and the
            // mutex handle is disposed either way.
            Exit += (s, args) =>
            {
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
                if (_ownsMutex)
                {
                    try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
                }
                _singleInstanceMutex?.Dispose();
            };

            TraceStartup("before mainWindow.Show()");
            mainWindow.Show();
            TraceStartup("=== OnStartup complete, window shown ===");
        }

        /// <summary>
        /// Stops the MCP server and the chart service if each is running, each in its own try so a
        /// failure in one does not skip the other. It then closes the tool windows, asks the main
        /// window to close, and calls Shutdown, which the explicit shutdown mode set in OnStartup
        /// requires.
        /// </summary>
        public async void ExitApplication()
        {
            try
            {
                var mcpService = Services.MCP.McpServerService.Instance;
                if (mcpService.Status == Services.MCP.ServerStatus.Running)
                {
                    await mcpService.StopServiceAsync();
                }
            }
            catch { }

            try
            {
                var pythonChartService = Services.ChartService.PythonChartService.Instance;
                if (pythonChartService.IsRunning)
                {
                    await pythonChartService.StopAsync();
                }
            }
            catch { }

            WindowManager.CloseAllToolWindows();

            var mainWindow = MainWindow as MainWindow;
            mainWindow?.RequestClose();

            Shutdown();
        }

        /// <summary>
        /// Returns true when a WebView2 runtime version string is available. If the lookup returns
        /// null or empty, or throws, it shows an OK/Cancel warning and, on OK, opens the download
        /// page with the shell's default handler. It returns false in both cases, so OnStartup
        /// shuts down.
        /// </summary>
        private bool CheckWebView2Runtime()
        {
            try
            {
                var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                TraceStartup($"WebView2 version: {version ?? "(null)"}");
                if (!string.IsNullOrEmpty(version))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                TraceStartup($"WebView2 check exception: {ex.Message}");
            }

            TraceStartup("WebView2 not available, showing dialog");
            var result = System.Windows.MessageBox.Show(
                "本程序需要 Microsoft WebView2 Runtime 才能运行，当前系统未安装该组件。\n\n" +
                "请点击【确定】前往微软官网下载安装，安装完成后重新启动本程序。\n" +
                "（下载地址：https://go.microsoft.com/fwlink/p/?LinkId=2124703）\n\n" +
                "提示：Windows 11 及 Windows 10 较新版本已内置此组件；\n" +
                "Windows 7 / 8 / 8.1 / 旧版 Windows 10 需手动安装。",
                "缺少必要组件 - WebView2 Runtime",
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Warning);

            if (result == System.Windows.MessageBoxResult.OK)
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                        UseShellExecute = true
                    });
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// Creates the default WebView2 environment once and stores it in WebView2Environment for
        /// later use. Failures are only logged and leave the property null.
        /// </summary>
        private static async Task PreWarmWebView2Async()
        {
            try
            {
                WebView2Environment = await CoreWebView2Environment.CreateAsync();
                await Services.LoggerService.LogAsync("webview2_prewarm", "WebView2 环境预热完成", Services.LogLevel.Info);
            }
            catch (Exception ex)
            {
                await Services.LoggerService.LogErrorAsync("webview2_prewarm_failed", ex);
            }
        }

        /// <summary>
        /// Writes a per-user browser emulation value, keyed by the executable file name, under the
        /// Internet Explorer FeatureControl key. The value only affects a process whose executable
        /// has exactly that name. Registry failures are ignored.
        /// </summary>
        private void ConfigureWebBrowser()
        {
            try
            {
                string appName = "AcademicPaperAssistant";
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                {
                    key.SetValue(appName + ".exe", 11001, RegistryValueKind.DWord);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs through LoggerService and also appends the message and stack trace to error.log, in
        /// its own try. It then shows the same text in a dialog and marks the exception handled, so
        /// the dispatcher keeps processing messages.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            string errorMessage = $"发生未处理的异常：\n\n{e.Exception.Message}\n\n堆栈跟踪：\n{e.Exception.StackTrace}";

            LoggerService.LogError("unhandled_exception", e.Exception);

            string errorLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AcademicPaperAssistant", "error.log");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(errorLogPath)!);
                File.AppendAllText(errorLogPath, $"\n\n========== {DateTime.Now} ==========\n{errorMessage}\n");
            }
            catch { }

            System.Windows.MessageBox.Show(errorMessage, "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            e.Handled = true;
        }

        /// <summary>
        /// An AppDomain handler cannot stop the runtime from terminating. This one logs the
        /// exception, appends a FATAL entry to error.log and shows a dialog. Exception objects that
        /// are not Exception instances are ignored.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception exception)
            {
                string errorMessage = $"发生致命错误：\n\n{exception.Message}\n\n堆栈跟踪：\n{exception.StackTrace}";

                LoggerService.LogError("fatal_exception", exception);

                string errorLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AcademicPaperAssistant", "error.log");
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(errorLogPath)!);
                    File.AppendAllText(errorLogPath, $"\n\n========== {DateTime.Now} [FATAL] ==========\n{errorMessage}\n");
                }
                catch { }

                System.Windows.MessageBox.Show(errorMessage, "致命错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Registers each provider whose user settings are present, in a fixed order. Only the
        /// first one registered becomes the default, because isDefault is passed as !registered
        /// after the first. For example, with only the Azure and custom settings filled, Azure
        /// becomes the default and the custom provider is added as a non-default. Returns false
        /// when no setting qualifies.
        /// </summary>
        private static bool RegisterUserProviders(ApiSettings settings)
        {
            bool registered = false;

            var deepSeekKey = settings.GetApiKey("DeepSeek");
            if (deepSeekKey != null)
            {
                AiProviderFactory.Register(new DeepSeekProvider(deepSeekKey), isDefault: true);
                registered = true;
                LoggerService.Log("ai_user_provider", "已注册自有 DeepSeek Provider", LogLevel.Info);
            }

            var openAiKey = settings.GetApiKey("OpenAI");
            if (openAiKey != null)
            {
                AiProviderFactory.Register(new OpenAiProvider(openAiKey), isDefault: !registered);
                registered = true;
                LoggerService.Log("ai_user_provider", "已注册自有 OpenAI Provider", LogLevel.Info);
            }

            if (!string.IsNullOrWhiteSpace(settings.AzureEndpoint) && !string.IsNullOrWhiteSpace(settings.AzureApiKey))
            {
                AiProviderFactory.Register(new AzureOpenAiProvider(
                    settings.AzureEndpoint,
                    settings.AzureApiKey,
                    settings.AzureDeployment,
                    settings.AzureApiVersion), isDefault: !registered);
                registered = true;
                LoggerService.Log("ai_user_provider", "已注册自有 Azure OpenAI Provider", LogLevel.Info);
            }

            // The custom provider requires a URL and a model name, but its key may be blank.
            if (!string.IsNullOrWhiteSpace(settings.CustomApiUrl) && !string.IsNullOrWhiteSpace(settings.CustomModelName))
            {
                AiProviderFactory.Register(new CustomOpenAiProvider(
                    settings.CustomApiUrl,
                    settings.CustomApiKey,
                    settings.CustomModelName), isDefault: !registered);
                registered = true;
                LoggerService.Log("ai_user_provider", "已注册自定义 OpenAI 兼容 Provider", LogLevel.Info);
            }

            return registered;
        }

        /// <summary>
        /// Follows the same first-registered-becomes-default rule as RegisterUserProviders, using
        /// keys from ConfigService. Null or empty values are treated as absent, and there is no
        /// custom provider here.
        /// </summary>
        internal static async Task<bool> RegisterPlatformProviders()
        {
            bool registered = false;

            var deepSeekKey = await ConfigService.GetDeepSeekApiKeyAsync();
            if (!string.IsNullOrEmpty(deepSeekKey))
            {
                AiProviderFactory.Register(new DeepSeekProvider(deepSeekKey), isDefault: true);
                registered = true;
                await LoggerService.LogAsync("ai_provider_init", "DeepSeek Provider 已注册", LogLevel.Info);
            }

            var openAiKey = await ConfigService.GetOpenAiApiKeyAsync();
            if (!string.IsNullOrEmpty(openAiKey))
            {
                AiProviderFactory.Register(new OpenAiProvider(openAiKey), isDefault: !registered);
                registered = true;
                await LoggerService.LogAsync("ai_provider_init", "OpenAI Provider 已注册", LogLevel.Info);
            }

            var azureConfig = await ConfigService.GetAzureOpenAiConfigAsync();
            if (!string.IsNullOrEmpty(azureConfig.Endpoint) && !string.IsNullOrEmpty(azureConfig.ApiKey))
            {
                AiProviderFactory.Register(new AzureOpenAiProvider(
                    azureConfig.Endpoint, azureConfig.ApiKey,
                    azureConfig.Deployment, azureConfig.ApiVersion), isDefault: !registered);
                registered = true;
                await LoggerService.LogAsync("ai_provider_init", "Azure OpenAI Provider 已注册", LogLevel.Info);
            }

            return registered;
        }

        /// <summary>
        /// When the service reports an update together with version info, shows UpdateWindow
        /// modally on the UI thread and passes ForceUpdate through. Awaiting InvokeAsync keeps the
        /// background task waiting until the dialog closes. Any failure is only logged.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                var (hasUpdate, versionInfo) = await UpdateService.CheckForUpdatesAsync();
                if (hasUpdate && versionInfo != null)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        var updateWindow = new UpdateWindow(versionInfo, versionInfo.ForceUpdate);
                        updateWindow.ShowDialog();
                    });
                }
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("app_check_update_failed", ex);
            }
        }
    }
}
