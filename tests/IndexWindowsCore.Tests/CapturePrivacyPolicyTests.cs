/*
 * Checks, one row at a time, that MayCapture refuses a password manager and a private browsing
 * window but allows an ordinary Notepad window.
 */
using Index.Windows.Core;

namespace Index.Windows.Core.Tests;

public sealed class CapturePrivacyPolicyTests
{
    [Theory]
    [InlineData("KeePassXC", "Database - KeePassXC", false)]
    [InlineData("firefox", "Bank — Mozilla Firefox Private Browsing", false)]
    [InlineData("notepad", "notes.txt - Notepad", true)]
    public void RefusesPasswordManagersAndPrivateWindows(string process, string title, bool allowed)
    {
        Assert.Equal(allowed, new CapturePrivacyPolicy().MayCapture(process, title));
    }
}
