/*
 * Supplies the table style presets and turns header and row strings into an inline-styled HTML
 * table. GetAllStyles builds a fresh list of TableStyle presets whose colours are six-digit hex
 * strings without '#'; BuildHtmlTable reads one of them and adds the '#' itself. The resulting
 * fragment goes either into BuildPreviewHtml for a full preview page or into BuildCfHtml, which
 * wraps it in the Windows clipboard HTML header with byte offsets. GetPlaceholderHtml is a fixed
 * page with no table, and EscapeHtml is applied to every header and cell text.
 */
using System;
using System.Collections.Generic;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Helpers
{
    public static class TableConvertStyleHelper
    {
        /// <summary>
        /// Each call builds a new list, so a caller may change a returned TableStyle without
        /// affecting later calls. The 02 entry is the only one that sets IsThreeLineTable, which
        /// makes BuildHtmlTable use just its border colour and header text colour.
        /// </summary>
        public static List<TableStyle> GetAllStyles()
        {
            return new List<TableStyle>
            {
                new TableStyle { Name = "01 默认样式", BorderColor="000000", OuterBorderSize=4, InnerBorderSize=4, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
                new TableStyle { Name = "02 三线表（学术）", IsThreeLineTable=true, BorderColor="000000"},
                new TableStyle { Name = "03 商务蓝", HeaderBgColor="2A6EBB", HeaderFgColor="FFFFFF", EvenRowBgColor="EFF6FF", OddRowBgColor="FFFFFF", BorderColor="2A6EBB", OuterBorderSize=4, InnerBorderSize=4, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
                new TableStyle { Name = "04 深海蓝", HeaderBgColor="1E3A5F", HeaderFgColor="FFFFFF", EvenRowBgColor="E0F2FE", OddRowBgColor="FFFFFF", BorderColor="1E3A5F", OuterBorderSize=4, InnerBorderSize=4, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
                new TableStyle { Name = "05 科技蓝", HeaderBgColor="0369A1", HeaderFgColor="FFFFFF", EvenRowBgColor="F0F9FF", OddRowBgColor="FFFFFF", BorderColor="0369A1", OuterBorderSize=4, InnerBorderSize=2, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
                new TableStyle { Name = "06 清新绿", HeaderBgColor="059669", HeaderFgColor="FFFFFF", EvenRowBgColor="F0FDF4", OddRowBgColor="FFFFFF", BorderColor="059669", OuterBorderSize=4, InnerBorderSize=4, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
                new TableStyle { Name = "07 森林深绿", HeaderBgColor="064E3B", HeaderFgColor="FFFFFF", EvenRowBgColor="ECFDF5", OddRowBgColor="FFFFFF", BorderColor="064E3B", OuterBorderSize=4, InnerBorderSize=4, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
                new TableStyle { Name = "08 天空蓝", HeaderBgColor="BFDBFE", HeaderFgColor="1E40AF", EvenRowBgColor="EFF6FF", OddRowBgColor="FFFFFF", BorderColor="93C5FD", OuterBorderSize=4, InnerBorderSize=4, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
                new TableStyle { Name = "09 玫瑞红", HeaderBgColor="BE123C", HeaderFgColor="FFFFFF", EvenRowBgColor="FFF1F2", OddRowBgColor="FFFFFF", BorderColor="BE123C", OuterBorderSize=4, InnerBorderSize=4, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
                new TableStyle { Name = "10 神秘紫", HeaderBgColor="6D28D9", HeaderFgColor="FFFFFF", EvenRowBgColor="F5F3FF", OddRowBgColor="FFFFFF", BorderColor="6D28D9", OuterBorderSize=4, InnerBorderSize=4, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
                new TableStyle { Name = "11 暖橙", HeaderBgColor="D97706", HeaderFgColor="FFFFFF", EvenRowBgColor="FFFBEB", OddRowBgColor="FFFFFF", BorderColor="D97706", OuterBorderSize=4, InnerBorderSize=4, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
                new TableStyle { Name = "12 青蓝", HeaderBgColor="0E7490", HeaderFgColor="FFFFFF", EvenRowBgColor="ECFEFF", OddRowBgColor="FFFFFF", BorderColor="0E7490", OuterBorderSize=4, InnerBorderSize=4, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
                new TableStyle { Name = "13 优雅灰", HeaderBgColor="4B5563", HeaderFgColor="FFFFFF", EvenRowBgColor="F9FAFB", OddRowBgColor="FFFFFF", BorderColor="9CA3AF", OuterBorderSize=4, InnerBorderSize=4, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
                new TableStyle { Name = "14 浅灰简约", HeaderBgColor="E5E7EB", HeaderFgColor="111827", EvenRowBgColor="F9FAFB", OddRowBgColor="FFFFFF", BorderColor="D1D5DB", OuterBorderSize=4, InnerBorderSize=4, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
                new TableStyle { Name = "15 月夜深灰", HeaderBgColor="111827", HeaderFgColor="F9FAFB", EvenRowBgColor="F3F4F6", OddRowBgColor="FFFFFF", BorderColor="374151", OuterBorderSize=4, InnerBorderSize=4, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
                new TableStyle { Name = "16 斑马纹", HeaderBgColor="1F2937", HeaderFgColor="FFFFFF", EvenRowBgColor="EFF6FF", OddRowBgColor="FFFFFF", BorderColor="1F2937", OuterBorderSize=4, InnerBorderSize=4, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=false},
                new TableStyle { Name = "17 金色典雅", HeaderBgColor="FDE68A", HeaderFgColor="78350F", EvenRowBgColor="FFFBEB", OddRowBgColor="FFFFFF", BorderColor="F59E0B", OuterBorderSize=4, InnerBorderSize=4, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
                new TableStyle { Name = "18 珊瑚橙", HeaderBgColor="EA580C", HeaderFgColor="FFFFFF", EvenRowBgColor="FFF7ED", OddRowBgColor="FFFFFF", BorderColor="EA580C", OuterBorderSize=4, InnerBorderSize=4, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
                new TableStyle { Name = "19 无边框简约", HeaderBgColor="F3F4F6", HeaderFgColor="111827", EvenRowBgColor="", OddRowBgColor="", BorderColor="E5E7EB", OuterBorderSize=0, InnerBorderSize=4, HasOuterBorder=false, HasInnerHBorder=true, HasInnerVBorder=false},
                new TableStyle { Name = "20 红色主题", HeaderBgColor="DC2626", HeaderFgColor="FFFFFF", EvenRowBgColor="FEF2F2", OddRowBgColor="FFFFFF", BorderColor="DC2626", OuterBorderSize=4, InnerBorderSize=4, HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
                new TableStyle { Name = "✏️ 自定义样式...", HeaderBgColor="2A6EBB", HeaderFgColor="FFFFFF", EvenRowBgColor="EFF6FF", BorderColor="2A6EBB", HasOuterBorder=true, HasInnerHBorder=true, HasInnerVBorder=true},
            };
        }

        /// <summary>
        /// Builds the table in one of two layouts chosen by style.IsThreeLineTable. Each body row
        /// gets as many cells as the longer of the row and the header array: a row of 2 cells under
        /// 3 headers gets one empty cell, while a row of 4 cells under 3 headers emits all 4 with
        /// no extra header. Every text goes through EscapeHtml, so a null header or cell throws a
        /// NullReferenceException.
        /// </summary>
        public static string BuildHtmlTable(string[] headers, List<string[]> rows, TableStyle style)
        {
            var sb = new System.Text.StringBuilder();

            // Empty style colours fall back to a light grey header background, dark header text
            // and a black border.
            string headerBg = string.IsNullOrEmpty(style.HeaderBgColor) ? "#F3F4F6" : $"#{style.HeaderBgColor}";
            string headerFg = string.IsNullOrEmpty(style.HeaderFgColor) ? "#111827" : $"#{style.HeaderFgColor}";
            string borderColor = $"#{(string.IsNullOrEmpty(style.BorderColor) ? "000000" : style.BorderColor)}";

            // This layout draws only a 2px rule above and below the table and a 1px rule under the
            // header row; the header background is transparent, and the style's row colours and
            // border flags are not read.
            if (style.IsThreeLineTable)
            {
                // 三线表（学术）
                sb.Append($"<table cellspacing='0' cellpadding='0' style='border-collapse:collapse; width:100%; font-family:Arial,sans-serif; font-size:13px; border-top:2px solid {borderColor}; border-bottom:2px solid {borderColor};'>");

                sb.Append($"<thead><tr style='border-bottom:1px solid {borderColor};'>");
                foreach (var h in headers)
                    sb.Append($"<th style='padding:10px 14px; text-align:left; font-weight:600; color:{headerFg}; background:transparent;'>{EscapeHtml(h)}</th>");
                sb.Append("</tr></thead><tbody>");

                foreach (var row in rows)
                {
                    sb.Append("<tr>");
                    var len = Math.Max(row.Length, headers.Length);
                    for (int c = 0; c < len; c++)
                        sb.Append($"<td style='padding:9px 14px;'>{EscapeHtml(c < row.Length ? row[c] : "")}</td>");
                    sb.Append("</tr>");
                }
            }
            else
            {
                // Each flag becomes a CSS fragment or an empty string, so an unset flag simply
                // drops that border from the style attributes built below.
                string outerBorder = style.HasOuterBorder ? $"border:1px solid {borderColor};" : "";
                string innerVBorder = style.HasInnerVBorder ? $"border-left:1px solid {borderColor}; border-right:1px solid {borderColor};" : "";
                string innerHBorder = style.HasInnerHBorder ? $"border-bottom:1px solid {borderColor};" : "";

                // The outer border sits on the table element; inner vertical borders go on every
                // th and td, while inner horizontal ones go only on body cells.
                sb.Append($"<table cellspacing='0' cellpadding='0' style='border-collapse:collapse; width:100%; font-family:Arial,sans-serif; font-size:13px; {outerBorder}'>");

                sb.Append($"<thead><tr style='background:{headerBg}; color:{headerFg};'>");
                foreach (var h in headers)
                    sb.Append($"<th style='padding:10px 14px; text-align:left; font-weight:600; {innerVBorder}'>{EscapeHtml(h)}</th>");
                sb.Append("</tr></thead><tbody>");

                int rowIdx = 0;
                foreach (var row in rows)
                {
                    // rowIdx starts at 0, so the first body row counts as even and takes
                    // EvenRowBgColor. When the colour for the current parity is empty, even rows
                    // fall back to #FFFFFF and odd rows to #F9FAFB; style 19, with both row
                    // colours empty, therefore still alternates white and light grey.
                    bool isEven = rowIdx % 2 == 0;
                    string rowBg = isEven && !string.IsNullOrEmpty(style.EvenRowBgColor)
                        ? $"#{style.EvenRowBgColor}"
                        : (!isEven && !string.IsNullOrEmpty(style.OddRowBgColor) ? $"#{style.OddRowBgColor}" : (isEven ? "#FFFFFF" : "#F9FAFB"));
                    // A text colour is emitted only when the style sets one for that parity;
                    // otherwise the cells inherit the table's colour.
                    string rowFg = isEven && !string.IsNullOrEmpty(style.EvenRowFgColor)
                        ? $"color:#{style.EvenRowFgColor};"
                        : (!isEven && !string.IsNullOrEmpty(style.OddRowFgColor) ? $"color:#{style.OddRowFgColor};" : "");

                    sb.Append($"<tr style='background:{rowBg};'>");
                    var cells = row;
                    var len = Math.Max(cells.Length, headers.Length);
                    for (int c = 0; c < len; c++)
                        sb.Append($"<td style='padding:9px 14px; {innerHBorder} {innerVBorder} {rowFg}'>{EscapeHtml(c < cells.Length ? cells[c] : "")}</td>");
                    sb.Append("</tr>");
                    rowIdx++;
                }
            }

            // Both layouts share this closing, which also closes the tbody opened after the header
            // row.
            sb.Append("</tbody></table>");
            return sb.ToString();
        }

        /// <summary>
        /// Wraps a fragment from BuildHtmlTable in a standalone UTF-8 page; the page CSS rounds the
        /// table corners, and overflow:hidden clips the cell backgrounds to them. tableHtml is
        /// inserted as it is, without escaping.
        /// </summary>
        public static string BuildPreviewHtml(string tableHtml)
        {
            return @"<!DOCTYPE html>
<html><head><meta charset='UTF-8'>
<style>
  * { margin:0; padding:0; box-sizing:border-box; }
  body { font-family: Arial,sans-serif; background:#FAFAFA; padding:20px; }
  table { box-shadow: 0 2px 12px rgba(0,0,0,0.08); border-radius:8px; overflow:hidden; }
  thead { border-radius:8px 8px 0 0; }
</style>
</head><body>
" + tableHtml + @"
</body></html>";
        }

        /// <summary>
        /// Fixed page that centres a grey italic hint asking the user to paste a Markdown table on
        /// the left and then run the conversion preview.
        /// </summary>
        public static string GetPlaceholderHtml()
        {
            return @"<!DOCTYPE html>
<html><head><meta charset='UTF-8'>
<style>
  body { display:flex; align-items:center; justify-content:center; min-height:100vh;
         margin:0; font-family:Arial,sans-serif; color:#9CA3AF; background:#FAFAFA; }
</style>
</head><body>
<p style='font-size:14px; font-style:italic;'>在左侧粘贴 Markdown 表格后点击「转换预览」</p>
</body></html>";
        }

        /// <summary>
        /// The ampersand is replaced first; doing it later would turn the '&amp;' of the entities
        /// just produced into '&amp;amp;', so that '&lt;' would end up as '&amp;amp;lt;'.
        /// </summary>
        public static string EscapeHtml(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

        /// <summary>
        /// Builds the Windows CF_HTML clipboard text: a header of four offsets followed by the
        /// HTML. Offsets count bytes from the start of the text, which is why the body length uses
        /// UTF8.GetByteCount; the header and wrapper tags are ASCII, so their character length
        /// equals their byte length.
        /// </summary>
        public static string BuildCfHtml(string bodyHtml)
        {
            // Formatting with zeros measures the header, whose length is fixed because D10 pads
            // every offset to ten digits: 13 + 22 + 20 + 26 + 24 = 105 characters, so StartHTML is
            // 105.
            int dummyLen = string.Format("Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n", 0, 0, 0, 0).Length;
            // Each wrapper string is 32 characters long, so fragmentStart is 137; a body of 7
            // bytes such as '<table>' gives fragmentEnd 144 and htmlEnd 176.
            int fragmentStart = dummyLen + "<html><body><!--StartFragment-->".Length;
            int fragmentEnd = fragmentStart + System.Text.Encoding.UTF8.GetByteCount(bodyHtml);
            int htmlEnd = fragmentEnd + "<!--EndFragment--></body></html>".Length;

            // The computed offsets go into the same format string used for the measurement, so the
            // header keeps its measured length and the offsets point at the right bytes.
            return string.Format("Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n", dummyLen, htmlEnd, fragmentStart, fragmentEnd)
                   + "<html><body><!--StartFragment-->" + bodyHtml + "<!--EndFragment--></body></html>";
        }
    }
}
