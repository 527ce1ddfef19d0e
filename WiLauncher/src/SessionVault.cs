/*
 * Keeps the remembered sign-in (endpoint, token and the pending command) in one file under the
 * state root, encrypted with DPAPI for the current Windows user. DPAPI exists only on Windows:
 * elsewhere nothing is remembered, so Save writes nothing and Load finds nothing, and the session
 * lasts only for the run. A file that cannot be read or decrypted counts as no stored session.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using WiLauncher.Core;

namespace WiLauncher;

internal sealed class SessionVault
{
    /// <summary>
    /// Mixed into the encryption, so the blob only opens as a WiLauncher session.
    /// </summary>
    private static readonly byte[] Entropy = "WiLauncher.SessionVault.v1"u8.ToArray();
    private readonly string path;

    public SessionVault(string root)
    {
        path = Path.Combine(root, "session.dat");
    }

    public StoredSession? Load()
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(path)) return null;
        try
        {
            var json = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredSession>(json);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    public void Save(StoredSession session)
    {
        if (!OperatingSystem.IsWindows()) return;
        var blob = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(session), Entropy, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, blob);
    }

    public void Delete()
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
