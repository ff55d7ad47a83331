using System.Text.Json.Nodes;

namespace QuadeNo.AI;

/// <summary>
/// AI に渡すツール定義（名前・説明・入力 JSON スキーマ）。
/// </summary>
public class ToolDefinition
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public JsonObject InputSchema { get; set; } = new();
}
