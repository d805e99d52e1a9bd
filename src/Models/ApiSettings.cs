/*
 * Keeps the AI provider choice, the key source, per-provider keys and model names in one JSON file
 * under the local application data folder. Load returns defaults whenever the file is missing,
 * unreadable or invalid. Save writes the whole object back, creating the folder first.
 */
using System.Text.Json;

namespace AcademicPaperAssistant.Models;

/// <summary>
/// API 设置（Provider、Key 来源、模型），保存在 %LOCALAPPDATA%\AcademicPaperAssistant\api_settings.json
/// </summary>
public class ApiSettings
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AcademicPaperAssistant", "api_settings.json");

    /// <summary>默认 Provider：DeepSeek / OpenAI / AzureOpenAI / CustomOpenAI</summary>
    public string DefaultProvider { get; set; } = "DeepSeek";

    /// <summary>Key 来源：platform（平台 Key，按积分计费）/ user（自有 Key，不计费）</summary>
    public string KeySource { get; set; } = "platform";

    /// <summary>
    /// Only the exact lowercase "user" counts; any other KeySource value is treated as the platform
    /// key.
    /// </summary>
    public bool IsUserKey => KeySource == "user";

    public string? DeepSeekApiKey { get; set; }
    public string? OpenAiApiKey { get; set; }
    public string DeepSeekModel { get; set; } = "deepseek-v4-flash";
    public string OpenAiModel { get; set; } = "gpt-5.5";

    public string AzureEndpoint { get; set; } = "";
    public string AzureApiKey { get; set; } = "";
    public string AzureDeployment { get; set; } = "";
    public string AzureApiVersion { get; set; } = "2024-02-15-preview";

    public string CustomApiUrl { get; set; } = "";
    public string CustomApiKey { get; set; } = "";
    public string CustomModelName { get; set; } = "";

    public static ApiSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<ApiSettings>(File.ReadAllText(SettingsPath)) ?? new ApiSettings();
        }
        catch { }
        return new ApiSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Reading and writing both use the default property naming, so the names in the file match
        // the property names exactly.
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// 指定 Provider 的自有 Key；未填写时返回 null
    /// </summary>
    public string? GetApiKey(string providerName)
    {
        var key = providerName switch
        {
            "DeepSeek" => DeepSeekApiKey,
            "OpenAI" => OpenAiApiKey,
            "AzureOpenAI" => AzureApiKey,
            "CustomOpenAI" => CustomApiKey,
            _ => null
        };
        // Whitespace-only keys count as missing, and an unknown provider name gives null.
        return string.IsNullOrWhiteSpace(key) ? null : key;
    }

    /// <summary>
    /// 指定 Provider（默认为当前 Provider）所选的模型
    /// </summary>
    public string GetSelectedModel(string? providerName = null)
    {
        // For Azure the deployment name serves as the model; a provider name outside the three
        // listed, including the default provider when none is passed, falls back to DeepSeekModel.
        return (providerName ?? DefaultProvider) switch
        {
            "OpenAI" => OpenAiModel,
            "AzureOpenAI" => AzureDeployment,
            "CustomOpenAI" => CustomModelName,
            _ => DeepSeekModel
        };
    }
}
