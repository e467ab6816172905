using System.Text.Json;
using System.Text.Json.Serialization;

namespace UOPatcher;

public sealed record PatchFileEntry
{
    /// <summary>Relative path within the component (e.g. "Files/Data/file.mul").</summary>
    [JsonPropertyName("path")]
    public string Path { get; init; } = "";

    /// <summary>Hex digest of the file.</summary>
    [JsonPropertyName("hash")]
    public string Hash { get; init; } = "";

    /// <summary>File size in bytes.</summary>
    [JsonPropertyName("size")]
    public long Size { get; init; }
}

public sealed record PatchManifest
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    /// <summary>Component name from server config (e.g. "Client").</summary>
    [JsonPropertyName("component")]
    public string Component { get; init; } = "";

    /// <summary>Filename of the ZIP on the server (e.g. "Client.zip").</summary>
    [JsonPropertyName("zipFile")]
    public string ZipFile { get; init; } = "";

    /// <summary>ZIP file size in bytes.</summary>
    [JsonPropertyName("zipSize")]
    public long ZipSize { get; init; }

    /// <summary>Hex digest of the ZIP file.</summary>
    [JsonPropertyName("zipHash")]
    public string ZipHash { get; init; } = "";

    [JsonPropertyName("files")]
    public List<PatchFileEntry> Files { get; init; } = new();

    /// <summary>Whether the ZIP bundle is available for fast extraction.</summary>
    [JsonIgnore]
    public bool HasZip => !string.IsNullOrEmpty(ZipFile) && ZipSize > 0;
}

public sealed record PatchDiff
{
    public List<PatchFileEntry> ToDownload { get; init; } = new();
    public List<string> ToDelete { get; init; } = new();
    public bool IsUpToDate => ToDownload.Count == 0 && ToDelete.Count == 0;
    public long TotalDownloadSize => ToDownload.Sum(f => f.Size);
}

public sealed record PatchProgress
{
    public string ComponentLabel { get; init; } = "";
    public string Status { get; init; } = "";
    public string CurrentFile { get; init; } = "";
    public int FilesCompleted { get; init; }
    public int TotalFiles { get; init; }
    public long BytesDownloaded { get; init; }
    public long TotalBytes { get; init; }
    public double DownloadSpeedBytesPerSec { get; init; }

    public double Percentage =>
        TotalFiles > 0 ? (double)FilesCompleted / TotalFiles * 100.0 : 0;

    public string SpeedDisplay
    {
        get
        {
            if (DownloadSpeedBytesPerSec >= 1024 * 1024) return $"{DownloadSpeedBytesPerSec / (1024.0 * 1024):F1} MB/s";
            if (DownloadSpeedBytesPerSec >= 1024) return $"{DownloadSpeedBytesPerSec / 1024:F0} KB/s";
            if (DownloadSpeedBytesPerSec > 0) return $"{DownloadSpeedBytesPerSec:F0} B/s";
            return "";
        }
    }
}
