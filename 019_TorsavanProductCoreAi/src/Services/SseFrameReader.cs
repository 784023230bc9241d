using System.Runtime.CompilerServices;

namespace Torsavan.Product.Core.Ai.Services;

/// <summary>
/// Extracts the <c>data:</c> payloads from a Server-Sent-Events stream.  Comment and keep-alive lines
/// (leading <c>:</c>) and other SSE fields are skipped.  A single leading space after <c>data:</c> is
/// stripped, as the SSE spec requires.
/// </summary>
internal static class SseFrameReader {

    public static async IAsyncEnumerable<string> ReadDataFramesAsync(
        Stream stream,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var reader = new StreamReader(stream);
        while (true) {
            cancellationToken.ThrowIfCancellationRequested();
            // A null line means the stream has ended, which finishes the sequence with no error.
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (line is null) {
                yield break;
            }

            // A bare "data" line with no colon does not match and is skipped. Lines are yielded
            // one by one, so multi-line events are not joined.
            if (line.Length == 0 || line[0] == ':' || !line.StartsWith("data:", StringComparison.Ordinal)) {
                continue;
            }

            // Skips the five characters of "data:". An empty payload is still yielded as an empty
            // string.
            var data = line.AsSpan(5);
            if (data.Length > 0 && data[0] == ' ') {
                data = data[1..];
            }

            yield return data.ToString();
        }
    }
}
