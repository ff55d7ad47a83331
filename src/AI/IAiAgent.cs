/*
 * Declares the data types that AI provider code passes around: a model catalogue entry with
 * per-million-token prices, a tool-call response that converts to and from ClaudeToolResponse,
 * tool and memory-extraction results, and a selectable model-override item.
 */
using System.Text.Json;

namespace QuadeNo.AI;

/// <summary>
/// Prices are decimals per one million tokens; IsActive defaults to true.
/// </summary>
public record AiModelEntry(
    int Index, string Id, string Label, string Family,
    decimal InputCostPer1M, decimal OutputCostPer1M,
    bool IsActive = true);

// ── AiToolResponse ──

public class AiToolResponse
{
    public List<ContentBlock> Content { get; set; } = [];
    public string StopReason { get; set; } = "";
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }

    /// <summary>
    /// Both conversions copy each member across, and the Content list is the same instance on both
    /// sides, not a copy.
    /// </summary>
    public ClaudeToolResponse ToClaudeToolResponse() => new()
    {
        Content = Content,
        StopReason = StopReason,
        InputTokens = InputTokens,
        OutputTokens = OutputTokens
    };

    public static AiToolResponse FromClaudeToolResponse(ClaudeToolResponse r) => new()
    {
        Content = r.Content,
        StopReason = r.StopReason,
        InputTokens = r.InputTokens,
        OutputTokens = r.OutputTokens
    };
}

// ── ToolExecutionResult ──

public class ToolExecutionResult
{
    public string Content { get; init; } = "";
    public bool IsError { get; init; }
}

// ── MemoryExtractionResult ──

public class MemoryExtractionResult
{
    public string CleanText { get; init; } = "";
    public List<MemoryEntry> ExtractedEntries { get; init; } = [];
}

// ── ModelOverrideItem ──

public sealed class ModelOverrideItem
{
    public string DisplayName { get; init; } = "";
    public string? ModelId { get; init; }
    public AiProviderType? Provider { get; init; }
    public bool IsAvailable { get; init; } = true;

    /// <summary>
    /// Anything that formats the item through ToString shows DisplayName.
    /// </summary>
    public override string ToString() => DisplayName;
}
