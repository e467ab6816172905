using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UOPatcher;

/// <summary>
/// Caches per-file SHA-256 hashes in <c>.patcher-cache.json</c> at the install
/// root, so a subsequent patch run can skip the per-file hash step when the
/// file's (size, mtime) match what was cached.
///
/// Cache invalidation is purely (size, mtime) — a same-size+same-mtime
/// modification would false-positive, but that's vanishingly rare in practice
/// and the cache file itself is a hidden artifact in the install root that
/// users don't normally tamper with. The cache's only job is to skip work.
///
/// Concurrency: backed by a <see cref="ConcurrentDictionary{TKey,TValue}"/>
/// so callers can call <see cref="Set"/> from multiple worker tasks without
/// external locking.
/// </summary>
public sealed class HashCache
{
    private const string CacheFileName = ".patcher-cache.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Keys are compared ignoring case, so every construction path must pass OrdinalIgnoreCase, or
    /// lookups would treat differently cased paths as separate files.
    /// </summary>
    private readonly ConcurrentDictionary<string, HashCacheEntry> _entries;
    private readonly string _cachePath;

    private HashCache(string cachePath, ConcurrentDictionary<string, HashCacheEntry> entries)
    {
        _cachePath = cachePath;
        _entries = entries;
    }

    /// <summary>
    /// Reads the cache from <paramref name="rootDir"/>. Returns an empty
    /// cache on any read / parse failure (corrupt JSON, perm denied, missing
    /// file) — never throws. The caller treats an empty cache as "hash
    /// everything fresh" which is the correct safe fallback.
    /// </summary>
    public static HashCache Load(string rootDir)
    {
        var path = Path.Combine(rootDir, CacheFileName);
        // A missing file gives an empty cache without attempting a read.
        if (!File.Exists(path))
            return new HashCache(path, new ConcurrentDictionary<string, HashCacheEntry>(StringComparer.OrdinalIgnoreCase));

        try
        {
            var json = File.ReadAllText(path);
            // A JSON literal null deserializes to null and also yields an empty cache.
            var dict = JsonSerializer.Deserialize<Dictionary<string, HashCacheEntry>>(json, JsonOptions)
                       ?? new Dictionary<string, HashCacheEntry>();
            // Two stored keys that differ only in case make this constructor throw; the catch then
            // returns an empty cache.
            return new HashCache(path, new ConcurrentDictionary<string, HashCacheEntry>(dict, StringComparer.OrdinalIgnoreCase));
        }
        catch
        {
            return new HashCache(path, new ConcurrentDictionary<string, HashCacheEntry>(StringComparer.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Returns the cached SHA-256 for <paramref name="relativePath"/> if the
    /// cached entry's (size, mtime) match the file's current state. Otherwise
    /// returns null.
    /// </summary>
    public string? TryGetValidHash(string relativePath, FileInfo fileInfo)
    {
        if (!_entries.TryGetValue(relativePath, out var entry))
            return null;
        // Both size and last-write time must match exactly to the tick; any timestamp change, even
        // with identical content, forces a rehash.
        if (entry.Size != fileInfo.Length)
            return null;
        if (entry.MtimeTicksUtc != fileInfo.LastWriteTimeUtc.Ticks)
            return null;
        return entry.Hash;
    }

    /// <summary>
    /// Records a freshly-computed hash. Thread-safe; may be called from
    /// multiple worker tasks.
    /// </summary>
    public void Set(string relativePath, FileInfo fileInfo, string hash)
    {
        // FileInfo keeps its values once read, so it must be taken after the file's final write,
        // or the entry will never match the file on disk.
        _entries[relativePath] = new HashCacheEntry
        {
            Size = fileInfo.Length,
            MtimeTicksUtc = fileInfo.LastWriteTimeUtc.Ticks,
            Hash = hash,
        };
    }

    /// <summary>
    /// Removes a cache entry, used when a file is deleted during patch
    /// apply so the cache doesn't keep a stale entry around.
    /// </summary>
    public void Remove(string relativePath)
    {
        _entries.TryRemove(relativePath, out _);
    }

    /// <summary>
    /// Drops any cache entries whose path isn't in <paramref name="keepKeys"/>.
    /// Called after a successful sync so the cache stays small (matches the
    /// current manifest's file list) and reflects "what real files exist now".
    /// </summary>
    public void RetainOnly(IReadOnlySet<string> keepKeys)
    {
        // Keys are copied first. Membership uses keepKeys' own comparer, not the cache's
        // case-insensitive one.
        foreach (var key in _entries.Keys.ToArray())
        {
            if (!keepKeys.Contains(key))
                _entries.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Atomic write: serialise to a .tmp file alongside the destination then
    /// rename. Silently swallows IO errors — a stale cache just costs us one
    /// extra hash round next time, which is the safe fallback.
    /// </summary>
    public void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_cachePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var tmp = _cachePath + ".tmp";
            // The concurrent dictionary serializes as a plain JSON object, the same shape Load
            // reads back.
            var json = JsonSerializer.Serialize(_entries, JsonOptions);
            File.WriteAllText(tmp, json);
            // Atomic rename on the same filesystem.
            if (File.Exists(_cachePath))
                File.Replace(tmp, _cachePath, null);
            else
                File.Move(tmp, _cachePath);

            // Hide the cache file so users browsing the install root in
            // Explorer don't trip over it.
            try { File.SetAttributes(_cachePath, FileAttributes.Hidden); }
            catch { /* NOOP — cosmetic only */ }
        }
        catch
        {
            // NOOP — a stale cache only costs an extra hash round next time.
        }
    }
}

/// <summary>
/// Short JSON names keep the cache file compact; Load depends on these names staying stable.
/// </summary>
public sealed record HashCacheEntry
{
    [JsonPropertyName("size")]
    public long Size { get; init; }

    /// <summary>Last-write time as UTC ticks (DateTime.Ticks).</summary>
    [JsonPropertyName("mtime")]
    public long MtimeTicksUtc { get; init; }

    [JsonPropertyName("hash")]
    public string Hash { get; init; } = "";
}
