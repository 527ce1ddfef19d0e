/*
 * Validates the data describing a game release and turns archive entry names into paths that stay
 * inside an install root. CheckRelease reuses CheckId, CheckEndpoint and SafeRelative, and Beneath
 * builds on SafeRelative. RejectLinks walks from a destination up to the root looking for reparse
 * points. Every rejection throws InvalidDataException, and AtomicWrite swaps in a fully flushed
 * temporary file.
 */
using System.Text.RegularExpressions;
namespace WiLauncher.Core;

/// <summary>Ścieżki użytkownika i odrzucanie kategorycznie niebezpiecznych ścieżek katalogów.</summary>
internal static partial class LauncherPaths
{
    public static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WiLauncher");
    /// <summary>
    /// Ids are 1 to 64 characters: lowercase letters, digits and hyphens, not starting with a
    /// hyphen.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant)] private static partial Regex GameIdPattern();
    [GeneratedRegex(@"^[a-zA-Z0-9][a-zA-Z0-9._-]{0,63}$", RegexOptions.CultureInvariant)] private static partial Regex VersionPattern();
    [GeneratedRegex(@"^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant)] private static partial Regex HashPattern();
    public static void CheckId(string? id) { if (id is null || !GameIdPattern().IsMatch(id)) throw new InvalidDataException("Nieprawidłowy identyfikator gry."); }
    public static Uri CheckEndpoint(string endpoint)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? u)
            || !string.IsNullOrEmpty(u.UserInfo) || !string.IsNullOrEmpty(u.Fragment) || !string.IsNullOrEmpty(u.Query)
            || (u.Scheme != Uri.UriSchemeHttps && (u.Scheme != Uri.UriSchemeHttp || !u.IsLoopback)))
            throw new InvalidDataException("Adres musi używać HTTPS (HTTP jest dostępne tylko lokalnie).");
        return u;
    }
    public static void CheckRelease(GameRelease release)
    {
        CheckId(release.Id);
        // "1.2.0" passes, while "1..2" and "1.2." fail.
        if (release.Version is null || !VersionPattern().IsMatch(release.Version) || release.Version.Contains("..", StringComparison.Ordinal) || release.Version.EndsWith('.')) throw new InvalidDataException("Nieprawidłowa wersja gry.");
        // Size must be from 1 byte up to 4294967296 bytes inclusive, and the hash exactly 64 hex
        // digits.
        if (release.Size is <= 0 or > 4294967296L || release.Sha256 is null || !HashPattern().IsMatch(release.Sha256)) throw new InvalidDataException("Nieprawidłowy rozmiar lub suma kontrolna gry.");
        CheckEndpoint(release.DownloadUrl);
        if (!SafeRelative(release.EntryPoint).EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Nieprawidłowy plik startowy gry.");
    }
    public static string SafeRelative(string? name)
    {
        // Leading separators are rejected explicitly, before the platform's rooted-path test.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 220 || name[0] is '/' or '\\' || Path.IsPathRooted(name)) throw new InvalidDataException("Archiwum zawiera nieprawidłową ścieżkę.");
        // Backslashes are unified first so both separator styles are split and checked alike.
        var p = name.Replace('\\', '/');
        foreach (var part in p.Split('/'))
        {
            // Empty segments reject "a//b" and a trailing slash.
            if (part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || part.Any(c => c < 32 || "<>:\"|?*".Contains(c))) throw new InvalidDataException("Archiwum zawiera niebezpieczną ścieżkę.");
            // Only the text before the first dot is compared, so "nul.txt" and "com1.log" are
            // rejected while "COMX" is not.
            var b = part.Split('.')[0].ToUpperInvariant();
            if (b is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" || (b.Length == 4 && (b.StartsWith("COM", StringComparison.Ordinal) || b.StartsWith("LPT", StringComparison.Ordinal)) && b[3] is >= '0' and <= '9')) throw new InvalidDataException("Archiwum zawiera zastrzeżoną nazwę pliku.");
        }
        return p.Replace('/', Path.DirectorySeparatorChar);
    }
    public static string Beneath(string root, string relative)
    {
        // The trailing separator keeps root "C:\g" from accepting "C:\g2\x" by prefix alone.
        string b = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string f = Path.GetFullPath(Path.Combine(b, SafeRelative(relative)));
        if (!f.StartsWith(b, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ścieżka wykracza poza katalog gry.");
        return f;
    }
    public static void RejectLinks(string root, string destination)
    {
        string ru = Path.GetFullPath(root), p = Path.GetFullPath(destination);
        // The walk checks each existing ancestor and stops at the root. It also stops once
        // GetDirectoryName climbs out of the root prefix or returns null.
        while (p.StartsWith(ru, StringComparison.OrdinalIgnoreCase))
        {
            if ((File.Exists(p) || Directory.Exists(p)) && File.GetAttributes(p).HasFlag(System.IO.FileAttributes.ReparsePoint)) throw new InvalidDataException("Katalog instalacji zawiera dowiązanie.");
            if (string.Equals(p, ru, StringComparison.OrdinalIgnoreCase)) break;
            p = Path.GetDirectoryName(p) ?? "";
        }
    }
    public static void AtomicWrite(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random suffix gives a fresh sibling name, and CreateNew fails rather than reuse an
        // existing file.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream d = new(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (StreamWriter w = new(d)) { w.Write(text); w.Flush(); d.Flush(true); }
            // On any failure, finally removes the leftover temporary file.
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
