namespace QuadeNo.AI;

/// <summary>
/// 展開先機能で開いたファイルの役割（参考 / 対象 / テンプレ）。
/// </summary>
public enum FileRole
{
    Source,
    Target,
    Template
}
