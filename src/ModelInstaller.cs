/*
 * Downloads one model package with the hf.exe found beside the runtime Python into a staging
 * folder under Models/Qwen/.downloads. While the process runs, it polls the staging folder's size
 * to turn bytes received into progress inside the caller's percent range. It then validates the
 * staged files, writes the completion marker and swaps the stage into the final folder, moving any
 * existing folder aside first. ValidateModel is also what lets an already valid install skip the
 * download entirely.
 */
using System.IO;
using System.Text.Json;

namespace SubtitleStudioSetup;

// Installs model packages through Hugging Face's downloader, then validates
// the files, the shard index and the revision before writing a completion marker.
internal sealed class ModelInstaller
{
    private readonly ProcessRunner _processRunner;
    /// <summary>
    /// Receives a percent, a status line and an optional detail line, such as raw downloader
    /// output.
    /// </summary>
    private readonly Action<int, string, string?> _report;
    private readonly bool _english;

    public ModelInstaller(ProcessRunner processRunner, Action<int, string, string?> report, bool english)
    {
        _processRunner = processRunner;
        _report = report;
        _english = english;
    }

    /// <summary>
    /// Progress reported stays between progressStart and progressEnd, and progressEnd is reported
    /// only on success. The token cancels both the downloader process and the polling delay.
    /// </summary>
    public async Task EnsurePackageAsync(string installRoot, string runtimePython, ModelPackage package, int progressStart, int progressEnd, CancellationToken cancellationToken)
    {
        string modelsRoot = SafePath.Child(installRoot, "Models", "Qwen");
        string finalDirectory = SafePath.Child(installRoot, "Models", "Qwen", package.FolderName);
        Directory.CreateDirectory(modelsRoot);

        // An install that passes every check, including the revision check, returns early after
        // its marker is rewritten; an install at another revision falls through to a fresh
        // download.
        if (ValidateModel(finalDirectory, package, out _))
        {
            WriteCompletionMarker(finalDirectory, package);
            Report(progressEnd, L("Модель уже установлена: ", "Model already installed: ") + package.FolderName);
            return;
        }

        // The stage name carries the first 12 characters of the revision, so a revision shorter
        // than 12 throws here. A rerun for the same revision reuses the same folder, which
        // failures leave in place.
        string stageName = package.FolderName + "-" + package.Revision[..12];
        string stageDirectory = SafePath.Child(installRoot, "Models", "Qwen", ".downloads", stageName);
        Directory.CreateDirectory(stageDirectory);
        string downloader = Path.Combine(Path.GetDirectoryName(runtimePython)!, "hf.exe");
        if (!File.Exists(downloader))
        {
            throw new FileNotFoundException("The verified Hugging Face downloader was not found.", downloader);
        }

        // HF_HOME is kept under the models folder so the downloader's cache stays inside the
        // install tree; PYTHONUTF8 keeps the tool's text output in UTF-8.
        Dictionary<string, string> environment = new Dictionary<string, string>
        {
            ["HF_HOME"] = Path.Combine(modelsRoot, ".cache", "huggingface"),
            ["HF_HUB_DISABLE_SYMLINKS_WARNING"] = "1",
            ["HF_HUB_DISABLE_TELEMETRY"] = "1",
            ["HF_HUB_ENABLE_HF_TRANSFER"] = "0",
            ["PYTHONUTF8"] = "1"
        };
        string title = L("Скачивание ", "Downloading ") + package.FolderName;
        Report(progressStart, title + "…", package.Repository + " @ " + package.Revision);
        // Not awaited yet, so the loop below can poll while the process runs; each output line is
        // shown as detail at the starting percent.
        Task<int> command = _processRunner.RunAsync(downloader, ["download", package.Repository, "--revision", package.Revision, "--local-dir", stageDirectory], modelsRoot, environment, line =>
        {
            Report(progressStart, title + "…", line);
        }, cancellationToken);

        // Example: with a range of 40–80, 4 GB expected and 1 GB on disk, the fraction is 0.25 and
        // the percent is 50. The 0.99 clamp keeps polling below progressEnd, and Math.Min caps the
        // displayed size because cache files can push the folder past WeightBytes.
        while (!command.IsCompleted)
        {
            await Task.Delay(750, cancellationToken).ConfigureAwait(false);
            long current = DirectorySize(stageDirectory);
            double fraction = package.WeightBytes <= 0 ? 0 : Math.Clamp((double)current / package.WeightBytes, 0, 0.99);
            int percent = progressStart + (int)((progressEnd - progressStart) * fraction);
            Report(percent, $"{title}… {FormatBytes(Math.Min(current, package.WeightBytes))} / {FormatBytes(package.WeightBytes)}");
        }

        int code = await command.ConfigureAwait(false);
        if (code != 0)
        {
            throw new InvalidOperationException($"Hugging Face download for {package.Repository} exited with code {code}. The partial download was kept for resume.");
        }
        // The marker is not written yet, so revision proof here normally comes from the
        // downloader's metadata file.
        if (!ValidateModel(stageDirectory, package, out string? error))
        {
            throw new InvalidDataException("Downloaded model validation failed: " + error + ". The partial download was kept for resume.");
        }

        // Written inside the stage so the final folder appears already marked when the move
        // completes.
        WriteCompletionMarker(stageDirectory, package);
        PromotePreservingExisting(modelsRoot, stageDirectory, finalDirectory, package);
        Report(progressEnd, L("Модель установлена: ", "Model installed: ") + package.FolderName);
    }

