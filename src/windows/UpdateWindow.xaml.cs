/*
 * Runs the update prompt window: it shows the current and new version details from UpdateService,
 * downloads the installer with progress reporting, and then offers to run it. The _isDownloading
 * flag is the shared state. It blocks a second download and, in force mode, stops the window from
 * closing while a download runs. In force mode, cancelling becomes a choice to quit the whole
 * application, and a warning is added at the top of the scrolling content. The flag must be
 * cleared before the window closes itself, or the force-mode Closing handler would cancel that
 * close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    public partial class UpdateWindow : Window
    {
        private UpdateService.VersionInfo _versionInfo;
        private bool _isForceUpdate;
        /// <summary>
        /// Set at the start of a download and cleared on every exit path of UpdateButton_Click,
        /// including the catch block.
        /// </summary>
        private bool _isDownloading = false;

        public UpdateWindow(UpdateService.VersionInfo versionInfo, bool isForceUpdate = false)
        {
            InitializeComponent();
            _versionInfo = versionInfo;
            _isForceUpdate = isForceUpdate;
            InitializeUI();

            // Only force mode blocks closing during a download through Closing. In normal mode,
            // that guard exists only in CloseButton_Click.
            if (_isForceUpdate)
            {
                CancelButton.Content = "退出应用";
                this.Closing += (s, e) =>
                {
                    if (_isDownloading)
                    {
                        MessageBox.Show("正在下载更新，请稍候...", "提示", 
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        e.Cancel = true;
                    }
                };
            }
        }

        private void InitializeUI()
        {
            CurrentVersionText.Text = UpdateService.CurrentVersion;
            NewVersionText.Text = _versionInfo.Version;
            FileSizeText.Text = FormatFileSize(_versionInfo.FileSize);
            UpdateTimeText.Text = _versionInfo.UpdateTime;
            ReleaseNotesText.Text = _versionInfo.ReleaseNotes;

            if (_isForceUpdate)
            {
                this.Title = "重要更新 - 必须更新";
                var forceUpdateWarning = new TextBlock
                {
                    Text = "⚠️ 这是一个重要更新，必须安装才能继续使用应用。",
                    FontSize = 13,
                    Foreground = Brushes.OrangeRed,
                    Margin = new Thickness(0, 0, 0, 10),
                    TextWrapping = TextWrapping.Wrap
                };
                // Finds the first ScrollViewer in the root Border's Grid whose content is a
                // StackPanel. If the layout has a different shape, the warning is silently left
                // out.
                if (this.Content is Border border && border.Child is Grid grid)
                {
                    foreach (var child in grid.Children)
                    {
                        if (child is ScrollViewer scrollViewer &&
                            scrollViewer.Content is StackPanel stackPanel)
                        {
                            stackPanel.Children.Insert(0, forceUpdateWarning);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This async void handler drives the whole download. It locks both buttons, shows
        /// progress, awaits the download, and then asks whether to install now.
        /// </summary>
        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isDownloading) return;

            try
            {
                _isDownloading = true;
                UpdateButton.IsEnabled = false;
                CancelButton.IsEnabled = false;
                ProgressPanel.Visibility = Visibility.Visible;

                var progress = new Progress<double>((percent) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        DownloadProgressBar.Value = percent;
                        ProgressPercentText.Text = $"{percent:F1}%";
                        // Any value of 100 or more switches the text to the completed message.
                        ProgressText.Text = percent < 100
                            ? $"正在下载更新... ({percent:F1}%)"
                            : "下载完成，准备安装...";
                    });
                });

                ProgressText.Text = "开始下载...";
                var installerPath = await UpdateService.DownloadUpdateAsync(_versionInfo, progress);

                ProgressPanel.Visibility = Visibility.Collapsed;
                ProgressText.Text = "下载完成！";

                var result = MessageBox.Show(
                    $"更新包已下载完成。\n\n文件位置：{installerPath}\n\n是否立即运行安装程序？\n安装完成后将自动启动新版本。",
                    "下载完成",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                // The flag is cleared before Close so that the force-mode Closing handler does not
                // cancel the close. The installer is started only after the window has gone.
                if (result == MessageBoxResult.Yes)
                {
                    _isDownloading = false;
                    UpdateButton.IsEnabled = false;
                    CancelButton.IsEnabled = false;
                    this.Close();
                    await UpdateService.InstallUpdateAsync(installerPath);
                }
                else
                {
                    _isDownloading = false;
                    UpdateButton.IsEnabled = true;
                    CancelButton.IsEnabled = true;
                    ProgressPanel.Visibility = Visibility.Collapsed;
                    ProgressText.Text = "可在稍后手动运行安装包";
                }
            }
            catch (Exception ex)
            {
                _isDownloading = false;
                UpdateButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
                ProgressPanel.Visibility = Visibility.Collapsed;
                await LoggerService.LogErrorAsync("update_window_error", ex);
                MessageBox.Show(
                    "更新失败：" + ex.Message + "\n\n请稍后重试或联系技术支持。",
                    "更新失败",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// In force mode, answering No leaves the window open. Only Yes ends the application.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isForceUpdate)
            {
                var result = MessageBox.Show(
                    "此更新为必须更新，取消将退出应用。\n\n确定要退出吗？",
                    "确认退出",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    Application.Current.Shutdown();
                }
            }
            else
            {
                this.Close();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The download check comes first, so even in force mode the close button only shows a
            // wait message while downloading. When no download is running, it falls through to the
            // same quit confirmation as Cancel.
            if (_isForceUpdate || _isDownloading)
            {
                if (_isDownloading)
                {
                    MessageBox.Show("正在下载更新，请稍候...", "提示", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    CancelButton_Click(sender, e);
                }
            }
            else
            {
                this.Close();
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        /// <summary>
        /// Takes the size in megabytes. For example, 12.345 gives "12.35 MB" and 3 gives "3 MB".
        /// Zero or a negative size shows "--".
        /// </summary>
        private string FormatFileSize(double mb)
        {
            if (mb <= 0) return "--";
            return $"{mb:0.##} MB";
        }
    }
}
