/*
 * Defines result objects for chart image upload and for chart rendering. RenderResult maps its
 * properties to the snake_case JSON names success, image_path, svg_path, format and error_message
 * for deserialization, and Format defaults to "png".
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AcademicPaperAssistant.Services.ChartService;

/// <summary>
/// 图片上传结果
/// </summary>
public class UploadResult
{
    public bool Success { get; set; }
    public string FileName { get; set; }
    /// <summary>
    /// 服务器端完整路径（绝对路径）
    /// </summary>
    public string ServerPath { get; set; } = "";
    /// <summary>
    /// This has no initializer, so it stays null unless it is set.
    /// </summary>
    public string ErrorMessage { get; set; }
}

/// <summary>
/// 渲染结果
/// </summary>
public class RenderResult
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }
    
    [JsonPropertyName("image_path")]
    public string ImagePath { get; set; } = "";
    
    [JsonPropertyName("svg_path")]
    public string SvgPath { get; set; } = "";
    
    [JsonPropertyName("format")]
    public string Format { get; set; } = "png";
    
    /// <summary>
    /// Unlike the path fields, this has no default and stays null when the JSON omits it.
    /// </summary>
    [JsonPropertyName("error_message")]
    public string ErrorMessage { get; set; }
}
