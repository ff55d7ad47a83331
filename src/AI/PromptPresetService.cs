/*
 * Stores one product's user prompt presets in a single indented JSON file. Each operation reads
 * the whole file, changes the list in memory and writes all of it back, so there is no cache and
 * the file is the only state. Reads treat a missing, unreadable or malformed file as an empty
 * list, while writes let errors reach the caller.
 */
using System.Text.Json;

namespace QuadeNo.AI;

/// <summary>ユーザーが保存したプロンプト（マイプロンプト）。</summary>
public class UserPromptPreset
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string SystemPrompt { get; set; } = "";
    public string Category { get; set; } = "";
    public string Author { get; set; } = "";
    public string? Icon { get; set; }
    public string? Mode { get; set; }
    public string? ModelId { get; set; }
    public bool IsPinned { get; set; }
    public bool IsDefault { get; set; }
    public int UsageCount { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
}

/// <summary>
/// 製品ごとのマイプロンプト。ApplicationData/JalneDor/&lt;productCode&gt;/prompt_presets.json に保存する。
/// </summary>
public class PromptPresetService
{
    private static readonly JsonSerializerOptions s_jsonOptions = new() { WriteIndented = true };
    private readonly string _path;

    public PromptPresetService(string productCode)
    {
        _path = Path.Combine(AiConfigMigration.GetConfigDir(productCode), "prompt_presets.json");
    }

    /// <summary>
    /// Produces 32 hex characters with no hyphens.
    /// </summary>
    public static string GenerateId() => Guid.NewGuid().ToString("N");

    /// <summary>毎回ファイルから読み込む。ファイルがない・壊れている場合は空。</summary>
    public IReadOnlyList<UserPromptPreset> LoadAll() => Load();

    public void Add(UserPromptPreset preset)
    {
        // An Id is assigned only when it is empty; a supplied Id is kept even if another preset
        // already uses it.
        if (string.IsNullOrEmpty(preset.Id)) preset.Id = GenerateId();
        var all = Load();
        all.Add(preset);
        Save(all);
    }

    public void Update(string id, UserPromptPreset preset)
    {
        var all = Load();
        var index = all.FindIndex(p => p.Id == id);
        if (index < 0) return;
        // The stored item is replaced with the given object as is, without checking its Id. An
        // unknown id writes nothing.
        all[index] = preset;
        Save(all);
    }

    public void Remove(string id)
    {
        var all = Load();
        // Removes every preset with that id, and writes the file only if at least one was removed.
        if (all.RemoveAll(p => p.Id == id) > 0) Save(all);
    }

    /// <summary>使用回数を 1 増やし、最終使用日時を記録する。</summary>
    public void IncrementUsage(string id)
    {
        var all = Load();
        // Only the first preset with the id is counted, and an unknown id writes nothing.
        var preset = all.FirstOrDefault(p => p.Id == id);
        if (preset == null) return;
        preset.UsageCount++;
        preset.LastUsedAt = DateTime.Now;
        Save(all);
    }

    private List<UserPromptPreset> Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<List<UserPromptPreset>>(File.ReadAllText(_path)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return [];
    }

    private void Save(List<UserPromptPreset> presets)
    {
        // Creates the product folder first. Nothing is caught here, so IO and access errors reach
        // the caller of Add, Update, Remove or IncrementUsage.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(presets, s_jsonOptions));
    }
}
