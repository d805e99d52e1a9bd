/*
 * Holds a progress percentage and a message that starts as empty text.
 */
namespace AcademicPaperAssistant
{
    public class FormatProgress
    {
        public int Percent { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
