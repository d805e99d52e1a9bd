// CitationVerifyPage.xaml.cs
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AcademicPaperAssistant.Services;
using Microsoft.Win32;

namespace AcademicPaperAssistant
{
    public partial class CitationVerifyPage : UserControl
    {
        /// <summary>
        /// Source for the verification run in progress. Each click of the verify button replaces
        /// it, and the stop button cancels it. The finally block in VerifyButton_Click compares its
        /// token to tell whether the finishing run is still the current one.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Unfiltered results of the last finished run. The filter combo, the export and the badges
        /// all read from this list, while the panel shows only a filtered view of it.
        /// </summary>
        private List<VerifyResult> _allResults = new();

        /// <summary>
        /// TextChanged is hooked here in code rather than in markup, so the line count hint updates
        /// only after InitializeComponent has created InputBox and LineCountHint.
        /// </summary>
        public CitationVerifyPage()
        {
            InitializeComponent();
            InputBox.TextChanged += InputBox_TextChanged;
        }

        // ── 导航 ──
        private void BackButton_Click(object sender, RoutedEventArgs e)
            => WindowManager.GoBack(this);

        /// <summary>
        /// Counts the lines the verify button would send, using the same split and whitespace rule
        /// as VerifyButton_Click. Example: "a\r\n\r\nb" splits on '\n' into "a\r", "\r" and "b".
        /// None of these is empty, but "\r" is whitespace, so the hint shows 2.
        /// </summary>
        private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            int lines = InputBox.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                                     .Count(l => !string.IsNullOrWhiteSpace(l));
            LineCountHint.Text = $"当前 {lines} 行";
        }

        // ── 导入文件 ──
        private void LoadFile_Click(object sender, RoutedEventArgs e)
        {
            // The chosen file's whole UTF-8 text replaces the input box rather than being
            // appended. That in turn raises TextChanged and refreshes the line count.
            var dlg = new OpenFileDialog
            {
                Title  = "导入参考文献文件",
                Filter = "文本文件(*.txt)|*.txt|所有文件(*.*)|*.*"
            };
            if (dlg.ShowDialog() == true)
            {
                InputBox.Text = File.ReadAllText(dlg.FileName, Encoding.UTF8);
                StatusText.Text = "已导入：" + dlg.FileName;
            }
        }

        private void ClearInput_Click(object sender, RoutedEventArgs e)
            => InputBox.Text = string.Empty;

        // ── 停止验证 ──
        private void StopVerify_Click(object sender, RoutedEventArgs e)
        {
            // Only signals the token; the running VerifyBatchAsync call decides when to stop.
            // Because _cts is not replaced, the finally block of the running call still sees its
            // own token as current and restores the idle button state.
            _cts?.Cancel();
            StatusText.Text = "已停止验证";
        }

