using System.Text.Json.Serialization;

namespace QuadeNo.AI;

/// <summary>
/// Represents a single AI model from any provider.
/// Cost fields are per 1,000,000 tokens (industry standard).
/// </summary>
public sealed class AiModel
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";  // "Sonnet 4.6", "GPT-4o", "2.0 Flash"

    /// <summary>Which API backend serves this model.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter<AiProviderType>))]
    public AiProviderType Provider { get; init; }

    public string Family { get; init; } = "";  // "haiku" / "sonnet" / "opus", "gpt-4o", "gemini-2"

    // Cost per 1,000,000 tokens (industry standard)
    public decimal InputCostPer1M { get; init; }
    public decimal OutputCostPer1M { get; init; }

    public int ContextWindow { get; init; }
    public int MaxOutputTokens { get; init; }

    /// <summary>
    /// HasCapability is true only when every bit of the requested value is set here, so asking for
    /// a combined value requires all of them.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<AiCapability>))]
    public AiCapability Capabilities { get; init; }

    /// <summary>
    /// Written to JSON as the enum name, so renaming a member changes the serialized form. Tiers
    /// other than the three handled by CostIndicator show no icon.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<AiCostTier>))]
    public AiCostTier CostTier { get; init; }

    public string? ReleasedAt { get; init; }
    /// <summary>
    /// When true, DisplayName and ShortDisplayName end with the " ✓" badge.
    /// </summary>
    public bool IsRecommended { get; init; }
    public string? DeprecationNotice { get; init; }

    /// <summary>Whether this model is usable right now.</summary>
    public bool IsActive { get; init; } = true;

    // --- Computed display properties ---

    /// <summary>Cost icon/emoji for UI display.</summary>
    [JsonIgnore]
    public string CostIndicator => CostTier switch
    {
        AiCostTier.Economy => "⚡",   // Fast and cheap
        AiCostTier.Standard => "⭐",  // Best balance
        AiCostTier.Premium => "💎",   // Most capable, most expensive
        _ => ""
    };

    /// <summary>Short provider name for UI display.</summary>
    [JsonIgnore]
    public string ProviderLabel => Provider switch
    {
        AiProviderType.Claude => "Claude",
        AiProviderType.OpenAi => "OpenAI",
        AiProviderType.Gemini => "Gemini",
        _ => Provider.ToString()
    };

    /// <summary>Check-mark badge for recommended models.</summary>
    [JsonIgnore]
    public string RecommendedBadge => IsRecommended ? " ✓" : "";

    /// <summary>Full display name: "Claude Sonnet 4.6 ⭐ ✓" or "OpenAI GPT-4o Mini ⚡"</summary>
    [JsonIgnore]
    public string DisplayName => $"{ProviderLabel} {Label} {CostIndicator}{RecommendedBadge}".Trim();

    /// <summary>Short name: "Sonnet 4.6 ⭐ ✓"</summary>
    [JsonIgnore]
    public string ShortDisplayName => $"{Label} {CostIndicator}{RecommendedBadge}".Trim();

    // --- Capability helpers ---

    public bool HasCapability(AiCapability cap) => (Capabilities & cap) == cap;

    /// <summary>
    /// Calculates cost for given token counts.
    /// </summary>
    public decimal CalculateCost(int inputTokens, int outputTokens)
    {
        // Both products are summed before one division, keeping decimal precision: 1,000 input
        // tokens at 3 and 500 output at 15 per 1M give (3,000 + 7,500) / 1,000,000 = 0.0105.
        return (inputTokens * InputCostPer1M +
                outputTokens * OutputCostPer1M) / 1_000_000m;
    }

    /// <summary>
    /// Converts to the lightweight AiModelEntry.
    /// </summary>
    public AiModelEntry ToModelEntry(int index) =>
        new(index, Id, Label, Family, InputCostPer1M, OutputCostPer1M, IsActive);

    /// <summary>
    /// Converts to the ModelInfo format.
    /// </summary>
    public ModelInfo ToModelInfo(int index) =>
        new(index, Id, Label, Family, CostIndicator, InputCostPer1M, OutputCostPer1M, "standard", IsActive);
}