    /// <summary>
    /// Checks run in order and the first failure sets error and returns false; any exception,
    /// including malformed JSON, becomes false with the exception message.
    /// </summary>
    internal static bool ValidateModel(string directory, ModelPackage package, out string? error)
    {
        error = null;
        try
        {
            if (!Directory.Exists(directory))
            {
                error = "folder is missing";
                return false;
            }
            string config = Path.Combine(directory, "config.json");
            // A config shorter than 100 bytes is treated as absent; the parse only proves the file
            // is valid JSON.
            if (!File.Exists(config) || new FileInfo(config).Length < 100)
            {
                error = "config.json is missing";
                return false;
            }
            using (JsonDocument.Parse(File.ReadAllText(config))) { }

            // Every expected weight file must exist with exactly the recorded byte length.
            foreach (KeyValuePair<string, long> expected in package.WeightFiles)
            {
                string path = Path.Combine(directory, expected.Key);
                if (!File.Exists(path))
                {
                    error = expected.Key + " is missing";
                    return false;
                }
                if (new FileInfo(path).Length != expected.Value)
                {
                    error = expected.Key + " has the wrong size";
                    return false;
                }
            }

            string index = Path.Combine(directory, "model.safetensors.index.json");
            // Only multi-shard packages need the index, and its weight_map values must name every
            // expected shard, compared without case; extra entries in the index do not fail.
            if (package.WeightFiles.Count > 1)
            {
                if (!File.Exists(index))
                {
                    error = "model index is missing";
                    return false;
                }
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(index));
                if (!document.RootElement.TryGetProperty("weight_map", out JsonElement weights) || weights.ValueKind != JsonValueKind.Object)
                {
                    error = "model index has no weight_map";
                    return false;
                }
                HashSet<string> referenced = weights.EnumerateObject()
                    .Select(static item => item.Value.GetString())
                    .Where(static value => !string.IsNullOrWhiteSpace(value))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase)!;
                if (package.WeightFiles.Keys.Any(file => !referenced.Contains(file)))
                {
                    error = "model index does not reference every expected shard";
                    return false;
                }
            }

