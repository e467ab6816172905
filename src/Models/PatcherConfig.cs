/*
 * Loads, checks and saves the launcher settings kept in patcher-config.json beside the executable,
 * along with the per-component patch settings they list. Load either writes a default file when
 * none exists or reads the existing one, replacing a server address that the allowed list rejects
 * with its default before returning. Load and Save both end by marking the file read-only and
 * hidden, so Save must clear those attributes before it can overwrite the file. Any read or parse
 * failure in Load yields a fresh default config instead of an exception.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace UOPatcher;

/// <summary>
/// Configuration for a single downloadable patch component.
/// </summary>
public sealed class PatchComponent
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("label")]
    public string Label { get; set; } = "";

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("localSubDir")]
    public string LocalSubDir { get; set; } = "";

    /// <summary>
    /// Additional top-level directories to exclude from deletion (e.g. "Data").
    /// </summary>
    [JsonPropertyName("excludeDirs")]
    public List<string> ExcludeDirs { get; set; } = new();
}

/// <summary>
/// Represents the patcher-config.json file in the same directory as the patcher .exe.
/// </summary>
public sealed class PatcherConfig
{
    [JsonPropertyName("serverName")]
    public string ServerName { get; set; } = "";

    [JsonPropertyName("subtitle")]
    public string Subtitle { get; set; } = "";

    [JsonPropertyName("windowTitle")]
    public string WindowTitle { get; set; } = "";

    [JsonPropertyName("accentColor")]
    public string AccentColor { get; set; } = "";

    [JsonPropertyName("backgroundImage")]
    public string BackgroundImage { get; set; } = "";

    /// <summary>
    /// Starts as the allowed default, so a file with no serverIp key still passes the check in
    /// Load.
    /// </summary>
    [JsonPropertyName("serverIp")]
    public string ServerIp { get; set; } = AllowedServers.Default;

    [JsonPropertyName("serverPort")]
    public int ServerPort { get; set; }

    [JsonPropertyName("clientVersion")]
    public string ClientVersion { get; set; } = "";

    [JsonPropertyName("uoDirectory")]
    public string UoDirectory { get; set; } = "";

    [JsonPropertyName("plugins")]
    public string Plugins { get; set; } = "";

    [JsonPropertyName("saveAccount")]
    public bool SaveAccount { get; set; }

    [JsonPropertyName("autoLogin")]
    public bool AutoLogin { get; set; }

    [JsonPropertyName("patchBaseUrl")]
    public string PatchBaseUrl { get; set; } = "";

    [JsonPropertyName("autoUpdate")]
    public bool AutoUpdate { get; set; }

    [JsonPropertyName("components")]
    public List<PatchComponent> Components { get; set; } = new();

    [JsonPropertyName("newsUrl")]
    public string NewsUrl { get; set; } = "";

    /// <summary>
    /// Built from the executable's folder, not from UoDirectory, and ignored so it is never written
    /// to or read from the JSON.
    /// </summary>
    [JsonIgnore]
    public string ClientDir => Path.Combine(AppContext.BaseDirectory, "Client");

    [JsonIgnore]
    public string CuoExePath => Path.Combine(ClientDir, "ClassicUO.exe");

    private static readonly string ConfigPath = Path.Combine(
        AppContext.BaseDirectory,
        "patcher-config.json");

    /// <summary>
    /// Indented output keeps the file hand-readable, and WhenWritingNull skips only null values, so
    /// empty strings are still written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static PatcherConfig Load()
    {
        if (!File.Exists(ConfigPath))
        {
            var config = new PatcherConfig();
            // A failed write is ignored and the in-memory defaults are returned either way;
            // MakeReadOnly returns early if the file was not created.
            try { config.Save(); } catch { }
            MakeReadOnly();
            return config;
        }

        try
        {
            var json = File.ReadAllText(ConfigPath);
            // A JSON literal null deserializes to null, so this falls back to defaults instead of
            // returning null.
            var config = JsonSerializer.Deserialize<PatcherConfig>(json, JsonOptions)
                         ?? new PatcherConfig();

            // Validate server is in approved list
            if (!AllowedServers.IsAllowed(config.ServerIp))
            {
                // The dialog blocks until dismissed, and the corrected address is set only in
                // memory because Save is not called here, so the file keeps the rejected value
                // until something saves it.
                MessageBox.Show(
                    $"⚠️ Invalid server configuration detected.\n\n" +
                    $"Server '{config.ServerIp}' is not authorized for this patcher.\n" +
                    $"The server has been reset to the default: {AllowedServers.Default}\n\n" +
                    $"Please do not modify the server configuration.",
                    "Security Notice",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                config.ServerIp = AllowedServers.Default;
            }

            MakeReadOnly();
            return config;
        }
        catch
        {
            // Unreadable or malformed JSON gives full defaults, and this path skips both the
            // allow-list check and the read-only marking.
            return new PatcherConfig();
        }
    }

    private static void MakeReadOnly()
    {
        try
        {
            if (!File.Exists(ConfigPath))
            {
                return;
            }

            var fileInfo = new FileInfo(ConfigPath);
            // Assigning replaces every attribute, so any others already on the file are dropped;
            // errors such as denied access are swallowed.
            fileInfo.Attributes = FileAttributes.ReadOnly | FileAttributes.Hidden;
        }
        catch
        {
        }
    }

    public void Save()
    {
        var dir = Path.GetDirectoryName(ConfigPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var json = JsonSerializer.Serialize(this, JsonOptions);
        // WriteAllText fails on a read-only file, so the attributes set by MakeReadOnly are
        // cleared first.
        if (File.Exists(ConfigPath))
            File.SetAttributes(ConfigPath, FileAttributes.Normal);

        File.WriteAllText(ConfigPath, json);
        // Restores the read-only and hidden state after each write.
        MakeReadOnly();
    }
}
