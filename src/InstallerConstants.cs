using System.IO;
using System.Text.Json.Serialization;

namespace SubtitleStudioSetup;

internal static class InstallerConstants
{
    public const int BuildNumber = 1;

    // The payload carries the desktop runtime's contract (version, zip URL and SHA-512), so a
    // new runtime ships with a new setup build rather than a change here.
    public static readonly string DesktopRuntimeContractRelativePath = Path.Combine("Runtime", "windowsdesktop-runtime.json");

    // Revisions and sizes pin the exact files that were tested with the app; a hub change to the
    // repository fails validation instead of installing untested weights.
    public static readonly ModelPackage AsrModel = new("Qwen3-ASR-1.7B", "Qwen/Qwen3-ASR-1.7B", "7278e1e70fe206f11671096ffdd38061171dd6e5", new Dictionary<string, long>
    {
        ["model-00001-of-00002.safetensors"] = 3_998_544_408L,
        ["model-00002-of-00002.safetensors"] = 703_157_448L
    });

    public static readonly ModelPackage AlignerModel = new("Qwen3-ForcedAligner-0.6B", "Qwen/Qwen3-ForcedAligner-0.6B", "2bd0fa9ce2d7e5a7cb5e4b1a7e4b22f6b3cb8a51", new Dictionary<string, long>
    {
        ["model.safetensors"] = 1_838_722_376L
    });

    public static readonly ModelPackage TranslationModel = new("Qwen3-4B-Instruct-2507", "Qwen/Qwen3-4B-Instruct-2507", "cdbee75f17c01a7cc42f958dc650907174af0554", new Dictionary<string, long>
    {
        ["model-00001-of-00003.safetensors"] = 3_957_900_840L,
        ["model-00002-of-00003.safetensors"] = 3_987_450_520L,
        ["model-00003-of-00003.safetensors"] = 99_630_640L
    });

    public static Stream OpenResource(string name) =>
        typeof(InstallerConstants).Assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException("The setup resource is missing: " + name, name);
}

internal sealed record ModelPackage(string FolderName, string Repository, string Revision, IReadOnlyDictionary<string, long> WeightFiles)
{
    public long WeightBytes => WeightFiles.Values.Sum();
}

internal sealed class InstallerOptions
{
    public string InstallDirectory { get; init; } = "";
    // Empty means the default log under the per-user InstallerLogs folder.
    public string LogPath { get; init; } = "";
    public bool InstallTranscriptionModels { get; init; }
    public bool InstallTranslationModel { get; init; }
    public bool CreateDesktopShortcut { get; init; }
    public bool LaunchAfterInstall { get; init; }
}

internal sealed record InstallProgress(int Percent, string Status, string? LogLine);

// The JSON names are camelCase because the next setup run looks for "payloadFiles" by that name.
internal sealed record InstallManifestRecord(
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("buildNumber")] int BuildNumber,
    [property: JsonPropertyName("installedAtUtc")] DateTimeOffset InstalledAtUtc,
    [property: JsonPropertyName("installRoot")] string InstallRoot,
    [property: JsonPropertyName("runtimePython")] string RuntimePython,
    [property: JsonPropertyName("dotnetExecutable")] string DotnetExecutable,
    [property: JsonPropertyName("dotnetVersion")] string DotnetVersion,
    [property: JsonPropertyName("desktopRuntimeVerified")] bool DesktopRuntimeVerified,
    [property: JsonPropertyName("modelsRoot")] string ModelsRoot,
    [property: JsonPropertyName("aiRuntimePinned")] bool AiRuntimePinned,
    [property: JsonPropertyName("transcriptionModels")] bool TranscriptionModels,
    [property: JsonPropertyName("translationModel")] bool TranslationModel,
    [property: JsonPropertyName("payloadFiles")] string[] PayloadFiles);
