/*
 * Turns Markdown into a Word file in stages. Formulas are extracted and pre-rendered to OMML
 * through MathJaxRenderService. Mermaid fenced blocks are rendered to PNG images in a WebView2.
 * MarkdownToWordService then writes the document using those images, and
 * WordFormulaReplacementService rewrites the formulas inside the saved file. InitializeAsync must
 * complete before any rendering, and ExportAsync calls it when needed. Progress is reported on one
 * 0–100 scale: setup up to 5, formulas 10–25, diagrams 25–30, document 30–75, formula replacement
 * 75–100.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// Holds the MathJax service, the optional diagram WebView and the settings of the latest
    /// export across calls, so one instance is meant to be initialized once and reused for several
    /// exports until Dispose.
    /// </summary>
    public class MarkdownExportService : IDisposable
    {
        /// <summary>
        /// Host element handed to MathJaxRenderService.InitializeAsync; both constructors reject
        /// null, so it is always set.
        /// </summary>
        private readonly Decorator _mathRenderHost;
        /// <summary>
        /// Fallback diagram renderer; null from the one-argument constructor, in which case
        /// diagrams are rendered only when ExportAsync receives a WebView.
        /// </summary>
        private readonly WebView2 _mermaidWebView;
        /// <summary>
        /// Created by InitializeAsync and cleared by Dispose; a null value makes formula
        /// pre-rendering return an empty cache.
        /// </summary>
        private MathJaxRenderService? _mathJaxService;
        private bool _isInitialized;
        private bool _disposed;

        /// <summary>
        /// Settings of the most recent ExportAsync call; CleanupMarkdownForWord reads it to decide
        /// on blank-line removal and treats null as off.
        /// </summary>
        private ExportSettings _exportSettings;

        /// <summary>
        /// Formula-only setup: no constructor-level WebView, so diagrams depend on the WebView
        /// passed to ExportAsync.
        /// </summary>
        public MarkdownExportService(Decorator mathRenderHost)
        {
            _mathRenderHost = mathRenderHost ?? throw new ArgumentNullException(nameof(mathRenderHost));
            _mermaidWebView = null;
        }
        /// <summary>
        /// Both arguments are required here; null for either throws ArgumentNullException.
        /// </summary>
        public MarkdownExportService(Decorator mathRenderHost, WebView2 mermaidWebView)
        {
            _mathRenderHost = mathRenderHost ?? throw new ArgumentNullException(nameof(mathRenderHost));
            _mermaidWebView = mermaidWebView ?? throw new ArgumentNullException(nameof(mermaidWebView));
        }

        /// <summary>
        /// The flag is set only after both awaits finish, so if either throws, the next call starts
        /// over and creates a fresh MathJaxRenderService.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (_isInitialized) return;

            // Always true after construction, because the constructors reject a null host.
            if (_mathRenderHost != null)
            {
                _mathJaxService = new MathJaxRenderService();
                await _mathJaxService.InitializeAsync(_mathRenderHost);
            }

            // 初始化主 WebView 的 CoreWebView2（用于 Mermaid 渲染）
            if (_mermaidWebView?.CoreWebView2 == null && _mermaidWebView != null)
            {
                // Creates the browser core with the application-wide WebView2 environment, so
                // every later CoreWebView2 access in RenderMermaidToPngAsync finds it ready.
                await _mermaidWebView.EnsureCoreWebView2Async(App.WebView2Environment);
            }

            _isInitialized = true;
        }

        /// <summary>
        /// Polls the engine's IsReady flag every 100 ms, for at most timeoutMs / 100 rounds; false
        /// means it was still not ready when the loop ended.
        /// </summary>
        public async Task<bool> WaitForReadyAsync(int timeoutMs = 15000)
        {
            // 确保 MathJaxService 已经初始化
            if (_mathJaxService == null)
            {
                // Reached before the first initialization or after Dispose; Dispose also clears
                // _isInitialized, so a new service is built here.
                await InitializeAsync();
            }

            if (_mathJaxService?.IsReady == true)
            {
                return true;
            }

            int waitCount = 0;
            // With the default 15000 the loop runs at most 150 times, about 15 s; a timeout below
            // 100 gives zero rounds and only the single check below.
            while (_mathJaxService?.IsReady != true && waitCount < timeoutMs / 100)
            {
                await Task.Delay(100);
                waitCount++;
            }

            return _mathJaxService?.IsReady == true;
        }

        /// <summary>
        /// Convenience overload: default ExportSettings, formulas rendered.
        /// </summary>
        public async Task ExportAsync(string markdown, string outputPath, WebView2 mermaidWebView = null, Action<string, double> progressCallback = null)
        {
            await ExportAsync(markdown, outputPath, new ExportSettings(), mermaidWebView, progressCallback);
        }

        /// <summary>
        /// Validates input, initializes, collects formula and diagram caches, writes the document
        /// and then patches formulas into it. Exceptions from initialization, the readiness wait or
        /// document generation reach the caller.
        /// </summary>
        public async Task ExportAsync(string markdown, string outputPath, ExportSettings settings, WebView2 mermaidWebView = null, Action<string, double> progressCallback = null, bool formulasAsText = false)
        {
            // Empty or whitespace-only text is rejected with ArgumentNullException, not only null.
            if (string.IsNullOrWhiteSpace(markdown))
                throw new ArgumentNullException(nameof(markdown));

            if (string.IsNullOrWhiteSpace(outputPath))
                throw new ArgumentNullException(nameof(outputPath));

            // Stored before any work so the cleanup step sees the settings of this export.
            _exportSettings = settings;

            progressCallback?.Invoke("正在初始化...", 0);

            if (!_isInitialized) await InitializeAsync();

            // Unless formulasAsText is set, a readiness timeout throws InvalidOperationException
            // here, before anything is written to outputPath.
            progressCallback?.Invoke("正在等待公式渲染引擎...", 5);
            // formulasAsText：不等公式引擎，公式以纯文本导出
            if (!formulasAsText && !await WaitForReadyAsync())
                throw new InvalidOperationException("公式渲染引擎初始化超时");

            // A WebView passed to this call wins over the one given to the constructor; if both
            // are null, diagrams are skipped and the converter gets an empty image cache.
            WebView2 webView = mermaidWebView ?? _mermaidWebView;
            string processedMarkdown = markdown;

            try
            {
                progressCallback?.Invoke("正在预渲染公式...", 10);
                // With formulasAsText the cache is empty, which also skips the replacement step
                // further down.
                Dictionary<string, string> ommlCache = formulasAsText ? new Dictionary<string, string>() : await PreRenderFormulasAsync(processedMarkdown, progressCallback);

                if (webView != null)
                {
                    progressCallback?.Invoke("正在渲染流程图...", 25);
                    // The cache is keyed by each diagram's source text, exactly as extracted from
                    // the fenced block.
                    Dictionary<string, byte[]> mermaidCache = await PreRenderMermaidAsync(markdown, webView, progressCallback);

                    progressCallback?.Invoke("正在生成 Word 文档...", 30);
                    await GenerateWordAsync(processedMarkdown, outputPath, settings, mermaidCache, progressCallback);
                }
                else
                {
                    progressCallback?.Invoke("正在生成 Word 文档...", 30);
                    await GenerateWordAsync(processedMarkdown, outputPath, settings, new Dictionary<string, byte[]>(), progressCallback);
                }

                // Replacement edits the file already written at outputPath, so it must run after
                // GenerateWordAsync; an empty cache leaves the file as the converter wrote it.
                if (ommlCache.Count > 0)
                {
                    progressCallback?.Invoke("正在替换公式...", 75);
                    await ReplaceFormulasAsync(outputPath, ommlCache, progressCallback);
                }

                progressCallback?.Invoke("导出完成！", 100);
            }
            catch (Exception)
            {
                // A bare throw rethrows with the original stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// Returns an empty cache when there is no service, no formula or any exception, so the
        /// export goes on with formulas left as they are in the text.
        /// </summary>
        private async Task<Dictionary<string, string>> PreRenderFormulasAsync(string markdown, Action<string, double> progressCallback)
        {
            if (_mathJaxService == null)
            {
                return new Dictionary<string, string>();
            }

            try
            {
                List<string> allFormulas = ExtractAllFormulasFromMarkdown(markdown);

                progressCallback?.Invoke($"提取到 {allFormulas.Count} 个公式", 12);

                if (allFormulas.Count == 0)
                {
                    return new Dictionary<string, string>();
                }

                Dictionary<string, string> ommlCache = await _mathJaxService.PreRenderFormulasAsync(
                    allFormulas,
                    (message, progress) => {
                        // Maps the inner progress p to 12 + 0.13p: 0 stays at 12, 50 gives 18.5,
                        // 100 reaches 25.
                        progressCallback?.Invoke(message, 12 + progress * 0.13);
                    }
                );

                progressCallback?.Invoke($"成功转换 {ommlCache.Count} 个公式", 25);

                return ommlCache;
            }
            catch (Exception ex)
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Runs five delimiter patterns in a fixed order and returns distinct formula bodies in
        /// first-seen order. The seen set is shared across all patterns. For "$$a$$" the first
        /// pattern yields "a"; the inline pattern then also matches "$a$" starting at the second
        /// dollar, and that duplicate is dropped.
        /// </summary>
        private List<string> ExtractAllFormulasFromMarkdown(string markdown)
        {
            List<string> formulas = new List<string>();
            HashSet<string> seen = new HashSet<string>();

            // 1. $$公式$$ - 支持多行、支持引用块内的公式环境
            MatchCollection mdDisplay = Regex.Matches(markdown, @"\$\$([\s\S]*?)\$\$");
            // Display bodies may span lines; the outer $$ delimiters are excluded from the stored
            // text.
            foreach (Match m in mdDisplay)
            {
                // Line endings are unified to \n first so the split below sees every line.
                string f = m.Groups[1].Value.Replace("\r\n", "\n").Replace("\r", "\n");

                // 只去除引用标记（> 开头的），保留内部所有内容
                string[] lines1 = f.Split('\n');
                // Removes one or more leading quote markers per line, so "> > x+y" becomes "x+y".
                // Formulas inside block quotes therefore give the same text as unquoted ones.
                string[] cleanedLines1 = lines1.Select(l =>
                    Regex.Replace(l, @"^(>\s*)+", "").TrimEnd()
                ).ToArray();
                f = string.Join("\n", cleanedLines1);

                // 对整体进行修剪，但保留内部的换行和缩进
                f = f.Trim();

                // Reverses HTML escaping. "&amp;" is handled last, so "&amp;gt;" becomes "&gt;"
                // rather than ">".
                f = f.Replace("&gt;", ">").Replace("&lt;", "<").Replace("&amp;", "&");

                // HashSet.Add returns false for text already seen, so each formula is kept only
                // once.
                if (!string.IsNullOrWhiteSpace(f) && seen.Add(f))
                {
                    formulas.Add(f);
                }
            }

            // 2. \[公式\] - 支持多行
            MatchCollection latexDisplay = Regex.Matches(markdown, @"\\\[([\s\S]*?)\\\]");
            // Same cleanup as the $$ form, applied to bodies between \[ and \].
            foreach (Match m in latexDisplay)
            {
                string f = m.Groups[1].Value.Replace("\r\n", "\n").Replace("\r", "\n");

                // 只去除引用标记（> 开头的），保留内部所有内容
                string[] lines2 = f.Split('\n');
                string[] cleanedLines2 = lines2.Select(l =>
                    Regex.Replace(l, @"^(>\s*)+", "").TrimEnd()
                ).ToArray();
                f = string.Join("\n", cleanedLines2);

                // 对整体进行修剪，但保留内部的换行和缩进
                f = f.Trim();

                f = f.Replace("&gt;", ">").Replace("&lt;", "<").Replace("&amp;", "&");

                if (!string.IsNullOrWhiteSpace(f) && seen.Add(f))
                {
                    formulas.Add(f);
                }
            }

            // 3. \+(公式\+) - 括号形式（可能跨多行）
            MatchCollection bracketDisplay = Regex.Matches(markdown, @"\\\+\(([\s\S]*?)\\\+\)");
            // Matches bodies between the literal sequences \+( and \+), possibly over several
            // lines, with the same cleanup as above.
            foreach (Match m in bracketDisplay)
            {
                string f = m.Groups[1].Value.Replace("\r\n", "\n").Replace("\r", "\n");

                // 只去除引用标记（> 开头的），保留内部所有内容
                string[] lines3 = f.Split('\n');
                string[] cleanedLines3 = lines3.Select(l =>
                    Regex.Replace(l, @"^(>\s*)+", "").TrimEnd()
                ).ToArray();
                f = string.Join("\n", cleanedLines3);

                // 对整体进行修剪，但保留内部的换行和缩进
                f = f.Trim();

                f = f.Replace("&gt;", ">").Replace("&lt;", "<").Replace("&amp;", "&");

                if (!string.IsNullOrWhiteSpace(f) && seen.Add(f))
                {
                    formulas.Add(f);
                }
            }

            // 4. $公式$ - 同一行内（排除跨行的）
            MatchCollection inline = Regex.Matches(markdown, @"\$([^$\n]+?)\$");
            // Inline bodies hold no dollar sign or newline and match lazily, so "$a$ and $b$"
            // yields "a" and "b".
            foreach (Match m in inline)
            {
                // Trimmed before unescaping; inline bodies get no quote-marker stripping.
                string f = m.Groups[1].Value.Trim().Replace("\r\n", "\n").Replace("\r", "\n");
                f = f.Replace("&gt;", ">").Replace("&lt;", "<").Replace("&amp;", "&");
                if (!string.IsNullOrWhiteSpace(f) && seen.Add(f))
                {
                    formulas.Add(f);
                }
            }

            // 5. \begin{...}\end{...} - 不带 $$ 包围的完整环境
            MatchCollection envs = Regex.Matches(markdown, @"(?m)^[^\n]*\\begin\{[^}]+\}[\s\S]*?\\end\{[^}]+\}[^\n]*");
            // The stored text is the whole matched span, including \begin, \end and any other text
            // on those two lines. The match ends at the first \end after the \begin, whatever the
            // environment names are.
            foreach (Match m in envs)
            {
                string f = m.Value.Trim().Replace("\r\n", "\n").Replace("\r", "\n");
                f = f.Replace("&gt;", ">").Replace("&lt;", "<").Replace("&amp;", "&");
                if (!string.IsNullOrWhiteSpace(f) && seen.Add(f))
                {
                    formulas.Add(f);
                }
            }

            return formulas;
        }

        /// <summary>
        /// Collects distinct Mermaid fenced blocks by scanning lines, then renders them one by one
        /// into a cache keyed by source. Blocks that fail or give no image are left out.
        /// </summary>
        private async Task<Dictionary<string, byte[]>> PreRenderMermaidAsync(string markdown, WebView2 webView, Action<string, double> progressCallback)
        {
            Dictionary<string, byte[]> result = new Dictionary<string, byte[]>();

            List<string> mermaidBlocks = new List<string>();
            // Splitting on all three line-ending forms means the joined keys below always use \n.
            string[] lines = markdown.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            bool inMermaidBlock = false;
            List<string> currentBlock = new List<string>();

            foreach (string line in lines)
            {
                string trimmed = line.Trim();

                // StartsWith lets an opening fence carry trailing text, for example "```mermaid
                // title".
                if (!inMermaidBlock && (trimmed.StartsWith("```mermaid") || trimmed.StartsWith("~~~mermaid")))
                {
                    inMermaidBlock = true;
                    currentBlock.Clear();
                    continue;
                }

                // Either closing fence ends the block, whichever fence opened it.
                if (inMermaidBlock && (trimmed == "```" || trimmed == "~~~"))
                {
                    // Body lines are kept untrimmed; a repeated diagram produces the same key and
                    // is rendered once.
                    string code = string.Join("\n", currentBlock);
                    if (!mermaidBlocks.Contains(code))
                    {
                        mermaidBlocks.Add(code);
                    }
                    inMermaidBlock = false;
                    currentBlock.Clear();
                    continue;
                }

                // A block with no closing fence is never added to the list.
                if (inMermaidBlock)
                {
                    currentBlock.Add(line);
                }
            }

            if (mermaidBlocks.Count == 0)
                return result;

            progressCallback?.Invoke($"渲染 {mermaidBlocks.Count} 个流程图...", 25);

            // Renders run one after another because each one navigates the same WebView and
            // attaches its own message handler.
            for (int i = 0; i < mermaidBlocks.Count; i++)
            {
                try
                {
                    byte[] png = await RenderMermaidToPngAsync(webView, mermaidBlocks[i]);
                    if (png != null)
                    {
                        result[mermaidBlocks[i]] = png;
                    }
                    // Integer arithmetic: with 3 blocks the reports are 25 + 5/3 = 26, then 25 +
                    // 10/3 = 28, then 30.
                    progressCallback?.Invoke($"渲染流程图 ({i + 1}/{mermaidBlocks.Count})...", 25 + (i + 1) * 5 / mermaidBlocks.Count);
                }
                catch (Exception)
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Loads a generated page that runs Mermaid and waits for it to post the diagram size. It
        /// then enlarges the control, zooms 2x and captures a PNG. Returns null when there is no
        /// core, on an error message, on a capture failure, or after 15 s.
        /// </summary>
        private async Task<byte[]> RenderMermaidToPngAsync(WebView2 webView, string mermaidCode)
        {
            if (webView?.CoreWebView2 == null)
            {
                return null;
            }

            TaskCompletionSource<byte[]> tcs = new TaskCompletionSource<byte[]>();

            // "&" is escaped first so the entities added next are not escaped again; this stops
            // diagram text with < or > from being read as HTML tags.
            string escapedCode = mermaidCode.Replace("&", "&amp;")
                                            .Replace("<", "&lt;")
                                            .Replace(">", "&gt;");

            // The page script posts "SIZE:w:h", the SVG box plus 40 px padding, once rendering
            // succeeds, or an "ERROR:" message otherwise.
            string html = $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset='UTF-8'>
    <script src='https://cdn.jsdelivr.net/npm/mermaid@10/dist/mermaid.min.js'></script>
    <style>
        html, body {{ margin: 0; padding: 0; background: white; overflow: hidden; }}
        .mermaid {{ display: inline-block; background: white; padding: 20px; }}
    </style>
</head>
<body>
    <div class='mermaid' id='graph'>{escapedCode}</div>
    <script>
        mermaid.initialize({{ startOnLoad: false, theme: 'neutral' }});
        mermaid.run({{ nodes: document.querySelectorAll('.mermaid') }}).then(function() {{
            var svg = document.querySelector('#graph svg');
            if (svg) {{
                var rect = svg.getBoundingClientRect();
                var w = Math.ceil(rect.width) + 40;
                var h = Math.ceil(rect.height) + 40;
                document.body.style.width = w + 'px';
                document.body.style.height = h + 'px';
                window.chrome.webview.postMessage('SIZE:' + w + ':' + h);
            }} else {{
                window.chrome.webview.postMessage('ERROR:No SVG');
            }}
        }}).catch(function(e) {{
            window.chrome.webview.postMessage('ERROR:' + e.message);
        }});
    </script>
</body>
</html>";

            // Declared before it is assigned so the lambda can refer to itself when unsubscribing
            // in its finally block.
            EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs> handler = null;

            // The first message completes the task one way or another, and the handler then
            // detaches itself in finally.
            handler = async (s, e) =>
            {
                try
                {
                    string msg = e.TryGetWebMessageAsString();

                    if (msg.StartsWith("SIZE:"))
                    {
                        string[] parts = msg.Split(':');
                        // For "SIZE:340:220" the split gives three parts, so width 340 and height
                        // 220.
                        if (parts.Length == 3 && int.TryParse(parts[1], out int width) && int.TryParse(parts[2], out int height))
                        {
                            await Task.Delay(200);

                            double origW = double.NaN, origH = double.NaN;
                            // The current size is saved before resizing so it can be restored
                            // after capture; all control changes go through the application
                            // dispatcher.
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                origW = webView.Width;
                                origH = webView.Height;
                                // Twice the content size plus 80 gives room for the 2x zoom:
                                // 340×220 becomes 760×520.
                                webView.Width = width * 2 + 80;
                                webView.Height = height * 2 + 80;
                            });
                            await Task.Delay(300);

                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                webView.ZoomFactor = 2.0;
                            });
                            await Task.Delay(500);

                            try
                            {
                                using MemoryStream ms = new MemoryStream();
                                // Captures the visible viewport as PNG into the memory stream.
                                await webView.CoreWebView2.CapturePreviewAsync(
                                    Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, ms);
                                tcs.TrySetResult(ms.ToArray());
                            }
                            catch
                            {
                                // A capture failure resolves the task with null instead of
                                // throwing out of the event handler.
                                tcs.TrySetResult(null);
                            }

                            // Zoom and size go back to their saved values so the WebView can be
                            // used again.
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                webView.ZoomFactor = 1.0;
                                webView.Width = origW;
                                webView.Height = origH;
                            });
                        }
                        else
                        {
                            tcs.TrySetResult(null);
                        }
                    }
                    else
                    {
                        // Any message other than SIZE, including "ERROR:", resolves with null.
                        tcs.TrySetResult(null);
                    }
                }
                catch (Exception)
                {
                    tcs.TrySetResult(null);
                }
                finally
                {
                    // Unsubscribing here, in every path, keeps an old handler from reacting to the
                    // next diagram's messages.
                    if (webView?.CoreWebView2 != null && handler != null)
                    {
                        webView.CoreWebView2.WebMessageReceived -= handler;
                    }
                }
            };

            // The handler is attached before navigation so an early message from the page is not
            // missed.
            webView.CoreWebView2.WebMessageReceived += handler;
            webView.CoreWebView2.NavigateToString(html);

            // After 15 s the token callback resolves the task with null; TrySetResult lets
            // whichever of the handler or the timer comes first win.
            CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using (timeout)
            {
                timeout.Token.Register(() => tcs.TrySetResult(null));
                return await tcs.Task;
            }
        }

        /// <summary>
        /// Copies every ExportSettings property into the converter options, with the diagram cache
        /// passed in for image lookup.
        /// </summary>
        private async Task GenerateWordAsync(string markdown, string outputPath, ExportSettings settings, Dictionary<string, byte[]> mermaidCache, Action<string, double> progressCallback)
        {
            MarkdownToWordService service = new MarkdownToWordService(mermaidCache);

            MarkdownToWordService.ExportOptions options = new MarkdownToWordService.ExportOptions
            {
                // 段落设置
                FirstLineIndent = settings.FirstLineIndent,
                IndentCharacters = settings.IndentCharacters,
                LineSpacing = settings.LineSpacing,
                SpacingBefore = settings.SpacingBefore,
                SpacingAfter = settings.SpacingAfter,
                
                // 标题间距
                Heading1SpacingBefore = settings.Heading1SpacingBefore,
                Heading1SpacingAfter = settings.Heading1SpacingAfter,
                Heading2SpacingBefore = settings.Heading2SpacingBefore,
                Heading2SpacingAfter = settings.Heading2SpacingAfter,
                Heading3SpacingBefore = settings.Heading3SpacingBefore,
                Heading3SpacingAfter = settings.Heading3SpacingAfter,
                
                Heading1FontName = settings.Heading1FontName,
                Heading1FontSize = settings.Heading1FontSize,
                Heading1Bold = settings.Heading1Bold,
                Heading2FontName = settings.Heading2FontName,
                Heading2FontSize = settings.Heading2FontSize,
                Heading2Bold = settings.Heading2Bold,
                Heading3FontName = settings.Heading3FontName,
                Heading3FontSize = settings.Heading3FontSize,
                Heading3Bold = settings.Heading3Bold,
                BodyFontName = settings.BodyFontName,
                BodyFontSize = settings.BodyFontSize,
                TableStyle = settings.TableStyle,
                TableFontName = settings.TableFontName,
                TableFontSize = settings.TableFontSize,
                TableHeaderBold = settings.TableHeaderBold,
                RemoveExtraBlankLines = settings.RemoveExtraBlankLines
            };

            progressCallback?.Invoke("正在生成文档结构...", 50);
            // The conversion is synchronous, so it runs on a pool thread through Task.Run and the
            // calling thread is not held during the write.
            await Task.Run(() => service.ConvertMarkdownToWord(markdown, outputPath, options));

            progressCallback?.Invoke("文档生成完成", 75);
        }

        /// <summary>
        /// Maps replacement progress p to 75 + 0.25p, so 100 reaches 100. Any exception is caught,
        /// which leaves the already written document in place.
        /// </summary>
        private async Task ReplaceFormulasAsync(string outputPath, Dictionary<string, string> ommlCache, Action<string, double> progressCallback)
        {
            try
            {
                WordFormulaReplacementService service = new WordFormulaReplacementService(ommlCache);
                service.SetProgressCallback((msg, progress) => progressCallback?.Invoke(msg, 75 + progress * 0.25));
                await service.ReplaceFormulasInWordAsync(outputPath, null, null);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 合并跨行的多行块级公式（$$...$$ 或 \[...\]）。
        /// 将多行块级公式合并为单行，使其被主转换器的行级检测逻辑正确识别。
        /// 仅合并块级公式（$$ 和 \[），不合并行内公式（$...$），避免误伤。
        /// </summary>
        private string MergeDisplayMathBlocks(string markdown)
        {
            // Null or empty input is returned as it is.
            if (string.IsNullOrEmpty(markdown)) return markdown;

            string[] lines = markdown.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            StringBuilder result = new StringBuilder();

            bool inDollarBlock = false;
            List<string> dollarBuffer = new List<string>();

            bool inBracketBlock = false;
            List<string> bracketBuffer = new List<string>();

            foreach (string line in lines)
            {
                // Quote markers are stripped to detect delimiter lines and to buffer content, but
                // ordinary lines are copied unchanged.
                string cleaned = Regex.Replace(line.Trim(), @"^(>\s*)+", "").Trim();

                // --- $$ 块级公式 ---
                if (!inDollarBlock && cleaned == "$$")
                {
                    inDollarBlock = true;
                    dollarBuffer.Clear();
                    continue;
                }
                // The $$ check runs first, so a "\[" line inside an open $$ block is buffered as
                // content.
                if (inDollarBlock)
                {
                    if (cleaned == "$$")
                    {
                        // 合并所有行内容为行级 $$ 公式
                        string merged = "$$" + string.Join(" ", dollarBuffer).Trim() + "$$";
                        result.AppendLine(merged);
                        inDollarBlock = false;
                        dollarBuffer.Clear();
                        continue;
                    }
                    // Buffered lines are joined with single spaces: "$$", "a+b", "=c", "$$" gives
                    // "$$a+b =c$$".
                    dollarBuffer.Add(cleaned);
                    continue;
                }

                // --- \[ 块级公式 ---
                if (!inBracketBlock && cleaned == @"\[")
                {
                    inBracketBlock = true;
                    bracketBuffer.Clear();
                    continue;
                }
                if (inBracketBlock)
                {
                    if (cleaned == @"\]")
                    {
                        string merged = @"\[" + string.Join(" ", bracketBuffer).Trim() + @"\]";
                        result.AppendLine(merged);
                        inBracketBlock = false;
                        bracketBuffer.Clear();
                        continue;
                    }
                    // Same buffering for \[ blocks, closed by a line that is exactly \].
                    bracketBuffer.Add(cleaned);
                    continue;
                }

                // --- 普通行 ---
                result.AppendLine(line);
            }

            // A block still open at the end is flushed as if closed; one with no content lines
            // drops its opening delimiter. AppendLine uses the platform newline, so output line
            // endings may differ from the input.
            if (inDollarBlock && dollarBuffer.Count > 0)
                result.AppendLine("$$" + string.Join(" ", dollarBuffer).Trim() + "$$");
            if (inBracketBlock && bracketBuffer.Count > 0)
                result.AppendLine(@"\[" + string.Join(" ", bracketBuffer).Trim() + @"\]");

            return result.ToString();
        }

        /// <summary>
        /// Rewrites each line so **bold** and *italic* survive while any other single asterisk is
        /// deleted. Lines with a "* " list marker and *** rule lines are skipped. Placeholders
        /// protect matched markers from the stray-asterisk step; "a * b *c* **d**" becomes "a  b
        /// *c* **d**".
        /// </summary>
        private string CleanupMarkdownForWord(string markdown)
        {
            if (string.IsNullOrEmpty(markdown)) return markdown;

            string[] lines = markdown.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            List<string> cleanedLines = new List<string>();

            foreach (string line in lines)
            {
                string processedLine = line;

                // 检查是否是无序列表行（以 * 开头，后面跟着空格）
                // 列表中的单个 * 应该保留，不进行斜体转换
                if (Regex.IsMatch(processedLine.TrimStart(), @"^\*\s+"))
                {
                    // List lines are kept whole, so emphasis inside them is not touched either.
                    cleanedLines.Add(processedLine);
                    continue;
                }

                // 检查是否是水平分割线（单独的 *** 行）
                if (Regex.IsMatch(processedLine.Trim(), @"^\*{3,}$"))
                {
                    cleanedLines.Add(processedLine);
                    continue;
                }

                // 处理斜体和粗体的转换
                // 先处理粗体 **text** -> [bold_start]text[bold_end]
                processedLine = Regex.Replace(processedLine, @"\*\*(.+?)\*\*", "__BOLD_START__$1__BOLD_END__");

                // 再处理斜体 *text* -> [italic_start]text[italic_end]
                // 但要确保这个 * 不是列表标记（列表的 * 后面跟着空格）
                processedLine = Regex.Replace(processedLine, @"(?<!\*)\*([^*\s][^*]*[^*\s])\*(?!\*)", "__ITALIC_START__$1__ITALIC_END__");
                // The pattern above needs at least two characters between asterisks; this one
                // covers single-character italics such as "*x*".
                processedLine = Regex.Replace(processedLine, @"(?<!\*)\*([^*\s])\*(?!\*)", "__ITALIC_START__$1__ITALIC_END__");

                // 最后删除单独剩余的 * 标记（这些是无视为被错误识别的情况）
                processedLine = Regex.Replace(processedLine, @"(?<!\*)\*(?!\*)", "");

                // 恢复粗体和斜体标记
                processedLine = processedLine.Replace("__BOLD_START__", "**");
                // Placeholders are turned back into asterisks only after stray ones are removed.
                processedLine = processedLine.Replace("__BOLD_END__", "**");
                processedLine = processedLine.Replace("__ITALIC_START__", "*");
                processedLine = processedLine.Replace("__ITALIC_END__", "*");

                cleanedLines.Add(processedLine);
            }

            // Lines are rejoined with \n whatever the original line endings were.
            string result = string.Join("\n", cleanedLines);
            
            // 根据设置移除多余空白行
            if (_exportSettings?.RemoveExtraBlankLines == true)
            {
                // 只移除真正的空白行（只包含空格、制表符等白字符的行）
                // 使用正则替换所有包含纯空白符的行为空行，然后去重复空行
                result = Regex.Replace(result, @"\n\s*\n", "\n");
                // Because \s also matches \n, the replacement above collapses runs of blank lines
                // completely: "a\n\n\nb" becomes "a\nb". The result is then trimmed at both ends.
                result = result.Trim();
            }
            
            return result;
        }

        /// <summary>
        /// Disposes only the MathJax service; the WebView controls are left to their owner.
        /// Clearing _isInitialized lets a later InitializeAsync build a new service.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            _mathJaxService?.Dispose();
            _mathJaxService = null;
            _isInitialized = false;
            _disposed = true;
        }
    }
}
