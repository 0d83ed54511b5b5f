/*
 * Runs the desktop runtime, AI runtime and model installers against local files: a LoopbackServer
 * serves the Downloads folder, and Hub builds a small sharded model repository that hf.exe copies
 * from the folder named by SUBTITLE_STUDIO_HUB. Each installer gets the shared ProcessRunner, the
 * HttpFileDownloader where it downloads, and Report, which collects every message into _lines so
 * tests can assert on them. Second runs happen after the server is disposed or the hub variable is
 * cleared, so they pass only if nothing is fetched again. One test drives ProcessRunner directly
 * to check cancellation.
 */
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace SubtitleStudioSetup.Tests;

public sealed class RuntimeAndModelTests
{
    /// <summary>
    /// Name of the revision folder under the hub repository; the failure test derives a second
    /// revision by changing its first character, and no folder exists for that one.
    /// </summary>
    private const string Revision = "0123456789abcdef0123456789abcdef01234567";
    private static readonly string Downloads = Path.Combine(TestSupport.StandIns, "www");
    /// <summary>
    /// xUnit builds a new instance for each test, so _lines starts empty and holds only that test's
    /// messages.
    /// </summary>
    private readonly List<string> _lines = [];
    private readonly ProcessRunner _runner = new();
    private readonly HttpFileDownloader _downloader = new();

    [Fact]
    public async Task DesktopRuntimeInstallsFromTheServerAndIsKeptOnTheNextRun()
    {
        var root = TestSupport.NewFolder();
        var contract = Path.Combine(root, "contract.json");
        using (var server = new LoopbackServer(Downloads))
        {
            // The contract's hash is computed from the very file the server will send, so the
            // download passes verification.
            WriteContract(contract, "10.0.11", server.Url, "windowsdesktop-runtime-10.0.11-win-x64.zip", "sha512", SHA512.Create());
            await new DesktopRuntimeInstaller(_runner, _downloader, Report, true).EnsureAsync(root, contract, CancellationToken.None);
        }
        // The .version file under the shared framework folder shows that the archive was unpacked
        // into Runtime/dotnet.
        Assert.True(File.Exists(Path.Combine(root, "Runtime", "dotnet", "shared", "Microsoft.WindowsDesktop.App", "10.0.11", ".version")));
        // The server is gone, so a second download would fail.
        await new DesktopRuntimeInstaller(_runner, _downloader, Report, true).EnsureAsync(root, contract, CancellationToken.None);
        Assert.Contains("Desktop runtime kept: 10.0.11", _lines);
    }

    [Fact]
    public async Task DesktopRuntimeWithTheWrongHashInstallsNothing()
    {
        var root = TestSupport.NewFolder();
        var contract = Path.Combine(root, "contract.json");
        using var server = new LoopbackServer(Downloads);
        WriteContract(contract, "10.0.11", server.Url, "windowsdesktop-runtime-10.0.11-win-x64.zip", "sha512", SHA512.Create());
        // Prepending 00 lengthens the hash by two characters, so it cannot match any digest of the
        // file.
        File.WriteAllText(contract, File.ReadAllText(contract).Replace("\"sha512\": \"", "\"sha512\": \"00"));
        await Assert.ThrowsAsync<InvalidDataException>(() => new DesktopRuntimeInstaller(_runner, _downloader, Report, true).EnsureAsync(root, contract, CancellationToken.None));
        // GetFileSystemEntries throws if Runtime is absent, so this requires the folder to exist
        // and be empty: no half-unpacked runtime is left behind.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "Runtime")));
    }

