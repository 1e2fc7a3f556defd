using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PrivoTra;

/// <summary>Reads a downloaded cover body, refusing bodies larger than the given limit.</summary>
internal static class CoverContentReader
{
    public static async Task<byte[]> ReadAsync(HttpContent content, CancellationToken cancellationToken, long maxBytes)
    {
        // A missing Content-Length is null, so this comparison is false and only the read loop
        // enforces the limit.
        if (content.Headers.ContentLength > maxBytes)
        {
            throw new InvalidDataException($"Cover larger than {maxBytes} bytes.");
        }

        await using var stream = await content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken)) > 0)
        {
            // Checked before writing, so a body of exactly maxBytes is accepted and nothing beyond
            // it is buffered.
            if (buffer.Length + read > maxBytes)
            {
                throw new InvalidDataException($"Cover larger than {maxBytes} bytes.");
            }
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
}
