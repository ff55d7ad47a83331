namespace QuadeNo.License
{
    /// <summary>
    /// 契約プラン。既定値 (0) は Free なので、未設定・無効化後のライセンスは Free として扱われる。
    /// </summary>
    public enum PlanCode
    {
        Free = 0,
        Trial,
        Biz,
        Pro,
        Ent,
        Legacy
    }

    /// <summary>
    /// プランの表示名（FREE / TRIAL / BIZ / ENT など、大文字のプラン名）。
    /// </summary>
    public static class PlanDisplay
    {
        public static string GetName(PlanCode plan) => plan.ToString().ToUpperInvariant();
    }
}
