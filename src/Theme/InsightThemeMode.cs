/*
 * Selects which palette InsightTheme.Create builds.
 */
namespace QuadeNo.Theme;

/// <summary>UI テーマのモード。</summary>
public enum InsightThemeMode
{
    Light,
    Dark
}
