namespace QuadeNo.AI;

/// <summary>
/// すぐにシステムプロンプトへ差し込む記憶（MemoryEntry）の置き場。
/// </summary>
public class AiMemoryHotCache
{
    private readonly List<MemoryEntry> _entries = [];

    public IReadOnlyList<MemoryEntry> Entries
    {
        get { lock (_entries) return _entries.ToList(); }
    }

    public void Add(MemoryEntry entry)
    {
        lock (_entries) _entries.Add(entry);
    }
}
