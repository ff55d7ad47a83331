namespace QuadeNo.Addon;

/// <summary>
/// 拡張機能モジュールの静的メタ情報。
/// </summary>
public class AddonModuleInfo
{
}
