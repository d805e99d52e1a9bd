/*
 * Holds the table style the user edits in the interface. Colour fields take hex strings in the
 * form "000000", with black as the default for borders and header text. Every border is on by
 * default, and both border sizes start at 4.
 */
namespace AcademicPaperAssistant
{
    /// <summary>
    /// 界面使用的表格样式（导出时转换为 Services.Features.TableStyle）
    /// </summary>
    public class TableStyleDefinition
    {
        public string Name { get; set; } = "";
        public string BorderColor { get; set; } = "000000";
        public string HeaderBgColor { get; set; } = "";
        public string HeaderFgColor { get; set; } = "000000";
        public string EvenRowBgColor { get; set; } = "";
        public string EvenRowFgColor { get; set; } = "";
        public string OddRowBgColor { get; set; } = "";
        public string OddRowFgColor { get; set; } = "";
        public bool HeaderBold { get; set; } = true;
        public bool HasOuterBorder { get; set; } = true;
        public bool HasInnerHBorder { get; set; } = true;
        public bool HasInnerVBorder { get; set; } = true;
        /// <summary>
        /// This is off by default, while the other border flags stay on unless changed.
        /// </summary>
        public bool IsThreeLineTable { get; set; }
        public uint OuterBorderSize { get; set; } = 4;
        public uint InnerBorderSize { get; set; } = 4;
    }
}
