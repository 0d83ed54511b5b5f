/*
 * Drives setup end to end: the language picker leading into the main window, InstallerEngine
 * installing into a seeded folder, WindowsIntegration's shortcuts, uninstall key and app launch,
 * and the payload and path checks that reject tampered or escaping input. InstallAsync runs the
 * engine with SyncProgress so every report is captured before it returns, and requires SETUP_OK as
 * the last log line. Tests that install end with WindowsIntegration.RemoveInstall, which deletes
 * the shortcuts and uninstall key all tests share.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SubtitleStudioSetup.Tests;

public sealed class SetupJobTests
{
    [Fact]
    public void RussianChosenInThePickerReachesTheMainWindow()
    {
        using var picker = new LanguageSelectionForm();
        // Once the picker is on screen, the handler picks the second language and presses the only
        // button, so OpenMainWindow gets a choice without user input.
        picker.Shown += (_, _) =>
        {
            picker.Controls.OfType<ListBox>().Single().SelectedIndex = 1;
            picker.Controls.OfType<Button>().Single().PerformClick();
        };
        using var window = Program.OpenMainWindow(picker);
        // The Russian title and install button text show that the choice reached the main window.
        Assert.Equal("Установка Subtitle Studio Alpha", window!.Text);
        Assert.Contains(window.Controls.OfType<Button>(), button => button.Text == "Установить");
    }

    [Fact]
    public async Task ReinstallRemovesOnlyThePayloadFilesThatWereDropped()
    {
        var root = SeededRoot();
        TestSupport.Write(Path.Combine(root, "Old", "dropped.txt"), "old");
        TestSupport.Write(Path.Combine(root, "Models", "kept.bin"), "model");
        TestSupport.Write(Path.Combine(root, "Runtime", "kept.bin"), "runtime");
        // The previous manifest lists a file the new payload lacks and files under Models and
        // Runtime; only the first may be deleted, since Models and Runtime survive even when
        // listed.
        TestSupport.Write(Path.Combine(root, ".subtitle-studio-install.json"), """{ "payloadFiles": ["Old/dropped.txt", "Models/kept.bin", "Runtime/kept.bin", "SubtitleStudio.exe"] }""");

        await InstallAsync(root, desktop: false, launch: false);

        Assert.False(File.Exists(Path.Combine(root, "Old", "dropped.txt")));
        Assert.True(File.Exists(Path.Combine(root, "Models", "kept.bin")));
        Assert.True(File.Exists(Path.Combine(root, "Runtime", "kept.bin")));
        // The rewritten manifest must list the current payload, including
        // Backend/requirements.txt, and every listed file must exist.
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(root, ".subtitle-studio-install.json")))!;
        var listed = manifest["payloadFiles"]!.AsArray().Select(item => item!.GetValue<string>()).ToArray();
        Assert.Contains("Backend/requirements.txt", listed);
        Assert.All(listed, path => Assert.True(File.Exists(Path.Combine(root, path))));
        // Removes the shortcuts and uninstall key this install added, which the next test would
        // otherwise find.
        WindowsIntegration.RemoveInstall(root);
    }

    [Fact]
    public async Task InstallMergesSettingsIntegratesAndLaunchesThenUninstallRemovesIt()
    {
        var root = SeededRoot();
        // Settings from an earlier install: theme and uiLanguage must survive, while installRoot
        // is replaced and pythonPath is added.
        TestSupport.Write(SettingsMerger.SettingsPath, """{ "theme": "dark", "uiLanguage": "ru", "installRoot": "old" }""");

        await InstallAsync(root, desktop: true, launch: true);

        var settings = JsonNode.Parse(File.ReadAllText(SettingsMerger.SettingsPath))!;
        Assert.Equal("dark", (string?)settings["theme"]);
        Assert.Equal("ru", (string?)settings["uiLanguage"]);
        Assert.Equal(root, (string?)settings["installRoot"]);
        Assert.Equal(Path.Combine(root, "Runtime", "qwen-env", "Scripts", "python.exe"), (string?)settings["pythonPath"]);
        var app = Path.Combine(root, "SubtitleStudio.exe");
        var shortcuts = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Subtitle Studio Alpha.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Subtitle Studio Alpha.lnk")
        };
        // The shortcut stores its target in ANSI, so decoding its bytes with Encoding.Default
        // finds the app path.
        Assert.All(shortcuts, shortcut => Assert.Contains(app, Encoding.Default.GetString(File.ReadAllBytes(shortcut))));
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SubtitleStudio")!)
        {
            Assert.Equal(app, key.GetValue("DisplayIcon"));
            // The uninstall command quotes the cached setup's path and adds the /uninstall switch.
            Assert.Equal($"\"{Path.Combine(root, "Setup", "SubtitleStudioSetup.exe")}\" /uninstall", key.GetValue("UninstallString"));
        }
        Assert.True(File.Exists(Path.Combine(root, "Setup", "SubtitleStudioSetup.exe")));
        // The stand-in app records its start; LaunchApp does not wait for it.
        for (var i = 0; i < 100 && !File.Exists(Path.Combine(root, "launches.log")); i++) await Task.Delay(100);
        // After polling up to ten seconds (100 tries of 100 ms), cwd shows that LaunchApp used the
        // install root as the working directory.
        Assert.Contains("cwd=" + root, File.ReadAllText(Path.Combine(root, "launches.log")));

        Assert.Equal(root, WindowsIntegration.InstalledRoot());
        WindowsIntegration.RemoveInstall(root);

        // RemoveInstall deletes the root, the shortcuts and the key, while the settings file
        // outside the root stays.
        Assert.False(Directory.Exists(root));
        Assert.All(shortcuts, shortcut => Assert.False(File.Exists(shortcut)));
        Assert.Null(WindowsIntegration.InstalledRoot());
        Assert.True(File.Exists(SettingsMerger.SettingsPath));
    }

    [Fact]
    public void PayloadAndSafePathRefuseTamperingAndEscapes()
    {
        var staging = TestSupport.NewFolder();
        // A listed hash that does not match app.txt's content is rejected.
        Assert.Throws<InvalidDataException>(() => Extract(staging, "app.txt", "app", "00 app.txt"));
        // An entry that climbs out of staging is rejected and, as the next line checks, is not
        // written beside it.
        Assert.Throws<InvalidDataException>(() => Extract(staging, "../escape.txt", "x", ""));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(staging)!, "escape.txt")));
        // SafePath.Child rejects '..' with UnauthorizedAccessException, and ResolveRoot refuses a
        // bare file-system root.
        Assert.Throws<UnauthorizedAccessException>(() => SafePath.Child(staging, "..", "sibling"));
        Assert.Throws<ArgumentException>(() => SafePath.ResolveRoot(Path.GetPathRoot(staging)!));
    }

    private static PayloadManifest Extract(string staging, string entry, string content, string hashes)
    {
        var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed; the writer closes
        // first, then the archive writes its directory, and only then is the zip readable from
        // position 0.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write(content);
        zip.Position = 0;
        // The hash list is passed as a second stream of UTF-8 text.
        return PayloadPackage.ExtractAndValidate(zip, new MemoryStream(Encoding.UTF8.GetBytes(hashes)), staging);
    }

    // Both runtimes already in place, as a second install finds them, so no download is made.
    private static string SeededRoot()
    {
        // The root is nested one level so it has a parent of the test's own, the folder
        // RemoveInstall passes to SafePath.DeleteDirectoryUnder; its name also contains a space.
        var root = Path.Combine(TestSupport.NewFolder(), "Subtitle Studio");
        TestSupport.StandIn(Path.Combine(root, "Runtime", "dotnet"), "dotnet.exe");
        TestSupport.Write(Path.Combine(root, "Runtime", "dotnet", ".subtitle-studio-dotnet.json"), """{ "version": "10.0.11" }""");
        TestSupport.StandIn(Path.Combine(root, "Runtime", "qwen-env", "Scripts"), "python.exe");
        TestSupport.Write(Path.Combine(root, "Runtime", "runtime-manifest.json"), """{ "python": "3.12.10", "torch": "2.12.1+cu130", "qwenAsr": "0.0.6" }""");
        return root;
    }

    private static async Task InstallAsync(string root, bool desktop, bool launch)
    {
        using var engine = new InstallerEngine(english: true);
        var reports = new List<InstallProgress>();
        await engine.InstallAsync(new InstallerOptions { InstallDirectory = root, CreateDesktopShortcut = desktop, LaunchAfterInstall = launch }, new SyncProgress(reports.Add), CancellationToken.None);
        // SETUP_OK as the last log line marks a finished install.
        Assert.Equal("SETUP_OK", reports.Last().LogLine);
    }
}

/// <summary>
/// Unlike Progress&lt;T&gt;, which posts to a synchronization context or the thread pool, this
/// calls the action at once on the reporting thread, so the list is complete when InstallAsync
/// returns.
/// </summary>
internal sealed class SyncProgress(Action<InstallProgress> report) : IProgress<InstallProgress>
{
    public void Report(InstallProgress value) => report(value);
}
