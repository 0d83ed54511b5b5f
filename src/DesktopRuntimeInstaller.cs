using System.IO;
using System.Text.Json;

namespace SubtitleStudioSetup;

// Installs the app-local .NET desktop runtime into Runtime\dotnet, so the app never depends on
// what the machine has installed. Progress stays between 5 and 15.
internal sealed class DesktopRuntimeInstaller(ProcessRunner processRunner, HttpFileDownloader downloader, Action<int, string, string?> report, bool english)
{
    private readonly bool _english = english;

    public async Task EnsureAsync(string installRoot, string contractPath, CancellationToken cancellationToken)
    {
        var contract = RuntimeContract.Read(contractPath, "sha512");
        var target = SafePath.Child(installRoot, "Runtime", "dotnet");
        var marker = Path.Combine(target, ".subtitle-studio-dotnet.json");
        if (File.Exists(Path.Combine(target, "dotnet.exe")) && RuntimeContract.ReadVersion(marker) == contract.Version)
        {
            report(15, L("Среда .NET уже установлена.", "The .NET desktop runtime is already installed."), "Desktop runtime kept: " + contract.Version);
            return;
        }
        // Staging sits beside the target, so the final move is a rename on the same volume.
        var staging = SafePath.Child(installRoot, "Runtime", ".dotnet-staging-" + Guid.NewGuid().ToString("N"));
        try
        {
            var title = L("Скачивание среды .NET…", "Downloading the .NET desktop runtime…");
            report(5, title, contract.Url);
            await contract.DownloadAndExtractAsync(downloader, staging, bytes => report(8, $"{title} {bytes / 1048576} MB", null), cancellationToken).ConfigureAwait(false);
            report(12, L("Проверка среды .NET…", "Verifying the .NET desktop runtime…"), null);
            var lines = new List<string>();
            var code = await processRunner.RunAsync(Path.Combine(staging, "dotnet.exe"), ["--list-runtimes"], staging, null, line => { lock (lines) lines.Add(line); }, cancellationToken).ConfigureAwait(false);
            if (code != 0 || !lines.Any(line => line.StartsWith($"Microsoft.WindowsDesktop.App {contract.Version} ", StringComparison.Ordinal)))
                throw new InvalidDataException($"The downloaded .NET runtime does not list Microsoft.WindowsDesktop.App {contract.Version}.");
            if (Directory.Exists(target)) SafePath.DeleteDirectoryUnder(installRoot, target);
            Directory.Move(staging, target);
            var temp = marker + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new { version = contract.Version, installedAtUtc = DateTimeOffset.UtcNow }));
            File.Move(temp, marker, overwrite: true);
        }
        finally
        {
            if (Directory.Exists(staging)) SafePath.DeleteDirectoryUnder(installRoot, staging);
        }
        report(15, L("Среда .NET установлена.", "The .NET desktop runtime is installed."), "Desktop runtime installed: " + contract.Version);
    }

    private string L(string russian, string english) => _english ? english : russian;
}
