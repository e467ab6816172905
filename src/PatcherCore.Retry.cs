using System.IO;
using System.Net.Http;

namespace UOPatcher
{
    public sealed partial class PatcherCore
    {
        /// <summary>
        /// Downloads a single file to <paramref name="destPath"/>, trying up to MaxRetries
        /// attempts RetryDelayMs apart, each with a size-based timeout. Throws the
        /// <see cref="PatchDownloadException"/> of the last attempt; the caller's
        /// cancellation ends it at once.
        /// </summary>
        private async Task DownloadWithRetryAsync(string url, string destPath, long expectedSize, CancellationToken ct)
        {
            int timeoutSec = Math.Max(60, (int)(expectedSize / BytesPerSecondFloor) + MinTimeoutSeconds);
            for (int attempt = 1; ; attempt++)
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(timeoutSec));
                CancellationToken dlCt = timeoutCts.Token;

                HttpResponseMessage? response = null;
                long downloaded = 0;
                long? contentLengthForCatch = null;
                try
                {
                    response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, dlCt).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase} - {url}");
                    }
                    contentLengthForCatch = response.Content.Headers.ContentLength;
                    ClearBlockingAttributes(destPath);
                    await using Stream sourceStream = await response.Content.ReadAsStreamAsync(dlCt).ConfigureAwait(false);
                    await using var destStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);

                    var buffer = new byte[81920];
                    int bytesRead;
                    while ((bytesRead = await sourceStream.ReadAsync(buffer, dlCt).ConfigureAwait(false)) > 0)
                    {
                        await destStream.WriteAsync(buffer.AsMemory(0, bytesRead), dlCt).ConfigureAwait(false);
                        downloaded += bytesRead;
                    }
                    return;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested && attempt >= MaxRetries)
                {
                    throw BuildDownloadException(ex, url, response, downloaded, contentLengthForCatch);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // Try again after the delay below.
                }
                finally
                {
                    response?.Dispose();
                }

                await Task.Delay(RetryDelayMs, ct).ConfigureAwait(false);
            }
        }
    }
}
