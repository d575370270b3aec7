/*
 * Downloads one release file with retries, resuming from the length already on disk through an
 * HTTP Range request. RunAsync retries OnceAsync recursively, waiting through Backoff between
 * tries. OnceAsync skips the request when the file is already complete, starts over when the
 * server ignores the range, and streams chunks under a stall deadline that restarts per read. The
 * byte count is checked against expectedBytes both while streaming and at the end.
 */
using System.Net;
using System.Net.Http.Headers;

namespace GarleZa.Persistence;

/// <remarks>
/// One attempt resumes wherever the file already stops.
/// The file length stands in for a recorded offset.
/// Every attempt compares the length to the expected size.
/// </remarks>
public sealed class DesktopUpdateDownload
{
    private readonly System.Net.Http.HttpClient _http;

    public Action<string>? Log { get; init; }
    public int Attempts { get; init; } = 4;
    public TimeSpan Stall { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// With the default 4 attempts, failures wait 2, 4 and then 6 seconds, and the fourth failure
    /// propagates.
    /// </summary>
    public Func<int, CancellationToken, Task> Backoff { get; init; }
        = (attempt, token) => Task.Delay(TimeSpan.FromSeconds(2 * attempt), token);

    public DesktopUpdateDownload(System.Net.Http.HttpClient http) => _http = http;

    public Task RunAsync(string url, string file, long expectedBytes, Action<long> progress,
        CancellationToken token)
    {
        return Attempt(Attempts);

        async Task Attempt(int remaining)
        {
            try
            {
                await OnceAsync(url, file, expectedBytes, progress, token).ConfigureAwait(false);
            }
            catch (Exception e) when (remaining > 1 && e is IOException or HttpRequestException
                or TaskCanceledException or OperationCanceledException or InvalidDataException)
            {
                Log?.Invoke($"Update download: attempt failed: {e}.");
                // If the caller's token is already cancelled, this delay throws at once and ends
                // the retries.
                await Backoff(Attempts - remaining + 1, token).ConfigureAwait(false);
                await Attempt(remaining - 1).ConfigureAwait(false);
            }
        }
    }

    private async Task OnceAsync(string url, string file, long expectedBytes,
        Action<long> progress, CancellationToken token)
    {
        // The file length acts as the resume offset. A file longer than expected cannot be resumed
        // and is deleted.
        long have = File.Exists(file) ? new FileInfo(file).Length : 0;
        if (have > expectedBytes)
        {
            File.Delete(file);
            have = 0;
        }
        // A complete file needs no request. An expected size of 0 still goes to the server.
        if (have == expectedBytes && have > 0)
        {
            progress(have);
            return;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (have > 0)
            request.Headers.Range = new RangeHeaderValue(have, null);

        using var stall = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The deadline also covers waiting for the response headers.
        stall.CancelAfter(Stall);
        using HttpResponseMessage response = await _http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // A plain 200 reply carries the whole file, so counting restarts and FileMode.Create
        // truncates the old bytes.
        bool resumed = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (!resumed)
            have = 0;

        progress(have);
        await using Stream body = await response.Content.ReadAsStreamAsync(stall.Token)
            .ConfigureAwait(false);
        await using FileStream output = new(file, resumed ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);

        byte[] buffer = new byte[64 * 1024];
        while (true)
        {
            // A connection that stops sending keeps a bare awaited read
            // pending forever. Every chunk runs under its own deadline, so a
            // moving download never trips it.
            stall.CancelAfter(Stall);
            int n = await body.ReadAsync(buffer, stall.Token).ConfigureAwait(false);
            if (n == 0)
                break;
            have += n;
            // Throws before writing, so the file never holds more than expectedBytes. The retry
            // then deletes the partial file as too long only if it exceeds the size, which this
            // check prevents.
            if (have > expectedBytes)
                throw new InvalidDataException("The download is larger than the published release.");
            await output.WriteAsync(buffer.AsMemory(0, n), stall.Token).ConfigureAwait(false);
            progress(have);
        }
        // A stream that closes short throws. The next attempt resumes from the bytes already
        // written.
        if (have != expectedBytes)
            throw new IOException("The download ended early.");
    }
}
