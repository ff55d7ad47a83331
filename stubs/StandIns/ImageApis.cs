// Stand-in for the image endpoints: OpenAI Images (POST /v1/images/generations) and Gemini Imagen
// (POST /v1beta/models/{model}:predict). A renderer is not rebuilt: the picture is a small PNG
// whose colours are computed from the prompt, so the same prompt gives the same image.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIns;

public static class ImageApis
{
    public static void Map(WebApplication app) => app.MapPost("/v1/images/generations", OpenAi);

    private static async Task<IResult> OpenAi(HttpRequest request)
    {
        var auth = request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer sk-") || auth.Length <= "Bearer sk-".Length)
            return Results.Json(new { error = new { message = "Incorrect API key provided.", type = "invalid_request_error", code = "invalid_api_key" } }, statusCode: 401);
        var body = (await JsonNode.ParseAsync(request.Body))!;
        var prompt = (string?)body["prompt"] ?? "";
        return Results.Json(new
        {
            created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            data = new[] { new { b64_json = Convert.ToBase64String(Png(prompt)), revised_prompt = prompt } },
        });
    }

    public static async Task<IResult> Imagen(HttpRequest request)
    {
        var key = request.Headers["x-goog-api-key"].ToString();
        if (key.Length == 0) key = request.Query["key"].ToString();
        if (!key.StartsWith("AIza") || key.Length <= 4)
            return Results.Json(new { error = new { code = 401, message = "Request had invalid authentication credentials.", status = "UNAUTHENTICATED" } }, statusCode: 401);
        var body = (await JsonNode.ParseAsync(request.Body))!;
        var prompt = (string?)body["instances"]?[0]?["prompt"] ?? "";
        return Results.Json(new { predictions = new[] { new { bytesBase64Encoded = Convert.ToBase64String(Png(prompt)), mimeType = "image/png" } } });
    }

    /// <summary>A 16x16 RGB PNG: a gradient between two colours taken from the prompt's hash.</summary>
    public static byte[] Png(string prompt)
    {
        const int size = 16;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(prompt));
        var raw = new byte[size * (1 + size * 3)];
        for (int y = 0, i = 0; y < size; y++)
        {
            raw[i++] = 0; // filter: none
            for (int x = 0; x < size; x++)
                for (int c = 0; c < 3; c++)
                    raw[i++] = (byte)((hash[c] * (size - 1 - x) + hash[c + 3] * x) / (size - 1));
        }
        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", [0, 0, 0, size, 0, 0, 0, size, 8, 2, 0, 0, 0]);
        using (var data = new MemoryStream())
        {
            using (var z = new ZLibStream(data, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw);
            Chunk(png, "IDAT", data.ToArray());
        }
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        png.Write(BigEndian((uint)data.Length));
        png.Write(typed);
        png.Write(BigEndian(Crc32(typed)));
    }

    private static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

    private static uint Crc32(byte[] bytes)
    {
        uint crc = 0xFFFFFFFF;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
