namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 翻译结果数据模型
    /// 用于跨服务传递翻译结果
    /// </summary>
    public class TranslationResult
    {
        /// <summary>是否翻译成功</summary>
        public bool Success { get; set; }
        /// <summary>翻译后的文本</summary>
        public string TranslatedText { get; set; } = string.Empty;
        /// <summary>总消耗 Token 数</summary>
        public int TokenCount { get; set; }
        /// <summary>错误信息（失败时有值）</summary>
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
