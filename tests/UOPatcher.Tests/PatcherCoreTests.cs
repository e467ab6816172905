/*
 * Drives PatcherCore.PatchComponentAsync against a loopback PatchServer, with each test owning a
 * fresh temporary client folder that Dispose deletes together with the server. The tests cover
 * file-by-file patching and removal of unlisted files, zip patching and its hash check, retries on
 * a 404 and the diagnostic logs, and cancelling while a download is held open.
 */
using System.Text;

namespace UOPatcher.Tests;

/// <summary>The Update button's jobs, called as MainWindow.RunPatchAsync calls them.</summary>
public sealed class PatcherCoreTests : IDisposable
{
    private readonly PatchServer _server = new();
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own server port and client
    /// folder.
    /// </summary>
    private readonly string _clientDir = Directory.CreateTempSubdirectory("uopatcher-").FullName;

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_clientDir, recursive: true);
    }

    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    private string Local(string path) => Path.Combine(_clientDir, path);

    private void WriteLocal(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Local(path))!);
        File.WriteAllText(Local(path), text);
    }

    private async Task<bool> PatchAsync(string name, CancellationToken ct = default)
    {
        using var patcher = new PatcherCore();
        var component = new PatchComponent { Name = name, Label = name };
        // The trailing slash lets component paths such as "cuo/patch-manifest.json" be appended to
        // the base URL; the progress reports are ignored.
        return await patcher.PatchComponentAsync(component, _server.BaseUrl + "/", _clientDir, new Progress<PatchProgress>(), ct);
    }

    [Fact]
    public async Task PatchesFileByFile_ThenFindsItUpToDate()
    {
        _server.Publish("cuo", new()
        {
            ["ClassicUO.exe"] = Bytes("new client"),
            ["Data/art.mul"] = Bytes("new art"),
        });
        WriteLocal("Data/art.mul", "old art");
        // Not in the manifest, so the patch is expected to delete it.
        WriteLocal("stale.dll", "not in the manifest");
        // Also missing from the manifest, yet the test expects this user settings file to survive
        // the patch unchanged.
        WriteLocal("Data/Client/settings.json", "{ \"ip\": \"mine\" }");

        Assert.True(await PatchAsync("cuo"));

        Assert.Equal("new client", File.ReadAllText(Local("ClassicUO.exe")));
        Assert.Equal("new art", File.ReadAllText(Local("Data/art.mul")));
        Assert.False(File.Exists(Local("stale.dll")));
        Assert.Equal("{ \"ip\": \"mine\" }", File.ReadAllText(Local("Data/Client/settings.json")));

        // A second run with nothing changed returns false, and the local cache file is expected to
        // exist afterwards.
        Assert.False(await PatchAsync("cuo"));
        Assert.True(File.Exists(Local(".patcher-cache.json")));
    }

    [Fact]
    public async Task PatchesFromZip_AndRefusesAZipWithTheWrongHash()
    {
        var files = Enumerable.Range(1, 5).ToDictionary(i => $"Data/file{i}.mul", i => Bytes($"content {i}"));
        _server.Publish("uofiles", files, zipFile: "uofiles.zip");

        Assert.True(await PatchAsync("uofiles"));

        // The zip is fetched exactly once, and the five files below must all match its contents.
        Assert.Equal(1, _server.Requests["uofiles/uofiles.zip"]);
        foreach (var (path, bytes) in files)
            Assert.Equal(bytes, File.ReadAllBytes(Local(path)));

        // The published zip hash does not match the archive, so verifying the downloaded zip is
        // expected to fail.
        _server.Publish("razor", files.ToDictionary(f => "Razor/" + f.Key, f => f.Value), zipFile: "razor.zip", zipHash: new string('0', 64));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => PatchAsync("razor"));
        Assert.Contains("verification failed", ex.Message);
    }

    [Fact]
    public async Task MissingFile_FailsAfterRetries_AndIsLogged()
    {
        _server.Publish("cuo", new() { ["missing.bin"] = Bytes("gone") });
        // The manifest still lists the file, but its bytes are gone, so every request for it gets
        // a 404.
        _server.Files.TryRemove("cuo/missing.bin", out _);

        var ex = await Assert.ThrowsAsync<PatchDownloadException>(() => PatchAsync("cuo"));

        Assert.Equal(_server.BaseUrl + "/cuo/missing.bin", ex.RequestUrl);
        Assert.Equal(404, ex.StatusCode);
        // Three requests, one for each attempt of the retry loop, all failing with the same 404.
        Assert.Equal(3, _server.Requests["cuo/missing.bin"]);

        string manifestUrl = _server.BaseUrl + "/cuo/patch-manifest.json";
        string? errorLog = await Diagnostics.WriteDiagnosticAsync(ex, manifestUrl, TimeSpan.FromMinutes(10));
        Assert.NotNull(errorLog);
        Assert.Equal(Diagnostics.GetLogsDirectory(), Path.GetDirectoryName(errorLog));
        Assert.StartsWith("patcher-error-", Path.GetFileName(errorLog));
        Assert.Contains("StatusCode: 404", File.ReadAllText(errorLog));

        // Without an exception, the same call writes a self-test report that probes the manifest
        // URL.
        string? selfTest = await Diagnostics.WriteDiagnosticAsync(null, probeUrl: manifestUrl, httpTimeout: TimeSpan.FromMinutes(10));
        Assert.StartsWith("patcher-diagnostic-", Path.GetFileName(selfTest));
    }

    [Fact]
    public async Task Cancel_EndsThePatchMidDownload()
    {
        _server.Publish("cuo", new() { ["ClassicUO.exe"] = Bytes("client") });
        var requested = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        // Only the client download is held: the handler signals that the request arrived, then
        // waits for the release.
        _server.BeforeServe = path => path == "cuo/ClassicUO.exe" ? Hold() : Task.CompletedTask;
        Task Hold() { requested.TrySetResult(); return release.Task; }

        using var cts = new CancellationTokenSource();
        Task<bool> patch = PatchAsync("cuo", cts.Token);
        // Cancel only once the download is in flight; the 30-second cap keeps a broken test from
        // hanging.
        await requested.Task.WaitAsync(TimeSpan.FromSeconds(30));
        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => patch);
        // One request shows the cancelled download was not retried, because the retry filters
        // check the token first.
        Assert.Equal(1, _server.Requests["cuo/ClassicUO.exe"]);
        // Lets the held server handler finish before Dispose closes the listener.
        release.SetResult();
    }
}
