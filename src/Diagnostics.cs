/*
 * Builds a plain-text diagnostic report in a StringBuilder and writes it to a timestamped file in
 * a Logs folder beside the executable. WriteDiagnosticAsync appends sections in a fixed order:
 * header, environment, optional failure detail, DNS, HttpClient settings, system proxy and
 * antivirus. The two private helpers fill the DNS and antivirus sections and append their own
 * error text instead of throwing. The builder is the only shared state, and it reaches disk in a
 * single write at the end.
 */
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Text;

namespace UOPatcher;

/// <summary>
/// Diagnostic-log capture through <see cref="WriteDiagnosticAsync"/>:
///
///   With an exception -- called from the patch flow's catch-all when a
///   download / sync throws. Captures what we know about the failure plus
///   a baseline snapshot.
///
///   Without an exception -- called on demand from the "Diagnostics"
///   button. Useful to validate the log writer end-to-end without forcing
///   a real failure.
///
/// Everything is best-effort: any exception inside the writer is swallowed
/// and null is returned. Diagnostic capture must NEVER make the original
/// error worse (e.g. by interfering with the patch-fail UI). The DNS, proxy
/// and WMI sections are each wrapped individually, so a transient failure in
/// one snapshot doesn't lose the others.
/// </summary>
public static class Diagnostics
{
    /// <summary>
    /// Resolved from AppContext.BaseDirectory rather than the current working directory, so the
    /// folder stays next to the executable however the process was launched.
    /// </summary>
    public static string GetLogsDirectory()
        => Path.Combine(AppContext.BaseDirectory, "Logs");

