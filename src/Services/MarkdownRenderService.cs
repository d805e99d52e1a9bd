/*
 * Exports Markdown to a Word document after first rendering its formulas and Mermaid diagrams in
 * hidden WebView2 browsers. The single lazily created instance must be initialized on the UI
 * thread with a host Decorator. Initialization first creates a MathJax renderer and then puts a
 * hidden Mermaid browser in the host. ExportAsync renders formulas and diagrams concurrently,
 * hands the PNG cache to the Word converter on a background thread, and then patches OMML formulas
 * into the written file. Each stage catches its own exceptions and returns null or empty results,
 * so failures degrade the output instead of stopping the export; before initialization, export
 * uses plain conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services;

/// <summary>
/// Markdown 渲染服务 - 负责 LaTeX 和 Mermaid 图表的预渲染。
/// 单例模式，应用启动后预加载引擎，导出直接使用。
/// </summary>
public class MarkdownRenderService : IDisposable
{
    /// <summary>
    /// Lazy&lt;T&gt; in its default thread-safe mode runs the private constructor once, even if
    /// Instance is first read from several threads.
    /// </summary>
    private static readonly Lazy<MarkdownRenderService> _instance = new(() => new MarkdownRenderService());
    public static MarkdownRenderService Instance => _instance.Value;

    private MarkdownRenderService() { }

    // ==================== 状态 ====================
    private MathJaxRenderService? _mathJaxService;
    private Microsoft.Web.WebView2.Wpf.WebView2? _mermaidBrowser;
    private Microsoft.Web.WebView2.Core.CoreWebView2? _mermaidCore;
    private bool _initialized;
    private bool _disposed;
    private EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs>? _mermaidMsgHandler;
    private System.Windows.Controls.Decorator? _hostElement;

    public bool IsInitialized => _initialized;

    // ==================== 初始化 ====================

    /// <summary>异步初始化两个渲染引擎（在 UI 线程调用）</summary>
    public async Task InitializeAsync(System.Windows.Controls.Decorator hostElement)
    {
        // Returns at once after a successful call; after a failed attempt the flag is still false,
        // so calling again repeats the whole setup.
        if (_initialized) return;

        _hostElement = hostElement ?? throw new ArgumentNullException(nameof(hostElement));

        try
        {
            // 1. MathJax 引擎
            _mathJaxService = new MathJaxRenderService();
            // Awaits until MathJax reports ready; an exception here skips the Mermaid setup and
            // leaves the service uninitialized.
            await _mathJaxService.InitializeAsync(hostElement);

            // 2. Mermaid 渲染浏览器
            hostElement.Child = null; // 暂时移除给 Mermaid 用

            // 800×600 is the baseline size; RenderMermaidToPngAsync enlarges the browser for each
            // diagram and restores these values afterwards.
            _mermaidBrowser = new Microsoft.Web.WebView2.Wpf.WebView2
            {
                Width = 800, Height = 600,
                Visibility = System.Windows.Visibility.Hidden
            };

            // Mermaid 需要临时添加到 visual tree 才能加载
            hostElement.Child = _mermaidBrowser;

            await _mermaidBrowser.EnsureCoreWebView2Async(App.WebView2Environment);
            _mermaidCore = _mermaidBrowser.CoreWebView2;

            // Set only after both engines are up; every render method checks this flag and returns
            // null or an empty result while it is false.
            _initialized = true;
        }
        catch (Exception)
        {
            // 初始化失败不阻止应用运行，导出时会降级处理
        }
    }

    // ==================== 公式预渲染 ====================

    /// <summary>将 LaTeX 转换为 OMML XML 字符串（Word 原生公式）</summary>
    public async Task<string?> RenderLatexToOmmlAsync(string latex)
    {
        if (!_initialized || _mathJaxService == null) return null;

        try
        {
            // Strips delimiters, e.g. "$$x^2$$" becomes "x^2"; the \( \) \[ \] replacements remove
            // those pairs anywhere in the text, not just at the ends.
            string inner = latex.TrimStart('$').TrimEnd('$').Trim();
            inner = inner.Replace("\\(", "").Replace("\\)", "")
                         .Replace("\\[", "").Replace("\\]", "");
            // &amp; is decoded last, so "&amp;gt;" yields "&gt;" rather than ">": only one level
            // of entities is decoded.
            inner = inner.Replace("&gt;", ">").Replace("&lt;", "<").Replace("&amp;", "&");

            string mathml = await _mathJaxService.RenderLatexToMathMLAsync(inner);
            // The page script can hand back the literal text "null", which is treated the same as
            // no output.
            if (string.IsNullOrWhiteSpace(mathml) || mathml == "null")
                return null;

            // Exceptions from the MathML-to-OMML conversion land in the catch below and also
            // produce null.
            return MathOmmlConverter.MathMLToOmml(mathml);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>从 Markdown 内容中预提取并渲染所有公式，返回 key=原始LaTeX, value=OMML XML</summary>
    public async Task<Dictionary<string, string>> PreRenderFormulasAsync(string markdown)
    {
        if (!_initialized || _mathJaxService == null)
            return new Dictionary<string, string>();

        try
        {
            var formulas = ExtractFormulas(markdown);
            if (formulas.Count == 0)
                return new Dictionary<string, string>();

            // Keys of the returned map are the trimmed, entity-decoded strings produced by
            // ExtractFormulas, not the delimited Markdown source.
            return await _mathJaxService.PreRenderFormulasAsync(formulas);
        }
        catch (Exception)
        {
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Runs five patterns in a fixed order and keeps each distinct formula once, in order of first
    /// discovery.
    /// </summary>
    private static List<string> ExtractFormulas(string markdown)
    {
        var formulas = new List<string>();
        var seen = new HashSet<string>();

        // Trims, decodes the three HTML entities, drops blanks, and uses the HashSet so repeated
        // formulas are queued only once.
        void AddIfNew(string raw)
        {
            string s = raw.Trim().Replace("&gt;", ">").Replace("&lt;", "<").Replace("&amp;", "&");
            if (!string.IsNullOrWhiteSpace(s) && seen.Add(s))
                formulas.Add(s);
        }

        // Display $$…$$ may span lines; line endings are normalized to \n so the same formula
        // written with CRLF or LF yields one key.
        foreach (Match m in Regex.Matches(markdown, @"\$\$([\s\S]*?)\$\$")) AddIfNew(m.Groups[1].Value.Replace("\r\n", "\n").Replace("\r", "\n"));
        foreach (Match m in Regex.Matches(markdown, @"\\\[([\s\S]*?)\\\]")) AddIfNew(m.Groups[1].Value.Replace("\r\n", "\n").Replace("\r", "\n"));
        foreach (Match m in Regex.Matches(markdown, @"\\\(([\s\S]*?)\\\)")) AddIfNew(m.Groups[1].Value.Replace("\r\n", "\n").Replace("\r", "\n"));
        // Inline $…$ cannot contain $ or a newline; on a one-line "$$a$$" it also matches "$a$",
        // giving "a", which the HashSet drops as a duplicate.
        foreach (Match m in Regex.Matches(markdown, @"\$([^$\n]+?)\$")) AddIfNew(m.Groups[1].Value);
        // Takes whole lines, from the start of the line holding \begin{…} to the end of the line
        // holding the first later \end{…}, keeping the environment commands themselves, unlike the
        // patterns above.
        foreach (Match m in Regex.Matches(markdown, @"(?m)^[^\n]*\\begin\{[^}]+\}[\s\S]*?\\end\{[^}]+\}[^\n]*")) AddIfNew(m.Value.Replace("\r\n", "\n").Replace("\r", "\n"));

        return formulas;
    }

    // ==================== Mermaid 预渲染 ====================

    /// <summary>从 Markdown 提取所有 Mermaid 代码块并渲染为 PNG</summary>
    public async Task<Dictionary<string, byte[]>> PreRenderMermaidAsync(string markdown)
    {
        var result = new Dictionary<string, byte[]>();

        if (!_initialized || _mermaidCore == null)
            return result;

        var blocks = ExtractMermaidBlocks(markdown);
        if (blocks.Count == 0)
            return result;

        // Diagrams are rendered one after another because every render navigates the same single
        // Mermaid browser.
        for (int i = 0; i < blocks.Count; i++)
        {
            try
            {
                var png = await RenderMermaidToPngAsync(blocks[i]);
                // Failed or timed-out diagrams are left out of the map, so the converter finds no
                // entry for them.
                if (png != null)
                    result[blocks[i]] = png;
            }
            catch (Exception)
            {
                // 单个图表渲染失败不影响其他图表
            }
        }

        return result;
    }

    /// <summary>
    /// Scans line by line for fences; an opening line only needs to start with ```mermaid or
    /// ~~~mermaid after trimming, and either ``` or ~~~ alone closes the block, whichever opened
    /// it.
    /// </summary>
    private static List<string> ExtractMermaidBlocks(string markdown)
    {
        var blocks = new List<string>();
        var lines = markdown.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        bool inBlock = false;
        var currentLines = new List<string>();

        foreach (var line in lines)
        {
            var tl = line.Trim();
            if (!inBlock)
            {
                if (tl.StartsWith("```mermaid") || tl.StartsWith("~~~mermaid"))
                {
                    inBlock = true;
                    currentLines.Clear();
                    // continue keeps the fence line itself out of the block body.
                    continue;
                }
            }
            if (inBlock)
            {
                if (tl == "```" || tl == "~~~")
                {
                    string code = string.Join("\n", currentLines);
                    // Identical diagram sources are stored once; a block still open at the end of
                    // the text is discarded.
                    if (!blocks.Contains(code))
                        blocks.Add(code);
                    inBlock = false;
                    currentLines.Clear();
                    continue;
                }
            }
            // Body lines are kept untrimmed so indentation inside the diagram survives; they are
            // later joined with \n.
            if (inBlock) currentLines.Add(line);
        }

        return blocks;
    }

    /// <summary>
    /// Loads the diagram into the browser, waits for its size report, enlarges and zooms the view,
    /// captures a PNG, and returns null on any error or after 15 seconds.
    /// </summary>
    private async Task<byte[]?> RenderMermaidToPngAsync(string mermaidCode)
    {
        if (_mermaidCore == null) return null;

        var tcs = new TaskCompletionSource<byte[]?>();

        // HTML-escapes the source so it becomes plain text inside the div; e.g. "A-->B" is written
        // as "A--&gt;B", which the browser decodes before Mermaid reads it.
        string escaped = mermaidCode.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        // The page loads Mermaid from a remote script, renders, and posts "SIZE:w:h", where each
        // figure is the ceiling of the SVG box plus 40 for the 20px padding on both sides, or
        // "ERROR:…".
        string html = @"<!DOCTYPE html><html><head><meta charset='UTF-8'>
<script src='https://cdn.jsdelivr.net/npm/mermaid@10/dist/mermaid.min.js'></script>
<style>html,body{margin:0;padding:0;background:white;overflow:hidden;}.mermaid{display:inline-block;background:white;padding:20px;}</style>
</head><body><div class='mermaid' id='graph'>" + escaped + @"</div>
<script>mermaid.initialize({startOnLoad:false,theme:'neutral'});
mermaid.run({nodes:document.querySelectorAll('.mermaid')}).then(function(){
var svg=document.querySelector('#graph svg');if(svg){var r=svg.getBoundingClientRect();var w=Math.ceil(r.width)+40;var h=Math.ceil(r.height)+40;document.body.style.width=w+'px';document.body.style.height=h+'px';window.chrome.webview.postMessage('SIZE:'+w+':'+h);}else{window.chrome.webview.postMessage('ERROR:No SVG');}
}).catch(function(e){window.chrome.webview.postMessage('ERROR:'+e.message);});</script></body></html>";

        EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs>? msgHandler = null;

        msgHandler = async (s, e) =>
        {
            try
            {
                string msg = e.TryGetWebMessageAsString();

                // Any message other than a size report, including ERROR messages, completes with
                // null at once instead of waiting for the timeout.
                if (!msg.StartsWith("SIZE:"))
                {
                    tcs.TrySetResult(null);
                    return;
                }

                // Example: "SIZE:340:220" splits into three parts, giving width 340 and height
                // 220.
                string[] parts = msg.Split(':');
                if (parts.Length != 3 || !int.TryParse(parts[1], out int width) || !int.TryParse(parts[2], out int height))
                {
                    tcs.TrySetResult(null);
                    return;
                }

                // Fixed pauses of 200, 300 and 500 ms separate the resize, zoom and capture, so a
                // capture starts about one second after the size message.
                await Task.Delay(200);

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    double zoom = 2.0;
                    // Sizes the browser for content at 2× zoom plus margin: width 340 gives
                    // 340*2+80 = 760 px, height 220 gives 520 px.
                    _mermaidBrowser!.Width = width * zoom + 80;
                    _mermaidBrowser.Height = height * zoom + 80;
                });

                await Task.Delay(300);

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Doubling the zoom renders the diagram at twice the pixel density before the
                    // capture.
                    _mermaidBrowser!.ZoomFactor = 2.0;
                });

                await Task.Delay(500);

                try
                {
                    using var stream = new MemoryStream();
                    // CapturePreviewAsync writes the browser's current viewport as PNG into the
                    // stream.
                    await _mermaidCore.CapturePreviewAsync(
                        Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, stream);
                    tcs.TrySetResult(stream.ToArray());
                }
                catch
                {
                    tcs.TrySetResult(null);
                }

                // Restores the 800×600 baseline at zoom 1 so the next diagram starts from the same
                // state; the result was already set, so the awaiting caller may already have
                // continued.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _mermaidBrowser!.ZoomFactor = 1.0;
                    _mermaidBrowser.Width = 800;
                    _mermaidBrowser.Height = 600;
                });
            }
            catch
            {
                tcs.TrySetResult(null);
            }
            finally
            {
                // The handler removes itself after its first message, so later navigations for
                // other diagrams do not reach it.
                if (_mermaidCore != null && msgHandler != null)
                    _mermaidCore.WebMessageReceived -= msgHandler;
            }
        };

        // Subscribing before navigating makes sure the page's message cannot arrive before a
        // handler is attached.
        _mermaidCore.WebMessageReceived += msgHandler;
        _mermaidCore.NavigateToString(html);

        var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            // Whichever of the timeout and the message handler calls TrySetResult first decides
            // the result; the later call has no effect.
            cts.Token.Register(() => tcs.TrySetResult(null));
            return await tcs.Task;
        }
        finally
        {
            cts.Dispose();
        }
    }

    // ==================== OMML 替换到 Word ====================

    /// <summary>使用预渲染缓存将 Word 文档中的 m:r 公式替换为原生 OMML</summary>
    public async Task ReplaceFormulasAsync(string outputPath, Dictionary<string, string> ommlCache)
    {
        // An empty cache means nothing to replace, so the written file is left untouched.
        if (ommlCache.Count == 0) return;

        try
        {
            // Works on the document already saved at outputPath and edits it after the conversion
            // step has written it.
            var replacementService = new WordFormulaReplacementService(ommlCache);
            await replacementService.ReplaceFormulasInWordAsync(outputPath);
        }
        catch (Exception)
        {
            // OMML 替换失败不影响导出（降级到纯文字）
        }
    }

    // ==================== 主导出入口 ====================

    /// <summary>完整导出流程：预渲染公式 → 预渲染 Mermaid → 转换 Word → OMML 替换</summary>
    public async Task ExportAsync(
        string markdown,
        string outputPath,
        Features.MarkdownToWordService.ExportOptions options)
    {
        // Uninitialized engines mean no pre-rendered formulas or diagrams; the plain converter
        // writes the document synchronously on the calling thread.
        if (!_initialized)
        {
            // 未初始化时降级到纯文本导出
            var fallbackService = new Features.MarkdownToWordService();
            fallbackService.ConvertMarkdownToWord(markdown, outputPath, options);
            return;
        }

        // 步骤1和2并行预渲染公式和 Mermaid
        var formulaTask = PreRenderFormulasAsync(markdown);
        // Both tasks start before either is awaited, and each uses its own browser.
        var mermaidTask = PreRenderMermaidAsync(markdown);

        await Task.WhenAll(formulaTask, mermaidTask);

        // WhenAll has completed both tasks, so .Result does not block here.
        var ommlCache = formulaTask.Result;
        var mermaidCache = mermaidTask.Result;

        // 步骤3: 转换 Word（Mermaid 图表和公式都使用预渲染结果，整个过程在后台线程）
        var service = new Features.MarkdownToWordService(mermaidCache);
        // Conversion runs on a thread-pool thread with only the Mermaid PNG cache; formulas are
        // handled afterwards on the written file.
        await Task.Run(() => service.ConvertMarkdownToWord(markdown, outputPath, options));

        // 步骤4: OMML 替换
        if (ommlCache.Count > 0)
        {
            await ReplaceFormulasAsync(outputPath, ommlCache);
        }
    }

    // ==================== 释放 ====================

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;

        try
        {
            _mathJaxService?.Dispose();
            _mathJaxService = null;

            if (_mermaidBrowser != null)
            {
                if (_mermaidCore != null && _mermaidMsgHandler != null)
                    _mermaidCore.WebMessageReceived -= _mermaidMsgHandler;
                _mermaidBrowser.Dispose();
                _mermaidBrowser = null;
            }
        }
        catch (Exception)
        {
            // 释放时的异常可以忽略
        }
    }
}
