/*
 * Lets the user import a Word .docx, parse its reference list and in-text citation marks, and run
 * two analyses in a fixed order. LoadDocument fills _docAnalysis. Step one reads it, produces
 * _report and renders one card per reference. Step two is only allowed once step one has finished,
 * and adds suggested new citations to the same _report. Each step first checks the user's points
 * against an estimate and reports usage after success. Both steps and the stop button share one
 * CancellationTokenSource. Suggestion cards carry closures that write accept, reject and edit
 * decisions straight back into the suggestion objects held by _report.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using Path = System.IO.Path;
using Document = DocumentFormat.OpenXml.Wordprocessing.Document;
using TextBox = System.Windows.Controls.TextBox;

namespace AcademicPaperAssistant
{
    public partial class IntelligentCitationPage : UserControl
    {
        /// <summary>
        /// Parsed document. It stays null until a parse succeeds; if a later parse throws, the
        /// previous value is kept.
        /// </summary>
        private WordDocumentAnalysis? _docAnalysis;
        /// <summary>
        /// Report from step one. Step two fills missing-citation suggestions into this same object,
        /// and card buttons mutate its suggestions in place. It is cleared when a new document
        /// loads.
        /// </summary>
        private DocumentCitationReport? _report;
        /// <summary>
        /// Token source shared by both analysis steps and the stop button. Each start cancels and
        /// replaces it, so a run's finally block can tell whether it is still the current run by
        /// comparing tokens.
        /// </summary>
        private CancellationTokenSource? _cts;

        private string _currentTab = "Ref";
        /// <summary>
        /// Set at the start of step one from the combo index; GB/T 7714 is the fallback for index 0
        /// or no selection.
        /// </summary>
        private string _targetFormat = "GB/T 7714";
        /// <summary>
        /// Gate flag: step two refuses to run unless this is true. Both flags are cleared on a new
        /// document and at every step-one start.
        /// </summary>
        private bool _existingAnalysisDone = false;
        private bool _missingAnalysisDone = false;

        public IntelligentCitationPage()
        {
            InitializeComponent();
        }

        // ===== 导入与拖拽 =====

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            WindowManager.GoBack(this);
        }
        private void ImportFile_Click(object sender, RoutedEventArgs e)
        {
            // The filter limits the dialog to .docx files; cancelling the dialog leaves all state
            // untouched.
            var dlg = new OpenFileDialog
            {
                Title = "选择 Word 文档",
                Filter = "Word 文档(*.docx)|*.docx",
            };
            // ShowDialog returns bool?, so a closed or cancelled dialog (false or null) falls
            // through without loading.
            if (dlg.ShowDialog() == true)
                LoadDocument(dlg.FileName);
        }

        private void DropZone_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops get the copy cursor; other dragged data such as text shows no-drop.
            // Handled stops default processing.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void DropZone_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // FileDrop data is an array of full paths.
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            // Takes the first path ending in .docx, ignoring case. For example, dropping a.pdf and
            // B.DOCX loads B.DOCX and silently ignores a.pdf.
            var docx = files.FirstOrDefault(f => f.EndsWith(".docx", StringComparison.OrdinalIgnoreCase));
            if (docx != null) LoadDocument(docx);
            else MessageBox.Show("请选择 .docx 格式的 Word 文档", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Parsing runs synchronously on the calling (UI) thread. The statistics line and
        /// visibility changes only happen after Parse returns.
        /// </summary>
        private void LoadDocument(string path)
        {
            try
            {
                StatusText.Text = $"正在解析文档：{Path.GetFileName(path)}…";
                // If Parse throws, the catch shows the message and the earlier analysis, report,
                // flags and buttons stay as they were.
                _docAnalysis = WordCitationParser.Parse(path);

                FileNameText.Text = $"📄 {_docAnalysis.FileName}";
                FileStatsText.Text = $"段落数：{_docAnalysis.TotalParagraphs}  " +
                                     $"参考文献：{_docAnalysis.RefList.Count} 条  " +
                                     $"引用标注：{_docAnalysis.InTextMarks.Count} 处  " +
                                     $"检测格式：{_docAnalysis.DetectedFormat}";

                FileInfoArea.Visibility = Visibility.Visible;
                StartBtn.IsEnabled = true;
                StatusText.Text = $"文档解析完成：找到 {_docAnalysis.RefList.Count} 条参考文献，{_docAnalysis.InTextMarks.Count} 处正文引用标注";

                // A new document invalidates any earlier report. Both flags are cleared so step
                // two cannot run against stale results, and its button stays disabled until step
                // one completes.
                _report = null;
                _existingAnalysisDone = false;
                _missingAnalysisDone = false;
                ClearResults();
                StartBtn.IsEnabled = true;
                StartMissingBtn.IsEnabled = false;
            }
            catch (Exception ex)
            {
                StatusText.Text = $"解析失败：{ex.Message}";
                MessageBox.Show($"文档解析失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ===== 第一步：已有引用分析 =====

        private async void StartAnalysis_Click(object sender, RoutedEventArgs e)
        {
            // At least one reference is required; a document that has citation marks but an empty
            // reference list is rejected here.
            if (_docAnalysis == null || _docAnalysis.RefList.Count == 0)
            {
                MessageBox.Show("请先导入包含参考文献的 Word 文档", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A false result from the access check ends the handler without any message from this
            // page.
            if (!AccessControlHelper.Check(FeatureKey.IntelligentCitation)) return;

            // 积分预扣检查：按参考文献数量估算 (每条约40积分 + 基础200)
            int estimatedPoints = _docAnalysis.RefList.Count * 40 + 200;
            // Estimate is 40 points per reference plus a base of 200; for example, 12 references
            // gives 12*40+200 = 680.
            try
            {
                StatusText.Text = "正在检查积分…";
                var selectedModel = ApiSettings.Load().GetSelectedModel();
                var preCheck = await PointsService.PreCheckPointsAsync(estimatedPoints, selectedModel);
                if (!preCheck.IsEnough)
                {
                    MessageBox.Show(
                        $"积分不足！\n需要积分: {preCheck.PointsNeeded}\n当前积分: {preCheck.CurrentPoints}\n请充唃积分后再使用智能分析功能。",
                        "积分不足",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    StatusText.Text = "积分不足，无法开始分析";
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failed pre-check is only logged. The analysis still proceeds, and the status
                // text says no points will be deducted.
                await LoggerService.LogErrorAsync("citation_pre_check", ex);
                StatusText.Text = "积分检查失败，将不扣积分继续分析";
            }

            // Any run still in flight is cancelled before its source is replaced. ct is captured
            // locally so the finally block can compare it with whatever _cts holds later.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // 读取目标格式
            var selectedIdx = FormatCombo.SelectedIndex;
            // Index 1 maps to APA, 2 to MLA, and 3 keeps the format detected in the document; 0 or
            // -1 (no selection) falls back to GB/T 7714.
            _targetFormat = selectedIdx switch
            {
                1 => "APA",
                2 => "MLA",
                3 => _docAnalysis.DetectedFormat,
                _ => "GB/T 7714",
            };

            // Results are cleared and step two and Word export are disabled before the run starts,
            // so a failed or stopped run leaves nothing from a previous analysis to continue from.
            SetLoadingState(true);
            ClearResults();
            _existingAnalysisDone = false;
            _missingAnalysisDone = false;
            StartMissingBtn.IsEnabled = false;
            ExportWordBtn.IsEnabled = false;

            // Progress carries (current, total, message). The percent is current/total*100, so 1
            // of 3 shows "33%"; a total of 0 shows 0 instead of dividing by zero. Updates are
            // marshalled onto the UI thread through Dispatcher.Invoke.
            var progress = new Progress<(int cur, int total, string msg)>(p =>
            {
                Dispatcher.Invoke(() =>
                {
                    double pct = p.total > 0 ? (double)p.cur / p.total * 100 : 0;
                    ProgressBar.Value = pct;
                    ProgressPct.Text = $"{pct:F0}%";
                    ProgressLabel.Text = p.msg;
                    StatusText.Text = p.msg;
                });
            });

            try
            {
                _report = await CitationContextAnalyzer.AnalyzeExistingAsync(_docAnalysis, progress, ct);
                // If cancellation arrived but the analyzer returned without throwing, nothing is
                // rendered and the flags stay false; the finally block still runs.
                if (ct.IsCancellationRequested) return;

                RenderReport(_report);
                UpdateStats(_report);

                // Step one is then locked for this document: StartBtn stays disabled until
                // LoadDocument enables it again. Step two becomes available.
                _existingAnalysisDone = true;
                StartBtn.IsEnabled = false;
                StartMissingBtn.IsEnabled = true;
                ExportReportBtn.IsEnabled = true;
                ExportWordBtn.IsEnabled = false;

                // 上报积分
                try {
                    // Uses the same formula as the pre-check. Exceptions thrown while starting the
                    // report are swallowed, and the returned task is discarded unawaited, so usage
                    // reporting does not affect the analysis outcome.
                    int pts = _docAnalysis.RefList.Count * 40 + 200;
                    var model = ApiSettings.Load().GetSelectedModel();
                    _ = PointsService.ReportUsageAsync(pts, "intelligent_citation_analyze", $"引用验真分析 {_docAnalysis.RefList.Count} 条引用", model);
                } catch { }

                // UnusedRefCount is shown as a subset of the removal count. TargetAddCount is the
                // supplement size that step one proposes for step two.
                StatusText.Text = $"已有引用分析完成：{_report.FixSuggestions.Count} 条参考文献 | " +
                                  $"✅{_report.VerifiedCount} 验证 | " +
                                  $"❌{_report.FabricatedCount} 建议删除(其中{_report.UnusedRefCount}正文未引用) | " +
                                  $"🔄{_report.ReplaceCount} 替换 | " +
                                  $"引用密度{_report.CitedParagraphCount}/{_report.TotalParagraphCount}段，" +
                                  $"预计可补充{_report.TargetAddCount}条（请点击「分析补充引用」）";
            }
            catch (OperationCanceledException)
            {
                StatusText.Text = "分析已停止";
            }
            catch (Exception ex)
            {
                StatusText.Text = $"分析失败：{ex.Message}";
                MessageBox.Show($"分析出错：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Only the run whose token is still current clears the loading state. When a newer
                // run has replaced _cts, the older run's finally leaves the loading display to the
                // newer run. After Stop, the source is unchanged, so loading is cleared here.
                if (_cts != null && _cts.Token == ct)
                    SetLoadingState(false);
            }
        }

        // ===== 第二步：分析补充新引用（手动触发）=====

        private async void StartMissingAnalysis_Click(object sender, RoutedEventArgs e)
        {
            // Requires a finished step one; a report that exists but did not complete rendering
            // does not count.
            if (_report == null || !_existingAnalysisDone)
            {
                MessageBox.Show("请先完成已有引用分析", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 积分预扣检查：按目标补充数量估算 (每条约150积分)
            int estimatedMissingPoints = Math.Max(1, _report.TargetAddCount) * 150 + 300;
            // Estimate is max(1, TargetAddCount)*150+300, so a target of 0 still costs 450 and a
            // target of 5 costs 1050. It uses the step-one target, because the text-box override
            // below is applied only after this check.
            try
            {
                StatusText.Text = "正在检查积分…";
                var selectedModel = ApiSettings.Load().GetSelectedModel();
                var preCheck = await PointsService.PreCheckPointsAsync(estimatedMissingPoints, selectedModel);
                if (!preCheck.IsEnough)
                {
                    MessageBox.Show(
                        $"积分不足！\n需要积分: {preCheck.PointsNeeded}\n当前积分: {preCheck.CurrentPoints}\n请充唃积分后再使用分析补充引用功能。",
                        "积分不足",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    StatusText.Text = "积分不足，无法分析补充引用";
                    return;
                }
            }
            catch (Exception ex)
            {
                // As in step one, a failed check is logged and the run continues.
                await LoggerService.LogErrorAsync("citation_missing_pre_check", ex);
                StatusText.Text = "积分检查失败，将不扣积分继续";
            }


            // Cancels whatever run is current and issues a fresh token for this step.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;


            // 禁用按钮防止重复点击
            StartMissingBtn.IsEnabled = false;
            SetLoadingState(true);

            // Same percent derivation as step one: current/total*100, with 0 when total is 0.
            var progress = new Progress<(int cur, int total, string msg)>(p =>
            {
                Dispatcher.Invoke(() =>
                {
                    double pct = p.total > 0 ? (double)p.cur / p.total * 100 : 0;
                    ProgressBar.Value = pct;
                    ProgressPct.Text = $"{pct:F0}%";
                    ProgressLabel.Text = p.msg;
                    StatusText.Text = p.msg;
                });
            });

            // 从用户输入读取目标数量
            if (int.TryParse(TargetCitationCount.Text, out int targetCount) && targetCount > 0)
                _report.TargetAddCount = targetCount;

            // Just above, a positive integer typed by the user replaced _report.TargetAddCount.
            // Blank, non-numeric or non-positive input keeps the step-one value. The analyzer and
            // the later usage report both see the result.
            try
            {
                // The analyzer's results are read back from _report afterwards: MissingSuggestions
                // and MissingCount.
                await CitationContextAnalyzer.AnalyzeMissingAsync(_report, progress, ct);
                if (ct.IsCancellationRequested) return;

                // 渲染新增引用列表
                MissingPanel.Children.Clear();
                // Cards are rebuilt from scratch, so rerunning would not duplicate them.
                foreach (var s in _report.MissingSuggestions)
                    MissingPanel.Children.Add(CreateMissingCard(s));
                TabMissingCount.Text = _report.MissingCount.ToString();

                // 跳转到新增引用 Tab
                TabMissing_Click(this, new RoutedEventArgs());

                // On success step two is locked again and Word export becomes available; export
                // needs both steps to have finished.
                _missingAnalysisDone = true;
                StartMissingBtn.IsEnabled = false;
                ExportWordBtn.IsEnabled = true;
                ExportReportBtn.IsEnabled = true;

                // 上报积分
                try {
                    // Uses the possibly overridden target, so a user entry of 4 reports 4*150+300
                    // = 900.
                    int pts = Math.Max(1, _report.TargetAddCount) * 150 + 300;
                    var model = ApiSettings.Load().GetSelectedModel();
                    _ = PointsService.ReportUsageAsync(pts, "intelligent_citation_missing", $"AI分析补充引用 目标{_report.TargetAddCount}条，实际{_report.MissingCount}条", model);
                } catch { }

                StatusText.Text = $"分析完成：共找到 {_report.MissingCount} 条可补充引用建议，可选择接受并导出 Word 文档";
            }
            catch (OperationCanceledException)
            {
                StatusText.Text = "分析已停止";
            }
            catch (Exception ex)
            {
                StatusText.Text = $"补充引用分析失败：{ex.Message}";
                MessageBox.Show($"分析出错：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // When this run is still current, the step-two button stays disabled even after
                // failure or cancellation.
                if (_cts != null && _cts.Token == ct)
                {
                    SetLoadingState(false);
                    StartMissingBtn.IsEnabled = false;
                    // 按钮在第一次分析成功后已经禁用，不会自动恢复
                }
            }
        }

        /// <summary>
        /// Cancellation is cooperative. The running handler stops when the analyzer observes the
        /// token, or at its IsCancellationRequested check, which returns early. The source is not
        /// disposed here; the next start does that.
        /// </summary>
        private void StopAnalysis_Click(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
            StatusText.Text = "正在停止…";
        }

        // ===== 渲染 =====

        private void RenderReport(DocumentCitationReport report)
        {
            // 渲染参考列表
            var visibleSuggestions = ApplyFilter(report.FixSuggestions);
            // The filter applies only to the reference list. EmptyState reflects the filtered
            // count, while the reference badge shows the unfiltered total from FixSuggestions.
            RefPanel.Children.Clear();
            EmptyState.Visibility = visibleSuggestions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var s in visibleSuggestions)
                RefPanel.Children.Add(CreateSuggestionCard(s));

            // 渲染新增建议
            MissingPanel.Children.Clear();
            foreach (var s in report.MissingSuggestions)
                MissingPanel.Children.Add(CreateMissingCard(s));

            // 徽章
            TabRefCount.Text = report.FixSuggestions.Count.ToString();
            // MissingCount is read from the report rather than counted from the rendered panel.
            TabMissingCount.Text = report.MissingCount.ToString();
        }

        private UIElement CreateSuggestionCard(CitationFixSuggestion s)
        {
            // Picks the background and accent colours from the action at build time; any unlisted
            // action gets grey. The accent colour is reused for the action badge and for the
            // reason text.
            var (bgHex, borderHex) = s.RecommendedAction switch
            {
                CitationAction.Keep     => ("#F0FDF4", "#16A34A"),  // 绿 = 保留
                CitationAction.Replace  => ("#FFFBEB", "#D97706"),  // 橙 = 需替换
                CitationAction.Remove   => ("#FEF2F2", "#DC2626"),  // 红 = 编造
                CitationAction.NeedManual => ("#EFF6FF", "#2563EB"),
                _                       => ("#F9FAFB", "#9CA3AF"),
            };

            // The accent border is drawn at half opacity so the tinted background stays dominant.
            var border = new Border
            {
                Margin = new Thickness(14, 5, 14, 5),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(HexColor(borderHex)) { Opacity = 0.5 },
                Background = new SolidColorBrush(HexColor(bgHex)),
                Effect = new DropShadowEffect { Color = Color.FromRgb(0xD0, 0xD8, 0xE8), Direction = 270, ShadowDepth = 1, BlurRadius = 6, Opacity = 0.10 },
            };

            var outer = new StackPanel { Margin = new Thickness(16, 12, 16, 12) };

            // 标签行
            var labelRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 7) };
            labelRow.Children.Add(MakeBadge(ActionLabel(s.RecommendedAction), borderHex, foreground: "White"));
            // The number badge appears only for positive numbers; the verify badge appears only
            // when a verification result exists.
            if (s.RefItem.Number > 0)
                labelRow.Children.Add(MakeBadge($"[{s.RefItem.Number}]", "#6B7280", foreground: "White"));
            if (s.RefItem.VerifyResult != null)
                labelRow.Children.Add(MakeBadge(s.RefItem.VerifyResult.StatusLabel, s.RefItem.VerifyResult.StatusColor, foreground: "White"));
            // References with no matching in-text mark get a warning badge instead of a mark
            // count.
            if (s.RelatedMarks.Count > 0)
                labelRow.Children.Add(MakeBadge($"正文 {s.RelatedMarks.Count} 处引用", "#E5E7EB", foreground: "#374151"));
            else
                labelRow.Children.Add(MakeBadge("⚠️ 正文未引用", "#F59E0B", foreground: "White"));
            outer.Children.Add(labelRow);

            // 原文
            outer.Children.Add(new TextBlock
            {
                Text = $"原文：{s.RefItem.RawText}",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 5),
                FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"),
            });

            // 行动说明
            outer.Children.Add(new TextBlock
            {
                Text = s.ActionReason,
                FontSize = 11,
                Foreground = new SolidColorBrush(HexColor(borderHex)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
            });

            // 建议格式（仅非 Keep 时显示）
            if (!string.IsNullOrEmpty(s.SuggestedFormatted) && s.RecommendedAction != CitationAction.Keep)
            {
                // Shown only when suggested text exists and the action at build time is not Keep;
                // later accept or reject clicks do not add or remove this box.
                var sugBox = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = new Thickness(0, 0, 0, 6)
                };
                var sugPanel = new StackPanel();
                sugPanel.Children.Add(new TextBlock
                {
                    Text = "🔄 建议替换为：", FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 138)), Margin = new Thickness(0, 0, 0, 4),
                });
                sugPanel.Children.Add(new TextBlock
                {
                    Text = s.SuggestedFormatted, FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                    TextWrapping = TextWrapping.Wrap,
                    FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"),
                });
                sugBox.Child = sugPanel;
                outer.Children.Add(sugBox);
            }

            // 手动处理提示
            if (!string.IsNullOrEmpty(s.ManualHint))
            {
                outer.Children.Add(new TextBlock
                {
                    Text = $"💡 {s.ManualHint}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(29, 78, 216)),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 6),
                });
            }

            // 正文上下文摘要
            if (!string.IsNullOrEmpty(s.ContextSummary) && s.RelatedMarks.Count > 0)
            {
                // The context summary is shown only when the reference has at least one in-text
                // mark.
                outer.Children.Add(new TextBlock
                {
                    Text = $"📍 {s.ContextSummary}",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 6),
                });
            }

            // 操作按钮（非 Keep 显示）
            if (s.RecommendedAction != CitationAction.Keep)
            {
                // Buttons are created only for cards whose action was not Keep at build time; Keep
                // cards are read-only.
                var actionBtns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                Button acceptBtn = new Button
                {
                    Content = "✔ 接受建议",
                    FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Padding = new Thickness(14, 5, 14, 5), Cursor = Cursors.Hand,
                    BorderThickness = new Thickness(0),
                    Style = (Style)Resources["ToggleActionBtn"],
                    Tag = "accept",
                };
                Button rejectBtn = new Button
                {
                    Content = "✕ 拒绝",
                    FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(8, 0, 0, 0),
                    Cursor = Cursors.Hand,
                    Style = (Style)Resources["ToggleActionBtn"],
                    Tag = "reject",
                };

                // 手动编辑按钮 + 编辑框
                TextBox editBox = new TextBox
                {
                    Text = s.UserEditedText.Length > 0 ? s.UserEditedText : (s.SuggestedFormatted ?? s.RefItem.RawText),
                    FontSize = 11,
                    Margin = new Thickness(0, 6, 0, 0),
                    Width = 380,
                    Padding = new Thickness(6, 4, 6, 4),
                    TextWrapping = TextWrapping.Wrap,
                    AcceptsReturn = false,
                    Visibility = Visibility.Collapsed,
                    FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"),
                };
                // The box starts with the user's earlier edit, else the suggested text, else the
                // raw reference. Text is set before this handler is attached, so it fires only on
                // user edits. Each change is copied into s, and once the edit button has set a
                // non-Keep UserEditedAction, that action overrides RecommendedAction.
                editBox.TextChanged += (_, _) =>
                {
                    s.UserEditedText = editBox.Text;
                    // 如果用户手动编辑了，自动切换到"替换"
                    if (s.UserEditedAction != CitationAction.Keep)
                        s.RecommendedAction = s.UserEditedAction;
                };

                Button editBtn = new Button
                {
                    Content = "✏ 手动编辑",
                    FontSize = 11,
                    Padding = new Thickness(8, 4, 8, 4),
                    Margin = new Thickness(8, 0, 0, 0),
                    Background = new SolidColorBrush(Color.FromRgb(243, 244, 246)),
                    Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand,
                    Visibility = Visibility.Collapsed,
                };
                // Opening the editor stores the current text and an edit action: Keep becomes
                // Replace, and any other action, such as Remove, is kept as is. Collapsing only
                // hides the box; the stored text and action remain.
                editBtn.Click += (_, _) =>
                {
                    if (editBox.Visibility == Visibility.Collapsed)
                    {
                        editBox.Visibility = Visibility.Visible;
                        editBtn.Content = "✏ 收起编辑";
                        s.UserEditedText = editBox.Text;
                        s.UserEditedAction = s.RecommendedAction == CitationAction.Keep
                            ? CitationAction.Replace
                            : s.RecommendedAction;
                    }
                    else
                    {
                        editBox.Visibility = Visibility.Collapsed;
                        editBtn.Content = "✏ 手动编辑";
                    }
                };

                // 初始化按钮高亮状态
                UpdateButtonState();


                // 分析建议删除的条目，接受后仍按删除处理
                var analyzedAction = s.RecommendedAction;
                // analyzedAction is captured once, so accepting restores Remove for entries the
                // analysis marked Remove and sets Replace for every other action, for example
                // NeedManual. Repeated accept or reject clicks therefore always return to the same
                // outcome.
                acceptBtn.Click += (_, _) => { s.IsAccepted = true; s.RecommendedAction = analyzedAction == CitationAction.Remove ? CitationAction.Remove : CitationAction.Replace; UpdateButtonState(); };
                // Rejecting marks the reference to be kept unchanged and clears acceptance, which
                // also hides the edit button.
                rejectBtn.Click += (_, _) => { s.RecommendedAction = CitationAction.Keep; s.IsAccepted = false; UpdateButtonState(); };

                // 按接受状态高亮按钮；接受后才可手动编辑
                void UpdateButtonState()
                {
                    // When IsAccepted is false the reject button is highlighted, including a fresh
                    // card before any click. The edit button is visible only while the suggestion
                    // is accepted.
                    acceptBtn.Style = (Style)Resources[s.IsAccepted ? "ActiveToggleBtn" : "ToggleActionBtn"];
                    rejectBtn.Style = (Style)Resources[s.IsAccepted ? "ToggleActionBtn" : "ActiveToggleBtn"];
                    editBtn.Visibility = s.IsAccepted ? Visibility.Visible : Visibility.Collapsed;
                }

                // The edit box sits in its own row under the buttons so its 380-pixel width does
                // not push the buttons aside.
                actionBtns.Children.Add(acceptBtn);
                actionBtns.Children.Add(rejectBtn);
                actionBtns.Children.Add(editBtn);
                // 编辑框放入独立行
                var editPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
                editPanel.Children.Add(editBox);
                outer.Children.Add(actionBtns);
                outer.Children.Add(editPanel);
            }

            border.Child = outer;
            return border;
        }
    }
}
