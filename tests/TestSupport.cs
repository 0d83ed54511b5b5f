using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The tests redirect the per-user folders through process-wide variables and share the one
// uninstall key, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SubtitleStudioSetup.Tests;

internal static class TestSupport
{
    // What stubs/StandIn's build lays out: the stand-in program, its downloads and payload.
    public static readonly string StandIns = Path.Combine(FindUp("stubs"), "out");
    public static readonly string Home = NewFolder();

    static TestSupport()
    {
        // Mono's GetFolderPath reads these, so settings, shortcuts and logs stay in a temp home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "roaming"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Home, "Desktop"));
    }

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sss-tests", Guid.NewGuid().ToString("N"))).FullName;

    public static string StandIn(string folder, string name)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.Copy(Path.Combine(StandIns, "payload", "SubtitleStudio.exe"), path, true);
        return path;
    }

    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static string FindUp(string name)
    {
        var folder = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, name))) folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar))!;
        return Path.Combine(folder, name);
    }
}

// Serves a folder's files on loopback, as the download server would.
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackServer(string folder)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var bytes = File.ReadAllBytes(Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/')));
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public void Dispose() => _listener.Close();
}
