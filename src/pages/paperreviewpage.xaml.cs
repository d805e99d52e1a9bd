/*
 * Drives a paper review page: a .docx or .pdf picked by click or drag is parsed off the UI thread
 * into paragraphs, and a .docx also gets a section-context pre-analysis, which is left null if it
 * fails. Starting a review limits guests by a use count kept in a local file and checks points for
 * logged-in users. It then hands the paragraphs, the analyses and the options read from the stage
 * radios and checkboxes to the whole-paper service on a worker thread. The returned items fill
 * reviewResults, which then feeds the result cards, the filter buttons, a chapter tree built from
 * heading patterns and the export to Word. UpdateDebug, UpdateProgress and the card builder go
 * through the Dispatcher, so service callbacks and background work can call them from any thread.
 */
using Microsoft.Win32;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

// 解决命名冲突
using Point = System.Windows.Point;

namespace AcademicPaperAssistant
{
    public partial class PaperReviewPage : UserControl
    {
        /// <summary>
        /// Path of the loaded document, where empty means none. Export reads its extension to
        /// choose between copying the original .docx and building a new Word file from the parsed
        /// paragraphs.
        /// </summary>
        private string uploadedFilePath = "";
        private string uploadedFileName = "";
        /// <summary>
        /// Replaced as a whole by each parse. The navigation tree, chapter views, export and the
        /// token estimate all read it, and its Count is the "file loaded" check before a review.
        /// </summary>
        private List<ParagraphInfo> paragraphs = new List<ParagraphInfo>();
        /// <summary>
        /// Holds one review's items in service order. It is cleared at the start of each review and
        /// on load or removal, and every display path reads from it rather than from the cards.
        /// </summary>
        private List<ReviewResult> reviewResults = new List<ReviewResult>();
        /// <summary>
        /// Set only while StartReview_Click awaits the review; it blocks a second review and tells
        /// the Unloaded handler whether there is anything to cancel.
        /// </summary>
        private bool isReviewing = false;
        /// <summary>
        /// Taken from the Tag of the clicked filter button. RefreshResultsDisplay knows "issues",
        /// "passed" and "code", and any other value shows every result.
        /// </summary>
        private string currentFilter = "all";
        /// <summary>
        /// Exists only from the start of a review until its finally block, which disposes it and
        /// sets it back to null; each review gets a fresh source.
        /// </summary>
        private CancellationTokenSource? _reviewCancellationSource = null;

        /// <summary>
        /// Rebuilt from the controls when a review starts, so changing options during a running
        /// review does not change that review or its usage report.
        /// </summary>
        private ReviewOptions currentReviewOptions = new ReviewOptions();
        /// <summary>
        /// Either "all" or "bychapter". It decides whether the chapter button closes or opens the
        /// navigation pane, and which filter button is highlighted.
        /// </summary>
        private string _currentDisplayMode = "all";

        // 游客模式使用次数限制
        private const int GUEST_MAX_REVIEW_COUNT = 1;
        /// <summary>
        /// The guest review count is a plain text file under the local application data folder, so
        /// it survives restarts and is shared by every page instance.
        /// </summary>
        private static readonly string ReviewUsageCountFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AcademicPaperAssistant", "paper_review_count.txt");

        /// <summary>
        /// The three services are nullable in type but are assigned in the constructor, which is
        /// why later calls use the null-forgiving operator.
        /// </summary>
        private PaperParser? _parser;
        private WholePaperReviewService? _wholePaperService;
        private PaperReviewExporter? _exporter;

        // 全文章节上下文缓存（用于评审前预建，避免章节导航时重复扫描）
        private static Dictionary<string, FullPaperContext> _contextCache = new();

        // 章节上下文预分析结果（段落级 EnhancedParagraphAnalysis，供导航与评审引擎共用）
        private List<EnhancedParagraphAnalysis>? _enhancedAnalyses;

        /// <summary>
        /// Each service gets UpdateDebug as its log callback, so its messages land in the debug
        /// panel even when it runs on a worker thread.
        /// </summary>
        public PaperReviewPage()
        {
            InitializeComponent();

            _parser = new PaperParser(msg => UpdateDebug(msg));
            _wholePaperService = new WholePaperReviewService(msg => UpdateDebug(msg));
            _exporter = new PaperReviewExporter(msg => UpdateDebug(msg));

            // Option visibility is set once the visual tree has loaded, when all named panels
            // exist.
            Loaded += (s, e) => UpdateReviewOptionsVisibility();

            // Leaving the page while a review runs signals the token that was passed to the review
            // service; the review's own catch and finally blocks then handle the outcome.
            Unloaded += (s, e) =>
            {
                // 如果正在评审，自动停止
                if (isReviewing && _reviewCancellationSource != null)
                {
                    UpdateDebug("页面卸载，自动停止评审...");
                    _reviewCancellationSource.Cancel();
                }
            };

            UpdateDebug("页面初始化完成，等待上传文件");
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this);
            WindowManager.GoBack(this);
        }

        /// <summary>
        /// Dispatcher.Invoke runs the update synchronously on the UI thread and blocks the caller
        /// until it is done, so worker threads can call this and calls from the UI thread run
        /// directly. Each call overwrites the text, so only the latest message is visible, prefixed
        /// with the current time.
        /// </summary>
        private void UpdateDebug(string message)
        {
            Dispatcher.Invoke(() =>
            {
                DebugPanel.Visibility = Visibility.Visible;
                DebugText.Text = $"[{DateTime.Now:HH:mm:ss}] {message}";
            });
        }

