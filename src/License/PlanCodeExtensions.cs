namespace QuadeNo.License
{
    /// <summary>
    /// Plan 機能判定の共通 extension。
    /// </summary>
    public static class PlanCodeExtensions
    {
        /// <summary>
        /// Collaborate (P2P) feature が利用できるプラン判定（Trial / Ent）。
        /// </summary>
        public static bool HasCollabFeatures(this PlanCode plan) => plan == PlanCode.Trial || plan == PlanCode.Ent;

        /// <summary>AI 機能フラグ。全プランで利用可。</summary>
        public static bool HasAiFeatures(this PlanCode plan) => true;

        /// <summary>
        /// Python 実行環境が利用できるプラン判定（Trial / Ent）。
        /// </summary>
        public static bool HasPythonFeatures(this PlanCode plan) => plan == PlanCode.Trial || plan == PlanCode.Ent;

        /// <summary>ファイル収集機能（Web 埋め込み用の入力フォーム作成）。全プランで利用可。</summary>
        public static bool HasFileCollectionFeatures(this PlanCode plan) => true;

        /// <summary>
        /// 複数ファイルをまとめて締め切るタグプロジェクト機能。
        /// </summary>
        public static bool HasMultiFileProjects(this PlanCode plan)
            => plan == PlanCode.Trial || plan == PlanCode.Pro || plan == PlanCode.Legacy;
    }
}
