/*
 * Validates release-relative paths and resolves them under a root folder, hashes files, and
 * replaces text files in one move. Resolve applies character, segment and device-name rules,
 * checks that the result stays under the root, and then calls RejectLinks. MatchesAsync compares a
 * file on disk against a manifest entry by size and then by the lowercase SHA-256 from HashAsync.
 * AtomicText writes to a uniquely named sibling file and moves it over the target.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Crystalbound.Core;

public static partial class SafeFiles
{
    [GeneratedRegex("^[A-Za-z0-9_.-]+$", RegexOptions.CultureInvariant)] private static partial Regex Segment();
    [GeneratedRegex("^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant)] private static partial Regex HashPattern();
    public static bool IsHash(string hash) => HashPattern().IsMatch(hash);

    public static string Resolve(string root, string relative)
    {
        // Only forward slashes are accepted as separators, and the length limit is 220 characters.
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || relative.StartsWith('/') || relative.Length > 220) throw new InvalidDataException("Invalid release path.");
        // Reserved device names are tested on the text before the first dot, so "aux.txt" is
        // rejected as "aux".
        foreach (string segment in relative.Split('/'))
            if (!Segment().IsMatch(segment) || segment is "." or ".." || segment.EndsWith('.') || Regex.IsMatch(segment.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$", RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsafe release path.");
        string fullRoot = Path.GetFullPath(root);
        string full = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        // A separator is appended to the root before the prefix test, so a root of "C:\Game" does
        // not accept "C:\Game2\x".
        if (!full.StartsWith(fullRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Release path leaves the game folder.");
        RejectLinks(fullRoot, full);
        return full;
    }

    public static void RejectLinks(string root, string path)
    {
        // Walks from the path up through its parents until it reaches the root, and only entries
        // that already exist are checked for the reparse-point attribute.
        for (string? current = path; current is not null && !string.Equals(current, Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Updates cannot follow symbolic links or junctions: " + current);
            // Stops at the filesystem root if the walk never meets the given root.
            if (Path.GetDirectoryName(current) == current) break;
        }
    }

    /// <summary>
    /// Matches paths such as "ROM2/14/003.DAT", where the digits after ROM are optional, or the
    /// single runtime executable path.
    /// </summary>
    public static bool IsManaged(string path) => Regex.IsMatch(path, "^ROM[0-9]*/[0-9]+/[0-9]+\\.DAT$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)
        || path.Equals(".crystalbound/runtime/Crystalbound.Game.exe", StringComparison.OrdinalIgnoreCase);
    public static async Task<string> HashAsync(string path, CancellationToken ct = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
    }

    /// <summary>
    /// The size is compared first, so the file is only hashed when the lengths already agree.
    /// </summary>
    public static async Task<bool> MatchesAsync(string path, ReleaseFile item, CancellationToken ct = default)
        => File.Exists(path) && new FileInfo(path).Length == item.Size && string.Equals(await HashAsync(path, ct), item.Sha256, StringComparison.OrdinalIgnoreCase);

    public static void AtomicText(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random suffix makes the temporary name unique, so CreateNew does not collide with an
        // earlier leftover file.
        string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Flush(true) pushes the bytes to disk before the move replaces the target.
                var bytes = System.Text.Encoding.UTF8.GetBytes(text); stream.Write(bytes); stream.Flush(true);
            }
            // If the move fails, the finally block removes the temporary file, and the existing
            // target is left as it was.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
