using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace UOPatcher.Tests;

/// <summary>
/// A patch server on 127.0.0.1 for the tests: serves the bytes put under a path,
/// answers 404 for any other path, and counts the requests for each path.
/// </summary>
internal sealed class PatchServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    public ConcurrentDictionary<string, int> Requests { get; } = new();

    /// <summary>Awaited before a path is answered; lets a test hold a download open.</summary>
    public Func<string, Task> BeforeServe { get; set; } = _ => Task.CompletedTask;

    public string BaseUrl { get; }

    public PatchServer()
    {
        // HttpListener needs a concrete port in its prefix, so a free port is borrowed from the OS
        // and released for the listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // Not awaited. The loop ends when GetContextAsync throws after Dispose closes the
        // listener.
        _ = AcceptLoopAsync();
    }

    /// <summary>
    /// Publishes a component as PatcherCore reads it: the files under {name}/, and
    /// {name}/patch-manifest.json; with a zip name, also the zip of all the files.
    /// </summary>
    public void Publish(string name, Dictionary<string, byte[]> files, string zipFile = "", string? zipHash = null)
    {
        foreach (var (path, bytes) in files)
            Files[$"{name}/{path}"] = bytes;

        var manifest = new PatchManifest
        {
            Component = name,
            Files = files.Select(f => new PatchFileEntry { Path = f.Key, Hash = Sha256(f.Value), Size = f.Value.Length }).ToList(),
        };
        // An empty zip name publishes a component without a zip.
        if (zipFile != "")
        {
            using var zipStream = new MemoryStream();
            // The archive must be disposed before ToArray, since disposal writes the zip's central
            // directory.
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var (path, bytes) in files)
                {
                    using var entry = archive.CreateEntry(path).Open();
                    entry.Write(bytes);
                }
            }
            byte[] zip = zipStream.ToArray();
            Files[$"{name}/{zipFile}"] = zip;
            // A caller-supplied hash replaces the zip's own, letting a test publish a zip that
            // fails verification.
            manifest = manifest with { ZipFile = zipFile, ZipSize = zip.Length, ZipHash = zipHash ?? Sha256(zip) };
        }
        Files[$"{name}/patch-manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest);
    }

    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            // Not awaited, so a request held by BeforeServe does not block other paths.
            _ = ServeAsync(context);
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        try
        {
            // Keys look like "cuo/Data/art.mul", matching the "{name}/{path}" form used by
            // Publish.
            string path = context.Request.Url!.AbsolutePath.TrimStart('/');
            // Counted before BeforeServe, so a held request is already counted.
            Requests.AddOrUpdate(path, 1, (_, n) => n + 1);
            await BeforeServe(path);
            if (Files.TryGetValue(path, out var bytes))
            {
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
        catch
        {
            // The client went away (a cancelled download).
        }
    }

    public void Dispose() => _listener.Close();
}
