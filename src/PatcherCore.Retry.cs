namespace UOPatcher
{
    public sealed partial class PatcherCore
    {
        /// <summary>
        /// Downloads a single file to <paramref name="destPath"/>, trying up to MaxRetries
        /// attempts RetryDelayMs apart, each with the size-based timeout of
        /// <see cref="DownloadWithProgressAsync"/>. Throws the <see cref="PatchDownloadException"/>
        /// of the last attempt; the caller's cancellation ends it at once.
        /// </summary>
        private async Task DownloadWithRetryAsync(string url, string destPath, long expectedSize, CancellationToken ct)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    ClearBlockingAttributes(destPath);
                    await DownloadWithProgressAsync(url, destPath, expectedSize, null, new SpeedTracker(), "", ct).ConfigureAwait(false);
                    return;
                }
                catch (Exception) when (!ct.IsCancellationRequested && attempt < MaxRetries)
                {
                    // Try again after the delay below.
                }
                catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
                {
                    // The last attempt timed out.
                    throw BuildDownloadException(ex, url, null, 0, null);
                }

                await Task.Delay(RetryDelayMs, ct).ConfigureAwait(false);
            }
        }
    }
}
