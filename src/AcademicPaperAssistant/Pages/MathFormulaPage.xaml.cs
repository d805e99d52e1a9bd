/*
 * Renders a formula typed as LaTeX or MathML with MathJax inside an embedded WebView2 page, then
 * copies it as an image, exports it to a .docx file or inserts it into WPS. Loading the control
 * sets up the WebView with the inline PreviewHtml page. The convert button must succeed first,
 * because it sets the flag that copy, export and WPS insertion check. Copy captures the WebView as
 * PNG, crops it to the page's output element and puts it on the clipboard. Export and insertion
 * re-render the current input as LaTeX, read MathML back from the page and convert it to OMML,
 * with a plain-Unicode fallback built from the lookup tables at the end of the class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant
{
    public partial class MathFormulaPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set only after EnsureCoreWebView2Async and NavigateToString both return. It does not
        /// mean MathJax has loaded; the page's renderFormula polls for MathJax itself when it is
        /// not ready yet.
        /// </summary>
        private bool _webViewReady = false;
        /// <summary>
        /// Becomes true after the first convert that finishes without an exception and is not reset
        /// anywhere in this class. CheckFormulaReady gates copy, export and WPS insertion on it.
        /// </summary>
        private bool _formulaRendered = false;

        public MathFormulaPage()
        {
            InitializeComponent();
            // WebView setup runs on each Loaded event, and the WebView is disposed on each
            // Unloaded event.
            Loaded += MathFormulaPage_Loaded;
            Unloaded += MathFormulaPage_Unloaded;
        }

        private async void MathFormulaPage_Loaded(object sender, RoutedEventArgs e)
        {
            // InitWebView catches every exception itself, so nothing escapes this async void
            // handler.
            await InitWebView();
        }

        private void MathFormulaPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Exceptions thrown during disposal are swallowed, so leaving the page cannot fail
            // here.
            try { PreviewWebView?.Dispose(); } catch { }
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e) => AcademicPaperAssistant.Services.WindowManager.GoBack(this);

        private async Task InitWebView()
        {
            try
            {
                SetStatus("正在初始化...");
                // Uses the application-wide App.WebView2Environment. Any failure here or in
                // navigation leaves _webViewReady false, so the convert button shows the not-ready
                // tip instead of calling script.
                await PreviewWebView.EnsureCoreWebView2Async(App.WebView2Environment);
                // The whole preview page comes from the PreviewHtml string. That includes the
                // MathJax loader and the renderFormula and getMathMLString functions that later
                // ExecuteScriptAsync calls rely on.
                PreviewWebView.CoreWebView2.NavigateToString(PreviewHtml);
                _webViewReady = true;
                SetStatus("就绪");
            }
            catch { SetStatus("初始化失败"); }
        }

        /// <summary>预处理 LaTeX 公式，返回预处理后的 LaTeX 和去掉 $$ 的原始 LaTeX。</summary>
        private static string PrepareLatex(string raw, out string pureLatex)
        {
            // Example: "  $$ x^2 $$ " is trimmed and loses its outer $$ pair, becoming "x^2". That
            // value is returned through pureLatex for the source line of exported documents, while
            // the return value is what PreprocessLatex makes of it.
            pureLatex = raw.Trim();
            if (pureLatex.StartsWith("$$") && pureLatex.EndsWith("$$"))
                pureLatex = pureLatex[2..^2].Trim();
            return MathOmmlConverter.PreprocessLatex(pureLatex);
        }

        /// <summary>
        /// 重新渲染纯 LaTeX，并从预览页中提取 MathML。
        /// </summary>
        private async Task<string> RerenderAndGetMathML(string preprocessedLatex)
        {
            // JSON serialisation produces a double-quoted, fully escaped string literal that
            // JavaScript accepts as is, so the formula reaches renderFormula unchanged.
            var js = System.Text.Json.JsonSerializer.Serialize(preprocessedLatex);
            // Forces 'latex' mode, so export and WPS insertion treat the input as LaTeX whichever
            // format radio button is selected.
            await PreviewWebView.CoreWebView2.ExecuteScriptAsync($"renderFormula({js}, 'latex');");
            // renderFormula only starts MathJax's typesetPromise and returns at once. This fixed
            // 500 ms pause is therefore the only thing that lets typesetting progress before the
            // MathML is read.
            await Task.Delay(500);

            // getMathMLString returns the outerHTML of the <math> element in MathJax's assistive
            // MathML, otherwise of any <math> inside the output element, otherwise an empty
            // string.
            var raw = await PreviewWebView.CoreWebView2.ExecuteScriptAsync("getMathMLString()");
            // ExecuteScriptAsync returns the script result JSON-encoded, for example
            // "\"<math>…</math>\"". Deserialising gives back the raw markup, and a JSON null
            // becomes "". If parsing throws, only the surrounding quote characters are trimmed.
            try { return System.Text.Json.JsonSerializer.Deserialize<string>(raw) ?? ""; }
            catch { return raw.Trim('"'); }
        }

        private async void ConvertBtn_Click(object sender, RoutedEventArgs e)
        {
            var formula = FormulaInput.Text.Trim();
            if (string.IsNullOrEmpty(formula)) { ShowTip("请先输入公式内容。"); return; }
            if (!_webViewReady) { ShowTip("预览组件尚未就绪，请稍候重试。"); return; }
            // When the access check fails, the handler returns without showing a message of its
            // own.
            if (!AccessControlHelper.Check(FeatureKey.MathFormula)) return;

            try
            {
                SetStatus("正在渲染...");
                ConvertBtn.IsEnabled = false;
                // In 'latex' mode the page wraps the text in \[ \] for MathJax. Any other value
                // inserts the text as HTML markup, which is how MathML input is shown.
                var format = RadioLatex.IsChecked == true ? "latex" : "mathml";
                // Hand-escapes the text for a single-quoted JavaScript literal. Backslashes must
                // be doubled first; otherwise the backslashes added for quotes and newlines would
                // be doubled again. Example: \frac{a}{b} becomes \\frac{a}{b}, which JavaScript
                // reads back as \frac{a}{b}.
                var escaped = formula.Replace("\\", "\\\\").Replace("'", "\\'")
                                     .Replace("\r", "\\r").Replace("\n", "\\n");

                await PreviewWebView.CoreWebView2.ExecuteScriptAsync(
                    $"renderFormula('{escaped}', '{format}')");

                // The script call returns as soon as typesetting starts, so this fixed 1.8 s wait
                // is what paces the result. A MathJax error only appears in the page's error div
                // and does not raise an exception here.
                await Task.Delay(1800);

                _formulaRendered = true;
                RenderedBadge.Visibility = Visibility.Visible;
                // A chained assignment enables all three output buttons together.
                ExportWordBtn.IsEnabled = InsertToWpsBtn.IsEnabled = CopyBtn.IsEnabled = true;
                SetStatus("渲染完成");
            }
            catch (Exception ex) { SetStatus("渲染失败"); MessageBox.Show($"渲染失败：" + $"{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { ConvertBtn.IsEnabled = true; }
        }

        private async void CopyBtn_Click(object sender, RoutedEventArgs e)
        {
            // Returns after showing a tip when no convert has finished yet. The button is not
            // disabled at that point, so no cleanup is needed.
            if (!CheckFormulaReady()) return;
            try
            {
                SetStatus("正在复制...");
                CopyBtn.IsEnabled = false;

                // 获取公式在页面中的精确坐标
                var boundsRaw = await PreviewWebView.CoreWebView2.ExecuteScriptAsync(
                    "(function(){ var el=document.getElementById('output'); var r=el.getBoundingClientRect(); return JSON.stringify({x:Math.round(r.left),y:Math.round(r.top),w:Math.round(r.width),h:Math.round(r.height)}); })()");

                // Receives a PNG of the whole visible WebView, not only the formula. The crop step
                // below narrows it to the output element.
                using var ms = new MemoryStream();
                await PreviewWebView.CoreWebView2.CapturePreviewAsync(
                    Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, ms);
                var imageBytes = ms.ToArray();
                // A result under 100 bytes is treated as a failed capture. Returning here still
                // runs the finally block, which re-enables the button.
                if (imageBytes.Length < 100) { MessageBox.Show("截图失败，请确认公式已渲染。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

                // 按坐标裁剪公式区域（只截数学公式本体，去掉多余的白色背景）
                var croppedBytes = CropFormulaFromScreenshot(imageBytes, boundsRaw);

                // If cropping fell back, the clipboard gets the full uncropped capture instead of
                // the cropped image.
                var bitmapSource = LoadBitmapSource(croppedBytes);
                System.Windows.Clipboard.SetImage(bitmapSource);
                SetStatus("已复制图片");
                // The button is restored to this literal text after the flash, not to whatever it
                // showed before.
                FlashButton(CopyBtn, "📋  复制（图片格式）", "✅  已复制！");
            }
            catch (Exception ex) { MessageBox.Show($"复制失败：" + $"{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { CopyBtn.IsEnabled = true; }
        }

        private async void ExportWordBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckFormulaReady()) return;
            try
            {
                SetStatus("正在导出...");
                ExportWordBtn.IsEnabled = false;

                // Works from the current input text, not from the preview left by the last
                // convert, so edits made since then are exported.
                var preprocessed = PrepareLatex(FormulaInput.Text.Trim(), out var pureLatex);
                var mathML = await RerenderAndGetMathML(preprocessed);

                var dlg = new Microsoft.Win32.SaveFileDialog { Title = "导出公式为 Word 文档", Filter = "Word 文档 (*.docx)|*.docx", FileName = "math_formula.docx" };
                // Cancelling the dialog returns before any file is written, although the re-render
                // above has already run. The finally block re-enables the button.
                if (dlg.ShowDialog() != true) return;
                // The MathML-to-OMML conversion happens inside CreateWordWithOmml, after a file
                // path has been chosen.
                CreateWordWithOmml(dlg.FileName, pureLatex, preprocessed, mathML);
                SetStatus("导出完成");
                // The logging task is discarded without being awaited, so its failures cannot
                // reach this catch. The entry carries only the file name and the formula length.
                _ = AcademicPaperAssistant.Services.UsageLogService.RecordFormulaExportAsync($"文件: {System.IO.Path.GetFileName(dlg.FileName)}, 公式长度: {pureLatex.Length}");
                MessageBox.Show($"已成功导出：\n" + $"{dlg.FileName}", "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { SetStatus("导出失败"); MessageBox.Show($"导出失败：" + $"{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { ExportWordBtn.IsEnabled = true; }
        }

        private async void InsertToWpsBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckFormulaReady()) return;
            try
            {
                SetStatus("正在获取公式...");
                InsertToWpsBtn.IsEnabled = false;

                // 重新渲染并获取 MathML（用预处理后的 LaTeX）
                var preprocessed = PrepareLatex(FormulaInput.Text.Trim(), out _);
                // Uses the same PrepareLatex and re-render path as export; the pureLatex output is
                // not needed here and is discarded.
                var mathML = await RerenderAndGetMathML(preprocessed);

                // MathML → OMML
                var omml = "";
                // Blank MathML, or the literal text "null", leaves omml empty, and so does a
                // conversion exception. InsertFormula is then still called with the preprocessed
                // LaTeX and an empty OMML string.
                if (!string.IsNullOrWhiteSpace(mathML) && mathML != "null")
                {
                    try { omml = MathOmmlConverter.MathMLToOmml(mathML); }
                    catch (Exception) { }
                }

                SetStatus("正在插入到 WPS...");

                // The service reports success with the exact string "ok". Any other returned
                // string is treated as the failure reason and shown to the user as is.
                var result = AcademicPaperAssistant.Services.WpsFormulaService.InsertFormula(preprocessed, omml);

                if (result == "ok")
                {
                    SetStatus("已插入");
                    FlashButton(InsertToWpsBtn, "📐  插入到 WPS", "✅  已插入！");
                }
                else
                {
                    SetStatus("插入失败");
                    MessageBox.Show(result, "插入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex) { SetStatus("插入失败"); MessageBox.Show($"插入失败：" + $"{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { InsertToWpsBtn.IsEnabled = true; }
        }

        private static void CreateWordWithOmml(string filePath, string pureLatex, string preprocessedLatex, string mathML)
        {
            // The using declaration disposes the package when the method ends, after the Save
            // below.
            using var doc = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document);
            var mainPart = doc.AddMainDocumentPart();
            mainPart.Document = new Document(new Body());
            var body = mainPart.Document.Body!;

            // The first paragraph holds the formula, centred by either the OMML branch or
            // AddFallback.
            var formulaPara = body.AppendChild(new Paragraph());
            if (!string.IsNullOrWhiteSpace(mathML) && mathML != "null")
            {
                try
                {
                    var omml = MathOmmlConverter.MathMLToOmml(mathML);
                    // Setting InnerXml replaces the paragraph's content. The w prefix is declared
                    // inline so the pPr fragment parses on its own, and the OMML is appended after
                    // it so the paragraph properties come first.
                    formulaPara.InnerXml = @"<w:pPr xmlns:w=""http://schemas.openxmlformats.org/wordprocessingml/2006/main""><w:jc w:val=""center""/></w:pPr>" + omml;
                }
                catch (Exception) { AddFallback(); }
            }
            else { AddFallback(); }
            // Called when the MathML is blank, or when the conversion or the InnerXml assignment
            // throws. It adds its own centring and a Unicode approximation of the preprocessed
            // LaTeX.
            void AddFallback()
            {
                // InsertAt index 0 keeps ParagraphProperties as the paragraph's first child,
                // matching the centring used on the OMML path.
                formulaPara.InsertAt(new ParagraphProperties(), 0).AppendChild(new Justification { Val = JustificationValues.Center });
                AddPlainMathFormula(formulaPara, preprocessedLatex);
            }

            // An empty paragraph separates the formula from the grey source line.
            body.AppendChild(new Paragraph());
            var srcPara = body.AppendChild(new Paragraph());
            var srcRun = srcPara.AppendChild(new Run());
            var srcRunProps = srcRun.AppendChild(new RunProperties());
            srcRunProps.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "9CA3AF" });
            // FontSize is in half-points, so "18" gives 9 pt text in grey 9CA3AF.
            srcRunProps.AppendChild(new FontSize { Val = "18" });
            // Writes pureLatex, meaning the text after $$ stripping and before preprocessing.
            // Preserve keeps its leading and trailing spaces in the saved XML.
            var text = new Text("原始公式：" + pureLatex) { Space = SpaceProcessingModeValues.Preserve };
            srcRun.AppendChild(text);

            mainPart.Document.Save();
        }

        // ── 裁剪截图：只保留公式区域，去掉多余的白色背景 ──
        private static byte[] CropFormulaFromScreenshot(byte[] imageBytes, string boundsRaw)
        {
            try
            {
                // 解析 WebView2 返回的坐标
                var boundsJson = System.Text.Json.JsonSerializer.Deserialize<string>(boundsRaw) ?? "{}";
                // The bounds script returns JSON.stringify output, so boundsRaw is a JSON string
                // whose content is itself a JSON object; decoding twice yields x, y, w and h. A
                // missing property or a non-integer value throws, and the catch returns the
                // uncropped bytes.
                using var doc = System.Text.Json.JsonDocument.Parse(boundsJson);
                var el = doc.RootElement;
                int x = el.GetProperty("x").GetInt32();
                int y = el.GetProperty("y").GetInt32();
                int w = el.GetProperty("w").GetInt32();
                int h = el.GetProperty("h").GetInt32();

                // 扩大裁剪区域一点，保留完整公式
                int pad = 24;
                // Worked example with a 24-pixel pad: x=120, y=80, w=300, h=60 becomes x=96, y=56,
                // w=348, h=108. Near the left edge, x=10 clamps to 0, yet w still grows by 48.
                x = Math.Max(0, x - pad);
                y = Math.Max(0, y - pad);
                w += pad * 2;
                h += pad * 2;

                // 使用 WPF BitmapFrame 解码 PNG 并裁剪
                using var inputStream = new MemoryStream(imageBytes);
                var frame = BitmapFrame.Create(inputStream);
                // Clamps the box to the image. With an 800-pixel-wide capture and x=96, w can be
                // at most 704. The page's coordinates are used directly as pixel positions in the
                // capture.
                w = Math.Min(w, frame.PixelWidth - x);
                h = Math.Min(h, frame.PixelHeight - y);
                // An empty or negative box returns the original capture unchanged.
                if (w <= 0 || h <= 0) return imageBytes;

                var cropped = new CroppedBitmap(frame, new System.Windows.Int32Rect(x, y, w, h));

                // 编码为 PNG 字节
                var encoder = new PngBitmapEncoder();
                // The cropped region is re-encoded as a single-frame PNG and returned as a new
                // byte array.
                encoder.Frames.Add(BitmapFrame.Create(cropped));
                using var outputStream = new MemoryStream();
                encoder.Save(outputStream);
                return outputStream.ToArray();
            }
            catch { return imageBytes; }
        }

        private static BitmapSource LoadBitmapSource(byte[] imageBytes)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = new MemoryStream(imageBytes);
            // OnLoad makes EndInit decode the whole stream, so the bitmap does not read it again.
            // Freeze then makes the image immutable, so it can be used from other threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        // ── 降级：简单数学文字写入 OfficeMath ──
        private static void AddPlainMathFormula(Paragraph para, string latex)
        {
            try
            {
                var mathText = ConvertLatexToMathText(latex);
                // The whole converted text goes into one OfficeMath with a single math run. Word
                // therefore shows linear text inside an equation, with no fraction or script
                // structure.
                var omath = new DocumentFormat.OpenXml.Math.OfficeMath();
                var run = new DocumentFormat.OpenXml.Math.Run();
                run.Append(new DocumentFormat.OpenXml.Math.RunProperties());
                run.Append(new DocumentFormat.OpenXml.Math.Text { Text = mathText });
                omath.Append(run);
                para.Append(omath);
            }
            catch
            {
                // 最终兜底：纯斜体文字
                var run = para.AppendChild(new Run());
                // Used only when building the OfficeMath throws. It writes the raw LaTeX as italic
                // Cambria Math text in an ordinary run.
                var rp = run.AppendChild(new RunProperties());
                rp.AppendChild(new Italic());
                rp.AppendChild(new RunFonts { Ascii = "Cambria Math", HighAnsi = "Cambria Math" });
                var text = new Text(latex) { Space = SpaceProcessingModeValues.Preserve };
                run.AppendChild(text);
            }
        }

        private bool CheckFormulaReady()
        {
            if (!_formulaRendered) { ShowTip("请先点击「转换预览」。"); return false; }
            return true;
        }
        private static void ShowTip(string msg) => MessageBox.Show(msg, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        private void SetStatus(string msg) => StatusText.Text = msg;
        /// <summary>
        /// async void, so callers continue at once. Each call restores the content after its own 2
        /// s delay, even if another flash started in between.
        /// </summary>
        private static async void FlashButton(System.Windows.Controls.Button btn, string original, string flash)
        {
            btn.Content = flash;
            await Task.Delay(2000);
            btn.Content = original;
        }

        // ── 降级方案：简单 LaTeX→Unicode，写入 OfficeMath 控件 ──
        private static readonly System.Collections.Generic.Dictionary<string,string> GreekMap = new() {
            {"\\varepsilon","ε"},{"\\epsilon","ε"},{"\\vartheta","ϑ"},{"\\theta","θ"},{"\\varphi","φ"},{"\\phi","φ"},
            {"\\varsigma","ς"},{"\\sigma","σ"},{"\\varrho","ϱ"},{"\\rho","ρ"},{"\\varpi","ϖ"},{"\\pi","π"},
            {"\\alpha","α"},{"\\beta","β"},{"\\gamma","γ"},{"\\delta","δ"},{"\\zeta","ζ"},{"\\eta","η"},
            {"\\iota","ι"},{"\\kappa","κ"},{"\\lambda","λ"},{"\\mu","μ"},{"\\nu","ν"},{"\\xi","ξ"},
            {"\\tau","τ"},{"\\upsilon","υ"},{"\\chi","χ"},{"\\psi","ψ"},{"\\omega","ω"},
            {"\\Gamma","Γ"},{"\\Delta","Δ"},{"\\Theta","Θ"},{"\\Lambda","Λ"},{"\\Xi","Ξ"},{"\\Pi","Π"},
            {"\\Sigma","Σ"},{"\\Upsilon","Υ"},{"\\Phi","Φ"},{"\\Psi","Ψ"},{"\\Omega","Ω"},
        };

        private static readonly System.Collections.Generic.Dictionary<string,string> SymbolMap = new() {
            {"\\times","×"},{"\\div","÷"},{"\\pm","±"},{"\\mp","∓"},{"\\cdot","·"},{"\\leq","≤"},
            {"\\geq","≥"},{"\\neq","≠"},{"\\approx","≈"},{"\\equiv","≡"},{"\\le","≤"},{"\\ge","≥"},
            {"\\in","∈"},{"\\notin","∉"},{"\\subset","⊂"},{"\\supset","⊃"},{"\\cup","∪"},{"\\cap","∩"},
            {"\\forall","∀"},{"\\exists","∃"},{"\\Rightarrow","⇒"},{"\\Leftarrow","⇐"},
            {"\\Leftrightarrow","⇔"},{"\\rightarrow","→"},{"\\leftarrow","←"},{"\\to","→"},
            {"\\infty","∞"},{"\\partial","∂"},{"\\nabla","∇"},{"\\int","∫"},{"\\sum","∑"},
            {"\\prod","∏"},{"\\sqrt","√"},{"\\ldots","…"},{"\\cdots","⋯"},{"\\langle","⟨"},{"\\rangle","⟩"},{"\\quad","  "},{"\\qquad","    "},
        };

        private static readonly string[] FunctionNames = { "sin","cos","tan","cot","sec","csc","arcsin","arccos","arctan","sinh","cosh","tanh","log","ln","lg","exp","lim","max","min","sup","inf","det","dim","ker","gcd" };

        /// <summary>
        /// Characters that have a Unicode subscript form. Characters not listed stay as they are.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<char, char> SubMap = new() {
            {'0','₀'},{'1','₁'},{'2','₂'},{'3','₃'},{'4','₄'},{'5','₅'},{'6','₆'},{'7','₇'},{'8','₈'},{'9','₉'},
            {'+','₊'},{'-','₋'},{'a','ₐ'},{'e','ₑ'},{'i','ᵢ'},{'j','ⱼ'},{'k','ₖ'},{'l','ₗ'},{'m','ₘ'},{'n','ₙ'},
            {'o','ₒ'},{'p','ₚ'},{'r','ᵣ'},{'s','ₛ'},{'t','ₜ'},{'u','ᵤ'},{'x','ₓ'}
        };
        /// <summary>
        /// Superscript forms, a smaller set than SubMap; for example 'b' is listed here but not in
        /// SubMap.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<char, char> SupMap = new() {
            {'0','⁰'},{'1','¹'},{'2','²'},{'3','³'},{'4','⁴'},{'5','⁵'},{'6','⁶'},{'7','⁷'},{'8','⁸'},{'9','⁹'},
            {'+','⁺'},{'-','⁻'},{'a','ᵃ'},{'b','ᵇ'},{'c','ᶜ'},{'d','ᵈ'},{'e','ᵉ'},{'n','ⁿ'},{'x','ˣ'}
        };

        /// <summary>
        /// Builds the Unicode approximation in this order: strip formatting commands, preprocess,
        /// flatten fractions, map Greek letters and symbols, unwrap function names, convert
        /// scripts, then drop any leftover backslashes and braces. Example: \alpha_{1}^{2} becomes
        /// α₁².
        /// </summary>
        private static string ConvertLatexToMathText(string latex)
        {
            var text = latex;

            // 先处理 \mathbf{…} \text{…} 等格式化命令（保留内容，去掉命令）
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\\mathbf\s*\{([^{}]+)\}", m => m.Groups[1].Value);
            // \text{ } \mathrm{ } 等文本命令 → 直接保留纯文字
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\\(?:mathrm|text|textrm)\s*\{([^{}]+)\}", "$1");
            // \mathit{ } → 直接去掉命令
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\\mathit\s*\{([^{}]+)\}", "$1");
            // \mathbb{ } → 直接去掉命令保留文字
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\\mathbb\s*\{([^{}]+)\}", m => m.Groups[1].Value);

            // 先做预处理
            text = MathOmmlConverter.PreprocessLatex(text);

            var prevText = "";
            // Each ProcessFrac pass rewrites only the outermost \frac it meets and copies nested
            // ones verbatim. Example: \frac{\frac{a}{b}}{c} becomes (\frac{a}{b})/(c), then
            // ((a)/(b))/(c). The third pass changes nothing and ends the loop; the loop runs at
            // most five passes.
            for (int i = 0; i < 5 && text != prevText; i++)
            {
                prevText = text;
                text = ProcessFrac(text);
            }

            foreach (var kv in GreekMap)
                text = text.Replace(kv.Key, kv.Value);
            // Greek letters are replaced first, so a key such as "\alpha" is already α before any
            // symbol replacement runs.
            foreach (var kv in SymbolMap.OrderByDescending(p => p.Key.Length))
                text = text.Replace(kv.Key, kv.Value);

            foreach (var fn in FunctionNames)
                text = text.Replace("\\" + fn, fn);

            // Braced subscripts map character by character, and the underscore is dropped.
            // Example: x_{12} becomes x₁₂, and x_{ab} becomes xₐb because 'b' has no entry.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"_\{([^{}]+)\}", m =>
                string.Concat(m.Groups[1].Value.Select(c => SubMap.TryGetValue(c, out var s) ? s.ToString() : c.ToString())));
            // A single lowercase letter or digit after the underscore becomes its subscript form
            // when one exists; otherwise the underscore is kept, so x_b stays "x_b". Uppercase
            // letters do not match, so x_N is untouched.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"_([a-z0-9])", m =>
                SubMap.TryGetValue(m.Groups[1].Value[0], out var s) ? s.ToString() : "_" + m.Groups[1].Value[0]);
            // Braced superscripts use the same per-character rule, so x^{n+1} becomes xⁿ⁺¹.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\^\{([^{}]+)\}", m =>
                string.Concat(m.Groups[1].Value.Select(c => SupMap.TryGetValue(c, out var s) ? s.ToString() : c.ToString())));
            // x^2 becomes x², while x^y keeps its caret because 'y' is not in SupMap.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\^([a-z0-9])", m =>
                SupMap.TryGetValue(m.Groups[1].Value[0], out var s) ? s.ToString() : "^" + m.Groups[1].Value[0]);

            // Any command still present just loses its backslash, for example "\hat" becomes
            // "hat". The next line then removes every remaining brace.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\\[a-zA-Z]+", m => m.Value[1..]);
            text = text.Replace("{", "").Replace("}", "");
            return text;
        }

        /// <summary>
        /// Rewrites each \frac{num}{den} as (num)/(den) in a single left-to-right pass and allows
        /// whitespace between the command and its groups. All other characters are copied
        /// unchanged.
        /// </summary>
        private static string ProcessFrac(string input)
        {
            var sb = new System.Text.StringBuilder();
            int i = 0;
            while (i < input.Length)
            {
                // The length check keeps the five-character slice inside the string near its end.
                if (i + 5 <= input.Length && input[i..(i+5)] == @"\frac")
                {
                    i += 5;
                    while (i < input.Length && char.IsWhiteSpace(input[i])) i++;
                    var num = ExtractBraceContent(input, ref i);
                    while (i < input.Length && char.IsWhiteSpace(input[i])) i++;
                    var den = ExtractBraceContent(input, ref i);
                    // The numerator and denominator are copied verbatim, nested commands included;
                    // later passes in ConvertLatexToMathText handle inner fractions.
                    sb.Append($"({num})/({den})");
                }
                else { sb.Append(input[i]); i++; }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the text inside the balanced brace group starting at index and moves index past
        /// the closing brace. If index is not at '{', it returns "" and leaves index unchanged.
        /// Example: "{a{b}}c" at index 0 returns "a{b}" and leaves index at 6, on 'c'.
        /// </summary>
        private static string ExtractBraceContent(string input, ref int index)
        {
            if (index >= input.Length || input[index] != '{') return "";
            index++;
            int depth = 1;
            var sb = new System.Text.StringBuilder();
            // The depth counter finds the matching closing brace. Unbalanced input is consumed to
            // the end of the string.
            while (index < input.Length && depth > 0)
            {
                char c = input[index];
                // Inner braces are kept in the result so nested groups survive for later steps;
                // only the outer pair is removed.
                if (c == '{') { depth++; sb.Append(c); }
                else if (c == '}') { depth--; if (depth > 0) sb.Append(c); }
                else sb.Append(c);
                index++;
            }
            return sb.ToString();
        }

        // MathJax 3 预览页
        private static readonly string PreviewHtml = @"<!DOCTYPE html>
<html><head><meta charset='UTF-8'>
<style>
  * { margin:0; padding:0; box-sizing:border-box; }
  body { font-family:'Times New Roman',serif; background:#fff; display:flex; align-items:center; justify-content:center; min-height:100vh; padding:30px; }
  #output { font-size:1.6em; line-height:1.8; max-width:100%; text-align:center; }
  #error { color:#EF4444; font-family:monospace; font-size:13px; margin-top:10px; }
  #placeholder { color:#9CA3AF; font-size:14px; font-style:italic; }
  #loading { color:#6B7280; font-size:13px; margin-top:8px; }
</style>
<script>
MathJax = {
  tex: { inlineMath:[['$','$'],['\\(','\\)']], displayMath:[['$$','$$'],['\\[','\\]']], processEscapes:true },
  svg: { fontCache:'global' },
  startup: { ready() { MathJax.startup.defaultReady(); window.mathjaxReady=true; document.getElementById('loading').style.display='none'; } }
};
var cdnList = [
  'https://cdn.jsdelivr.net/npm/mathjax@3/es5/tex-mml-svg.js',
  'https://unpkg.com/mathjax@3/es5/tex-mml-svg.js',
  'https://cdnjs.cloudflare.com/ajax/libs/mathjax/3.2.2/es5/tex-mml-svg.min.js'
];
var cdnIndex = 0;
function loadNextCdn() {
  if (cdnIndex >= cdnList.length) { document.getElementById('loading').textContent = '公式库加载失败，请检查网络连接后重试。'; return; }
  var s = document.createElement('script');
  s.src = cdnList[cdnIndex++]; s.async = true;
  s.onerror = function() { loadNextCdn(); };
  document.head.appendChild(s);
}
loadNextCdn();
</script></head>
<body>
<div>
  <div id='output'><span id='placeholder'>在左侧输入公式后点击「转换预览」</span></div>
  <div id='error'></div>
  <div id='loading'>公式库加载中...</div>
</div>
<script>
window.chrome = window.chrome || {};
window.chrome.webview = window.chrome.webview || { addEventListener:function(){}, postMessage:function(){} };
window.chrome.webview.addEventListener('message', function(e) { handleMessage(e.data); });

var pendingRender = null;
var renderVersion = 0;

function handleMessage(raw) {
  try { var obj = JSON.parse(raw); if (obj.cmd === 'render') renderFormula(obj.formula, obj.format); } catch(ex) {}
}

function renderFormula(formula, format) {
  renderVersion++; var myVersion = renderVersion;
  var container = document.getElementById('output').parentNode;
  var err = document.getElementById('error'); err.textContent = '';
  var placeholder = document.getElementById('placeholder');
  if (placeholder) placeholder.style.display = 'none';

  var oldOut = document.getElementById('output');
  if (oldOut) {
    if (window.MathJax && MathJax.typesetClear) { try { MathJax.typesetClear([oldOut]); } catch(e) {} }
    oldOut.parentNode.removeChild(oldOut);
  }
  var newOut = document.createElement('div');
  newOut.id = 'output';
  newOut.style.cssText = 'font-size:1.6em;line-height:1.8;max-width:100%;text-align:center;';
  container.insertBefore(newOut, container.firstChild);

  if (format === 'latex') newOut.textContent = '\\[' + formula + '\\]'; else newOut.innerHTML = formula;

  if (window.MathJax && window.MathJax.typesetPromise) {
    MathJax.typesetPromise([newOut]).catch(function(e) {
      if (myVersion === renderVersion) err.textContent = '渲染错误: ' + e.message;
    });
  } else {
    pendingRender = {formula: formula, format: format};
    var waited = 0;
    var timer = setInterval(function() {
      waited += 200;
      if (window.MathJax && window.MathJax.typesetPromise) {
        clearInterval(timer);
        if (pendingRender) { renderFormula(pendingRender.formula, pendingRender.format); pendingRender = null; }
      } else if (waited >= 8000) { clearInterval(timer); err.textContent = '公式库加载超时，请检查网络后重试。'; }
    }, 200);
  }
}

function getMathMLString() {
  var el = document.getElementById('output');
  var assistive = el.querySelector('mjx-assistive-mml');
  if (assistive) { var math = assistive.querySelector('math'); if (math) return math.outerHTML; }
  var math = el.querySelector('math');
  return math ? math.outerHTML : '';
}

function getSVGString() {
  var el = document.getElementById('output'); var svg = el.querySelector('svg');
  if (!svg) return '';
  var clone = svg.cloneNode(true);
  clone.setAttribute('xmlns','http://www.w3.org/2000/svg');
  return new XMLSerializer().serializeToString(clone);
}

async function getFormulaPNG() {
  var el = document.getElementById('output'); var svg = el.querySelector('svg');
  if (!svg) return '';
  var rect = svg.getBoundingClientRect();
  var w = Math.max(Math.ceil(rect.width),50), h = Math.max(Math.ceil(rect.height),20), scale = 3;
  var svgData = new XMLSerializer().serializeToString(svg);
  var svgBase64 = btoa(unescape(encodeURIComponent(svgData)));
  var dataUrl = 'data:image/svg+xml;base64,' + svgBase64;
  return new Promise(function(resolve) {
    var img = new Image();
    img.onload = function() {
      var canvas = document.createElement('canvas');
      canvas.width = w*scale; canvas.height = h*scale;
      var ctx = canvas.getContext('2d');
      ctx.scale(scale,scale); ctx.fillStyle='#fff'; ctx.fillRect(0,0,w,h);
      ctx.drawImage(img,0,0,w,h);
      resolve(canvas.toDataURL('image/png').replace('data:image/png;base64,',''));
    };
    img.onerror = function(e){ resolve(''); };
    img.src = dataUrl;
  });
}
</script></body></html>";
    }
}
