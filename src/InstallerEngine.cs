/*
 * Runs a complete application install into one folder and reports progress as it goes.
 * InstallAsync takes a per-folder lock, extracts and validates the embedded payload into a private
 * staging folder, checks free space and stops running app processes. It then ensures the desktop
 * runtime, the Python runtime and the selected models. It copies each verified payload file into
 * place, removes files the previous manifest listed but the new payload lacks, writes a fresh
 * manifest and registers shortcuts and uninstall data. Progress and log lines flow through Report
 * and Log, which depend on the progress sink and log path set at the start of InstallAsync.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace SubtitleStudioSetup;

/// <summary>
/// The flag picks English over Russian status text through L and is also passed to each
/// sub-installer. One instance owns a process runner and a downloader and releases both in Dispose.
/// </summary>
internal sealed class InstallerEngine(bool english) : IDisposable
{
    private readonly bool _english = english;
    private readonly ProcessRunner _processRunner = new();
    private readonly HttpFileDownloader _downloader = new();
    private readonly object _logGate = new();
    /// <summary>
    /// Set by each InstallAsync call; Report does nothing with progress until then.
    /// </summary>
    private IProgress<InstallProgress>? _progress;
    /// <summary>
    /// Stays empty until InstallAsync resolves it, so Log must not run before that point.
    /// </summary>
    private string _logPath = "";
    private bool _disposed;

    /// <summary>
    /// Steps run in a fixed order. Runtimes must exist before models, because model installation
    /// uses the runtime's Python. The old manifest must be read before the payload copy and before
    /// WriteInstallManifest replaces it.
    /// </summary>
    public async Task InstallAsync(InstallerOptions options, IProgress<InstallProgress> progress, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _progress = progress;
        var installRoot = SafePath.ResolveRoot(options.InstallDirectory);
        _logPath = ResolveLogPath(options.LogPath);
        // The log folder is created before the first Log call, because File.AppendAllText does not
        // create directories.
        Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
        Log($"Subtitle Studio Alpha 0.6.1 setup; buildNumber={InstallerConstants.BuildNumber}");
        Log("Install root: " + installRoot);
        Log("App-local .NET root: " + Path.Combine(installRoot, "Runtime", "dotnet"));
        Log("Models root: " + Path.Combine(installRoot, "Models", "Qwen"));
        Log("Transcription models: " + options.InstallTranscriptionModels);
        Log("Translation model: " + options.InstallTranslationModel);
        Directory.CreateDirectory(installRoot);
        var installLockPath = SafePath.Child(installRoot, ".subtitle-studio-setup.lock");
        // The lock stays held for the rest of the method, including the cleanup and the optional
        // launch, and the using statement releases it on any exit.
        using var installLock = AcquireLock(installLockPath);
        // Each run stages into its own random folder, so leftovers from an interrupted run never
        // mix with the current one.
        var staging = SafePath.Child(installRoot, ".setup-staging", Guid.NewGuid().ToString("N"));
        try
        {
            Report(2, L("Проверка встроенного приложения…", "Verifying the embedded application…"));
            var payload = PayloadPackage.ExtractAndValidate(staging);
            cancellationToken.ThrowIfCancellationRequested();
            CheckDiskSpace(installRoot, options);
            StopInstalledProcesses(installRoot);
            var desktopRuntime = new DesktopRuntimeInstaller(_processRunner, _downloader, Report, _english);
            await desktopRuntime.EnsureAsync(installRoot, Path.Combine(staging, InstallerConstants.DesktopRuntimeContractRelativePath), cancellationToken).ConfigureAwait(false);
            var runtime = new RuntimeInstaller(_processRunner, _downloader, Report, _english);
            await runtime.EnsureAsync(installRoot, Path.Combine(staging, "Backend", "requirements.txt"), cancellationToken).ConfigureAwait(false);
            var runtimePython = runtime.RuntimePython(installRoot);
            var modelInstaller = new ModelInstaller(_processRunner, Report, _english);
            // Each model takes a slice of the 65–92 progress band, and the slices are sized by
            // which models are selected. With both kinds selected, the slices are 65–75, 75–80 and
            // 80–92. With only transcription, they widen to 65–82 and 82–92.
            if (options.InstallTranscriptionModels && options.InstallTranslationModel)
            {
                await modelInstaller.EnsurePackageAsync(installRoot, runtimePython, InstallerConstants.AsrModel, 65, 75, cancellationToken).ConfigureAwait(false);
                await modelInstaller.EnsurePackageAsync(installRoot, runtimePython, InstallerConstants.AlignerModel, 75, 80, cancellationToken).ConfigureAwait(false);
                await modelInstaller.EnsurePackageAsync(installRoot, runtimePython, InstallerConstants.TranslationModel, 80, 92, cancellationToken).ConfigureAwait(false);
            }
            else if (options.InstallTranscriptionModels)
            {
                await modelInstaller.EnsurePackageAsync(installRoot, runtimePython, InstallerConstants.AsrModel, 65, 82, cancellationToken).ConfigureAwait(false);
                await modelInstaller.EnsurePackageAsync(installRoot, runtimePython, InstallerConstants.AlignerModel, 82, 92, cancellationToken).ConfigureAwait(false);
            }
            else if (options.InstallTranslationModel)
            {
                await modelInstaller.EnsurePackageAsync(installRoot, runtimePython, InstallerConstants.TranslationModel, 65, 92, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                Report(92, L("Загрузка моделей пропущена.", "Optional model downloads were skipped."));
            }
            cancellationToken.ThrowIfCancellationRequested();
            Report(93, L("Установка приложения…", "Installing the application…"));
            // Captured before WriteInstallManifest overwrites the manifest, so the later diff
            // compares the old file list with the new one.
            var previousPayloadFiles = ReadPreviousPayloadFiles(installRoot);
            CopyPayload(staging, installRoot, payload, cancellationToken);
            // The current list uses forward slashes, the same form WriteInstallManifest stores, so
            // both sides of the comparison match textually.
            RemoveObsoletePayloadFiles(installRoot, previousPayloadFiles, payload.Files.Select(item => item.Path.Replace('\\', '/')));
            SettingsMerger.MergeInstallPaths(installRoot, _english);
            WindowsIntegration.CacheSetupExecutable(installRoot);
            WriteInstallManifest(installRoot, payload, options);
            Report(97, L("Создание ярлыков и записи удаления…", "Creating shortcuts and the uninstall entry…"));
            WindowsIntegration.CreateShortcuts(installRoot, options.CreateDesktopShortcut);
            WindowsIntegration.RegisterUninstall(installRoot);
            Report(100, L("Установка завершена.", "Setup complete."), "SETUP_OK");
        }
        finally
        {
            // Cleanup errors are swallowed so that they never replace the exception or result of
            // the install itself.
            try { if (Directory.Exists(staging)) SafePath.DeleteDirectoryUnder(installRoot, staging); } catch { /* Installation already completed or failed atomically. */ }
            try
            {
                var stagingParent = Path.GetDirectoryName(staging);
                // The shared staging parent is removed only when empty, leaving any other run's
                // staging folder alone.
                if (stagingParent is not null && Directory.Exists(stagingParent) && !Directory.EnumerateFileSystemEntries(stagingParent).Any())
                    Directory.Delete(stagingParent);
            }
            catch { /* Parent may contain another setup instance or a user-created file. */ }
        }

        // Runs only when the try block completed, because an exception skips this line after the
        // finally block.
        if (options.LaunchAfterInstall) WindowsIntegration.LaunchApp(installRoot);
    }

    /// <summary>
    /// Stops the runner's current child process directly, separate from the cancellation token
    /// passed to InstallAsync.
    /// </summary>
    public void CancelActiveProcess() => _processRunner.CancelActiveProcess();

    internal string LogPath => _logPath;

    /// <summary>
    /// Each file is copied to a uniquely named sibling, hashed, and only then moved over the
    /// destination. A hash mismatch throws before the existing file is touched, and the earlier
    /// files stay already replaced.
    /// </summary>
    private void CopyPayload(string staging, string installRoot, PayloadManifest manifest, CancellationToken cancellationToken)
    {
        foreach (var entry in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = PayloadPackage.NormalizeRelative(entry.Path);
            var source = Path.Combine(staging, relative);
            // SafePath.Child receives the path segments separately so that it can keep the result
            // under the install root.
            var destination = SafePath.Child(installRoot, relative.Split(Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var temporary = destination + ".installing-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(source, temporary, overwrite: true);
                string actualHash;
                using (var stream = File.OpenRead(temporary)) actualHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
                if (!actualHash.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Installed payload verification failed: " + relative);
                MovePayloadFileWithRetry(temporary, destination, relative, cancellationToken);
            }
            finally
            {
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { /* Move succeeded or the file remains under a guarded setup folder. */ }
            }
        }
    }

    /// <summary>
    /// Makes eight attempts with growing waits, presumably so that a file briefly held by another
    /// process gets time to be released. Attempts 0–6 wait 100, 200, 400, then 800 ms four times,
    /// about 3.9 s in total. Attempt 7 breaks without waiting, and the final error reports
    /// delays.Length + 1 = 8 attempts.
    /// </summary>
    private static void MovePayloadFileWithRetry(string source, string destination, string relative, CancellationToken cancellationToken)
    {
        Exception? lastError = null;
        var delays = new[] { 100, 200, 400, 800, 800, 800, 800 };
        for (var attempt = 0; attempt < 8; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                File.Move(source, destination, overwrite: true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastError = ex;
                if (attempt == delays.Length) break;
                // WaitOne returns true only when the token is cancelled during the delay, so
                // cancellation interrupts the wait early.
                if (cancellationToken.WaitHandle.WaitOne(delays[attempt])) cancellationToken.ThrowIfCancellationRequested();
            }
        }
        throw new IOException($"Could not install payload file '{relative}' after {delays.Length + 1} attempts.", lastError);
    }

    /// <summary>
    /// Returns the relative paths the last install recorded. A missing, unreadable or malformed
    /// manifest yields an empty set, which makes the cleanup step remove nothing.
    /// </summary>
    private static HashSet<string> ReadPreviousPayloadFiles(string installRoot)
    {
        try
        {
            var manifestPath = Path.Combine(installRoot, ".subtitle-studio-install.json");
            if (!File.Exists(manifestPath)) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            if (!document.RootElement.TryGetProperty("payloadFiles", out var files) || files.ValueKind != JsonValueKind.Array)
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return files.EnumerateArray()
                .Select(item => item.GetString())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Deletes files listed in the previous install but absent now, with case-insensitive
    /// comparison. Entries under Models or Runtime are skipped so that downloaded models and
    /// runtimes survive. A failure on one entry does not stop the others.
    /// </summary>
    private static void RemoveObsoletePayloadFiles(string installRoot, IEnumerable<string> previous, IEnumerable<string> current)
    {
        var currentSet = current.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var relative in previous.Where(item => !currentSet.Contains(item)))
        {
            try
            {
                var normalized = PayloadPackage.NormalizeRelative(relative);
                if (normalized.StartsWith("Models" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                    normalized.StartsWith("Runtime" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    continue;
                var path = SafePath.Child(installRoot, normalized.Split(Path.DirectorySeparatorChar));
                SafePath.DeleteFileUnder(installRoot, path);
            }
            catch { /* A stale file is harmless and may already be missing. */ }
        }
    }

    /// <summary>
    /// The manifest is written to a .tmp file and then moved over the real one. A reader sees
    /// either the whole old manifest or the whole new one, and ReadPreviousPayloadFiles on the next
    /// run gets this file list.
    /// </summary>
    private static void WriteInstallManifest(string installRoot, PayloadManifest payload, InstallerOptions options)
    {
        var record = new InstallManifestRecord(
            "Subtitle Studio Alpha",
            "0.6.1 Alpha",
            InstallerConstants.BuildNumber,
            DateTimeOffset.UtcNow,
            installRoot,
            Path.Combine(installRoot, "Runtime", "qwen-env", "Scripts", "python.exe"),
            Path.Combine(installRoot, "Runtime", "dotnet", "dotnet.exe"),
            "10.0.11",
            true,
            Path.Combine(installRoot, "Models", "Qwen"),
            true,
            options.InstallTranscriptionModels,
            options.InstallTranslationModel,
            payload.Files.Select(item => item.Path.Replace('\\', '/')).ToArray());
        var manifestPath = Path.Combine(installRoot, ".subtitle-studio-install.json");
        var temp = manifestPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, manifestPath, overwrite: true);
    }

    /// <summary>
    /// FileShare.None makes a second open of the same lock file fail with IOException, which
    /// becomes a clearer error. DeleteOnClose removes the file when the stream is disposed.
    /// </summary>
    private static FileStream AcquireLock(string path)
    {
        try
        {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException("Another Subtitle Studio setup is already running for this folder.", ex);
        }
    }

    /// <summary>
    /// Kills the whole process tree of matching executables running from inside the install root.
    /// The separator appended to the marker keeps a sibling folder with a longer name from
    /// matching. The current process is skipped, and processes whose module path cannot be read are
    /// ignored.
    /// </summary>
    internal static void StopInstalledProcesses(string installRoot)
    {
        var marker = installRoot + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (process.Id == Environment.ProcessId) continue;
                var path = process.MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(path) || !Path.GetFullPath(path).StartsWith(marker, StringComparison.OrdinalIgnoreCase)) continue;
                var name = Path.GetFileName(path);
                if (!name.StartsWith("SubtitleStudio", StringComparison.OrdinalIgnoreCase) && !name.Equals("python.exe", StringComparison.OrdinalIgnoreCase) && !name.Equals("pythonw.exe", StringComparison.OrdinalIgnoreCase) && !name.Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)) continue;
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
            catch { /* Process ended or is protected; the file-lock check reports real blockers. */ }
            finally { process.Dispose(); }
        }
    }

    /// <summary>
    /// Only the explicit not-enough-space IOException escapes; any other failure while reading
    /// drive data skips the check.
    /// </summary>
    private static void CheckDiskSpace(string installRoot, InstallerOptions options)
    {
        try
        {
            var driveRoot = Path.GetPathRoot(installRoot);
            if (string.IsNullOrWhiteSpace(driveRoot)) return;
            var drive = new DriveInfo(driveRoot);
            // An existing runtime with matching pinned versions needs 2 GiB, otherwise 6 GiB. On a
            // fresh install with no models selected, the total is 6 GiB + 512 MiB for the missing
            // app-local .NET + 1 GiB headroom = 7.5 GiB, shown as "7.5 GB".
            long required = HasPinnedAiRuntimeManifest(installRoot) ? 2_147_483_648L : 6_442_450_944L;
            var runtimeDotnet = Path.Combine(installRoot, "Runtime", "dotnet", "dotnet.exe");
            var runtimeDotnetManifest = Path.Combine(installRoot, "Runtime", "dotnet", ".subtitle-studio-dotnet.json");
            if (!File.Exists(runtimeDotnet) || !File.Exists(runtimeDotnetManifest)) required += 512L * 1024L * 1024L;
            if (options.InstallTranscriptionModels)
            {
                // Space for model weights is counted only for selected models that do not already
                // validate on disk.
                if (!ModelInstaller.ValidateModel(Path.Combine(installRoot, "Models", "Qwen", InstallerConstants.AsrModel.FolderName), InstallerConstants.AsrModel, out _))
                    required += InstallerConstants.AsrModel.WeightBytes;
                if (!ModelInstaller.ValidateModel(Path.Combine(installRoot, "Models", "Qwen", InstallerConstants.AlignerModel.FolderName), InstallerConstants.AlignerModel, out _))
                    required += InstallerConstants.AlignerModel.WeightBytes;
            }
            if (options.InstallTranslationModel && !ModelInstaller.ValidateModel(Path.Combine(installRoot, "Models", "Qwen", InstallerConstants.TranslationModel.FolderName), InstallerConstants.TranslationModel, out _))
                required += InstallerConstants.TranslationModel.WeightBytes;
            required += 1024L * 1024L * 1024L; // Extraction, staging, logs, and final rename headroom.
            if (drive.AvailableFreeSpace < required)
                throw new IOException($"Not enough free space. Setup needs approximately {required / 1024.0 / 1024 / 1024:0.0} GB, but {drive.AvailableFreeSpace / 1024.0 / 1024 / 1024:0.0} GB is available.");
        }
        catch (IOException) { throw; }
        catch { /* Drive metadata can be unavailable on network volumes; extraction will still fail clearly. */ }
    }

    /// <summary>
    /// Returns true only when the runtime's Python exists and the runtime manifest records exactly
    /// the three expected version strings. Any missing property or parse error returns false, which
    /// makes CheckDiskSpace assume a full runtime install.
    /// </summary>
    internal static bool HasPinnedAiRuntimeManifest(string installRoot)
    {
        try
        {
            var python = Path.Combine(installRoot, "Runtime", "qwen-env", "Scripts", "python.exe");
            var manifest = Path.Combine(installRoot, "Runtime", "runtime-manifest.json");
            if (!File.Exists(python) || !File.Exists(manifest)) return false;
            using var document = JsonDocument.Parse(File.ReadAllText(manifest));
            var root = document.RootElement;
            return root.TryGetProperty("python", out var p) && p.GetString() == "3.12.10" &&
                   root.TryGetProperty("torch", out var t) && t.GetString() == "2.12.1+cu130" &&
                   root.TryGetProperty("qwenAsr", out var q) && q.GetString() == "0.0.6";
        }
        catch { return false; }
    }

    /// <summary>
    /// A requested path is made absolute. Otherwise a timestamped file under the user's local
    /// application data folder is used, so separate runs write to separate logs unless started
    /// within the same second.
    /// </summary>
    private string ResolveLogPath(string requested)
    {
        if (!string.IsNullOrWhiteSpace(requested)) return Path.GetFullPath(requested);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AllaZo", "SubtitleStudio", "InstallerLogs", "setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
    }

    /// <summary>
    /// Passed as a delegate to the sub-installers, so all of them share one progress sink and log.
    /// The percentage is clamped to 0–100, and the optional log line is both written to the log and
    /// sent with the progress update.
    /// </summary>
    private void Report(int percent, string status, string? logLine = null)
    {
        if (!string.IsNullOrWhiteSpace(logLine)) Log(logLine);
        _progress?.Report(new InstallProgress(Math.Clamp(percent, 0, 100), status, logLine));
    }

    private void Log(string line)
    {
        // The gate serializes appends so that concurrent callers cannot interleave lines in the
        // file, and each line is prefixed with a round-trip timestamp.
        lock (_logGate) File.AppendAllText(_logPath, $"[{DateTimeOffset.Now:O}] {line.TrimEnd()}{Environment.NewLine}");
    }


    private string L(string russian, string english) => _english ? english : russian;
    /// <summary>
    /// Repeated calls do nothing, and after disposal InstallAsync throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _processRunner.Dispose();
        _downloader.Dispose();
    }
}
