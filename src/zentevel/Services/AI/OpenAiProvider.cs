/*
 * Exposes the OpenAI chat endpoint as an IAiProvider by handing every send, streaming or not, to
 * an internal DeepSeekProvider built with the same key and a URL that defaults to the public
 * OpenAI one. The model list and the vision flag are its own.
 */
using System.Threading;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.AI
{
    /// <summary>
    /// OpenAI API Provider
    /// 请求格式与 DeepSeek 相同（OpenAI Chat Completions），复用 DeepSeekProvider 的收发逻辑
    /// </summary>
    public class OpenAiProvider : IAiProvider
    {
        public const string DefaultApiUrl = "https://api.openai.com/v1/chat/completions";

        private readonly DeepSeekProvider _client;

        public string Name => "OpenAI";

        public IReadOnlyList<string> SupportedModels => new[] { "gpt-5.5", "gpt-5.5-pro", "gpt-5.4", "gpt-5.4-mini", "gpt-4.1", "gpt-4o", "gpt-4o-mini" };

        public bool SupportVision => false;

        public OpenAiProvider(string apiKey, string? apiUrl = null)
        {
            // Only null is rejected; an empty or blank key still reaches DeepSeekProvider.
            if (apiKey == null) throw new ArgumentNullException(nameof(apiKey), "OpenAI API Key 不能为空");
            _client = new DeepSeekProvider(apiKey, apiUrl ?? DefaultApiUrl);
        }

        public Task<AiResponse> SendAsync(AiRequest request, CancellationToken ct = default)
            => _client.SendAsync(request, ct);

        public Task<AiResponse> SendStreamingAsync(AiRequest request, Action<string> onChunk, CancellationToken ct = default)
            => _client.SendStreamingAsync(request, onChunk, ct);
    }
}
