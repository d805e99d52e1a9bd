/*
 * Runs a three-step Word formatting page. The user picks a format specification (a cloud or
 * bundled school template, an imported JSON export, or a .docx/.doc/.pdf that an AI service
 * parses), loads a paper, lets the AI map each paragraph to a style rule, then writes a formatted
 * copy and can validate it. The loaded specification, document path and analysis results live in
 * fields that each step reads, and CheckEnableAnalyze recomputes button and badge states after
 * every change. One CancellationTokenSource is shared by template parsing, analysis and export, so
 * starting any of them cancels whichever is still running. Three preview tabs show the editable
 * rule grid, a Markdown description rendered to HTML, and the paragraph-to-rule mapping with a
 * heading tree built from it.
 */
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AcademicPaperAssistant
{
    public partial class WordFormatPage : UserControl
    {
        /// <summary>
        /// Extensions accepted for a format template. The match is a case-insensitive suffix test,
        /// so "X.DOCX" passes. JSON goes to the import path and the others go to AI parsing.
        /// </summary>
        private static readonly string[] TemplateExtensions = { ".docx", ".doc", ".pdf", ".json" };
        /// <summary>
        /// Extensions accepted for the paper itself; a .doc file is converted to .docx before it is
        /// used.
        /// </summary>
        private static readonly string[] DocExtensions = { ".docx", ".doc" };

        /// <summary>
        /// Holds the path fed to AI parsing or the JSON file that was imported, and is null for a
        /// cloud template. When a .doc was chosen, it holds the converted .docx path.
        /// </summary>
        private string? _templatePath;
        /// <summary>
        /// Holds the paper to format. It is a .docx once LoadDoc succeeds, because EnsureDocx
        /// converts .doc input.
        /// </summary>
        private string? _docPath;
        /// <summary>
        /// The active specification. Every template source overwrites it, and SyncRuleGridToSpec
        /// writes grid edits back into it before analysis and export.
        /// </summary>
        private PaperFormatSpecification? _specification;
        /// <summary>
        /// The same list the mapping grid was built from. BuildTocTreeView reads it, and rule edits
        /// in the dialog change its elements in place.
        /// </summary>
        private List<EnhancedParagraphAnalysis>? _cachedAnalyses;
        private string _formatDescriptionMarkdown = string.Empty;
        /// <summary>
        /// The analysis handed to export and validation; export returns at once while it is null.
        /// </summary>
        private List<ParagraphAnalysis>? _analysisResult;
        /// <summary>
        /// Set after a successful analysis and cleared when a new document, JSON import or
        /// AI-parsed template arrives. While it is set, CheckEnableAnalyze keeps the Analyze button
        /// disabled.
        /// </summary>
        private bool _analysisCompleted;
        /// <summary>
        /// Shared by parsing, analysis and export. Each of them cancels the current source and
        /// replaces it, and the Cancel button and Unloaded cancel whatever it currently governs.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Reset to the token count of a template parse and increased by each analysis.
        /// </summary>
        private int _lastTotalTokens;
        /// <summary>
        /// Set only after a successful export; validation reads the file at this path.
        /// </summary>
        private string? _lastExportPath;
        /// <summary>
        /// True while the Markdown text box is shown. The markdown field then lags behind the box
        /// until the user switches back to preview or exports JSON.
        /// </summary>
        private bool _isEditingMarkdown;
        /// <summary>
        /// Makes SchoolTemplate_SelectionChanged do nothing while the combo box is being filled.
        /// The initial template is then loaded explicitly at the end of LoadSchoolTemplatesAsync.
        /// </summary>
        private bool _isInitializing;
        /// <summary>
        /// Cloud or bundled templates without the leading custom entry; the combo box list is one
        /// sentinel item followed by these.
        /// </summary>
        private List<SchoolTemplateInfo> _schoolTemplates = new List<SchoolTemplateInfo>();

        /// <summary>
        /// Bound to RuleGrid in the constructor. Non-missing rows come first and rows for missing
        /// fonts follow, an order that AddRule_Click keeps.
        /// </summary>
        public ObservableCollection<EditableRuleRow> RuleRows { get; } = new ObservableCollection<EditableRuleRow>();
        /// <summary>
        /// Bound to MappingGrid. There is one row per non-blank paragraph, except that runs of
        /// table cells collapse into a single row.
        /// </summary>
        public ObservableCollection<MappingRowItem> MappingRows { get; } = new ObservableCollection<MappingRowItem>();

        public WordFormatPage()
        {
            // Set before InitializeComponent so that selection events raised while the XAML loads
            // or the combo box is filled are ignored.
            _isInitializing = true;
            InitializeComponent();
            RuleGrid.ItemsSource = this.RuleRows;
            MappingGrid.ItemsSource = this.MappingRows;
            // Fire-and-forget: the constructor returns at once, and the template list fills in
            // when the async load resumes on the UI context.
            _ = LoadSchoolTemplatesAsync();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cancels any parse, analysis or export still running when the page leaves the visual
            // tree.
            _cts?.Cancel();
            _cts?.Dispose();
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            WindowManager.GoBack(this);
        }

        /// <summary>
        /// Suffix tests used to pick the first acceptable file from a drop.
        /// </summary>
        private static bool IsTemplateFile(string path) => TemplateExtensions.Any(ext => path.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
        private static bool IsDocFile(string path) => DocExtensions.Any(ext => path.EndsWith(ext, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Returns the path unchanged unless its extension is .doc in any case; then the conversion
        /// service produces a .docx and that path is returned. Conversion errors propagate, and
        /// both callers catch them and show a warning.
        /// </summary>
        private string EnsureDocx(string path)
        {
            if (Path.GetExtension(path).ToLowerInvariant() != ".doc") return path;
            StatusLabel.Text = "正在转换 .doc → .docx ...";
            return WordDocumentOperationService.ConvertDocToDocx(path);
        }

        private void SetStatus(string text) { StatusLabel.Text = text; }

        // ==================== 学校模板加载 ====================

        private async Task LoadSchoolTemplatesAsync()
        {
            // Only the fetch sits in the try. A thrown error and an empty cloud list both fall
            // back to the JSON files shipped beside the executable, and the combo box is filled
            // either way.
            try
            {
                TemplateLoadIndicator.Visibility = Visibility.Visible;
                TemplateLoadIndicator.Text = "正在加载学校模板...";

                var cloudTemplates = await FormatTemplateService.GetTemplateListAsync();
                if (cloudTemplates.Count > 0)
                {
                    // Cloud entries are copied without a FilePath, so they are later loaded by Id
                    // from the service.
                    _schoolTemplates = cloudTemplates.Select(t => new SchoolTemplateInfo
                    {
                        Id = t.Id,
                        DisplayName = t.Name,
                        Category = t.Category,
                        Description = t.Description
                    }).ToList();
                }
                else
                {
                    // 本地回退
                    _schoolTemplates = LoadLocalTemplates();
                }
            }
            catch (Exception)
            {
                _schoolTemplates = LoadLocalTemplates();
            }

            // 构建下拉框项：首项为自定义模板
            var comboItems = new List<SchoolTemplateInfo>
            {
                new SchoolTemplateInfo { Id = -1, DisplayName = "📝 自定义模板", Category = "custom", Description = "拖拽上传或导入本地格式模板文件" }
            };
            // The sentinel entry with Id -1 stays at index 0 and real templates follow it. Both
            // selection paths test for Id -1 to show the custom upload area instead of loading.
            comboItems.AddRange(_schoolTemplates);
            SchoolTemplateCombo.ItemsSource = comboItems;
            // Index 1 selects the first real template when one exists. Otherwise the custom entry
            // is selected and the upload area is left to the user.
            SchoolTemplateCombo.SelectedIndex = _schoolTemplates.Count > 0 ? 1 : 0;

            TemplateLoadIndicator.Visibility = Visibility.Collapsed;
            if (_schoolTemplates.Count == 0)
            {
                TemplateLoadIndicator.Text = "暂无学校模板（可导入自定义模板）";
                TemplateLoadIndicator.Visibility = Visibility.Visible;
            }

            // Cleared only after the combo box is filled, so the SelectedIndex assignment above
            // started no load; the block below starts it instead.
            _isInitializing = false;

            // 触发初始模板加载
            if (SchoolTemplateCombo.SelectedItem is SchoolTemplateInfo selected && selected.Id != -1)
            {
                CustomTemplateSection.Visibility = Visibility.Collapsed;
                TemplateStatusPanel.Visibility = Visibility.Visible;
                // Bundled templates are re-read from disk and cloud ones are fetched by Id.
                if (selected.IsLocal && selected.FilePath != null)
                    _ = LoadLocalTemplateAsync(selected.FilePath, selected.DisplayName);
                else
                    _ = LoadSelectedTemplateAsync(selected.Id);
            }
        }

        /// <summary>
        /// Scans the Specifications folder next to the executable for *.json exports. A file that
        /// cannot be read or parsed, or whose specification has no name, is skipped by the empty
        /// catch or by the name check. The result is ordered by category and then by display name,
        /// with a missing category counted as "other".
        /// </summary>
        private static List<SchoolTemplateInfo> LoadLocalTemplates()
        {
            var templates = new List<SchoolTemplateInfo>();
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Specifications");
            if (!Directory.Exists(dir)) return templates;
            foreach (var file in Directory.GetFiles(dir, "*.json"))
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var export = SpecificationParseService.DeserializeTemplateFromJson(json);
                    if (export?.Specification != null && !string.IsNullOrEmpty(export.Specification.Name))
                    {
                        // The Id comes from the path's hash, made non-negative so it can never
                        // equal the -1 custom sentinel. String hashes differ between process runs
                        // on .NET, so the Id identifies the file only within one session. Math.Abs
                        // throws for int.MinValue, and that file would then be skipped by the
                        // catch.
                        templates.Add(new SchoolTemplateInfo
                        {
                            Id = Math.Abs(file.GetHashCode()),
                            DisplayName = export.Specification.Name,
                            Category = export.Specification.Category ?? "other",
                            Description = Path.GetFileNameWithoutExtension(file),
                            FilePath = file
                        });
                    }
                }
                catch { }
            }
            return templates.OrderBy(t => t.Category).ThenBy(t => t.DisplayName).ToList();
        }

        /// <summary>
        /// Ignored during initialisation. Choosing the custom entry only swaps the visible panels
        /// and keeps the current specification. Any other entry starts a fire-and-forget load that
        /// replaces it.
        /// </summary>
        private void SchoolTemplate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            if (SchoolTemplateCombo.SelectedItem is not SchoolTemplateInfo selected) return;

            if (selected.Id == -1)
            {
                CustomTemplateSection.Visibility = Visibility.Visible;
                TemplateStatusPanel.Visibility = Visibility.Collapsed;
                return;
            }

            CustomTemplateSection.Visibility = Visibility.Collapsed;
            if (selected.IsLocal && selected.FilePath != null)
            {
                _ = LoadLocalTemplateAsync(selected.FilePath, selected.DisplayName);
            }
            else
            {
                _ = LoadSelectedTemplateAsync(selected.Id);
            }
        }

        /// <summary>
        /// Fetches one cloud template by Id. On success it replaces the specification and the
        /// markdown and clears _templatePath, because no local file backs this template. It then
        /// refreshes the rule and Markdown tabs and calls CheckEnableAnalyze.
        /// </summary>
        private async Task LoadSelectedTemplateAsync(int templateId)
        {
            try
            {
                StatusLabel.Text = "正在加载学校模板...";
                TemplateLoadIndicator.Text = "正在加载模板数据...";
                TemplateLoadIndicator.Visibility = Visibility.Visible;

                var export = await FormatTemplateService.GetTemplateAsync(templateId);
                // A null export or specification counts as failure. The message set here
                // disappears when finally collapses the indicator.
                if (export?.Specification == null)
                {
                    StatusLabel.Text = "加载模板失败";
                    TemplateLoadIndicator.Text = "模板数据解析失败";
                    return;
                }

                _specification = export.Specification;
                // An empty description makes PopulateMarkdownTab generate Markdown from the
                // specification instead.
                _formatDescriptionMarkdown = export.FormatDescription ?? "";
                _templatePath = null; // 非本地模板，清除本地路径

                TemplateDropText.Text = "📄 已加载：" + (export.Specification.Name ?? "学校模板");
                TemplateStatusPanel.Visibility = Visibility.Visible;
                TemplateStatusText.Text = $"✓ 学校模板加载成功：{export.Specification.Name}\n" +
                                         $"类别：{export.Specification.Category ?? "未知"} ｜ " +
                                         $"版本：{export.Specification.Version ?? "—"} ｜ " +
                                         $"规范ID：{export.Specification.Id ?? "—"}";

                Step1Badge.Style = (Style)FindResource("StepBadgeDone");
                ExportJsonBtn.IsEnabled = true;

                // The grid is filled before the markdown tab; PopulateRuleGrid also switches
                // RightTabs to the rule tab.
                PopulateRuleGrid(_specification);
                PopulateMarkdownTab(_specification);
                CheckEnableAnalyze();

                StatusLabel.Text = "学校模板加载完成：" + export.Specification.Name;
            }
            catch (Exception ex)
            {
                StatusLabel.Text = "加载学校模板失败";
                TemplateLoadIndicator.Text = "加载失败: " + ex.Message;
                LoggerService.LogError("[WordFormatPage] 学校模板加载失败", ex);
            }
            finally
            {
                // Hides the indicator on every exit path, including after the error text set in
                // catch.
                TemplateLoadIndicator.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Takes the same steps as the cloud load, but reads the JSON file asynchronously and keeps
        /// its path in _templatePath. Failures update only the status bar and the log; no dialog is
        /// shown.
        /// </summary>
        private async Task LoadLocalTemplateAsync(string filePath, string displayName)
        {
            try
            {
                StatusLabel.Text = "正在加载本地模板...";
                var json = await File.ReadAllTextAsync(filePath);
                var export = SpecificationParseService.DeserializeTemplateFromJson(json);
                if (export?.Specification == null)
                {
                    StatusLabel.Text = "本地模板解析失败";
                    return;
                }

                _specification = export.Specification;
                _formatDescriptionMarkdown = export.FormatDescription ?? "";
                _templatePath = filePath;

                TemplateDropText.Text = "📄 已加载：" + export.Specification.Name + "（本地）";
                TemplateStatusPanel.Visibility = Visibility.Visible;
                TemplateStatusText.Text = $"✓ 本地模板加载成功：{export.Specification.Name}\n" +
                                         $"类别：{export.Specification.Category ?? "未知"} ｜ " +
                                         $"文件：{Path.GetFileName(filePath)}";

                Step1Badge.Style = (Style)FindResource("StepBadgeDone");
                ExportJsonBtn.IsEnabled = true;

                PopulateRuleGrid(_specification);
                PopulateMarkdownTab(_specification);
                CheckEnableAnalyze();
                StatusLabel.Text = "本地模板加载完成：" + export.Specification.Name;
            }
            catch (Exception ex)
            {
                StatusLabel.Text = "加载本地模板失败";
                LoggerService.LogError("[WordFormatPage] 本地模板加载失败", ex);
            }
        }

        // ==================== 模板上传 ====================

        private void TemplateDropClick(object sender, MouseButtonEventArgs e)
        {
            // The filter matches TemplateExtensions, and the chosen file goes through the same
            // dispatch as a dropped one.
            var dialog = new OpenFileDialog
            {
                Filter = "格式模板 (*.docx;*.doc;*.pdf;*.json)|*.docx;*.doc;*.pdf;*.json",
                Title = "选择格式规范模板文件"
            };
            if (dialog.ShowDialog() == true)
                HandleTemplateFile(dialog.FileName);
        }

        /// <summary>
        /// Accepts only file drops and shows the copy cursor for them. The border takes the
        /// highlight colour until DragLeave or Drop restores the normal one.
        /// </summary>
        private void TemplateDrop_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            if (sender is Border border)
                border.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5B5FED"));
        }

        private void TemplateDrop_DragLeave(object sender, DragEventArgs e)
        {
            if (sender is Border border)
                border.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C5C8D6"));
        }

        private void TemplateDrop_Drop(object sender, DragEventArgs e)
        {
            if (sender is Border border)
                border.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C5C8D6"));
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped file with a template extension is used. The rest are
                // ignored, as are drops that contain no such file.
                var file = files.FirstOrDefault(f => IsTemplateFile(f));
                if (file != null) HandleTemplateFile(file);
            }
        }

        /// <summary>
        /// JSON files are imported directly with no AI call. Other files are converted when they
        /// are .doc, stored in _templatePath and parsed by AI; the original path is passed along
        /// only for the labels shown to the user. A failed conversion shows a warning and leaves
        /// the previous template path and specification untouched.
        /// </summary>
        private void HandleTemplateFile(string path)
        {
            if (Path.GetExtension(path).ToLowerInvariant() == ".json")
            {
                ImportJsonTemplateFromPath(path);
                return;
            }
            try { _templatePath = EnsureDocx(path); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "转换失败", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            _ = ParseTemplateAsync(path);
        }

        // ==================== JSON 模板导入/导出 ====================

        private void ImportJsonTemplate_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "JSON 模板 (*.json)|*.json",
                Title = "导入 JSON 格式模板"
            };
            if (dialog.ShowDialog() == true)
                ImportJsonTemplateFromPath(dialog.FileName);
        }

        /// <summary>
        /// Accepts the file only when its specification and that specification's Fonts are present.
        /// It then replaces the specification and description, resets _analysisCompleted so a new
        /// analysis can run, and refreshes both tabs. Read and parse errors are shown in an error
        /// dialog.
        /// </summary>
        private void ImportJsonTemplateFromPath(string jsonPath)
        {
            try
            {
                var json = File.ReadAllText(jsonPath);
                var export = SpecificationParseService.DeserializeTemplateFromJson(json);
                if (export == null || export.Specification == null
                    || export.Specification.Fonts == null)
                {
                    MessageBox.Show("JSON 文件格式错误或无效", "导入失败",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _templatePath = jsonPath;
                _specification = export.Specification;
                // A null description is handled later: PopulateMarkdownTab regenerates Markdown
                // when this field is null or empty.
                _formatDescriptionMarkdown = export.FormatDescription;
                _analysisCompleted = false;

                TemplateDropText.Text = "✅ " + Path.GetFileName(jsonPath);
                ShowTemplateStatus("从 JSON 导入格式模板", true);
                PopulateRuleGrid(_specification);
                PopulateMarkdownTab(_specification);
                Step1Badge.Style = (Style)FindResource("StepBadgeDone");
                ExportJsonBtn.IsEnabled = true;
                SetStatus("JSON 模板已导入");
                CheckEnableAnalyze();
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入 JSON 失败: " + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the specification and the Markdown description as one JSON export that
        /// ImportJsonTemplateFromPath can read back.
        /// </summary>
        private void ExportJsonTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (_specification == null) return;

            // Grid edits and any unsaved text in the open Markdown editor are folded in first, so
            // the file matches what the user sees.
            SyncRuleGridToSpec();
            if (_isEditingMarkdown)
                _formatDescriptionMarkdown = MdEditBox.Text;

            var dialog = new SaveFileDialog
            {
                Filter = "JSON 文件 (*.json)|*.json",
                FileName = "format_template.json",
                Title = "导出格式模板为 JSON"
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                var export = new FormatTemplateExport
                {
                    FormatDescription = _formatDescriptionMarkdown,
                    Specification = _specification
                };
                var json = SpecificationParseService.SerializeTemplateToJson(export);
                // Encoding.UTF8 keeps the Chinese rule names and description intact and also
                // writes a byte-order mark.
                File.WriteAllText(dialog.FileName, json, System.Text.Encoding.UTF8);
                MessageBox.Show(
                    "模板已导出至:\n" + dialog.FileName + "\n\n包含格式说明和字体规范，可再次导入使用。",
                    "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败: " + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sends _templatePath to the AI parsing service, and returns early when there is no
        /// template path or when access control denies the feature. The returned specification and
        /// token count replace the current ones. The markdown is cleared so it is regenerated from
        /// the new specification, and token usage is reported afterwards.
        /// </summary>
        private async Task ParseTemplateAsync(string originalPath)
        {
            if (string.IsNullOrEmpty(_templatePath)) return;

            // 前置权限检查
            if (!AccessControlHelper.Check(FeatureKey.WordFormat)) return;

            // Cancelling the shared source stops any analysis or export still running before this
            // parse takes it over.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            TemplateParsingPanel.Visibility = Visibility.Visible;
            TemplateStatusPanel.Visibility = Visibility.Collapsed;
            TemplateDropText.Text = "📄 " + Path.GetFileName(originalPath);
            // JSON export stays disabled until the new parse succeeds; after a failed or cancelled
            // parse it remains off.
            ExportJsonBtn.IsEnabled = false;
            SetStatus("AI 正在解析格式模板...");
            try
            {
                // Progress<T> is created on the UI thread, so its callback runs there and can set
                // the label directly.
                var progress = new Progress<FormatProgress>(p => { TemplateParseMsg.Text = p.Message; });
                // Parsing reads the possibly converted file in _templatePath, not originalPath.
                var (resultSpec, resultTokens) = await SpecificationParseService.ParseSpecDocumentAsync(_templatePath, progress, ct);
                var spec = resultSpec;
                var totalTokens = resultTokens;
                _specification = spec;
                _analysisCompleted = false;
                _lastTotalTokens = totalTokens;

                TemplateDropText.Text = "✅ " + Path.GetFileName(originalPath);
                ShowTemplateStatus("AI 解析完成", true);
                // Cleared before PopulateMarkdownTab so that a description from the previous
                // template is not kept.
                _formatDescriptionMarkdown = string.Empty;
                PopulateRuleGrid(spec);
                PopulateMarkdownTab(spec);
                Step1Badge.Style = (Style)FindResource("StepBadgeDone");
                ExportJsonBtn.IsEnabled = true;
                SetStatus("模板解析完成");
                CheckEnableAnalyze();

                // Usage is reported only for a non-zero count. A failed report is swallowed, so it
                // cannot turn a finished parse into an error.
                if (totalTokens > 0)
                {
                    try
                    {
                        await PointsService.ReportUsageAsync(totalTokens, "word_format_ai",
                            $"Word格式化-AI解析模板，{totalTokens}tokens",
                            ApiSettings.Load().GetSelectedModel(null));
                    }
                    catch { }
                }
            }
            catch (OperationCanceledException)
            {
                // Only a cancellation from this page's own token is shown as user cancellation.
                // Any other OperationCanceledException, such as a request timeout inside the
                // service, is shown as a timeout.
                if (ct.IsCancellationRequested)
                    SetStatus("已取消");
                else
                    MessageBox.Show("AI 请求超时", "超时", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("模板解析失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                SetStatus("模板解析失败");
            }
            finally
            {
                // Hides the parsing panel on success, cancellation and failure alike.
                TemplateParsingPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows the template status panel with green colours when success is true and red ones
        /// otherwise.
        /// </summary>
        private void ShowTemplateStatus(string text, bool success)
        {
            TemplateStatusPanel.Visibility = Visibility.Visible;
            TemplateStatusText.Text = text;
            TemplateStatusPanel.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(success ? "#F0FFF4" : "#FEF2F2"));
            TemplateStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(success ? "#166534" : "#991B1B"));
        }

        // ==================== 文档上传 ====================

        private void DocDropClick(object sender, MouseButtonEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Word 文档 (*.docx;*.doc)|*.docx;*.doc", Title = "选择待格式化论文文档" };
            if (dialog.ShowDialog() == true) LoadDoc(dialog.FileName);
        }

        private void DocDrop_DragEnter(object sender, DragEventArgs e)
        {
            // Gives the document drop area the same drop-target behaviour as the template area.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            if (sender is Border border)
                border.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5B5FED"));
        }

        private void DocDrop_DragLeave(object sender, DragEventArgs e)
        {
            if (sender is Border border)
                border.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C5C8D6"));
        }

        private void DocDrop_Drop(object sender, DragEventArgs e)
        {
            if (sender is Border border)
                border.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C5C8D6"));
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped .docx or .doc file is loaded.
                var file = files.FirstOrDefault(f => IsDocFile(f));
                if (file != null) LoadDoc(file);
            }
        }

        /// <summary>
        /// Stores the converted path and clears _analysisCompleted so the Analyze button becomes
        /// available again. If conversion fails, the previous document stays loaded.
        /// </summary>
        private void LoadDoc(string path)
        {
            try { _docPath = EnsureDocx(path); _analysisCompleted = false; }
            catch (Exception ex) { MessageBox.Show(ex.Message, "转换失败", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // The label shows the name the user picked and adds a marker when EnsureDocx returned
            // a different, converted path.
            DocDropText.Text = "✅ " + Path.GetFileName(path) + (path != _docPath ? " (已转 .docx)" : "");
            DocStatusPanel.Visibility = Visibility.Visible;
            DocStatusText.Text = "文档已导入，等待分析";
            Step2Badge.Style = (Style)FindResource("StepBadgeDone");
            SetStatus("论文文档已导入");
            CheckEnableAnalyze();
        }

        /// <summary>根据文档段落数估算 AI 格式分析所需 token 数</summary>
        private int EstimateFormatTokens()
        {
            // Counts only paragraphs that are direct children of the body, so paragraphs inside
            // tables are left out; an open or read failure leaves the count at 0. Example: 120
            // paragraphs give 4000 + 120 × 100 = 16000 tokens, and an unreadable file gives 4000.
            int paraCount = 0;
            if (!string.IsNullOrEmpty(_docPath))
            {
                try
                {
                    using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(_docPath, false);
                    var body = doc.MainDocumentPart?.Document?.Body;
                    if (body != null) paraCount = body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Count();
                }
                catch { }
            }
            // 每段落约 100 tokens + 基础开销 4000
            return 4000 + paraCount * 100;
        }

        /// <summary>
        /// Called after every template or document change. Analyze needs both a specification and a
        /// document, and stays off once an analysis has completed for the current pair. The
        /// step-two badge shows done whenever a document is loaded, and the step-three badge
        /// returns to its pending style once both inputs are ready.
        /// </summary>
        private void CheckEnableAnalyze()
        {
            bool ready = _specification != null && !string.IsNullOrEmpty(_docPath);
            AnalyzeBtn.IsEnabled = ready && !_analysisCompleted;
            if (!string.IsNullOrEmpty(_docPath))
                Step2Badge.Style = (Style)FindResource("StepBadgeDone");
            else if (_specification != null)
                Step2Badge.Style = (Style)FindResource("StepBadge");
            if (ready) Step3Badge.Style = (Style)FindResource("StepBadge");
        }

        // ==================== 分析与导出 ====================

        private async void AnalyzeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Grid edits are synced into the specification before anything is sent, so the
            // analysis uses the rules as currently edited.
            if (_specification == null || string.IsNullOrEmpty(_docPath)) return;
            if (!AccessControlHelper.Check(FeatureKey.WordFormat)) return;
            SyncRuleGridToSpec();

            // 前置积分检查（非 User-Key 用户）
            var apiSettings = ApiSettings.Load();
            // The points check runs only for logged-in users without their own API key, and uses
            // the paragraph-based estimate. If the check itself throws, the empty catch lets the
            // analysis go ahead.
            if (!apiSettings.IsUserKey && LoginHelper.IsUserLoggedIn())
            {
                int estTokens = EstimateFormatTokens();
                SetStatus($"积分预评估中... 预估消耗 {estTokens} tokens");
                try
                {
                    var selectedModel = ApiSettings.Load().GetSelectedModel(null);
                    var preResult = await PointsService.PreCheckPointsAsync(estTokens, selectedModel);
                    if (!preResult.IsEnough)
                    {
                        MessageBox.Show($"积分不足！\n\n预估消耗: {preResult.PointsNeeded} 积分\n当前余额: {preResult.CurrentPoints} 积分\n\n请充值后再使用。",
                            "积分不足", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Returns before any button was disabled, so both buttons are simply
                        // enabled.
                        AnalyzeBtn.IsEnabled = true;
                        ExportBtn.IsEnabled = true;
                        return;
                    }
                }
                catch { }
            }

            // Takes over the shared token source, cancelling any parse or export still in flight.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            AnalyzeBtn.IsEnabled = false; ExportBtn.IsEnabled = false; ValidateBtn.IsEnabled = false;
            AnalyzeProgressPanel.Visibility = Visibility.Visible;
            // Old mapping rows are cleared before the call, so a failed or cancelled analysis
            // leaves the mapping tab empty.
            CancelBtn.Visibility = Visibility.Visible; MappingRows.Clear();
            try
            {
                var progress = new Progress<FormatProgress>(p => { AnalyzeProgressMsg.Text = p.Message; AnalyzeProgress.Value = p.Percent; });
                SetStatus("AI 区块分析匹配中...");
                var (analyses, tokens) = await PaperAnalysisService.AnalyzeParagraphsAsync(_docPath, _specification, progress, ct);
                // Export and validation take ParagraphAnalysis items, so the enhanced results are
                // cast to that type.
                _analysisResult = analyses.Cast<ParagraphAnalysis>().ToList();
                // Added to, not replaced, so the field sums the last parse and every analysis
                // since then.
                _lastTotalTokens += tokens;
                PopulateMappingGrid(analyses);
                Step3Badge.Style = (Style)FindResource("StepBadgeDone");
                ExportBtn.IsEnabled = true;
                // Validation stays off until a new export exists, because it checks the exported
                // file.
                ValidateBtn.IsEnabled = false;
                _analysisCompleted = true;
                // Blank paragraphs are left out of both counts, just as PopulateMappingGrid skips
                // them.
                int matchedCount = analyses.Count(a => a.Source != MappingSource.Unmatched && !string.IsNullOrWhiteSpace(a.Text));
                int totalCount = analyses.Count(a => !string.IsNullOrWhiteSpace(a.Text));
                SetStatus($"分析完成: 匹配 {matchedCount}/{totalCount} 个段落");
                // Index 2 is the mapping tab.
                RightTabs.SelectedIndex = 2;

                if (tokens > 0)
                {
                    try
                    {
                        var consumed = await PointsService.ReportUsageAsync(tokens, "word_format_ai",
                            $"Word格式化-段落匹配，{tokens}tokens",
                            ApiSettings.Load().GetSelectedModel(null));
                        if (consumed.Success)
                            SetStatus($"分析完成 | 消耗{consumed.PointsConsumed}积分");
                    }
                    catch { }
                }
            }
            catch (OperationCanceledException)
            {
                // After a cancellation or timeout only Analyze is re-enabled; Export stays
                // disabled because no new analysis finished.
                if (ct.IsCancellationRequested) SetStatus("已取消");
                else MessageBox.Show("AI 请求超时", "超时", MessageBoxButton.OK, MessageBoxImage.Warning);
                AnalyzeBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // 诊断：正则错误详细信息
                string msg = ex.Message;
                // A regex parse error gets its own prefix so that an invalid pattern is named as
                // such in the dialog.
                if (ex is System.Text.RegularExpressions.RegexParseException rpe)
                    msg = "正则表达式无效: " + rpe.Message;
                MessageBox.Show("分析失败: " + msg, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                SetStatus("分析失败");
                AnalyzeBtn.IsEnabled = true;
            }
            finally { AnalyzeProgressPanel.Visibility = Visibility.Collapsed; CancelBtn.Visibility = Visibility.Collapsed; }
        }


        /// <summary>
        /// Requires an analysis, a specification and a document. The save dialog defaults to the
        /// paper's name with a suffix, and the engine writes the formatted copy to the chosen path
        /// using the analysis mapping.
        /// </summary>
        private async void ExportBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_analysisResult == null || _specification == null || string.IsNullOrEmpty(_docPath)) return;
            SyncRuleGridToSpec();
            var dialog = new SaveFileDialog
            {
                Filter = "Word 文档 (*.docx)|*.docx",
                FileName = Path.GetFileNameWithoutExtension(_docPath) + "_格式化.docx",
                Title = "保存格式化文档"
            };
            if (dialog.ShowDialog() != true) return;
            string outPath = dialog.FileName;

            // Takes over the shared token source, cancelling any parse or analysis still running.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            ExportBtn.IsEnabled = false; AnalyzeBtn.IsEnabled = false;
            ExportProgressPanel.Visibility = Visibility.Visible;
            CancelBtn.Visibility = Visibility.Visible;
            SetStatus("正在格式化导出...");
            try
            {
                var progress = new Progress<FormatProgress>(p => { ExportProgressMsg.Text = p.Message; ExportProgress.Value = p.Percent; });
                await PaperFormatEngine.ApplyFormatAsync(_docPath, outPath, _specification, _analysisResult, progress, ct);
                // Remembered so that ValidateBtn_Click checks exactly this file.
                _lastExportPath = outPath;
                ValidateBtn.IsEnabled = true;
                SetStatus("导出成功");
                // Usage logging is fire-and-forget and is not awaited.
                _ = UsageLogService.RecordWordFormatExportAsync(Path.GetFileName(outPath));
                MessageBox.Show(
                    "格式化文档已导出！\n路径: " + outPath + "\n\n" +
                    "【注意】页码和页眉可能需要手动调整：\n" +
                    "1. 页眉：双击页眉区域 → 奇数页输入章标题，偶数页输入论文类型\n" +
                    "2. 页码：双击页脚 → 插入→页码→页面底端→居中\n" +
                    "3. 正文首页页码：光标放在正文首页 → 插入→页码→设置页码格式→起始页码=1\n" +
                    "4. 目录：右键点击目录 → 更新域→更新整个目录",
                    "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
                // UseShellExecute opens the .docx in the application the shell associates with
                // that file type.
                if (MessageBox.Show("是否立即打开？", "提示", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = outPath, UseShellExecute = true });
            }
            catch (OperationCanceledException) { if (ct.IsCancellationRequested) SetStatus("已取消"); else MessageBox.Show("导出超时", "超时", MessageBoxButton.OK, MessageBoxImage.Warning); }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); SetStatus("导出失败"); }
            finally { ExportProgressPanel.Visibility = Visibility.Collapsed; CancelBtn.Visibility = Visibility.Collapsed; ExportBtn.IsEnabled = true; AnalyzeBtn.IsEnabled = true; }
        }

        /// <summary>
        /// Checks the last exported file against the specification and the analysis. It runs the
        /// engine on a worker thread through Task.Run so the UI stays responsive.
        /// </summary>
        private async void ValidateBtn_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_lastExportPath) || _specification == null || _analysisResult == null)
            {
                MessageBox.Show("请先导出格式化文档", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!File.Exists(_lastExportPath))
            {
                MessageBox.Show("导出文件不存在，请重新导出", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ValidateBtn.IsEnabled = false;
            SetStatus("正在校验...");
            try
            {
                var violations = await Task.Run(() => PaperFormatEngine.ValidateFormat(
                    _lastExportPath, _specification, _analysisResult));

                if (violations.Count == 0)
                {
                    MessageBox.Show("格式校验通过，所有段落格式均符合规则要求",
                        "校验通过", MessageBoxButton.OK, MessageBoxImage.Information);
                    SetStatus("校验通过");
                }
                else
                {
                    // Only the first 20 violations are listed. With 27, the dialog shows 20 lines
                    // followed by "... 还有 7 处".
                    var preview = string.Join("\n", violations.Take(20).Select(v =>
                        $"段{v.ParagraphIndex}: {v.Field} 期望={v.Expected} 实际={v.Actual}"));
                    if (violations.Count > 20) preview += $"\n... 还有 {violations.Count - 20} 处";
                    MessageBox.Show($"发现 {violations.Count} 处格式不一致:\n\n{preview}",
                        "校验结果", MessageBoxButton.OK, MessageBoxImage.Warning);
                    SetStatus($"校验完成，{violations.Count} 处不一致");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("校验失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ValidateBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Cancels whichever operation currently owns the shared token source; that operation
        /// reports "已取消" when it observes the cancellation.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e) { _cts?.Cancel(); SetStatus("正在取消..."); }


        // ==================== 预览三 Tab ====================

        private void PopulateRuleGrid(PaperFormatSpecification spec)
        {
            // Rebuilds the rule rows from the specification's style map, skipping styles that have
            // no font name. It then appends one row for each font the parsing service reports as
            // missing. Appending the missing rows last gives the order AddRule_Click relies on.
            RuleRows.Clear();
            var map = spec.BuildStyleMap();
            foreach (var kv in map)
            {
                var style = kv.Value;
                if (string.IsNullOrEmpty(style.Font.FontName)) continue;
                RuleRows.Add(EditableRuleRow.FromStyle(kv.Key, style));
            }

            // 自动检测缺失字体
            var missingFonts = SpecificationParseService.DetectMissingFonts(spec);
            foreach (var (id, chinese, english) in missingFonts)
            {
                RuleRows.Add(EditableRuleRow.FromMissing(id, chinese, english));
            }

            // Counts the same styles that were added above.
            int styleCount = map.Count(kv => !string.IsNullOrEmpty(kv.Value.Font.FontName));
            RuleCountLabel.Text = $"样式: {styleCount} 条";
            MissingCountLabel.Text = missingFonts.Count > 0 ? $"⚠ 缺失: {missingFonts.Count} 条" : "";

            RulePlaceholder.Visibility = Visibility.Collapsed;
            RulePanel.Visibility = Visibility.Visible;
            // Index 1 is the rule tab.
            RightTabs.SelectedIndex = 1; // 显示规则 Tab
        }

        private void PopulateMarkdownTab(PaperFormatSpecification spec)
        {
            // Generates Markdown from the specification only when no description is stored. The
            // tab is then always returned to preview mode, and the edit box is overwritten with
            // the stored text.
            if (string.IsNullOrEmpty(_formatDescriptionMarkdown))
                _formatDescriptionMarkdown = SpecificationParseService.GenerateSpecMarkdown(spec);
            _isEditingMarkdown = false;
            MdEditBox.Text = _formatDescriptionMarkdown;
            MdEditBox.Visibility = Visibility.Collapsed;
            string html = ConvertMarkdownToHtml(_formatDescriptionMarkdown);
            MdBrowser.NavigateToString(html);
            MdBrowser.Visibility = Visibility.Visible;
            MdEditToggleBtn.Content = "✏️ 编辑";
            MdModeLabel.Text = "预览模式";
            MdPlaceholder.Visibility = Visibility.Collapsed;
            MdPanel.Visibility = Visibility.Visible;
        }

        private void MdEditToggle_Click(object sender, RoutedEventArgs e)
        {
            // Leaving edit mode saves the typed text and re-renders the HTML from it. Entering
            // edit mode copies the stored Markdown into the box.
            if (_isEditingMarkdown)
            {
                _formatDescriptionMarkdown = MdEditBox.Text;
                string html = ConvertMarkdownToHtml(_formatDescriptionMarkdown);
                MdBrowser.NavigateToString(html);
                MdEditBox.Visibility = Visibility.Collapsed;
                MdBrowser.Visibility = Visibility.Visible;
                MdEditToggleBtn.Content = "✏️ 编辑";
                MdModeLabel.Text = "预览模式";
                _isEditingMarkdown = false;
            }
            else
            {
                MdEditBox.Text = _formatDescriptionMarkdown;
                MdEditBox.Visibility = Visibility.Visible;
                MdBrowser.Visibility = Visibility.Collapsed;
                MdEditToggleBtn.Content = "👁 预览";
                MdModeLabel.Text = "编辑模式";
                _isEditingMarkdown = true;
            }
        }

        /// <summary>
        /// A small line-by-line converter for the subset used here: "#", "##" and "###" headings,
        /// "- " list items, pipe tables and paragraphs, with "**bold**" inside them. inTable and
        /// inList track open blocks; a blank line, a heading or any non-matching line closes them.
        /// Leading whitespace is trimmed first, so indentation never nests lists.
        /// </summary>
        private static string ConvertMarkdownToHtml(string md)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'/>");
            sb.AppendLine("<style>");
            sb.AppendLine("body{font-family:'Microsoft YaHei','Segoe UI',sans-serif;font-size:13.5px;color:#374151;line-height:1.7;padding:20px;margin:0;}");
            sb.AppendLine("h1{font-size:20px;color:#1F2937;border-bottom:2px solid #5B5FED;padding-bottom:6px;margin:16px 0 10px;}");
            sb.AppendLine("h2{font-size:16px;color:#1F2937;margin:14px 0 8px;}");
            sb.AppendLine("h3{font-size:14px;color:#1F2937;margin:12px 0 6px;}");
            sb.AppendLine("table{border-collapse:collapse;width:100%;margin:8px 0;font-size:12.5px;}");
            sb.AppendLine("th,td{border:1px solid #E4E7ED;padding:6px 10px;text-align:left;}");
            sb.AppendLine("th{background:#F7F8FA;font-weight:600;color:#555;}");
            sb.AppendLine("tr:nth-child(even){background:#FAFBFC;}");
            sb.AppendLine("ul{padding-left:20px;margin:6px 0;}");
            sb.AppendLine("li{margin:3px 0;}");
            sb.AppendLine("strong{color:#1F2937;}");
            sb.AppendLine(".warn{color:#DC2626;font-weight:bold;}");
            sb.AppendLine("</style></head><body>");

            // Splitting on both CRLF and LF leaves no stray carriage returns at line ends.
            var lines = md.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            bool inTable = false, inList = false;

            for (int i = 0; i < lines.Length; i++)
            {
                string raw = lines[i];
                string trimmed = raw.TrimStart();

                if (string.IsNullOrWhiteSpace(raw))
                {
                    if (inList) { sb.AppendLine("</ul>"); inList = false; }
                    if (inTable) { sb.AppendLine("</tbody></table>"); inTable = false; }
                    continue;
                }

                // Table separator rows such as "|---|---|" are empty once dashes, pipes and spaces
                // are removed, so they are dropped. A row like "| |" is dropped the same way.
                if (trimmed.StartsWith("|") && trimmed.Replace("-", "").Replace("|", "").Replace(" ", "").Length == 0)
                    continue;

                // A row counts only when the left-trimmed line both starts and ends with "|". The
                // first row of a table becomes the header and later rows become body cells.
                // Example: "| 字体 | 字号 |" loses its outer pipes and splits into two cells.
                if (trimmed.StartsWith("|") && trimmed.EndsWith("|"))
                {
                    var cells = trimmed.Trim('|').Split('|');
                    if (!inTable)
                    {
                        sb.AppendLine("<table><thead><tr>");
                        foreach (var c in cells)
                            sb.Append($"<th>{EscapeHtml(c.Trim())}</th>");
                        sb.AppendLine("</tr></thead><tbody>");
                        inTable = true;
                    }
                    else
                    {
                        sb.Append("<tr>");
                        foreach (var c in cells)
                            sb.Append($"<td>{InlineFormat(c.Trim())}</td>");
                        sb.AppendLine("</tr>");
                    }
                    continue;
                }
                else if (inTable)
                {
                    // Any other line ends an open table before it is handled below.
                    sb.AppendLine("</tbody></table>");
                    inTable = false;
                }

                // Headings close an open list; Substring drops the marker and its space.
                if (trimmed.StartsWith("### ")) { if (inList) { sb.AppendLine("</ul>"); inList = false; } sb.AppendLine($"<h3>{InlineFormat(trimmed.Substring(4))}</h3>"); continue; }
                if (trimmed.StartsWith("## "))  { if (inList) { sb.AppendLine("</ul>"); inList = false; } sb.AppendLine($"<h2>{InlineFormat(trimmed.Substring(3))}</h2>"); continue; }
                if (trimmed.StartsWith("# "))   { if (inList) { sb.AppendLine("</ul>"); inList = false; } sb.AppendLine($"<h1>{InlineFormat(trimmed.Substring(2))}</h1>"); continue; }

                if (trimmed.StartsWith("- "))
                {
                    // Consecutive "- " lines share one <ul>, which the first of them opens.
                    if (!inList) { sb.AppendLine("<ul>"); inList = true; }
                    sb.AppendLine($"<li>{InlineFormat(trimmed.Substring(2))}</li>");
                    continue;
                }

                if (inList) { sb.AppendLine("</ul>"); inList = false; }
                sb.AppendLine($"<p>{InlineFormat(trimmed)}</p>");
            }

            // Closes any blocks still open when the text ends without a blank line.
            if (inList) sb.AppendLine("</ul>");
            if (inTable) sb.AppendLine("</tbody></table>");
            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Escapes the text first, then wraps each "**…**" pair in &lt;strong&gt;. The lazy ".+?"
        /// pairs markers in order, so "**a** and **b**" yields two bold spans rather than one long
        /// one.
        /// </summary>
        private static string InlineFormat(string text)
            => System.Text.RegularExpressions.Regex.Replace(EscapeHtml(text), @"\*\*(.+?)\*\*", "<strong>$1</strong>");

        /// <summary>
        /// "&amp;" is replaced first so that the ampersands in "&amp;lt;" and "&amp;gt;" are not
        /// escaped again.
        /// </summary>
        private static string EscapeHtml(string text)
            => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        private void SyncRuleGridToSpec()
        {
            // Writes each grid row back into the specification through ApplyToSpec. Missing-font
            // rows the user left entirely unfilled are skipped, so they write no empty values.
            // This runs before analysis, export and JSON export.
            if (_specification == null) return;
            foreach (var row in RuleRows)
            {
                if (row.IsMissing && string.IsNullOrWhiteSpace(row.FontNameCN)
                    && string.IsNullOrWhiteSpace(row.FontNameEN)
                    && !row.FontSizePt.HasValue && string.IsNullOrWhiteSpace(row.FontSizeLabel))
                    continue; // 缺失行用户完全没填就跳过
                // 非缺失行和已被用户填写的缺失行都写回
                row.ApplyToSpec(_specification);
            }
        }

        // 用户在 DataGrid 中修改了字体后，自动取消缺失标记
        private void RuleGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding fires before the edited value is committed to the row, so the check
            // is posted at Background priority to run after the binding update. A missing row that
            // then has any font name or size filled in loses its missing flag.
            var item = e.Row.Item;
            if (item is EditableRuleRow row && row.IsMissing)
            {
                // 延迟检查，确保绑定已更新
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!string.IsNullOrWhiteSpace(row.FontNameCN) || !string.IsNullOrWhiteSpace(row.FontNameEN)
                        || row.FontSizePt.HasValue || !string.IsNullOrWhiteSpace(row.FontSizeLabel))
                    {
                        row.IsMissing = false;
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void AddRule_Click(object sender, RoutedEventArgs e)
        {
            // The style key is built from the current row count; with seven rows it is "custom_7".
            // The new row goes before the first missing row, or at the end if there is none, so
            // missing rows stay last; it is then selected and scrolled into view.
            var newRow = new EditableRuleRow
            {
                RuleName = "新规则",
                StyleKey = "custom_" + RuleRows.Count.ToString(),
                IsMissing = false
            };
            // 插到非缺失行的末尾（缺失行排在后面）
            int insertIdx = RuleRows.Count;
            for (int i = 0; i < RuleRows.Count; i++)
            {
                if (RuleRows[i].IsMissing) { insertIdx = i; break; }
            }
            RuleRows.Insert(insertIdx, newRow);
            RuleGrid.SelectedItem = newRow;
            RuleGrid.ScrollIntoView(newRow);
            int matched = RuleRows.Count(r => !r.IsMissing);
            RuleCountLabel.Text = $"规则: {matched} 条";
        }

        private void DeleteRule_Click(object sender, RoutedEventArgs e)
        {
            // Removes the selected row and recounts both labels. The specification itself changes
            // only at the next SyncRuleGridToSpec.
            if (RuleGrid.SelectedItem is EditableRuleRow row)
            {
                RuleRows.Remove(row);
                int matched = RuleRows.Count(r => !r.IsMissing);
                int missing = RuleRows.Count(r => r.IsMissing);
                RuleCountLabel.Text = $"规则: {matched} 条";
                MissingCountLabel.Text = missing > 0 ? $"⚠ 缺失: {missing} 条" : "";
            }
        }

        /// <summary>
        /// Builds the mapping rows from the analysis list and skips blank paragraphs. Table cells
        /// are buffered and emitted as one merged row when the next non-table paragraph arrives or
        /// the list ends. Example: three cells followed by a body paragraph give row 1 "[表格 3
        /// 个单元格]" and row 2 for the paragraph. Matched and unmatched are counted per paragraph, so
        /// the statistic shows 2 entries while its two counts sum to 4.
        /// </summary>
        private void PopulateMappingGrid(List<EnhancedParagraphAnalysis> analyses)
        {
            _cachedAnalyses = analyses;
            MappingRows.Clear();
            int displayIndex = 1;
            int matchedCount = 0;
            int unmatchedCount = 0;

            // 将连续的表格单元格段落分组合并
            var tableCells = new List<(EnhancedParagraphAnalysis Analysis, string Preview, string FullText, string SourceDesc, bool IsUnmatched)>();

            foreach (var a in analyses)
            {
                if (string.IsNullOrWhiteSpace(a.Text)) continue;

                bool isUnmatched = a.Source == MappingSource.Unmatched;
                if (isUnmatched) unmatchedCount++; else matchedCount++;

                // The labels are Chinese; GetAvailableRules and GenerateTextPreview receive them
                // later, and an unknown context becomes an empty string.
                string ctx = a.SectionContext switch
                {
                    PaperSectionContext.Cover => "封面",
                    PaperSectionContext.AbstractChinese => "中文摘要",
                    PaperSectionContext.AbstractEnglish => "英文摘要",
                    PaperSectionContext.TableOfContents => "目录",
                    PaperSectionContext.Body => "正文",
                    PaperSectionContext.References => "参考文献",
                    PaperSectionContext.Acknowledgment => "致谢",
                    PaperSectionContext.Appendix => "附录",
                    PaperSectionContext.Declaration => "声明",
                    _ => ""
                };
                string sourceDesc = a.Source switch
                {
                    MappingSource.DirectId => "内容匹配",
                    MappingSource.NameMatch => "语义匹配",
                    MappingSource.Heuristic => "规则推断",
                    MappingSource.AI => "AI识别",
                    _ => "未匹配"
                };
                // GenerateTextPreview shortens the preview and receives the Chinese section label.
                string preview = GenerateTextPreview(a.Text, ctx);
                string ruleName = a.MappedRuleName ?? "(未匹配)";

                // 判断是否为表格单元格（附录或特征判定）
                bool isTableCell = a.IsInsideTable
                                  || ruleName.Contains("表格")
                                  || ruleName.Contains("表头")
                                  || (ctx == "附录" && (a.Text.Contains("mg") || a.Text.Contains("μg")
                                      || a.Text.Contains("COD") || a.Text.Contains("NH") || a.Text.Contains("TP") || a.Text.Contains("TN")));

                // A paragraph counts as a table cell when the analysis marks it as inside a table,
                // or its rule name contains 表格 or 表头. An appendix paragraph also counts when it
                // contains one of the listed substrings, such as "mg" or "COD".
                if (isTableCell && !string.IsNullOrWhiteSpace(a.Text))
                {
                    tableCells.Add((a, preview, a.Text, sourceDesc, isUnmatched));
                    continue; // 先暂存，不立即加入列表
                }

                // 如果暂存池有数据，先生成合并行
                if (tableCells.Count > 0)
                {
                    // The merged row takes the current paragraph's section unless its first cell
                    // lies in the appendix. It carries the first cell's analysis, so a rule edit
                    // on this row changes only that cell.
                    string mergedPreview = GenerateMergedTablePreview(tableCells);
                    var first = tableCells[0];
                    MappingRows.Add(new MappingRowItem
                    {
                        Index = displayIndex++,
                        TextPreview = mergedPreview,
                        FullText = $"[表格 {tableCells.Count} 个单元格]",
                        SectionContext = first.Analysis.SectionContext == PaperSectionContext.Appendix ? "附录" : ctx,
                        MappedRuleName = "表格",
                        SourceDesc = "表格合并",
                        IsUnmatched = first.IsUnmatched,
                        IsMergedCell = false,
                        MergedCount = tableCells.Count,
                        Analysis = first.Analysis
                    });
                    tableCells.Clear();
                }

                MappingRows.Add(new MappingRowItem
                {
                    Index = displayIndex++,
                    TextPreview = preview,
                    FullText = a.Text,
                    SectionContext = ctx,
                    MappedRuleName = ruleName,
                    SourceDesc = sourceDesc,
                    IsUnmatched = isUnmatched,
                    IsMergedCell = false,
                    MergedCount = 0,
                    Analysis = a
                });
            }

            // 刷新末尾残留的表格数据
            if (tableCells.Count > 0)
            {
                // A trailing table has no following paragraph to take its section from, so it gets
                // 正文 unless its first cell lies in the appendix.
                string mergedPreview = GenerateMergedTablePreview(tableCells);
                var first = tableCells[0];
                MappingRows.Add(new MappingRowItem
                {
                    Index = displayIndex++,
                    TextPreview = mergedPreview,
                    FullText = $"[表格 {tableCells.Count} 个单元格]",
                    SectionContext = first.Analysis.SectionContext == PaperSectionContext.Appendix ? "附录" : "正文",
                    MappedRuleName = "表格",
                    SourceDesc = "表格合并",
                    IsUnmatched = first.IsUnmatched,
                    IsMergedCell = false,
                    MergedCount = tableCells.Count,
                    Analysis = first.Analysis
                });
            }

            // displayIndex - 1 is the number of rows actually shown.
            MappingStatLabel.Text = $"共 {displayIndex - 1} 个条目 | 已匹配 {matchedCount} | 未匹配 {unmatchedCount}";
            MappingPlaceholder.Visibility = Visibility.Collapsed;
            MappingPanel.Visibility = Visibility.Visible;
            BuildTocTreeView();
        }

        /// <summary>生成合并表格的预览文本 — 将多个单元格文本用 | 连接</summary>
        private string GenerateMergedTablePreview(List<(EnhancedParagraphAnalysis Analysis, string Preview, string FullText, string SourceDesc, bool IsUnmatched)> cells)
        {
            // Joins up to three cell previews with " | ". One cell gives its own preview, three
            // cells give "a | b | c (共3个)", and five cells give "a | b | c | … 共5个".
            if (cells.Count == 0) return "(空)";
            if (cells.Count == 1) return cells[0].Preview;

            // 取前3个单元格文本拼接
            var parts = cells.Take(3).Select(c => c.Preview).ToList();
            string preview = string.Join(" | ", parts);
            if (cells.Count > 3) preview += $" | … 共{cells.Count}个";
            else preview += $" (共{cells.Count}个)";
            return preview;
        }

        // ==================== 编辑识别规则 ====================

        private void EditRule_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext identifies which mapping row it belongs to.
            if (sender is Button btn && btn.DataContext is MappingRowItem item)
                ShowEditRuleDialog(item);
        }

        private void MappingGrid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (MappingGrid.SelectedItem is MappingRowItem item)
                ShowEditRuleDialog(item);
        }

        private void ShowEditRuleDialog(MappingRowItem item)
        {
            // Builds a modal dialog in code. It shows the paragraph text, its section and its
            // current rule, plus a combo box of the rules offered for that section.
            var availableRules = GetAvailableRules(item.SectionContext);

            var dialog = new Window
            {
                Title = "修改匹配规则",
                Width = 400,
                Height = 300,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(255, 255, 255))
            };

            var panel = new StackPanel { Margin = new Thickness(16) };

            // 段落内容预览
            panel.Children.Add(new TextBlock
            {
                Text = "段落内容：",
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 4)
            });
            // For a merged table row this shows the "[表格 N 个单元格]" text, since that is what
            // FullText holds.
            panel.Children.Add(new TextBox
            {
                Text = item.FullText,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 60,
                Margin = new Thickness(0, 0, 0, 12),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            });

            // 区块
            panel.Children.Add(new TextBlock
            {
                Text = "当前区块: " + item.SectionContext,
                Margin = new Thickness(0, 0, 0, 4)
            });

            // 规则
            panel.Children.Add(new TextBlock
            {
                Text = "当前规则: " + item.MappedRuleName,
                Margin = new Thickness(0, 0, 0, 12)
            });

            // 可选规则
            panel.Children.Add(new TextBlock
            {
                Text = "选择新规则：",
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 4)
            });
            // SelectedItem matches by string equality, so a current rule that is not in the list
            // leaves the combo box without a selection.
            var ruleCombo = new ComboBox
            {
                ItemsSource = availableRules,
                SelectedItem = item.MappedRuleName,
                Height = 28,
                Margin = new Thickness(0, 0, 0, 16)
            };
            panel.Children.Add(ruleCombo);

            // 按钮
            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var okBtn = new Button
            {
                Content = "确定",
                Width = 80,
                Height = 30,
                Background = new SolidColorBrush(Color.FromRgb(91, 91, 237)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 0, 8, 0)
            };
            var cancelBtn = new Button
            {
                Content = "取消",
                Width = 80,
                Height = 30,
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(204, 204, 204))
            };

            // On OK with a different rule, both the display row and its analysis get the new name.
            // The style key changes only when the name has a reverse mapping; otherwise the
            // previous key stays.
            okBtn.Click += (s, args) =>
            {
                var selected = ruleCombo.SelectedItem as string;
                if (selected != null && selected != item.MappedRuleName)
                {
                    item.MappedRuleName = selected;
                    // 尝试推断 StyleKey（用于后续格式化导出）
                    if (item.Analysis != null)
                    {
                        item.Analysis.MappedRuleName = selected;
                        // 将中文显示名映射回 styleKey
                        string newStyleKey = FindStyleKeyByDisplayName(selected);
                        if (newStyleKey != null)
                            item.Analysis.MappedStyleKey = newStyleKey;
                    }
                    // 刷新列表项显示
                    int idx = MappingRows.IndexOf(item);
                    if (idx >= 0)
                    {
                        MappingRows.RemoveAt(idx);
                        MappingRows.Insert(idx, item);
                    }
                    // The tree depends on MappedStyleKey, which may just have changed.
                    // item.Analysis is one of the objects in _cachedAnalyses, so the rebuild sees
                    // the change.
                    BuildTocTreeView();
                }
                // DialogResult is set whether or not anything changed; the value ShowDialog
                // returns is not read.
                dialog.DialogResult = true;
                dialog.Close();
            };
            cancelBtn.Click += (s, args) => { dialog.DialogResult = false; dialog.Close(); };

            btnPanel.Children.Add(okBtn);
            btnPanel.Children.Add(cancelBtn);
            panel.Children.Add(btnPanel);

            dialog.Content = panel;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Accepts both the English enum names and the Chinese labels that PopulateMappingGrid
        /// actually passes. An empty or unknown section gets a general list of body, heading and
        /// caption rules.
        /// </summary>
        private List<string> GetAvailableRules(string sectionContext)
        {
            var rules = new List<string>();
            switch (sectionContext)
            {
                case "Cover":
                case "封面":
                    rules.AddRange(new[] { "封面论文类型", "封面标题", "封面信息" });
                    break;
                case "AbstractChinese":
                case "中文摘要":
                    rules.AddRange(new[] { "中文摘要标题", "中文摘要正文", "关键词条标签", "关键词内容" });
                    break;
                case "AbstractEnglish":
                case "英文摘要":
                    rules.AddRange(new[] { "英文摘要标题", "英文摘要正文", "关键词条标签", "关键词内容" });
                    break;
                case "Body":
                case "正文":
                    rules.AddRange(new[] { "一级标题", "二级标题", "三级标题", "四级标题",
                        "正文", "图注", "表注", "表头", "表格正文", "公式" });
                    break;
                case "References":
                case "参考文献":
                    rules.AddRange(new[] { "参考文献标题", "参考文献条目" });
                    break;
                case "Acknowledgment":
                case "致谢":
                    rules.AddRange(new[] { "致谢标题", "致谢正文" });
                    break;
                case "Appendix":
                case "附录":
                    rules.AddRange(new[] { "附录标题", "附录正文" });
                    break;
                default:
                    rules.AddRange(new[] { "正文", "一级标题", "二级标题", "三级标题", "图注", "表注" });
                    break;
            }
            return rules;
        }

        private string FindStyleKeyByDisplayName(string displayName)
        {
            // 规则中文显示名 → styleKey 的反向映射
            var reverseMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "封面论文类型", "cover_type" },
                { "封面标题", "cover_title" },
                { "封面信息", "cover_info" },
                { "中文摘要标题", "abstract_title_cn" },
                { "中文摘要正文", "abstract_body_cn" },
                { "英文摘要标题", "abstract_title_en" },
                { "英文摘要正文", "abstract_body_en" },
                { "关键词条标签", "keyword_label" },
                { "关键词内容", "keyword_content" },
                { "一级标题", "heading1" },
                { "二级标题", "heading2" },
                { "三级标题", "heading3" },
                { "四级标题", "heading4" },
                { "五级标题", "heading5" },
                { "正文", "body_text" },
                { "图注", "figure_caption" },
                { "表注", "table_caption" },
                { "表头", "table_header" },
                { "表格正文", "table_body" },
                { "公式", "equation" },
                { "参考文献标题", "ref_title" },
                { "参考文献条目", "ref_item" },
                { "致谢标题", "acknowledgment_title" },
                { "致谢正文", "acknowledgement" },
                { "附录标题", "appendix_title" },
                { "附录正文", "appendix_body" },
            };
            return reverseMap.TryGetValue(displayName, out var key) ? key : null;
        }

        /// <summary>
        /// 识别规则预览 — 根据段落内容特征精简显示
        /// 附录段落智能识别：表格标题保留、表格内容取前N字、编号取简写
        /// </summary>
        private string GenerateTextPreview(string text, string sectionContext)
        {
            // Has three tiers: a table-style branch, a numbered-paragraph branch and a general
            // cut. The table-style branch is entered for appendix text and for any text containing
            // 表, mg or μg. A text that branch does not shorten falls through to the later checks.
            if (string.IsNullOrEmpty(text)) return "(空)";

            // 附录区域：追加智能精简
            if (sectionContext == "Appendix" || sectionContext == "附录" || text.Contains("表") || text.Contains("mg/L") || text.Contains("mg") || text.Contains("μg"))
            {
                // 表格标题保持完整
                if (text.StartsWith("表") && (text.Contains("-") || text.Contains("表") && text.Length < 60)
                    && System.Text.RegularExpressions.Regex.IsMatch(text, @"^表\d+[--]\d*\s"))
                    return text;

                // 表格内容/单元格：取前20字+…
                if (text.Length > 25)
                {
                    // 如果是表格行，取第一个数据项作为缩略
                    if (text.StartsWith("表"))
                    {
                        // For a long text starting with 表 that was not kept whole as a title, the
                        // leading run up to the first whitespace is kept; "表3数据汇总 …" becomes
                        // "表3数据汇总…".
                        var tableMatch = System.Text.RegularExpressions.Regex.Match(text, @"^[表图][^\s]+");
                        if (tableMatch.Success) return tableMatch.Value + "…";
                    }
                    // Otherwise, a text over 25 characters in this branch becomes its first 20
                    // characters plus "…". Texts of 25 or fewer continue to the checks below.
                    return text.Substring(0, 20) + "…";
                }
            }

            // 编号段落：精简后缀
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d+"))
            {
                // Texts starting with a digit stay whole up to 30 characters. Longer ones become
                // the first 25 characters plus "…", so a 40-character "1.2 …" heading shows 25.
                if (text.Length <= 30) return text;
                return text.Substring(0, 25) + "…";
            }

            // 通用：取前45字
            if (text.Length > 50) return text.Substring(0, 45) + "…";
            // Texts of 50 characters or fewer are shown whole; longer ones were cut to 45
            // characters just above.
            return text;
        }
        // ==================== 目录树构建 ====================

        private void BuildTocTreeView()
        {
            // Rebuilds the heading tree from _cachedAnalyses. Levels come from MappedStyleKey:
            // heading1 to heading5 give their number, and the reference, abstract, acknowledgment
            // and appendix titles count as level 1. Each node's Tag holds the paragraph index used
            // to find its mapping row when the node is selected.
            TocTreeView.Items.Clear();
            if (_cachedAnalyses == null || _cachedAnalyses.Count == 0) return;

            // 提取所有标题级别段落（Heading1-5）
            var headings = new List<(EnhancedParagraphAnalysis Analysis, int Level, string Text)>();
            foreach (var a in _cachedAnalyses)
            {
                // The trimmed text serves both as the blank filter and as the node header.
                string text = a.Text.Trim();
                if (string.IsNullOrEmpty(text)) continue;

                // 根据 MappedStyleKey 判断级别
                int? level = a.MappedStyleKey switch
                {
                    "heading1" => 1, "heading2" => 2, "heading3" => 3, "heading4" => 4, "heading5" => 5,
                    "ref_title" or "abstract_title_cn" or "abstract_title_en"
                        or "acknowledgment_title" or "appendix_title" => 1,
                    _ => null
                };
                if (level == null) continue;

                headings.Add((a, level.Value, text));
            }

            // 按层级构建树
            TreeViewItem? lastLevel1 = null;
            // These hold the latest node at each depth. lastLevelNum is the depth of the last node
            // placed and keeps a heading from attaching to a parent left over from an earlier
            // section.
            TreeViewItem? lastLevel2 = null;
            TreeViewItem? lastLevel3 = null;
            int lastLevelNum = 0;

            foreach (var (analysis, level, text) in headings)
            {
                // Font size shrinks from 13 to 11 with depth and the first two levels are
                // semi-bold. The margin adds 16 units per level on top of the tree's own nesting.
                var item = new TreeViewItem
                {
                    Header = text,
                    Tag = analysis.ParagraphIndex,
                    FontSize = level == 1 ? 13 : (level == 2 ? 12 : 11),
                    FontWeight = level <= 2 ? FontWeights.SemiBold : FontWeights.Normal,
                    Margin = new Thickness((level - 1) * 16, 2, 0, 2)
                };

                // A level-1 node is also stored as the latest level-2 and level-3 node. Resetting
                // lastLevelNum to 1 keeps a following level-3 or level-4 heading out of the tree
                // until a level-2 or level-3 heading appears.
                if (level == 1)
                {
                    TocTreeView.Items.Add(item);
                    lastLevel1 = item;
                    lastLevel2 = item;
                    lastLevel3 = item;
                    lastLevelNum = 1;
                }
                else if (level == 2 && lastLevel1 != null)
                {
                    lastLevel1.Items.Add(item);
                    lastLevel2 = item;
                    lastLevelNum = 2;
                }
                else if (level == 3 && lastLevel2 != null && lastLevelNum >= 2)
                {
                    // A level-3 heading attaches only when the last placed node was level 2 or
                    // deeper; right after a level-1 heading it is left out of the tree.
                    var parent = lastLevel2;
                    if (parent != null)
                    {
                        parent.Items.Add(item);
                        lastLevel3 = item;
                        lastLevelNum = 3;
                    }
                }
                else if (level == 4 && lastLevel3 != null && lastLevelNum >= 3)
                {
                    // Level 4 needs a level-3 or deeper predecessor. Level-5 headings match no
                    // branch, so they are collected but never placed in the tree.
                    var parent = lastLevel3;
                    if (parent != null)
                    {
                        parent.Items.Add(item);
                        lastLevelNum = 4;
                    }
                }
            }

            // 展开全部节点
            foreach (var item in TocTreeView.Items)
            {
                ((TreeViewItem)item).IsExpanded = true;
            }
        }

        /// <summary>向上查找指定级别的父节点</summary>
        private TreeViewItem? FindParentByLevel(TreeViewItem currentItem, int targetLevel)
        {
            var item = currentItem;
            int steps = 1;
            while (item.Parent is TreeViewItem parent)
            {
                steps++;
                if (steps == targetLevel) return parent;
                item = parent;
            }
            return null;
        }

        private void TocTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Selects and scrolls to the first mapping row whose analysis has the node's paragraph
            // index. IsHighlighted is set, then cleared by a Background-priority callback, so the
            // highlight lasts only until the dispatcher reaches queued background work.
            if (e.NewValue is TreeViewItem item && item.Tag is int paraIndex)
            {
                foreach (var row in MappingRows)
                {
                    if (row.Analysis?.ParagraphIndex == paraIndex)
                    {
                        MappingGrid.SelectedItem = row;
                        MappingGrid.ScrollIntoView(row);
                        row.IsHighlighted = true;
                        Dispatcher.BeginInvoke(new Action(() => row.IsHighlighted = false),
                            System.Windows.Threading.DispatcherPriority.Background);
                        break;
                    }
                }
            }
        }
    }
}
