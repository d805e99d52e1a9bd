/*
 * Runs a WPF panel that starts and stops the in-process MCP server, shows its status, uptime and
 * tools, keeps a running log, and copies client setup text. The start and stop buttons call the
 * shared service instance, and the service reports back through static OnStatusChanged and OnLog
 * events. Both handlers pass their work to the UI thread with Dispatcher.Invoke. A one-second
 * timer refreshes the uptime while the service reports Running. Page_Unloaded stops the timer and
 * removes the event handlers that the constructor added.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.MCP;

namespace AcademicPaperAssistant
{
    public partial class McpServerPage : UserControl
    {
        /// <summary>
        /// Ticks on the UI thread once per second. It is started whenever a Running state is
        /// observed, and it is stopped only by the stop handler or by unloading.
        /// </summary>
        private readonly DispatcherTimer _updateTimer;
        /// <summary>
        /// Starts as the static instance and is reassigned to the same property before each start.
        /// UpdateStatusDisplay and the timer read McpServerService.Instance directly instead.
        /// </summary>
        private McpServerService _mcpService = McpServerService.Instance;
        /// <summary>
        /// Holds the whole log text. Each AddLog call appends one line and copies the full buffer
        /// back into LogText.
        /// </summary>
        private readonly System.Text.StringBuilder _logBuilder = new();

        public McpServerPage()
        {
            // Must run first, because the later steps touch named controls such as ToolsList and
            // StatusText that it creates.
            InitializeComponent();
            
            // 订阅服务事件
            McpServerService.OnStatusChanged += OnStatusChanged;
            // These are static events, so they keep this page reachable until Page_Unloaded
            // removes the handlers.
            McpServerService.OnLog += OnLogReceived;

            // 初始化定时器
            _updateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // The timer is only wired up here. Starting it is left to the Running branches and the
            // start handler.
            _updateTimer.Tick += UpdateTimer_Tick;

            // 加载工具列表
            LoadToolsList();

            // 初始化状态显示
            UpdateStatusDisplay();
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            // 使用WindowManager.GoBack确保正确处理单窗口模式
            WindowManager.GoBack(this);
        }

        private void LoadToolsList()
        {
            // The tool list is read once, at construction, so tools added later do not appear
            // until a new page is built.
            var tools = McpPointsMiddleware.GetAllTools();
            ToolsList.ItemsSource = tools;
        }

        private async void StartService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disables Start and shows the in-progress text and colour before awaiting. The
                // Running status event later sets the final button states.
                StartButton.IsEnabled = false;
                StatusText.Text = "启动中...";
                StatusIndicator.Fill = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#FFA000"));

                _mcpService = McpServerService.Instance;
                // If this throws, the catch block re-enables Start and shows the failure state.
                // The uptime timer is then not started.
                await _mcpService.StartServiceAsync();
                
                _updateTimer.Start();
                AddLog("info", "MCP 服务已启动");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"启动服务失败: {ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                StartButton.IsEnabled = true;
                StatusText.Text = "启动失败";
                StatusIndicator.Fill = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#F44336"));
            }
        }

        /// <summary>
        /// Mirrors the start handler. Stop is disabled during the await, and UpdateStatusDisplay
        /// then resets both buttons from the service's actual status.
        /// </summary>
        private async void StopService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StopButton.IsEnabled = false;
                StatusText.Text = "停止中...";
                StatusIndicator.Fill = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#FFA000"));

                if (_mcpService != null)
                {
                    await _mcpService.StopServiceAsync();
                }
                
                _updateTimer.Stop();
                // Re-reads the status so the buttons and the uptime text match the service, even
                // if the Stopped event has not arrived yet.
                UpdateStatusDisplay();
                AddLog("info", "MCP 服务已停止");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"停止服务失败: {ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // After a failed stop, the display is rebuilt from whatever status the service now
                // reports.
                UpdateStatusDisplay();
            }
        }

        private void ClearLog_Click(object sender, RoutedEventArgs e)
        {
            // Both the buffer and the visible text are cleared. Clearing only LogText would bring
            // the old lines back on the next AddLog.
            _logBuilder.Clear();
            LogText.Text = "";
        }

        private void OnStatusChanged(ServerStatus status)
        {
            // The status event may be raised off the UI thread, so the control updates are run
            // synchronously on the dispatcher.
            Dispatcher.Invoke(() =>
            {
                switch (status)
                {
                    // The Stopped branch here leaves UptimeText alone, unlike UpdateStatusDisplay.
                    case ServerStatus.Running:
                        StatusText.Text = "运行中";
                        StatusIndicator.Fill = new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString("#4CAF50"));
                        StartButton.IsEnabled = false;
                        StopButton.IsEnabled = true;
                        _updateTimer.Start();
                        break;
                    case ServerStatus.Stopped:
                        StatusText.Text = "已停止";
                        StatusIndicator.Fill = new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString("#999999"));
                        StartButton.IsEnabled = true;
                        StopButton.IsEnabled = false;
                        break;
                    case ServerStatus.Error:
                        StatusText.Text = "错误";
                        StatusIndicator.Fill = new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString("#F44336"));
                        StartButton.IsEnabled = true;
                        StopButton.IsEnabled = false;
                        break;
                }
            });
        }

        private void OnLogReceived(string level, string message)
        {
            Dispatcher.Invoke(() =>
            {
                AddLog(level, message);
            });
        }

        private void AddLog(string level, string message)
        {
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            // For example, level "info" and message "MCP 服务已启动" at 14:05:09 give "[14:05:09]
            // [INFO] MCP 服务已启动".
            _logBuilder.AppendLine($"[{timestamp}] [{level.ToUpper()}] {message}");
            LogText.Text = _logBuilder.ToString();
            // Keeps the newest line in view after each append.
            LogScrollViewer.ScrollToEnd();
        }

        /// <summary>
        /// Builds the status area from the service's current state rather than from an event. It is
        /// used at construction and after a stop.
        /// </summary>
        private void UpdateStatusDisplay()
        {
            var service = McpServerService.Instance;
            
            ServiceUrlText.Text = $"地址: {service.ServerUrl}";
            // 直接使用当前程序版本，MCP服务运行在应用程序内部
            VersionText.Text = $"版本: {UpdateService.CurrentVersion}";

            switch (service.Status)
            {
                case ServerStatus.Running:
                    StatusText.Text = "运行中";
                    StatusIndicator.Fill = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#4CAF50"));
                    StartButton.IsEnabled = false;
                    StopButton.IsEnabled = true;
                    // Covers the case where the page opens while the service is already running,
                    // so the uptime starts refreshing without a click.
                    _updateTimer.Start();
                    break;
                case ServerStatus.Stopped:
                    StatusText.Text = "已停止";
                    StatusIndicator.Fill = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#999999"));
                    StartButton.IsEnabled = true;
                    StopButton.IsEnabled = false;
                    UptimeText.Text = "运行时间: --";
                    break;
                case ServerStatus.Error:
                    StatusText.Text = "错误";
                    StatusIndicator.Fill = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#F44336"));
                    StartButton.IsEnabled = true;
                    StopButton.IsEnabled = false;
                    break;
            }
        }

        private void UpdateTimer_Tick(object sender, EventArgs e)
        {
            var service = McpServerService.Instance;
            // The Running check makes ticks do nothing when the service is not running.
            if (service.Status == ServerStatus.Running)
            {
                var elapsed = service.RunningTime;
                // Formats the Hours, Minutes and Seconds parts with two digits each. For example,
                // 90 seconds gives 00:01:30.
                UptimeText.Text = $"运行时间: {elapsed.Hours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _updateTimer.Stop();
            McpServerService.OnStatusChanged -= OnStatusChanged;
            McpServerService.OnLog -= OnLogReceived;
        }

        private void CopyConfig_Click(object sender, RoutedEventArgs e)
        {
            // A null Text becomes an empty string before it is placed on the clipboard.
            Clipboard.SetText(ConfigText.Text ?? string.Empty);
            ShowCopyFeedback(sender as Button);
        }

        private void CopyCurl_Click(object sender, RoutedEventArgs e)
        {
            // The command is fixed text. It names the literal localhost:8765 address, not
            // ServerUrl.
            var curlCommand = @"curl -X POST http://localhost:8765/mcp -H ""Content-Type: application/json"" -d @request.json";
            Clipboard.SetText(curlCommand);
            ShowCopyFeedback(sender as Button);
        }

        private void ShowCopyFeedback(Button button)
        {
            // Returns early when the sender is not a Button, since `as` gives null for it.
            if (button == null) return;
            
            // Captured at click time so the tick handler can put the label back.
            var originalContent = button.Content;
            button.Content = "已复制!";
            button.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#4CAF50"));

            // 1.5秒后恢复
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            // Each click creates its own timer. The handler restores the label, sets a fixed
            // background brush, and stops that timer so it fires only once.
            timer.Tick += (s, args) =>
            {
                button.Content = originalContent;
                button.Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#5B5FED"));
                timer.Stop();
            };
            timer.Start();
        }
    }
}
