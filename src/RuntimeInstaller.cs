using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SubtitleStudioSetup;

// Installs the pinned Python AI runtime as the venv Runtime\qwen-env. Progress stays between 15
// and 65.
internal sealed class RuntimeInstaller(ProcessRunner processRunner, HttpFileDownloader downloader, Action<int, string, string?> report, bool english)
{
    private readonly bool _english = english;

    public string RuntimePython(string installRoot) => SafePath.Child(installRoot, "Runtime", "qwen-env", "Scripts", "python.exe");

    public async Task EnsureAsync(string installRoot, string requirementsPath, CancellationToken cancellationToken)
    {
        if (InstallerEngine.HasPinnedAiRuntimeManifest(installRoot))
        {
            report(65, L("Среда ИИ уже установлена.", "The AI runtime is already installed."), "AI runtime kept");
            return;
        }
        var contract = RuntimeContract.Read(Path.Combine(Path.GetDirectoryName(requirementsPath)!, "python-runtime.json"), "sha256");
        var home = SafePath.Child(installRoot, "Runtime", "python-" + contract.Version);
        var venv = SafePath.Child(installRoot, "Runtime", "qwen-env");
        var manifest = SafePath.Child(installRoot, "Runtime", "runtime-manifest.json");
        // A partial or unpinned runtime is rebuilt from scratch rather than patched, and its
        // manifest goes first so that an interrupted rebuild is never taken as pinned.
        SafePath.DeleteFileUnder(installRoot, manifest);
        foreach (var folder in new[] { home, venv }) if (Directory.Exists(folder)) SafePath.DeleteDirectoryUnder(installRoot, folder);

        var title = L("Скачивание Python…", "Downloading Python…");
        report(16, title, contract.Url);
        await contract.DownloadAndExtractAsync(downloader, home, bytes => report(18, $"{title} {bytes / 1048576} MB", null), cancellationToken).ConfigureAwait(false);
        await RunAsync(Path.Combine(home, "python.exe"), ["-m", "venv", venv], 25, L("Создание среды Python…", "Creating the Python environment…"), null, cancellationToken).ConfigureAwait(false);
        var python = RuntimePython(installRoot);
        await RunAsync(python, ["-m", "pip", "install", "-r", requirementsPath], 30, L("Установка пакетов ИИ (это может занять время)…", "Installing the AI packages (this can take a while)…"), null, cancellationToken).ConfigureAwait(false);
        var installed = new Dictionary<string, string>();
        await RunAsync(python, ["-m", "pip", "freeze"], 60, L("Проверка пакетов ИИ…", "Verifying the AI packages…"), line =>
        {
            if (Pin(line) is { } pin) lock (installed) installed[pin.Name] = pin.Version;
        }, cancellationToken).ConfigureAwait(false);
        foreach (var pin in File.ReadLines(requirementsPath).Select(Pin))
        {
            if (pin is { } expected && (!installed.TryGetValue(expected.Name, out var actual) || actual != expected.Version))
                throw new InvalidDataException($"The AI runtime has {expected.Name} {actual ?? "missing"}, but setup pins {expected.Version}.");
        }

        var temp = manifest + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(new { python = contract.Version, torch = installed["torch"], qwenAsr = installed["qwen-asr"] }, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, manifest, overwrite: true);
        report(65, L("Среда ИИ установлена.", "The AI runtime is installed."), "AI runtime installed");
    }

    private async Task RunAsync(string fileName, IReadOnlyList<string> arguments, int percent, string status, Action<string>? onLine, CancellationToken cancellationToken)
    {
        report(percent, status, null);
        var environment = new Dictionary<string, string> { ["PYTHONUTF8"] = "1" };
        var code = await processRunner.RunAsync(fileName, arguments, Path.GetDirectoryName(fileName)!, environment, line =>
        {
            onLine?.Invoke(line);
            report(percent, status, line);
        }, cancellationToken).ConfigureAwait(false);
        if (code != 0) throw new InvalidOperationException($"{Path.GetFileName(fileName)} {string.Join(" ", arguments)} exited with code {code}.");
    }

    // "Name[extra]==version" as pip writes and reads it; names compare in pip's normalized form.
    private static (string Name, string Version)? Pin(string line)
    {
        var match = Regex.Match(line, @"^\s*([A-Za-z0-9._-]+)\s*(\[[^\]]*\])?\s*==\s*([^\s;#]+)");
        return match.Success ? (Regex.Replace(match.Groups[1].Value, "[-_.]+", "-").ToLowerInvariant(), match.Groups[3].Value) : null;
    }

    private string L(string russian, string english) => _english ? english : russian;
}

// A runtime download as the payload pins it: its version, the zip's URL and its hash.
internal sealed record RuntimeContract(string Version, string Url, string Hash)
{
    public static RuntimeContract Read(string path, string hashName)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        return new(root.GetProperty("version").GetString()!, root.GetProperty("url").GetString()!, root.GetProperty(hashName).GetString()!);
    }

    // A missing or unreadable marker counts as no version, so the runtime is installed again.
    public static string? ReadVersion(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.GetProperty("version").GetString();
        }
        catch { return null; }
    }

    // The zip is deleted after extraction; a hash mismatch throws before the destination exists.
    public async Task DownloadAndExtractAsync(HttpFileDownloader downloader, string destination, Action<long> onBytes, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var zip = destination + ".zip";
        await downloader.DownloadAsync(Url, zip, Hash, onBytes, cancellationToken).ConfigureAwait(false);
        try { ZipFile.ExtractToDirectory(zip, destination); }
        finally { File.Delete(zip); }
    }
}
