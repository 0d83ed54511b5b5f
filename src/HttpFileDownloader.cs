using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace SubtitleStudioSetup;

internal sealed class HttpFileDownloader : IDisposable
{
    // Runtime zips are large, so the whole download has no time limit; cancellation ends it.
    private readonly HttpClient _client = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// The expected hash is SHA-512 when it has 128 hex digits and SHA-256 otherwise. The file
    /// reaches destination only after its hash matched.
    /// </summary>
    public async Task DownloadAsync(string url, string destination, string expectedHash, Action<long> onBytes, CancellationToken cancellationToken)
    {
        var temporary = destination + ".download";
        try
        {
            using (var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var target = File.Create(temporary);
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                    onBytes(total += read);
                }
            }
            using (HashAlgorithm hasher = expectedHash.Length == 128 ? SHA512.Create() : SHA256.Create())
            using (var stream = File.OpenRead(temporary))
            {
                if (!Convert.ToHexString(hasher.ComputeHash(stream)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Downloaded file failed hash verification: " + url);
            }
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { /* Left beside the destination; the next download overwrites it. */ }
        }
    }

    public void Dispose() => _client.Dispose();
}
