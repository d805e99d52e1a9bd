/*
 * Sends chat requests to a DeepSeek chat completions URL with bearer authentication, either as one
 * full reply or as a server-sent event stream whose text fragments go to a callback. Unlike
 * providers that fix the model in advance, it takes the model from request.Model. When
 * request.ExtendedThinking is set, BuildRequestBody drops temperature, enlarges max_tokens by the
 * thinking budget and adds a thinking object. ValidateRequest requires a model and messages, caps
 * MaxTokens at 8192, and rejects requests whose total message character count exceeds the context
 * limit. Cancellation is rethrown, and other failures return an AiResponse with Success false.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.AI
{
    /// <summary>
    /// DeepSeek V4 API Provider
    /// 支持 V4-Pro / V4-Flash 模型，1M 上下文
    /// 
    /// V4 特性:
    /// - 1,048,576 token 上下文 (1M)
    /// - 扩展思考 (extended Thinking): budget_tokens 独立预算
    /// - 最大输出: 8K tokens
    /// </summary>
    public class DeepSeekProvider : IAiProvider
    {
        /// <summary>
        /// Public copy of the default endpoint; the constructor falls back to DEFAULT_API_URL,
        /// which holds the same string.
        /// </summary>
        public const string DefaultApiUrl = "https://api.deepseek.com/v1/chat/completions";
        
        private const string DEFAULT_API_URL = "https://api.deepseek.com/v1/chat/completions";
        /// <summary>
        /// 1,048,576, the limit GetModelContextLimit returns for every model.
        /// </summary>
        public const int V4_CONTEXT = 1048576;   // 1M tokens
        /// <summary>
        /// The cap applies before BuildRequestBody adds the thinking budget, so the max_tokens sent
        /// can exceed it. For example, MaxTokens 10000 is lowered to 8192, and a budget of 4096
        /// then sends 12288.
        /// </summary>
        public const int MAX_OUTPUT_TOKENS = 8192;

        private readonly string _apiKey;
        private readonly string _apiUrl;
        private readonly HttpClient _httpClient;

        public string Name => "DeepSeek";

        /// <summary>
        /// Advertised model names; requests can still carry any non-empty model string.
        /// </summary>
        public IReadOnlyList<string> SupportedModels => new[] { "deepseek-v4-flash", "deepseek-v4-pro" };

        public bool SupportVision => false;

        public DeepSeekProvider(string apiKey, string? apiUrl = null)
        {
            // The key is required, and a null apiUrl selects the default endpoint. A custom URL is
            // used exactly as given, with no path appended.
            _apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey), "DeepSeek API Key 不能为空");
            _apiUrl = apiUrl ?? DEFAULT_API_URL;
            // One client per provider instance with a ten-minute timeout; Dispose releases it.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(10)
            };
        }

        public async Task<AiResponse> SendAsync(AiRequest request, CancellationToken ct = default)
        {
            try
            {
                ValidateRequest(request);

                // Headers persist on the shared client between calls, so they are cleared before
                // the bearer header is added again.
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + _apiKey);

                var requestBody = BuildRequestBody(request);
                // Properties whose value is null are omitted from the JSON.
                var jsonContent = JsonSerializer.Serialize(requestBody, new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });
                var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(_apiUrl, content, ct);
                // The body is read before the status check so that server error text can go into
                // ErrorMessage.
                var responseText = await response.Content.ReadAsStringAsync(ct);

                if (!response.IsSuccessStatusCode)
                {
                    return new AiResponse
                    {
                        Success = false,
                        ErrorMessage = $"HTTP 请求失败 ({response.StatusCode}): {responseText}"
                    };
                }

                using var jsonDoc = JsonDocument.Parse(responseText);
                var root = jsonDoc.RootElement;

                var totalTokens = 0;
                // Usage is optional; TotalTokens stays 0 when it is missing.
                if (root.TryGetProperty("usage", out var usage))
                {
                    if (usage.TryGetProperty("total_tokens", out var tt))
                        totalTokens = tt.GetInt32();
                }

                // A missing "choices" property throws, which the general catch turns into a failed
                // response.
                var choices = root.GetProperty("choices");
                if (choices.GetArrayLength() == 0)
                {
                    return new AiResponse
                    {
                        Success = false,
                        ErrorMessage = "AI 响应中没有 choices"
                    };
                }

                var message = choices[0].GetProperty("message");
                var contentText = message.GetProperty("content").GetString() ?? "";
                // Here finish_reason is required, since a missing property throws into the general
                // catch, while a null value becomes an empty string.
                var finishReason = choices[0].GetProperty("finish_reason").GetString() ?? "";

                return new AiResponse
                {
                    Success = true,
                    Content = contentText,
                    TotalTokens = totalTokens,
                    FinishReason = finishReason
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller.
                throw;
            }
            catch (JsonException ex)
            {
                // Malformed JSON gets its own message prefix, distinct from other failures.
                return new AiResponse { Success = false, ErrorMessage = "响应解析失败: " + ex.Message };
            }
            catch (Exception ex)
            {
                // Everything else, including validation ArgumentExceptions and missing required
                // properties, becomes a failed response.
                return new AiResponse
                {
                    Success = false,
                    ErrorMessage = "请求异常: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 流式发送（增量输出，每收到一个 token 立即回调）
        /// </summary>
        public async Task<AiResponse> SendStreamingAsync(AiRequest request, Action<string> onChunk, CancellationToken ct = default)
        {
            try
            {
                ValidateRequest(request);

                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + _apiKey);

                // BuildRequestBody is typed as object, so the following line casts it back to the
                // dictionary it always returns in order to add the stream flag.
                var requestBody = BuildRequestBody(request);
                ((Dictionary<string, object>)requestBody)["stream"] = true;

                var jsonContent = JsonSerializer.Serialize(requestBody, new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });
                var httpRequest = new HttpRequestMessage(HttpMethod.Post, _apiUrl)
                {
                    Content = new StringContent(jsonContent, Encoding.UTF8, "application/json")
                };

                // ResponseHeadersRead returns after the headers so that the event stream can be
                // read as it arrives.
                var response = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, ct);
                
                if (!response.IsSuccessStatusCode)
                {
                    var errorText = await response.Content.ReadAsStringAsync(ct);
                    return new AiResponse
                    {
                        Success = false,
                        ErrorMessage = $"HTTP 请求失败 ({response.StatusCode}): {errorText}"
                    };
                }

                var totalTokens = 0;
                using (var stream = await response.Content.ReadAsStreamAsync(ct))
                using (var reader = new StreamReader(stream))
                {
                    // The loop ends at end of stream, at "[DONE]", or when cancellation is seen
                    // here, which still returns success. Cancellation during ReadLineAsync throws
                    // instead.
                    while (!reader.EndOfStream && !ct.IsCancellationRequested)
                    {
                        var line = await reader.ReadLineAsync(ct);
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        
                        // Only "data:" lines carry payloads; any other non-blank line is ignored.
                        if (line.StartsWith("data:"))
                        {
                            // Strips the prefix and leading spaces, so "data: {...}" becomes
                            // "{...}".
                            var data = line.Substring(5).TrimStart();
                            if (data == "[DONE]") break;

                            try
                            {
                                using var jsonDoc = JsonDocument.Parse(data);
                                var root = jsonDoc.RootElement;

                                // Usage may appear in any chunk; the last one seen is returned.
                                if (root.TryGetProperty("usage", out var usage) &&
                                    usage.TryGetProperty("total_tokens", out var tt))
                                    totalTokens = tt.GetInt32();

                                // A chunk without choices, such as one carrying only usage, sends
                                // nothing to onChunk.
                                if (root.TryGetProperty("choices", out var choices) && 
                                    choices.GetArrayLength() > 0)
                                {
                                    var delta = choices[0].GetProperty("delta");
                                    if (delta.TryGetProperty("content", out var contentPart))
                                    {
                                        var content = contentPart.GetString();
                                        if (!string.IsNullOrEmpty(content))
                                            onChunk(content);
                                    }
                                }
                            }
                            catch (JsonException) { }
                        }
                    }
                }
                // Text is delivered only through onChunk, so Content is empty and FinishReason is
                // always "stop".
                return new AiResponse { Success = true, Content = "", TotalTokens = totalTokens, FinishReason = "stop" };
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return new AiResponse
                {
                    Success = false,
                    ErrorMessage = "流式请求异常: " + ex.Message
                };
            }
        }

        private object BuildRequestBody(AiRequest request)
        {
            // The model comes from the request, which ValidateRequest has already required to be
            // non-empty.
            var body = new Dictionary<string, object>
            {
                ["model"] = request.Model,
                ["messages"] = request.Messages,
                ["temperature"] = request.Temperature,
                ["max_tokens"] = request.MaxTokens
            };

            // response_format is added only when the request sets it.
            if (request.ResponseFormat != null)
            {
                body["response_format"] = request.ResponseFormat;
            }

            // 扩展思考 (extended Thinking) - V4 独立 budget
            if (request.ExtendedThinking != null)
            {
                // 思考模式下不发送 temperature
                body.Remove("temperature");
                // max_tokens 增加 budget（确保总预算够用）
                body["max_tokens"] = request.MaxTokens + request.ExtendedThinking.BudgetTokens;
                // This object serializes as {type, budget_tokens} under the key written above.
                // With thinking enabled, temperature is absent and max_tokens becomes MaxTokens
                // plus BudgetTokens, for example 8192 + 2000 = 10192.
                body["extended Thinking"] = new
                {
                    type = request.ExtendedThinking.Type,
                    budget_tokens = request.ExtendedThinking.BudgetTokens
                };
            }

            return body;
        }

        private void ValidateRequest(AiRequest request)
        {
            // Null and empty model names are rejected before any network call.
            if (string.IsNullOrEmpty(request.Model))
            {
                throw new ArgumentException("模型名称不能为空", nameof(request.Model));
            }

            // Null and empty message lists are both rejected.
            if (request.Messages == null || request.Messages.Count == 0)
            {
                throw new ArgumentException("消息列表不能为空", nameof(request.Messages));
            }

            if (request.MaxTokens > MAX_OUTPUT_TOKENS)
            {
                // This mutates the caller's request, so the lowered value remains after the call.
                request.MaxTokens = MAX_OUTPUT_TOKENS;
            }

            // 上下文长度检查
            var contextLimit = GetModelContextLimit(request.Model);
            // Counts characters, not tokens, and messages with null or empty Content add nothing.
            // For example, three messages of 400,000 characters total 1,200,000, which exceeds
            // 1,048,576 and is rejected.
            var totalChars = 0L;
            foreach (var msg in request.Messages)
            {
                if (!string.IsNullOrEmpty(msg.Content))
                    totalChars += msg.Content.Length;
            }

            // The error text labels the character count as the token estimate.
            if (totalChars > contextLimit)
            {
                throw new ArgumentException(
                    $"请求内容过长，估算 {totalChars} tokens，" +
                    $"超过 {request.Model} 最大上下文 {contextLimit} tokens (1M)。", 
                    nameof(request.Messages));
            }
        }

        /// <summary>
        /// Both branches return V4_CONTEXT, so named and unnamed models alike get 1,048,576. Model
        /// is non-empty here because ValidateRequest checked it first.
        /// </summary>
        private int GetModelContextLimit(string model)
        {
            var modelLower = model.ToLowerInvariant();
            if (modelLower == "deepseek-v4-flash" || modelLower == "deepseek-v4-pro")
            {
                return V4_CONTEXT;
            }
            return V4_CONTEXT;
        }

        public void Dispose()
        {
            // After disposal the provider's client cannot send further requests.
            _httpClient?.Dispose();
        }
    }
}
