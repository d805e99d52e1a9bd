/*
 * Sends chat requests to one Azure OpenAI deployment, either waiting for the whole reply or
 * reading a server-sent event stream and passing each text fragment to a callback. Both paths
 * first run ValidateRequest, which rejects empty message lists and lowers MaxTokens in place to at
 * most 16384. They then reset the api-key header on the shared HttpClient, serialize the
 * dictionary from BuildRequestBody, and post it to a URL fixed in the constructor. The deployment
 * in that URL selects the model, so the body carries no model field. Cancellation is rethrown, and
 * every other failure comes back as an AiResponse with Success false.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.AI
{
    /// <summary>
    /// Azure OpenAI Provider
    /// OpenAI 兼容格式，使用 api-key 请求头认证
    /// </summary>
    public class AzureOpenAiProvider : IAiProvider
    {
        /// <summary>
        /// Upper bound for max_tokens; ValidateRequest lowers any larger requested value to this.
        /// </summary>
        private const int MAX_OUTPUT_TOKENS = 16384;
        
        private readonly string _apiKey;
        private readonly string _apiUrl;
        private readonly string _deploymentName;
        private readonly HttpClient _httpClient;

        public string Name => "AzureOpenAI";

        /// <summary>
        /// The only model reported is the deployment name passed to the constructor.
        /// </summary>
        public IReadOnlyList<string> SupportedModels => new[] { _deploymentName };

        public bool SupportVision => false;

        public AzureOpenAiProvider(string endpoint, string apiKey, string deploymentName, string apiVersion = "2024-02-15-preview")
        {
            _apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey), "Azure OpenAI API Key 不能为空");
            _deploymentName = deploymentName ?? throw new ArgumentNullException(nameof(deploymentName), "部署名称不能为空");
            
            // 构建完整 URL: /openai/deployments/{deployment}/chat/completions?api-version={version}
            var baseUrl = (endpoint ?? throw new ArgumentNullException(nameof(endpoint))).TrimEnd('/');
            // Trimming the trailing slash avoids a double slash: endpoint "E/" with deployment "D"
            // and version "V" gives "E/openai/deployments/D/chat/completions?api-version=V".
            _apiUrl = $"{baseUrl}/openai/deployments/{deploymentName}/chat/completions?api-version={apiVersion}";
            
            // One client per provider instance with a five-minute timeout; Dispose releases it.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(5)
            };
        }

        public async Task<AiResponse> SendAsync(AiRequest request, CancellationToken ct = default)
        {
            try
            {
                // An ArgumentException thrown here is caught by the general handler below and
                // returned as a failed response.
                ValidateRequest(request);
                
                // Default headers persist on the shared client between calls, so they are cleared
                // before the key is added again rather than added twice.
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("api-key", _apiKey);
                
                var requestBody = BuildRequestBody(request);
                // Properties whose value is null are omitted from the JSON.
                var jsonContent = JsonSerializer.Serialize(requestBody, new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });
                
                var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(_apiUrl, content, ct);
                // The body is read before the status check so that error text from the server can
                // be included in ErrorMessage.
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
                // Usage is optional; TotalTokens stays 0 when it or total_tokens is absent.
                if (root.TryGetProperty("usage", out var usage))
                {
                    if (usage.TryGetProperty("total_tokens", out var tt))
                        totalTokens = tt.GetInt32();
                }

                // A missing "choices" property makes GetProperty throw, which ends in the general
                // catch as a failed response.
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
                // A null content value becomes an empty string.
                var content_text = message.GetProperty("content").GetString() ?? "";
                // finish_reason is optional here; if it is missing or null the result is an empty
                // string.
                var finishReason = choices[0].TryGetProperty("finish_reason", out var fr) ? fr.GetString() ?? "" : "";

                return new AiResponse
                {
                    Success = true,
                    Content = content_text,
                    TotalTokens = totalTokens,
                    FinishReason = finishReason
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller instead of becoming a failed response.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, including JSON parse errors and missing required
                // properties, becomes a failed response carrying the exception message.
                return new AiResponse
                {
                    Success = false,
                    ErrorMessage = "请求异常: " + ex.Message
                };
            }
        }

        public async Task<AiResponse> SendStreamingAsync(AiRequest request, Action<string> onChunk, CancellationToken ct = default)
        {
            try
            {
                ValidateRequest(request);

                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("api-key", _apiKey);

                var requestBody = BuildRequestBody(request);
                // The stream flag is added only on this path; BuildRequestBody never sets it.
                requestBody["stream"] = true;

                var jsonContent = JsonSerializer.Serialize(requestBody, new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });

                var httpRequest = new HttpRequestMessage(HttpMethod.Post, _apiUrl)
                {
                    Content = new StringContent(jsonContent, Encoding.UTF8, "application/json")
                };

                // ResponseHeadersRead returns once the headers arrive, so the body can be read
                // line by line as it streams in.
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
                using var stream = await response.Content.ReadAsStreamAsync(ct);
                using var reader = new StreamReader(stream);
                
                // The loop ends at end of stream, at "[DONE]", or when cancellation is seen here.
                // In that last case the method still returns success, but a cancellation during
                // ReadLineAsync throws instead.
                while (!reader.EndOfStream && !ct.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync(ct);
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    
                    // Only "data:" lines of the event stream carry payloads; any other non-blank
                    // line is skipped.
                    if (line.StartsWith("data:"))
                    {
                        // Strips the five-character prefix and leading spaces, so "data: {...}"
                        // becomes "{...}".
                        var data = line.Substring(5).TrimStart();
                        if (data == "[DONE]") break;
                        
                        try
                        {
                            using var jsonDoc = JsonDocument.Parse(data);
                            var root = jsonDoc.RootElement;
                            
                            // Usage can arrive in any chunk; the last value seen wins.
                            if (root.TryGetProperty("usage", out var usage) &&
                                usage.TryGetProperty("total_tokens", out var tt))
                            {
                                totalTokens = tt.GetInt32();
                            }

                            // 提取增量内容
                            if (root.TryGetProperty("choices", out var choices) &&
                                choices.GetArrayLength() > 0)
                            {
                                var delta = choices[0].GetProperty("delta");
                                if (delta.TryGetProperty("content", out var contentPart))
                                {
                                    var content = contentPart.GetString();
                                    // Empty or null fragments are not passed to onChunk.
                                    if (!string.IsNullOrEmpty(content))
                                    {
                                        onChunk(content);
                                    }
                                }
                            }
                        }
                        catch (JsonException)
                        {
                            // 忽略解析错误的部分
                        }
                    }
                }

                // The text reaches the caller only through onChunk, so Content is empty here and
                // FinishReason is always "stop".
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

        private Dictionary<string, object> BuildRequestBody(AiRequest request)
        {
            // The body has no "model" key because the deployment in the URL selects the model.
            var body = new Dictionary<string, object>
            {
                ["messages"] = request.Messages,
                ["temperature"] = request.Temperature,
                ["max_tokens"] = request.MaxTokens
            };

            // response_format is sent only when the request sets it.
            if (request.ResponseFormat != null)
            {
                body["response_format"] = request.ResponseFormat;
            }

            return body;
        }

        private void ValidateRequest(AiRequest request)
        {
            // Null and empty message lists are both rejected.
            if (request.Messages == null || request.Messages.Count == 0)
            {
                throw new ArgumentException("消息列表不能为空");
            }

            if (request.MaxTokens > MAX_OUTPUT_TOKENS)
            {
                // This mutates the caller's request, so the lowered value stays on it after the
                // call.
                request.MaxTokens = MAX_OUTPUT_TOKENS;
            }
        }

        public void Dispose()
        {
            // After disposal the provider's client cannot send further requests.
            _httpClient?.Dispose();
        }
    }
}
