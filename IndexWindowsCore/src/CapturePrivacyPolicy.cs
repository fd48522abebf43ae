/*
 * Blocks capture of a window whose trimmed, lower-cased process name or title contains any listed
 * fragment; every other window may be captured.
 */
namespace Index.Windows.Core;

public sealed class CapturePrivacyPolicy
{
    private static readonly string[] ExcludedProcesses =
    [
        "1password", "bitwarden", "keepass", "keepassxc", "lastpass",
    ];
    private static readonly string[] PrivateTitleFragments =
    [
        "private browsing", "incognito", "inprivate", "password",
    ];

    public bool MayCapture(string processName, string? windowTitle)
    {
        var process = processName?.Trim().ToLowerInvariant() ?? string.Empty;
        // Matching is by substring; a null process name becomes empty and passes this check.
        if (ExcludedProcesses.Any(process.Contains))
            return false;
        var title = windowTitle?.Trim().ToLowerInvariant() ?? string.Empty;
        return !PrivateTitleFragments.Any(title.Contains);
    }
}
