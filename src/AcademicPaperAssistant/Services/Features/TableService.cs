/*
 * Holds plain data for table work. TableStyle gathers the colors, border sizes and on/off flags
 * that describe a table's look. ParseResult carries parsed headers and rows together with a count
 * of inconsistent rows and a warning text.
 */
using System;
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services.Features;

public class TableStyle
{
    public string Name { get; set; } = "";
    public bool IsThreeLineTable { get; set; }
    /// <summary>
    /// Colors are six-digit hex strings without a leading #, as the defaults show; several default
    /// to empty.
    /// </summary>
    public string BorderColor { get; set; } = "000000";
    public string HeaderBgColor { get; set; } = "";
    public string HeaderFgColor { get; set; } = "FFFFFF";
    public string EvenRowBgColor { get; set; } = "";
    public string OddRowBgColor { get; set; } = "FFFFFF";
    public string EvenRowFgColor { get; set; } = "";
    public string OddRowFgColor { get; set; } = "";
    public int OuterBorderSize { get; set; } = 4;
    public int InnerBorderSize { get; set; } = 4;
    public bool HasOuterBorder { get; set; } = true;
    public bool HasInnerHBorder { get; set; } = true;
    public bool HasInnerVBorder { get; set; } = true;
    public bool HeaderBold { get; set; } = true;
}

public class ParseResult
{
    public string[] Headers { get; set; } = Array.Empty<string>();
    public List<string[]> Rows { get; set; } = new();
    public int InconsistentRowCount { get; set; }
    public string Warning { get; set; } = "";
}
