using System.IO;

namespace SubtitleStudioSetup;

// Every delete setup makes goes through here, so a bad install path or a crafted payload entry
// can never reach outside the install root.
internal static class SafePath
{
    private static readonly char[] Separators = [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar];

    public static string ResolveRoot(string requested)
    {
        if (string.IsNullOrWhiteSpace(requested)) throw new ArgumentException("The install folder is empty.", nameof(requested));
        // Trimmed so that callers can append one separator themselves.
        var full = Path.GetFullPath(requested).TrimEnd(Separators);
        if (full.Length == 0 || full.Equals(Path.GetPathRoot(full)?.TrimEnd(Separators), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The install folder cannot be a drive or file-system root: " + requested, nameof(requested));
        return full;
    }

    public static string Child(string root, params string[] parts)
    {
        var path = Path.GetFullPath(Path.Combine([root, .. parts]));
        EnsureUnder(root, path);
        return path;
    }

    public static void DeleteDirectoryUnder(string root, string path)
    {
        EnsureUnder(root, Path.GetFullPath(path));
        // Read-only files would make the recursive delete fail halfway.
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)) File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(path, recursive: true);
    }

    public static void DeleteFileUnder(string root, string path)
    {
        EnsureUnder(root, Path.GetFullPath(path));
        if (!File.Exists(path)) return;
        File.SetAttributes(path, FileAttributes.Normal);
        File.Delete(path);
    }

    private static void EnsureUnder(string root, string path)
    {
        if (!path.StartsWith(root.TrimEnd(Separators) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException($"Refusing a path outside '{root}': {path}");
    }
}
