/*
 * Turns a LaTeX or MathML formula into OMML and writes it into a new Word document with a title,
 * the centered equation and a gray line quoting the input. ExecuteAsync reads up to four
 * positional parameters, picks a conversion path by input format, chooses the output path and then
 * calls CreateDocxWithOmml. LaTeX goes first through the shared MarkdownRenderService instance and
 * falls back to MathOmmlConverter when that yields nothing. Exceptions inside ExecuteAsync come
 * back as a failed ServiceResult instead of propagating.
 */
using System.IO;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;
using System.Windows;
using System;

namespace AcademicPaperAssistant.Services.Features;

public class MathFormulaService : IFeatureService
{
    public string FeatureId => "math_formula";

    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            // A missing or null first parameter leaves formula empty or null, and the whitespace
            // check below rejects both.
            string formula = parameters.Length > 0 ? parameters[0]?.ToString() : "";
            string inputFormat = parameters.Length > 1 ? parameters[1]?.ToString() ?? "LaTeX" : "LaTeX";
            string outputFormat = parameters.Length > 2 ? parameters[2]?.ToString() ?? "OMML" : "OMML";
            string? outputPath = parameters.Length > 3 ? parameters[3]?.ToString() : null;

            if (string.IsNullOrWhiteSpace(formula))
                return ServiceResult.Fail("公式内容不能为空");

            string omml;

            // Format names are compared case-insensitively, so "latex" and "MATHML" are accepted;
            // a null format parameter falls back to LaTeX.
            if (inputFormat.Equals("LaTeX", StringComparison.OrdinalIgnoreCase))
            {
                // Use MathJax for LaTeX parsing
                omml = await RenderLatexWithMathJaxAsync(formula);
                // Fallback to basic converter if MathJax fails
                if (string.IsNullOrEmpty(omml))
                {
                    // The fallback wraps the preprocessed LaTeX in a MathML math/mrow root, so the
                    // same MathMLToOmml routine used for MathML input can handle it.
                    var preprocessed = MathOmmlConverter.PreprocessLatex(formula);
                    omml = MathOmmlConverter.MathMLToOmml($"<math xmlns=\"http://www.w3.org/1998/Math/MathML\"><mrow>{preprocessed}</mrow></math>");
                }
            }
            else if (inputFormat.Equals("MathML", StringComparison.OrdinalIgnoreCase))
            {
                // MathML input is handed over as given, with no wrapping or preprocessing.
                omml = MathOmmlConverter.MathMLToOmml(formula);
            }
            else
            {
                return ServiceResult.Fail($"不支持的输入格式: {inputFormat}");
            }

            // Determine output path
            string picPath = outputPath;
            if (string.IsNullOrEmpty(picPath))
            {
                // Without a caller path the file goes to the system temp folder, named formula_
                // plus the local date and time to the second.
                picPath = Path.Combine(Path.GetTempPath(), $"formula_{DateTime.Now:yyyyMMdd_HHmmss}.docx");
            }

            // Create a Word document with the formula
            CreateDocxWithOmml(picPath, omml, formula);

            return ServiceResult.Ok("公式转换完成", new
            {
                FilePath = picPath,
                Omml = omml,
                InputFormat = inputFormat,
                OutputFormat = outputFormat
            });
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail($"转换失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Render LaTeX using MathJax and convert MathML to OMML.
    /// </summary>
    private static async Task<string> RenderLatexWithMathJaxAsync(string latex)
    {
        // The shared renderer can throw; any exception becomes null, which ExecuteAsync treats
        // like an empty result and so runs the fallback converter.
        var markdownService = MarkdownRenderService.Instance;
        try
        {
            return await markdownService.RenderLatexToOmmlAsync(latex);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates a .docx file containing an OMML equation.
    /// </summary>
    private static void CreateDocxWithOmml(string outputPath, string omml, string originalFormula)
    {
        // Ensure directory exists
        var dir = Path.GetDirectoryName(outputPath);
        // A bare file name has no directory part, so creation is skipped and the relative path
        // resolves against the current working directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // Create uses a new package at the path and replaces an existing file. The using
        // declaration disposes it when the method returns, which writes the package out.
        using var doc = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);

        var mainPart = doc.AddMainDocumentPart();
        mainPart.Document = new Document();
        var body = mainPart.Document.AppendChild(new Body());

        // Title paragraph
        var titlePara = body.AppendChild(new Paragraph());
        // Spacing is in twentieths of a point, so After = 200 is 10 pt; font sizes are
        // half-points, so the title at 28 is 14 pt.
        titlePara.AppendChild(new ParagraphProperties(
            new Justification { Val = JustificationValues.Center },
            new SpacingBetweenLines { After = "200" }
        ));
        titlePara.AppendChild(new Run(
            new RunProperties(new Bold(), new FontSize { Val = "28" }),
            new Text("数学公式") { Space = SpaceProcessingModeValues.Preserve }
        ));

        // Centered equation paragraph
        var eqPara = body.AppendChild(new Paragraph());
        eqPara.AppendChild(new ParagraphProperties(
            new Justification { Val = JustificationValues.Center },
            new SpacingBetweenLines { Before = "200", After = "200" }
        ));

        // Inject OMML directly - Word renders OMML natively
        try
        {
            // Building OfficeMath from a string parses it as the element's outer XML, so malformed
            // OMML throws here and the paragraph gets the raw formula as italic 12 pt text
            // instead.
            var mathElement = new DocumentFormat.OpenXml.Math.OfficeMath(omml);
            eqPara.AppendChild(mathElement);
        }
        catch
        {
            // Fallback: put the raw formula as text
            eqPara.AppendChild(new Run(
                new RunProperties(new Italic(), new FontSize { Val = "24" }),
                new Text(originalFormula) { Space = SpaceProcessingModeValues.Preserve }
            ));
        }

        // Original formula label
        var labelPara = body.AppendChild(new Paragraph());
        // Before = 400 leaves 20 pt above the label, which is set at 10 pt in gray.
        labelPara.AppendChild(new ParagraphProperties(
            new SpacingBetweenLines { Before = "400" }
        ));
        labelPara.AppendChild(new Run(
            new RunProperties(new FontSize { Val = "20" }, new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "888888" }),
            new Text($"原始公式: {originalFormula}") { Space = SpaceProcessingModeValues.Preserve }
        ));

        mainPart.Document.Save();
    }

}
