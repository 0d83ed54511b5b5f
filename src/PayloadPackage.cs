using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace SubtitleStudioSetup;

// Paths are as the hash list writes them; the engine turns them into the '/' form that the
// install manifest stores and compares on the next run.
internal sealed record PayloadFile(string Path, string Sha256);

internal sealed record PayloadManifest(IReadOnlyList<PayloadFile> Files);

// The app ships inside the setup exe as a zip plus a list of SHA-256 hashes, both embedded at
// build time by the project's EmbedPayload target.
internal static class PayloadPackage
{
    public static PayloadManifest ExtractAndValidate(string staging)
    {
        using var archive = InstallerConstants.OpenResource("SubtitleStudioSetup.payload.zip");
        using var hashes = InstallerConstants.OpenResource("SubtitleStudioSetup.payload.sha256");
        return ExtractAndValidate(archive, hashes, staging);
    }

    internal static PayloadManifest ExtractAndValidate(Stream archive, Stream hashes, string staging)
    {
        Directory.CreateDirectory(staging);
        var root = SafePath.ResolveRoot(staging);
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Read))
        {
            // Entries without a name are folders; each file creates its own folder.
            foreach (var entry in zip.Entries.Where(item => item.Name.Length > 0))
            {
                var target = SafePath.Child(root, NormalizeRelative(entry.FullName).Split(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
        }
        var files = new List<PayloadFile>();
        using var reader = new StreamReader(hashes);
        while (reader.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var space = line.IndexOf(' ');
            var file = new PayloadFile(line[(space + 1)..].Trim(), line[..space]);
            var path = SafePath.Child(root, NormalizeRelative(file.Path).Split(Path.DirectorySeparatorChar));
            // A file listed in the manifest but missing from the zip fails here as not found.
            using (var stream = File.OpenRead(path))
            {
                if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Embedded payload verification failed: " + file.Path);
            }
            files.Add(file);
        }
        return new PayloadManifest(files);
    }

    public static string NormalizeRelative(string path)
    {
        var parts = path.Split('/', '\\');
        if (Path.IsPathRooted(path) || parts.Any(part => part.Length == 0 || part == ".."))
            throw new InvalidDataException("Unsafe payload path: " + path);
        return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
    }
}
