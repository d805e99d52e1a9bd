/*
 * Inserts a math formula into the document that is active in a running WPS or Word instance, and
 * returns "ok" or a readable error message instead of throwing. It builds a temporary .docx with
 * the Open XML SDK, opens that file through COM, copies all of its content to the clipboard, and
 * pastes it back into the original document. CreateTempFormulaDoc writes the file, using the given
 * OMML when it parses and the raw LaTeX text otherwise. Once the temp file exists, a finally block
 * deletes it on every later path. The clipboard is shared state, and each call overwrites it.
 */
using System;
using System.IO;
using System.Windows;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using AcademicPaperAssistant.Helpers;

namespace AcademicPaperAssistant.Services;

public static class WpsFormulaService
{
    /// <summary>
    /// Inserts a formula into the active WPS/Word document via COM, preferring native OMML.
    /// Falls back to LaTeX text if OMML missing.
    /// </summary>
    public static string InsertFormula(string latexFormula, string ommlXml)
    {
        // 1. Get WPS/Word application
        string[] progIds = { "Kwps.Application", "WPS.Application", "Word.Application" };
        // ProgIDs are tried in order and the first live object wins, so a running WPS is preferred
        // over Word.
        dynamic? wpsApp = null;
        
        foreach (var id in progIds)
        {
            try
            {
                // Lookup failures are swallowed, so a ProgID that is not registered simply moves
                // on to the next one.
                var obj = WpsComHelper.GetActiveComObject(id);
                if (obj != null)
                {
                    wpsApp = obj;
                    break;
                }
            }
            catch { }
        }

        if (wpsApp == null)
        {
            return "未检测到正在运行的 WPS/Word 实例，请先打开 WPS 文档。";
        }

        dynamic? activeDoc = null;
        try
        {
            activeDoc = wpsApp.ActiveDocument;
        }
        catch { }

        if (activeDoc == null)
        {
            return "当前没有打开的文档，请先在 WPS 中新建或打开一个文档。";
        }

        string originalDocPath = "";
        try
        {
            // Only the name is kept so the document can be found again later, because activating
            // the temp document changes ActiveDocument. If the name cannot be read it stays empty,
            // and the saved activeDoc reference is used instead.
            originalDocPath = activeDoc.Name;
        }
        catch { }

        // 2. Generate a temporary word document containing the formula
        string tempFilePath = Path.Combine(Path.GetTempPath(), $"wps_formula_{Guid.NewGuid():N}.docx");
        try
        {
            CreateTempFormulaDoc(tempFilePath, latexFormula, ommlXml);
        }
        catch (Exception createEx)
        {
            return "生成临时文件失败：" + createEx.Message;
        }

        // 3. Open temp doc in WPS (hidden or background)
        dynamic? tempDoc = null;
        try
        {
            try
            {
                // Open(FileName, ConfirmConversions, ReadOnly, AddToRecentFiles, PasswordDocument, PasswordTemplate, Revert, WritePasswordDocument, WritePasswordTemplate, Format, Encoding, Visible)
                tempDoc = wpsApp.Documents.Open(tempFilePath, false, true, false, Type.Missing, Type.Missing, false, Type.Missing, Type.Missing, Type.Missing, Type.Missing, false);
            }
            catch
            {
                // Fallback open with fewer arguments
                tempDoc = wpsApp.Documents.Open(tempFilePath, false, true);
            }

            try
            {
                // 4. Activate temp doc and select all content
                tempDoc.Activate();
                wpsApp.Selection.WholeStory();
                try
                {
                    // This is the WPF clipboard, which needs an STA thread; failures are ignored
                    // so the copy can still proceed.
                    Clipboard.Clear();
                }
                catch { }
                wpsApp.Selection.Copy();

                // 5. Restore active document and paste
                dynamic? targetDoc = null;
                
                // Activate target doc again if possible to ensure paste goes to the right document
                if (!string.IsNullOrEmpty(originalDocPath))
                {
                    try
                    {
                        var documents = wpsApp.Documents;
                        // Matching is by name only, so when two open documents share a name, the
                        // first one in the collection is chosen.
                        foreach (var doc in documents)
                        {
                            try
                            {
                                if ((string)doc.Name == originalDocPath)
                                {
                                    targetDoc = doc;
                                    break;
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                if (targetDoc == null)
                {
                    targetDoc = activeDoc;
                }

                // Reactivating the target makes Selection refer to its caret again, so the paste
                // lands where the user's cursor was.
                targetDoc.Activate();

                // 6. Paste with special settings if possible, or normal paste
                try
                {
                    // If PasteSpecial is rejected, for example by a host that expects a different
                    // signature, the plain Paste below is used.
                    wpsApp.Selection.PasteSpecial(Type.Missing, false, false, Type.Missing, Type.Missing, Type.Missing, 0);
                }
                catch
                {
                    // Fallback to simple paste
                    wpsApp.Selection.Paste();
                }
            }
            finally
            {
                // 7. Close temp doc without saving
                try
                {
                    // The temp document is closed without saving before the outer finally runs, so
                    // the file is no longer held open when it is deleted.
                    tempDoc.Close(false);
                }
                catch { }
            }

            // Callers receive the literal "ok" on success; any other return value is a message to
            // show to the user.
            return "ok";
        }
        catch (Exception ex)
        {
            return "操作 WPS 文档时出错：" + ex.Message;
        }
        finally
        {
            try
            {
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
            }
            catch { }
        }
    }

    private static void CreateTempFormulaDoc(string filePath, string latexFormula, string ommlXml)
    {
        // The using declaration disposes the package when the method ends, which flushes the parts
        // to disk.
        using var doc = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        mainPart.Document = new Document(new Body());

        var paragraph = mainPart.Document.Body!.AppendChild(new Paragraph());
        
        bool useOmml = false;
        // The literal text "null" counts as absent OMML, the same as an empty or blank string.
        if (!string.IsNullOrWhiteSpace(ommlXml) && ommlXml != "null")
        {
            try
            {
                // Ensure the OMML XML has a proper root if needed
                string fixedXml = ommlXml;
                // The m prefix must be bound for InnerXml to parse. For example,
                // "<oMath>x</oMath>" becomes "<m:oMath xmlns:m=\"…/math\">x</m:oMath>". Replace
                // acts on every occurrence, not only the root.
                if (!fixedXml.Contains("xmlns:m=") && !fixedXml.Contains("xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\""))
                {
                    if (fixedXml.StartsWith("<m:oMath"))
                    {
                        fixedXml = fixedXml.Replace("<m:oMath", "<m:oMath xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\"");
                    }
                    else if (fixedXml.StartsWith("<oMath"))
                    {
                        fixedXml = fixedXml.Replace("<oMath", "<m:oMath xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\"").Replace("</oMath>", "</m:oMath>");
                    }
                }

                // An XML declaration cannot appear inside a fragment. For "<?xml
                // version=\"1.0\"?><m:oMath…", everything after "?>" is kept.
                if (fixedXml.Contains("<?xml"))
                {
                    int headerEnd = fixedXml.IndexOf("?>");
                    if (headerEnd >= 0)
                    {
                        fixedXml = fixedXml.Substring(headerEnd + 2).Trim();
                    }
                }

                // The centered pPr goes first because paragraph properties must precede content.
                // If parsing throws, useOmml stays false and the fallback below runs.
                paragraph.InnerXml = "<w:pPr xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:jc w:val=\"center\"/></w:pPr>" + fixedXml;
                useOmml = true;
            }
            catch { }
        }

        if (!useOmml)
        {
            // Fallback: Insert formula as literal LaTeX inside an OMML run
            var pProp = paragraph.InsertAt(new ParagraphProperties(), 0);
            pProp.AppendChild(new Justification() { Val = JustificationValues.Center });

            var officeMath = new DocumentFormat.OpenXml.Math.OfficeMath();
            var run = new DocumentFormat.OpenXml.Math.Run(
                new DocumentFormat.OpenXml.Math.RunProperties(),
                new DocumentFormat.OpenXml.Math.Text(latexFormula)
            );
            officeMath.Append(run);
            paragraph.Append(officeMath);
        }

        mainPart.Document.Save();
    }
}