        // ── 开始验证 ──
        private async void VerifyButton_Click(object sender, RoutedEventArgs e)
        {
            // Lines keep any trailing '\r' from CRLF input; only blank or whitespace-only lines
            // are dropped before the list is passed to the service.
            var lines = InputBox.Text
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .ToList();

            if (lines.Count == 0)
            {
                MessageBox.Show("请先在左侧输入参考文献", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The access check runs after the empty-input check and before any state changes, so a
            // refusal leaves the previous results and the idle buttons untouched.
            if (!AccessControlHelper.Check(FeatureKey.CitationVerify)) return;

            // Cancel any earlier run before disposing its source, then create a fresh source. The
            // token is copied into ct so that later checks refer to this run even if _cts is
            // replaced meanwhile.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // SetLoadingState sets ProgressBar.Maximum to the line count before any progress
            // report arrives. ClearResults then empties the old list and panel so no stale cards
            // remain during the run.
            SetLoadingState(true, lines.Count);
            ClearResults();

            // Each report carries a current count, a total and a status text. The current count
            // drives the bar against the maximum set above, and the same status text goes to both
            // the progress label and the status bar.
            var progress = new Progress<(int current, int total, string status)>(p =>
            {
                Dispatcher.Invoke(() =>
                {
                    ProgressBar.Value = p.current;
                    ProgressText.Text = p.status;
                    StatusText.Text   = p.status;
                });
            });

            try
            {
                var results = await CitationVerifyService.VerifyBatchAsync(lines, progress, ct);
                // If cancellation was requested but the service still returned a list, nothing is
                // rendered. The status text set by the stop button stays, and the finally block
                // still runs.
                if (ct.IsCancellationRequested) return;

                _allResults = results;
                // Rendering goes through ApplyFilter, so a filter chosen before or during the run
                // is honoured. The badges always count the full list.
                RenderResults(ApplyFilter(_allResults));
                UpdateBadges(_allResults);

                int ok   = results.Count(r => r.Status == VerifyStatus.Verified);
                int bad  = results.Count(r => r.Status == VerifyStatus.Suspicious);
                int fake = results.Count(r => r.Status == VerifyStatus.NotFound);
                int gap  = results.Count(r => r.Status == VerifyStatus.CoverageGap);
                int fail = results.Count(r => r.Status == VerifyStatus.ParseFailed);
                // The summary counts each of the five statuses separately; results with any other
                // status are included only in the total.
                StatusText.Text = $"验证完成：{results.Count} 条 | ✅ {ok} 已验证 | ⚠️ {bad} 疑似篡改 | ❌ {fake} 疑似编造 | 🔵 {gap} 未覆盖 | 🔶 {fail} 解析失败";
            }
            catch (OperationCanceledException)
            {
                StatusText.Text = "验证已取消";
            }
            catch (Exception ex)
            {
                StatusText.Text = "验证失败：" + ex.Message;
            }
            finally
            {
                // The loading state is reset unless this run was cancelled and _cts now belongs to
                // a newer run. In that case the newer run still owns the progress bar and buttons
                // and must not be switched back to idle.
                if (!ct.IsCancellationRequested || _cts?.Token == ct)
                    SetLoadingState(false, 0);
            }
        }

        // ── 渲染结果列表 ──
        private void RenderResults(List<VerifyResult> results)
        {
            // Rebuilds the panel from scratch each time. The count text shows the size of the
            // filtered list, not of _allResults.
            ResultsPanel.Children.Clear();
            ResultCountText.Text = $"共 {results.Count} 条结果";

            if (results.Count == 0)
            {
                EmptyState.Visibility = Visibility.Visible;
                return;
            }

            EmptyState.Visibility = Visibility.Collapsed;

            foreach (var vr in results)
                ResultsPanel.Children.Add(CreateResultCard(vr));
        }

        /// <summary>
        /// One card is built from the result's fields. Each section after the raw input line is
        /// added only when its data is present, in this order: header badges, raw input, parsed
        /// tags, matched record, mismatches and the not-found note.
        /// </summary>
        private UIElement CreateResultCard(VerifyResult vr)
        {
            // StatusColor is parsed by HexToColor, so it must be a "#RRGGBB" string; a shorter
            // string makes HexToColor throw while the card is built.
            var accentColor = HexToColor(vr.StatusColor);
            // The light background is chosen per status, and any status not listed falls back to
            // the last entry.
            var bgColor = vr.Status switch
            {
                VerifyStatus.Verified     => HexToColor("#F0FDF4"),
                VerifyStatus.Suspicious   => HexToColor("#FFFBEB"),
                VerifyStatus.NotFound     => HexToColor("#FEF2F2"),
                VerifyStatus.CoverageGap  => HexToColor("#EFF6FF"),
                VerifyStatus.ParseFailed  => HexToColor("#FFF7ED"),
                _                         => HexToColor("#F9FAFB")
            };

            var card = new Border
            {
                Margin          = new Thickness(14, 5, 14, 5),
                BorderBrush     = new SolidColorBrush(accentColor) { Opacity = 0.4 },
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(10),
                Background      = new SolidColorBrush(bgColor),
                Effect          = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb(208, 216, 232), Direction = 270,
                    ShadowDepth = 1, BlurRadius = 6, Opacity = 0.10
                }
            };

            var panel = new StackPanel { Margin = new Thickness(16, 12, 16, 12) };

            // 标题行
            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 7) };
            var badge = new Border
            {
                Background = new SolidColorBrush(accentColor),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock { Text = vr.StatusLabel, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White }
            };
            header.Children.Add(badge);

