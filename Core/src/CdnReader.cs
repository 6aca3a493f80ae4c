/*
 * Downloads a text resource over HTTP with a size cap and a 30-second limit per request. The
 * result is returned as strictly decoded UTF-8. A single HttpClient is created per reader and
 * shared by every ReadAsync call until Dispose releases it. ReadAsync throws InvalidDataException
 * when the server answers with anything other than a plain 200 body within the byte limit. Caller
 * cancellation and the timeout both surface as OperationCanceledException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrabeRex.Lite
{
    public sealed class CdnReader:IDisposable
    {
        readonly HttpClient client;
        /// <summary>
        /// Redirects and automatic decompression are turned off, so a redirect status or an encoded
        /// body reaches ReadAsync unchanged and is rejected there.
        /// </summary>
        public CdnReader():this(new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None}) {}
        /// <summary>
        /// The client-wide timeout is infinite because each ReadAsync call applies its own
        /// 30-second limit through a linked token.
        /// </summary>
        public CdnReader(HttpMessageHandler handler) { client=new HttpClient(handler){Timeout=Timeout.InfiniteTimeSpan}; client.DefaultRequestHeaders.UserAgent.ParseAdd("brabeRex-Lite/1.0.1"); }

        public async Task<string> ReadAsync(string url, int maxBytes, CancellationToken token)
        {
            var uri = Rules.Cdn(url, false);
            // The accepted range is 1 to 67,108,864 bytes (64 MiB).
            if (maxBytes < 1 || maxBytes > 64 * 1024 * 1024) throw new ArgumentOutOfRangeException("maxBytes");
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                try {
                    // ResponseHeadersRead returns as soon as the headers arrive. Registering
                    // response.Dispose on the token lets the timeout abort a body read that has
                    // stalled.
                    using (var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                    using (timeout.Token.Register(response.Dispose)) {
                        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentEncoding.Count != 0)
                            throw new InvalidDataException("Unexpected HTTP response: " + ((int)response.StatusCode));
                        // A missing Content-Length is null, so this comparison is false and only
                        // the loop's running check applies.
                        if (response.Content.Headers.ContentLength > maxBytes) throw new InvalidDataException("Response too large");
                        using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new MemoryStream()) {
                            var buffer = new byte[65536]; int count;
                            while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) != 0) {
                                // For example, with maxBytes 100000, 65536 bytes already held plus
                                // a further 65536 gives 131072, which throws before anything is
                                // written. A body of exactly maxBytes is accepted.
                                if (output.Length + count > maxBytes) throw new InvalidDataException("Response too large");
                                output.Write(buffer, 0, count);
                            }
                            timeout.Token.ThrowIfCancellationRequested();
                            // With throwOnInvalid set, invalid UTF-8 throws instead of being
                            // replaced with substitute characters.
                            return new UTF8Encoding(false, true).GetString(output.ToArray());
                        }
                    }
                } catch (Exception) when (timeout.IsCancellationRequested) { throw new OperationCanceledException("Network request cancelled or timed out", timeout.Token); }
            }
        }

        public void Dispose() { client.Dispose(); }
    }
}
