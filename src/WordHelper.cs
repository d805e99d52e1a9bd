using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 公式识别与处理模块
    /// </summary>
    public class FormulaProcessor
    {
        /// <summary>
        /// Every extraction appends to this list. Call Clear between documents, because each call
        /// restarts its counter at 0 and would repeat names such as __INLINE_FORMULA_0__.
        /// </summary>
        private readonly List<(string placeholder, string latex, bool isDisplay)> _formulas = new();

        /// <summary>
        /// [EN] Extract formulas from Markdown text
        /// Supports $inline$, $$display$$, \[display\]
        /// </summary>
        public void ExtractFormulas(string markdown)
        {
            // One counter covers all kinds, so numbers are unique within a call. Example: two
            // inline formulas and then one $$ formula give __DISPLAY_FORMULA_2__.
            int counter = 0;

            // Match inline formulas: $...$ (not $$)
            foreach (Match m in Regex.Matches(markdown, @"(?<!\$)\$([^\$]+?)\$(?!\$)"))
            {
                string ph = $"__INLINE_FORMULA_{counter}__";
                _formulas.Add((ph, m.Groups[1].Value, false));
                counter++;
            }

            // Match display formulas: $$...$$
            foreach (Match m in Regex.Matches(markdown, @"\$\$([\s\S]*?)\$\$"))
            {
                string ph = $"__DISPLAY_FORMULA_{counter}__";
                _formulas.Add((ph, m.Groups[1].Value.Trim(), true));
                counter++;
            }

            // Match \[...\] display formulas (LaTeX style)
            foreach (Match m in Regex.Matches(markdown, @"\\\[([\s\S]*?)\\\]"))
            {
                string ph = $"__BRACKET_FORMULA_{counter}__";
                _formulas.Add((ph, m.Groups[1].Value.Trim(), true));
                counter++;
            }
        }

        /// <summary>
        /// [EN] Replace all formulas with placeholders in markdown text
        /// Returns the modified markdown with placeholders
        /// </summary>
        public string ReplaceFormulasWithPlaceholders(string markdown)
        {
            string result = markdown;

            // Sort by length descending to avoid partial replacements
            var sorted = _formulas.OrderByDescending(f => f.latex.Length).ToList();

            foreach (var (placeholder, latex, isDisplay) in sorted)
            {
                string escaped = Regex.Escape(latex);
                string pattern;

                // The kind is read from the placeholder text. Entries with an empty placeholder,
                // such as those from AddLatexFormula, match no branch and are skipped.
                if (placeholder.Contains("INLINE"))
                    pattern = @"(?<!\$)\$" + escaped + @"\$(?!\$)";
                else if (placeholder.Contains("DISPLAY"))
                    pattern = @"\$\$\s*" + escaped + @"\s*\$\$";
                else if (placeholder.Contains("BRACKET"))
                    pattern = @"\\\[\s*" + escaped + @"\s*\\\]";
                else if (placeholder.Contains("PAREN"))
                    pattern = @"\\\(\s*" + escaped + @"\s*\\\)";
                else
                    continue;

                // Every occurrence of the same LaTeX gets the first matching placeholder, so later
                // duplicate entries find nothing left to replace.
                result = Regex.Replace(result, pattern, placeholder);
            }

            return result;
        }

        /// <summary>
        /// [EN] Replace placeholders in Word document with OMML formulas
        /// </summary>
        public void ReplacePlaceholdersInWord(MainDocumentPart mainPart)
        {
            var body = mainPart.Document.Body;

            if (body == null)
                return;

            foreach (var (placeholder, latex, isDisplay) in _formulas)
            {
                ReplaceFormulaInWord(body, placeholder, latex, isDisplay);
            }
        }

        /// <summary>
        /// [EN] Extract formulas from the Word document's run text and replace with placeholders, then insert OMML
        /// </summary>
        public void ExtractAndReplaceFormulasInWord(MainDocumentPart mainPart)
        {
            var body = mainPart.Document.Body;
            if (body == null)
                return;

            // 先提取公式
            ExtractFormulasFromWord(body);
            // Replacement runs on each Text element separately, so a formula whose delimiters span
            // several runs is extracted but never turned into a placeholder.
            foreach (var t in body.Elements<Paragraph>().SelectMany(p => p.Elements<Run>()).SelectMany(r => r.Elements<Text>()))
                if (t.Text != null) t.Text = ReplaceFormulasWithPlaceholders(t.Text);

            // 再替换为OMML
            foreach (var (placeholder, latex, isDisplay) in _formulas)
            {
                ReplaceFormulaInWord(body, placeholder, latex, isDisplay);
            }
        }

        /// <summary>
        /// 从Word文档中提取公式（基于$$ $$等标记）
        /// </summary>
        private void ExtractFormulasFromWord(Body body)
        {
            int counter = 0;

            foreach (var para in body.Elements<Paragraph>())
            {
                // InnerText joins all runs of the paragraph, which is why extraction can see
                // formulas that replacement cannot.
                string text = para.InnerText;

                // 匹配行内公式 $...$
                foreach (Match m in Regex.Matches(text, @"(?<!\$)\$([^\$]+?)\$(?!\$)"))
                {
                    string ph = $"__INLINE_FORMULA_{counter}__";
                    _formulas.Add((ph, m.Groups[1].Value, false));
                    counter++;
                }

                // 匹配display公式 $$...$$
                foreach (Match m in Regex.Matches(text, @"\$\$([\s\S]*?)\$\$"))
                {
                    string ph = $"__DISPLAY_FORMULA_{counter}__";
                    _formulas.Add((ph, m.Groups[1].Value.Trim(), true));
                    counter++;
                }

                // 匹配 \[...\]
                foreach (Match m in Regex.Matches(text, @"\\\[([\s\S]*?)\\\]"))
                {
                    string ph = $"__BRACKET_FORMULA_{counter}__";
                    _formulas.Add((ph, m.Groups[1].Value.Trim(), true));
                    counter++;
                }

                // 匹配 \(...\)
                foreach (Match m in Regex.Matches(text, @"\\\(([\s\S]*?)\\\)"))
                {
                    string ph = $"__PAREN_FORMULA_{counter}__";
                    _formulas.Add((ph, m.Groups[1].Value.Trim(), false));
                    counter++;
                }
            }
        }

        /// <summary>
        /// [EN] Replace a single formula placeholder in Word document
        /// </summary>
        private void ReplaceFormulaInWord(Body body, string placeholder, string latex, bool isDisplay)
        {
            // An empty placeholder must be skipped, because Contains("") matches every text and
            // the loop below would never end.
            if (string.IsNullOrEmpty(placeholder))
                return;

            // Find runs containing the placeholder (the same formula may occur more than once)
            foreach (var para in body.Elements<Paragraph>())
            {
                Text? textNode;
                // The query runs again after each replacement. The text after the placeholder
                // moves into a new run in the same paragraph, so repeats are found and the loop
                // stops once none remain.
                while ((textNode = para.Elements<Run>().SelectMany(r => r.Elements<Text>())
                           .FirstOrDefault(t => t.Text != null && t.Text.Contains(placeholder))) != null)
                {
                    // Convert LaTeX to OMML
                    string omml = ConvertLatexToOmml(latex);
                    ReplaceTextWithOmml((Run)textNode.Parent!, textNode, placeholder, omml, isDisplay);
                }
            }
        }

        /// <summary>
        /// [EN] Convert LaTeX formula to OMML (Office Math Markup Language)
        /// Uses native MathOmmlConverter instead of Pandoc
        /// </summary>
        private string ConvertLatexToOmml(string latex)
        {
            try
            {
                // 使用原生C#实现的MathML→OMML转换器（无需Pandoc外部依赖）
                // 对于简单LaTeX公式，直接构造MathML
                string mathMl = "<math xmlns=\"http://www.w3.org/1998/Math/MathML\"><mrow>" + latex + "</mrow></math>";
                return MathOmmlConverter.MathMLToOmml(mathMl);
            }
            catch (Exception)
            {
                // 转换失败时返回原始文本包装为OMML
                return "<m:oMath xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\"><m:r><m:t>" + System.Security.SecurityElement.Escape(latex) + "</m:t></m:r></m:oMath>";
            }
        }

        /// <summary>
        /// 将LaTeX公式转换为OMML（公开静态方法，供外部调用）
        /// </summary>
        public static string ConvertLatexToOmmlPublic(string latex)
        {
            try
            {
                string preprocessed = MathOmmlConverter.PreprocessLatex(latex);
                string mathMl = "<math xmlns=\"http://www.w3.org/1998/Math/MathML\"><mrow>" + preprocessed + "</mrow></math>";
                return MathOmmlConverter.MathMLToOmml(mathMl);
            }
            catch (Exception)
            {
                return "<m:oMath xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\"><m:r><m:t>" + System.Security.SecurityElement.Escape(latex) + "</m:t></m:r></m:oMath>";
            }
        }

        /// <summary>
        /// 将MathML转换为OMML（公开静态方法）
        /// </summary>
        public static string ConvertMathMLToOmmlPublic(string mathML)
        {
            // Null, whitespace and the literal string "null" return "" instead of an OMML element.
            if (string.IsNullOrWhiteSpace(mathML) || mathML == "null")
                return "";
            try
            {
                return MathOmmlConverter.MathMLToOmml(mathML);
            }
            catch (Exception)
            {
                return "<m:oMath xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\"><m:r><m:t></m:t></m:r></m:oMath>";
            }
        }

        /// <summary>
        /// [EN] Replace placeholder text in a Run with OMML element
        /// </summary>
        private void ReplaceTextWithOmml(Run run, Text textNode, string placeholder, string omml, bool isDisplay)
        {
            // Get the text before and after the placeholder
            int placeholderIndex = textNode.Text?.IndexOf(placeholder) ?? -1;

            if (placeholderIndex < 0)
                return;

            // IndexOf finds the first occurrence, so "before" never contains the placeholder.
            string before = textNode.Text.Substring(0, placeholderIndex);
            string after = textNode.Text.Substring(placeholderIndex + placeholder.Length);

            // Keep the text before in the run and move the content after the placeholder into a new run
            textNode.Text = before;
            // Run properties are cloned so the text after the formula keeps the original
            // formatting.
            var afterRun = new Run();
            if (run.RunProperties != null)
                afterRun.AppendChild(run.RunProperties.CloneNode(true));
            if (!string.IsNullOrEmpty(after))
            {
                afterRun.AppendChild(new Text(after) { Space = SpaceProcessingModeValues.Preserve });
            }
            // ToList takes a snapshot first, because moving nodes while enumerating ElementsAfter
            // would break the enumeration.
            foreach (var sibling in textNode.ElementsAfter().ToList())
            {
                sibling.Remove();
                afterRun.AppendChild(sibling);
            }

            // Insert OMML
            var ommlElement = ParseOmml(omml);

            if (isDisplay)
            {
                // For display formulas, center the paragraph
                var parentPara = run.Parent as Paragraph;
                if (parentPara != null)
                {
                    // Set paragraph alignment to center for display formula
                    var alignment = parentPara.ParagraphProperties ?? parentPara.InsertAt(new ParagraphProperties(), 0);
                    // Centering applies to the whole paragraph, including any text around the
                    // formula.
                    alignment.Justification = new Justification
                    {
                        Val = JustificationValues.Center
                    };
                }
            }

            // The resulting order is: original run with the text before, the math element, then
            // afterRun. afterRun is added even when it is empty.
            run.InsertAfterSelf(ommlElement);

            // Append the content after the formula
            ommlElement.InsertAfterSelf(afterRun);
        }

        /// <summary>
        /// [EN] Parse OMML string into OpenXmlElement
        /// </summary>
        private OpenXmlElement ParseOmml(string omml)
        {
            // Parse OMML string into DocumentFormat.OpenXml.Math.OfficeMath
            return new DocumentFormat.OpenXml.Math.OfficeMath(omml);
        }

        /// <summary>
        /// [EN] Clear all formula data
        /// </summary>
        public void Clear()
        {
            _formulas.Clear();
        }

        /// <summary>
        /// [EN] Add a formula manually to the list
        /// </summary>
        public void AddFormula((string placeholder, string latex, bool isDisplay) formula)
        {
            _formulas.Add(formula);
        }

        /// <summary>
        /// [EN] Add a LaTeX formula to the processor
        /// </summary>
        public void AddLatexFormula(string latex)
        {
            // Entries are deduplicated by LaTeX and get an empty placeholder, so they are never
            // placed into a Word body.
            if (!_formulas.Any(f => f.latex == latex))
            {
                _formulas.Add(("", latex, false));
            }
        }

        /// <summary>
        /// [EN] Get all LaTeX formulas
        /// </summary>
        public List<string> GetLatexFormulas()
        {
            return _formulas.Select(f => f.latex).Distinct().ToList();
        }

        /// <summary>
        /// [EN] Get all formulas
        /// </summary>
        public List<(string placeholder, string latex, bool isDisplay)> GetFormulas() => _formulas;

        /// <summary>
        /// [EN] Get formula count
        /// </summary>
        public int GetFormulaCount() => _formulas.Count;
    }
}
