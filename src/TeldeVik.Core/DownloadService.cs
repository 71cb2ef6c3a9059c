/*
 * Streams a URL to a temporary file beside the destination and checks its size and SHA-256 when
 * the caller gives them. Only then does it move the file over the destination. The finally block
 * deletes any leftover temporary file, so a failed or cancelled download leaves none behind, and
 * an earlier file at the destination stays until a verified one replaces it.
 */
using System.Security.Cryptography;

namespace TeldeVik.Core;

public sealed class DownloadService
{
    private static readonly HttpClient Http = new();

    public async Task DownloadAndVerifyAsync(
        string url,
        string destination,
        string? sha256,
        long? bytes,
        string item,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        var temporary = destination + ".download";
        try
        {
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                // The progress total is the expected size, else Content-Length, else 0 when
                // neither is known.
                var total = bytes ?? response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var target = File.Create(temporary);
                var buffer = new byte[81920];
                long completed = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    completed += read;
                    progress?.Report(new DownloadProgress(item, completed, total));
                }
            }
            // Both streams close at the end of the using block, so the length and hash below read
            // the complete file.
            if (bytes is not null && new FileInfo(temporary).Length != bytes.Value)
                throw new InvalidDataException($"O tamanho do download {item} nao confere.");
            // Sha256Async yields lowercase hex and the comparison ignores case, so an uppercase
            // hash in a manifest still matches.
            if (sha256 is not null && !(await Sha256Async(temporary, cancellationToken)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"A verificacao SHA-256 do download {item} falhou.");
            File.Move(temporary, destination, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static async Task<string> Sha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
    }
}
