/*
 * Maps a feature id to a newly constructed feature service on each call, so no service object is
 * shared between calls. markdown_to_word is the only entry given a dependency, the shared
 * MarkdownRenderService instance. Ids are matched exactly and case-sensitively, and any unknown id
 * returns null, which callers must check.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services.MCP.Tools
{
    public static class FeatureServiceFactory
    {
        public static IFeatureService? CreateService(string featureId)
        {
            return featureId switch
            {
                "markdown_to_word" => new Features.MarkdownToWordService(Services.MarkdownRenderService.Instance),
                "table_convert" => new Features.TableConvertService(),
                "math_formula" => new Features.MathFormulaService(),
                "ai_topic_selection" => new Features.AiTopicSelectionService(),
                "diagram_generation" => new Features.DiagramGenerationService(),
                "ai_humanizer" => new Features.AiHumanizerService(),
                "paper_review" => new Features.PaperReviewService(),
                "academic_review" => new Features.AcademicReviewService(),
                "word_translation" => new Features.WordTranslationService(),
                "word_format" => new Features.WordFormatService(),
                "citation_search" => new Features.CitationSearchService(),
                "citation_intelligent" => new Features.CitationIntelligentService(),
                _ => null
            };
        }
    }
}
