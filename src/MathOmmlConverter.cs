/*
 * Converts MathML into OMML markup and prepares LaTeX before it is turned into MathML.
 * MathMLToOmml first tries the XSLT path: it cleans up entities, adds the MathML namespace, loads
 * the DOM and runs a compiled stylesheet. That stylesheet is built once and cached in a
 * lock-guarded static field. Its output is then unwrapped from any oMathPara and given the m:
 * prefix. If any step throws, the fallback walks the same cleaned DOM recursively through
 * ConvertMathMLNode and ConvertMrowChildren, appending OMML text to one shared StringBuilder.
 * PreprocessLatex is independent and only rewrites LaTeX source text.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;
using System.IO;
using System.Reflection;

namespace AcademicPaperAssistant;

/// <summary>
/// 将MathML转换为OMML（Office Math Markup Language）
/// 使用 Microsoft 官方 MML2OMML.XSL 样式表实现转换
/// </summary>
internal static class MathOmmlConverter
{
    /// <summary>
    /// Guards the one-time build of the stylesheet in GetXslt so that concurrent callers compile it
    /// at most once.
    /// </summary>
    private static readonly object _xsltLock = new object();
    /// <summary>
    /// Cached compiled stylesheet. It stays null until a load succeeds, so a missing stylesheet is
    /// searched for again on every call.
    /// </summary>
    private static XslCompiledTransform _xslt;

    /// <summary>
    /// 将MathML字符串转换为OMML XML
    /// 优先使用 XSLT 转换，失败时回退到手动转换
    /// </summary>
    public static string MathMLToOmml(string mathML)
    {
        // Any exception lands in the fallback, including a missing stylesheet, an XML parse error
        // or a transform failure.
        try
        {
            return MathMLToOmmlViaXslt(mathML);
        }
        catch (Exception)
        {
            // The fallback repeats the sanitising and namespace steps itself, because the failed
            // attempt's intermediate string is discarded.
            return MathMLToOmmlFallback(mathML);
        }
    }

    /// <summary>
    /// 预处理LaTeX：移除 \tag{N}，并规范化 \|...\| 范数语法
    /// </summary>
    public static string PreprocessLatex(string latex)
    {
        // 仅移除 \tag{N}，不剥离其他格式
        latex = Regex.Replace(latex, @"\\tag\{[^}]*\}", "");

        // 将 \|text\| 规范化为 \left\|text\right\|（PPTX 渲染器更可靠）
        latex = NormalizePipeNorms(latex);

        // For example, "\|v\| = 1 \tag{3}" becomes "\left\|v\right\| = 1 ", keeping the space that
        // stood before the tag.
        return latex;
    }

    /// <summary>
    /// 规范化MathML中的实体引用：对不在XML标准实体中的命名实体
    /// 替换为对应的数字字符引用（如 &nbsp; → &#160;）
    /// </summary>
    private static string SanitizeMathML(string ml)
    {
        // 常见非标准命名实体 → 数字字符引用
        ml = ml
            .Replace("&nbsp;", "&#160;")
            .Replace("&ensp;", "&#8194;")
            .Replace("&emsp;", "&#8195;")
            .Replace("&thinsp;", "&#8201;")
            .Replace("&ndash;", "&#8211;")
            .Replace("&mdash;", "&#8212;")
            .Replace("&lsquo;", "&#8216;")
            .Replace("&rsquo;", "&#8217;")
            .Replace("&ldquo;", "&#8220;")
            .Replace("&rdquo;", "&#8221;")
            .Replace("&hellip;", "&#8230;")
            .Replace("&times;", "&#215;")
            .Replace("&minus;", "&#8722;")
            .Replace("&sdot;", "&#8901;")
            .Replace("&le;", "&#8804;")
            .Replace("&ge;", "&#8805;")
            .Replace("&ne;", "&#8800;")
            .Replace("&approx;", "&#8776;")
            .Replace("&equiv;", "&#8801;")
            .Replace("&sim;", "&#8764;")
            .Replace("&cong;", "&#8773;")
            .Replace("&infin;", "&#8734;")
            .Replace("&forall;", "&#8704;")
            .Replace("&exist;", "&#8707;")
            .Replace("&empty;", "&#8709;")
            .Replace("&isin;", "&#8712;")
            .Replace("&notin;", "&#8713;")
            .Replace("&ni;", "&#8715;")
            .Replace("&prod;", "&#8719;")
            .Replace("&sum;", "&#8721;")
            .Replace("&part;", "&#8706;")
            .Replace("&nabla;", "&#8711;")
            .Replace("&lowast;", "&#8727;")
            .Replace("&prop;", "&#8733;")
            .Replace("&ang;", "&#8736;")
            .Replace("&perp;", "&#8869;")
            .Replace("&parallel;", "&#8741;")
            .Replace("&and;", "&#8743;")
            .Replace("&or;", "&#8744;")
            .Replace("&cap;", "&#8745;")
            .Replace("&cup;", "&#8746;")
            .Replace("&int;", "&#8747;")
            .Replace("&there4;", "&#8756;")
            .Replace("&asymp;", "&#8776;")
            .Replace("&ne;", "&#8800;")
            .Replace("&equiv;", "&#8801;");

        // 移除孤立 & （非合法实体引用）
        // 匹配 & 后不是合法的实体模式（标准实体，或 # 后跟数字/x 后跟十六进制数字）
        ml = Regex.Replace(ml, @"&(?!(amp;|lt;|gt;|quot;|apos;|#\d+;|#x[0-9a-fA-F]+;))", "&amp;");

        // Order matters: named entities are turned into numeric references first, so the escape
        // step leaves them intact. Any & that does not begin one of the five XML entities or a
        // numeric reference becomes &amp;. So "a & b" loads as "a &amp; b", and a named entity
        // missing from the list above loads as literal text instead of failing to parse.
        return ml;
    }

    /// <summary>
    /// 使用 XSLT 将 MathML 转换为 OMML
    /// </summary>
    private static string MathMLToOmmlViaXslt(string mathML)
    {
        // Trimming lets the later StartsWith check and the root-element parse see the markup
        // without surrounding whitespace.
        var trimmed = mathML.Trim();
        trimmed = SanitizeMathML(trimmed);
        // The MathML namespace is added only when the text has no "xmlns" anywhere. Without it the
        // stylesheet's namespaced templates would not match the elements.
        if (!trimmed.Contains("xmlns"))
            trimmed = trimmed.Replace("<math", "<math xmlns=\"http://www.w3.org/1998/Math/MathML\"");

        var doc = new XmlDocument();
        try
        {
            // The first attempt uses the sanitised text as is.
            doc.LoadXml(trimmed);
        }
        catch (XmlException)
        {
            // 如果仍然失败，将所有孤立 & 转义为 &amp;
            trimmed = trimmed.Replace("&", "&amp;")
                           .Replace("&amp;amp;", "&amp;"); // 修复已转义的
            // Second attempt: every & is escaped, then "&amp;amp;" is collapsed so that an
            // existing &amp; is not doubled. If this load also throws, the exception reaches
            // MathMLToOmml, which switches to the fallback.
            doc.LoadXml(trimmed);
        }

        var sb = new StringBuilder();
        // Omitting the declaration keeps the result a bare fragment that can be embedded in a
        // larger document.
        var writerSettings = new XmlWriterSettings { OmitXmlDeclaration = true };
        using (var writer = XmlWriter.Create(sb, writerSettings))
        {
            var xslt = GetXslt();
            // Passes no arguments; the writer is disposed by the using block before sb is read, so
            // all output is flushed.
            xslt.Transform(doc.CreateNavigator(), null, writer);
        }

        var result = sb.ToString();

        // XSLT 输出可能包含 <m:oMathPara> 包装器，需要提取其中的 <m:oMath>
        if (result.Contains("oMathPara"))
        {
            // The transform output is parsed again so that the inner oMath can be found by XPath
            // instead of by string matching.
            var xdoc = new XmlDocument();
            xdoc.LoadXml(result);
            var nsMgr = new XmlNamespaceManager(xdoc.NameTable);
            nsMgr.AddNamespace("m", "http://schemas.openxmlformats.org/officeDocument/2006/math");
            // Tries the prefixed path first, then any element whose local name is oMath, whatever
            // its prefix. If neither matches, the wrapped output is returned unchanged.
            var omathNode = xdoc.SelectSingleNode("m:oMathPara/m:oMath", nsMgr)
                         ?? xdoc.SelectSingleNode("//*[local-name()='oMath']");
            if (omathNode != null)
                result = omathNode.OuterXml;
        }

        // 确保 OMML 有 m: 命名空间前缀（XSLT 可能在 OMML 命名空间中省略前缀）
        if (result.StartsWith("<oMath", StringComparison.Ordinal))
        {
            // Only the root tags are renamed to m:oMath, and the m prefix is declared on the
            // opening tag.
            result = result
                .Replace("<oMath ", "<m:oMath xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\" ")
                .Replace("<oMath>", "<m:oMath xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\">")
                .Replace("</oMath>", "</m:oMath>");
        }
        else if (result.Contains("<m:oMath") && !result.Contains("xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\""))
        {
            // Adds the m namespace declaration to every "<m:oMath" start when the fragment lacks
            // it, so the fragment parses on its own.
            result = result.Replace("<m:oMath", "<m:oMath xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\"");
        }

        // The result is an OMML fragment with an oMath root, either from the stylesheet or patched
        // by the steps above.
        return result;
    }

    /// <summary>
    /// 获取编译好的 XSLT 转换器（线程安全延迟初始化）
    /// </summary>
    private static XslCompiledTransform GetXslt()
    {
        // Fast path with no locking once the stylesheet is cached.
        if (_xslt != null)
            return _xslt;

        lock (_xsltLock)
        {
            // Checked again inside the lock because another thread may have finished loading while
            // this one waited.
            if (_xslt != null)
                return _xslt;

            var transform = new XslCompiledTransform();

            // 优先：从嵌入的资源流加载
            var assembly = Assembly.GetExecutingAssembly();
            // The embedded resource takes precedence over any file on disk.
            using var resourceStream = assembly.GetManifestResourceStream("AcademicPaperAssistant.MML2OMML.XSL");
            if (resourceStream != null)
            {
                // The reader and the resource stream are both disposed when the lock block ends,
                // after Load has consumed them.
                using var reader = XmlReader.Create(resourceStream);
                transform.Load(reader);
                _xslt = transform;
                return _xslt;
            }

            // 备选：从文件系统路径加载
            var candidates = new[]
            {
                @"C:\Program Files\Microsoft Office\root\Office16\MML2OMML.XSL",
                @"C:\Program Files (x86)\Microsoft Office\root\Office16\MML2OMML.XSL",
                @"C:\Program Files\Microsoft Office\Office16\MML2OMML.XSL",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MML2OMML.XSL"),
            };

            // Candidates are tried in array order, and the first existing file wins. The program
            // directory is checked last.
            var xslPath = candidates.FirstOrDefault(File.Exists);
            if (xslPath != null)
            {
                // The field is assigned only after Load returns, so a failed load leaves the cache
                // empty.
                transform.Load(xslPath);
                _xslt = transform;
                return _xslt;
            }

            // Caught by MathMLToOmml, which then takes the fallback path.
            throw new FileNotFoundException(
                "找不到 MML2OMML.XSL：请确保 Microsoft Office 已安装，或将 MML2OMML.XSL 放置在程序目录中。");
        }
    }

    /// <summary>
    /// 备用手动转换方案（XSLT 不可用时使用）
    /// </summary>
    private static string MathMLToOmmlFallback(string mathML)
    {
        var doc = new XmlDocument();
        var trimmed = mathML.Trim();
        trimmed = SanitizeMathML(trimmed);
        if (!trimmed.Contains("xmlns"))
            trimmed = trimmed.Replace("<math", "<math xmlns=\"http://www.w3.org/1998/Math/MathML\"");
        // Unlike the XSLT path, there is no retry here. A parse error propagates to the caller of
        // MathMLToOmml.
        doc.LoadXml(trimmed);

        var sb = new StringBuilder();
        sb.Append("<m:oMath xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\">");
        // Starts at the root math element, whose children are converted as an mrow. Every nested
        // construct appends into this same builder.
        ConvertMathMLNode(doc.DocumentElement, sb);
        sb.Append("</m:oMath>");
        return sb.ToString();
    }

    /// <summary>
    /// Escapes text for element content and for the double-quoted attribute values built by the
    /// converters. Existing entities are decoded first, so text that was already escaped is not
    /// escaped twice. For example, "a &amp;lt; b &amp; c" becomes "a &lt; b &amp; c", then "a
    /// &amp;lt; b &amp;amp; c". Null and empty strings are returned unchanged.
    /// </summary>
    private static string XmlEscape(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        // 先解码已有的 XML 实体（防止双重转义）
        s = s.Replace("&amp;", "&")
             .Replace("&lt;", "<")
             .Replace("&gt;", ">")
             .Replace("&quot;", "\"")
             .Replace("&apos;", "'");
        // 再按 XML 规则编码
        return s.Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
    }

    /// <summary>
    /// 判断一个字符是否是 Unicode n-ary 运算符
    /// </summary>
    private static bool IsNaryOperator(string ch)
    {
        // The comparison is on the whole trimmed text, so "∑∑" or an operator with extra
        // characters does not count.
        return ch == "∑" || ch == "∏" || ch == "∐" || ch == "∫" ||
               ch == "∬" || ch == "∭" || ch == "∮" || ch == "⋃" || ch == "⋂";
    }

    /// <summary>
    /// 判断 mover/munder 是否为重音节点
    /// 检查 accent 属性或第二个子节点的文本内容
    /// </summary>
    private static bool IsAccent(XmlNode node)
    {
        // 检查 accent 属性或 accentunder 属性是否为 "true"
        var accentAttr = node.Attributes?["accent"]?.Value;
        // If accent is absent, accentunder is read instead. When accent is present with a value
        // other than "true", accentunder is never consulted.
        if (accentAttr == null)
            accentAttr = node.Attributes?["accentunder"]?.Value;
        if (accentAttr == "true")
            return true;

        // 检查第二个子节点是否为重音符号、组合重音字符、箭头或 ASCII 重音字符
        if (node.ChildNodes.Count >= 2)
        {
            // The second child is the over-script in mover. Its trimmed text must be exactly one
            // character to be treated as an accent mark.
            var under = node.ChildNodes[1]?.InnerText?.Trim() ?? "";
            if (under.Length == 1)
            {
                char c = under[0];
                // For example, mover(x, "^") returns true and is emitted as m:acc with chr "^",
                // whereas mover(x, "ab") returns false and becomes limUpp.
                return c == '\u02D9' || c == '\u00A8' || c == '\u02C6' || // ˙ ¨ ˆ
                       c == '\u02DC' || c == '\u00AF' || c == '\u0307' || // ˜ ¯ ◌̇
                       c == '\u0308' || c == '\u0302' || c == '\u0303' || // ◌̈ ◌̂ ◌̃
                       c == '\u0304' || c == '\u20D7' || c == '\u2192' || // ◌̄ ◌⃗ →
                       c == '\u02D8' || c == '\u02DA' || c == '\u02C7' || // ˘ ˚ ˇ
                       c == '.' || c == '^' || c == '~' ||                  // ASCII 变体
                       c == '\u0305';                                       // ◌̅
            }
        }

        // Fewer than two children, or a multi-character script without the attribute, means no
        // accent.
        return false;
    }

    /// <summary>
    /// 转换 mrow 的子节点，处理 n-ary 运算符与 e 内容的正确包裹
    /// 格式为：<m:nary>...<m:sub>下限</m:sub><m:sup>上限</m:sup><m:e>被积表达式</m:e></m:nary>
    /// </summary>
    private static void ConvertMrowChildren(XmlNodeList children, StringBuilder sb)
    {
        // 将子节点列表转为列表以便遍历
        var childList = new List<XmlNode>();
        // The children are copied into a fixed list so the loop can index ahead and consume
        // several siblings in one step.
        foreach (XmlNode child in children)
        {
            childList.Add(child);
        }

        int i = 0;
        // Advances by index rather than foreach because a n-ary operator swallows the siblings
        // after it.
        while (i < childList.Count)
        {
            var child = childList[i];

            // 检测 n-ary 运算符（munderover/munder/mover 包含 n-ary 字符）
            if ((child.LocalName == "munderover" || child.LocalName == "munder" || child.LocalName == "mover") &&
                child.ChildNodes.Count >= 1)
            {
                // A large operator is recognised by the trimmed text of the first child, the base
                // of the under/over construct.
                var opText = child.ChildNodes[0]?.InnerText?.Trim() ?? "";
                if (IsNaryOperator(opText))
                {
                    // 收集 n-ary 后面的所有兄弟节点作为表达式内容
                    i++; // 跳过运算符节点本身
                    // Every remaining sibling up to the end of this row becomes the operand. For
                    // example, mrow[∑ with limits i=1 and n, x, +, y] puts "x+y" inside one m:e.
                    var eContent = new StringBuilder();
                    while (i < childList.Count)
                    {
                        ConvertMathMLNode(childList[i], eContent);
                        i++;
                    }

                    // The operand is converted before the nary wrapper is written, since
                    // ConvertNaryNode needs the finished m:e text.
                    ConvertNaryNode(child, sb, eContent.ToString());
                    // i already points past the last sibling, so the outer loop ends here.
                    continue;
                }
            }

            // Ordinary children are converted one at a time in document order.
            ConvertMathMLNode(child, sb);
            i++;
        }
    }

    /// <summary>
    /// 输出 n-ary 节点（e 包裹在 nary 内部）
    /// </summary>
    private static void ConvertNaryNode(XmlNode node, StringBuilder sb, string eContent)
    {
        var opText = node.ChildNodes[0]?.InnerText?.Trim() ?? "";
        // When the base text is empty, no chr element is written.
        var chrVal = !string.IsNullOrEmpty(opText) ? $"<m:chr m:val=\"{XmlEscape(opText)}\"/>" : "";

        // munderover with both limits gives a sub and a sup. Each branch needs the listed child
        // count, and its script children are converted in place.
        if (node.LocalName == "munderover" && node.ChildNodes.Count >= 3)
        {
            // 求和/积分等：下限 + 上限
            sb.Append($"<m:nary><m:naryPr>{chrVal}<m:limLoc m:val=\"undOvr\"/><m:ctrlPr/></m:naryPr>");
            sb.Append("<m:sub>");
            ConvertMathMLNode(node.ChildNodes[1], sb);
            sb.Append("</m:sub>");
            sb.Append("<m:sup>");
            ConvertMathMLNode(node.ChildNodes[2], sb);
            sb.Append("</m:sup>");
        }
        else if (node.LocalName == "munder" && node.ChildNodes.Count >= 2)
        {
            // 仅下限
            sb.Append($"<m:nary><m:naryPr>{chrVal}<m:limLoc m:val=\"undOvr\"/><m:supHide m:val=\"1\"/><m:ctrlPr/></m:naryPr>");
            sb.Append("<m:sub>");
            ConvertMathMLNode(node.ChildNodes[1], sb);
            sb.Append("</m:sub>");
            sb.Append("<m:sup/>");
        }
        else if (node.LocalName == "mover" && node.ChildNodes.Count >= 2)
        {
            // 仅上限
            sb.Append($"<m:nary><m:naryPr>{chrVal}<m:limLoc m:val=\"undOvr\"/><m:subHide m:val=\"1\"/><m:ctrlPr/></m:naryPr>");
            sb.Append("<m:sub/>");
            sb.Append("<m:sup>");
            ConvertMathMLNode(node.ChildNodes[1], sb);
            sb.Append("</m:sup>");
        }

        // e 包裹在 nary 内部（而非作为兄弟节点）
        sb.Append($"<m:e>{eContent}</m:e>");
        sb.Append("</m:nary>");
    }

    /// <summary>
    /// Recursive dispatcher on the element's local name, so namespace prefixes do not affect the
    /// choice. Each case appends well-formed OMML to sb, and children are converted through this
    /// method or ConvertMrowChildren.
    /// </summary>
    private static void ConvertMathMLNode(XmlNode node, StringBuilder sb)
    {
        // ChildNodes indexing can yield null for absent children, and this guard makes such calls
        // produce nothing.
        if (node == null) return;

        switch (node.LocalName)
        {
            case "semantics":
            case "math":
            case "mrow":
                // These containers add no OMML of their own. Their children are converted in a
                // row, which is where n-ary operands are gathered.
                ConvertMrowChildren(node.ChildNodes, sb);
                break;

            case "msup":
                // Script and fraction elements with too few children are dropped entirely, and
                // nothing is written for them.
                if (node.ChildNodes.Count >= 2)
                {
                    sb.Append("<m:sSup><m:sSupPr><m:ctrlPr/></m:sSupPr>");
                    sb.Append("<m:e>");
                    ConvertMathMLNode(node.ChildNodes[0], sb);
                    sb.Append("</m:e>");
                    sb.Append("<m:sup>");
                    ConvertMathMLNode(node.ChildNodes[1], sb);
                    sb.Append("</m:sup>");
                    sb.Append("</m:sSup>");
                }
                break;

            case "msub":
                if (node.ChildNodes.Count >= 2)
                {
                    sb.Append("<m:sSub><m:sSubPr><m:ctrlPr/></m:sSubPr>");
                    sb.Append("<m:e>");
                    ConvertMathMLNode(node.ChildNodes[0], sb);
                    sb.Append("</m:e>");
                    sb.Append("<m:sub>");
                    ConvertMathMLNode(node.ChildNodes[1], sb);
                    sb.Append("</m:sub>");
                    sb.Append("</m:sSub>");
                }
                break;

            case "msubsup":
                if (node.ChildNodes.Count >= 3)
                {
                    sb.Append("<m:sSubSup><m:sSubSupPr><m:ctrlPr/></m:sSubSupPr>");
                    sb.Append("<m:e>");
                    ConvertMathMLNode(node.ChildNodes[0], sb);
                    sb.Append("</m:e>");
                    sb.Append("<m:sub>");
                    ConvertMathMLNode(node.ChildNodes[1], sb);
                    sb.Append("</m:sub>");
                    sb.Append("<m:sup>");
                    ConvertMathMLNode(node.ChildNodes[2], sb);
                    sb.Append("</m:sup>");
                    sb.Append("</m:sSubSup>");
                }
                break;

            case "mfrac":
                if (node.ChildNodes.Count >= 2)
                {
                    sb.Append("<m:f><m:fPr><m:ctrlPr/></m:fPr>");
                    sb.Append("<m:num>");
                    ConvertMathMLNode(node.ChildNodes[0], sb);
                    sb.Append("</m:num>");
                    sb.Append("<m:den>");
                    ConvertMathMLNode(node.ChildNodes[1], sb);
                    sb.Append("</m:den>");
                    sb.Append("</m:f>");
                }
                break;

            case "msqrt":
                // msqrt holds any number of children as an implied row. The degree is hidden and
                // left empty.
                sb.Append("<m:rad><m:radPr><m:degHide m:val=\"1\"/><m:ctrlPr/></m:radPr><m:deg/><m:e>");
                ConvertMrowChildren(node.ChildNodes, sb);
                sb.Append("</m:e></m:rad>");
                break;

            case "mroot":
                sb.Append("<m:rad><m:radPr><m:ctrlPr/></m:radPr>");
                // MathML mroot lists the base first and the index second, while OMML writes deg
                // before e, so the children are taken in swapped order.
                sb.Append("<m:deg>");
                if (node.ChildNodes.Count > 1)
                    ConvertMathMLNode(node.ChildNodes[1], sb);
                sb.Append("</m:deg><m:e>");
                if (node.ChildNodes.Count > 0)
                    ConvertMathMLNode(node.ChildNodes[0], sb);
                sb.Append("</m:e></m:rad>");
                break;

            case "munder":
                if (node.ChildNodes.Count >= 2)
                {
                    // 大型运算符下方：带运算符时用 nary
                    var opUnder = node.ChildNodes[0]?.InnerText?.Trim() ?? "";
                    // A n-ary operator reached here is not inside an mrow scan, for example as the
                    // numerator of a fraction. It gets an empty operand.
                    if (IsNaryOperator(opUnder))
                    {
                        var chr = "<m:chr m:val=\"" + XmlEscape(opUnder) + "\"/>";
                        sb.Append($"<m:nary><m:naryPr>{chr}<m:limLoc m:val=\"undOvr\"/><m:supHide m:val=\"1\"/><m:ctrlPr/></m:naryPr>");
                        sb.Append("<m:sub>");
                        ConvertMathMLNode(node.ChildNodes[1], sb);
                        sb.Append("</m:sub>");
                        sb.Append("<m:sup/><m:e/></m:nary>");
                    }
                    else
                    {
                        // Non-operator under-scripts become a lower limit, such as "lim" over
                        // "x→0".
                        sb.Append("<m:limLow><m:limLowPr><m:ctrlPr/></m:limLowPr>");
                        sb.Append("<m:e>");
                        ConvertMathMLNode(node.ChildNodes[0], sb);
                        sb.Append("</m:e>");
                        sb.Append("<m:lim>");
                        ConvertMathMLNode(node.ChildNodes[1], sb);
                        sb.Append("</m:lim>");
                        sb.Append("</m:limLow>");
                    }
                }
                break;

            case "mover":
                if (node.ChildNodes.Count >= 2)
                {
                    // The branches are checked in order: n-ary operator first, then accent, then a
                    // generic upper limit.
                    var opOver = node.ChildNodes[0]?.InnerText?.Trim() ?? "";
                    if (IsNaryOperator(opOver))
                    {
                        // 大型运算符上方：用 nary
                        var chr = "<m:chr m:val=\"" + XmlEscape(opOver) + "\"/>";
                        sb.Append($"<m:nary><m:naryPr>{chr}<m:limLoc m:val=\"undOvr\"/><m:subHide m:val=\"1\"/><m:ctrlPr/></m:naryPr>");
                        sb.Append("<m:sub/>");
                        sb.Append("<m:sup>");
                        ConvertMathMLNode(node.ChildNodes[1], sb);
                        sb.Append("</m:sup>");
                        sb.Append("<m:e/></m:nary>");
                    }
                    else if (IsAccent(node))
                    {
                        // 重音（重音字符或重音属性）
                        var under = node.ChildNodes[1]?.InnerText?.Trim() ?? "";
                        // The accent character is the over-script's trimmed text. Despite the
                        // variable name, it is the mover's second child.
                        var chrVal = !string.IsNullOrEmpty(under) ? "<m:chr m:val=\"" + XmlEscape(under) + "\"/>" : "";
                        sb.Append($"<m:acc><m:accPr>{chrVal}<m:ctrlPr/></m:accPr>");
                        sb.Append("<m:e>");
                        ConvertMathMLNode(node.ChildNodes[0], sb);
                        sb.Append("</m:e>");
                        sb.Append("</m:acc>");
                    }
                    else
                    {
                        // 通用上方标注
                        sb.Append("<m:limUpp><m:limUppPr><m:ctrlPr/></m:limUppPr>");
                        sb.Append("<m:e>");
                        ConvertMathMLNode(node.ChildNodes[0], sb);
                        sb.Append("</m:e>");
                        sb.Append("<m:lim>");
                        ConvertMathMLNode(node.ChildNodes[1], sb);
                        sb.Append("</m:lim>");
                        sb.Append("</m:limUpp>");
                    }
                }
                break;

            case "munderover":
                if (node.ChildNodes.Count >= 3)
                {
                    // 以第一个子节点的文本作为 n-ary 运算符字符
                    var baseText = node.ChildNodes[0]?.InnerText?.Trim() ?? "";
                    // Any base text is used as the operator character, whether or not
                    // IsNaryOperator accepts it, and the operand stays empty.
                    var chrVal = !string.IsNullOrEmpty(baseText) ? "<m:chr m:val=\"" + XmlEscape(baseText) + "\"/>" : "";
                    sb.Append($"<m:nary><m:naryPr>{chrVal}<m:limLoc m:val=\"undOvr\"/><m:ctrlPr/></m:naryPr>");
                    sb.Append("<m:sub>");
                    ConvertMathMLNode(node.ChildNodes[1], sb);
                    sb.Append("</m:sub>");
                    sb.Append("<m:sup>");
                    ConvertMathMLNode(node.ChildNodes[2], sb);
                    sb.Append("</m:sup>");
                    sb.Append("<m:e></m:e>");
                    sb.Append("</m:nary>");
                }
                break;

            case "mfenced":
                // Missing attributes default to "(", ")" and ",". An attribute set to an empty
                // string suppresses that fence.
                var open = node.Attributes?["open"]?.Value ?? "(";
                var close = node.Attributes?["close"]?.Value ?? ")";
                var separators = node.Attributes?["separators"]?.Value ?? ",";
                if (!string.IsNullOrEmpty(open))
                    sb.Append("<m:r><m:t>" + XmlEscape(open) + "</m:t></m:r>");
                for (int idx = 0; idx < node.ChildNodes.Count; idx++)
                {
                    // Only the first separator character is used, between every pair of children.
                    // For example, three children with the defaults give "(a,b,c)".
                    if (idx > 0 && !string.IsNullOrEmpty(separators))
                        sb.Append("<m:r><m:t>" + XmlEscape(separators[0].ToString()) + "</m:t></m:r>");
                    ConvertMathMLNode(node.ChildNodes[idx], sb);
                }
                if (!string.IsNullOrEmpty(close))
                    sb.Append("<m:r><m:t>" + XmlEscape(close) + "</m:t></m:r>");
                break;

            case "mtable":
                // Only mtr rows and their mtd cells are emitted. Any other child of the table or
                // of a row is skipped.
                sb.Append("<m:m><m:mPr><m:ctrlPr/></m:mPr>");
                foreach (XmlNode row in node.ChildNodes)
                {
                    if (row.LocalName == "mtr")
                    {
                        sb.Append("<m:mr>");
                        foreach (XmlNode cell in row.ChildNodes)
                        {
                            if (cell.LocalName == "mtd")
                            {
                                sb.Append("<m:e>");
                                // The cell contents go through the row converter, so a n-ary
                                // operator inside a cell absorbs the rest of that cell.
                                ConvertMrowChildren(cell.ChildNodes, sb);
                                sb.Append("</m:e>");
                            }
                        }
                        sb.Append("</m:mr>");
                    }
                }
                sb.Append("</m:m>");
                break;

            case "mtext":
            case "mi":
            case "mn":
            case "ms":
                // InnerText is used untrimmed here, unlike the #text case. Empty token elements
                // produce no run.
                var text = node.InnerText ?? "";
                if (!string.IsNullOrEmpty(text))
                    sb.Append("<m:r><m:t>" + XmlEscape(text) + "</m:t></m:r>");
                break;

            case "mo":
                // The operator text becomes a plain run, and an empty mo is skipped.
                var op = node.InnerText ?? "";
                if (op == "‖" || op == "∥" || op.Trim() == "||")
                    sb.Append("<m:r><m:t>" + XmlEscape(op) + "</m:t></m:r>");
                else if (!string.IsNullOrEmpty(op))
                    sb.Append("<m:r><m:t>" + XmlEscape(op) + "</m:t></m:r>");
                break;

            case "mspace":
                // Every mspace becomes a single preserved space, whatever its width attributes
                // say.
                sb.Append("<m:r><m:t xml:space=\"preserve\"> </m:t></m:r>");
                break;

            case "mphantom":
            case "mpadded":
            case "mstyle":
            case "merror":
                // The styling and padding wrappers are not rendered as such; only their contents
                // are emitted. mphantom content therefore becomes visible.
                ConvertMrowChildren(node.ChildNodes, sb);
                break;

            case "annotation":
            case "annotation-xml":
                // Annotations are dropped, so semantics yields only its presentation markup.
                break;

            case "#text":
                // Loose text between elements is trimmed, and whitespace-only nodes add nothing.
                var textContent = node.Value?.Trim() ?? "";
                if (!string.IsNullOrEmpty(textContent))
                    sb.Append("<m:r><m:t>" + XmlEscape(textContent) + "</m:t></m:r>");
                break;

            default:
                // Unknown elements pass their children through. Comments and other childless nodes
                // produce nothing.
                ConvertMrowChildren(node.ChildNodes, sb);
                break;
        }
    }

    /// <summary>
    /// 预处理：将 LaTeX \| 单竖线范数规范化为 \left\|...\right\| 成对格式
    /// PPTX 渲染器（Office OMML）把成对 \left\|...\right\| 正确渲染为双竖线，
    /// 而 \|...\| 单独使用时会退化为单竖线或空白。
    /// </summary>
    public static string NormalizePipeNorms(string latex)
    {
        // Scans the string left to right and copies it into sb, rewriting only bare \| pairs.
        var sb = new StringBuilder();
        int i = 0;

        // Existing \left\| and \right\| tokens are copied whole first, so their \| is never taken
        // as a bare opener.
        while (i < latex.Length)
        {
            // 跳过已有的 \left\| 或 \right\|
            if (i + 6 < latex.Length && latex.Substring(i, 7) == @"\left\|")
            {
                sb.Append(@"\left\|");
                i += 7;
                continue;
            }
            // The length guards keep Substring inside the string near its end.
            if (i + 7 < latex.Length && latex.Substring(i, 8) == @"\right\|")
            {
                sb.Append(@"\right\|");
                i += 8;
                continue;
            }

            // 检测裸 \| ... \|
            if (i + 1 < latex.Length && latex[i] == '\\' && latex[i + 1] == '|')
            {
                // 查找匹配的关闭 \| — 追踪括号深度
                int closeIdx = -1;
                // Braces are tracked so that a \| inside a group such as {\|a\|} cannot close an
                // opener outside that group.
                int depth = 0;
                // The scan stops one short of the end because a closer needs two characters.
                for (int j = i + 2; j < latex.Length - 1; j++)
                {
                    if (latex[j] == '{') { depth++; continue; }
                    if (latex[j] == '}') { depth--; continue; }
                    // A closing candidate must sit at brace depth 0 relative to the opener.
                    if (depth == 0 && latex[j] == '\\' && j + 1 < latex.Length && latex[j + 1] == '|')
                    {
                        // 检查其后是否紧跟 \left\| 或 \right\|
                        bool isPartOfLeftRight = false;
                        if (j + 2 < latex.Length)
                        {
                            var rest = latex.Substring(j + 2);
                            // A \| directly followed by \left\| or \right\| is skipped as a
                            // closer, and the scan goes on.
                            if (rest.Length >= 5 && rest.StartsWith(@"\left\|")) isPartOfLeftRight = true;
                            if (rest.Length >= 6 && rest.StartsWith(@"\right\|")) isPartOfLeftRight = true;
                        }

                        if (!isPartOfLeftRight)
                        {
                            closeIdx = j;
                            break;
                        }
                    }
                }

                // closeIdx stays -1 when nothing matched, and a match always lies past i. For
                // example, "\|x\|+1" gives closeIdx 3, so the output is "\left\|x\right\|+1".
                if (closeIdx > i)
                {
                    // 找到配对的裸 \| ... \|
                    // 输出 \left\|
                    sb.Append(@"\left\|");
                    // 输出内部内容
                    sb.Append(latex.Substring(i + 2, closeIdx - i - 2));
                    // 输出 \right\|
                    sb.Append(@"\right\|");

                    // Resumes after the closer. The inner text was copied without being scanned,
                    // so a nested bare pair in it stays as written.
                    i = closeIdx + 2; // 跳过关闭 \|
                    continue;
                }
                else
                {
                    // 未配对的 \| — 原样输出
                    sb.Append(@"\|");
                    // An unmatched \| is copied unchanged, and scanning resumes just after it.
                    i += 2;
                    continue;
                }
            }
            else
            {
                // All other characters, including lone backslashes, are copied one by one.
                sb.Append(latex[i]);
                i++;
            }
        }

        return sb.ToString();
    }
}
