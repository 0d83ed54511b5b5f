using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace SubtitleStudioSetup;

// Shortcuts, the uninstall entry and the cached setup that the uninstall entry starts.
internal static class WindowsIntegration
{
    public const string UninstallSwitch = "/uninstall";
    private const string AppExecutable = "SubtitleStudio.exe";
    private const string ShortcutName = "Subtitle Studio Alpha.lnk";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SubtitleStudio";

    // The setup assembly's own file: under Mono the process's main module is the runtime.
    private static string SetupExecutable => typeof(WindowsIntegration).Assembly.Location;

    public static void CacheSetupExecutable(string installRoot)
    {
        var cache = SafePath.Child(installRoot, "Setup");
        // A setup started from its cached copy must not copy onto itself.
        if (!Path.GetDirectoryName(SetupExecutable)!.Equals(cache, StringComparison.OrdinalIgnoreCase)) CopySetup(cache);
    }

    public static void CreateShortcuts(string installRoot, bool desktop)
    {
        var app = Path.Combine(installRoot, AppExecutable);
        var paths = ShortcutPaths();
        foreach (var path in desktop ? paths : paths.Take(1))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, ShellLink(app, installRoot));
            File.Move(temp, path, overwrite: true);
        }
    }

    public static void RegisterUninstall(string installRoot)
    {
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", "Subtitle Studio Alpha");
        key.SetValue("DisplayVersion", "0.6.1 Alpha");
        key.SetValue("Publisher", "AllaZo");
        key.SetValue("InstallLocation", installRoot);
        key.SetValue("DisplayIcon", Path.Combine(installRoot, AppExecutable));
        key.SetValue("UninstallString", $"\"{Path.Combine(installRoot, "Setup", Path.GetFileName(SetupExecutable))}\" {UninstallSwitch}");
    }

    public static void LaunchApp(string installRoot) =>
        Process.Start(new ProcessStartInfo(Path.Combine(installRoot, AppExecutable)) { WorkingDirectory = installRoot, UseShellExecute = false })?.Dispose();

    public static string? InstalledRoot()
    {
        using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
        return key?.GetValue("InstallLocation") as string;
    }

    /// <summary>
    /// Windows cannot delete a running exe, so an uninstall started from the cached setup runs
    /// again from a copy in TEMP. Returns true when it handed off.
    /// </summary>
    public static bool HandOffUninstall(string installRoot)
    {
        if (!SetupExecutable.StartsWith(installRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
        var temp = Path.Combine(Path.GetTempPath(), "SubtitleStudioUninstall-" + Guid.NewGuid().ToString("N"));
        CopySetup(temp);
        Process.Start(new ProcessStartInfo(Path.Combine(temp, Path.GetFileName(SetupExecutable)), UninstallSwitch) { UseShellExecute = false })?.Dispose();
        return true;
    }

    // The user's settings and setup logs live outside the install root and stay.
    public static void RemoveInstall(string installRoot)
    {
        foreach (var path in ShortcutPaths()) if (File.Exists(path)) File.Delete(path);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        if (Directory.Exists(installRoot)) SafePath.DeleteDirectoryUnder(Path.GetDirectoryName(installRoot)!, installRoot);
    }

    private static void CopySetup(string folder)
    {
        Directory.CreateDirectory(folder);
        var files = Directory.GetFiles(Path.GetDirectoryName(SetupExecutable)!, "*.dll").Append(SetupExecutable).Append(SetupExecutable + ".config");
        foreach (var file in files.Where(File.Exists)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), overwrite: true);
    }

    // GetFolderPath(Programs) is empty under Mono, so the Start-menu folder is built the way
    // Windows lays it out under the roaming profile.
    private static string[] ShortcutPaths() =>
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", ShortcutName),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName)
    ];

    /// <summary>
    /// A minimal .lnk file (MS-SHLLINK): the header, a LinkInfo with the target as a local path in
    /// ANSI and Unicode, and the working folder. It is written directly because the shell's COM
    /// writer is not available everywhere setup runs.
    /// </summary>
    private static byte[] ShellLink(string target, string workingDirectory)
    {
        using var buffer = new MemoryStream();
        using var writer = new BinaryWriter(buffer);
        writer.Write(0x4C);
        writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        writer.Write(0x02 | 0x10 | 0x80); // HasLinkInfo, HasWorkingDir, IsUnicode.
        writer.Write(0x20); // FILE_ATTRIBUTE_ARCHIVE.
        writer.Write(new byte[28]); // Three file times and the file size.
        writer.Write(0); // Icon index.
        writer.Write(1); // SW_SHOWNORMAL.
        writer.Write(new byte[12]); // Hot key and reserved fields.
        var ansi = Encoding.Default.GetBytes(target + "\0");
        var unicode = Encoding.Unicode.GetBytes(target + "\0");
        const int header = 0x24, volume = 0x11;
        var suffix = header + volume + ansi.Length;
        writer.Write(suffix + 1 + unicode.Length + 2); // LinkInfoSize.
        writer.Write(header);
        writer.Write(1); // VolumeIDAndLocalBasePath.
        writer.Write(header); // VolumeIDOffset.
        writer.Write(header + volume); // LocalBasePathOffset.
        writer.Write(0); // No network path.
        writer.Write(suffix); // CommonPathSuffixOffset.
        writer.Write(suffix + 1); // LocalBasePathOffsetUnicode.
        writer.Write(suffix + 1 + unicode.Length); // CommonPathSuffixOffsetUnicode.
        writer.Write(volume);
        writer.Write(3); // DRIVE_FIXED.
        writer.Write(0); // Serial number.
        writer.Write(0x10); // The empty volume label follows.
        writer.Write((byte)0);
        writer.Write(ansi);
        writer.Write((byte)0);
        writer.Write(unicode);
        writer.Write((short)0);
        writer.Write((ushort)workingDirectory.Length);
        writer.Write(Encoding.Unicode.GetBytes(workingDirectory));
        writer.Write(0); // Terminal block.
        writer.Flush();
        return buffer.ToArray();
    }
}