            // 相似度数字：仅命中数据库时显示，未命中则隐藏，避免"0%"困惑
            if (vr.TitleSimilarity > 0)
            {
                // The format P0 multiplies by 100 and rounds to a whole percent using the current
                // culture. For example, 0.873 shows as about 87%.
                header.Children.Add(new Border
                {
                    Background   = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                    CornerRadius = new CornerRadius(5),
                    Padding      = new Thickness(7, 3, 7, 3),
                    Margin       = new Thickness(0, 0, 6, 0),
                    Child        = new TextBlock
                    {
                        Text       = $"标题相似度 {vr.TitleSimilarity:P0}",
                        FontSize   = 11,
                        Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139))
                    }
                });
            }

            // 检索路径徽章：悬停显示已检索的数据库列表
            if (vr.SearchedSourceCount > 0)
            {
                // The badge shows only the count; hovering shows the source names joined with " ·
                // ".
                header.Children.Add(new Border
                {
                    Background   = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
                    CornerRadius = new CornerRadius(5),
                    Padding      = new Thickness(7, 3, 7, 3),
                    Child        = new TextBlock
                    {
                        Text       = $"已查 {vr.SearchedSourceCount} 个数据库",
                        FontSize   = 10,
                        Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128))
                    },
                    ToolTip = string.Join(" · ", vr.SearchedSources)
                });
            }
            panel.Children.Add(header);

            // 输入文本
            panel.Children.Add(new TextBlock
            {
                Text = "原文：" + vr.Input.Raw,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
                FontFamily = new FontFamily("Consolas, Microsoft YaHei UI")
            });

            // 解析出的字段标签
            var fieldRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            if (!string.IsNullOrEmpty(vr.Input.Title))
                fieldRow.Children.Add(MakeTag("标题", vr.Input.Title.Length > 60 ? vr.Input.Title[..60] + "…" : vr.Input.Title, "#EFF6FF", "#1D4ED8"));
            if (!string.IsNullOrEmpty(vr.Input.Year))
                fieldRow.Children.Add(MakeTag("年份", vr.Input.Year, "#F0FDF4", "#15803D"));
            if (!string.IsNullOrEmpty(vr.Input.Doi))
                fieldRow.Children.Add(MakeTag("DOI", vr.Input.Doi, "#F5F3FF", "#7C3AED"));
            // The tag row is added only when at least one of title, year or DOI was parsed, so no
            // empty gap appears.
            if (fieldRow.Children.Count > 0) panel.Children.Add(fieldRow);

            // 数据库匹配结果
            if (vr.MatchedRecord != null)
            {
                var matchBox = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = new Thickness(0, 4, 0, 0)
                };
                var matchPanel = new StackPanel();
                matchPanel.Children.Add(new TextBlock
                {
                    Text = "🔗 数据库记录（来源：" + vr.MatchedRecord.Source + "）",
                    FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    Margin = new Thickness(0, 0, 0, 4)
                });
                matchPanel.Children.Add(new TextBlock
                {
                    Text = vr.MatchedRecord.Title, FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 138)),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 2)
                });

                // Builds one detail line from up to three authors joined by "; ", then the year in
                // parentheses, then the journal after a dot. Example: authors A, B, C, D with a
                // year and journal give "A; B; C  (year)  ·  journal", so D is dropped.
                var inlines = new System.Text.StringBuilder();
                if (vr.MatchedRecord.Authors.Count > 0)
                    inlines.Append(string.Join("; ", vr.MatchedRecord.Authors.Take(3)));
                if (!string.IsNullOrEmpty(vr.MatchedRecord.Year))
                    inlines.Append($"  ({vr.MatchedRecord.Year})");
                if (!string.IsNullOrEmpty(vr.MatchedRecord.Journal))
                    inlines.Append($"  ·  {vr.MatchedRecord.Journal}");

                // When the record has no authors, year or journal, the detail line is skipped
                // entirely.
                if (inlines.Length > 0)
                    matchPanel.Children.Add(new TextBlock
                    {
                        Text = inlines.ToString(), FontSize = 11,
                        Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                        TextWrapping = TextWrapping.Wrap
                    });

                if (!string.IsNullOrEmpty(vr.MatchedRecord.Doi))
                    matchPanel.Children.Add(new TextBlock
                    {
                        Text = "DOI: " + vr.MatchedRecord.Doi, FontSize = 11,
                        Foreground = new SolidColorBrush(Color.FromRgb(99, 102, 241))
                    });

                matchBox.Child = matchPanel;
                panel.Children.Add(matchBox);
            }

            // 不匹配字段高亮
            if (vr.Mismatches.Count > 0)
            {
                var mismatchBox = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(255, 251, 235)),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 7, 10, 7),
                    Margin = new Thickness(0, 5, 0, 0)
                };
                var mismatchStack = new StackPanel();
                mismatchStack.Children.Add(new TextBlock
                {
                    Text = "⚠ 字段不一致：", FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(146, 64, 14)),
                    Margin = new Thickness(0, 0, 0, 3)
                });
                // Each mismatch string is shown as given, one bullet per entry.
                foreach (var m in vr.Mismatches)
                    mismatchStack.Children.Add(new TextBlock
                    {
                        Text = "  • " + m, FontSize = 11,
                        Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9)),
                        TextWrapping = TextWrapping.Wrap
                    });
                mismatchBox.Child = mismatchStack;
                panel.Children.Add(mismatchBox);
            }

            // 未命中原因说明框（按状态区分颜色与图标）
            if (!string.IsNullOrEmpty(vr.NotFoundReason))
            {
                // CoverageGap and ParseFailed get their own colours and icon. Every other status,
                // including NotFound, gets the last tuple.
                var (bgCol, fgCol, icon) = vr.Status switch
                {
                    VerifyStatus.CoverageGap => (Color.FromRgb(239, 246, 255), Color.FromRgb(29, 78, 216),  "ℹ️"),
                    VerifyStatus.ParseFailed => (Color.FromRgb(255, 247, 237), Color.FromRgb(154, 52, 18),  "🔶"),
                    _                         => (Color.FromRgb(254, 242, 242), Color.FromRgb(185, 28, 28),  "💡")
                };
                var noteBox = new Border
                {
                    Background   = new SolidColorBrush(bgCol),
                    CornerRadius = new CornerRadius(6),
                    Padding      = new Thickness(10, 8, 10, 8),
                    Margin       = new Thickness(0, 5, 0, 0)
                };
                var noteStack = new StackPanel();
                noteStack.Children.Add(new TextBlock
                {
                    Text       = $"{icon} 说明",
                    FontSize   = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(fgCol),
                    Margin     = new Thickness(0, 0, 0, 3)
                });
                noteStack.Children.Add(new TextBlock
                {
                    Text         = vr.NotFoundReason,
                    FontSize     = 11,
                    Foreground   = new SolidColorBrush(fgCol),
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight   = 18
                });
                noteBox.Child = noteStack;
                panel.Children.Add(noteBox);
            }

            card.Child = panel;
            return card;
        }

        /// <summary>
        /// Builds a small coloured chip with a dimmed "label：" part followed by the value. Both
        /// colour arguments are "#RRGGBB" strings passed through HexToColor.
        /// </summary>
        private static Border MakeTag(string label, string val, string bg, string fg)
        {
            var b = new Border
            {
                Background = new SolidColorBrush(HexToColor(bg)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 6, 0)
            };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock { Text = label + "：", FontSize = 10, Foreground = new SolidColorBrush(HexToColor(fg)), Opacity = 0.7 });
            sp.Children.Add(new TextBlock { Text = val, FontSize = 10, Foreground = new SolidColorBrush(HexToColor(fg)) });
            b.Child = sp;
            return b;
        }

        // ── 筛选 ──
        private void FilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no results there is nothing to filter, and the empty-state view set by
            // ClearResults stays as it is.
            if (_allResults.Count == 0) return;
            RenderResults(ApplyFilter(_allResults));
        }

        /// <summary>
        /// Selected indexes 1 to 5 keep one status each, in the same order as the status summary.
        /// Index 0, any other index or a null combo returns the source list itself, not a copy.
        /// </summary>
        private List<VerifyResult> ApplyFilter(List<VerifyResult> src)
            => FilterCombo?.SelectedIndex switch
            {
                1 => src.Where(r => r.Status == VerifyStatus.Verified).ToList(),
                2 => src.Where(r => r.Status == VerifyStatus.Suspicious).ToList(),
                3 => src.Where(r => r.Status == VerifyStatus.NotFound).ToList(),
                4 => src.Where(r => r.Status == VerifyStatus.CoverageGap).ToList(),
                5 => src.Where(r => r.Status == VerifyStatus.ParseFailed).ToList(),
                _ => src
            };

        // ── 导出报告 ──
        private void ExportReport_Click(object sender, RoutedEventArgs e)
        {
            // Export always uses _allResults, so the report covers every result regardless of the
            // current filter.
            if (_allResults.Count == 0) { MessageBox.Show("暂无验证结果可导出", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var dlg = new SaveFileDialog
            {
                Title  = "导出验真报告",
                Filter = "文本报告(*.txt)|*.txt|Markdown(*.md)|*.md",
                FileName = $"引用验真报告_{DateTime.Now:yyyyMMdd_HHmm}"
            };
            if (dlg.ShowDialog() != true) return;

            // The same Markdown-style text is written whether .txt or .md is chosen.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"# 引用真实性验证报告");
            sb.AppendLine($"生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"验证总数：{_allResults.Count}");
            sb.AppendLine($"  ✅ 已验证：{_allResults.Count(r => r.Status == VerifyStatus.Verified)}");
            sb.AppendLine($"  ⚠️ 疑似篡改：{_allResults.Count(r => r.Status == VerifyStatus.Suspicious)}");
            sb.AppendLine($"  ❌ 疑似编造：{_allResults.Count(r => r.Status == VerifyStatus.NotFound)}");
            sb.AppendLine($"  🔵 未覆盖：{_allResults.Count(r => r.Status == VerifyStatus.CoverageGap)}");
            sb.AppendLine($"  🔶 解析失败：{_allResults.Count(r => r.Status == VerifyStatus.ParseFailed)}");
            sb.AppendLine();
            sb.AppendLine(new string('─', 60));

            for (int i = 0; i < _allResults.Count; i++)
            {
                var vr = _allResults[i];
                sb.AppendLine();
                // Unlike the card, the report prints the similarity even when it is zero. Each
                // entry is numbered from 1 in list order.
                sb.AppendLine($"## [{i + 1}] {vr.StatusLabel}  (相似度 {vr.TitleSimilarity:P0})");
                sb.AppendLine($"原文：{vr.Input.Raw}");
                sb.AppendLine($"解析标题：{vr.Input.Title}");
                if (!string.IsNullOrEmpty(vr.Input.Year)) sb.AppendLine($"解析年份：{vr.Input.Year}");
                if (!string.IsNullOrEmpty(vr.Input.Doi)) sb.AppendLine($"解析 DOI：{vr.Input.Doi}");
                if (vr.MatchedRecord != null)
                {
                    sb.AppendLine($"数据库标题：{vr.MatchedRecord.Title}");
                    // Year and DOI are written even when empty, leaving the label with nothing
                    // after it.
                    sb.AppendLine($"数据库来源：{vr.MatchedRecord.Source}  年份:{vr.MatchedRecord.Year}  DOI:{vr.MatchedRecord.Doi}");
                }
                if (vr.Mismatches.Count > 0)
                {
                    sb.AppendLine("不一致字段：");
                    foreach (var m in vr.Mismatches) sb.AppendLine($"  • {m}");
                }
                sb.AppendLine(new string('─', 60));
            }

            try
            {
                // Encoding.UTF8 writes a byte-order mark at the start of the file.
                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                StatusText.Text = "报告已导出：" + dlg.FileName;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only IO and access errors are caught and reported here; any other exception
                // propagates from the click handler.
                MessageBox.Show("导出失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ── 工具 ──
        private void SetLoadingState(bool loading, int total)
        {
            // One switch drives every control that differs between idle and running. The bar value
            // is reset to 0 in both cases, and the maximum is changed only when starting.
            VerifyButton.IsEnabled   = !loading;
            VerifyBtnText.Text       = loading ? "验证中…" : "开始批量验证";
            VerifyBtnIcon.Text       = loading ? "⏳" : "🔍";
            ProgressBadge.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            StopButton.Visibility    = loading ? Visibility.Visible : Visibility.Collapsed;
            ProgressBar.Visibility   = loading ? Visibility.Visible : Visibility.Collapsed;
            ProgressBar.Value = 0;
            if (loading) ProgressBar.Maximum = total;
        }

        private void ClearResults()
        {
            // Clears the list object in place. That object may be the list a previous run
            // returned, so any other holder of that list sees it emptied too.
            _allResults.Clear();
            ResultsPanel.Children.Clear();
            EmptyState.Visibility = Visibility.Visible;
            ResultCountText.Text  = "共 0 条结果";
            BadgeVerified.Text    = "0"; BadgeSuspicious.Text = "0";
            BadgeNotFound.Text    = "0";
            // The null checks allow markup without a coverage-gap badge. Parse failures have no
            // badge; their count appears only in the status text and the report.
            if (BadgeCoverageGap != null) BadgeCoverageGap.Text = "0";
        }

        private void UpdateBadges(List<VerifyResult> results)
        {
            // Each badge is recounted from the given list, so calling this with _allResults gives
            // totals independent of the filter.
            BadgeVerified.Text   = results.Count(r => r.Status == VerifyStatus.Verified).ToString();
            BadgeSuspicious.Text = results.Count(r => r.Status == VerifyStatus.Suspicious).ToString();
            BadgeNotFound.Text   = results.Count(r => r.Status == VerifyStatus.NotFound).ToString();
            if (BadgeCoverageGap != null)
                BadgeCoverageGap.Text = results.Count(r => r.Status == VerifyStatus.CoverageGap).ToString();
        }

        /// <summary>
        /// Strips leading '#' characters and reads the first six hex digits as red, green and blue
        /// pairs. Example: "#1D4ED8" gives 0x1D = 29, 0x4E = 78, 0xD8 = 216. Any characters after
        /// the sixth are ignored, and fewer than six make Substring throw.
        /// </summary>
        private static Color HexToColor(string hex)
        {
            hex = hex.TrimStart('#');
            return Color.FromRgb(
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16));
        }
    }
}
