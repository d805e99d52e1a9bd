namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 增强的段落分析结果，整合 OOXML 上下文信号。
    /// 继承现有的 ParagraphAnalysis 类，添加：
    /// - 论文章节上下文
    /// - OOXML 格式标注（表格内、公式、图片、样式）
    /// - TOC 条目标记
    /// </summary>
    public class EnhancedParagraphAnalysis : ParagraphAnalysis
    {
        /// <summary>论文章节上下文</summary>
        public PaperSectionContext SectionContext { get; set; } = PaperSectionContext.Unknown;

        /// <summary>段落是否在表格内</summary>
        public bool IsInsideTable { get; set; }
        
        /// <summary>段落是否包含绘图/图片</summary>
        public bool HasDrawing { get; set; }
        
        /// <summary>段落是否包含公式（OMML 或 VML）</summary>
        public bool HasMath { get; set; }
        
        /// <summary>是否是目录条目</summary>
        public bool IsTocEntry { get; set; }
        
        /// <summary>Word 样式名（用于辅助识别文档结构）</summary>
        public string WordStyleHint { get; set; }
        
        /// <summary>是否纯图片段落（仅图片，无文字）</summary>
        public bool IsImageOnly { get; set; }
        
        /// <summary>是否纯公式段落（仅公式，无文字）</summary>
        public bool IsMathOnly { get; set; }
        
        /// <summary>图注文本（如果段落是图注或表注）</summary>
        public string ImageCaptionText { get; set; }
    }
}
