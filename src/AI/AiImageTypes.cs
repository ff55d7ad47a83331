/*
 * Plain data carriers for an image-generation call: a request with prompt text, an optional model
 * id and default size and quality, and a result with a success flag plus an image path or an error
 * message.
 */
namespace QuadeNo.AI
{
    /// <summary>画像生成リクエスト</summary>
    public class AiImageRequest
    {
        public string Prompt { get; set; } = "";
        public string? ModelId { get; set; }
        public string Size { get; set; } = "1024x1024";
        public string Quality { get; set; } = "standard";
    }

    /// <summary>画像生成結果</summary>
    public class AiImageResult
    {
        public bool Success { get; set; }
        public string? ImagePath { get; set; }
        public string? ErrorMessage { get; set; }

        public static AiImageResult Error(string message) =>
            new() { Success = false, ErrorMessage = message };
    }
}
