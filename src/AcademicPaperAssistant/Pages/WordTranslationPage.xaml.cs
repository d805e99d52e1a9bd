/*
 * Loads a .docx file, extracts its paragraphs on a worker thread, and lists the non-blank ones
 * with a style label and character count. It then translates those paragraphs with at most three
 * requests running at once, updating each row and a progress bar, and it can be cancelled. Finally
 * it exports the translations into a new document. _parsedParagraphs holds every extracted
 * paragraph, including blank ones, and is shared by all three steps: translation and export write
 * TranslatedText back into it. The buttons enforce the order load, then parse, then translate,
 * then export.
 */
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using Microsoft.Win32;

namespace AcademicPaperAssistant
{
	// ==================== 数据展示类 ====================
	public class ParsedParagraphItem : INotifyPropertyChanged
	{
		/// <summary>
		/// One row of the parse list. Values are assigned only when ParseDoc_Click creates the row,
		/// and none of these setters raises PropertyChanged.
		/// </summary>
		public int Index { get; set; }
		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		public string StyleDisplay { get; set; } = "正文";
		public string PreviewText { get; set; } = string.Empty;
		public string WordCount { get; set; } = "0字";
		public Brush RowBackground { get; set; } = Brushes.White;
	}

	/// <summary>
	/// One row of the translation list for a non-blank paragraph. TranslatedText and StatusText
	/// raise change notifications, so rows update while the parallel translation runs.
	/// </summary>
	public class TranslationPairItem : INotifyPropertyChanged
	{
		public int Index { get; set; }
		public string OriginalText { get; set; } = string.Empty;

		private string _translatedText = string.Empty;
		public string TranslatedText
		{
			get => _translatedText;
			set { _translatedText = value; OnPropertyChanged(nameof(TranslatedText)); }
		}

		private string _statusText = "等待";
		public string StatusText
		{
			get => _statusText;
			// The badge brushes are computed from _statusText, so they are notified here as well.
			set { _statusText = value; OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(StatusBadgeBg)); OnPropertyChanged(nameof(StatusBadgeFg)); }
		}

		public Brush RowBackground { get; set; } = Brushes.White;

