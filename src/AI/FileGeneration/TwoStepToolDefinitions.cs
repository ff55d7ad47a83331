/*
 * Declares the five tools a model can call to build Office files in two steps. create_file makes
 * an empty .xlsx, .docx or .pptx and returns its path, and each write_* tool then adds one sheet,
 * section, slide or chart to the file at that path. Each tool's input is a JSON Schema held as a
 * parsed JsonObject, built once when the class is first used. GenerationToolNames lists the same
 * five names for checking incoming calls, so renaming a tool means changing both places. GetAll
 * returns a new list each time, but the definitions in it are the same shared instances.
 */
using System.Text.Json.Nodes;

namespace QuadeNo.AI.FileGeneration;

/// <summary>
/// Tool definitions for the two-step file generation approach.
/// Step 1: create_file → Step 2: write_sheet / write_section / write_slide / write_chart
/// </summary>
public static class TwoStepToolDefinitions
{
    /// <summary>
    /// The schema literals are parsed while the type initializes. A malformed literal, or one that
    /// is not a JSON object, throws there and shows up as a TypeInitializationException the first
    /// time the class is used.
    /// </summary>
    private static JsonObject Parse(string json) => JsonNode.Parse(json)!.AsObject();

    /// <summary>All generation tool names for validation.</summary>
    public static readonly HashSet<string> GenerationToolNames = new(StringComparer.Ordinal)
    {
        "create_file", "write_sheet", "write_section", "write_slide", "write_chart"
    };

    /// <summary>Get ToolDefinition objects for all generation tools.</summary>
    public static List<ToolDefinition> GetAll() =>
    [
        CreateFile, WriteSheet, WriteSection, WriteSlide, WriteChart
    ];

    /// <summary>
    /// Only format and title are required. theme may be left out, and when given it must be one of
    /// the five listed names, with ivory_gold named as the default in its description.
    /// </summary>
    public static ToolDefinition CreateFile { get; } = new()
    {
        Name = "create_file",
        Description = "Step 1: Create an empty Office file (.xlsx, .docx, or .pptx). Returns the file path.",
        InputSchema = Parse("""
        {
            "type": "object",
            "properties": {
                "format": { "type": "string", "enum": ["xlsx", "docx", "pptx"], "description": "File format" },
                "title": { "type": "string", "description": "Document title (used for filename)" },
                "theme": {
                    "type": "string",
                    "enum": ["ivory_gold", "executive_navy", "modern_minimal", "corporate_green", "elegant_bordeaux"],
                    "description": "Visual theme. Default: ivory_gold"
                }
            },
            "required": ["format", "title"]
        }
        """)
    };

    /// <summary>
    /// All four fields are required. Cells are typed as strings, matching the all-string rows of
    /// SimpleSheetData, so numbers arrive as text.
    /// </summary>
    public static ToolDefinition WriteSheet { get; } = new()
    {
        Name = "write_sheet",
        Description = "Step 2 (Excel): Write one sheet of data to an existing .xlsx file.",
        InputSchema = Parse("""
        {
            "type": "object",
            "properties": {
                "file_path": { "type": "string", "description": "Path returned by create_file" },
                "sheet_name": { "type": "string", "description": "Sheet tab name" },
                "headers": { "type": "array", "items": { "type": "string" }, "description": "Column headers" },
                "rows": { "type": "array", "items": { "type": "array", "items": { "type": "string" } }, "description": "Data rows" }
            },
            "required": ["file_path", "sheet_name", "headers", "rows"]
        }
        """)
    };

    /// <summary>
    /// Only file_path and type are required. Which of the other fields apply depends on type, as
    /// their descriptions say, but the schema does not tie them together. The 1–3 range for level
    /// appears only in its description, so the schema itself accepts any integer.
    /// </summary>
    public static ToolDefinition WriteSection { get; } = new()
    {
        Name = "write_section",
        Description = "Step 2 (Word): Write one section to an existing .docx file. Types: heading, text, bullet_list, table.",
        InputSchema = Parse("""
        {
            "type": "object",
            "properties": {
                "file_path": { "type": "string", "description": "Path returned by create_file" },
                "type": { "type": "string", "enum": ["heading", "text", "bullet_list", "table"], "description": "Section type" },
                "title": { "type": "string", "description": "Heading text (for heading type)" },
                "level": { "type": "integer", "description": "Heading level 1-3" },
                "content": { "type": "string", "description": "Body text (for text type)" },
                "items": { "type": "array", "items": { "type": "string" }, "description": "List items (for bullet_list)" },
                "headers": { "type": "array", "items": { "type": "string" }, "description": "Table headers" },
                "rows": { "type": "array", "items": { "type": "array", "items": { "type": "string" } }, "description": "Table rows" }
            },
            "required": ["file_path", "type"]
        }
        """)
    };

    /// <summary>
    /// Only file_path and title are required, so a slide can be written without bullets or notes.
    /// </summary>
    public static ToolDefinition WriteSlide { get; } = new()
    {
        Name = "write_slide",
        Description = "Step 2 (PowerPoint): Write one slide to an existing .pptx file.",
        InputSchema = Parse("""
        {
            "type": "object",
            "properties": {
                "file_path": { "type": "string", "description": "Path returned by create_file" },
                "title": { "type": "string", "description": "Slide title" },
                "bullets": { "type": "array", "items": { "type": "string" }, "description": "Bullet points" },
                "notes": { "type": "string", "description": "Speaker notes" }
            },
            "required": ["file_path", "title"]
        }
        """)
    };

    /// <summary>
    /// All five fields are required, and every series needs both a name and values. Unlike the
    /// string cells of write_sheet, series values are typed as numbers. The schema does not require
    /// the number of values to match the number of categories.
    /// </summary>
    public static ToolDefinition WriteChart { get; } = new()
    {
        Name = "write_chart",
        Description = "Step 2 (Excel): Add a bar/line/pie chart to an existing .xlsx file.",
        InputSchema = Parse("""
        {
            "type": "object",
            "properties": {
                "file_path": { "type": "string", "description": "Path returned by create_file (.xlsx)" },
                "chart_type": { "type": "string", "enum": ["bar", "line", "pie"], "description": "Chart type" },
                "title": { "type": "string", "description": "Chart title" },
                "categories": { "type": "array", "items": { "type": "string" }, "description": "Category labels (X-axis)" },
                "series": {
                    "type": "array",
                    "items": {
                        "type": "object",
                        "properties": {
                            "name": { "type": "string" },
                            "values": { "type": "array", "items": { "type": "number" } }
                        },
                        "required": ["name", "values"]
                    },
                    "description": "Data series"
                }
            },
            "required": ["file_path", "chart_type", "title", "categories", "series"]
        }
        """)
    };
}