        private void UploadZone_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The filter offers both formats together and each one alone. The chosen path goes
            // through the same LoadFile as a drop.
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "论文文档|*.docx;*.pdf|Word 文档 (*.docx)|*.docx|PDF 文档 (*.pdf)|*.pdf",
                Title = "选择要评审的论文"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                LoadFile(openFileDialog.FileName);
            }
        }

        private void UploadZone_DragOver(object sender, DragEventArgs e)
        {
            // Only the first dropped file is checked. The cursor shows Copy for .docx or .pdf
            // (case-insensitive through ToLower) and None otherwise. Handled is set so the default
            // drag handling does not replace the effect.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                var ext = System.IO.Path.GetExtension(files[0]).ToLower();
                e.Effects = (ext == ".docx" || ext == ".pdf") ?
                    System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void UploadZone_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // The extension is checked again on drop because the Effects set in DragOver only
                // changes the cursor. Other formats get a warning instead of being loaded.
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                var ext = System.IO.Path.GetExtension(files[0]).ToLower();
                if (ext == ".docx" || ext == ".pdf")
                {
                    LoadFile(files[0]);
                }
                else
                {
                    MessageBox.Show("请上传 Word (.docx) 或 PDF (.pdf) 格式的文件", "格式不支持", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Declared async void so event handlers can call it. Every exception is caught inside,
        /// because none could reach a caller.
        /// </summary>
        private async void LoadFile(string filePath)
        {
            try
            {
                UpdateDebug($"开始加载文件: {System.IO.Path.GetFileName(filePath)}");

                // State is reset and the start button disabled before parsing. A review therefore
                // cannot begin on the previous file's paragraphs or analyses while the new file is
                // still being read.
                uploadedFilePath = filePath;
                uploadedFileName = System.IO.Path.GetFileName(filePath);
                paragraphs.Clear();
                _enhancedAnalyses = null;
                StartReviewBtn.IsEnabled = false;

                var fileInfo = new FileInfo(filePath);
                // Example: a 52,736-byte file shows as 51.5 KB with the F1 format.
                double fileSizeKB = fileInfo.Length / 1024.0;

                FileNameText.Text = uploadedFileName;
                FileInfoText.Text = $"大小: {fileSizeKB:F1} KB | 正在解析...";
                FileInfoPanel.Visibility = Visibility.Visible;
                UploadHintText.Text = "文件已上传，点击可重新选择";

                // Parsing runs on the thread pool. After the await, execution resumes on the UI
                // thread, so the control updates that follow need no Dispatcher. If parsing
                // throws, the catch below reports it and the start button stays disabled.
                paragraphs =
                    await Task.Run(() => _parser!.ParseDocument(filePath)); FileInfoText.Text = $"大小: {fileSizeKB:F1} KB | 段落数: {paragraphs.Count}";
                UpdateDebug($"文件解析完成，共 {paragraphs.Count} 个段落");


                // 预先执行章节上下文预分析（全文预计算）
                _enhancedAnalyses = null;
                var fileExt = System.IO.Path.GetExtension(filePath).ToLower();
                // Only .docx files get pre-analysis. For .pdf, and when the analysis throws,
                // _enhancedAnalyses stays null and the review service receives null analyses.
                if (fileExt == ".docx")
                {
                    try
                    {
                        UpdateDebug("正在进行全文章节上下文预分析（PaperAnalysisService）...");
                        _enhancedAnalyses = await PaperAnalysisService.GetSectionContextsAsync(filePath);
                        UpdateDebug($"章节上下文预分析完成，共 {_enhancedAnalyses.Count} 个段落");
                    }
                    catch (Exception ctxEx)
                    {
                        // A failed pre-analysis does not fail the load: the file still becomes
                        // reviewable, only without section contexts.
                        UpdateDebug($"全文预分析失败: {ctxEx.Message}，将降级为规则匹配模式");
                        _enhancedAnalyses = null;
                    }
                }
                else
                {
                    UpdateDebug("PDF 文件不支持章节上下文预分析，使用规则匹配模式");
                }

                // Counters and old results are reset only after a successful parse. Enabling the
                // start button is the last step.
                TotalParagraphsText.Text = paragraphs.Count.ToString();
                reviewResults.Clear();
                ReviewedCountText.Text = "0";
                IssuesCountText.Text = "0";
                StartReviewBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // A failed load leaves the start button disabled but keeps the new path and name
                // assigned above.
                UpdateDebug($"文件加载失败: {ex.Message}");
                MessageBox.Show($"文件加载失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RemoveFile_Click(object sender, RoutedEventArgs e)
        {
            // Returns the page to its no-file state. The static _contextCache is emptied too, and
            // because the dictionary is shared this affects every page instance.
            uploadedFilePath = "";
            uploadedFileName = "";
            paragraphs.Clear();
            reviewResults.Clear();
            _enhancedAnalyses = null;
            _contextCache.Clear();

            FileInfoPanel.Visibility = Visibility.Collapsed;
            UploadHintText.Text = "点击上传或拖拽文件到此处";
            StartReviewBtn.IsEnabled = false;
            ExportBtn.IsEnabled = false;
            StatsPanel.Visibility = Visibility.Collapsed;
            
            // Children.Clear also removes EmptyHintPanel along with the result cards, so it is
            // added back and shown again.
            ReviewResultsPanel.Children.Clear();
            ReviewResultsPanel.Children.Add(EmptyHintPanel);
            EmptyHintPanel.Visibility = Visibility.Visible;

            UpdateDebug("已移除文件");
        }

        private async void StartReview_Click(object sender, RoutedEventArgs e)
        {
            // Review output always starts in the flat list, so chapter mode is closed before any
            // of the checks.
            ExitChapterDisplayMode();
            _currentDisplayMode = "all";

            if (isReviewing)
            {
                MessageBox.Show("评审正在进行中，请稍候...", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Count is zero before any upload, after removal, and after a failed parse that had
            // already cleared the list.
            if (paragraphs.Count == 0)
            {
                MessageBox.Show("请先上传论文文档", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Login state decides which gate applies: guests are limited by the stored count,
            // logged-in users by points.
            bool isLoggedIn = LoginHelper.IsUserLoggedIn();

            if (!isLoggedIn)
            {
                int usedCount = GetReviewUsageCount();
                // With GUEST_MAX_REVIEW_COUNT at 1, a stored count of 1 or more blocks the review.
                // The login window is modal and the method returns either way, so after logging in
                // the user must press start again.
                if (usedCount >= GUEST_MAX_REVIEW_COUNT)
                {
                    var result = MessageBox.Show(
                        $"访客模式最多可使用 {GUEST_MAX_REVIEW_COUNT} 次。\n\n" +
                        "您已用完所有次数，请注册登录以无限使用。\n\n" +
                        "是否前往登录？",
                        "使用限制",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    if (result == MessageBoxResult.Yes)
                    {
                        var loginWindow = new LoginWindow();
                        loginWindow.ShowDialog();
                    }
                    return;
                }

                // A guest still under the limit must confirm before using the run. Any answer but
                // Yes returns before any state has changed.
                var confirmResult = MessageBox.Show(
                    $"访客模式只能使用 {GUEST_MAX_REVIEW_COUNT} 次论文评审功能。\n\n" +
                    "注册登录后可无限使用。\n\n" +
                    "是否继续？",
                    "提示",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirmResult != MessageBoxResult.Yes)
                    return;
            }
            else
            {
                try
                {
                    // Token estimate for the pre-check is characters × 0.75 + 4000, with a floor
                    // of 5000. For example, 10,000 characters give 7,500 + 4,000 = 11,500, while
                    // 500 characters give 4,375, which is raised to 5,000.
                    int totalChars = paragraphs?.Sum(p => p.Text?.Length ?? 0) ?? 0;
                    int estimatedTokens = Math.Max((int)(totalChars * 0.5 * 1.5) + 4000, 5000);

                    UpdateDebug($"预检查积分，全文 {totalChars} 字符，预估 {estimatedTokens} tokens");

                    string selectedModel = ApiSettings.Load().GetSelectedModel();
                    var preCheck = await PointsService.PreCheckPointsAsync(estimatedTokens, selectedModel);

                    // The review is refused only when the pre-check returns IsEnough false. If the
                    // check throws, the exception is logged and the review goes ahead.
                    if (!preCheck.IsEnough)
                    {
                        MessageBox.Show(
                            $"积分不足！\n\n需要: {preCheck.PointsNeeded} 积分\n当前: {preCheck.CurrentPoints} 积分\n\n" +
                            "请充值或购买套餐后再使用论文评审功能。",
                            "积分不足",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    UpdateDebug("积分充足，开始评审");
                }
                catch (Exception ex)
                {
                    await LoggerService.LogErrorAsync("pre_check_points_review", ex);
                    UpdateDebug($"积分检查失败: {ex.Message}，继续评审");
                }
            }

            // An empty teacher name falls back to a default label. The name is stamped on every
            // result item and passed to the export.
            string teacherName = TeacherNameBox.Text.Trim();
            if (string.IsNullOrEmpty(teacherName))
            {
                teacherName = "评审老师";
            }

            // The page switches to review mode before the token is created. The finally block
            // restores the flag, the start button and the stop button, while export stays disabled
            // unless the review returns normally.
            isReviewing = true;
            StartReviewBtn.IsEnabled = false;
            StopReviewBtn.Visibility = Visibility.Visible;
            ExportBtn.IsEnabled = false;
            ProgressPanel.Visibility = Visibility.Visible;
            StatsPanel.Visibility = Visibility.Visible;

            // The token goes to the review service, and the Stop button and the Unloaded handler
            // signal it through the field.
            _reviewCancellationSource = new CancellationTokenSource();
            var cancelToken = _reviewCancellationSource.Token;

            reviewResults.Clear();
            // The panel is emptied and EmptyHintPanel is re-added but collapsed. It stays the
            // first child without showing, and cards are appended after it.
            ReviewResultsPanel.Children.Clear();
            ReviewResultsPanel.Children.Add(EmptyHintPanel);
            EmptyHintPanel.Visibility = Visibility.Collapsed;

            UpdateFilterButtonStyles();

            // Options are read from the controls once, here. The values logged below are the ones
            // this review uses.
            currentReviewOptions = BuildReviewOptions();
            UpdateDebug($"评审阶段: {currentReviewOptions.GetStageDisplayName()}, 严格程度: {currentReviewOptions.GetStrictnessDisplayName()}");
            UpdateDebug($"启用选项: {string.Join(", ", currentReviewOptions.GetEnabledOptions())}");

            try
            {
                // Awaits the whole review. The returned token total is the figure reported for
                // points.
                int totalTokensUsed = await ExecuteWholePaperReview(teacherName, cancelToken);

                // Guests are counted only after a review returns without throwing. A review that
                // throws, including one cancelled through an exception, does not use up the guest
                // run.
                if (!isLoggedIn)
                {
                    IncrementReviewUsageCount();
                }
                else
                {
                    try
                    {
                        UpdateDebug($"上报积分消耗: {totalTokensUsed} tokens");

                        string selectedModel = ApiSettings.Load().GetSelectedModel();
                        // Usage is reported with the actual token total, the fixed
                        // "ai_paper_review" label and a description of stage and paragraph count.
                        // The completion dialog with points appears only when Success is true;
                        // when it is false nothing is shown.
                        var consumeResult = await PointsService.ReportUsageAsync(
                            totalTokensUsed,
                            "ai_paper_review",
                            $"{currentReviewOptions.GetStageDisplayName()} - {paragraphs.Count}段",
                            selectedModel);

                        if (consumeResult.Success)
                        {
                            UpdateDebug($"积分消耗成功: 消耗{consumeResult.PointsConsumed}积分，剩余{consumeResult.RemainingPoints}积分");
                            var issuesCount = reviewResults.Count(r => r.HasIssues);
                            MessageBox.Show(
                                $"评审完成！\n\n评审阶段: {currentReviewOptions.GetStageDisplayName()}\n共评审: {paragraphs.Count} 段\n发现问题: {issuesCount} 处\n\n" +
                                $"消耗: {consumeResult.PointsConsumed} 积分\n剩余: {consumeResult.RemainingPoints} 积分",
                                "完成",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed report does not undo the review. Results stay and export is
                        // still enabled, and a warning asks the user to check their balance.
                        await LoggerService.LogErrorAsync("report_review_usage", ex);
                        UpdateDebug($"上报积分消耗失败: {ex.Message}");
                        MessageBox.Show(
                            $"评审完成，但积分记录失败。\n\n错误: {ex.Message}\n\n请稍后手动检查积分余额。",
                            "警告",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }

                // Export is enabled only on this path, after the review and any usage handling.
                ExportBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // Errors from the review land here, including a cancellation that surfaces as an
                // exception. Cards already shown stay, but export remains disabled.
                UpdateDebug($"评审出错: {ex.Message}");
                MessageBox.Show($"评审过程出错：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after both success and failure, so another review can always be started.
                // The source is disposed and nulled, and that null is what StopReview_Click and
                // the Unloaded handler test.
                isReviewing = false;
                StartReviewBtn.IsEnabled = true;
                StopReviewBtn.Visibility = Visibility.Collapsed;
                _reviewCancellationSource?.Dispose();
                _reviewCancellationSource = null;
            }
        }

        private void StopReview_Click(object sender, RoutedEventArgs e)
        {
            // Acts only while a review's source exists and has not yet been cancelled, so clicking
            // again after stopping does nothing.
            if (_reviewCancellationSource != null && !_reviewCancellationSource.IsCancellationRequested)
            {
                var result = MessageBox.Show(
                    "确定要停止评审吗？\n\n停止后可以导出已完成的评审结果，但未评审的段落将被跳过。",
                    "确认停止",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    UpdateDebug("用户请求停止评审...");
                    // Cancellation is cooperative: the review ends when the review service
                    // observes the token.
                    _reviewCancellationSource.Cancel();
                    
                    try
                    {
                        _reviewCancellationSource.CancelAfter(TimeSpan.FromMilliseconds(100));
                    }
                    catch
                    {
                        // 忽略取消过程中的异常
                    }
                }
            }
        }

        #region ===== 评审选项控制 =====

        private void ReviewStageRadio_Checked(object sender, RoutedEventArgs e)
        {
            UpdateReviewOptionsVisibility();
        }

        private void UpdateReviewOptionsVisibility()
        {
            // Radio button Checked events can fire while InitializeComponent is still building the
            // tree, before these panels are assigned. The method returns until both exist.
            if (ReviewOptionsPanel == null || AdvancedOptionsPanel == null)
                return;

            var stage = GetSelectedStage();

            // First draft hides every option. Revised draft shows the basic options, and final
            // draft also shows the advanced panel.
            if (stage == ReviewStage.FirstDraft)
            {
                ReviewOptionsPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                ReviewOptionsPanel.Visibility = Visibility.Visible;
                AdvancedOptionsPanel.Visibility = stage == ReviewStage.FinalDraft ?
                    Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The radios are tested in the order first, revised, final. If none is checked, or none
        /// exists yet, the first-draft stage is assumed.
        /// </summary>
        private ReviewStage GetSelectedStage()
        {
            if (FirstDraftRadio != null && FirstDraftRadio.IsChecked == true)
                return ReviewStage.FirstDraft;
            if (RevisedDraftRadio != null && RevisedDraftRadio.IsChecked == true)
                return ReviewStage.RevisedDraft;
            if (FinalDraftRadio != null && FinalDraftRadio.IsChecked == true)
                return ReviewStage.FinalDraft;
            return ReviewStage.FirstDraft;
        }

        /// <summary>
        /// Strictness is fixed to "moderate", and the exaggerated-claim and statistical-method
        /// checks are always off. Every other flag mirrors its checkbox: a missing checkbox or an
        /// unset state reads as false, and panel visibility is not consulted.
        /// </summary>
        private ReviewOptions BuildReviewOptions()
        {
            var options = new ReviewOptions
            {
                Stage = GetSelectedStage(),
                Strictness = "moderate",

                SkipNoIssueParagraphs = SkipNoIssueCheckbox?.IsChecked ?? false,
                IncludePraise = IncludePraiseCheckbox?.IsChecked ?? false,

                CheckAcademicMisconduct = CheckAcademicMisconductCheckbox?.IsChecked ?? false,
                CheckExaggeratedClaims = false,
                CheckStatisticalMethods = false,
                CheckFigureTable = CheckFigureTableCheckbox?.IsChecked ?? false,
                CheckFormula = CheckFormulaCheckbox?.IsChecked ?? false,
                CheckTerminology = CheckTerminologyCheckbox?.IsChecked ?? false,
                CheckTransitions = CheckTransitionsCheckbox?.IsChecked ?? false,
                CheckConclusion = CheckConclusionCheckbox?.IsChecked ?? false,

                CheckEnglishAbstract = CheckEnglishAbstractCheckbox?.IsChecked ?? false,
                CheckReferenceTimeliness = CheckReferenceTimelinessCheckbox?.IsChecked ?? false,
                IncludeModificationExamples = IncludeModificationExamplesCheckbox?.IsChecked ?? false
            };

            return options;
        }

        #endregion

        /// <summary>
        /// Dispatches synchronously like UpdateDebug, so review code can call it from any thread.
        /// The percent value goes straight into the progress bar.
        /// </summary>
        private void UpdateProgress(int percent, string status, string detail)
        {
            Dispatcher.Invoke(() =>
            {
                ReviewProgressBar.Value = percent;
                ProgressStatusText.Text = status;
                ProgressDetailText.Text = detail;
            });
        }

        /// <summary>
        /// Forwards to AddReviewResultToPanel. The review and filter paths use this name, while the
        /// chapter views call the panel method directly.
        /// </summary>
        private void AddReviewResultToUI(ReviewResult result)
        {
            AddReviewResultToPanel(result);
        }

        private void AddReviewResultToPanel(ReviewResult result)
        {
            // Builds one card per result on the UI thread and appends it, so the order of calls
            // sets the order of cards.
            Dispatcher.Invoke(() =>
            {
                // The card uses one of three background and border pairs. IssueType "跳过" picks the
                // first, otherwise HasIssues picks the second, and the rest get the third. The
                // skip test comes first, so a skipped item gets its own colours whatever HasIssues
                // says.
                var border = new Border
                {
                    Margin = new Thickness(0, 0, 0, 10),
                    Padding = new Thickness(15),
                    Background = result.IssueType == "跳过" ? new SolidColorBrush(Color.FromRgb(240, 240, 240)) :
                                 result.HasIssues ? new SolidColorBrush(Color.FromRgb(255, 243, 224)) :
                                 new SolidColorBrush(Color.FromRgb(232, 245, 233)),
                    BorderBrush = result.IssueType == "跳过" ? new SolidColorBrush(Color.FromRgb(189, 189, 189)) :
                                  result.HasIssues ? new SolidColorBrush(Color.FromRgb(255, 183, 77)) :
                                  new SolidColorBrush(Color.FromRgb(129, 199, 132)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8)
                };

                var stackPanel = new StackPanel();

                var headerPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 8)
                };

                // Icon and heading depend only on HasIssues, so a skipped card without issues
                // still reads as passed.
                var icon = new TextBlock
                {
                    Text = result.HasIssues ? "⚠️" : "✓",
                    FontSize = 16,
                    Margin = new Thickness(0, 0, 8, 0)
                };

                var typeText = new TextBlock
                {
                    Text = result.HasIssues ? $"[{result.IssueType}] 发现问题" : "评审通过",
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 14,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                var pageText = new TextBlock
                {
                    Text = $"第 {result.PageNumber} 页",
                    Foreground = new SolidColorBrush(Color.FromRgb(117, 117, 117)),
                    FontSize = 12,
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                headerPanel.Children.Add(icon);
                headerPanel.Children.Add(typeText);
                headerPanel.Children.Add(pageText);

                // Original text longer than 100 characters is cut to its first 100 plus "...". A
                // 250-character paragraph therefore shows 103 characters.
                var originalText = new TextBlock
                {
                    Text = "原文：" + (result.OriginalText.Length > 100 ?
                        result.OriginalText.Substring(0, 100) + "..." :
                        result.OriginalText),
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(97, 97, 97)),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8)
                };

                var commentText = new TextBlock
                {
                    Text = "批注：" + result.Comment,
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(33, 33, 33)),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8)
                };

                stackPanel.Children.Add(headerPanel);
                stackPanel.Children.Add(originalText);
                stackPanel.Children.Add(commentText);

                border.Child = stackPanel;
                ReviewResultsPanel.Children.Add(border);
            });
        }

        #region ===== 筛选和章节导航 =====

        private void FilterReview_Click(object sender, RoutedEventArgs e)
        {
            // The Tag of the clicked button becomes the filter, and a missing tag means "all".
            // Chapter mode is left first so the flat list replaces the chapter view.
            var button = sender as Button;
            currentFilter = button?.Tag?.ToString() ?? "all";

            ExitChapterDisplayMode();

            UpdateFilterButtonStyles();
            RefreshResultsDisplay();
        }

        private void ShowByChapter_Click(object sender, RoutedEventArgs e)
        {
            // The button toggles. In chapter mode it returns to the flat layout; otherwise it
            // opens the 280-pixel navigation column and fills the tree.
            if (_currentDisplayMode == "bychapter")
            {
                // 退出章节模式，返回全部显示
                ExitChapterDisplayMode();
            }
            else
            {
                // 进入章节模式
                _currentDisplayMode = "bychapter";

                // 显示导航栏
                ChapterNavPanel.Visibility = Visibility.Visible;
                ChapterNavColumn.Width = new System.Windows.GridLength(280);

                // 构建导航树
                BuildChapterNavigation();

                // 显示第一章内容
                if (ChapterNavStack.Children.Count > 0)
                {
                    // The first child is either the abstract item or the first chapter. Raising
                    // ClickEvent on it runs ChapterNavButton_Click, so a section shows right away;
                    // if the first child is not a Button, nothing shows until the user picks an
                    // item.
                    var firstButton = ChapterNavStack.Children[0] as Button;
                    if (firstButton != null)
                    {
                        // 手动触发点击事件
                        firstButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    }
                }
            }

            UpdateFilterButtonStyles();
        }

        private void ExitChapterDisplayMode()
        {
            // Only hides the pane and collapses its column. The results panel keeps what it showed
            // until the caller refreshes it.
            _currentDisplayMode = "all";
            ChapterNavPanel.Visibility = Visibility.Collapsed;
            ChapterNavColumn.Width = new System.Windows.GridLength(0);
        }



        /// <summary>
        /// Builds the navigation tree from headings alone. Level-one chapters come with their
        /// level-two sections and level-three subsections, found by numbering patterns. An optional
        /// abstract entry comes first, and a separate block of special headings comes last. Each
        /// item is a button whose Tag holds the paragraph index used to show that part.
        /// </summary>
        private void BuildChapterNavigation()
        {
            ChapterNavStack.Children.Clear();

            if (paragraphs == null || paragraphs.Count == 0)
            {
                UpdateDebug("BuildChapterNavigation: paragraphs为空");
                return;
            }

            UpdateDebug($"BuildChapterNavigation: 开始构建目录，共 {paragraphs.Count} 个段落");

            // A paragraph counts as a heading if either heading flag is set. The level then
            // depends only on the text pattern, so a flagged heading with no recognised numbering
            // appears in no level list.
            var allHeadings = paragraphs.Where(p => p.IsHeading || p.IsHeadingByContent).ToList();
            var level1Headings = allHeadings.Where(h => {
                var text = h.Text.Trim();
                // Level-one forms are "第三章 方法", a bare number followed by whitespace such as "3
                // 方法" (but not "3.1 方法"), or a Chinese numeral with "、" or "." such as "三、方法".
                if (Regex.IsMatch(text, @"^第[一二三四五六七八九十\d]+章")) return true;
                if (Regex.IsMatch(text, @"^\d+\s") && !Regex.IsMatch(text, @"^\d+\.\d+\s")) return true;
                if (Regex.IsMatch(text, @"^[一二三四五六七八九十]+[、.]")) return true;
                return false;
            }).OrderBy(h => h.Index).ToList();

            var level2Headings = allHeadings.Where(h => {
                var text = h.Text.Trim();
                // Level two is exactly two numbers, as in "3.1 数据". Three-part numbers like "3.1.2
                // 数据" are excluded here and match level three below.
                var match = Regex.IsMatch(text, @"^\d+\.\d+\s");
                var exclude = Regex.IsMatch(text, @"^\d+\.\d+\.\d+\s");
                return match && !exclude;
            }).OrderBy(h => h.Index).ToList();

            var level3Headings = allHeadings.Where(h => {
                var text = h.Text.Trim();
                var match = Regex.IsMatch(text, @"^\d+\.\d+\.\d+\s");
                return match;
            }).OrderBy(h => h.Index).ToList();

            UpdateDebug($"BuildChapterNavigation: 一级标题{level1Headings.Count}个, 二级标题{level2Headings.Count}个, 三级标题{level3Headings.Count}个");

            // The abstract entry is added only when the first paragraph containing "摘要" or
            // "ABSTRACT" (case-sensitive) has an index of 5 or less. A later mention in body text
            // therefore does not create the entry.
            var abstractPara = paragraphs.FirstOrDefault(p => p.Text.Trim().Contains("摘要") || p.Text.Trim().Contains("ABSTRACT"));
            if (abstractPara != null && abstractPara.Index <= 5)
            {
                AddTreeItem("📄 摘要/Abstract", abstractPara.Index, 0, 0);
            }

            // Level-two headings are keyed by the prefix GetHeadingPrefix returns. If two of them
            // share a prefix, the later one replaces the earlier one.
            var parentMap = new Dictionary<string, ParagraphInfo>();
            foreach (var level2 in level2Headings)
            {
                var prefix = ParagraphAnalyzer.GetHeadingPrefix(level2.Text.Trim());
                if (prefix != null)
                {
                    parentMap[prefix] = level2;
                }
            }

            // A level-three heading is attached to the level-two heading whose prefix equals its
            // own. Those with no match are never placed under a section.
            var level3ToParentMap = new Dictionary<int, ParagraphInfo>();
            foreach (var level3 in level3Headings)
            {
                var prefix = ParagraphAnalyzer.GetHeadingPrefix(level3.Text.Trim());
                if (prefix != null && parentMap.TryGetValue(prefix, out var parent))
                {
                    level3ToParentMap[level3.Index] = parent;
                }
            }

            // Holds the bare titles already placed, compared case-insensitively. A later heading
            // with the same bare title is skipped, so a section whose title repeats its chapter's
            // title is not listed twice.
            var displayedItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            int chapterIndex = 0;
            foreach (var level1 in level1Headings)
            {
                var level1TitleWithoutNumber = GetTitleWithoutNumber(level1.Text.Trim());

                AddTreeItem($"📖 {TruncateText(level1.Text.Trim(), 20)}", level1.Index, 0, chapterIndex);
                displayedItems.Add(level1TitleWithoutNumber);
                chapterIndex++;

                // chapterIndex has already been incremented, so it points at the next chapter,
                // whose index bounds this chapter's sections. The last chapter runs to
                // int.MaxValue. Example: chapters at indexes 10 and 40 give the first chapter the
                // level-two headings at 11 to 39.
                int nextLevel1Index = chapterIndex < level1Headings.Count ? level1Headings[chapterIndex].Index : int.MaxValue;
                var childLevel2Headings = level2Headings.Where(h => h.Index > level1.Index && h.Index < nextLevel1Index).ToList();

                for (int i = 0; i < childLevel2Headings.Count; i++)
                {
                    var level2 = childLevel2Headings[i];
                    // When GetHeadingLevel reports a level above zero, the bare title is the text
                    // after the first space. Otherwise the numbering regexes in
                    // GetTitleWithoutNumber strip it.
                    var level2TitleWithoutNumber = ParagraphAnalyzer.GetHeadingLevel(level2.Text.Trim()) > 0 ?
                        level2.Text.Trim().Substring(level2.Text.IndexOf(' ') + 1) :
                        GetTitleWithoutNumber(level2.Text.Trim());

                    // A skipped level-two heading also drops its level-three children, because
                    // continue bypasses the loop below.
                    if (displayedItems.Contains(level2TitleWithoutNumber))
                    {
                        UpdateDebug($"[L2跳过] {level2TitleWithoutNumber} 与一级标题重复");
                        continue;
                    }

                    // Level-two and level-three items carry -1 as chapter index with indent 1 or
                    // 2. Only level-one items get a running chapter number.
                    AddTreeItem($"  ├─ {TruncateText(level2.Text.Trim(), 18)}", level2.Index, 1, -1);
                    displayedItems.Add(level2TitleWithoutNumber);

                    var childLevel3Headings = level3Headings.Where(h2 =>
                        level3ToParentMap.ContainsKey(h2.Index) && level3ToParentMap[h2.Index].Index == level2.Index).ToList();

                    foreach (var level3 in childLevel3Headings)
                    {
                        var level3TitleWithoutNumber = GetTitleWithoutNumber(level3.Text.Trim());

                        if (displayedItems.Contains(level3TitleWithoutNumber))
                        {
                            UpdateDebug($"[L3跳过] {level3TitleWithoutNumber} 已显示");
                            continue;
                        }

                        AddTreeItem($"    └─ {TruncateText(level3.Text.Trim(), 16)}", level3.Index, 2, -1);
                        displayedItems.Add(level3TitleWithoutNumber);
                    }
                }

                // Counted over all level-three headings, not only this chapter's, so the same
                // count is logged once per chapter.
                var orphanedLevel3 = level3Headings.Where(h => !level3ToParentMap.ContainsKey(h.Index)).ToList();
                if (orphanedLevel3.Count > 0)
                {
                    UpdateDebug($"[孤儿] 发现 {orphanedLevel3.Count} 个孤儿三级标题");
                }
            }

            UpdateDebug($"BuildChapterNavigation: 构建完成，共添加 {ChapterNavStack.Children.Count} 个导航项");

            // Headings accepted by IsSpecialHeading are listed after a separator, under a header
            // item with index -10. Clicking that header clears the panel and, unless a paragraph
            // has index -10, shows nothing.
            var specialHeadings = allHeadings.Where(h => ParagraphAnalyzer.IsSpecialHeading(h.Text))
                .OrderBy(h => h.Index)
                .ToList();

            if (specialHeadings.Count > 0)
            {
                AddTreeSeparator();
                AddTreeItem("📚 特殊章节", -10, 0, -1);
                foreach (var item in specialHeadings)
                {
                    var type = ParagraphAnalyzer.GetSpecialHeadingType(item.Text);
                    // The icon is picked by the type name returned for the heading, and unknown
                    // types get the pin icon.
                    var icon = type switch
                    {
                        "摘要" => "📄",
                        "关键词" => "🔑",
                        "参考文献" => "📚",
                        "致谢" => "🙏",
                        "附录" => "📎",
                        _ => "📌"
                    };
                    AddTreeItem($"{icon} {item.Text.Trim()}", item.Index, 0, -1);
                }
            }
        }

        private string GetTitleWithoutNumber(string text)
        {
            // Strips a leading numbering and trims. Examples: "第二章 绪论" becomes "绪论", "2.1 研究方法"
            // becomes "研究方法" and "三、结论" becomes "结论". After "第二章" is removed, the leftover starts
            // with a space, so the later patterns do not match before the final Trim.
            return Regex.Replace(
                Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(
                            Regex.Replace(text.Trim(), @"^第[一二三四五六七八九十\d]+[章节]", ""),
                            @"^\d+\.\d+\.\d+\s+", ""),
                        @"^\d+\.\d+\s+", ""),
                    @"^\d+\s+", ""),
                @"^[一二三四五六七八九十]+[、.]\s*", "").Trim();
        }

        private void AddTreeItem(string text, int paragraphIndex, int indentLevel, int chapterIndex)
        {
            // Tag packs "paragraphIndex|chapterIndex|indentLevel", which ChapterNavButton_Click
            // splits. Indent adds 12 pixels of left padding per level, giving 8, 20 and 32. The
            // tooltip is the label with the tree prefixes and some icons removed.
            var button = new Button
            {
                Content = text,
                Tag = $"{paragraphIndex}|{chapterIndex}|{indentLevel}",
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(8 + indentLevel * 12, 6, 8, 6),
                Margin = new Thickness(0, 1, 0, 1),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 11,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4B5563")),
                ToolTip = text.Replace("📖 ", "").Replace("📄 ", "").Replace("📚 ", "").Replace("  ├─ ", "").Replace("    └─ ", "").Replace("  └─ ", "")
            };

            button.Click += ChapterNavButton_Click;
            ChapterNavStack.Children.Add(button);
        }

        private void AddTreeSeparator()
        {
            // A thin line between the chapter tree and the special-heading block. It is a Border,
            // not a Button, so highlighting skips it.
            var separator = new Border
            {
                Height = 1,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E5E7EB")),
                Margin = new Thickness(5, 10, 5, 10)
            };
            ChapterNavStack.Children.Add(separator);
        }

        private void AddChapterNavButton(string text, int paragraphIndex, int chapterIndex)
        {
            // A plain navigation button whose label is cut to 25 characters while the tooltip
            // keeps the full text.
            var button = new Button
            {
                Content = TruncateText(text, 25),
                Tag = $"{paragraphIndex}|{chapterIndex}",
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 2, 0, 2),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 12,
                ToolTip = text
            };

            button.Click += ChapterNavButton_Click;

            ChapterNavStack.Children.Add(button);
        }

        private void AddChapterNavSeparator()
        {
            var separator = new Border
            {
                Height = 1,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E5E7EB")),
                Margin = new Thickness(0, 8, 0, 8)
            };
            ChapterNavStack.Children.Add(separator);
        }

        /// <summary>
        /// Parses the Tag, highlights the clicked button and clears the results before showing
        /// content. Indexes -1 to -4 select all results or one type group; any other value is taken
        /// as the start paragraph of a section.
        /// </summary>
        private void ChapterNavButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;

            var tagParts = button.Tag?.ToString()?.Split('|');
            // A Tag with fewer than three parts leaves the view unchanged.
            if (tagParts == null || tagParts.Length < 3) return;

            int paragraphIndex = int.Parse(tagParts[0]);
            int chapterIndex = int.Parse(tagParts[1]);
            int indentLevel = int.Parse(tagParts[2]);

            UpdateChapterNavHighlight(button);

            ReviewResultsPanel.Children.Clear();

            if (paragraphIndex == -1)
            {
                ShowAllResults();
                return;
            }
            else if (paragraphIndex == -2)
            {
                ShowResultsByType("格式");
                return;
            }
            else if (paragraphIndex == -3)
            {
                ShowResultsByType("内容");
                return;
            }
            else if (paragraphIndex == -4)
            {
                ShowResultsByType("其他");
                return;
            }

            ShowChapterResults(paragraphIndex);
        }

        private void UpdateChapterNavHighlight(Button selectedButton)
        {
            // Every button in the tree is reset and only the selected one gets the highlight
            // colours. Separators are Border elements and are skipped.
            foreach (var child in ChapterNavStack.Children)
            {
                if (child is Button btn)
                {
                    if (btn == selectedButton)
                    {
                        btn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6"));
                        btn.Foreground = new SolidColorBrush(Colors.White);
                    }
                    else
                    {
                        btn.Background = new SolidColorBrush(Colors.Transparent);
                        btn.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#374151"));
                    }
                }
            }
        }

        private void ShowAllResults()
        {
            // Applies only the "issues" filter; any other filter value shows all results.
            foreach (var result in reviewResults)
            {
                if (currentFilter == "issues" && !result.HasIssues) continue;
                AddReviewResultToPanel(result);
            }
        }

        private void ShowResultsByType(string type)
        {
            foreach (var result in reviewResults)
            {
                // "其他" collects everything that is not 格式, 内容 or 框架, so 框架 items appear in no type
                // group here.
                if (result.IssueType == type ||
                    (type == "其他" && result.IssueType != "格式" && result.IssueType != "内容" && result.IssueType != "框架"))
                {
                    AddReviewResultToPanel(result);
                }
            }
        }

        /// <summary>
        /// Shows a header card for the heading, then every result whose paragraph lies from this
        /// heading up to, but not including, the next level-one heading found by the same patterns
        /// as the tree. For a level-two heading the range still runs to the next chapter, so later
        /// sections of that chapter are included. With no later chapter the bound is
        /// paragraphs.Count.
        /// </summary>
        private void ShowChapterResults(int startParagraphIndex)
        {
            var currentChapter = paragraphs.FirstOrDefault(p => p.Index == startParagraphIndex);
            if (currentChapter == null) return;

            var chapterTitle = currentChapter.Text.Trim();

            var headerCard = CreateSectionHeaderCard(chapterTitle, currentChapter.PageNumber);
            ReviewResultsPanel.Children.Add(headerCard);

            int nextChapterIndex = paragraphs.Count;
            var nextChapter = paragraphs
                .Where(p => p.IsHeading || p.IsHeadingByContent)
                .Where(h => h.Index > startParagraphIndex &&
                    (Regex.IsMatch(h.Text.Trim(), @"^第[一二三四五六七八九十\d]+章") ||
                     (Regex.IsMatch(h.Text.Trim(), @"^\d+\s") && !Regex.IsMatch(h.Text.Trim(), @"^\d+\.\d+\s")) ||
                     Regex.IsMatch(h.Text.Trim(), @"^[一二三四五六七八九十]+[、.]")))
                .FirstOrDefault();

            if (nextChapter != null)
            {
                nextChapterIndex = nextChapter.Index;
            }

            foreach (var result in reviewResults)
            {
                // Each result is mapped back to its paragraph by index, and results whose
                // paragraph is not found are skipped. The lookup scans the list once per result.
                var resultPara = paragraphs.FirstOrDefault(p => p.Index == result.ParagraphIndex);
                if (resultPara == null) continue;

                if (resultPara.Index < startParagraphIndex || resultPara.Index >= nextChapterIndex) continue;

                if (currentFilter == "issues" && !result.HasIssues) continue;

                AddReviewResultToPanel(result);
            }

            // The header card is always child 0, so a count of one means no result matched and a
            // hint card is added.
            if (ReviewResultsPanel.Children.Count <= 1)
            {
                var emptyCard = CreateHintCard("该章节暂无评审问题");
                ReviewResultsPanel.Children.Add(emptyCard);
            }
        }

        private Border CreateSectionHeaderCard(string text, int pageNumber)
        {
            var card = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EFF6FF")),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(15, 12, 15, 12),
                Margin = new Thickness(0, 0, 0, 15)
            };

            var content = new StackPanel();

            content.Children.Add(new TextBlock
            {
                Text = $"📖 {text}",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E40AF"))
            });

            content.Children.Add(new TextBlock
            {
                Text = $"第 {pageNumber} 页",
                FontSize = 11,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7280")),
                Margin = new Thickness(0, 4, 0, 0)
            });

            card.Child = content;
            return card;
        }

        private Border CreateHintCard(string message)
        {
            var card = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F9FAFB")),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20, 15, 20, 15),
                Margin = new Thickness(0, 0, 0, 10)
            };

            card.Child = new TextBlock
            {
                Text = message,
                FontSize = 13,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7280")),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            return card;
        }

        private string TruncateText(string text, int maxLength)
        {
            // Cuts long text to maxLength characters, suffix included. With maxLength 20, a
            // 25-character title keeps 17 characters plus "...". Null or empty text gives "".
            if (string.IsNullOrEmpty(text)) return "";
            if (text.Length <= maxLength) return text;
            return text.Substring(0, maxLength - 3) + "...";
        }

        private void UpdateFilterButtonStyles()
        {
            // Returns quietly if any of the three buttons is not yet available.
            if (ShowAllBtn == null || ShowIssuesBtn == null || ShowByChapterBtn == null)
            {
                return;
            }

            // All three buttons are first reset to the neutral colours, then one is highlighted.
            // Chapter mode takes precedence; otherwise "all" marks Show All and any other filter
            // marks Show Issues.
            ShowAllBtn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F3F4F6"));
            ShowAllBtn.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4B5563"));
            ShowIssuesBtn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F3F4F6"));
            ShowIssuesBtn.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4B5563"));
            ShowByChapterBtn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F3F4F6"));
            ShowByChapterBtn.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4B5563"));

            if (_currentDisplayMode == "bychapter")
            {
                ShowByChapterBtn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
                ShowByChapterBtn.Foreground = new SolidColorBrush(Colors.White);
                return;
            }

            if (currentFilter == "all")
            {
                ShowAllBtn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6"));
                ShowAllBtn.Foreground = new SolidColorBrush(Colors.White);
            }
            else
            {
                ShowIssuesBtn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
                ShowIssuesBtn.Foreground = new SolidColorBrush(Colors.White);
            }
        }

        private void RefreshResultsDisplay()
        {
            // Rebuilds the flat list from reviewResults with the current filter. Children.Clear
            // also drops EmptyHintPanel, so a filter with no matches leaves the panel blank.
            ReviewResultsPanel.Children.Clear();

            IEnumerable<ReviewResult> filtered = currentFilter switch
            {
                "issues" => reviewResults.Where(r => r.HasIssues),
                "passed" => reviewResults.Where(r => !r.HasIssues),
                "code" => reviewResults.Where(r => r.IsCodeParagraph),
                _ => reviewResults
            };

            foreach (var result in filtered)
            {
                AddReviewResultToUI(result);
            }
        }

        #endregion

        #region ===== 导出功能 =====

        private void ExportReview_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The suggested name joins the upload's name without extension and the current
                // time in yyyyMMdd_HHmmss form. Repeated exports get distinct names unless made
                // within the same second.
                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Word 文档 (*.docx)|*.docx",
                    Title = "导出带批注的论文",
                    FileName = $"评审结果_{System.IO.Path.GetFileNameWithoutExtension(uploadedFileName)}_{DateTime.Now:yyyyMMdd_HHmmss}.docx"
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    UpdateDebug("正在导出...");

                    string teacherName = TeacherNameBox.Text.Trim();
                    if (string.IsNullOrEmpty(teacherName))
                        teacherName = "评审老师";

                    // PDF 没有可复制的 Word 原文：按解析出的段落新建 Word 再加批注
                    if (System.IO.Path.GetExtension(uploadedFilePath).ToLower() == ".pdf")
                        _exporter!.CreateNewWordWithComments(saveFileDialog.FileName, reviewResults, paragraphs, teacherName);
                    else
                    {
                        // The .docx is copied first, overwriting an existing target, and the
                        // comments are added to the copy, so the uploaded file itself is not
                        // written.
                        System.IO.File.Copy(uploadedFilePath, saveFileDialog.FileName, true);
                        _exporter!.AddCommentsToWord(saveFileDialog.FileName, reviewResults, paragraphs, teacherName);
                    }

                    UpdateDebug("导出完成");

                    if (MessageBox.Show("导出成功！是否打开文件？", "提示", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // UseShellExecute opens the saved file with whatever program is associated
                        // with .docx.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = saveFileDialog.FileName,
                            UseShellExecute = true
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in the dialog, the copy, the export or the launch all end up here.
                UpdateDebug($"导出失败: {ex.Message}");
                MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion





        /// <summary>
        /// 执行全文整体评审
        /// </summary>
        private async Task<int> ExecuteWholePaperReview(string teacherName, CancellationToken cancelToken)
        {
            // Progress jumps from 10 to 100 because the service returns every item in one result.
            // Cards appear only after it completes.
            UpdateDebug($"开始{currentReviewOptions.GetStageDisplayName()}：全文整体评审");
            int issuesFound = 0;

            UpdateProgress(10, "正在组装论文全文...", "准备评审");

            // Fields are copied to locals so the worker thread uses the references taken at start,
            // even if a field is reassigned later, for example by a new LoadFile.
            string stageName = currentReviewOptions.GetStageDisplayName();
            var stage = currentReviewOptions.Stage;
            var options = currentReviewOptions;
            var paperParagraphs = paragraphs;
            var analyses = _enhancedAnalyses;

            // 在后台线程调用评审引擎
            var wholeReviewResult = await Task.Run(() =>
                _wholePaperService!.ReviewAsync(paperParagraphs, analyses, stage, teacherName, options, cancelToken), cancelToken);

            // 记录总体评价摘要
            if (!string.IsNullOrEmpty(wholeReviewResult.OverallComment))
            {
                // Only the first 80 characters of the overall comment go to the debug line.
                var shortComment = wholeReviewResult.OverallComment.Length > 80 ? wholeReviewResult.OverallComment.Substring(0, 80) : wholeReviewResult.OverallComment;
                UpdateDebug($"[总体评价] {shortComment}");
            }

            // Runs on the UI thread after the await. In service order, each item gets the teacher
            // name, is stored, is counted when HasIssues is true and is rendered.
            foreach (var item in wholeReviewResult.ReviewItems)
            {
                item.TeacherName = teacherName;
                reviewResults.Add(item);

                if (item.HasIssues)
                {
                    issuesFound++;
                }

                AddReviewResultToUI(item);
            }

            UpdateProgress(100, $"{stageName}完成！", $"共发现 {issuesFound} 处问题");
            UpdateDebug($"全文整体评审完成: {reviewResults.Count} 条评审意见, {issuesFound} 处问题, 消耗 {wholeReviewResult.TotalTokens} tokens");

            // The reviewed figure is the number of items returned, not the paragraph count.
            UpdateReviewStats(reviewResults.Count, issuesFound);

            // The service's token total is what StartReview_Click reports for points.
            return wholeReviewResult.TotalTokens;
        }

        /// <summary>
        /// 更新评审统计信息
        /// </summary>
        private void UpdateReviewStats(int reviewedCount, int issuesCount)
        {
            // Dispatches synchronously, like the other UI helpers, so it can be called from any
            // thread.
            Dispatcher.Invoke(() =>
            {
                ReviewedCountText.Text = reviewedCount.ToString();
                IssuesCountText.Text = issuesCount.ToString();
            });
        }

        /// <summary>
        /// 获取评审使用次数（访客模式）
        /// </summary>
        private int GetReviewUsageCount()
        {
            try
            {
                // A missing file, content that does not parse as an integer, or any read error all
                // count as zero uses.
                if (!File.Exists(ReviewUsageCountFile))
                {
                    return 0;
                }

                string content = File.ReadAllText(ReviewUsageCountFile);
                return int.TryParse(content, out int count) ? count : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 增加评审使用次数（访客模式）
        /// </summary>
        private void IncrementReviewUsageCount()
        {
            try
            {
                // The count is read, incremented and written back, and the folder is created on
                // first use. Any failure is swallowed, leaving the stored count as it was.
                int currentCount = GetReviewUsageCount();
                currentCount++;

                string? directory = System.IO.Path.GetDirectoryName(ReviewUsageCountFile);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory!);
                }

                File.WriteAllText(ReviewUsageCountFile, currentCount.ToString());
            }
            catch (Exception)
            {
                // 静默失败，不影响主流程
            }
        }
    }
}