		/// <summary>
		/// A new brush is built on every read. Only exact status strings get a colour, and any
		/// other status, such as "等待" or "已取消", falls to the grey default.
		/// </summary>
		public Brush StatusBadgeBg => _statusText switch
		{
			"完成" => new SolidColorBrush(Color.FromRgb(240, 249, 235)),
			"翻译中" => new SolidColorBrush(Color.FromRgb(236, 245, 255)),
			"失败" => new SolidColorBrush(Color.FromRgb(255, 240, 240)),
			"已修改" => new SolidColorBrush(Color.FromRgb(255, 246, 230)),
			_ => new SolidColorBrush(Color.FromRgb(244, 244, 245))
		};
		public Brush StatusBadgeFg => _statusText switch
		{
			"完成" => new SolidColorBrush(Color.FromRgb(103, 194, 58)),
			"翻译中" => new SolidColorBrush(Color.FromRgb(64, 158, 255)),
			"失败" => new SolidColorBrush(Color.FromRgb(245, 108, 108)),
			"已修改" => new SolidColorBrush(Color.FromRgb(230, 162, 60)),
			_ => new SolidColorBrush(Color.FromRgb(144, 147, 153))
		};
		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}

	// ==================== 页面主类 ====================
	public partial class WordTranslationPage : UserControl
	{
		// --- 状态 ---
		private readonly ObservableCollection<ParsedParagraphItem> _parseItems = new();
		/// <summary>
		/// Rows follow the order of the non-blank entries in _parsedParagraphs, so a row's position
		/// serves as its key into indexMap.
		/// </summary>
		private readonly ObservableCollection<TranslationPairItem> _pairItems = new();

		/// <summary>
		/// Set only while a translation runs. It is created in StartTranslate_Click and disposed in
		/// its finally block.
		/// </summary>
		private CancellationTokenSource _cts;
		private string _outputDirectory;
		/// <summary>
		/// Null until the first successful parse. It keeps blank paragraphs, so its indices differ
		/// from row indices.
		/// </summary>
		private List<ParagraphFormatInfo> _parsedParagraphs;

		// --- 构造 ---
		public WordTranslationPage()
		{
			InitializeComponent();
			ParsedParagraphsList.ItemsSource = _parseItems;
			TranslationPairsList.ItemsSource = _pairItems;
			Loaded += OnLoaded;
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
		}

		// ========== 无 VM 事件处理 ==========

		private void Tab_Checked(object sender, RoutedEventArgs e)
		{
			// Guards against Checked firing before the named panels are assigned, such as during
			// InitializeComponent.
			if (ParsePanel == null) return;
			// Only a Tag of "Translate" shows the translate panel. Any other tag, or a sender that
			// is not a RadioButton, shows the parse panel.
			bool isTranslate = (sender as RadioButton)?.Tag?.ToString() == "Translate";
			ParsePanel.Visibility = isTranslate ? Visibility.Collapsed : Visibility.Visible;
			TranslatePanel.Visibility = isTranslate ? Visibility.Visible : Visibility.Collapsed;
		}

		private void BackToHome_Click(object sender, RoutedEventArgs e)
		{
			var window = Window.GetWindow(this);
			Services.WindowManager.GoBack(this);
		}

		// --- 文件选择 ---
		private void DropZone_DragOver(object sender, DragEventArgs e)
		{
			e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
			e.Handled = true;
		}

		private void DropZone_Drop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				var files = (string[])e.Data.GetData(DataFormats.FileDrop);
				// Only the first .docx among the dropped files is used, and the rest are ignored.
				var docFile = Array.Find(files, f => f.EndsWith(".docx", StringComparison.OrdinalIgnoreCase));
				if (docFile != null) LoadFile(docFile);
				else MessageBox.Show("请选择 .docx 格式的 Word 文档", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		private void DropZone_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => SelectFile_Click(sender, e);

		private void SelectFile_Click(object sender, RoutedEventArgs e)
		{
			var dialog = new OpenFileDialog { Filter = "Word 文档 (*.docx)|*.docx|所有文件 (*.*)|*.*", Title = "选择要翻译的 Word 文档" };
			if (dialog.ShowDialog() != true) return;
			LoadFile(dialog.FileName);
		}

		private void LoadFile(string path)
		{
			FilePathBox.Text = path;
			var fileName = System.IO.Path.GetFileName(path);
			DocStatusBadge.Text = fileName;
			FileNameText.Text = $"📄 {fileName}";
			FileInfoArea.Visibility = Visibility.Visible;
			// Choosing a file clears earlier results and disables translate and export until the
			// file is parsed again.
			ParseDocBtn.IsEnabled = true; StartTranslateBtn.IsEnabled = false; ExportBtn.IsEnabled = false;
			_parseItems.Clear(); _pairItems.Clear();
			ParseEmptyHint.Visibility = Visibility.Visible; TranslateEmptyHint.Visibility = Visibility.Visible;
			ParagraphCountText.Text = ""; ProgressTitle.Text = "文件已选择，点击\"解析文档\"开始";
		}

		// --- 解析 ---
		private async void ParseDoc_Click(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrWhiteSpace(FilePathBox.Text) || !System.IO.File.Exists(FilePathBox.Text))
			{
				MessageBox.Show("请先选择有效的 Word 文档", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return;
			}
			ParseDocBtn.IsEnabled = false; ProgressTitle.Text = "正在解析文档...";
			SetProgress(0, "");

			try
			{
				// The path is read into a local on the UI thread because the worker thread cannot
				// read the TextBox.
				string filePath = FilePathBox.Text;
				var paragraphs = await Task.Run(() => WordTranslationService.ExtractParagraphsOnly(filePath));
				_parsedParagraphs = paragraphs;
				_parseItems.Clear();

				// num starts at 1, so num % 2 gives the grey brush to rows 1, 3, 5 and white to
				// rows 2, 4.
				var brushes = new SolidColorBrush[] { new(Colors.White), new(Color.FromRgb(250, 251, 252)) };
				int num = 1;
				for (int i = 0; i < _parsedParagraphs.Count; i++)
				{
					var para = _parsedParagraphs[i];
					// Blank paragraphs get no row. For example, five paragraphs with two blank
					// leave num at 4 and report 3 paragraphs.
					if (string.IsNullOrWhiteSpace(para.Text)) continue;
					_parseItems.Add(new ParsedParagraphItem
					{
						Index = num,
						StyleDisplay = FormatStyleName(para.StyleId ?? para.StyleName ?? "Normal"),
						PreviewText = para.Text.Length > 200 ? para.Text.Substring(0, 200) + "…" : para.Text,
						WordCount = $"{para.Text.Length}字",
						RowBackground = brushes[num % 2]
					});
					num++;
				}

				ParseEmptyHint.Visibility = Visibility.Collapsed;
				ParagraphCountText.Text = $"共 {num - 1} 个有效段落";
				ProgressTitle.Text = $"解析完成，共 {num - 1} 段";
				StartTranslateBtn.IsEnabled = true;
				// Checking the radio button switches panels through Tab_Checked.
				TabParse.IsChecked = true;
			}
			catch (Exception ex) { MessageBox.Show($"解析失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error); ProgressTitle.Text = "解析失败"; }
			finally { ParseDocBtn.IsEnabled = true; }
		}

		// --- 翻译 ---
		private async void StartTranslate_Click(object sender, RoutedEventArgs e)
		{
			if (_parsedParagraphs == null || _parsedParagraphs.Count == 0)
			{
				MessageBox.Show("请先解析文档", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return;
			}

			// 功能权限检查
			if (!AccessControlHelper.Check(FeatureKey.WordTranslation)) return;

			string targetLang = GetSelectedLanguage();
			var result = MessageBox.Show(
				$"目标语言：{targetLang}\n将逐段发送至 DeepSeek AI 翻译，按 Token 消耗积分。\n\n确认开始？",
				"确认翻译", MessageBoxButton.YesNo, MessageBoxImage.Question);
			if (result != MessageBoxResult.Yes) return;

			_cts = new CancellationTokenSource();
			var ct = _cts.Token;

			string filePath = FilePathBox.Text;
			try
			{
				// The folder is created next to the source file. If that fails, the value is set
				// to null and translation continues.
				_outputDirectory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filePath), "TranslatedDocuments");
				System.IO.Directory.CreateDirectory(_outputDirectory);
			}
			catch (Exception) { _outputDirectory = null; }

			_pairItems.Clear();
			var brushes = new SolidColorBrush[] { new(Colors.White), new(Color.FromRgb(250, 251, 252)) };
			int num = 1;
			// indexMap[k] is the _parsedParagraphs index of the k-th row. For example, paragraphs
			// [A, "", B] give [0, 2].
			var indexMap = new List<int>();
			for (int i = 0; i < _parsedParagraphs.Count; i++)
			{
				if (string.IsNullOrWhiteSpace(_parsedParagraphs[i].Text)) continue;
				_pairItems.Add(new TranslationPairItem
				{
					Index = num,
					OriginalText = _parsedParagraphs[i].Text,
					TranslatedText = "",
					StatusText = "等待",
					RowBackground = brushes[num % 2]
				});
				indexMap.Add(i);
				num++;
			}

			TranslateEmptyHint.Visibility = Visibility.Collapsed;
			TabTranslate.IsChecked = true;
			StartTranslateBtn.IsEnabled = false;
			ParseDocBtn.IsEnabled = false;
			CancelBtn.IsEnabled = true;
			ExportBtn.IsEnabled = false;

			try
			{
				int total = _pairItems.Count;
				int completed = 0, failed = 0;

				// Limits the number of paragraph requests in flight to three.
				var semaphore = new SemaphoreSlim(3);
				// ToArray starts every task at once, and each one waits for a semaphore slot. pi
				// is the row position used with indexMap.
				var tasks = _pairItems.Select(async (pair, pi) =>
				{
					// A cancellation here throws before the try block, so the finally block
					// neither releases a slot that was never taken nor counts the row.
					await semaphore.WaitAsync(ct);
					try
					{
						// Catches a cancellation that arrived while this task was waiting for its
						// slot.
						ct.ThrowIfCancellationRequested();
						pair.StatusText = "翻译中";

						var translation = await Task.Run(() =>
							WordTranslationService.TranslateSingleParagraphAsync(pair.OriginalText, targetLang, ct), ct);

						if (translation.Success)
						{
							pair.TranslatedText = translation.TranslatedText;
							pair.StatusText = "完成";
							// Only successful text is written back here. Failures reach the source
							// paragraph later through SyncEditsToSource.
							_parsedParagraphs[indexMap[pi]].TranslatedText = translation.TranslatedText;
						}
						else
						{
							pair.StatusText = "失败";
							// The error message becomes the row's translated text, so syncing and
							// export treat it like a translation.
							pair.TranslatedText = $"[翻译失败: {translation.ErrorMessage}]";
							Interlocked.Increment(ref failed);
						}
					}
					catch (OperationCanceledException) { throw; }
					finally
					{
						semaphore.Release();
						// Successes and failures both count toward progress. For example, 7 of 20
						// done gives 7*100/20 = 35. total is never zero here, because tasks exist
						// only when there is at least one row.
						int done = Interlocked.Increment(ref completed);
						// Dispatcher.Invoke puts the progress update on the UI thread, whichever
						// thread the continuation runs on.
						Dispatcher.Invoke(() =>
						{
							SetProgress(done * 100 / total, $"{done}/{total}");
							ProgressTitle.Text = $"正在翻译... {done}/{total}";
						});
					}
				}).ToArray();

				// If any task was cancelled, WhenAll throws OperationCanceledException, which the
				// handler below catches.
				await Task.WhenAll(tasks);
				SetProgress(100, $"{total}/{total}");
				ProgressTitle.Text = failed > 0 ? $"翻译完成（{failed}段失败）" : "翻译完成！";
				ExportBtn.IsEnabled = true;
				// Copies every row's text, including failure messages, into the matching source
				// paragraphs.
				SyncEditsToSource(indexMap);
			}
			catch (OperationCanceledException)
			{
				ProgressTitle.Text = "已取消";
				// Finished and failed rows keep their results. Export stays disabled after a
				// cancel.
				foreach (var pair in _pairItems) if (pair.StatusText == "等待" || pair.StatusText == "翻译中") pair.StatusText = "已取消";
			}
			catch (Exception ex)
			{
				ProgressTitle.Text = "翻译出错";
				MessageBox.Show($"翻译过程出错：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				StartTranslateBtn.IsEnabled = true;
				ParseDocBtn.IsEnabled = true;
				CancelBtn.IsEnabled = false;
				_cts?.Dispose(); _cts = null;
				await Task.CompletedTask;
			}
		}

		private void CancelTranslate_Click(object sender, RoutedEventArgs e)
		{
			// The token reaches both the semaphore waits and each TranslateSingleParagraphAsync
			// call.
			_cts?.Cancel();
			CancelBtn.IsEnabled = false;
		}

		// --- 导出 ---
		private async void ExportDoc_Click(object sender, RoutedEventArgs e)
		{
			// Only a null list is rejected. The export button's enabled state is what otherwise
			// keeps export behind translation.
			if (_parsedParagraphs == null)
			{
				MessageBox.Show("请先完成翻译", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return;
			}

			var saveDialog = new SaveFileDialog
			{
				Filter = "Word 文档 (*.docx)|*.docx",
				FileName = $"[翻译]_{System.IO.Path.GetFileNameWithoutExtension(FilePathBox.Text)}_{DateTime.Now:yyyyMMdd_HHmmss}.docx",
				Title = "保存翻译文档"
			};
			if (saveDialog.ShowDialog() != true) return;
			string outputPath = saveDialog.FileName;

			// Walks the paragraphs with the same blank-skipping rule used to build the rows, so
			// the k-th non-blank paragraph takes the k-th row's text. The idx bound stops the
			// copying if there are fewer rows than non-blank paragraphs.
			int idx = 0;
			for (int i = 0; i < _parsedParagraphs.Count; i++)
			{
				if (!string.IsNullOrWhiteSpace(_parsedParagraphs[i].Text) && idx < _pairItems.Count)
					_parsedParagraphs[i].TranslatedText = _pairItems[idx++].TranslatedText;
			}

			ExportBtn.IsEnabled = false; ProgressTitle.Text = "正在导出...";
			try
			{
				// Each progress report updates the bar, and a value of 100 or more switches the
				// title to done.
				var progress = new Progress<(int, string)>(p =>
					Dispatcher.Invoke(() => { SetProgress(p.Item1, p.Item2); ProgressTitle.Text = p.Item1 >= 100 ? "导出完成！" : "正在导出..."; }));
				await WordTranslationService.ExportTranslatedDocumentAsync(FilePathBox.Text, outputPath, _parsedParagraphs, progress);

				// 记录使用日志
				string fileName = System.IO.Path.GetFileName(outputPath);
				// The count includes blank paragraphs.
				int pCount = _parsedParagraphs?.Count ?? 0;
				// Called without awaiting, so the success messages do not wait for the logging.
				UsageLogService.RecordTranslationExportAsync(fileName, pCount);

				MessageBox.Show($"Word 文档已导出成功！\n\n文件路径：{outputPath}", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
				if (MessageBox.Show("是否立即打开导出的 Word 文档？", "提示", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
					Process.Start(new ProcessStartInfo { FileName = outputPath, UseShellExecute = true });
			}
			catch (Exception ex) { MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error); ProgressTitle.Text = "导出失败"; }
			finally { ExportBtn.IsEnabled = true; }
		}

		// --- 辅助方法 ---
		private string GetSelectedLanguage() => (TargetLanguageCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "英语";

		private void SetProgress(int value, string detail)
		{
			TranslationProgress.Value = value;
			ProgressDetailText.Text = detail;
		}

		/// <summary>
		/// Maps known style ids to display labels. Any other id starting with "Heading", such as
		/// "Heading5", becomes "标题". Anything else is cut to eight characters, so "BodyTextIndent"
		/// becomes "BodyText".
		/// </summary>
		private static string FormatStyleName(string styleId)
		{
			return styleId switch
			{
				"Normal" or "normal" or "正文" => "正文",
				"Heading1" or "1" => "标题1",
				"Heading2" or "2" => "标题2",
				"Heading3" or "3" => "标题3",
				"Heading4" or "4" => "标题4",
				"Caption" => "题注",
				"Abstract" => "摘要",
				_ => styleId.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) ? "标题" :
					 styleId.Length > 8 ? styleId.Substring(0, 8) : styleId
			};
		}

		/// <summary>
		/// Copies row text back by position through indexMap. Both bounds stop the loop at the
		/// shorter list.
		/// </summary>
		private void SyncEditsToSource(List<int> indexMap)
		{
			for (int i = 0; i < _pairItems.Count && i < indexMap.Count; i++)
				_parsedParagraphs[indexMap[i]].TranslatedText = _pairItems[i].TranslatedText;
		}

		// --- 资源清理 ---
		private void Page_Unloaded(object sender, RoutedEventArgs e) { _cts?.Cancel(); _cts?.Dispose(); }
	}
}
