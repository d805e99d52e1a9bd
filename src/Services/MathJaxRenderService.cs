/*
 * Hosts MathJax in a hidden WebView2 page and uses it to turn LaTeX into MathML and then into OMML
 * for Word. InitializeAsync loads an inline page that tries several MathJax script sources in turn
 * and sets window.mathjaxReady; the C# side polls that flag. Each formula then goes through three
 * script calls: renderFormula starts typesetting, isRenderDone is polled, and getMathMLString
 * reads the result. The page has one output div and one done flag, so formulas must be rendered
 * one at a time, which PreRenderFormulasAsync does in sequence.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services;

public class MathJaxRenderService : IDisposable
{
    private Microsoft.Web.WebView2.Wpf.WebView2? _mathRenderBrowser;
    private bool _mathRenderReady;
    private bool _disposed;
    /// <summary>
    /// Kept so Dispose can detach the same delegate that was attached.
    /// </summary>
    private EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs>? _navigationHandler;

    public bool IsReady => _mathRenderReady;

    public async Task InitializeAsync(Decorator? hostElement = null)
    {
        try
        {
            _mathRenderBrowser = new Microsoft.Web.WebView2.Wpf.WebView2();

            // Without a host the browser is never placed in the visual tree.
            if (hostElement != null)
                hostElement.Child = _mathRenderBrowser;
            await _mathRenderBrowser.EnsureCoreWebView2Async(App.WebView2Environment);

            var readyTcs = new TaskCompletionSource<bool>();
            // After navigation succeeds, polls the ready flag every 100 ms up to 100 times (about
            // 10 s); a navigation failure, a script exception or running out of attempts faults
            // the wait instead.
            _navigationHandler = async (sender, e) =>
            {
                if (!e.IsSuccess) { readyTcs.TrySetException(new Exception("WebView2 导航失败")); return; }
                for (int i = 0; i < 100; i++)
                {
                    await Task.Delay(100);
                    try
                    {
                        if (_mathRenderBrowser?.CoreWebView2 == null) return;
                        // ExecuteScriptAsync returns the result as JSON, so a boolean true arrives
                        // as the string "true".
                        var r = await _mathRenderBrowser.CoreWebView2.ExecuteScriptAsync("window.mathjaxReady === true");
                        if (r == "true") { _mathRenderReady = true; readyTcs.TrySetResult(true); return; }
                    }
                    catch (Exception ex) { readyTcs.TrySetException(ex); return; }
                }
                readyTcs.TrySetException(new TimeoutException("MathJax 初始化超时（10秒）"));
            };
            // Attached before NavigateToString so the completion event cannot be missed.
            _mathRenderBrowser.CoreWebView2.NavigationCompleted += _navigationHandler;
            _mathRenderBrowser.CoreWebView2.NavigateToString(MathRenderHtml);
            // Faults from the handler surface here and propagate to the caller through the rethrow
            // below.
            await readyTcs.Task;
        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task<string?> RenderLatexToMathMLAsync(string latex)
    {
        if (string.IsNullOrWhiteSpace(latex)) return null;
        // Returns null until initialization has succeeded.
        if (!_mathRenderReady || _mathRenderBrowser == null) return null;

        try
        {
            // 只做：反斜杠转义（防止被JS解释）、单引号转义（防止破坏JS字符串）、去换行（防止破坏JS字符串）。
            var safe = latex
                .Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\r\n", " ")
                .Replace("\r", " ")
                .Replace("\n", " ");

            // Escaping keeps the text intact inside the single-quoted JS literal: \frac{a}{b} is
            // sent as \\frac{a}{b}, which JS reads back as \frac{a}{b}.
            await _mathRenderBrowser.CoreWebView2.ExecuteScriptAsync($"renderFormula('{safe}')");

            // 等待 JS 侧异步渲染完成（window._renderDone 由 typesetPromise.then 设置）
            for (int i = 0; i < 30; i++)
            {
                // Polls up to 30 times (about 3 s); if the flag never turns true the loop just
                // ends and whatever the output div holds is read.
                await Task.Delay(100);
                var done = await _mathRenderBrowser.CoreWebView2.ExecuteScriptAsync("isRenderDone()");
                if (done == "true") break;
            }

            var result = await _mathRenderBrowser.CoreWebView2.ExecuteScriptAsync("getMathMLString()");

            string mathml;
            try
            {
                // The script result is a JSON string, so deserializing removes the surrounding
                // quotes and unescapes characters such as \" and \n.
                mathml = JsonSerializer.Deserialize<string>(result) ?? "";
            }
            catch
            {
                // If the result is not a valid JSON string, only the outer quotes are trimmed.
                mathml = result?.Trim('"') ?? "";
            }

            if (string.IsNullOrWhiteSpace(mathml) || mathml == "null")
                return null;

            return mathml;
        }
        catch (Exception)
        {
            // 渲染失败返回 null，让调用方使用降级方案
            return null;
        }
    }

    /// <summary>
    /// Renders formulas strictly one after another, keyed by the trimmed input string with OMML XML
    /// as the value; blank, unnormalizable, duplicate or failed formulas get no entry.
    /// </summary>
    public async Task<Dictionary<string, string>> PreRenderFormulasAsync(
        IEnumerable<string> formulas,
        Action<string, double>? progressCallback = null)
    {
        var result = new Dictionary<string, string>();
        var formulaList = new List<string>(formulas);
        int total = formulaList.Count;

        for (int i = 0; i < total; i++)
        {
            var rawFormula = formulaList[i];
            if (string.IsNullOrWhiteSpace(rawFormula))
                continue;

            // 规范化 LaTeX：去掉定界符，规范化后的代码用于 JS 渲染
            var normalKey = NormalizeLatex(rawFormula);
            // The lookup key is the trimmed raw text, while the normalized text is what gets
            // rendered.
            var cacheKey = rawFormula.Trim();  // 保留以兼容已有 result key 查询

            if (string.IsNullOrWhiteSpace(normalKey))
                continue;

            // 使用原始字符串作为 result key（与之前一致）
            if (result.ContainsKey(cacheKey))
                continue;

            // Percentage of formulas started so far: for i = 2 of 8 this is 25.
            var progress = (i * 100.0) / total;
            // The label shows at most the first 20 characters of the key.
            progressCallback?.Invoke($"正在渲染公式 ({i + 1}/{total}): {cacheKey[..Math.Min(20, cacheKey.Length)]}...", progress);

            // 调用 JS 解析（传入规范化后的代码）
            var mathml = await RenderLatexToMathMLAsync(normalKey);

            if (!string.IsNullOrWhiteSpace(mathml) && mathml != "null")
            {
                try
                {
                    var ommlXml = MathOmmlConverter.MathMLToOmml(mathml);
                    result[cacheKey] = ommlXml;
                }
                catch (Exception)
                {
                    // 单个公式转换失败不影响其他公式
                }
            }

            // 稍微停顿，避免 WebView2 过载
            await Task.Delay(50);
        }

        return result;
    }

    /// <summary>
    /// 规范化 LaTeX 字符串
    /// </summary>
    private string NormalizeLatex(string latex)
    {
        // Blank input yields an empty string, which the caller skips.
        if (string.IsNullOrWhiteSpace(latex))
            return "";

        var s = latex;

        // 去掉 $ 包装
        s = s.TrimStart('$').TrimEnd('$').Trim();

        // 去掉 \( \) 和 \[ \] 包装
        if (s.StartsWith("\\(") || s.StartsWith("\\["))
            s = s[2..];
        // Removes at most one opening and one closing bracket delimiter, each checked separately.
        if (s.EndsWith("\\)") || s.EndsWith("\\]"))
            s = s[..^2];

        // HTML 实体解码
        s = s.Replace("&gt;", ">")
             .Replace("&lt;", "<")
             .Replace("&amp;", "&");

        // 范数符号 ‖ 统一为 \|
        s = s.Replace("‖", "\\|");

        // 对于块级或含多对范数的公式，先在原始层面规范化范数
        if (s.Contains("\\begin") || s.Contains("\\end") || s.Contains("\n")
            || CountPipePairs(s) > 1)
        {
            // Multi-line, environment or multi-norm formulas get norm bars rewritten before
            // rendering.
            s = MathOmmlConverter.NormalizePipeNorms(s);
        }

        // 去掉 \tag{x} 编号命令
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\\tag\{[^}]*\}", "");

        // Example: "$x = y \tag{1}$" loses its $ signs and then its \tag{1}, leaving "x = y".
        return s.Trim();
    }

    /// <summary>统计 LaTeX 中 \| 成对出现的次数</summary>
    private int CountPipePairs(string latex)
    {
        // Counts \| occurrences and halves them with integer division: "\|x\| + \|y\|" has 4,
        // giving 2 pairs; 3 occurrences give 1.
        int count = 0;
        int i = 0;
        while (i < latex.Length - 1)
        {
            if (latex[i] == '\\' && latex[i + 1] == '|')
            {
                count++;
                i += 2;
            }
            else
            {
                i++;
            }
        }
        return count / 2;
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;

        try
        {
            if (_mathRenderBrowser != null)
            {
                // Detaches the readiness handler before the browser is disposed.
                if (_mathRenderBrowser.CoreWebView2 != null && _navigationHandler != null)
                    _mathRenderBrowser.CoreWebView2.NavigationCompleted -= _navigationHandler;
                _mathRenderBrowser.Dispose();
                _mathRenderBrowser = null;
            }
        }
        catch (Exception)
        {
            // 释放时的异常可以忽略
        }
    }

    /// <summary>
    /// Assistive MathML makes MathJax attach a hidden &lt;math&gt; element to each rendered
    /// formula, which getMathMLString prefers. Script sources are tried in order after load errors;
    /// if all fail, mathjaxReady is never set and initialization times out. renderFormula swaps in
    /// a fresh output div, wraps the text in \[ \] display delimiters, and sets the done flag on
    /// success or failure. Without MathJax loaded the flag stays false.
    /// </summary>
    private static readonly string MathRenderHtml = @"<!DOCTYPE html>
<html><head><meta charset='UTF-8'>
<script>
MathJax = {
  options: { enableAssistiveMml: true },
  tex: { inlineMath:[['$','$'],['\\(','\\)']], displayMath:[['$$','$$'],['\\[','\\]']], processEscapes:true },
  svg: { fontCache:'global' },
  startup: { ready() { MathJax.startup.defaultReady(); window.mathjaxReady=true; } }
};
var cdnList = [
  'https://cdn.jsdelivr.net/npm/mathjax@3/es5/tex-mml-svg.js',
  'https://unpkg.com/mathjax@3/es5/tex-mml-svg.js',
  'https://cdnjs.cloudflare.com/ajax/libs/mathjax/3.2.2/es5/tex-mml-svg.min.js'
];
var cdnIndex = 0;
function loadNextCdn() {
  if (cdnIndex >= cdnList.length) return;
  var s = document.createElement('script');
  s.src = cdnList[cdnIndex++]; s.async = true;
  s.onerror = function() { loadNextCdn(); };
  document.head.appendChild(s);
}
loadNextCdn();
</script>
</head><body>
<div id='output'></div>
<script>
window._renderDone = false;

// 步骤1：触发渲染（同步返回 'ok'）
function renderFormula(formula) {
  window._renderDone = false;
  var oldOut = document.getElementById('output');
  if (oldOut && window.MathJax && MathJax.typesetClear) {
    try { MathJax.typesetClear([oldOut]); } catch(e) {}
  }
  var newOut = document.createElement('div');
  newOut.id = 'output';
  if (oldOut) oldOut.parentNode.replaceChild(newOut, oldOut);
  newOut.textContent = '\\[' + formula + '\\]';
  if (window.MathJax && MathJax.typesetPromise) {
    MathJax.typesetPromise([newOut]).then(function() {
      window._renderDone = true;
    }).catch(function() { window._renderDone = true; });
  }
  return 'ok';
}

// 步骤2：读取渲染完成标志（同步）
function isRenderDone() {
  return window._renderDone;
}

// 步骤3：获取 MathML 字符串（同步）
function getMathMLString() {
  var el = document.getElementById('output');
  if (!el) return '';
  var assistive = el.querySelector('mjx-assistive-mml');
  var math = null;
  if (assistive) {
    math = assistive.querySelector('math');
  }
  if (!math) {
    math = el.querySelector('math');
  }
  if (!math) return '';
  
  // 使用 outerHTML 获取 MathML（与 XMLSerializer 相同，但更直接）
  var mathML = math.outerHTML;
  
  // 不做任何解码，保留 &gt;/&lt; 为 XML 实体
  // 说明：
  //   outerHTML 会把 > 和 < 编码为 &gt;/&lt;，它们是合法 XML 实体。
  //   XmlDocument.LoadXml 会正确解析它们为字符 > 和 <。
  //   XSLT 和 OuterXml 会正确处理这些字符的编码。
  // 与旧版本（MarkdownExportPage.xaml-1190.cs.tmp）行为一致。
  
  return mathML;
}
</script>
</body></html>";
}
