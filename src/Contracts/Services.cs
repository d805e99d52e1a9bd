/*
 * Declares the shared contracts of the program: enums that name features, paper sections, citation
 * decisions, review stages and service states, plus interfaces for configuration, logging, points
 * accounting, feature execution, AI providers and tool execution. Nested namespace blocks place
 * each type under AcademicPaperAssistant, AcademicPaperAssistant.Services or one of its
 * sub-namespaces, so this one file feeds several namespaces. The interfaces only describe calls;
 * caching, storage and network behaviour belong to their implementations.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AcademicPaperAssistant
{
    // ==================== FeatureKey 枚举 ====================
    public enum FeatureKey
    {
        /// <summary>
        /// Members take implicit integer values from 0 in declaration order (TopicSelection is 0,
        /// MarkdownExport is 13), so inserting or reordering a member changes the number of every
        /// member after it.
        /// </summary>
        TopicSelection,
        OutlineDesign,
        PaperWriting,
        ProposalWriting,
        AcademicReview,
        WordTranslation,
        WordFormat,
        AiHumanizer,
        IntelligentCitation,
        MathFormula,
        TableConverter,
        CitationSearch,
        CitationVerify,
        MarkdownExport
    }

    // ==================== IConfigService ====================
    public interface IConfigService
    {
        Task InitializeAsync();
        /// <summary>
        /// ConfigItem is a type nested in the ConfigService class of the Services namespace, so
        /// this contract depends on that concrete class.
        /// </summary>
        Task<Dictionary<string, Services.ConfigService.ConfigItem>> GetConfigAsync(bool forceRefresh = false);
        /// <summary>
        /// When the caller omits defaultValue it is default(T), which is null for reference types
        /// and zero for numeric T.
        /// </summary>
        Task<T?> GetConfigValueAsync<T>(string key, T? defaultValue = default);
        Task<string?> GetDeepSeekApiKeyAsync();
        Task<string?> GetOpenAiApiKeyAsync();
        /// <summary>
        /// The four Azure settings come back as one tuple whose parts are each nullable, so a
        /// caller must check every element it uses.
        /// </summary>
        Task<(string? apiKey, string? endpoint, string? deployment, string? version)> GetAzureOpenAiConfigAsync();
        Task<string?> GetPromptAsync(string promptType);
        Task<Dictionary<string, object>?> GetPaperTemplateAsync(string templateType);
        void ClearCache();
    }

    // ==================== ILoggerService ====================
    public interface ILoggerService
    {
        /// <summary>
        /// The async and sync variants take the same arguments; level defaults to Info, and details
        /// defaults to an empty string rather than null.
        /// </summary>
        Task LogAsync(string action, string details = "", Services.LogLevel level = Services.LogLevel.Info);
        void Log(string action, string details = "", Services.LogLevel level = Services.LogLevel.Info);
        Task LogErrorAsync(string action, Exception ex);
        void LogError(string action, Exception ex);
        void CleanOldLogs(int daysToKeep = 30);
        string GetLocalLogPath();
        string[] GetAllLogFiles();
    }

    // ==================== IPointsService ====================
    public interface IPointsService
    {
        /// <summary>
        /// Subscribers receive an int with each change; the event is nullable, so the raising code
        /// must allow for there being no subscribers.
        /// </summary>
        event Action<int>? OnPointsChanged;
        Task<Services.PointsBalance?> GetBalanceAsync(bool forceRefresh = false);
        Task<Services.PreCheckResult> PreCheckPointsAsync(int estimatedTokens, string? modelName = null);
        Task<Services.ConsumeResult> ReportUsageAsync(int tokenCount, string actionType, string actionDetail = "", string? modelName = null);
        /// <summary>
        /// Paging starts at page 1 with 20 entries per page when the caller gives no values.
        /// </summary>
        Task<Services.ConsumptionHistory?> GetHistoryAsync(int page = 1, int limit = 20);
        void ClearCache();
    }

    // ==================== IFeatureService ====================
    namespace Services
    {
        public interface IFeatureService
        {
            string FeatureId { get; }
            /// <summary>
            /// Arguments arrive untyped through params object[], so each implementation and its
            /// callers must agree on the number, order and types of the values.
            /// </summary>
            Task<ServiceResult> ExecuteAsync(params object[] parameters);
        }
    }

    // ==================== IAiProvider ====================
    namespace Services.AI
    {
        public interface IAiProvider
        {
            string Name { get; }
            IReadOnlyList<string> SupportedModels { get; }
            bool SupportVision { get; }

            /// <summary>
            /// ct defaults to CancellationToken.None, so a call made without a token cannot be
            /// cancelled.
            /// </summary>
            Task<Models.AiResponse> SendAsync(Models.AiRequest request, System.Threading.CancellationToken ct = default);
            /// <summary>
            /// The streaming variant passes text pieces to onChunk, and its task also yields an
            /// AiResponse.
            /// </summary>
            Task<Models.AiResponse> SendStreamingAsync(Models.AiRequest request, Action<string> onChunk, System.Threading.CancellationToken ct = default);
        }
    }

    // ==================== IToolExecutor ====================
    namespace Services.MCP
    {
        public interface IToolExecutor
        {
            /// <summary>
            /// parameters is nullable, so an executor must handle a call with no argument
            /// dictionary at all.
            /// </summary>
            Task<ToolCallResult> ExecuteAsync(Dictionary<string, object>? parameters);
        }
    }

    // ==================== PaperSectionType ====================
    namespace Models
    {
        /// <summary>
        /// PaperSectionContext in the Services namespace is a separate, shorter enum with an
        /// Unknown member, and the two do not line up by value: Body is 10 here but 4 there.
        /// </summary>
        public enum PaperSectionType
        {
            Cover,
            TitlePage,
            Declaration,
            AbstractChinese,
            KeywordsChinese,
            AbstractEnglish,
            KeywordsEnglish,
            TableOfContents,
            SymbolList,
            Introduction,
            Body,
            Conclusion,
            References,
            Appendix,
            Acknowledgment,
            AuthorInfo,
            Publications
        }
    }

    // ==================== SmartCitation 枚举 ====================
    public enum CitationAction
    {
        Keep,
        Remove,
        Replace,
        NeedManual,
        AddMissing
    }

    public enum MappingSource
    {
        DirectId,
        NameMatch,
        Heuristic,
        AI,
        Unmatched
    }

    public enum OutlineNodeType
    {
        Chapter,
        Section,
        Subsection
    }

    public enum ReviewStage
    {
        FirstDraft,
        RevisedDraft,
        FinalDraft
    }

    namespace Services
    {
        public enum LogLevel
        {
            /// <summary>
            /// The implicit values run Debug 0, Info 1, Warning 2, Error 3, so a numeric comparison
            /// orders them from Debug up to Error.
            /// </summary>
            Debug, Info, Warning, Error
        }
    }

    namespace Services.ChartService
    {
        public enum PythonServiceStatus
        {
            Stopped,
            Starting,
            Running,
            Error
        }
    }

    namespace Services.Features
    {
        public enum HumanizeIntensity
        {
            Light,
            Medium,
            Strong
        }

        public enum HumanizeStyle
        {
            Colloquial,
            Academic
        }
    }

    namespace Services.MCP
    {
        public enum PointsRuleType
        {
            ByToken,
            Fixed
        }

        public enum ServerStatus
        {
            Stopped,
            Running,
            Stopping,
            Error
        }
    }

    namespace Services
    {
        public enum VerifyStatus
        {
            Verified,
            Suspicious,
            NotFound,
            CoverageGap,
            ParseFailed,
            Pending
        }

        public enum PaperSectionContext
        {
            Cover,
            AbstractChinese,
            AbstractEnglish,
            TableOfContents,
            Body,
            References,
            Acknowledgment,
            Appendix,
            Declaration,
            Unknown
        }
    }
}
