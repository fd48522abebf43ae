using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Index.Windows.Core;

namespace Index.Windows;

/// <summary>
/// Keeps the signed-in session across restarts: JSON protected for the current Windows user,
/// in a file beside the outbox.
/// </summary>
internal sealed class CredentialSessionStore
{
    private readonly string path = IndexEnvironment.SessionFile;

    /// <summary>
    /// Null when no session is saved; throws InvalidOperationException when the saved one can't be
    /// read.
    /// </summary>
    public SupabaseSession? Load()
    {
        if (!File.Exists(path)) return null;
        try
        {
            var json = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<SupabaseSession>(json, IndexJson.Options)
                ?? throw new InvalidOperationException("The saved session is empty.");
        }
        catch (Exception error) when (error is CryptographicException or JsonException or IOException)
        {
            throw new InvalidOperationException("The saved session could not be read.", error);
        }
    }

    public void Save(SupabaseSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(session, IndexJson.Options);
        File.WriteAllBytes(path, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
    }

    public void Delete() => File.Delete(path);
}
