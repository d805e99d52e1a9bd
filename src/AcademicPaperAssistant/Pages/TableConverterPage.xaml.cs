/*
 * Turns pasted table text into a styled HTML preview shown in a WebView2 control, and lets the
 * user copy that HTML to the clipboard or export the table to a Word file. On load the page starts
 * the WebView and then fills the style selector from the helper's style list. Conversion sends the
 * text to the table service, caches the returned headers and rows, and builds HTML from them with
 * the chosen style. Later style changes rebuild the HTML from that cache without parsing again.
 * Copy and export are gated by a flag that is set only after a successful conversion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using AcademicPaperAssistant.Helpers;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant
{
    public partial class TableConverterPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set only after the WebView core has been created and the placeholder shown; conversion
        /// and preview refreshes check it before navigating.
        /// </summary>
        private bool _webViewReady;
        /// <summary>
        /// Becomes true after the first successful conversion and is never reset, so copy and
        /// export stay available even after the input text is edited.
        /// </summary>
        private bool _tableConverted;
        /// <summary>
        /// Last table HTML built; clipboard copy reuses it, and every restyle or conversion
        /// replaces it.
        /// </summary>
        private string _currentHtmlTable = string.Empty;
        /// <summary>
        /// Rows and headers cached from the last conversion so a style change can rebuild the table
        /// without a new parse; while the header array is empty, restyling is skipped.
        /// </summary>
        private List<string[]> _currentTableData = new List<string[]>();
        private string[] _currentHeaders = Array.Empty<string>();
        private List<TableStyleDefinition> _tableStyles = new List<TableStyleDefinition>();
        /// <summary>
        /// Style returned by the edit dialog; it stays null until the dialog is first confirmed.
        /// </summary>
        private TableStyleDefinition? _customStyle;
        /// <summary>
        /// Selector position that the style logic treats as the user-defined style slot.
        /// </summary>
        private const int CustomStyleIndex = 20;
        /// <summary>
        /// A single service instance, shared by conversion and export.
        /// </summary>
        private readonly TableConvertService _tableConvertService = new TableConvertService();

        public TableConverterPage()
        {
            InitializeComponent();
            Loaded += TableConverterPage_Loaded;
            Unloaded += TableConverterPage_Unloaded;
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            AcademicPaperAssistant.Services.WindowManager.GoBack(this);
        }

        private async void TableConverterPage_Loaded(object sender, RoutedEventArgs e)
        {
            // InitWebView catches its own errors, so the styles are still loaded when WebView
            // initialisation fails.
            await InitWebView();
            LoadTableStyles();
        }

        private void TableConverterPage_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Errors from disposal are swallowed so that leaving the page never throws.
                PreviewWebView?.Dispose();
            }
            catch (Exception) { }
        }

        private async Task InitWebView()
        {
            try
            {
                SetStatus("正在初始化...");

                // Uses the environment shared across the app; the placeholder page is shown only
                // once the core exists.
                await PreviewWebView.EnsureCoreWebView2Async(App.WebView2Environment);

                PreviewWebView.CoreWebView2.NavigateToString(TableConvertStyleHelper.GetPlaceholderHtml());

                _webViewReady = true;
                SetStatus("就绪");
            }
            catch (Exception)
            {
                SetStatus("初始化失败");
            }
        }

        private void LoadTableStyles()
        {
            var styles = TableConvertStyleHelper.GetAllStyles();
            // Copies each helper style into the UI style type, casting the border sizes from int
            // to uint.
            _tableStyles = styles.Select(s => new TableStyleDefinition
            {
                Name = s.Name,
                BorderColor = s.BorderColor,
                HeaderBgColor = s.HeaderBgColor,
                HeaderFgColor = s.HeaderFgColor,
                HeaderBold = s.HeaderBold,
                EvenRowBgColor = s.EvenRowBgColor,
                EvenRowFgColor = s.EvenRowFgColor,
                OddRowBgColor = s.OddRowBgColor,
                OddRowFgColor = s.OddRowFgColor,
                OuterBorderSize = (uint)s.OuterBorderSize,
                InnerBorderSize = (uint)s.InnerBorderSize,
                HasOuterBorder = s.HasOuterBorder,
                HasInnerHBorder = s.HasInnerHBorder,
                HasInnerVBorder = s.HasInnerVBorder,
                IsThreeLineTable = s.IsThreeLineTable
            }).ToList();

            if (TableStyleSelector != null)
            {
                TableStyleSelector.Items.Clear();
                foreach (var style in _tableStyles)
                {
                    TableStyleSelector.Items.Add(style.Name);
                }

                if (TableStyleSelector.Items.Count > 0)
                {
                    // Defaults to the third entry. Setting it raises SelectionChanged, which only
                    // hides the edit button here, because no table has been converted yet.
                    TableStyleSelector.SelectedIndex = 2;
                }
            }
        }

        private TableStyleDefinition GetSelectedTableStyle()
        {
            // Fallback style used when no styles are loaded, so callers always get a non-null
            // style.
            if (_tableStyles == null || _tableStyles.Count == 0)
            {
                return new TableStyleDefinition
                {
                    HeaderBgColor = "5B5FED",
                    HeaderFgColor = "FFFFFF",
                    BorderColor = "5B5FED",
                    HasOuterBorder = true,
                    HasInnerHBorder = true,
                    HasInnerVBorder = true
                };
            }

            // A missing selector counts as index 2. Any out-of-range index falls back to the first
            // style: -1 (no selection) becomes 0, and so does 25 when there are 21 styles.
            int selectedIndex = TableStyleSelector?.SelectedIndex ?? 2;
            if (selectedIndex < 0 || selectedIndex >= _tableStyles.Count)
            {
                selectedIndex = 0;
            }

            // The custom style is returned only when the index is the custom slot and a custom
            // style exists. Otherwise the list entry at that position is used.
            if (selectedIndex == CustomStyleIndex && _customStyle != null)
            {
                return _customStyle;
            }

            return _tableStyles[selectedIndex];
        }

        private void TableStyleSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TableStyleSelector == null) return;

            if (EditCustomStyleBtn != null)
            {
                // The edit button is visible only while the custom slot is selected.
                EditCustomStyleBtn.Visibility = TableStyleSelector.SelectedIndex == CustomStyleIndex
                    ? Visibility.Visible : Visibility.Collapsed;
            }

            // Choosing the custom slot opens the dialog at once. It is seeded with the existing
            // custom style or the third list entry, so the list must hold at least three entries.
            // Cancelling keeps an earlier custom style. If none exists, the selection moves back
            // to index 2, which re-enters this handler, and the return stops this pass from
            // restyling.
            if (TableStyleSelector.SelectedIndex == CustomStyleIndex)
            {
                var dialog = new TableStyleDialog(_customStyle ?? _tableStyles[2]);
                dialog.Owner = Window.GetWindow(this);
                if (dialog.ShowDialog() == true && dialog.Result != null)
                {
                    _customStyle = dialog.Result;
                }
                else if (_customStyle == null)
                {
                    TableStyleSelector.SelectedIndex = 2;
                    return;
                }
            }

            // Rebuilds from the cached headers and rows, not the input box, so text edited since
            // the last conversion does not show. Errors are ignored and the previous preview
            // stays.
            if (_tableConverted && _currentHeaders.Length > 0)
            {
                try
                {
                    var style = GetSelectedTableStyle();
                    var serviceStyle = ConvertToServiceStyle(style);
                    _currentHtmlTable = TableConvertStyleHelper.BuildHtmlTable(
                        _currentHeaders, _currentTableData, serviceStyle);

                    if (_webViewReady && PreviewWebView.CoreWebView2 != null)
                    {
                        PreviewWebView.CoreWebView2.NavigateToString(TableConvertStyleHelper.BuildPreviewHtml(_currentHtmlTable));
                    }
                }
                catch (Exception) { }
            }
        }

        private void EditCustomStyleBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same seeding as the selection handler; the preview is rebuilt only when the dialog
            // is confirmed.
            var dialog = new TableStyleDialog(_customStyle ?? _tableStyles[2]);
            dialog.Owner = Window.GetWindow(this);
            if (dialog.ShowDialog() == true && dialog.Result != null)
            {
                _customStyle = dialog.Result;
                if (_tableConverted && _currentHeaders.Length > 0)
                {
                    try
                    {
                        var style = GetSelectedTableStyle();
                        var serviceStyle = ConvertToServiceStyle(style);
                        _currentHtmlTable = TableConvertStyleHelper.BuildHtmlTable(
                            _currentHeaders, _currentTableData, serviceStyle);

                        if (_webViewReady && PreviewWebView.CoreWebView2 != null)
                        {
                            PreviewWebView.CoreWebView2.NavigateToString(TableConvertStyleHelper.BuildPreviewHtml(_currentHtmlTable));
                        }
                    }
                    catch (Exception) { }
                }
            }
        }

        private async void ConvertBtn_Click(object sender, RoutedEventArgs e)
        {
            string input = TableInput.Text.Trim();
            // The input is checked after trimming, so text made only of whitespace counts as
            // empty.
            if (string.IsNullOrEmpty(input))
            {
                MessageBox.Show("请先输入表格内容（支持 Markdown/Tab/CSV/空格分隔格式）。",
                    "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!_webViewReady)
            {
                MessageBox.Show("预览组件尚未就绪，请稍候重试。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The access check runs after both validations; if it refuses, this method returns
            // without a message of its own.
            if (!AccessControlHelper.Check(FeatureKey.TableConverter)) return;

            try
            {
                SetStatus("正在转换...");
                // The selector index is passed with null where export passes a file path, so this
                // call produces parsed data and no output file is named.
                int styleIndex = TableStyleSelector?.SelectedIndex ?? 0;
                var result = await _tableConvertService.ExecuteAsync(
                    input,
                    null,
                    styleIndex);

                if (!result.Success)
                {
                    MessageBox.Show(
                        $"解析失败：{result.Message}\n\n" +
                        "支持的格式：\n" +
                        "1. Markdown: | 列 1 | 列 2 |\n" +
                        "2. 制表符：列 1 [Tab] 列 2\n" +
                        "3. CSV: 列 1，列 2\n" +
                        "4. 空格分隔：列 1  列 2",
                        "格式错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                    SetStatus("解析失败");
                    return;
                }

                // The result payload is read through dynamic, so its members resolve at run time.
                // A missing member throws and lands in the catch below as a conversion failure.
                dynamic data = result.Data!;
                _currentHeaders = data.Headers;
                _currentTableData = data.Rows;

                var style = GetSelectedTableStyle();
                var serviceStyle = ConvertToServiceStyle(style);
                _currentHtmlTable = TableConvertStyleHelper.BuildHtmlTable(
                    _currentHeaders, _currentTableData, serviceStyle);

                // Unlike the restyle paths, this does not re-check CoreWebView2 and relies on the
                // ready flag checked above.
                PreviewWebView.CoreWebView2.NavigateToString(TableConvertStyleHelper.BuildPreviewHtml(_currentHtmlTable));

                // The flag and buttons change only after the preview is shown. A failure earlier
                // in the try leaves the previous converted state as it was.
                _tableConverted = true;
                RenderedBadge.Visibility = Visibility.Visible;
                CopyBtn.IsEnabled = true;
                ExportWordBtn.IsEnabled = true;

                // Comparing with true works whatever runtime type the dynamic member holds,
                // including null.
                if (data.HasInconsistency == true)
                {
                    string warning = data.Warning;
                    SetStatus($"美化完成 - 有列数不一致");
                    MessageBox.Show(
                        $"{warning}\n\n请删除表头中的多余空格后重新输入，以获得正确的美化效果。",
                        "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    SetStatus($"美化成功 ({data.ColCount} 列 × {data.RowCount} 行)");
                }
            }
            catch (Exception ex)
            {
                SetStatus("转换失败");
                MessageBox.Show($"转换失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void CopyBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!_tableConverted)
            {
                MessageBox.Show("请先点击「转换预览」。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The helper wraps the cached HTML for the HTML clipboard format.
                string cf_html = TableConvertStyleHelper.BuildCfHtml(_currentHtmlTable);
                var dataObj = new DataObject();
                dataObj.SetData(DataFormats.Html, cf_html);
                // The plain-text alternative is the current trimmed input, not the rendered table,
                // so it may differ from what was last converted.
                dataObj.SetData(DataFormats.UnicodeText, TableInput.Text.Trim());
                // Passing true keeps the data on the clipboard after the application exits.
                Clipboard.SetDataObject(dataObj, true);
                SetStatus("已复制到剪贴板");

                CopyBtn.Content = "✅  已复制！";
                // The confirmation label shows for two seconds, and then both the label and the
                // status are restored.
                await Task.Delay(2000);
                CopyBtn.Content = "📋  复制（Word 可粘贴）";
                SetStatus("就绪");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"复制失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ExportWordBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!_tableConverted)
            {
                MessageBox.Show("请先点击「转换预览」。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var dlg = new SaveFileDialog
                {
                    Title      = "导出表格为 Word 文档",
                    Filter     = "Word 文档 (*.docx)|*.docx",
                    FileName   = "table_export.docx"
                };

                // A cancelled dialog returns before the button is disabled, so no state needs
                // restoring.
                if (dlg.ShowDialog() != true) return;

                SetStatus("正在导出...");
                // Disabled while the export runs, then re-enabled on each exit path below,
                // including the outer catch.
                ExportWordBtn.IsEnabled = false;

                int styleIndex = TableStyleSelector?.SelectedIndex ?? 0;
                // Export sends the current input text again, with the file path and the selected
                // style, so the file reflects the text box at export time rather than the cached
                // preview data.
                var result = await _tableConvertService.ExecuteAsync(
                    TableInput.Text.Trim(),
                    dlg.FileName,
                    styleIndex,
                    ConvertToServiceStyle(GetSelectedTableStyle()));

                if (!result.Success)
                {
                    MessageBox.Show($"导出失败：{result.Message}", "错误",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    SetStatus("导出失败");
                    ExportWordBtn.IsEnabled = true;
                    return;
                }

                SetStatus("导出完成");
                ExportWordBtn.IsEnabled = true;

                // 记录表格导出下载
                var fileName = System.IO.Path.GetFileName(dlg.FileName);
                // Logging is fire-and-forget: the discard lets the success dialog appear without
                // waiting, and failures there are not observed here. The counts come from the
                // cached conversion data.
                _ = Services.UsageLogService.RecordTableExportAsync($"文件: {fileName}, 表格: {_currentHeaders.Length}列×{_currentTableData.Count}行");

                var openResult = MessageBox.Show(
                    $"已成功导出：\n{dlg.FileName}\n\n是否立即打开？",
                    "导出成功",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (openResult == MessageBoxResult.Yes)
                {
                    try
                    {
                        // UseShellExecute opens the file in the application registered for .docx;
                        // a failure here only shows a message, because the export itself has
                        // already succeeded.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = dlg.FileName,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception openEx)
                    {
                        MessageBox.Show($"打开文件失败：{openEx.Message}", "错误",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                SetStatus("导出失败");
                ExportWordBtn.IsEnabled = true;
                MessageBox.Show($"导出失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Mirror of the mapping in LoadTableStyles. The uint-to-int cast under default unchecked
        /// arithmetic gives back the original int, for example -1 becomes 4294967295 and then -1
        /// again.
        /// </summary>
        private Services.Features.TableStyle ConvertToServiceStyle(TableStyleDefinition uiStyle)
        {
            return new Services.Features.TableStyle
            {
                Name = uiStyle.Name,
                BorderColor = uiStyle.BorderColor,
                HeaderBgColor = uiStyle.HeaderBgColor,
                HeaderFgColor = uiStyle.HeaderFgColor,
                HeaderBold = uiStyle.HeaderBold,
                EvenRowBgColor = uiStyle.EvenRowBgColor,
                EvenRowFgColor = uiStyle.EvenRowFgColor,
                OddRowBgColor = uiStyle.OddRowBgColor,
                OddRowFgColor = uiStyle.OddRowFgColor,
                OuterBorderSize = (int)uiStyle.OuterBorderSize,
                InnerBorderSize = (int)uiStyle.InnerBorderSize,
                HasOuterBorder = uiStyle.HasOuterBorder,
                HasInnerHBorder = uiStyle.HasInnerHBorder,
                HasInnerVBorder = uiStyle.HasInnerVBorder,
                IsThreeLineTable = uiStyle.IsThreeLineTable
            };
        }

        /// <summary>
        /// Every status update passes through here and writes the UI directly. The async handlers
        /// resume on the UI thread after their awaits, so they call it safely.
        /// </summary>
        private void SetStatus(string msg)
        {
            StatusText.Text = msg;
        }
    }
}
