/*
 * Builds the review card for one suggested missing citation and exports the finished citation
 * report, either as plain text or as a marked-up Word copy of the analysed document. The card
 * writes the user's choices straight into its MissingCitationSuggestion. Picking a suggested
 * reference sets SelectedRefIndex, typing sets ManualRefText and InsertAfterText, and the accept
 * or cancel button records UserAccepted through SetMissingDecision. SetMissingDecision finds the
 * card's buttons by position, so the button row has to stay the last child of the card's panel.
 * Both export handlers need the page's _report to be set, and the Word export also needs
 * _docAnalysis.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant
{
    public partial class IntelligentCitationPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Returns a Border that holds a vertical stack. The order of the stack's children matters,
        /// because SetMissingDecision reaches the buttons through the last child. The status badge
        /// and the outer border are handed to the button handlers, so a decision can be shown
        /// without rebuilding the card.
        /// </summary>
        private UIElement CreateMissingCard(MissingCitationSuggestion ms)
        {
            var border = new Border
            {
                Margin = new Thickness(14, 5, 14, 5), CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1)
            };
            // The faded green border at 40% opacity is the undecided look; SetMissingDecision
            // replaces this brush once the user decides.
            border.BorderBrush = new SolidColorBrush(HexColor("#059669")) { Opacity = 0.4 };
            border.Background = new SolidColorBrush(HexColor("#F0FDF4"));

            var sp = new StackPanel { Margin = new Thickness(16, 12, 16, 12) };

            // 类型徽章行
            var badgeRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 7) };
            badgeRow.Children.Add(MakeBadge("📌 可补充引用", "#059669", "White"));
            // Kept in a variable because SetMissingDecision later rewrites its text and
            // background. It must be a Border whose Child is a TextBlock, since that method casts
            // it that way.
            var statusBadge = MakeBadge("未决定", "#9CA3AF", "White");
            badgeRow.Children.Add(statusBadge);
            sp.Children.Add(badgeRow);

            // AI分析行
            if (!string.IsNullOrWhiteSpace(ms.Claim))
            {
                sp.Children.Add(new TextBlock
                {
                    Text = $"💡 AI分析：{ms.Claim}",
                    FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(5, 150, 105)),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 3),
                    FontStyle = FontStyles.Italic
                });
            }
            if (!string.IsNullOrWhiteSpace(ms.SearchKeywords))
            {
                sp.Children.Add(new TextBlock
                {
                    Text = $"🔍 关键词：{ms.SearchKeywords}",
                    FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                    Margin = new Thickness(0, 0, 0, 4)
                });
            }

            // 原文段落
            sp.Children.Add(new System.Windows.Controls.TextBox
            {
                Text = $"段落 {ms.ParagraphIndex + 1}：{ms.ParagraphText}",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
                Margin = new Thickness(0, 7, 0, 6),
                IsReadOnly = true, Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.IBeam
            });

            // The header text and colour depend on whether any suggested references came back. An
            // empty list gets the amber prompt and, further down, the manual input box.
            sp.Children.Add(new TextBlock
            {
                Text = ms.SuggestedRefs.Count > 0 ? "💡 推荐引用文献（点击选择）：" : "⚠️ 网络检索失败，请手动输入文献信息：",
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(ms.SuggestedRefs.Count > 0 ? Color.FromRgb(5,150,105) : Color.FromRgb(217,119,6)),
                Margin = new Thickness(0, 0, 0, 4)
            });

            // Declared null here because the reference click handlers below capture these
            // variables. Both are assigned further down before the card is returned, so by the
            // time a user can click, the captured variables hold the real buttons.
            System.Windows.Controls.Button? acceptBtn = null;
            System.Windows.Controls.Button? cancelBtn = null;
            var refBorders = new List<System.Windows.Controls.Border>();
            // Only the first three suggestions get a clickable row, so SelectedRefIndex is 0, 1 or
            // 2 when set here. For example, with five suggestions only indexes 0 to 2 can be
            // chosen.
            for (int ri = 0; ri < ms.SuggestedRefs.Count && ri < 3; ri++)
            {
                var r = ms.SuggestedRefs[ri];
                // Copies the loop counter so each handler captures its own index rather than the
                // shared ri.
                var refIdx = ri;
                var refBorder = new System.Windows.Controls.Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                    CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 2, 0, 2), Cursor = System.Windows.Input.Cursors.Hand,
                    BorderThickness = new Thickness(1.5),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235))
                };
                var refStack = new StackPanel();
                refStack.Children.Add(new TextBlock { Text = r.Title, FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 138)), TextWrapping = TextWrapping.Wrap });
                var meta = new System.Text.StringBuilder();
                // The metadata line holds up to three authors joined by semicolons, then the year
                // in parentheses, then the journal after a dot. For example, two authors, year
                // 2020 and journal X give "A; B (2020) · X". When every part is empty, no line is
                // added.
                if (r.Authors.Count > 0) meta.Append(string.Join("; ", r.Authors.Take(3)));
                if (!string.IsNullOrEmpty(r.Year)) meta.Append($" ({r.Year})");
                if (!string.IsNullOrEmpty(r.Journal)) meta.Append($" · {r.Journal}");
                if (meta.Length > 0) refStack.Children.Add(new TextBlock { Text = meta.ToString(), FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)) });
                refBorder.Child = refStack;
                refBorders.Add(refBorder);
                sp.Children.Add(refBorder);
                // Selecting a suggestion clears the custom flag and resets every row in refBorders
                // to the neutral look before highlighting this one, so only one row appears
                // selected at a time.
                refBorder.MouseLeftButtonUp += (s2, e2) =>
                {
                    ms.IsCustom = false;
                    ms.SelectedRefIndex = refIdx;
                    foreach (var b in refBorders)
                    { b.Cursor = System.Windows.Input.Cursors.Hand; b.Background = new SolidColorBrush(Color.FromRgb(248,250,252)); b.BorderBrush = new SolidColorBrush(Color.FromRgb(229,231,235)); }
                    refBorder.Background = new SolidColorBrush(Color.FromRgb(255, 240, 255));
                    refBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(52,211,153));
                    // 标记为选中
                    acceptBtn!.Tag = "accept";
                    acceptBtn!.Style = (Style)Resources["ActiveToggleBtn"];
                    cancelBtn!.Tag = "reject";
                    cancelBtn!.Style = (Style)Resources["ToggleActionBtn"];
                };
            }

            // 无推荐文献时显示手动输入区域
            System.Windows.Controls.TextBox? manualRefBox = null;
            // The manual input box appears only when the suggestion list is empty.
            if (ms.SuggestedRefs.Count == 0)
            {
                var manualRow = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(255, 251, 235)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(252, 211, 77)),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 2, 0, 6)
                };
                var manualRefStack = new StackPanel();
                manualRefStack.Children.Add(new TextBlock { Text = "输入格式示例：作者名. 文章标题[J]. 期刊名, 年份: 页码.",
                    FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(161, 138, 0)),
                    Margin = new Thickness(0, 0, 0, 4), FontStyle = FontStyles.Italic });
                manualRefBox = new System.Windows.Controls.TextBox
                {
                    Text = ms.ManualRefText,
                    FontSize = 11, Padding = new Thickness(6,4,6,4), TextWrapping = TextWrapping.Wrap,
                    AcceptsReturn = false, MinHeight = 48,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas, Microsoft YaHei UI"),
                    BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromRgb(252, 211, 77))
                };
                // The handler is attached after Text is set, so loading ManualRefText does not
                // mark the suggestion custom. Each later edit marks it custom and enables the
                // accept button only while the box holds non-whitespace text.
                manualRefBox.TextChanged += (s4, e4) =>
                {
                    ms.ManualRefText = manualRefBox!.Text;
                    ms.IsCustom = true;
                    acceptBtn!.IsEnabled = !string.IsNullOrWhiteSpace(manualRefBox?.Text);
                };
                manualRefStack.Children.Add(manualRefBox);
                manualRow.Child = manualRefStack;
                sp.Children.Add(manualRow);
            }

            // ── 操作按钮（确定补充 / 取消）──
            var btnRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };

            // The tags "accept" and "reject" are what SetMissingDecision compares against when it
            // decides which button gets the active style.
            acceptBtn = new Button
            {
                Content = "✔ 确定补充",
                FontSize = 12, FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(14, 5, 14, 5),
                Cursor = System.Windows.Input.Cursors.Hand, BorderThickness = new Thickness(0),
                Style = (Style)Resources["ToggleActionBtn"]
            };
            acceptBtn.Tag = "accept";

            cancelBtn = new Button
            {
                Content = "✕ 取消",
                FontSize = 12, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(8, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Style = (Style)Resources["ToggleActionBtn"]
            };
            cancelBtn.Tag = "reject";

            // ── 手动输入文献区 ──
            sp.Children.Add(new TextBlock
            {
                Text = "📝 或手动输入引用文献：",
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(99, 102, 241)),
                Margin = new Thickness(0, 10, 0, 4)
            });
            // A second input bound to the same ManualRefText field, shown whether or not
            // suggestions exist. Whichever box was edited last holds the value.
            var customTextBox = new System.Windows.Controls.TextBox
            {
                Text = ms.ManualRefText,
                FontSize = 11, Padding = new Thickness(6,4,6,4), TextWrapping = TextWrapping.Wrap,
                MinHeight = 44, BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(99, 102, 241))
            };
            // Editing here highlights the accept button, but unlike the amber box it sets neither
            // IsCustom nor IsEnabled.
            customTextBox.TextChanged += (s5, e5) =>
            {
                ms.ManualRefText = customTextBox.Text;
                acceptBtn!.Tag = "accept"; acceptBtn!.Style = (Style)Resources["ActiveToggleBtn"];
                cancelBtn!.Tag = "reject"; cancelBtn!.Style = (Style)Resources["ToggleActionBtn"];
            };
            sp.Children.Add(customTextBox);

            // 手动输入的文献可指定插入位置
            sp.Children.Add(new TextBlock
            {
                Text = "📍 插入位置（留空=AI自动定位）",
                FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                Margin = new Thickness(0, 6, 0, 4)
            });
            // The label says a blank value leaves placement to automatic positioning. Each
            // keystroke copies the text into InsertAfterText.
            var customPosBox = new System.Windows.Controls.TextBox
            {
                Text = ms.InsertAfterText, FontSize = 11,
                Padding = new Thickness(6,4,6,4),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(209, 213, 219))
            };
            customPosBox.TextChanged += (s6, e6) => ms.InsertAfterText = customPosBox.Text;
            sp.Children.Add(customPosBox);

            // 初始化按钮状态
            UpdateMissingButtons(ms);

            // 事件绑定
            acceptBtn.Click += (s3, e3) => UpdateMissingKept(ms, statusBadge, border);
            cancelBtn.Click += (s7, e7) => UpdateMissingSkipped(ms, statusBadge, border);

            // The button row is added last on purpose. SetMissingDecision takes Children[^1] of
            // this panel as the button row, so adding anything after it would break that lookup.
            btnRow.Children.Add(acceptBtn);
            btnRow.Children.Add(cancelBtn);
            sp.Children.Add(btnRow);

            border.Child = sp;
            return border;

            // 按当前采纳状态设置按钮初始样式
            void UpdateMissingButtons(MissingCitationSuggestion m)
            {
                // Accept starts active only if the suggestion is already accepted; cancel always
                // starts inactive.
                acceptBtn!.Style = (Style)Resources[m.UserAccepted ? "ActiveToggleBtn" : "ToggleActionBtn"];
                cancelBtn!.Style = (Style)Resources["ToggleActionBtn"];
            }
        }

        /// <summary>
        /// Thin wrappers so each button handler is a single call; the bool passed decides kept or
        /// skipped.
        /// </summary>
        private void UpdateMissingKept(MissingCitationSuggestion ms, Border statusBadge, Border card)
            => SetMissingDecision(ms, statusBadge, card, true);

        private void UpdateMissingSkipped(MissingCitationSuggestion ms, Border statusBadge, Border card)
            => SetMissingDecision(ms, statusBadge, card, false);

        // 确定补充 / 取消：记录决定，更新状态徽章、卡片边框与按钮样式（按钮行是卡片内容的最后一行）
        private void SetMissingDecision(MissingCitationSuggestion ms, Border statusBadge, Border card, bool kept)
        {
            // Each click overwrites any earlier decision, so pressing the other button later
            // simply switches the outcome.
            ms.UserAccepted = kept;
            ((TextBlock)statusBadge.Child).Text = kept ? "✔ 已确定补充" : "✕ 已跳过";
            statusBadge.Background = new SolidColorBrush(HexColor(kept ? "#059669" : "#6B7280"));
            // A kept card gets a solid 2px green border, and a skipped card a faded 1px grey one.
            card.BorderBrush = new SolidColorBrush(HexColor(kept ? "#059669" : "#D1D5DB")) { Opacity = kept ? 1 : 0.6 };
            card.BorderThickness = new Thickness(kept ? 2 : 1);
            // Walks the last child of the card's stack, which is the button row. A button is
            // active when its tag matches the decision. With kept false, "reject" gives false ==
            // false, so cancel becomes active, while "accept" gives true == false, so accept goes
            // inactive.
            foreach (var b in ((Panel)((Panel)card.Child).Children[^1]).Children.OfType<Button>())
                b.Style = (Style)Resources[(b.Tag as string == "accept") == kept ? "ActiveToggleBtn" : "ToggleActionBtn"];
        }

        // ────────────────────────────────────────────
        // 导出报告
        // ────────────────────────────────────────────
        private void ExportReport_Click(object sender, RoutedEventArgs e)
        {
            // There is nothing to export until an analysis has produced a report.
            if (_report == null) return;

            // The default file name ends with the current date and time, to the minute.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "导出修改报告",
                Filter = "文本报告(*.txt)|*.txt",
                FileName = $"引用修改报告_{DateTime.Now:yyyyMMdd_HHmm}"
            };
            if (dlg.ShowDialog() != true) return;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine(_report.FormatSummary());
            sb.AppendLine(new string('─', 60));

            // Writes one numbered section per fix suggestion, starting at [1]. A reference whose
            // VerifyResult is null prints 未验真.
            for (int i = 0; i < _report.FixSuggestions.Count; i++)
            {
                var fs = _report.FixSuggestions[i];
                sb.AppendLine();
                sb.AppendLine($"## [{i+1}] {ActionLabel(fs.RecommendedAction)}");
                sb.AppendLine($"原文：{fs.RefItem.RawText}");
                sb.AppendLine($"验真：{fs.RefItem.VerifyResult?.StatusLabel ?? "未验真"}");
                sb.AppendLine($"原因：{fs.ActionReason}");
                if (!string.IsNullOrEmpty(fs.SuggestedFormatted))
                    sb.AppendLine($"建议：{fs.SuggestedFormatted}");
                if (fs.IsManualReviewNeeded)
                    sb.AppendLine($"提示：{fs.ManualHint}");
                sb.AppendLine($"上下文：{fs.ContextSummary}");
                // Only two outcomes are written: a false UserAccepted prints as rejected.
                sb.AppendLine($"用户决策：{(fs.UserAccepted ? "接受" : "拒绝")}");
                if (!string.IsNullOrEmpty(fs.UserEditedText))
                    sb.AppendLine($"手动编辑：{fs.UserEditedText}");
                sb.AppendLine(new string('─', 40));
            }

            // The missing-citation section is written only when suggestions exist. Each entry
            // shows a paragraph excerpt followed by an ellipsis and at most two references.
            if (_report.MissingSuggestions.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("## 可补充引用建议");
                foreach (var ms in _report.MissingSuggestions)
                {
                    // Math.Min clamps the range end, so paragraphs shorter than 100 characters
                    // print whole. For example, a 40-character paragraph uses [..40].
                    sb.AppendLine($"段落 {ms.ParagraphIndex+1}：{ms.ParagraphText[..Math.Min(100, ms.ParagraphText.Length)]}…");
                    foreach (var r in ms.SuggestedRefs.Take(2))
                        sb.AppendLine($"  → {r.Title} ({r.Year}) [{r.Source}]");
                }
            }

            try
            {
                // Encoding.UTF8 writes a byte order mark, which lets plain text editors recognise
                // the Chinese content.
                System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                StatusText.Text = $"报告已导出：{dlg.FileName}";
            }
            catch (Exception ex)
            {
                // A write failure is reported both in a dialog and in the status bar, and the
                // handler then returns normally.
                MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = $"导出失败：{ex.Message}";
            }
        }

        // ────────────────────────────────────────────
        // 导出修改后的 Word 文档（带修改标记）
        // ────────────────────────────────────────────
        private void ExportWord_Click(object sender, RoutedEventArgs e)
        {
            // The Word export needs both the report and the analysed document, whose FilePath is
            // passed as the source.
            if (_report == null || _docAnalysis == null) return;

            // The suggested name combines the source file's name, without its extension, with
            // today's date.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "导出修改后的 Word 文档",
                Filter = "Word 文档(*.docx)|*.docx",
                FileName = $"修改版_{System.IO.Path.GetFileNameWithoutExtension(_docAnalysis.FilePath)}_{DateTime.Now:yyyyMMdd}"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // The button is disabled during the export and re-enabled in finally, so it comes
                // back even after an exception.
                ExportWordBtn.IsEnabled = false;
                StatusText.Text = "正在生成 Word 文档…";
                // The combo index maps to two flags. Index 1 sets the first and index 2 the
                // second; any other index, including 0 or -1 when nothing is selected, passes both
                // as false.
                var markStyle = MarkStyleCombo.SelectedIndex;
                ExportModifiedWord(_docAnalysis!.FilePath, dlg.FileName, _report!,
                    _targetFormat, markStyle == 1, markStyle == 2);
                StatusText.Text = $"Word 文档已导出：{dlg.FileName}";

                var result = MessageBox.Show($"导出成功！是否立即打开？", "完成",
                    MessageBoxButton.YesNo, MessageBoxImage.Information);
                // UseShellExecute opens the file with whatever program is registered for .docx.
                if (result == MessageBoxResult.Yes)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any exception from the export or from launching the file lands here. A failed
                // open after a successful save therefore also shows 导出失败.
                MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = $"导出失败：{ex.Message}";
            }
            finally { ExportWordBtn.IsEnabled = true; }
        }
    }
}