            // Either source can verify the revision: the marker when its repository matches
            // exactly and its revision matches ignoring case, or the downloader metadata's first
            // line. A metadata revision that differs fails even when the marker matches, and an
            // empty first line neither fails nor verifies.
            bool matchesRevision = false;
            string installedMarker = Path.Combine(directory, "subtitle-studio-model.json");
            if (File.Exists(installedMarker))
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(installedMarker));
                string? repository = document.RootElement.TryGetProperty("repository", out JsonElement repo) ? repo.GetString() : null;
                string? revision = document.RootElement.TryGetProperty("revision", out JsonElement rev) ? rev.GetString() : null;
                matchesRevision = string.Equals(repository, package.Repository, StringComparison.Ordinal) &&
                                  string.Equals(revision, package.Revision, StringComparison.OrdinalIgnoreCase);
            }
            string revisionFile = Path.Combine(directory, ".cache", "huggingface", "download", "config.json.metadata");
            if (File.Exists(revisionFile))
            {
                string? downloaded = File.ReadLines(revisionFile).FirstOrDefault()?.Trim();
                if (!string.IsNullOrWhiteSpace(downloaded) && !downloaded.Equals(package.Revision, StringComparison.OrdinalIgnoreCase))
                {
                    error = "download revision does not match the tested revision";
                    return false;
                }
                matchesRevision |= downloaded?.Equals(package.Revision, StringComparison.OrdinalIgnoreCase) ?? false;
            }
            if (!matchesRevision)
            {
                error = "tested repository revision could not be verified";
                return false;
            }
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// The JSON goes to a .tmp file first and is then moved over the marker, so an interrupted
    /// write leaves only the .tmp file and never a partial marker.
    /// </summary>
    private static void WriteCompletionMarker(string directory, ModelPackage package)
    {
        var marker = new
        {
            repository = package.Repository,
            revision = package.Revision,
            weightBytes = package.WeightBytes,
            installedAtUtc = DateTimeOffset.UtcNow,
            source = "https://huggingface.co/" + package.Repository
        };
        string path = Path.Combine(directory, "subtitle-studio-model.json");
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(marker, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, true);
    }

    /// <summary>
    /// An existing final folder is moved into .preserved under a timestamp plus six GUID
    /// characters, so two promotions in the same second do not collide. If moving the stage fails,
    /// the backup is moved back only while the final path is still free, and the error is rethrown.
    /// </summary>
    private static void PromotePreservingExisting(string modelsRoot, string stageDirectory, string finalDirectory, ModelPackage package)
    {
        string? backup = null;
        if (Directory.Exists(finalDirectory))
        {
            string preserved = Path.Combine(modelsRoot, ".preserved");
            Directory.CreateDirectory(preserved);
            backup = Path.Combine(preserved, package.FolderName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
            Directory.Move(finalDirectory, backup);
        }
        try
        {
            Directory.Move(stageDirectory, finalDirectory);
        }
        catch
        {
            if (backup is not null && Directory.Exists(backup) && !Directory.Exists(finalDirectory))
            {
                Directory.Move(backup, finalDirectory);
            }
            throw;
        }
    }

    /// <summary>
    /// Best-effort size for progress only: files that can't be read are skipped, and a missing or
    /// unreadable folder counts as 0.
    /// </summary>
    private static long DirectorySize(string directory)
    {
        try
        {
            long total = 0;
            foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                try { total += new FileInfo(file).Length; } catch { }
            }
            return total;
        }
        catch
        {
            return 0;
        }
    }

    private void Report(int percent, string status, string? line = null) => _report(percent, status, line);
    /// <summary>
    /// Arguments are Russian first, then English.
    /// </summary>
    private string L(string ru, string en) => _english ? en : ru;

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or GB is reached, so 1536 gives "1.5 KB" and
    /// larger sizes stay in GB. The decimal separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long value)
    {
        string[] units = { "B", "KB", "MB", "GB" };
        double number = value;
        int unit = 0;
        while (number >= 1024 && unit < units.Length - 1) { number /= 1024; unit++; }
        return $"{number:0.0} {units[unit]}";
    }
}
