using System.Collections.ObjectModel;
using System.Globalization;

namespace QuadeNo.AI;

/// <summary>
/// A single message in an AI conversation (user or assistant).
/// Renders as its own bubble row in the Insight Agent chat.
/// </summary>
public class AiMessage
{
    /// <summary>
    /// The 32-digit "N" GUID is cut to its first 8 hex digits, so ids are short but not guaranteed
    /// unique.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public AiMessageRole Role { get; set; }
    public string Content { get; set; } = string.Empty;
    public bool IsStreaming { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Tool progress lines shown between assistant prose. Each entry is a raw line like
    /// "[tool] list_nodes..." or indented metadata like "    scannedCount: 12".
    /// </summary>
    public ObservableCollection<string> ToolSteps { get; } = new();

    public bool IsAssistant => Role == AiMessageRole.Assistant;
    public bool HasToolSteps => ToolSteps.Count > 0;

    /// <summary>
    /// Path to a generated HTML report file for this message, or null if
    /// the message has no report attached.
    /// </summary>
    public string? HtmlReportPath { get; set; }
    /// <summary>
    /// An empty path counts as no report, the same as null.
    /// </summary>
    public bool HasHtmlReport => !string.IsNullOrEmpty(HtmlReportPath);

    /// <summary>
    /// "HH" with invariant culture gives 24-hour time of the local CreatedAt, e.g. 14:05.
    /// </summary>
    public string DisplayTime => CreatedAt.ToString("HH:mm", CultureInfo.InvariantCulture);
}