    /// <summary>
    /// Writes <c>Logs\patcher-error-{ts}.log</c> next to the patcher EXE when
    /// <paramref name="ex"/> is given, capturing the exception chain plus
    /// environment + DNS + proxy + HttpClient config + AV state. With a null
    /// <paramref name="ex"/> it writes <c>Logs\patcher-diagnostic-{ts}.log</c>
    /// as a self-test snapshot. Returns the log path on success, null on failure.
    /// </summary>
    public static async Task<string?> WriteDiagnosticAsync(
        Exception? ex,
        string? probeUrl = null,
        TimeSpan? httpTimeout = null,
        CancellationToken ct = default)
    {
        // The outer try covers folder creation, report building and the final write; a failure
        // anywhere in them, including cancellation through ct, ends in a null return instead of an
        // exception.
        try
        {
            var logsDir = GetLogsDirectory();
            Directory.CreateDirectory(logsDir);   // no-op if already there

            var prefix = ex is null ? "patcher-diagnostic" : "patcher-error";
            // Local time at one-second precision, so two calls in the same second with the same
            // prefix share a name and the later write replaces the earlier file; at 14:03:07 an
            // error run is named patcher-error-yyyyMMdd-140307.log with that day's date.
            var name   = $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss}.log";
            var path   = Path.Combine(logsDir, name);

            // 8 KB is only an initial capacity; the builder grows when the exception chain or
            // header list is longer.
            var sb = new StringBuilder(8 * 1024);
            sb.AppendLine("=== NorvaVan Patcher Diagnostic ===");
            sb.Append("Timestamp (UTC): ").AppendLine(DateTime.UtcNow.ToString("o"));
            sb.Append("Timestamp (Local): ").AppendLine(DateTimeOffset.Now.ToString("o"));
            sb.Append("Mode: ").AppendLine(ex is null ? "Self-test (Diagnostics button)" : "Failure capture");
            sb.AppendLine();

            // -------------------- Environment --------------------
            sb.AppendLine("--- Environment ---");
            sb.Append("OS: ").AppendLine(System.Runtime.InteropServices.RuntimeInformation.OSDescription);
            sb.Append("OSVersion: ").AppendLine(Environment.OSVersion.ToString());
            sb.Append("Architecture: ").AppendLine(System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString());
            sb.Append("ProcessArch: ").AppendLine(System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString());
            sb.Append(".NET: ").AppendLine(System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
            sb.Append("MachineName: ").AppendLine(Environment.MachineName);
            sb.Append("UserDomain: ").AppendLine(Environment.UserDomainName);
            sb.AppendLine();

            // -------------------- Failure detail --------------------
            if (ex is not null)
            {
                sb.AppendLine("--- Failure ---");
                // Only PatchDownloadException carries request and response context; any other
                // exception type goes straight to the chain dump below.
                if (ex is PatchDownloadException pde)
                {
                    sb.Append("RequestUrl: ").AppendLine(pde.RequestUrl ?? "(unknown)");
                    sb.Append("HttpMethod: ").AppendLine(pde.Method);
                    // A null StatusCode is written as "(no response received)" rather than as an
                    // empty value.
                    sb.Append("StatusCode: ").AppendLine(pde.StatusCode?.ToString() ?? "(no response received)");
                    if (!string.IsNullOrEmpty(pde.ReasonPhrase))
                        sb.Append("Reason: ").AppendLine(pde.ReasonPhrase);
                    // "N0" adds group separators in the current culture, so 1234567 prints as
                    // 1,234,567 under an English culture.
                    sb.Append("BytesDownloaded: ").AppendLine(pde.BytesDownloaded.ToString("N0"));
                    sb.Append("ContentLength: ").AppendLine(pde.ContentLength?.ToString("N0") ?? "(unknown)");
                    // The property pattern matches only a non-null list with at least one entry;
                    // both null and empty skip the header block.
                    if (pde.ResponseHeaders is { Count: > 0 })
                    {
                        sb.AppendLine("ResponseHeaders:");
                        foreach (var h in pde.ResponseHeaders)
                            sb.Append("  ").Append(h.Key).Append(": ").AppendLine(h.Value);
                    }
                    sb.AppendLine();
                }
                sb.AppendLine("Exception chain (ToString):");
                sb.AppendLine(ex.ToString());
                sb.AppendLine();
                sb.AppendLine("Inner exception details:");
                // Walks InnerException links starting from ex itself at depth 0, printing each
                // level's type and message.
                int depth = 0;
                Exception? cur = ex;
                while (cur is not null)
                {
                    sb.Append("  [").Append(depth).Append("] ")
                      .Append(cur.GetType().FullName).Append(": ")
                      .AppendLine(cur.Message);
                    // Only the first matching case runs at each level. SocketException derives
                    // from Win32Exception, so its case must stay above the Win32Exception case or
                    // SocketErrorCode would never be printed.
                    switch (cur)
                    {
                        case System.Net.Sockets.SocketException se:
                            sb.Append("       SocketErrorCode=").Append(se.SocketErrorCode)
                              .Append(" NativeErrorCode=").Append(se.NativeErrorCode)
                              .AppendLine();
                            break;
                        case System.ComponentModel.Win32Exception we:
                            sb.Append("       Win32 NativeErrorCode=").Append(we.NativeErrorCode)
                              .AppendLine();
                            break;
                        // The when guard skips HttpRequestExceptions that carry no status code.
                        case HttpRequestException hre when hre.StatusCode is not null:
                            sb.Append("       HttpStatusCode=").Append((int)hre.StatusCode).AppendLine();
                            break;
                    }
                    cur = cur.InnerException;
                    depth++;
                }
                sb.AppendLine();
            }

            // -------------------- DNS --------------------
            sb.AppendLine("--- DNS ---");
            // The fixed host is always resolved; the probe URL's host is added only when it parses
            // as an absolute URI and differs case-insensitively from the fixed host, so one name
            // is never looked up twice.
            await AppendDnsAsync(sb, "www.gameserver.example", ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(probeUrl)
                && Uri.TryCreate(probeUrl, UriKind.Absolute, out var dnsUri)
                && !string.Equals(dnsUri.Host, "www.gameserver.example", StringComparison.OrdinalIgnoreCase))
            {
                await AppendDnsAsync(sb, dnsUri.Host, ct).ConfigureAwait(false);
            }
            sb.AppendLine();

            // -------------------- HttpClient config --------------------
            sb.AppendLine("--- HttpClient ---");
            // The timeout is whatever the caller passed; this method holds no HttpClient to read
            // it from.
            sb.Append("Configured Timeout: ").AppendLine(httpTimeout?.ToString() ?? "(unknown)");
            // Static text, not read from any handler instance.
            sb.AppendLine("AutomaticDecompression: handled by SocketsHttpHandler default (None unless overridden)");
            sb.AppendLine();

            // -------------------- Proxy --------------------
            sb.AppendLine("--- System Proxy ---");
            try
            {
                // With a null probeUrl the built-in manifest URL is probed. A non-absolute
                // probeUrl makes the Uri constructor throw, and the catch below records that in
                // place of the proxy lines.
                var probe = probeUrl ?? "https://www.gameserver.example/patches/cuo/patch-manifest.json";
                var defaultProxy = HttpClient.DefaultProxy;
                var probeUri = new Uri(probe);
                // A null result, from either a null DefaultProxy or GetProxy itself, is printed as
                // a direct connection.
                var resolved = defaultProxy?.GetProxy(probeUri);
                sb.Append("DefaultProxy.GetProxy(").Append(probeUri).Append("): ")
                  .AppendLine(resolved?.ToString() ?? "(null = direct)");
                if (defaultProxy is not null)
                {
                    var bypass = defaultProxy.IsBypassed(probeUri);
                    sb.Append("IsBypassed(target): ").AppendLine(bypass.ToString());
                }
            }
            catch (Exception pex)
            {
                sb.Append("Proxy probe failed: ").AppendLine(pex.Message);
            }
            sb.AppendLine();

            // -------------------- Antivirus --------------------
            sb.AppendLine("--- Antivirus (WMI root\\SecurityCenter2) ---");
            // A synchronous WMI query on the calling thread; it only appends, because its own
            // catch converts failures into a text line.
            AppendAntivirus(sb);
            sb.AppendLine();

            sb.AppendLine("=== End of diagnostic ===");

            // Until this call nothing has been written to disk apart from the Logs folder, so a
            // failure in any earlier section produces no log file at all.
            await File.WriteAllTextAsync(path, sb.ToString(), Encoding.UTF8, ct).ConfigureAwait(false);
            return path;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The host name and separator are appended before the lookup, so a failure message stays on
    /// the same line as the host it belongs to. On success the addresses follow on separate
    /// indented lines, each shown as address family and text, such as InterNetwork followed by the
    /// IPv4 form.
    /// </summary>
    private static async Task AppendDnsAsync(StringBuilder sb, string host, CancellationToken ct)
    {
        sb.Append(host).Append(": ");
        try
        {
            var addrs = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
            if (addrs.Length == 0)
            {
                sb.AppendLine("(no addresses)");
                return;
            }
            sb.AppendLine();
            foreach (var a in addrs)
                sb.Append("  ").Append(a.AddressFamily).Append(' ').AppendLine(a.ToString());
        }
        catch (Exception dex)
        {
            sb.Append("RESOLUTION FAILED: ").AppendLine(dex.Message);
        }
    }

    private static void AppendAntivirus(StringBuilder sb)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\SecurityCenter2",
                "SELECT displayName, productState, pathToSignedProductExe FROM AntivirusProduct");
            // The query results are enumerated lazily, so emptiness can only be detected by
            // counting during the loop.
            int count = 0;
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                count++;
                // Each returned object is disposed right after its three properties are read.
                using (obj)
                {
                    var name  = obj["displayName"]?.ToString() ?? "(no name)";
                    var state = obj["productState"]?.ToString() ?? "(no state)";
                    var path  = obj["pathToSignedProductExe"]?.ToString() ?? "";
                    sb.Append("  - ").Append(name);
                    sb.Append(" | productState=").Append(state);
                    // productState is parsed from its string form and shown as six hex digits, so
                    // 397568 becomes 0x061100; text that doesn't parse as a uint prints as "?".
                    sb.Append(" (0x").Append(uint.TryParse(state, out var stateNum) ? stateNum.ToString("X6") : "?").Append(')');
                    if (!string.IsNullOrEmpty(path))
                        sb.Append(" | ").Append(path);
                    sb.AppendLine();
                }
            }
            // An explicit line for zero entries tells an empty result apart from a failed query,
            // which prints its own message instead.
            if (count == 0)
                sb.AppendLine("  (no AntivirusProduct entries)");
        }
        catch (Exception wex)
        {
            sb.Append("  WMI query failed: ").AppendLine(wex.Message);
        }
    }
}
