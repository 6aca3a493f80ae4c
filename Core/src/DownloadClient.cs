/*
 * Downloads archives from the fixed CDN origin and accepts a file only when its length and SHA-256
 * match the expected values. SizeAsync reads the size from a HEAD request. FetchAsync writes into
 * a hash-named ".part" file beside the destination and requests only the bytes still missing. It
 * then checks the hash and moves or replaces the destination, making at most three attempts. Each
 * request gets its own 30-second timer linked to the caller's token.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BrabeRex.Lite
{
    public sealed class DownloadClient : IDisposable
    {
        private readonly HttpClient client;

        /// <summary>
        /// With redirects and decompression off, a 3xx answer fails the status checks, and the
        /// length and encoding headers describe the bytes actually sent.
        /// </summary>
        public DownloadClient()
            : this(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None })
        {
        }

        public DownloadClient(HttpMessageHandler handler)
        {
            client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("brabeRex-Lite/0.2");
        }

        public async Task<long> SizeAsync(Uri url, long limit, CancellationToken token)
        {
            Rules.Cdn(url.AbsoluteUri);
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var request = new HttpRequestMessage(HttpMethod.Head, url))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                {
                    var length = response.Content.Headers.ContentLength;
                    // A redirect, a missing length or a size outside 1..limit all throw.
                    if (response.StatusCode != HttpStatusCode.OK || !length.HasValue || length < 1 || length > limit)
                        throw new InvalidDataException("Invalid archive size");
                    return length.Value;
                }
            }
        }

        public async Task FetchAsync(Uri url, string destination, long size, string hash, CancellationToken token, Action<long> progress = null)
        {
            Rules.Cdn(url.AbsoluteUri);
            if (size < 1 || !Regex.IsMatch(hash, "^[a-f0-9]{64}$"))
                throw new InvalidDataException("Invalid download identity");
            FileInspection.Resolve(Path.GetDirectoryName(destination), Path.GetFileName(destination));
            Directory.CreateDirectory(Path.GetDirectoryName(destination));

            // An existing destination with the expected size and hash counts as done, and no
            // request is sent.
            if (File.Exists(destination) && new FileInfo(destination).Length == size
                && await FileInspection.HashAsync(destination, token, null).ConfigureAwait(false) == hash)
                return;

            // The partial file is named by the hash, so it is only ever resumed for the same
            // expected content; an older partial named after the destination is adopted if no
            // hash-named one exists.
            var partial = Path.Combine(Path.GetDirectoryName(destination), hash + ".part");
            var legacy = destination + "." + hash + ".part";
            if (legacy.Length < 248 && !File.Exists(partial) && File.Exists(legacy))
                File.Move(legacy, partial);
            FileInspection.Resolve(Path.GetDirectoryName(partial), Path.GetFileName(partial));

            for (int attempt = 0; attempt < 3; attempt++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    long offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
                    // A partial file longer than size cannot be a prefix and is discarded; one of
                    // exactly size skips to the hash check.
                    if (offset > size)
                    {
                        File.Delete(partial);
                        offset = 0;
                    }
                    if (offset != size)
                    {
                        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                        using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                        {
                            timeout.CancelAfter(TimeSpan.FromSeconds(30));
                            // For size 1000 and a 400-byte partial this requests bytes 400-999,
                            // and the response must then carry Content-Length 600.
                            request.Headers.Range = new RangeHeaderValue(offset, size - 1);
                            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                            using (timeout.Token.Register(() => response.Dispose()))
                            {
                                var range = response.Content.Headers.ContentRange;
                                // A fresh download accepts a plain 200, while a resume needs 206
                                // with Content-Range exactly offset to size-1 of size; a 200
                                // answer when offset is above 0 is rejected rather than appended.
                                var whole = offset == 0 && response.StatusCode == HttpStatusCode.OK;
                                var resumed = response.StatusCode == HttpStatusCode.PartialContent && range != null && range.Unit == "bytes"
                                    && range.From == offset && range.To == size - 1 && range.Length == size;
                                if (!(whole || resumed) || response.Content.Headers.ContentEncoding.Count != 0
                                    || response.Content.Headers.ContentLength != size - offset)
                                    throw new InvalidDataException("Invalid HTTP range/length/encoding");

                                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                using (var output = new FileStream(partial, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 65536, true))
                                {
                                    output.Position = offset;
                                    var buffer = new byte[65536];
                                    int read;
                                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) != 0)
                                    {
                                        if (output.Position + read > size)
                                            throw new InvalidDataException("Download exceeds signed size");
                                        await output.WriteAsync(buffer, 0, read, timeout.Token).ConfigureAwait(false);
                                        // Rearming the timer after each chunk makes 30 seconds an
                                        // idle limit, not a cap on the whole transfer.
                                        timeout.CancelAfter(TimeSpan.FromSeconds(30));
                                        progress?.Invoke(output.Position);
                                    }
                                    token.ThrowIfCancellationRequested();
                                    output.Flush(true);
                                    if (output.Length != size)
                                        throw new IOException("Truncated download");
                                }
                            }
                        }
                    }

                    // On a mismatch the partial file is deleted, so the next attempt starts again
                    // from byte zero.
                    if (await FileInspection.HashAsync(partial, token, null).ConfigureAwait(false) != hash)
                    {
                        File.Delete(partial);
                        throw new IOException("Download hash mismatch");
                    }
                    token.ThrowIfCancellationRequested();
                    if (File.Exists(destination))
                        File.Replace(partial, destination, null);
                    else
                        File.Move(partial, destination);
                    break;
                }
                catch (Exception exception) when (exception is IOException || exception is HttpRequestException
                    || exception is OperationCanceledException || exception is ObjectDisposedException)
                {
                    // A timer expiry also raises OperationCanceledException and is retried; only
                    // cancellation of the caller's token stops here. The third failure is
                    // rethrown, and earlier ones wait 250 and then 500 milliseconds.
                    token.ThrowIfCancellationRequested();
                    if (attempt == 2)
                        throw;
                    await Task.Delay(250 * (attempt + 1), token).ConfigureAwait(false);
                }
            }
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
