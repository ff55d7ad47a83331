namespace QuadeNo.AI;

/// <summary>
/// AI ペルソナ。各ペルソナは Claude のファミリー（haiku / sonnet / opus）の最新モデルを使う。
/// </summary>
public sealed class AiPersona
{
    private static readonly AiPersona[] s_personas =
    [
        new("shunsuke", "Shunsuke", "俊介"),
        new("megumi", "Megumi", "恵"),
        new("manabu", "Manabu", "学"),
    ];

    private AiPersona(string id, string nameEn, string nameJa)
    {
        Id = id;
        NameEn = nameEn;
        NameJa = nameJa;
    }

    public string Id { get; }
    public string NameEn { get; }
    public string NameJa { get; }

    public string ModelId => AiConfigMigration.ResolveModelId(personaId: Id);

    /// <summary>lang は "EN" / "JA"。</summary>
    public string GetName(string lang) => lang.Equals("EN", StringComparison.OrdinalIgnoreCase) ? NameEn : NameJa;

    /// <summary>ID が一致するペルソナ。不明な ID は null。</summary>
    public static AiPersona? FindById(string id) => s_personas.FirstOrDefault(p => p.Id == id);
}
