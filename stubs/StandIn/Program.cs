// Stand-in, not the real programs: one small program that plays, by the name it is started
// under, the app-local dotnet.exe, the AI runtime's python.exe, the Hugging Face downloader
// hf.exe and the installed app SubtitleStudio.exe, so that setup's own code runs end to end here.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

internal static class StandIn
{
    private static readonly string Self = Assembly.GetEntryAssembly()!.Location;
    private static readonly string Folder = Path.GetDirectoryName(Self)!;
    private static readonly string Installed = Path.Combine(Folder, "pip-installed.txt");

    private static int Main(string[] args)
    {
        var name = Path.GetFileNameWithoutExtension(Self).ToLowerInvariant();
        switch (name, args)
        {
            // dotnet --list-runtimes: each shared\<framework>\<version> folder beside the exe.
            case ("dotnet", ["--list-runtimes"]):
                foreach (var framework in Directory.GetDirectories(Path.Combine(Folder, "shared")))
                    foreach (var version in Directory.GetDirectories(framework))
                        Console.WriteLine($"{Path.GetFileName(framework)} {Path.GetFileName(version)} [{framework}]");
                return 0;
            case ("python", ["-m", "venv", var target]):
                File.Copy(Self, Path.Combine(Directory.CreateDirectory(Path.Combine(target, "Scripts")).FullName, "python.exe"), true);
                return 0;
            // pip install -r records each pin; the hub package brings the hf command beside python.
            case ("python", ["-m", "pip", "install", "-r", var requirements]):
                var pins = File.ReadAllLines(requirements).Select(line => line.Split('#')[0].Trim()).Where(line => Regex.IsMatch(line, @"^[\w.\-]+(\[[^\]]*\])?==\S+$")).ToArray();
                File.WriteAllLines(Installed, pins.Select(pin => Regex.Replace(pin, @"\[[^\]]*\]", "")));
                if (pins.Any(pin => Regex.IsMatch(pin, @"^huggingface[-_]hub\b", RegexOptions.IgnoreCase))) File.Copy(Self, Path.Combine(Folder, "hf.exe"), true);
                foreach (var pin in pins) Console.WriteLine("Installed " + pin);
                return 0;
            case ("python", ["-m", "pip", "freeze"]):
                if (File.Exists(Installed)) foreach (var line in File.ReadAllLines(Installed)) Console.WriteLine(line);
                return 0;
            // hf download copies REPO at REV from the local hub folder named by SUBTITLE_STUDIO_HUB.
            case ("hf", ["download", var repository, "--revision", var revision, "--local-dir", var target]):
                var hub = Environment.GetEnvironmentVariable("SUBTITLE_STUDIO_HUB") ?? "";
                var source = Path.Combine(hub, repository, revision);
                if (hub.Length == 0 || !Directory.Exists(source))
                {
                    Console.Error.WriteLine($"Repository {repository} has no revision {revision} in the hub folder '{hub}'.");
                    return 2;
                }
                foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    var destination = Path.Combine(target, file.Substring(source.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    CopySparse(file, destination);
                    Console.WriteLine("Downloaded " + destination);
                }
                var metadata = Directory.CreateDirectory(Path.Combine(target, ".cache", "huggingface", "download")).FullName;
                File.WriteAllLines(Path.Combine(metadata, "config.json.metadata"), [revision, DateTime.UtcNow.ToString("O")]);
                return 0;
            // The app records each start beside itself.
            case ("subtitlestudio", _):
                File.AppendAllText(Path.Combine(Folder, "launches.log"), $"{DateTime.Now:O} cwd={Environment.CurrentDirectory} args={string.Join(" ", args)}{Environment.NewLine}");
                return 0;
            default:
                Console.Error.WriteLine($"Stand-in {name}: unsupported call: {string.Join(" ", args)}");
                return 1;
        }
    }

    // Hub folders hold multi-gigabyte weights made with truncate; zero blocks are skipped so the
    // copy stays sparse and quick.
    private static void CopySparse(string from, string to)
    {
        using var input = File.OpenRead(from);
        using var output = File.Create(to);
        var buffer = new byte[1 << 20];
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            if (Array.FindIndex(buffer, 0, read, value => value != 0) < 0) output.Seek(read, SeekOrigin.Current);
            else output.Write(buffer, 0, read);
        }
        output.SetLength(input.Length);
    }
}