    [Fact]
    public async Task AiRuntimeInstallsThePinnedPackagesAndIsKeptOnTheNextRun()
    {
        var root = TestSupport.NewFolder();
        var requirements = Path.Combine(root, "Backend", "requirements.txt");
        // The payload's own requirements are used; when they pin the hub package, the pip run
        // copies hf.exe beside python, which the assertions below check.
        TestSupport.Write(requirements, File.ReadAllText(Path.Combine(TestSupport.StandIns, "payload", "Backend", "requirements.txt")));
        var installer = new RuntimeInstaller(_runner, _downloader, Report, true);
        using (var server = new LoopbackServer(Downloads))
        {
            WriteContract(Path.Combine(root, "Backend", "python-runtime.json"), "3.12.10", server.Url, "python-3.12.10-amd64.zip", "sha256", SHA256.Create());
            await installer.EnsureAsync(root, requirements, CancellationToken.None);
        }
        Assert.True(InstallerEngine.HasPinnedAiRuntimeManifest(root));
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(installer.RuntimePython(root))!, "hf.exe")));
        await installer.EnsureAsync(root, requirements, CancellationToken.None);
        Assert.Contains("AI runtime kept", _lines);
    }

    [Fact]
    public async Task CancellationKillsTheChildAndThrows()
    {
        using var cancellation = new CancellationTokenSource();
        var pid = new TaskCompletionSource<int>();
        // The shell prints its own pid and exec then replaces it with sleep under the same pid, so
        // the first output line names the process that must die. This test needs /bin/sh.
        var run = _runner.RunAsync("/bin/sh", ["-c", "echo $$; exec sleep 60"], Path.GetTempPath(), null, line => pid.TrySetResult(int.Parse(line)), cancellation.Token);
        var child = System.Diagnostics.Process.GetProcessById(await pid.Task);
        cancellation.Cancel();
        // Cancelling must kill the child within five seconds, long before its 60 second sleep
        // would end.
        Assert.True(child.WaitForExit(5000));
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
    }

    [Fact]
    public async Task ModelPackageIsDownloadedValidatedPromotedAndKept()
    {
        // A second shard of 20 bytes matches the size the package expects, so validation passes.
        var (root, python, package) = Hub(secondShardBytes: 20);
        await new ModelInstaller(_runner, Report, true).EnsurePackageAsync(root, python, package, 65, 92, CancellationToken.None);
        var folder = Path.Combine(root, "Models", "Qwen", "Tiny");
        Assert.True(File.Exists(Path.Combine(folder, "subtitle-studio-model.json")));
        Assert.True(ModelInstaller.ValidateModel(folder, package, out _));
        // With the hub variable cleared, hf download prints an error and exits with 2, so the
        // second call succeeds only by finding the validated folder.
        Environment.SetEnvironmentVariable("SUBTITLE_STUDIO_HUB", null);
        await new ModelInstaller(_runner, Report, true).EnsurePackageAsync(root, python, package, 65, 92, CancellationToken.None);
        Assert.Contains("Model already installed: Tiny", _lines);
    }

    [Fact]
    public async Task ModelFailuresGiveTheReasonAndKeepThePartialDownload()
    {
        var (root, python, package) = Hub(secondShardBytes: 21);
        // 21 bytes against the expected 20 makes size validation fail after the download.
        var wrongSize = await Assert.ThrowsAsync<InvalidDataException>(() => new ModelInstaller(_runner, Report, true).EnsurePackageAsync(root, python, package, 65, 92, CancellationToken.None));
        Assert.Contains("model-00002-of-00002.safetensors has the wrong size", wrongSize.Message);

        // Changing the first character gives a revision with no hub folder, so hf exits with code
        // 2.
        var missing = package with { Revision = "f" + Revision[1..] };
        var partial = Path.Combine(root, "Models", "Qwen", ".downloads", "Tiny-f12345678901", "partial.bin");
        // This file under the .downloads folder must still exist after the failed run.
        TestSupport.Write(partial, "resume me");
        var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => new ModelInstaller(_runner, Report, true).EnsurePackageAsync(root, python, missing, 65, 92, CancellationToken.None));
        Assert.Contains("exited with code 2", failed.Message);
        Assert.True(File.Exists(partial));
    }

    // A tiny sharded package of the test's own in a hub folder that the stand-in hf.exe reads.
    private static (string Root, string Python, ModelPackage Package) Hub(int secondShardBytes)
    {
        var root = TestSupport.NewFolder();
        var source = Path.Combine(root, "hub", "test", "tiny", Revision);
        TestSupport.Write(Path.Combine(source, "config.json"), "{ \"architectures\": [\"Tiny\"], \"hidden_size\": 8, \"note\": \"" + new string('x', 80) + "\" }");
        TestSupport.Write(Path.Combine(source, "model-00001-of-00002.safetensors"), new string('a', 10));
        // Written as ASCII text, each character is one byte, so secondShardBytes is the shard's
        // file size.
        TestSupport.Write(Path.Combine(source, "model-00002-of-00002.safetensors"), new string('b', secondShardBytes));
        TestSupport.Write(Path.Combine(source, "model.safetensors.index.json"), """{ "weight_map": { "a": "model-00001-of-00002.safetensors", "b": "model-00002-of-00002.safetensors" } }""");
        Environment.SetEnvironmentVariable("SUBTITLE_STUDIO_HUB", Path.Combine(root, "hub"));
        var scripts = Path.Combine(root, "Runtime", "qwen-env", "Scripts");
        // Only hf.exe is placed in Scripts; the python.exe path returned below is never created.
        TestSupport.StandIn(scripts, "hf.exe");
        // Expected sizes are 10 and 20 bytes, so a second shard of any other length fails
        // validation.
        var package = new ModelPackage("Tiny", "test/tiny", Revision, new Dictionary<string, long> { ["model-00001-of-00002.safetensors"] = 10, ["model-00002-of-00002.safetensors"] = 20 });
        return (root, Path.Combine(scripts, "python.exe"), package);
    }

    private static void WriteContract(string path, string version, string url, string file, string hashName, HashAlgorithm hash)
    {
        // WriteContract disposes the hash algorithm it is given; the digest is written as
        // uppercase hex without dashes.
        using (hash)
        using (var stream = File.OpenRead(Path.Combine(Downloads, file)))
            TestSupport.Write(path, $$"""{ "version": "{{version}}", "url": "{{url}}{{file}}", "{{hashName}}": "{{BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "")}}" }""");
    }

    private void Report(int percent, string status, string? line)
    {
        // The lock serializes concurrent Report calls; the log line is kept when given, otherwise
        // the status, so assertions can match either.
        lock (_lines) _lines.Add(line ?? status);
    }
}
