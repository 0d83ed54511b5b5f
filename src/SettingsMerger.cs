using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SubtitleStudioSetup;

// Points the app's per-user settings at this install. Keys that setup does not own are kept, so
// a reinstall never resets the user's choices.
internal static class SettingsMerger
{
    public static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AllaZo", "SubtitleStudio", "settings.json");

    public static void MergeInstallPaths(string installRoot, bool english)
    {
        var path = SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var settings = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? new JsonObject() : new JsonObject();
        settings["installRoot"] = installRoot;
        settings["pythonPath"] = Path.Combine(installRoot, "Runtime", "qwen-env", "Scripts", "python.exe");
        settings["modelsRoot"] = Path.Combine(installRoot, "Models", "Qwen");
        settings["dotnetRoot"] = Path.Combine(installRoot, "Runtime", "dotnet");
        // The language chosen in setup is only a first default; the app's own choice wins.
        settings["uiLanguage"] ??= english ? "en" : "ru";
        var temp = path + ".tmp";
        File.WriteAllText(temp, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, overwrite: true);
    }
}
