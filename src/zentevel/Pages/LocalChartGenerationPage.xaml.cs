/*
 * Hosts a chat-style WPF page that turns a user's request, and an optional CSV or Excel file, into
 * a chart rendered by a local Python service. On load it starts that service and only then creates
 * the ChartGenerationService. Each send passes the whole chat history and the uploaded file's
 * server-side path to GenerateFromConversationAsync, then shows the returned image or a button
 * that leads to another feature page. The fields _conversation, _isSending, the uploaded-file pair
 * and the current chart paths are shared across handlers. Export copies whichever of the last PNG
 * or SVG files still exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AcademicPaperAssistant.Services.ChartService;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 本地图表生成页面（对话式）
    /// </summary>
    public partial class LocalChartGenerationPage : UserControl
    {
        /// <summary>
        /// Stays null until InitializeAsync gets past service start-up; Send_Click checks it and
        /// retries initialisation when it is missing.
        /// </summary>
        private ChartGenerationService? _chartService;
        /// <summary>
        /// Local file of the last chart shown; ExportChart_Click reads it and refuses to export
        /// when it is empty or the file is gone.
        /// </summary>
        private string? _currentImagePath;
        /// <summary>
        /// Set only when the service returned an SVG path that exists on disk, so a non-null value
        /// means SVG export can be offered.
        /// </summary>
        private string? _currentSvgPath;
        /// <summary>
        /// Path returned by UploadDataFileAsync and put into every later request until the file is
        /// removed or a new conversation starts.
        /// </summary>
        private string? _uploadedDataServerPath;   // 服务端绝对路径
        private string? _uploadedDataFileName;
        /// <summary>
        /// Full history sent with every request: the user turn is added before the call and the
        /// assistant turn after a result. If the call throws, the user turn stays without a reply.
        /// </summary>
        private readonly List<ChatTurn> _conversation = new();
        /// <summary>
        /// Guards against re-entry, because both the Enter key and the button go through Send_Click
        /// while a request is still awaited.
        /// </summary>
        private bool _isSending;

        // 生成进度气泡
        private Border? _progressBubble;
        private TextBlock? _progressText;
        /// <summary>
        /// Rotates the progress bubble text while a request runs; it is created in
        /// ShowProgressBubble and set to null in HideProgressBubble.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _progressTimer;
        private static readonly string[] _progressPhases = new[]
        {
            "⏳ AI 正在分析你的需求...",
            "🎨 AI 正在生成绘图代码...",
            "📊 本地正在绘制图表...",
            "⏱️ 稍等片刻，即将完成..."
        };
        /// <summary>
        /// Index into _progressPhases that the timer advances; it is reset to 0 whenever a new
        /// bubble appears.
        /// </summary>
        private int _progressPhaseIndex;

        public LocalChartGenerationPage()
        {
            InitializeComponent();
            // Service start-up is deferred to Loaded, so the greeting below appears at
            // construction even before the service is running.
            Loaded += Page_Loaded;
            Unloaded += Page_Unloaded;

            // Static event, so it keeps a reference to this page until Page_Unloaded removes the
            // handler.
            PythonChartService.OnStatusChanged += OnPythonStatusChanged;
            AppendAssistant("你好！我可以在本地帮你生成常见数据图表：\n• 柱状图 / 折线图 / 散点图 / 饼图 等\n\n请先点击「📎 上传数据」附加 CSV/Excel 文件，再描述你想要的图表（例如：用柱状图对比 A/B/C 三组数据）。\n如果需要流程图 / 架构图 / 概念图，请使用「AI 流程图」页面。");
        }

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateServiceStatusText();
            // async void handler; InitializeAsync catches its own exceptions, so none escape here.
            await InitializeAsync();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            PythonChartService.OnStatusChanged -= OnPythonStatusChanged;
        }

        private async Task InitializeAsync()
        {
            try
            {
                // The callback may run off the UI thread, so the LoadingText update is marshalled
                // through Dispatcher.Invoke.
                var progress = new Progress<string>(msg =>
                {
                    Dispatcher.Invoke(() => LoadingText.Text = msg);
                });

                SetLoading(true, "正在启动本地图表服务...");
                // Any failure here skips the creation of _chartService below, leaving it null, and
                // control goes to the catch block.
                await PythonChartService.Instance.InitializeAsync(progress);

                _chartService = new ChartGenerationService(PythonChartService.Instance);

                // Reading Default only probes whether an AI provider is configured. A throw gives
                // a warning, but set-up carries on.
                try { _ = Services.AI.AiProviderFactory.Default; }
                catch { MessageBox.Show("未配置 AI 提供商，请先在【设置 → API 设置】中配置。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); }

                SendButton.IsEnabled = true;
                UpdateServiceStatusText();
                UpdateSendButtonState();
            }
            catch (Exception ex)
            {
                // Sorts the error by substring: for example "No module named pandas" or a message
                // containing 缺少依赖 counts as a missing environment, while anything else gets the
                // generic install hint.
                string msg = ex.Message ?? string.Empty;
                bool looksLikeEnvMissing =
                    msg.Contains("未找到Python环境", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("No module named", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("ModuleNotFoundError", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("缺少Python依赖")
                    || msg.Contains("缺少依赖");

                if (looksLikeEnvMissing)
                {
                    var result = MessageBox.Show(
                        "数据图表生成功能需要 Python 运行环境，当前环境尚未安装。\n\n是否前往图表服务页面安装环境？",
                        "环境未安装",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);
                    // Choosing Yes leaves this page and opens the python_service feature; the
                    // finally block still hides the overlay after the return.
                    if (result == MessageBoxResult.Yes)
                    {
                        WindowManager.GoBack(this);
                        FeatureNavigationService.NavigateTo("python_service");
                        return;
                    }
                }
                else
                {
                    MessageBox.Show($"初始化失败: {ex.Message}\n\n请确保已安装 Python 3.9+ 及必要依赖：\npip install fastapi uvicorn python-multipart figrecipe pandas", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                SetLoading(false);
            }
        }

        /// <summary>
        /// Marshalled through the Dispatcher because the static service can raise the event from
        /// any thread.
        /// </summary>
        private void OnPythonStatusChanged(PythonServiceStatus status)
        {
            Dispatcher.Invoke(UpdateServiceStatusText);
        }

        /// <summary>
        /// Maps the service status to a label and colour; every status not listed, including any
        /// added later, falls through to the grey "not ready" style.
        /// </summary>
        private void UpdateServiceStatusText()
        {
            var status = PythonChartService.Instance.Status;
            switch (status)
            {
                case PythonServiceStatus.Running:
                    ServiceStatusText.Text = "● 服务运行中";
                    ServiceStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                    break;
                case PythonServiceStatus.Starting:
                    ServiceStatusText.Text = "● 服务启动中";
                    ServiceStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFA000"));
                    break;
                case PythonServiceStatus.Error:
                    ServiceStatusText.Text = "● 服务异常";
                    ServiceStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F44336"));
                    break;
                default:
                    ServiceStatusText.Text = "● 服务未就绪";
                    ServiceStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));
                    break;
            }
        }

        // ==================== 聊天气泡 ====================

        private void AppendUser(string text)
        {
            // Adds only to the visual panel; callers must add the turn to _conversation
            // themselves.
            var bubble = CreateBubble(text, isUser: true);
            MessagesPanel.Children.Add(bubble);
            ScrollToBottom();
        }

        private void AppendAssistant(string text)
        {
            var bubble = CreateBubble(text, isUser: false);
            MessagesPanel.Children.Add(bubble);
            ScrollToBottom();
        }

        /// <summary>
        /// Both roles share one shape. User bubbles sit on the right in indigo with the small
        /// corner at bottom-right. Assistant bubbles sit on the left in white with a grey border
        /// and the small corner at bottom-left. A 60-pixel margin on the far side keeps the two
        /// columns apart.
        /// </summary>
        private static FrameworkElement CreateBubble(string text, bool isUser)
        {
            var border = new Border
            {
                Background = new SolidColorBrush(isUser ? (Color)ColorConverter.ConvertFromString("#5B5FED") : Colors.White),
                CornerRadius = isUser ? new CornerRadius(12, 12, 2, 12) : new CornerRadius(12, 12, 12, 2),
                Padding = new Thickness(12, 8, 12, 8),
                MaxWidth = 420,
                HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Margin = isUser ? new Thickness(60, 4, 0, 4) : new Thickness(0, 4, 60, 4),
                BorderBrush = isUser ? null : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E0E0")),
                BorderThickness = isUser ? new Thickness(0) : new Thickness(1)
            };

            var tb = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = isUser ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A1A3E")),
                LineHeight = 20
            };
            border.Child = tb;
            return border;
        }

        private void ScrollToBottom()
        {
            // Posted asynchronously so the scroll runs after layout has measured the child just
            // added; scrolling at once would stop short of it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MessagesScrollViewer.ScrollToBottom();
            }));
        }

        private void InputTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Plain Enter sends. With Shift held the key is not handled here and is left to the
            // text box.
            if (e.Key == System.Windows.Input.Key.Enter && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == 0)
            {
                // Marks the key handled so the Enter press is not also processed as input by the
                // text box.
                e.Handled = true;
                // KeyEventArgs derives from RoutedEventArgs, so the key event can be passed
                // straight to the click handler.
                Send_Click(sender, e);
            }
        }

        private void InputTextBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateSendButtonState();

        /// <summary>显示「生成中」进度气泡，并轮播进度文案试回馈</summary>
        private void ShowProgressBubble()
        {
            Dispatcher.Invoke(() =>
            {
                // At most one progress bubble exists; a second call while one is visible changes
                // nothing.
                if (_progressBubble != null) return;
                var border = new Border
                {
                    Background = new SolidColorBrush(Colors.White),
                    CornerRadius = new CornerRadius(12, 12, 12, 2),
                    Padding = new Thickness(12, 8, 12, 8),
                    MaxWidth = 420,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 4, 60, 4),
                    BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E0E0")),
                    BorderThickness = new Thickness(1)
                };
                var tb = new TextBlock
                {
                    Text = _progressPhases[0],
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5B5FED"))
                };
                border.Child = tb;
                MessagesPanel.Children.Add(border);
                _progressBubble = border;
                _progressText = tb;
                _progressPhaseIndex = 0;
                ScrollToBottom();

                // Stops any earlier timer before it is replaced, so two timers never advance the
                // same index.
                _progressTimer?.Stop();
                _progressTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(1800)
                };
                _progressTimer.Tick += (s, e) =>
                {
                    // Wraps with modulo: with four phases the index goes 0→1→2→3→0, one step every
                    // 1.8 s, so a full cycle takes 7.2 s.
                    _progressPhaseIndex = (_progressPhaseIndex + 1) % _progressPhases.Length;
                    if (_progressText != null) _progressText.Text = _progressPhases[_progressPhaseIndex];
                };
                _progressTimer.Start();
            });
        }

        private void HideProgressBubble()
        {
            Dispatcher.Invoke(() =>
            {
                // Stops the timer before the text block is released, so no tick writes to a
                // removed element.
                _progressTimer?.Stop();
                _progressTimer = null;
                if (_progressBubble != null)
                {
                    MessagesPanel.Children.Remove(_progressBubble);
                    _progressBubble = null;
                    _progressText = null;
                }
            });
        }

        private void UpdateSendButtonState()
        {
            // TextChanged can fire during InitializeComponent before the named elements are
            // assigned, hence the null check.
            if (SendButton == null || InputTextBox == null) return;
            var hasText = !string.IsNullOrWhiteSpace(InputTextBox.Text);
            // Enabled only when there is non-whitespace input and no request is in flight.
            SendButton.IsEnabled = hasText && !_isSending;
        }

        // ==================== 发送 ====================

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            string text = InputTextBox.Text?.Trim() ?? "";
            // Empty or whitespace-only input, or a request already running, makes this a no-op.
            if (string.IsNullOrEmpty(text) || _isSending) return;

            if (_chartService == null)
            {
                AppendAssistant("⏳ 图表生成服务尚未就绪，正在尝试启动...");
                // Retries the full start-up; if the service still fails, _chartService stays null
                // and the send is abandoned before the user's text is cleared.
                await InitializeAsync();
                if (_chartService == null)
                {
                    MessageBox.Show("服务启动失败，请在【服务 → 图表生成服务】页面排查。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Clearing the box raises TextChanged, which disables the button even before
            // _isSending is set.
            InputTextBox.Text = "";
            AppendUser(text);
            // Added before the request so the history sent below ends with this message.
            _conversation.Add(new ChatTurn { Role = "user", Content = text });
            SetLoading(true, "AI 正在分析需求...");
            _isSending = true;
            UpdateSendButtonState();
            UploadButton.IsEnabled = false;
            ShowProgressBubble();

            try
            {
                // The history is copied so the request is not affected when the assistant turn is
                // appended to _conversation afterwards.
                var req = new ConversationRequest
                {
                    History = new List<ChatTurn>(_conversation),
                    DataFileServerPath = _uploadedDataServerPath,
                    DataFileName = _uploadedDataFileName,
                    ForcedChartType = null
                };

                LoadingText.Text = "正在生成图表...";
                var result = await _chartService.GenerateFromConversationAsync(req);

                // Any chart type other than "scientific", including null, shows the
                // concept-diagram badge.
                ChartTypeBadge.Text = result.ChartType == "scientific" ? "🧪 数据图" : "🧩 概念图";
                var reply = result.AssistantReply ?? "已生成图表";
                // The reply is stored before the redirect check, so redirect answers are also part
                // of later requests.
                _conversation.Add(new ChatTurn { Role = "assistant", Content = reply });

                // A redirect needs both the flag and a feature id. Returning here skips image
                // handling, but the finally block still resets the UI.
                if (result.NeedsRedirect && !string.IsNullOrEmpty(result.RedirectFeatureId))
                {
                    AppendAssistant(reply);
                    AppendRedirectBubble(result.RedirectFeatureId, "前往「AI 流程图」页面");
                    return;
                }

                AppendAssistant(reply);

                // The image is shown only when the reported file exists locally. Otherwise a
                // warning replaces it and the previous chart stays on screen.
                if (!string.IsNullOrEmpty(result.ImagePath) && File.Exists(result.ImagePath))
                {
                    _currentImagePath = result.ImagePath;
                    _currentSvgPath = (!string.IsNullOrEmpty(result.SvgPath) && File.Exists(result.SvgPath))
                        ? result.SvgPath : null;
                    DisplayChart(result.ImagePath);
                }
                else
                {
                    AppendAssistant("⚠️ 渲染结果未生成图片文件，请在【服务 → 图表生成服务】查看日志。");
                }
            }
            catch (Exception ex)
            {
                // Only the message text is shown. The user turn already in _conversation remains
                // there with no assistant reply.
                AppendAssistant("❌ 生成失败：" + ex.Message);
            }
            finally
            {
                // Runs on success, redirect and failure alike, restoring the input, the upload
                // button and the overlay.
                HideProgressBubble();
                SetLoading(false);
                _isSending = false;
                UpdateSendButtonState();
                UploadButton.IsEnabled = true;
            }
        }

        // ==================== 上传数据文件 ====================

        private async void UploadDataFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择数据文件",
                Filter = "数据文件 (*.csv;*.xlsx;*.xls)|*.csv;*.xlsx;*.xls|CSV 文件 (*.csv)|*.csv|Excel 文件 (*.xlsx;*.xls)|*.xlsx;*.xls|所有文件 (*.*)|*.*"
            };

            // ShowDialog returns bool?; cancelling or closing the dialog gives false or null and
            // ends the handler.
            if (dlg.ShowDialog() != true) return;

            // Checked after the file is picked, so the user learns the service is down only after
            // choosing a file.
            if (!PythonChartService.Instance.IsRunning)
            {
                MessageBox.Show("Python 图表服务未运行，无法上传", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                SetLoading(true, $"正在上传 {Path.GetFileName(dlg.FileName)}...");
                UploadButton.IsEnabled = false;

                // A new upload replaces any earlier one; only the latest server path is sent with
                // requests.
                var serverPath = await PythonChartService.Instance.UploadDataFileAsync(dlg.FileName);
                _uploadedDataServerPath = serverPath;
                _uploadedDataFileName = Path.GetFileName(dlg.FileName);

                DataFileNameText.Text = $"{_uploadedDataFileName}（已上传，后续生成将基于此数据）";
                DataFileBar.Visibility = Visibility.Visible;

                AppendAssistant($"✅ 已接收数据文件：{_uploadedDataFileName}\n后续请求中我会基于此数据生成图表（如柱状图、折线图等）。");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"上传失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetLoading(false);
                UploadButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Clears only the references held by this page; nothing in this method contacts the
        /// service.
        /// </summary>
        private void RemoveDataFile_Click(object sender, RoutedEventArgs e)
        {
            _uploadedDataServerPath = null;
            _uploadedDataFileName = null;
            DataFileBar.Visibility = Visibility.Collapsed;
            AppendAssistant("已移除数据文件，后续对话将不再关联数据。");
        }

        private void NewConversation_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("开启新对话会清空当前消息历史，是否继续？", "确认",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            // Resets history, chat bubbles, chart display and data file, while _chartService and
            // the running service are kept.
            _conversation.Clear();
            MessagesPanel.Children.Clear();
            _currentImagePath = null;
            _currentSvgPath = null;
            _uploadedDataServerPath = null;
            _uploadedDataFileName = null;
            DataFileBar.Visibility = Visibility.Collapsed;
            ChartTypeBadge.Text = "";
            ChartImage.Source = null;
            ChartImage.Visibility = Visibility.Collapsed;
            EmptyStatePanel.Visibility = Visibility.Visible;
            AppendAssistant("已开启新对话。请描述你想要的图表。");
        }

        // ==================== 图表显示 / 导出 ====================

        private void DisplayChart(string imagePath)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so the image file is not kept open
                // afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Uri needs an absolute path; anything that fails to load ends in the catch below,
                // leaving the previous image and panel visibility unchanged.
                bitmap.UriSource = new Uri(imagePath);
                bitmap.EndInit();
                // A frozen bitmap is read-only and can be used from any thread.
                bitmap.Freeze();

                ChartImage.Source = bitmap;
                ChartImage.Visibility = Visibility.Visible;
                EmptyStatePanel.Visibility = Visibility.Collapsed;
            }
            catch (Exception) { }
        }

        private void SetLoading(bool isLoading, string? text = null)
        {
            // Invoke lets this be called from any thread. When hiding, the text is left as it was
            // and is replaced the next time the overlay is shown.
            Dispatcher.Invoke(() =>
            {
                LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
                if (isLoading && !string.IsNullOrEmpty(text))
                    LoadingText.Text = text;
            });
        }

        private void ExportChart_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentImagePath) || !File.Exists(_currentImagePath))
            {
                MessageBox.Show("暂无图表可导出", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // When an SVG exists it is listed first, so FilterIndex 1 defaults to SVG; otherwise
            // PNG is the default.
            bool hasSvg = !string.IsNullOrEmpty(_currentSvgPath) && File.Exists(_currentSvgPath);
            var filterText = hasSvg
                ? "SVG 矢量图 (文字可编辑) (*.svg)|*.svg|PNG 图片 (*.png)|*.png|所有文件 (*.*)|*.*"
                : "PNG 图片 (*.png)|*.png|所有文件 (*.*)|*.*";

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "导出图表",
                Filter = filterText,
                FilterIndex = 1,
                FileName = $"chart_{DateTime.Now:yyyyMMdd_HHmmss}"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // The source file is picked by the chosen extension: "chart.svg" with an SVG
                    // available copies the SVG, and any other name, even ".jpg", gets the PNG
                    // bytes.
                    string sourceFile = Path.GetExtension(dlg.FileName).ToLowerInvariant() == ".svg" && hasSvg
                        ? _currentSvgPath!
                        : _currentImagePath!;
                    // Copies the file unchanged, overwriting any file already at the chosen path.
                    File.Copy(sourceFile, dlg.FileName, overwrite: true);
                    MessageBox.Show($"已导出到：{dlg.FileName}", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>在聊天区追加一条带跳转按钮的气泡</summary>
        private void AppendRedirectBubble(string featureId, string buttonText)
        {
            // Styled like an assistant bubble but holds a prompt and a button, and has a larger
            // bottom margin.
            var border = new Border
            {
                Background = new SolidColorBrush(Colors.White),
                CornerRadius = new CornerRadius(12, 12, 12, 2),
                Padding = new Thickness(12, 10, 12, 10),
                MaxWidth = 420,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 60, 8),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E0E0")),
                BorderThickness = new Thickness(1)
            };

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "你可以点击下方按钮跳转。",
                FontSize = 12,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A1A3E")),
                Margin = new Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap
            });

            var btn = new Button
            {
                Content = "🚀 " + buttonText,
                FontSize = 13,
                Padding = new Thickness(14, 6, 14, 6),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5B5FED")),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left,
                Tag = featureId
            };
            btn.Click += RedirectButton_Click;
            panel.Children.Add(btn);

            border.Child = panel;
            MessagesPanel.Children.Add(border);
            ScrollToBottom();
        }

        private void RedirectButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                // A Tag that is not a non-empty string makes the click do nothing.
                var featureId = btn.Tag as string;
                if (!string.IsNullOrEmpty(featureId))
                {
                    try
                    {
                        FeatureNavigationService.NavigateTo(featureId);
                    }
                    catch (Exception ex)
                    {
                        // Navigation errors are reported as a warning and the page stays as it is.
                        MessageBox.Show($"跳转失败: {ex.Message}", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            // Leaves the page through the window manager; the Unloaded handler then removes the
            // static status subscription.
            WindowManager.GoBack(this);
        }
    }
}
