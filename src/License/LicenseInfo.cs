/*
 * Holds one license's fields and derives expiry state from ExpiresAt against local DateTime.Now.
 * DaysRemaining feeds both the warning flag and the two display strings.
 */
using System;

namespace QuadeNo.License
{
    /// <summary>
    /// ライセンス情報
    /// </summary>
    public class LicenseInfo
    {
        public bool IsValid { get; set; }
        public PlanCode Plan { get; set; }
        public string ProductCode { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string ErrorMessage { get; set; }
        public string Email { get; set; }
        public string Key { get; set; }

        public bool IsExpired => ExpiresAt.HasValue && DateTime.Now > ExpiresAt.Value;

        public int? DaysRemaining
        {
            get
            {
                if (!ExpiresAt.HasValue) return null;
                // Days truncates to whole days, so 1 day 23 hours gives 1 and 10 hours gives 0,
                // while IsExpired is still false.
                var days = (ExpiresAt.Value - DateTime.Now).Days;
                // Negative spans clamp to 0, so the display strings show expired for both past
                // dates and the last partial day.
                return days < 0 ? 0 : days;
            }
        }

        public bool ShouldShowExpiryWarning
        {
            get
            {
                var days = DaysRemaining;
                // True only for 1 to 30 days, so a zero count from the clamp gives no warning.
                return days.HasValue && days.Value > 0 && days.Value <= 30;
            }
        }

        /// <summary>日本語 UI 用の残日数表示（Ent は「無期限」扱い）。</summary>
        public string DaysRemainingDisplayJa
        {
            get
            {
                // Checked before ExpiresAt, so an Ent plan shows unlimited even when a date is
                // set.
                if (Plan == PlanCode.Ent) return "無期限";
                if (!ExpiresAt.HasValue) return "-";
                var days = DaysRemaining ?? 0;
                if (days == 0) return "期限切れ";
                return $"残り {days} 日";
            }
        }

        /// <summary>英語 UI 用の残日数表示。</summary>
        public string DaysRemainingDisplayEn
        {
            get
            {
                if (Plan == PlanCode.Ent) return "Unlimited";
                if (!ExpiresAt.HasValue) return "-";
                var days = DaysRemaining ?? 0;
                if (days == 0) return "Expired";
                return days == 1 ? "1 day left" : $"{days} days left";
            }
        }

        public string PlanDisplayName => PlanDisplay.GetName(Plan);
    }
}
