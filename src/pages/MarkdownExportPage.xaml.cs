/*
 * Provides a page for writing or importing Markdown, previewing it live in a WebView2 browser, and
 * exporting it to a .docx file through MarkdownExportService. The Loaded event starts WebView2 and
 * creates the export service, and Unloaded disposes the service. Editor text changes re-render the
 * preview and the word count. Guests who are not logged in get a limited number of exports,
 * counted in a small text file under local application data. The progress and debug helpers
 * marshal through the Dispatcher, so the export service's progress callback can call them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Helpers;

namespace AcademicPaperAssistant
{
    public partial class MarkdownExportPage : UserControl
    {
        /// <summary>
        /// Number of exports allowed before a guest must log in; checked against the count stored
        /// in UsageCountFile.
        /// </summary>
        private const int GUEST_MAX_EXPORT_COUNT = 3;

        /// <summary>
        /// Per-user file holding the guest export count as plain integer text; GetUsageCount reads
        /// it and IncrementUsageCount rewrites it.
        /// </summary>
        private static readonly string UsageCountFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AcademicPaperAssistant",
            "markdown_export_count.txt");

        /// <summary>
        /// Reloaded from storage after the settings dialog is saved and again at the start of every
        /// export, so each export uses the latest saved values.
        /// </summary>
        private ExportSettings? _exportSettings;
        /// <summary>
        /// Created on Loaded and disposed and set to null on Unloaded; null also marks a failed
        /// construction, which ExportToWordAsync checks before exporting.
        /// </summary>
        private MarkdownExportService? _exportService;

        public MarkdownExportPage()
        {
            InitializeComponent();

            // Settings are loaded once here so the field holds a value before the page is shown.
            _exportSettings = ExportSettings.Load();

            // Setup that needs the named XAML controls, such as PreviewBrowser and MathRenderHost,
            // is deferred to Loaded, and teardown is tied to Unloaded.
            Loaded += MarkdownExportPage_Loaded;
            Unloaded += MarkdownExportPage_Unloaded;
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            Window parentWindow = Window.GetWindow(this);
            WindowManager.GoBack(this);
        }

        private void ExportSettings_Click(object sender, RoutedEventArgs e)
        {
            Window parentWindow = Window.GetWindow(this);
            var settingsWindow = new ExportSettingsWindow();
            settingsWindow.Owner = parentWindow;

            // Settings are reloaded only when the dialog returns true; a cancelled dialog leaves
            // the current settings unchanged.
            if (settingsWindow.ShowDialog() == true)
            {
                _exportSettings = ExportSettings.Load();

                UpdateDebug("导出设置已更新");
                MessageBox.Show("导出设置已保存，下次导出时将应用新设置。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void MarkdownExportPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The WebView2 start runs asynchronously, so the export service is created before the
            // browser may have finished initializing.
            InitializeWebView2();
            InitExportService();
        }

        private void InitExportService()
        {
            try
            {
                // The service is given both MathRenderHost and the preview browser; its async
                // initialization runs separately and any error it raises is swallowed.
                _exportService = new MarkdownExportService(MathRenderHost, PreviewBrowser);
                InitializeExportServiceAsync();
            }
            catch (Exception ex)
            {
                _exportService = null;
            }
        }

        private async Task InitializeExportServiceAsync()
        {
            try
            {
                if (_exportService != null)
                {
                    await _exportService.InitializeAsync();
                }
            }
            catch (Exception ex)
            {
            }
        }

        private void MarkdownExportPage_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_exportService != null)
                {
                    _exportService.Dispose();
                    _exportService = null;
                }
            }
            catch (Exception ex)
            {
            }
        }

        private async void InitializeWebView2()
        {
            try
            {
                if (PreviewBrowser == null)
                {
                    UpdateDebug("PreviewBrowser 控件未找到");
                    return;
                }

                // Uses the app-wide App.WebView2Environment instead of creating a new environment;
                // the preview can only render after this completes.
                await PreviewBrowser.EnsureCoreWebView2Async(App.WebView2Environment);

                UpdateDebug("WebView2 初始化成功");

                // The first render happens here, because UpdateMarkdownPreview returns early while
                // CoreWebView2 is still null.
                UpdateMarkdownPreview();
            }
            catch (Exception ex)
            {
                UpdateDebug($"WebView2 初始化失败: {ex.Message}");
            }
        }

        private void UpdateDebug(string message)
        {
            try
            {
                // Invoke runs the update synchronously on the UI thread, so this method can be
                // called from non-UI threads.
                Dispatcher.Invoke(() =>
                {
                    if (DebugPanel != null && DebugText != null)
                    {
                        DebugPanel.Visibility = Visibility.Visible;

                        // Only the last five lines are kept; for example, five existing lines plus
                        // the new one give six, and the oldest is skipped. An empty box splits to
                        // one empty entry, so the first message follows a blank line.
                        var lines = DebugText.Text.Split('\n').ToList();
                        lines.Add($"[{DateTime.Now:HH:mm:ss}] {message}");

                        if (lines.Count > 5)
                        {
                            lines = lines.Skip(lines.Count - 5).ToList();
                        }

                        DebugText.Text = string.Join("\n", lines);
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        private void ShowProgress(string title, double value)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (ProgressPanel != null)
                    {
                        ProgressPanel.Visibility = Visibility.Visible;
                        ProgressTitle.Text = title;
                        ExportProgressBar.Value = value;
                        // The value is not clamped here and is shown rounded to a whole percent,
                        // for example 42.6 as "43%".
                        ProgressDetail.Text = $"{value:F0}%";
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        private void UpdateProgress(string detail, double value)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (ProgressPanel != null)
                    {
                        ProgressPanel.Visibility = Visibility.Visible;
                        ProgressTitle.Text = "正在处理...";
                        // The value is clamped to the 0–100 range, so 120 shows as 100 and -5 as
                        // 0, while the detail text shows the service's message instead of a
                        // percentage.
                        ExportProgressBar.Value = Math.Max(0, Math.Min(100, value));
                        ProgressDetail.Text = detail;
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        private void HideProgress()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (ProgressPanel != null)
                    {
                        ProgressPanel.Visibility = Visibility.Collapsed;
                        // Resets the bar and the detail text so the next export starts from an
                        // empty panel.
                        ExportProgressBar.Value = 0;
                        ProgressDetail.Text = "";
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        private void MarkdownEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire during InitializeComponent, before the editor field is
            // assigned, so a null editor is ignored.
            if (MarkdownEditor == null) return;

            UpdateMarkdownPreview();
            UpdateWordCount();
        }

        private void UpdateWordCount()
        {
            try
            {
                if (MarkdownEditor == null || EditorWordCount == null) return;

                string text = MarkdownEditor.Text ?? "";

                // Each character in the 0x4E00–0x9FA5 CJK ideograph range counts as one word, and
                // each run of ASCII letters between word boundaries counts as another. For
                // example, "中文 hello world" gives 2 + 2 = 4.
                int chineseCount = text.Where(c => c >= 0x4E00 && c <= 0x9FA5).Count();
                int englishCount = System.Text.RegularExpressions.Regex.Matches(text, @"\b[a-zA-Z]+\b").Count;
                int totalWords = chineseCount + englishCount;

                EditorWordCount.Text = totalWords.ToString();
            }
            catch (Exception ex)
            {
            }
        }

        private void UpdateMarkdownPreview()
        {
            // Does nothing until WebView2 has finished initializing; every edit re-renders the
            // whole document.
            if (PreviewBrowser?.CoreWebView2 == null || MarkdownEditor == null) return;

            try
            {
                string markdown = MarkdownEditor.Text ?? "";
                // MathJax is left out of the preview HTML, so formulas in the preview are not
                // typeset by it.
                string html = MarkdownPreviewRenderer.ConvertToHtml(markdown, includeMathJax: false);
                PreviewBrowser.NavigateToString(html);
            }
            catch (Exception ex)
            {
                UpdateDebug($"预览更新失败: {ex.Message}");
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("确定要清空编辑器内容吗？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                MarkdownEditor.Text = "";
            }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Markdown文件 (*.md)|*.md|文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*",
                Title = "选择 Markdown 文件"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    // The file is read as UTF-8 and replaces the editor text, which fires
                    // TextChanged and refreshes the preview and the word count.
                    string content = File.ReadAllText(openFileDialog.FileName, System.Text.Encoding.UTF8);
                    MarkdownEditor.Text = content;

                    UpdateDebug($"已导入: {Path.GetFileName(openFileDialog.FileName)}");
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"导入失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ExportWord_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(MarkdownEditor.Text))
            {
                MessageBox.Show("编辑器内容为空，请先输入或粘贴 Markdown 内容", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Logged-in users skip the quota entirely; guests are checked against the stored
            // count.
            if (!LoginHelper.IsUserLoggedIn())
            {
                int usageCount = GetUsageCount();

                if (usageCount >= GUEST_MAX_EXPORT_COUNT)
                {
                    if (MessageBox.Show(
                        $"访客模式最多可使用 {GUEST_MAX_EXPORT_COUNT} 次。\n\n您已用完所有次数，请注册登录以无限使用。\n\n是否前往登录？",
                        "使用限制",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        // Once the limit is reached, a successful login starts the export
                        // directly, and the guest count is not incremented.
                        var loginWindow = new LoginWindow();
                        if (loginWindow.ShowDialog() == true)
                        {
                            ExportToWordAsync();
                        }
                    }
                    return;
                }
                else
                {
                    // For example, a stored count of 1 leaves 2 remaining; after confirming, the
                    // file holds 2 and the export proceeds.
                    int remaining = GUEST_MAX_EXPORT_COUNT - usageCount;

                    if (MessageBox.Show(
                        $"访客模式还可使用 {remaining} 次。\n\n注册登录后可无限使用。\n\n是否继续导出？",
                        "提示",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    // The count is incremented before the save dialog opens, so any confirmed
                    // guest export uses one of the allowed attempts, even if it is later
                    // cancelled.
                    IncrementUsageCount();
                }
            }

            ExportToWordAsync();
        }

        private int GetUsageCount()
        {
            try
            {
                // A missing file, unreadable file or non-integer content all count as zero uses.
                string usageFile = UsageCountFile;
                if (!File.Exists(usageFile))
                {
                    return 0;
                }

                string content = File.ReadAllText(usageFile);
                if (int.TryParse(content, out int count))
                {
                    return count;
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        private void IncrementUsageCount()
        {
            try
            {
                int count = GetUsageCount();
                count++;

                // Creates the AcademicPaperAssistant folder on first use, before writing the new
                // count.
                string directory = Path.GetDirectoryName(UsageCountFile);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(UsageCountFile, count.ToString());
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The optional argument serves two purposes: when non-null, it is the save path, the save
        /// dialog is skipped, and the export runs with formulas as plain text. This path is only
        /// taken by the timeout retry below.
        /// </summary>
        private async Task ExportToWordAsync(string? formulasAsTextPath = null)
        {
            string? savePath = formulasAsTextPath;
            try
            {
                if (_exportService == null)
                {
                    MessageBox.Show("导出服务未初始化，请稍后重试。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _exportSettings = ExportSettings.Load();

                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Word 文档 (*.docx)|*.docx",
                    FileName = $"Markdown 导出_{DateTime.Now:yyyyMMdd_HHmmss}.docx",
                    Title = "保存 Word 文档"
                };

                // The dialog is shown only on a normal export; cancelling it returns before any
                // progress is shown or the button is disabled.
                if (savePath == null && saveFileDialog.ShowDialog() != true)
                    return;

                savePath ??= saveFileDialog.FileName;
                string markdown = MarkdownEditor.Text;

                ShowProgress("正在准备导出...", 0);
                // Disabling the button blocks a second export while this one is running; the
                // finally block re-enables it.
                ExportWordBtn.IsEnabled = false;

                await _exportService.ExportAsync(
                    markdown,
                    savePath,
                    _exportSettings,
                    PreviewBrowser,
                    (message, progress) =>
                    {
                        UpdateProgress(message, progress);
                    },
                    formulasAsText: formulasAsTextPath != null);

                string fileName = Path.GetFileName(savePath);
                int contentLength = MarkdownEditor.Text?.Length ?? 0;
                // The usage record is started without awaiting it, so logging does not delay the
                // success messages.
                _ = UsageLogService.RecordMarkdownExportAsync(fileName, contentLength);

                MessageBox.Show($"Word 文档已导出成功！\n\n文件路径：{savePath}", "成功", MessageBoxButton.OK, MessageBoxImage.Information);

                if (MessageBox.Show("是否立即打开导出的 Word 文档？", "提示", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // UseShellExecute opens the .docx with whatever application the system has
                    // registered for it.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = savePath,
                        UseShellExecute = true
                    });
                }
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("超时"))
            {
                HideProgress();
                if (MessageBox.Show(
                    "公式渲染引擎初始化超时，导出的 Word 文档中的公式将以纯文本形式显示。\n\n是否继续导出？",
                    "提示",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                // Retries once with the already chosen path, which switches the service to
                // formulas-as-text mode. The inner call has its own finally block, and this outer
                // finally block runs again afterwards.
                await ExportToWordAsync(savePath);
            }
            catch (Exception ex)
            {
                UpdateDebug($"导出失败：{ex.Message}");
                HideProgress();
                MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so the progress panel is hidden
                // and the button is usable again.
                HideProgress();
                ExportWordBtn.IsEnabled = true;
            }
        }
    }
}
