/*
 * Lets the user load a .docx, .pdf or .txt paper, by dialog or drag-and-drop, and streams an AI
 * review of it into a WebView2 Markdown preview, which can then be exported to Word. LoadFile
 * extracts the text on a background thread and cuts it to a character budget, then stores it in
 * paperContent; StartReview_Click needs that text before it will run. A review checks access and
 * points, sends the request through CallAiStream and adds each streamed chunk to reviewReport,
 * redrawing the preview at most once per throttle interval. After the stream ends, the score and
 * decision badge are parsed from the finished report and token usage is reported for points. The
 * isReviewing flag and the enabled state of the buttons stop a second review or export from
 * starting while one is running.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace AcademicPaperAssistant
{
    public partial class AcademicPaperReviewPage : UserControl
    {
        /// <summary>
        /// Taken from the streaming response's TotalTokens once the stream completes, and reset to
        /// 0 at the start of each review, so a failed review never reports a count left over from
        /// an earlier one.
        /// </summary>
        private int totalTokensUsed = 0;
        /// <summary>
        /// Guard that makes StartReview_Click refuse a second click while a review is running;
        /// cleared in that method's finally block.
        /// </summary>
        private bool isReviewing = false;
        private CancellationTokenSource? _cts; // 可取消的评审任务

        /// <summary>
        /// Cleared together with uploadedFileName and paperContent when a file is removed; LoadFile
        /// overwrites all three for each new file.
        /// </summary>
        private string uploadedFilePath = "";
        private string uploadedFileName = "";
        /// <summary>
        /// Extracted and possibly truncated paper text; StartReview_Click treats empty or
        /// under-100-character content as no file loaded.
        /// </summary>
        private string paperContent = "";
        /// <summary>
        /// Markdown built up chunk by chunk during streaming; it is the source for every preview
        /// render, the score and decision parsing, and the export.
        /// </summary>
        private string reviewReport = "";
        private string overallScore = "";
        private string reviewDecision = "";

        // 评审使用流式 SSE（思考需要时间，非流式会卡死）
        // 流式回调每收到一块内容，最多每400ms刷新一次 WebView2
        // 避免每 chunk 都调用 DOM 操作导致 redraw 冲突
        private static readonly TimeSpan RenderThrottle = TimeSpan.FromMilliseconds(400);
        /// <summary>
        /// Time of the last throttled render; CallAiStream resets it to DateTime.MinValue so the
        /// first chunk of each review always renders at once.
        /// </summary>
        private DateTime _lastRenderTime = DateTime.MinValue;
        private const int MAX_CONTENT_TOKENS = 60000; // 合理限制避免超限
        /// <summary>
        /// With 2 characters per token, the 120,000-character cap below works out to the
        /// 60,000-token limit (120000 / 2).
        /// </summary>
        private const double CHARS_PER_TOKEN = 2.0; // 论文内容约2字符=1token

        // 60k tokens ≈ 120k 字符，超过此值需截断
        private const int MAX_CONTENT_CHARS = 120000;

        /// <summary>
        /// Starts WebView2 once the control has loaded, because the core is only available after
        /// EnsureCoreWebView2Async completes. Init errors are swallowed, so the page still opens
        /// without a working preview.
        /// </summary>
        public AcademicPaperReviewPage()
        {
            InitializeComponent();
            Loaded += async (s, e) =>
            {
                try
                {
                    await ReportWebView.EnsureCoreWebView2Async(App.WebView2Environment);
                    ReportWebView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                    // Shows an empty page in the page's background colour, so the preview area
                    // stays blank rather than white until a report is rendered.
                    ReportWebView.CoreWebView2.NavigateToString("<html><body style='background:#F5F7FA'></body></html>");
                }
                catch { }
            };
            UpdateDebug("页面初始化完成");
        }

        /// <summary>
        /// Marshals to the UI thread with Dispatcher.Invoke, so it can be called from background
        /// work; each call replaces the previous message rather than appending to it.
        /// </summary>
        private void UpdateDebug(string message)
        {
            Dispatcher.Invoke(() =>
            {
                DebugPanel.Visibility = Visibility.Visible;
                DebugText.Text = $"[{DateTime.Now:HH:mm:ss}] {message}";
            });
        }

        /// <summary>
        /// The dialog filter offers the same three extensions that the drag-and-drop handlers
        /// accept.
        /// </summary>
        private void UploadZone_Click(object sender, MouseButtonEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "论文文档|*.docx;*.pdf;*.txt|Word 文档 (*.docx)|*.docx|PDF 文档 (*.pdf)|*.pdf|纯文本 (*.txt)|*.txt",
                Title = "选择要评审的论文"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                LoadFile(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Only the first dropped path is checked, and the cursor shows Copy for a supported
        /// extension and None for anything else; marking the event handled keeps the control's
        /// default drag behaviour out of the way.
        /// </summary>
        private void UploadZone_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                var ext = Path.GetExtension(files[0]).ToLower();
                e.Effects = (ext == ".docx" || ext == ".pdf" || ext == ".txt") ? DragDropEffects.Copy : DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// As in DragOver, only files[0] is used; any further dropped files are ignored.
        /// </summary>
        private void UploadZone_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                var ext = Path.GetExtension(files[0]).ToLower();
                if (ext == ".docx" || ext == ".pdf" || ext == ".txt")
                {
                    LoadFile(files[0]);
                }
                else
                {
                    MessageBox.Show("请上传 Word (.docx)、PDF (.pdf) 或纯文本 (.txt) 格式的文件",
                        "格式不支持", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// async void so it can run straight from UI events; every exception is caught here,
        /// because nothing can await this method.
        /// </summary>
        private async void LoadFile(string filePath)
        {
            try
            {
                UpdateDebug($"加载文件: {Path.GetFileName(filePath)}");

                uploadedFilePath = filePath;
                uploadedFileName = Path.GetFileName(filePath);
                paperContent = "";
                // The review button stays disabled while parsing and is enabled again only at the
                // end of the try block, so a failed load leaves it off.
                StartReviewBtn.IsEnabled = false;

                var fileInfo = new FileInfo(filePath);
                var fileSizeKB = fileInfo.Length / 1024.0;

                FileNameText.Text = uploadedFileName;
                FileInfoText.Text = $"大小: {fileSizeKB:F1} KB | 正在解析...";
                FileInfoPanel.Visibility = Visibility.Visible;
                TokenWarningPanel.Visibility = Visibility.Collapsed;

                // 使用新的后台线程提取文本
                paperContent = await Task.Run(() => ExtractTextFromFile(filePath));

                // Whitespace-only text counts as a failure and goes to the catch block with a
                // message telling the user the document has no text.
                if (string.IsNullOrWhiteSpace(paperContent))
                {
                    throw new Exception("无法提取文档内容，请确保文档包含文字内容");
                }

                var originalCharCount = paperContent.Length;
                // Token estimate rounds up, e.g. 12,345 characters / 2 = 6,172.5, which becomes
                // 6,173 tokens.
                var originalEstimatedTokens = (int)Math.Ceiling(originalCharCount / CHARS_PER_TOKEN);

                // 检查是否需要截断
                bool wasTruncated = false;
                // Text longer than 120,000 characters is cut by TruncatePaperContent, and the
                // warning panel shows the token counts before and after the cut.
                if (originalCharCount > MAX_CONTENT_CHARS)
                {
                    wasTruncated = true;
                    paperContent = TruncatePaperContent(paperContent, MAX_CONTENT_CHARS);

                    // 显示截断警告
                    var truncatedTokens = (int)Math.Ceiling(paperContent.Length / CHARS_PER_TOKEN);
                    TokenWarningText.Text = $"原文 {originalCharCount:N0} 字符（约 {originalEstimatedTokens:N0} tokens），已截断至 {paperContent.Length:N0} 字符（约 {truncatedTokens:N0} tokens）。";
                    TokenWarningPanel.Visibility = Visibility.Visible;

                    UpdateDebug($"内容过长，截断至 {paperContent.Length} 字符");
                }

                // Recomputed from the possibly truncated text, so the info line shows the size
                // that will actually be sent.
                var estimatedTokens = (int)Math.Ceiling(paperContent.Length / CHARS_PER_TOKEN);

                FileInfoText.Text = $"大小: {fileSizeKB:F1} KB | {paperContent.Length:N0} 字符 ≈ {estimatedTokens:N0} tokens{(wasTruncated ? " [已截断]" : "")}";

                UpdateDebug($"文件解析完成，共 {paperContent.Length} 字符，约 {estimatedTokens} tokens");

                StartReviewBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                UpdateDebug($"文件加载失败: {ex.Message}");
                MessageBox.Show($"文件加载失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 截断论文内容以适应 token 限制
        /// 保留头部和尾部，中间截断
        /// </summary>
        private string TruncatePaperContent(string content, int maxChars)
        {
            // Content at or under the limit is returned unchanged, so calling this on short text
            // is harmless.
            if (content.Length <= maxChars)
                return content;

            // 保留前 50% 和后 20%，中间部分截断
            var keepStart = (int)(maxChars * 0.5);
            // Keeps the first 50% and last 20% of maxChars, so the result is well under the limit.
            // Example with maxChars 120,000 and a 200,000-character paper: keepStart 60,000,
            // keepEnd 24,000, and 116,000 characters omitted, giving about 84,000 characters plus
            // the marker.
            var keepEnd = (int)(maxChars * 0.2);

            var startContent = content.Substring(0, keepStart);
            var endContent = content.Substring(content.Length - keepEnd);
            var omittedChars = content.Length - keepStart - keepEnd;

            return startContent
                + $"\n\n[... 由于论文篇幅过长，中间约 {omittedChars:N0} 字符已省略，以下为论文后半部分 ...] \n\n"
                + endContent;
        }

        /// <summary>
        /// Runs on a thread-pool thread, called through Task.Run in LoadFile. Plain text is read as
        /// UTF-8; every other extension goes to WordDocumentOperationService.ExtractFullText.
        /// </summary>
        private string ExtractTextFromFile(string filePath)
        {
            var ext = Path.GetExtension(filePath).ToLower();
            if (ext == ".txt")
                return File.ReadAllText(filePath, Encoding.UTF8);

            // Word/PDF 统一使用新的统一服务
            var fullText = Services.WordDocumentOperationService.ExtractFullText(filePath);

            return fullText;
        }

        /// <summary>
        /// Resets the file state and hides the panels, but leaves any existing report and export
        /// state as they are.
        /// </summary>
        private void RemoveFile_Click(object sender, RoutedEventArgs e)
        {
            uploadedFilePath = "";
            uploadedFileName = "";
            paperContent = "";
            FileInfoPanel.Visibility = Visibility.Collapsed;
            TokenWarningPanel.Visibility = Visibility.Collapsed;
            StartReviewBtn.IsEnabled = false;
            UpdateDebug("已移除文件");
        }

        /// <summary>
        /// Order matters here: the re-entry guard, content length, access check and points
        /// pre-check all run before any UI state changes, so an early return leaves the page as it
        /// was.
        /// </summary>
        private async void StartReview_Click(object sender, RoutedEventArgs e)
        {
            if (isReviewing)
            {
                MessageBox.Show("评审正在进行中，请稍候...", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (string.IsNullOrWhiteSpace(paperContent) || paperContent.Length < 100)
            {
                MessageBox.Show("请先上传论文文件（至少100字符）", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 权限校验
            if (!AccessControlHelper.Check(FeatureKey.AcademicReview))
                return;

            // 预检查：预估积分是否足够
            try
            {
                // Rough pre-check estimate of a quarter token per character plus a fixed 3,000 for
                // the prompt and output, e.g. 120,000 characters works out to 33,000 tokens.
                var estimatedTokens = paperContent.Length / 4 + 3000; // 粗略预估
                var idMsg = Models.ApiSettings.Load().GetSelectedModel(null);
                UpdateDebug($"预检查积分，预估tokens: {estimatedTokens}, 模型: {idMsg}");

                var preCheck = await Services.PointsService.PreCheckPointsAsync(estimatedTokens, idMsg);

                if (!preCheck.IsEnough)
                {
                    MessageBox.Show(
                        $"积分不足！\n\n需要: {preCheck.PointsNeeded} 积分\n当前: {preCheck.CurrentPoints} 积分\n\n请充值后再使用。",
                        "积分不足",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }
            catch (Exception preCheckEx)
            {
                // A failing pre-check is logged and the review continues; only a successful check
                // that reports too few points blocks it.
                await Services.LoggerService.LogErrorAsync("pre_check_academic_review", preCheckEx);
                UpdateDebug($"检查积分失败: {preCheckEx.Message}，继续评审");
            }

            // From here the review owns the UI: buttons are disabled and panels switched, and the
            // finally block releases the flag, the start button and the cancellation source on
            // every path.
            isReviewing = true;
            reviewReport = "";
            totalTokensUsed = 0;
            StartReviewBtn.IsEnabled = false;
            ExportBtn.IsEnabled = false;
            ProgressPanel.Visibility = Visibility.Visible;
            PointsStatsPanel.Visibility = Visibility.Collapsed;
            ReportStatsPanel.Visibility = Visibility.Collapsed;
            EmptyHintPanel.Visibility = Visibility.Collapsed;
            ReportWebView.Visibility = Visibility.Visible;

            // 立即在 WebView2 渲染报告头部
            InitReportHeader();

            // Combo index 0 selects the "reviewer" prompt and any other index selects
            // "researcher"; the same flag labels the usage record.
            var isReviewerMode = ReviewTypeCombo.SelectedIndex == 0;
            _cts = new CancellationTokenSource();

            try
            {
                UpdateDebug("开始流式学术评审...");

                SetProgressIndeterminate(true, "正在调用 AI 分析论文...", "");

                // 评审只能用流式（非流式会阻塞 API 调用直到全部思考完成）
                var reviewType = isReviewerMode ? "reviewer" : "researcher";
                var request = Services.Features.AcademicReviewService.BuildReviewRequest(paperContent, reviewType);

                // Throws OperationCanceledException if the token is cancelled, which the dedicated
                // catch turns into a "cancelled" status without an error dialog.
                await CallAiStream(request, _cts.Token);

                // 最终渲染评审报告
                Helpers.MarkdownPreviewRenderer.Render(ReportWebView, reviewReport);

                // 提取评分和决定
                ExtractScoreAndDecision(reviewReport);

                SetProgressIndeterminate(false, "评审完成！", $"共生成 {reviewReport.Length} 字评审报告");
                ExportBtn.IsEnabled = true;

                // ── 上报 token 使用量并消耗积分 ──
                try
                {
                    // Usage is reported only after a successful stream. A failure here is logged
                    // and shown as "记录失败" in the stats panel, but the review still counts as
                    // complete.
                    var consumeResult = await Services.PointsService.ReportUsageAsync(
                        totalTokensUsed,
                        "ai_academic_review",
                        $"学术论文评审 - {(isReviewerMode ? "同行评审" : "自我审查")}",
                        Models.ApiSettings.Load().GetSelectedModel(null));

                    Dispatcher.Invoke(() =>
                    {
                        TokenUsedText.Text = totalTokensUsed.ToString("N0");
                        PointsConsumedText.Text = consumeResult.Success ? $"-{consumeResult.PointsConsumed}" : "记录失败";
                        PointsRemainingText.Text = consumeResult.Success ? consumeResult.RemainingPoints.ToString("N0") : "-";
                        PointsStatsPanel.Visibility = Visibility.Visible;
                    });

                    UpdateDebug($"评审完成，消耗 {totalTokensUsed} tokens，{consumeResult.PointsConsumed} 积分");
                }
                catch (Exception usageEx)
                {
                    await Services.LoggerService.LogErrorAsync("report_academic_review_usage", usageEx);
                    Dispatcher.Invoke(() =>
                    {
                        TokenUsedText.Text = totalTokensUsed.ToString("N0");
                        PointsConsumedText.Text = "记录失败";
                        PointsRemainingText.Text = "-";
                        PointsStatsPanel.Visibility = Visibility.Visible;
                    });
                }
            }
            catch (OperationCanceledException)
            {
                UpdateDebug("评审已取消");
                SetProgressIndeterminate(false, "评审已取消", "");
            }
            catch (Exception ex)
            {
                UpdateDebug($"评审出错: {ex.Message}");
                MessageBox.Show($"评审过程出错：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                SetProgressIndeterminate(false, "评审出错", ex.Message);
            }
            finally
            {
                isReviewing = false;
                StartReviewBtn.IsEnabled = true;
                // Disposed and cleared here, so each review creates a fresh source and no stale
                // token outlives its review.
                _cts?.Dispose();
                _cts = null;
            }
        }

        /// <summary>
        /// Each chunk is appended to reviewReport and may trigger a throttled render. The render at
        /// the end covers chunks that arrived inside the last throttle window, and a failed
        /// response becomes an exception for the caller to show.
        /// </summary>
        private async Task CallAiStream(Services.AI.Models.AiRequest request, CancellationToken ct)
        {
            UpdateDebug("发送流式评审请求...");
            _lastRenderTime = DateTime.MinValue;

            var aiResp = await Services.AI.AiProviderFactory.Default.SendStreamingAsync(
                request,
                onChunk: chunk =>
                {
                    reviewReport += chunk;
                    ThrottledRenderToWebView();
                },
                ct);

            if (!aiResp.Success)
                throw new Exception($"API 调用失败: {aiResp.ErrorMessage}");

            // 最终渲染
            Helpers.MarkdownPreviewRenderer.Render(ReportWebView, reviewReport);
            totalTokensUsed = aiResp.TotalTokens;
        }

        /// <summary>节流版 WebView2 渲染，最多每 400ms 刷新一次</summary>
        private void ThrottledRenderToWebView()
        {
            // Uses wall-clock time: a chunk arriving within 400 ms of the last render is skipped,
            // and its text is shown by a later render.
            var now = DateTime.Now;
            if (now - _lastRenderTime < RenderThrottle)
                return;
            _lastRenderTime = now;

            Helpers.MarkdownPreviewRenderer.Render(ReportWebView, reviewReport);
        }

        /// <summary>
        /// Shared by start, finish, cancel and error states; the non-indeterminate branch always
        /// fills the bar to 100 and shows a check mark, even for cancelled or failed reviews.
        /// </summary>
        private void SetProgressIndeterminate(bool indeterminate, string status, string detail)
        {
            Dispatcher.Invoke(() =>
            {
                ProgressPanel.Visibility = Visibility.Visible;
                ProgressStatusText.Text = status;
                ProgressDetailText.Text = detail;
                ReviewProgressBar.IsIndeterminate = indeterminate;
                if (!indeterminate)
                {
                    ReviewProgressBar.Value = 100;
                    ProgressPercentText.Text = "✓";
                }
                else
                {
                    ProgressPercentText.Text = "";
                }
            });
        }

        /// <summary>
        /// Renders a placeholder header at once, so the preview is not empty before the first
        /// streamed chunk; the stream's first render replaces it.
        /// </summary>
        private void InitReportHeader()
        {
            var markdown = $@"# 📄 学术论文评审报告

*生成时间: {DateTime.Now:yyyy年MM月dd日 HH:mm}*

---

⏳ AI 正在分析论文，实时生成评审报告...
";
            Helpers.MarkdownPreviewRenderer.Render(ReportWebView, markdown);
        }

        /// <summary>从 Markdown 报告中提取评分和决议</summary>
        private void ExtractScoreAndDecision(string report)
        {
            // 提取评分
            var scoreMatch = Regex.Match(report, @"评分[：:\s]*(\d+)/10");
            // Needs an integer before "/10", e.g. "评分：8/10" gives "8/10"; a value such as "8.5/10"
            // does not match at that spot, so without another match the score shows "待评估".
            overallScore = scoreMatch.Success ? scoreMatch.Groups[1].Value + "/10" : "待评估";

            // 提取决议 — 注意匹配顺序，"小修后接受" 必须在 "接受" 之前
            if (report.Contains("小修后接受")) reviewDecision = "小修后接受";
            else if (report.Contains("大修后重审")) reviewDecision = "大修后重审";
            else if (report.Contains("拒稿")) reviewDecision = "拒稿";
            else if (report.Contains("接受")) reviewDecision = "接受";
            else if (report.Contains("已准备好")) reviewDecision = "已准备好投稿";
            else if (report.Contains("需要小修")) reviewDecision = "需要小修";
            else if (report.Contains("需要大修")) reviewDecision = "需要大修";
            else reviewDecision = "待决定";

            // Badge colours follow the decision: any text containing "接受" or "已准备好" is green, "小修"
            // or an undecided state is amber, and the rest, such as "拒稿" or "大修后重审", is red.
            Dispatcher.Invoke(() =>
            {
                ScoreText.Text = $"评分: {overallScore}";
                DecisionText.Text = reviewDecision;

                // 根据决议设置徽章颜色
                string badgeBg, badgeFg;
                if (reviewDecision.Contains("接受") || reviewDecision.Contains("已准备好"))
                {
                    badgeBg = "#DCFCE7"; badgeFg = "#166534";
                }
                else if (reviewDecision.Contains("小修") || reviewDecision.Contains("待评估") || reviewDecision.Contains("待决定"))
                {
                    badgeBg = "#FEF3C7"; badgeFg = "#92400E";
                }
                else
                {
                    badgeBg = "#FEE2E2"; badgeFg = "#991B1B";
                }
                DecisionBadge.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(badgeBg));
                DecisionText.Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(badgeFg));

                ReportStatsPanel.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Requires a non-empty report. The conversion runs on a background thread with body and
        /// heading fonts set here, and the finally block enables the export button again whether
        /// the export worked or failed.
        /// </summary>
        private async void ExportReport_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(reviewReport))
            {
                MessageBox.Show("没有评审报告可导出", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = "Word 文档 (*.docx)|*.docx",
                FileName = $"学术评审报告_{DateTime.Now:yyyyMMdd_HHmmss}",
                Title = "保存评审报告"
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                ExportBtn.IsEnabled = false;
                UpdateDebug("正在导出 Word 报告...");

                var service = new Services.Features.MarkdownToWordService();
                var options = new Services.Features.MarkdownToWordService.ExportOptions
                {
                    BodyFontName = "宋体",
                    BodyFontSize = 12.0,
                    Heading1FontName = "黑体",
                    Heading2FontName = "黑体"
                };

                await Task.Run(() =>
                {
                    service.ConvertMarkdownToWord(reviewReport, dialog.FileName, options);
                });

                UpdateDebug("Word 报告导出成功！");

                if (MessageBox.Show("评审报告已导出为 Word 文档！\n\n是否立即打开？",
                    "导出成功", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // UseShellExecute opens the saved .docx with whatever program the system
                    // associates with that file type.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = dialog.FileName,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                UpdateDebug($"导出失败: {ex.Message}");
                MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ExportBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Navigation is handed to WindowManager with this page as the argument.
        /// </summary>
        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            Services.WindowManager.GoBack(this);
        }
    }
}
