/*
 * JSON-bound input for spreadsheet generation: a titled list of sheets, each with a name, column
 * headers and rows of string cells.
 */
using System.Text.Json.Serialization;

namespace QuadeNo.AI.FileGeneration;

/// <summary>
/// Spreadsheet structure for the two-step create_file/write_sheet approach.
/// </summary>
public class SpreadsheetStructure
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("sheets")]
    public List<SimpleSheetData> Sheets { get; set; } = new();
}

public class SimpleSheetData
{
    /// <summary>
    /// These defaults apply when the JSON leaves a property out: the name becomes Sheet1 and the
    /// lists start empty.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "Sheet1";

    [JsonPropertyName("headers")]
    public List<string> Headers { get; set; } = new();

    [JsonPropertyName("rows")]
    public List<List<string>> Rows { get; set; } = new();
}
