/*
 * A page that shows the local chart service's state and lets the user start or stop it, with a
 * timestamped log. It listens to the static PythonChartService.OnStatusChanged event and reads the
 * shared Instance, so status changes from elsewhere also update the indicator and buttons. The
 * handler is removed on Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.ChartService;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 本地图表生成服务页面：查看状态，启动/停止服务
    /// </summary>
    public partial class PythonServicePage : UserControl
    {
        private readonly System.Text.StringBuilder _logBuilder = new();

        public PythonServicePage()
        {
            InitializeComponent();
            // The event is static, so without the removal in Page_Unloaded the service would keep
            // this page alive and keep updating it.
            PythonChartService.OnStatusChanged += OnStatusChanged;
            ServiceUrlText.Text = $"地址: {PythonChartService.Instance.ServiceUrl}";
            // The current state is shown right away, since the event reports only later changes.
            UpdateStatusDisplay(PythonChartService.Instance.Status);
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            WindowManager.GoBack(this);
        }

        private async void StartService_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled during the call so a second click cannot start the service
            // twice; UpdateStatusDisplay afterwards re-enables whichever buttons the new status
            // allows.
            StartButton.IsEnabled = false;
            try
            {
                // The Progress is created on the UI thread, so the service's progress messages are
                // logged on that thread.
                await PythonChartService.Instance.InitializeAsync(new Progress<string>(AddLog));
                AddLog("图表服务已启动");
            }
            catch (Exception ex)
            {
                AddLog("启动失败: " + ex.Message);
                MessageBox.Show($"启动服务失败: {ex.Message}\n\n请确保已安装 Python 3.9+ 及必要依赖：\npip install fastapi uvicorn python-multipart figrecipe pandas",
                    "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            UpdateStatusDisplay(PythonChartService.Instance.Status);
        }

        private async void StopService_Click(object sender, RoutedEventArgs e)
        {
            StopButton.IsEnabled = false;
            try
            {
                await PythonChartService.Instance.StopAsync();
                AddLog("图表服务已停止");
            }
            catch (Exception ex)
            {
                AddLog("停止失败: " + ex.Message);
                MessageBox.Show($"停止服务失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            UpdateStatusDisplay(PythonChartService.Instance.Status);
        }

        private void OnStatusChanged(PythonServiceStatus status)
        {
            // The event can arrive off the UI thread, and WPF controls may only be changed on that
            // thread.
            Dispatcher.Invoke(() => UpdateStatusDisplay(status));
        }

        private void UpdateStatusDisplay(PythonServiceStatus status)
        {
            // Any status not listed, Stopped included, shows as stopped in grey.
            var (text, color) = status switch
            {
                PythonServiceStatus.Running => ("运行中", "#4CAF50"),
                PythonServiceStatus.Starting => ("启动中...", "#FFA000"),
                PythonServiceStatus.Error => ("错误", "#F44336"),
                _ => ("已停止", "#999999")
            };
            StatusText.Text = text;
            StatusIndicator.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            // Start is allowed only when stopped or in error, and Stop only while running, so
            // during Starting both buttons are disabled.
            StartButton.IsEnabled = status is PythonServiceStatus.Stopped or PythonServiceStatus.Error;
            StopButton.IsEnabled = status == PythonServiceStatus.Running;
        }

        private void AddLog(string message)
        {
            // Each line is prefixed with the local time, as in "[14:05:09] 图表服务已启动"; the whole log
            // is then re-rendered and scrolled to the end.
            _logBuilder.AppendLine($"[{DateTime.Now:HH:mm:ss}] {message}");
            LogText.Text = _logBuilder.ToString();
            LogScrollViewer.ScrollToEnd();
        }

        private void ClearLog_Click(object sender, RoutedEventArgs e)
        {
            // Both the buffer and the text are cleared, so the next message starts a fresh log.
            _logBuilder.Clear();
            LogText.Text = "";
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            PythonChartService.OnStatusChanged -= OnStatusChanged;
        }
    }
}
