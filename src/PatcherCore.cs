/*
 * Brings a local directory tree in line with a remote manifest over HTTP. PatchComponentAsync
 * fetches the component's manifest, and ComputeDiffAsync compares local files by size and SHA-256,
 * using a persisted hash cache, to list files to download and files to delete. The diff is then
 * applied in one of two ways: ApplyPatchAsync downloads files one by one with up to six running at
 * once, or ApplyPatchFromZipAsync downloads the component ZIP, verifies it, and extracts only the
 * entries it needs. Every relative path goes through ResolveLocalPath, and protected paths that
 * already exist locally are neither overwritten nor deleted. Network failures are wrapped in
 * PatchDownloadException, while cancellation passes through unchanged.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace UOPatcher
{
    /// <summary>
    /// HTTP-based patcher core. Downloads a manifest from a URL, computes the diff
    /// against local files, and downloads only changed/new files.
    /// </summary>
    public sealed partial class PatcherCore : IDisposable
    {
        /// <summary>
        /// One client is shared by the manifest, per-file and ZIP requests for the life of the
        /// instance. Dispose releases it, so the instance cannot be used after that.
        /// </summary>
        private readonly HttpClient _http;

        private const int MaxRetries = 3;
        private const int RetryDelayMs = 2000;
        /// <summary>
        /// Sets the size of the semaphore in ApplyPatchAsync, which caps how many file downloads
        /// run at the same moment.
        /// </summary>
        private const int MaxParallelDownloads = 6;
        /// <summary>
        /// DownloadWithProgressAsync gives a download size / BytesPerSecondFloor +
        /// MinTimeoutSeconds seconds, and never less than 60.
        /// </summary>
        private const int MinTimeoutSeconds = 30;
        private const int BytesPerSecondFloor = 50_000; // assume 50 KB/s worst case for large file timeout calculation

        // Rolling-window bytes/sec tracker. Keeps only samples from the last ~5 s so
        // the reported speed reflects current connection throughput, not an average
        // that includes all past files.
        private sealed class SpeedTracker
        {
            /// <summary>
            /// The span is measured in TimeSpan ticks (100 ns each), so 5 seconds is 50,000,000
            /// ticks.
            /// </summary>
            private const long WindowTicks = TimeSpan.TicksPerSecond * 5;
            /// <summary>
            /// Samples are queued oldest first, and _windowTotal always holds the sum of Bytes over
            /// the samples still in the queue.
            /// </summary>
            private readonly Queue<(long Tick, long Bytes)> _samples = new();
            private long _windowTotal;

            public double BytesPerSecond { get; private set; }

            public void RecordBytes(long bytes)
            {
                // TickCount64 is a monotonic millisecond count. It is converted to TimeSpan ticks
                // so it can be compared with WindowTicks, and changes to the wall clock do not
                // affect it.
                long now = Environment.TickCount64 * TimeSpan.TicksPerMillisecond;
                _samples.Enqueue((now, bytes));
                _windowTotal += bytes;

                // Evicts samples older than five seconds and subtracts their bytes, so the running
                // total covers only the window.
                long cutoff = now - WindowTicks;
                while (_samples.Count > 0 && _samples.Peek().Tick < cutoff)
                    _windowTotal -= _samples.Dequeue().Bytes;

                // One sample has no time span to divide by, so the speed shows 0 until a second
                // sample arrives.
                if (_samples.Count < 2) { BytesPerSecond = 0; return; }
                // Rate is all bytes in the window divided by the time since the oldest sample.
                // With 100 KB at t=0 and 100 KB at t=2 s, the result is 200 KB / 2 s = 100 KB/s.
                double elapsed = (now - _samples.Peek().Tick) / (double)TimeSpan.TicksPerSecond;
                // Two samples in the same millisecond give an elapsed time of zero, so the speed
                // reports 0 instead of dividing by zero.
                BytesPerSecond = elapsed > 0 ? _windowTotal / elapsed : 0;
            }
        }

        // Protected prefix folders (never deleted or overwritten)
        private static readonly string[] ProtectedPrefixes = new[]
        {
            "Data/Profiles/",
            "Data/Client/",
            "Data/Plugins/Assistant/Profiles/",
            "Data/Plugins/Assistant/Scripts/",
            "Data/Plugins/Assistant/Macros/",
            "Data/Plugins/Assistant/Backups/",
            "Logs/"
        };

        // Protected individual filenames (never deleted or overwritten)
        private static readonly HashSet<string> ProtectedFiles = new(StringComparer.OrdinalIgnoreCase)
        {
            "settings.json", "accounts.json", ".patcher-cache.json"
        };

        // Patcher-internal state files. Always protected locally (never deleted)
        // and skipped when computing the diff.
        private static readonly HashSet<string> PatcherStateFiles = new(StringComparer.OrdinalIgnoreCase)
        {
            ".patcher-cache.json", ".patcher-cache.json.tmp"
        };

        /// <summary>
        /// Matches manifest JSON property names regardless of case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        public PatcherCore()
        {
            // This ten-minute limit applies to every request. DownloadWithProgressAsync also links
            // in its own timeout based on file size.
            _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        }

        /// <summary>Current HTTP request timeout applied to catalog/manifest/file fetches.</summary>
        public TimeSpan HttpTimeout => _http.Timeout;

        // ------------------------------------------------------------------ //
        //  Public API                                                           //
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Downloads and parses the remote manifest JSON from the given URL.
        /// manifestUrl should be the full URL to patch-manifest.json.
        /// </summary>
        public async Task<PatchManifest> GetRemoteManifestAsync(string manifestUrl, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(manifestUrl);
            // These are declared outside the try so the catch block can hand them to
            // BuildDownloadException.
            HttpResponseMessage? response = null;
            long bytesRead = 0;
            long? contentLength = null;
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed into the deserializer instead of being buffered first.
                response = await _http.GetAsync(manifestUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // This is thrown inside the try, so the catch below wraps it into a
                    // PatchDownloadException that keeps the status and headers.
                    throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase} - {manifestUrl}");
                }
                contentLength = response.Content.Headers.ContentLength;
                await using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // A manifest body that is the JSON literal null becomes an
                // InvalidOperationException, which is also wrapped by the catch.
                return await JsonSerializer.DeserializeAsync<PatchManifest>(stream, JsonOptions, ct).ConfigureAwait(false)
                       ?? throw new InvalidOperationException("Manifest deserialized to null");
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not PatchDownloadException)
            {
                // Only errors that are neither cancellations nor already-wrapped download errors
                // get here, for example HTTP, IO or JSON failures. They are rethrown with the
                // request's response details attached.
                throw BuildDownloadException(ex, manifestUrl, response, bytesRead, contentLength);
            }
            finally
            {
                // Disposal waits until the stream has been fully deserialized. It also runs when
                // the request fails after a response was received.
                response?.Dispose();
            }
        }

        /// <summary>
        /// Builds the diff between a remote manifest and local files.
        /// Hash computation runs on up to four files in parallel.
        /// Protected paths (settings.json, Profiles/, Client/) are ignored.
        /// </summary>
        public async Task<PatchDiff> ComputeDiffAsync(PatchManifest remoteManifest, string localRootDir,
            IProgress<PatchProgress>? progress = null, CancellationToken ct = default, IReadOnlyList<string>? excludeDirs = null,
            string componentLabel = "")
        {
            ArgumentNullException.ThrowIfNull(remoteManifest);
            ArgumentNullException.ThrowIfNull(localRootDir);

            // Creating the root first means enumeration and the hash cache always work against an
            // existing directory, even on a first install.
            Directory.CreateDirectory(localRootDir);

            // A concurrent bag is used because up to four hashing workers add to it at the same
            // time.
            var toDownloadBag = new ConcurrentBag<PatchFileEntry>();
            // Starts as every local file. The loop removes each path the manifest covers, and
            // whatever is left becomes a deletion candidate.
            var localFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Normalize exclude dirs to forward-slash prefixes
            var excludes = (excludeDirs ?? []).Select(d => d.Replace('\\', '/').TrimEnd('/') + "/").ToList();

            // enumerate all local files once
            if (Directory.Exists(localRootDir))
            {
                // Walks the whole tree once, up front, so the parallel loop never has to touch the
                // directory listing.
                foreach (string fullPath in Directory.EnumerateFiles(localRootDir, "*", SearchOption.AllDirectories))
                {
                    // Uses forward slashes so paths match manifest paths and exclude prefixes. An
                    // exclude of "Cache\" becomes "Cache/", which skips "Cache/a.bin" but not
                    // "CacheOld/a.bin".
                    string relative = Path.GetRelativePath(localRootDir, fullPath).Replace('\\', '/');
                    // Skip files in excluded directories
                    if (excludes.Any(p => relative.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    localFiles.Add(relative);
                }
            }

            // Load cache: path → "size:lastWriteTicks:hash". Lets us skip hashing
            // unchanged files (~90% of files in a typical re-patch run).
            var hashCache = HashCache.Load(localRootDir);

            // Kept so that, after the loop, cache entries for paths dropped from the manifest can
            // be pruned.
            var manifestPaths = new HashSet<string>(remoteManifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);

            int total = remoteManifest.Files.Count;
            int checkedCount = 0;
            // Shared by all workers and updated only with Interlocked, so progress reports from
            // parallel iterations are throttled together.
            long lastProgressTicks = 0; // throttle: only report every ~200ms (Environment.TickCount64 accuracy is ~15ms on Windows, unreliable below 100ms)
            var localFilesLock = new object(); // HashSet<string> is not thread-safe; serialize localFiles.Remove()

            // Up to four manifest entries are checked at once. pct is the per-iteration token,
            // which is cancelled when ct is.
            await Parallel.ForEachAsync(remoteManifest.Files, new ParallelOptions
            {
                MaxDegreeOfParallelism = 4,
                CancellationToken = ct
            }, async (remoteFile, pct) =>
            {
                // Resolving first means a manifest path that escapes the root throws
                // InvalidDataException and aborts the whole diff before anything is written.
                string localPath = ResolveLocalPath(localRootDir, remoteFile.Path);

                // A state file listed in the manifest is never downloaded. Removing it from
                // localFiles also keeps it off the deletion list.
                if (IsPatcherStateFile(remoteFile.Path))
                {
                    // State files are never downloaded as part of the diff; just mark as checked.
                    lock (localFilesLock) localFiles.Remove(remoteFile.Path);
                    Interlocked.Increment(ref checkedCount);
                    return;
                }

                if (File.Exists(localPath))
                {
                    var localInfo = new FileInfo(localPath);
                    // An existing protected file is left as it is, without a size or hash check,
                    // so local edits survive. A protected file that is missing goes to the else
                    // branch and is downloaded.
                    if (!IsProtectedFile(remoteFile.Path))
                    {
                        // A different size proves the file changed without hashing it. Its cache
                        // entry is dropped because it no longer describes a good copy.
                        if (localInfo.Length != remoteFile.Size)
                        {
                            toDownloadBag.Add(remoteFile);
                            hashCache.Remove(remoteFile.Path);
                        }
                        else
                        {
                            // Returns the stored hash only when the cache entry still matches this
                            // file's current FileInfo. Otherwise the file is read and hashed in
                            // full.
                            string? cachedHash = hashCache.TryGetValidHash(remoteFile.Path, localInfo);
                            string localHash = cachedHash
                                ?? await ComputeFileHashAsync(localPath, pct).ConfigureAwait(false);

                            // Only freshly computed hashes are stored, so a cache hit costs no
                            // write.
                            if (cachedHash is null)
                                hashCache.Set(remoteFile.Path, localInfo, localHash);

                            // The comparison ignores case because ComputeFileHashAsync returns
                            // lowercase hex and the manifest hash may use either case.
                            if (!string.Equals(localHash, remoteFile.Hash, StringComparison.OrdinalIgnoreCase))
                                toDownloadBag.Add(remoteFile);
                        }
                    }

                    // Every file the manifest covers leaves the deletion candidates, protected or
                    // not. The lock is needed because HashSet is not thread-safe.
                    lock (localFilesLock) localFiles.Remove(remoteFile.Path);
                }
                else
                {
                    // A file that is missing locally is always downloaded, and any stale cache
                    // entry for it is removed.
                    toDownloadBag.Add(remoteFile);
                    hashCache.Remove(remoteFile.Path);
                }

                // Reports at most every 200 ms, plus once when the last file is counted.
                int done = Interlocked.Increment(ref checkedCount);
                long nowTicks = Environment.TickCount64;
                long last = Interlocked.Read(ref lastProgressTicks);
                if (nowTicks - last >= 200 || done == total)
                {
                    // Among workers that read the same `last`, only the one whose compare-exchange
                    // succeeds reports. If two read 1000 at 1250 ms, the first sets 1250 and
                    // reports, and the second sees 1250 instead of 1000 and skips.
                    if (Interlocked.CompareExchange(ref lastProgressTicks, nowTicks, last) == last)
                        progress?.Report(new PatchProgress { ComponentLabel = componentLabel, Status = "Checking files...", CurrentFile = remoteFile.Path, FilesCompleted = done, TotalFiles = total });
                }
            }).ConfigureAwait(false);

            // Drop cache entries for files that are no longer in the manifest.
            hashCache.RetainOnly(manifestPaths);
            // Saves the pruned cache so the next run can skip hashing files that have not changed.
            hashCache.Save();

            // files we have extra locally — delete, unless protected or a patcher state file
            // (`localFiles` is safe to enumerate here — the parallel loop above mutated it only under localFilesLock)
            var toDelete = localFiles.Where(f => !IsProtectedFile(f) && !IsPatcherStateFile(f)).ToList();

            // The download list is rebuilt in manifest order because the bag's order depends on
            // which worker finished first.
            var downloadSet = new HashSet<string>(toDownloadBag.Select(e => e.Path), StringComparer.OrdinalIgnoreCase);
            var toDownload = remoteManifest.Files.Where(f => downloadSet.Contains(f.Path)).ToList();

            return new PatchDiff { ToDownload = toDownload, ToDelete = toDelete };
        }

        /// <summary>
        /// Applies a computed diff: downloads all changed/new files then deletes
        /// any local files that are not in the remote manifest.
        /// Always local — Data/Profiles/, Data/Client/, settings.json are never touched.
        /// Uses SemaphoreSlim to limit parallel downloads to MaxParallelDownloads (6).
        /// </summary>
        public async Task ApplyPatchAsync(
            PatchDiff diff,
            string baseFileUrl,
            string localRootDir,
            IProgress<PatchProgress>? progress = null,
            CancellationToken ct = default,
            string componentLabel = "")
        {
            ArgumentNullException.ThrowIfNull(diff);
            ArgumentNullException.ThrowIfNull(baseFileUrl);
            ArgumentNullException.ThrowIfNull(localRootDir);

            int completed = 0;
            // Downloads and deletions share one counter, so a single FilesCompleted bar covers the
            // whole apply.
            int total = diff.ToDownload.Count + diff.ToDelete.Count;
            long bytesDownloaded = 0;
            long totalBytes = diff.TotalDownloadSize;
            var speedTracker = new SpeedTracker();
            // Completion callbacks run on several tasks at once, and SpeedTracker's queue and the
            // counters have no synchronization of their own, so all updates and reads happen under
            // this lock.
            var progressLock = new object(); // serializes BytesDownloaded/TotalBytes/speed reads

            // The semaphore lives until both the downloads and the cleanup below have finished.
            using (var semaphore = new SemaphoreSlim(MaxParallelDownloads))
            {
                // A task is created for every file straight away, and each one waits on the
                // semaphore, so only six are past the wait at any moment.
                await Task.WhenAll(diff.ToDownload.Select(async file =>
                {
                    // The wait sits outside the try, so a wait that is cancelled does not release
                    // a slot it never acquired.
                    await semaphore.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        // Checks again after getting a slot, because cancellation may have arrived
                        // while the task was queued.
                        ct.ThrowIfCancellationRequested();

                        string localPath = ResolveLocalPath(localRootDir, file.Path);
                        string? localDir = Path.GetDirectoryName(localPath);
                        if (!string.IsNullOrEmpty(localDir))
                            Directory.CreateDirectory(localDir);

                        // Builds the file URL by appending the manifest path to the base with
                        // exactly one slash. "base/Client/" and "Data/a.mul" give
                        // "base/Client/Data/a.mul".
                        string fileUrl = baseFileUrl.TrimEnd('/') + "/" + file.Path;
                        await DownloadWithRetryAsync(fileUrl, localPath, file.Size, ct).ConfigureAwait(false);

                        lock (progressLock)
                        {
                            // Progress counts the manifest size of each finished file, and the
                            // speed tracker gets one sample per file, so speed updates in
                            // whole-file steps.
                            bytesDownloaded += file.Size;
                            speedTracker.RecordBytes(file.Size);
                            completed++;
                            progress?.Report(new PatchProgress
                            {
                                ComponentLabel = componentLabel,
                                Status = "Downloading updates...",
                                CurrentFile = file.Path,
                                FilesCompleted = completed,
                                TotalFiles = total,
                                BytesDownloaded = bytesDownloaded,
                                TotalBytes = totalBytes,
                                DownloadSpeedBytesPerSec = speedTracker.BytesPerSecond
                            });
                        }
                    }
                    finally
                    {
                        // Releasing in finally means a failed download frees its slot.
                        // Task.WhenAll then rethrows after every task has ended.
                        semaphore.Release();
                    }
                })).ConfigureAwait(false);

                // delete stale local files
                foreach (string relativePath in diff.ToDelete)
                {
                    // Deletions run only after every download has succeeded, so a failed download
                    // leaves the stale files in place.
                    ct.ThrowIfCancellationRequested();

                    string fullPath = ResolveLocalPath(localRootDir, relativePath);
                    // A file that is already gone still counts as completed.
                    if (File.Exists(fullPath))
                        File.Delete(fullPath);

                    // No lock is needed here because all download tasks have finished.
                    completed++;
                    progress?.Report(new PatchProgress { ComponentLabel = componentLabel, Status = "Cleaning up...", CurrentFile = relativePath, FilesCompleted = completed, TotalFiles = total, BytesDownloaded = bytesDownloaded, TotalBytes = totalBytes });
                }

                // Removes directories left empty by the deletions.
                RemoveEmptyDirectories(localRootDir);
            }
        }

        /// <summary>
        /// Full "Smart Patch" pipeline for a single component.
        /// 1. Downloads the remote manifest from {baseUrl}/{component}/patch-manifest.json
        /// 2. Verifies local files via SHA256
        /// 3. Downloads changed/new files to {localSubDir ?? root}/{fileRelativePath}
        /// </summary>
        /// <param name="component">Component to patch</param>
        /// <param name="patchBaseUrl">Base URL of the patch server</param>
        /// <param name="clientDir">Local client directory</param>
        /// <param name="progress">Optional progress reporter</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>true if any files were patched, false if already up to date</returns>
        public async Task<bool> PatchComponentAsync(
            PatchComponent component,
            string patchBaseUrl,
            string clientDir,
            IProgress<PatchProgress>? progress = null,
            CancellationToken ct = default)
        {
            // The component's files live under base/{component.Name}, with the manifest at
            // base/{component.Name}/patch-manifest.json.
            string baseUrl = patchBaseUrl.TrimEnd('/') + "/" + component.Name;
            string manifestUrl = baseUrl + "/patch-manifest.json";
            // Without a LocalSubDir the component patches clientDir directly. Otherwise the
            // forward slashes in the subdirectory become platform separators.
            string localDir = string.IsNullOrEmpty(component.LocalSubDir)
                ? clientDir
                : Path.Combine(clientDir, component.LocalSubDir.Replace('/', Path.DirectorySeparatorChar));

            progress?.Report(new PatchProgress { ComponentLabel = component.Label, Status = $"Checking {component.Label}..." });

            PatchManifest remoteManifest = await GetRemoteManifestAsync(manifestUrl, ct).ConfigureAwait(false);
            // An empty manifest returns before any diff, so no local files are deleted in that
            // case.
            if (remoteManifest is null || remoteManifest.Files.Count == 0)
                return false;

            // Excludes are passed only when the component lists some.
            PatchDiff diff = await ComputeDiffAsync(remoteManifest, localDir, progress, ct,
                excludeDirs: component.ExcludeDirs.Count > 0 ? component.ExcludeDirs : null, component.Label).ConfigureAwait(false);

            if (diff.IsUpToDate)
            {
                // Reports 1 of 1 so progress bars show complete.
                progress?.Report(new PatchProgress
                {
                    ComponentLabel = component.Label,
                    Status = $"{component.Label}: Up to date!",
                    FilesCompleted = 1,
                    TotalFiles = 1
                });
                return false;
            }

            // Smart download: if ZIP exists and many manifest files changed, download ZIP + extract
            // Otherwise fall back to individual file-by-file download
            if (remoteManifest.HasZip && diff.ToDownload.Count > 3)
            {
                // The ZIP route is used only when the manifest offers a ZIP and more than three
                // files changed. Four changed files use the ZIP, and three download one by one.
                // The ZIP name is relative to the component's base URL.
                string zipUrl = baseUrl + "/" + remoteManifest.ZipFile;
                await ApplyPatchFromZipAsync(zipUrl, remoteManifest, diff, localDir, progress, ct, component.Label).ConfigureAwait(false);
            }
            else
            {
                await ApplyPatchAsync(diff, baseUrl, localDir, progress, ct, component.Label).ConfigureAwait(false);
            }

            // Either apply path has finished without throwing, so files were patched.
            return true;
        }

        /// <summary>
        /// Downloads the component ZIP, extracts only files needed per the diff,
        /// and deletes stale files. Much faster than file-by-file over HTTP.
        /// </summary>
        private async Task ApplyPatchFromZipAsync(
            string zipUrl,
            PatchManifest manifest,
            PatchDiff diff,
            string localRootDir,
            IProgress<PatchProgress>? progress = null,
            CancellationToken ct = default,
            string componentLabel = "")
        {
            // Build set of files we need from the ZIP
            var neededFiles = new HashSet<string>(diff.ToDownload.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            // Deletions are included in the total so the counter matches ApplyPatchAsync.
            int total = diff.ToDownload.Count + diff.ToDelete.Count;
            int completed = 0;
            // A separate tracker is used because speed here is measured per network chunk, not per
            // finished file.
            var speedTracker = new SpeedTracker();

            progress?.Report(new PatchProgress
            {
                ComponentLabel = componentLabel,
                Status = "Downloading update package...",
                TotalFiles = total,
                TotalBytes = manifest.ZipSize
            });

            // Download ZIP to temp file
            string tempZip = Path.Combine(Path.GetTempPath(), $"patch-{manifest.Component}-{Guid.NewGuid():N}.zip");
            // The finally below removes the temporary ZIP on success, failure and cancellation
            // alike.
            try
            {
                // The whole package is downloaded to a temporary file before any local file is
                // touched.
                await DownloadWithProgressAsync(zipUrl, tempZip, manifest.ZipSize, progress, speedTracker, componentLabel, ct).ConfigureAwait(false);

                // Verify the package against the manifest hash when one is provided
                if (!string.IsNullOrEmpty(manifest.ZipHash))
                {
                    // Verification runs only when the manifest carries a ZIP hash. A mismatch
                    // throws before extraction, so a corrupt package never overwrites local files.
                    progress?.Report(new PatchProgress { ComponentLabel = componentLabel, Status = "Verifying download...", TotalFiles = total, BytesDownloaded = manifest.ZipSize, TotalBytes = manifest.ZipSize });
                    string zipHash = await ComputeFileHashAsync(tempZip, ct).ConfigureAwait(false);
                    if (!string.Equals(zipHash, manifest.ZipHash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Download verification failed — the patch file is corrupted. Please try again.");
                }

                // Extract only needed files
                await Task.Run(() =>
                {
                    // SequentialScan and a 256 KB buffer suit the single forward pass through the
                    // archive.
                    using var zipStream = new FileStream(tempZip, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024, FileOptions.SequentialScan);
                    using var archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Read);

                    // One buffer is reused for every entry to avoid allocating per file.
                    var buffer = new byte[256 * 1024];
                    long lastProgressTicks = 0;
                    foreach (var entry in archive.Entries)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Entries with an empty Name are directory entries, so there is nothing to
                        // write.
                        if (string.IsNullOrEmpty(entry.Name)) continue;
                        // Only entries whose FullName matches a path in the diff are extracted,
                        // compared without regard to case. Unchanged files inside the ZIP are
                        // skipped.
                        if (!neededFiles.Contains(entry.FullName)) continue;

                        // Rejects any entry whose name would resolve outside the root before a
                        // stream is opened for it.
                        string localPath = ResolveLocalPath(localRootDir, entry.FullName);
                        string? dir = Path.GetDirectoryName(localPath);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                        // FileMode.Create below opens the existing file for writing, which fails
                        // on read-only files, so the blocking attributes are cleared first.
                        ClearBlockingAttributes(localPath);

                        using var entryStream = entry.Open();
                        using var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, FileOptions.SequentialScan);
                        int n;
                        while ((n = entryStream.Read(buffer, 0, buffer.Length)) > 0)
                            fileStream.Write(buffer, 0, n);

                        // Extraction runs on one thread, so a plain counter and timestamp are
                        // enough for the 200 ms throttle.
                        completed++;
                        long now = Environment.TickCount64;
                        if (now - lastProgressTicks >= 200 || completed == total)
                        {
                            lastProgressTicks = now;
                            progress?.Report(new PatchProgress
                            {
                                ComponentLabel = componentLabel,
                                Status = "Extracting files...",
                                CurrentFile = entry.FullName,
                                FilesCompleted = completed,
                                TotalFiles = total,
                                BytesDownloaded = manifest.ZipSize,
                                TotalBytes = manifest.ZipSize
                            });
                        }
                    }
                }, ct).ConfigureAwait(false);

                // Clean up deleted files
                foreach (string relativePath in diff.ToDelete)
                {
                    // Stale files are deleted only after every needed entry has been extracted.
                    // Progress is reported once after the loop rather than per deletion.
                    ct.ThrowIfCancellationRequested();
                    string fullPath = ResolveLocalPath(localRootDir, relativePath);
                    if (File.Exists(fullPath)) File.Delete(fullPath);
                    completed++;
                }

                progress?.Report(new PatchProgress { ComponentLabel = componentLabel, Status = "Extraction complete", FilesCompleted = completed, TotalFiles = total, BytesDownloaded = manifest.ZipSize, TotalBytes = manifest.ZipSize });

                // Removes directories left empty by the deletions.
                RemoveEmptyDirectories(localRootDir);
            }
            finally
            {
                // Cleanup is best-effort. Swallowing errors here keeps a failed delete from hiding
                // the exception that is already propagating.
                try { File.Delete(tempZip); } catch { }
            }
        }

        /// <summary>Download a file with progress reporting (byte-level).</summary>
        private async Task DownloadWithProgressAsync(
            string url,
            string destPath,
            long expectedSize,
            IProgress<PatchProgress>? progress,
            SpeedTracker speedTracker,
            string componentLabel,
            CancellationToken ct)
        {
            // A 10 MB package (10,485,760 bytes) gets 209 + 30 = 239 s. A 1 MB package works out
            // to 50 s and is raised to the 60 s floor.
            int timeoutSec = Math.Max(60, (int)(expectedSize / BytesPerSecondFloor) + MinTimeoutSeconds);
            // Both a caller cancellation and the timeout cancel dlCt. Either surfaces as
            // OperationCanceledException, which the catch filter lets through unwrapped.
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
                // Falls back to the manifest size when the server sends no Content-Length, so the
                // percentage still has a denominator.
                long totalBytes = response.Content.Headers.ContentLength ?? expectedSize;
                // Kept separately so the error records whether the server actually declared a
                // length.
                contentLengthForCatch = response.Content.Headers.ContentLength;
                await using Stream sourceStream = await response.Content.ReadAsStreamAsync(dlCt).ConfigureAwait(false);
                // FileMode.Create truncates any leftover file at the same path.
                await using var destStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);

                var buffer = new byte[81920];
                int bytesRead;
                while ((bytesRead = await sourceStream.ReadAsync(buffer, dlCt).ConfigureAwait(false)) > 0)
                {
                    await destStream.WriteAsync(buffer.AsMemory(0, bytesRead), dlCt).ConfigureAwait(false);
                    downloaded += bytesRead;
                    // Records each chunk, so the rolling speed follows the live network rate.
                    speedTracker.RecordBytes(bytesRead);
                    // Reports after every chunk, without throttling. FilesCompleted carries a
                    // percentage out of 100: 30 MB of 120 MB gives 25, and Max(totalBytes, 1)
                    // prevents division by zero when the length is 0.
                    progress?.Report(new PatchProgress
                    {
                        ComponentLabel = componentLabel,
                        Status = "Downloading update package...",
                        CurrentFile = $"{downloaded / (1024.0 * 1024):F1} / {totalBytes / (1024.0 * 1024):F1} MB",
                        BytesDownloaded = downloaded,
                        TotalBytes = totalBytes,
                        DownloadSpeedBytesPerSec = speedTracker.BytesPerSecond,
                        FilesCompleted = (int)(downloaded * 100 / Math.Max(totalBytes, 1)),
                        TotalFiles = 100
                    });
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not PatchDownloadException)
            {
                // Passes the byte count reached so far, so the error shows how far the transfer
                // got.
                throw BuildDownloadException(ex, url, response, downloaded, contentLengthForCatch);
            }
            finally
            {
                response?.Dispose();
            }
        }

        // ------------------------------------------------------------------ //
        //  General helpers                                                      //
        // ------------------------------------------------------------------ //

        private static bool IsProtectedFile(string relativePath)
        {
            // Takes the name after the last slash, so "Data/Foo/settings.json" is protected
            // wherever it sits. Prefix checks expect forward-slash paths, which every caller in
            // this class supplies.
            string fileName = relativePath.Contains('/') ? relativePath[(relativePath.LastIndexOf('/') + 1)..] : relativePath;
            if (ProtectedFiles.Contains(fileName)) return true;
            // State files count as protected too, so they are never overwritten or deleted.
            if (PatcherStateFiles.Contains(fileName)) return true;

            foreach (string prefix in ProtectedPrefixes)
                if (relativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;

            return false;
        }

        /// <summary>Patcher-internal state files (e.g. hash cache). Never deleted locally and
        /// skipped when computing the diff.</summary>
        private static bool IsPatcherStateFile(string relativePath)
        {
            // Matches on the file name only, so a state file is recognized in any subdirectory.
            string fileName = relativePath.Contains('/') ? relativePath[(relativePath.LastIndexOf('/') + 1)..] : relativePath;
            return PatcherStateFiles.Contains(fileName);
        }

        /// <summary>Maps a forward-slash relative path to a full path that must lie under the given root.</summary>
        private static string ResolveLocalPath(string localRootDir, string relativePath)
        {
            string root = Path.GetFullPath(localRootDir);
            // GetFullPath collapses ".." segments, so "../x" becomes an absolute path outside the
            // root and fails the check below.
            string full = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a root such as "Game" from also matching a sibling such
            // as "GameOld". Because of it, an empty relative path resolves to the root itself and
            // is rejected.
            string rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Path '{relativePath}' resolves outside of '{localRootDir}'.");
            return full;
        }

        // Some binaries ship with the ReadOnly + Hidden + System combo, which makes overwriting them fail
        // with UnauthorizedAccessException. Clear the blocking attributes right before overwriting.
        private static void ClearBlockingAttributes(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return;

                FileAttributes attrs = File.GetAttributes(path);
                const FileAttributes blocking = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System;
                // Only the three blocking flags are removed. Every other attribute is kept.
                if ((attrs & blocking) != 0)
                    File.SetAttributes(path, attrs & ~blocking);
            }
            catch
            {
                // Best-effort: if we cannot clear attributes, the subsequent operation will surface the real error.
            }
        }

        /// <summary>
        /// Collects the status, reason and every response and content header, with multiple values
        /// joined by ", ". When no response arrived, for example on a connection failure, these
        /// stay null.
        /// </summary>
        private static PatchDownloadException BuildDownloadException(
            Exception inner,
            string url,
            HttpResponseMessage? response,
            long bytesDownloaded,
            long? contentLength)
        {
            List<KeyValuePair<string, string>>? headers = null;
            int? statusCode = null;
            string? reason = null;
            if (response is not null)
            {
                statusCode = (int)response.StatusCode;
                reason = response.ReasonPhrase;
                headers = new List<KeyValuePair<string, string>>(16);
                foreach (var kv in response.Headers)
                    headers.Add(new KeyValuePair<string, string>(kv.Key, string.Join(", ", kv.Value)));
                foreach (var kv in response.Content.Headers)
                    headers.Add(new KeyValuePair<string, string>(kv.Key, string.Join(", ", kv.Value)));
            }

            // When the caller passes no content length, it falls back to the response's
            // Content-Length header, if there is a response.
            return new PatchDownloadException($"Network IO failed for {url}: {inner.Message}", inner)
            {
                RequestUrl = url,
                Method = "GET",
                StatusCode = statusCode,
                ReasonPhrase = reason,
                ResponseHeaders = headers,
                BytesDownloaded = bytesDownloaded,
                ContentLength = contentLength ?? response?.Content.Headers.ContentLength
            };
        }

        /// <summary>
        /// Returns SHA-256 as 64 lowercase hex characters, the form compared against manifest and
        /// ZIP hashes.
        /// </summary>
        private static async Task<string> ComputeFileHashAsync(string filePath, CancellationToken ct)
        {
            // FileShare.Read lets other readers open the file while it is being hashed.
            await using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            byte[] hashBytes = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
            return Convert.ToHexStringLower(hashBytes);
        }

        /// <summary>
        /// Sorting by descending path length visits children before parents. "a/b" is removed
        /// first, so "a" is then seen as empty and removed too. Sorting also materializes the list,
        /// so deleting does not disturb the enumeration, and the root itself is never removed.
        /// </summary>
        private static void RemoveEmptyDirectories(string rootDir)
        {
            if (!Directory.Exists(rootDir)) return;
            foreach (string dir in Directory.EnumerateDirectories(rootDir, "*", SearchOption.AllDirectories)
                                            .OrderByDescending(d => d.Length))
            {
                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                    Directory.Delete(dir);
            }
        }

        /// <summary>
        /// Disposes the shared HttpClient, after which no download method on this instance can be
        /// used.
        /// </summary>
        public void Dispose() => _http.Dispose();
    }
}
