using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuadeNo.AI;

/// <summary>
/// 画像生成。OpenAI のキーがあれば OpenAI Images API（DALL-E 3）、なければ Gemini（Imagen）を使い、
/// 生成した PNG を一時フォルダに保存してそのパスを返す。
/// </summary>
public sealed class AiImageService : IDisposable
{
    private const string DefaultOpenAiModel = "dall-e-3";
    private const string DefaultGeminiModel = "imagen-4.0-generate-001";

    private readonly AiProviderConfig _config;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(3) };
    private readonly string _openAiBaseUrl = Environment.GetEnvironmentVariable("OPENAI_BASE_URL") ?? "https://api.openai.com/v1";
    private readonly string _geminiBaseUrl = Environment.GetEnvironmentVariable("GEMINI_BASE_URL") ?? "https://generativelanguage.googleapis.com/v1beta";

    public AiImageService(AiProviderConfig config)
    {
        _config = config;
    }

    public async Task<AiImageResult> GenerateImageAsync(AiImageRequest request, CancellationToken ct)
    {
        var openAiKey = _config.GetApiKey(AiProviderType.OpenAi);
        var geminiKey = _config.GetApiKey(AiProviderType.Gemini);
        if (string.IsNullOrWhiteSpace(openAiKey) && string.IsNullOrWhiteSpace(geminiKey))
            return AiImageResult.Error("画像生成には OpenAI または Gemini の API キーが必要です。");

        using var message = !string.IsNullOrWhiteSpace(openAiKey)
            ? OpenAiRequest(request, openAiKey)
            : GeminiRequest(request, geminiKey!);
        string body;
        try
        {
            using var response = await _http.SendAsync(message, ct);
            body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
                return AiImageResult.Error($"画像生成 API エラー ({(int)response.StatusCode}): {ErrorMessage(body)}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return AiImageResult.Error("画像生成 API へのリクエストがタイムアウトしました。");
        }
        catch (HttpRequestException ex)
        {
            return AiImageResult.Error(ex.Message);
        }

        try
        {
            var root = JsonNode.Parse(body)!;
            var base64 = (string?)(root["data"]?[0]?["b64_json"] ?? root["predictions"]?[0]?["bytesBase64Encoded"]);
            if (string.IsNullOrEmpty(base64)) return AiImageResult.Error("画像が返されませんでした。");

            var dir = Path.Combine(Path.GetTempPath(), "JalneDor", "images");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"image_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..6]}.png");
            await File.WriteAllBytesAsync(path, Convert.FromBase64String(base64), ct);
            return new AiImageResult { Success = true, ImagePath = path };
        }
        catch (Exception ex) when (ex is JsonException or FormatException or IOException)
        {
            return AiImageResult.Error("画像の保存に失敗しました: " + ex.Message);
        }
    }

    public void Dispose() => _http.Dispose();

    private HttpRequestMessage OpenAiRequest(AiImageRequest request, string key)
    {
        var body = new
        {
            model = request.ModelId ?? DefaultOpenAiModel,
            prompt = request.Prompt,
            n = 1,
            size = request.Size,
            quality = request.Quality,
            response_format = "b64_json",
        };
        var message = new HttpRequestMessage(HttpMethod.Post, $"{_openAiBaseUrl.TrimEnd('/')}/images/generations")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        message.Headers.Add("Authorization", $"Bearer {key}");
        return message;
    }

    private HttpRequestMessage GeminiRequest(AiImageRequest request, string key)
    {
        // Imagen takes an aspect ratio instead of a pixel size.
        var aspectRatio = request.Size switch { "1792x1024" => "16:9", "1024x1792" => "9:16", _ => "1:1" };
        var body = new
        {
            instances = new[] { new { prompt = request.Prompt } },
            parameters = new { sampleCount = 1, aspectRatio },
        };
        var message = new HttpRequestMessage(HttpMethod.Post, $"{_geminiBaseUrl.TrimEnd('/')}/models/{request.ModelId ?? DefaultGeminiModel}:predict")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        message.Headers.Add("x-goog-api-key", key);
        return message;
    }

    private static string ErrorMessage(string body)
    {
        try { return (string?)JsonNode.Parse(body)?["error"]?["message"] ?? body; }
        catch (JsonException) { return body; }
    }
}
