/*
 * Checks that MathML converted to OMML ends up in a .docx as one Office Math object, with a
 * fraction a/b and a superscript x² keeping their parts. It also checks that an AsciiMath input
 * passed without a target format or output path does not succeed.
 */
using AcademicPaperAssistant.Services.Features;
using DocumentFormat.OpenXml.Packaging;
using M = DocumentFormat.OpenXml.Math;

namespace AcademicPaperAssistant.Tests;

public class FormulaTests
{
    [Fact]
    public async Task MathML_FractionAndSuperscript_BecomeOmmlInDocx()
    {
        // The MathML is a/b + x², one fraction followed by one superscript, so each element type
        // should appear exactly once in the output.
        var mathml = "<math xmlns=\"http://www.w3.org/1998/Math/MathML\"><mfrac><mi>a</mi><mi>b</mi></mfrac><mo>+</mo><msup><mi>x</mi><mn>2</mn></msup></math>";
        var path = Path.Combine(Standin.NewDir(), "formula.docx");
        var service = new MathFormulaService();

        var result = await service.ExecuteAsync(mathml, "MathML", "OMML", path);

        Assert.True(result.Success, result.Message);
        using var doc = WordprocessingDocument.Open(path, false);
        // Assert.Single also fails if the conversion produced more than one math object.
        var math = Assert.Single(doc.MainDocumentPart!.Document.Body!.Descendants<M.OfficeMath>());
        var fraction = Assert.Single(math.Descendants<M.Fraction>());
        Assert.Equal(("a", "b"), (fraction.Numerator!.InnerText, fraction.Denominator!.InnerText));
        var superscript = Assert.Single(math.Descendants<M.Superscript>());
        Assert.Equal(("x", "2"), (superscript.Base!.InnerText, superscript.SuperArgument!.InnerText));

        Assert.False((await service.ExecuteAsync("x", "AsciiMath")).Success);
    }
}
