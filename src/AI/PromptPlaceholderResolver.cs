/*
 * Replaces file-name placeholders in a prompt with bulleted lists of the files the user assigned
 * to each role. Resolve filters the files by role and substitutes each tag without regard to case.
 * Roles without files become "(なし)". HasPlaceholders uses the same tags and matching rule to tell
 * whether a prompt needs resolving. GetRoleDisplayName and GetRoleOptions supply the localized
 * role labels and the fixed Source, Target, Template order for the role ComboBox.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using QuadeNo.Theme;

namespace QuadeNo.AI;

/// <summary>
/// 展開先機能で開いていた「異なるディレクトリのファイル (1..N)」の役割割り当て付きデータ。
/// 役割は UI の ComboBox ("参考" / "対象" / "テンプレ") で明示的に指定される。
/// </summary>
public class RoleTaggedFile
{
    /// <summary>ファイル名 (拡張子含む)。1:N のうち N 側 (他ディレクトリの各ファイル)。</summary>
    public string FileName { get; set; } = "";

    /// <summary>このファイルが担う役割。</summary>
    public FileRole Role { get; set; }
}

/// <summary>
/// 展開先機能のカスタマイズプロンプトに含まれるファイル名プレースホルダを解決する。
/// 3役割すべてが入った状態で AI へ渡すために、プレースホルダをファイル名で置換する。
///
/// 対応プレースホルダと置換内容:
/// - {target_files}    → 役割が「対象」のファイル名
/// - {template_file}   → 役割が「テンプレ」のファイル名
/// - {source_files}    → 役割が「参考」のファイル名
/// - {all_files}       → 全ファイル(3役割すべて)のファイル名を列挙して置換
/// </summary>
public static class PromptPlaceholderResolver
{
    public const string TargetFilesTag = "{target_files}";
    public const string TemplateFileTag = "{template_file}";
    public const string SourceFilesTag = "{source_files}";
    public const string AllFilesTag = "{all_files}";

    /// <summary>全プレースホルダ一覧(UI 表示・検証用)。</summary>
    public static readonly string[] SupportedTags =
    {
        TargetFilesTag,
        TemplateFileTag,
        SourceFilesTag,
        AllFilesTag,
    };

    /// <summary>
    /// <paramref name="promptText"/> 内の各プレースホルダを、役割割り当て付きの
    /// <paramref name="files"/> から置換する。該当役割のファイルが無い場合は「(なし)」に置換する。
    /// プロンプトが空、またはファイルが無い場合はそのまま返す。
    /// </summary>
    public static string Resolve(string promptText, IReadOnlyList<RoleTaggedFile> files)
    {
        // With no files the prompt is returned with its tags still in place, not replaced by
        // "(なし)".
        if (string.IsNullOrEmpty(promptText) || files.Count == 0)
        {
            return promptText;
        }

        // A file whose role is none of these three appears only in the {all_files} list.
        var targets = files.Where(f => f.Role == FileRole.Target).ToList();
        var templates = files.Where(f => f.Role == FileRole.Template).ToList();
        var sources = files.Where(f => f.Role == FileRole.Source).ToList();

        // For example, targets "a.xlsx" and "b.xlsx" turn {target_files} into "- a.xlsx" and "-
        // b.xlsx" on two lines. Because matching ignores case, "{TARGET_FILES}" is replaced too.
        return promptText
            .Replace(TargetFilesTag, FormatFileList(targets), StringComparison.OrdinalIgnoreCase)
            .Replace(TemplateFileTag, FormatFileList(templates), StringComparison.OrdinalIgnoreCase)
            .Replace(SourceFilesTag, FormatFileList(sources), StringComparison.OrdinalIgnoreCase)
            .Replace(AllFilesTag, FormatFileList(files), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// プロンプトに展開先機能のファイル名プレースホルダが含まれるか (置換指示の必要性を UI 表示するなどに使用)。
    /// </summary>
    public static bool HasPlaceholders(string promptText)
    {
        if (string.IsNullOrEmpty(promptText)) return false;
        // Matching ignores case, as in Resolve, so the two methods agree on which prompts contain
        // tags.
        return SupportedTags.Any(tag => promptText.Contains(tag, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 役割の表示名 (UI ラベル用)。locale は "ja" / "en" をサポート。
    /// </summary>
    public static string GetRoleDisplayName(FileRole role, string locale = "ja")
    {
        // Any locale other than "en", in any case, gets the Japanese labels.
        bool isEn = locale.Equals("en", StringComparison.OrdinalIgnoreCase);
        return role switch
        {
            FileRole.Source => isEn ? "Source" : "参考",
            FileRole.Target => isEn ? "Target" : "対象",
            FileRole.Template => isEn ? "Template" : "テンプレ",
            _ => role.ToString(),
        };
    }

    /// <summary>
    /// UI の ComboBox に投入する (Role, 表示名) ペア。
    /// </summary>
    public static IReadOnlyList<(FileRole Role, string DisplayName)> GetRoleOptions(string locale = "ja")
    {
        // This order sets the order of the options in the ComboBox.
        return new[]
        {
            (FileRole.Source, GetRoleDisplayName(FileRole.Source, locale)),
            (FileRole.Target, GetRoleDisplayName(FileRole.Target, locale)),
            (FileRole.Template, GetRoleDisplayName(FileRole.Template, locale)),
        };
    }

    private static string FormatFileList(IEnumerable<RoleTaggedFile> files)
    {
        // Files with empty names are skipped. If none remain, the result is the fixed "(なし)"
        // marker whatever the UI locale.
        var names = files.Select(f => f.FileName).Where(n => !string.IsNullOrEmpty(n)).ToList();
        if (names.Count == 0)
        {
            return "(なし)";
        }
        return string.Join("\n", names.Select(n => $"- {n}"));
    }

    /// <summary>
    /// A List argument binds to this more specific overload, and the cast sends the call to the
    /// IEnumerable version instead of back to this one.
    /// </summary>
    private static string FormatFileList(IReadOnlyList<RoleTaggedFile> files)
    {
        return FormatFileList((IEnumerable<RoleTaggedFile>)files);
    }
}
