/*
 * Writes a per-user registry class for the index-app URL scheme under HKCU\Software\Classes. It
 * points the scheme's icon and open command at the running executable and passes the URL as the
 * first argument.
 */
using Microsoft.Win32;

namespace Index.Windows;

/// <summary>
/// Keeps the authentication callback protocol aimed at the launched executable.
/// </summary>
internal static class ProtocolRegistrar
{
    public static void Register()
    {
        var executable = Environment.ProcessPath;
        // Without a known process path, nothing is written.
        if (string.IsNullOrWhiteSpace(executable)) return;
        using var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\index-app");
        root.SetValue(null, "URL:Index authentication callback");
        root.SetValue("URL Protocol", string.Empty);
        using var icon = root.CreateSubKey("DefaultIcon");
        icon.SetValue(null, $"\"{executable}\",0");
        using var command = root.CreateSubKey(@"shell\open\command");
        command.SetValue(null, $"\"{executable}\" \"%1\"");
    }
}
