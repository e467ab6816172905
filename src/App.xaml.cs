using System.Windows;
using Velopack;

namespace UOPatcher;

public partial class App : Application
{
    public App()
    {
        try
        {
            // Runs before any window is created so Velopack can handle its install and update
            // hooks first; any failure here is swallowed, so it never stops the patcher from
            // starting.
            VelopackApp.Build().Run();
        }
        catch
        {
        }
    }
}

/// <summary>
/// Carries HTTP transport context out of a failed download or manifest fetch
/// so the caller's catch-block can write a useful diagnostic log. Holds enough
/// to answer "what did the server say?" without re-issuing the request.
/// </summary>
public sealed class PatchDownloadException : Exception
{
    /// <summary>
    /// Every context property is optional; the log writer prints a placeholder for each null one,
    /// so a thrower sets only what it actually knows.
    /// </summary>
    public string? RequestUrl { get; init; }
    public string Method { get; init; } = "GET";
    public int? StatusCode { get; init; }
    public string? ReasonPhrase { get; init; }
    public IReadOnlyList<KeyValuePair<string, string>>? ResponseHeaders { get; init; }
    public long BytesDownloaded { get; init; }
    public long? ContentLength { get; init; }

    public PatchDownloadException(string message, Exception inner) : base(message, inner) { }
}
