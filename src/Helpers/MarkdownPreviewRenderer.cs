/*
 * Turns Markdown into a standalone HTML page for a WebView2 preview. LaTeX formulas are swapped
 * for HTML-comment placeholders before Markdig runs, so its emphasis and escaping rules cannot
 * change them. Afterwards the formulas are put back HTML-encoded for MathJax to typeset in the
 * browser. The page wraps the body with a stylesheet, an optional MathJax loader, and a Mermaid
 * loader that turns mermaid code blocks into diagrams. A fresh nonce per page goes into both the
 * Content-Security-Policy and the inline script tags, so only those scripts and the scripts they
 * insert can run.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using Markdig;
using Microsoft.Web.WebView2.Wpf;
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Helpers;

public static class MarkdownPreviewRenderer
{
    /// <summary>
    /// Default stylesheet used by ConvertToHtml; ConvertToHtmlWithCss puts whatever CSS it is given
    /// into the style element unchanged, so a custom sheet replaces all of these rules.
    /// </summary>
    private const string DefaultCss = @"
body { font-family: 'Microsoft YaHei', 'Segoe UI', Arial, sans-serif; padding: 24px;
       line-height: 1.8; color: #1F2937; background: white; max-width: 100%; }
h1 { font-size: 28px; margin-top: 0; margin-bottom: 20px; padding-bottom: 10px;
     border-bottom: 2px solid #2A6EBB; color: #1F2937; }
h2 { font-size: 24px; margin-top: 30px; margin-bottom: 15px; color: #1F2937; }
h3 { font-size: 20px; margin-top: 25px; margin-bottom: 10px; color: #374151; }
h4 { font-size: 18px; margin-top: 20px; margin-bottom: 8px; color: #4B5563; }
p { margin-bottom: 16px; text-align: justify; }
ul, ol { margin-left: 20px; margin-bottom: 16px; }
li { margin-bottom: 8px; }
blockquote { border-left: 4px solid #2A6EBB; padding: 12px 16px; margin: 0 0 16px 0;
             color: #4B5563; font-style: italic; background: #F8FAFC; border-radius: 0 8px 8px 0; }
code { background: #F3F4F6; padding: 2px 6px; border-radius: 4px;
       font-family: 'Consolas','Courier New',monospace; font-size: 14px; color: #DC2626; }
pre { background: #1F2937; color: #E5E7EB; padding: 16px; border-radius: 8px;
      overflow-x: auto; margin-bottom: 16px; }
pre code { background: none; padding: 0; color: inherit; }
table { border-collapse: collapse; width: 100%; margin-bottom: 16px; }
th, td { border: 1px solid #D1D5DB; padding: 12px; text-align: left; }
th { background: #F8FAFC; font-weight: 600; }
tr:nth-child(even) { background: #F9FAFB; }
hr { border: none; border-top: 1px solid #E5E7EB; margin: 24px 0; }
img { max-width: 100%; height: auto; border-radius: 8px; }
a { color: #2A6EBB; text-decoration: none; }
a:hover { text-decoration: underline; }
.mjx-chtml { font-size: 110% !important; }
";

    // MathJax loaded from several CDNs as fallback
    private const string MathJaxScript = @"
<script>
window.MathJax = {
  tex: { inlineMath: [['$','$'], ['\\(','\\)']], displayMath: [['$$','$$'], ['\\[','\\]']],
         processEscapes: true, processEnvironments: true, tags: 'ams' },
  svg: { fontCache: 'global' },
  options: { skipHtmlTags: ['script','noscript','style','textarea','pre','code'] },
  startup: { pageReady: () => MathJax.startup.defaultPageReady() }
};
var cdns = [
  'https://cdn.jsdelivr.net/npm/mathjax@3/es5/tex-svg.js',
  'https://unpkg.com/mathjax@3/es5/tex-svg.js',
  'https://cdnjs.cloudflare.com/ajax/libs/mathjax/3.2.2/es5/tex-svg.min.js'
];
var loaded = false;
for (var i = 0; i < cdns.length; i++) {
  var s = document.createElement('script');
  s.src = cdns[i]; s.async = true;
  s.onload = function() { loaded = true; };
  s.onerror = function() { if (i === cdns.length - 1 && !loaded) console.log('MathJax CDN failed'); };
  document.head.appendChild(s);
}
</script>";

    // Mermaid: convert Markdig's <pre><code class="language-mermaid"> into Mermaid's <div class="mermaid">
    private const string MermaidScript = @"
<script>
(function() {
  var s = document.createElement('script');
  s.src = 'https://cdn.jsdelivr.net/npm/mermaid@10/dist/mermaid.min.js';
  s.onload = function() {
    mermaid.initialize({ startOnLoad: false, theme: 'neutral', securityLevel: 'antiscript' });
    // Markdig renders fenced code blocks as <pre><code class=""language-mermaid"">code</code></pre>
    // Mermaid needs <div class=""mermaid"">code</div>
    var blocks = document.querySelectorAll('pre code.language-mermaid');
    blocks.forEach(function(code) {
      var pre = code.parentElement;
      var wrapper = document.createElement('div');
      wrapper.className = 'mermaid';
      wrapper.style.background = 'white';
      wrapper.style.padding = '20px';
      wrapper.style.borderRadius = '8px';
      wrapper.style.marginBottom = '16px';
      wrapper.textContent = code.textContent;
      pre.parentNode.replaceChild(wrapper, pre);
    });
    mermaid.run();
  };
  s.onerror = function() { console.log('Mermaid CDN failed to load'); };
  document.head.appendChild(s);
})();
</script>";

    /// <summary>
    /// Builds a full page with MathJax and navigates the control to it. CoreWebView2 must already
    /// be initialized, since it is null until EnsureCoreWebView2Async completes.
    /// </summary>
    public static void Render(WebView2 webView, string markdown)
    {
        // Conversion runs on the calling thread; only the navigation is marshalled to the UI
        // thread.
        var html = ConvertToHtml(markdown);
        // Invoke blocks the caller until the delegate has run on the control's dispatcher thread,
        // which WebView2 requires for CoreWebView2 calls.
        webView.Dispatcher.Invoke(() =>
        {
            webView.CoreWebView2.NavigateToString(html);
        });
    }

    /// <summary>
    /// Returns only the body fragment, with no head, styles or scripts; null or empty input gives
    /// an empty string.
    /// </summary>
    public static string ConvertMarkdown(string markdown)
    {
        if (string.IsNullOrEmpty(markdown))
            return "";

        // Maps each placeholder key to its formula text; ProtectLatex fills it and the loop below
        // reads it back after Markdig.
        var placeholders = new Dictionary<string, string>();
        var protectedText = ProtectLatex(markdown, placeholders);
        // A new pipeline is built on each call; the advanced extensions add tables and the fenced
        // code blocks that the Mermaid loader later rewrites.
        var pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
        var html = Markdown.ToHtml(protectedText, pipeline);

        // Each key can come out of Markdig in two forms, so both are replaced.
        foreach (var pair in placeholders)
        {
            // 去掉引用块中公式行首的 > 标记
            var latex = Regex.Replace(pair.Value, @"^\s*>+\s*", "", RegexOptions.Multiline);
            // Keys passed through as raw HTML comments become the encoded formula with leading >
            // quote markers stripped from each line, so a formula inside a blockquote reaches
            // MathJax as plain TeX. Encoding keeps < and & inside formulas from being read as
            // markup.
            html = html.Replace(pair.Key, WebUtility.HtmlEncode(latex));
            // Keys that Markdig escaped as text, such as inside code spans, appear as
            // &lt;!--...--&gt;; they get the original formula, markers kept, encoded.
            html = html.Replace(WebUtility.HtmlEncode(pair.Key), WebUtility.HtmlEncode(pair.Value));
        }
        return html;
    }

    /// <summary>
    /// 用占位符替换 LaTeX 公式，防止被 Markdown 渲染器破坏。
    /// </summary>
    private static string ProtectLatex(string text, Dictionary<string, string> placeholders)
    {
        // idx is shared by all four passes, so every key in one call is distinct. For example,
        // '\[a\] and $b$' becomes '<!--LTXD0--> and <!--LTD1-->'.
        int idx = 0;

        // 块级公式 \[...\]
        text = Regex.Replace(text, @"\\\[([\s\S]*?)\\\]", m =>
        {
            // Lazy match across newlines up to the first \]; the whole match, delimiters included,
            // is stored.
            var key = $"<!--LTXD{idx++}-->";
            placeholders[key] = m.Value;
            return key;
        });

        // 行内公式 \(...\)
        text = Regex.Replace(text, @"\\+\(([\s\S]*?)\\+\)", m =>
        {
            var key = $"<!--LTXI{idx++}-->";
            // The pattern accepts one or more backslashes before each parenthesis, but the stored
            // value always has exactly one, so '\\(x\\)' is stored as '\(x\)'.
            placeholders[key] = @"\(" + m.Groups[1].Value + @"\)";
            return key;
        });

        // 先处理块级公式 $$...$$，避免与行内 $...$ 冲突
        text = Regex.Replace(text, @"\$\$([\s\S]*?)\$\$", m =>
        {
            // Must run before the single-dollar pass; otherwise '$$a$$' would yield '$', a key for
            // '$a$', then '$'. Dollars inside \[...\] are already hidden by the first pass.
            var key = $"<!--LTDD{idx++}-->";
            placeholders[key] = m.Value;
            return key;
        });

        // 行内公式 $...$（要求非空且不含换行）
        text = Regex.Replace(text, @"\$([^$\n]+?)\$", m =>
        {
            // Needs at least one character with no $ or newline between the dollars, so '$$' with
            // nothing inside, or a $ whose partner is on another line, stays as text.
            var key = $"<!--LTD{idx++}-->";
            placeholders[key] = m.Value;
            return key;
        });

        // Returns the text with keys in place; the formulas themselves reach the caller only
        // through the placeholders dictionary.
        return text;
    }

    public static string ConvertToHtml(string markdown, bool includeMathJax = true)
    {
        return ConvertToHtmlWithCss(markdown, DefaultCss, includeMathJax);
    }

    /// <summary>
    /// Any CSS can be supplied; the Mermaid loader is always included, while MathJax is optional.
    /// </summary>
    public static string ConvertToHtmlWithCss(string markdown, string css, bool includeMathJax = true)
    {
        var bodyHtml = ConvertMarkdown(markdown);
        // 16 random bytes in Base64 give a 24-character nonce, new for every page.
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        // Without MathJax the restored formulas stay visible as encoded TeX text.
        var mathJaxHeader = includeMathJax ? WithNonce(MathJaxScript, nonce) : "";
        var mermaidHeader = WithNonce(MermaidScript, nonce);
        // 'strict-dynamic' lets scripts created by a nonce-bearing script run, which both loaders
        // rely on because they add CDN script elements with createElement. object-src and base-uri
        // 'none' block plugins and base rewriting. No style directive is set, so the inline style
        // element still applies.
        var csp = $"script-src 'nonce-{nonce}' 'strict-dynamic'; object-src 'none'; base-uri 'none'";

        // The CSP meta tag comes before the scripts because a policy in a meta tag governs only
        // content after it.
        return $@"<!DOCTYPE html><html><head><meta charset='utf-8'><meta http-equiv=""Content-Security-Policy"" content=""{csp}""><style>{css}</style>{mathJaxHeader}{mermaidHeader}</head><body>{bodyHtml}</body></html>";
    }

    private static string WithNonce(string script, string nonce)
    {
        // Only the literal '<script>' opening tag matches, so any script tag given attributes in
        // the constants would get no nonce and be blocked.
        return script.Replace("<script>", $"<script nonce=\"{nonce}\">");
    }
}
