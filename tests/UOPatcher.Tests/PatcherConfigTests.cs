/*
 * Checks that saving the configuration twice over a file it left read-only still works. It also
 * checks that the fields set before saving are written, that untouched fields keep a fresh
 * config's values, and that the file ends up read-only again.
 */
using System.Text.Json;

namespace UOPatcher.Tests;

/// <summary>The Settings window's Save, as SettingsWindow.BtnSave_Click does it.</summary>
public sealed class PatcherConfigTests
{
    [Fact]
    public void Save_WritesOverTheLockedFile_AndLocksItAgain()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "patcher-config.json");
        var config = new PatcherConfig();
        // This first save creates the file and leaves it read-only, so the saves below must write
        // over a locked file.
        config.Save();

        config.UoDirectory = @"C:\UO";
        config.ClientVersion = "7.0.95.0";
        config.Plugins = "Razor.dll";
        config.PatchBaseUrl = "http://127.0.0.1/patches";
        config.AutoUpdate = true;
        config.SaveAccount = true;
        config.Save();
        // The second save in a row writes over the read-only file left by the one before it.
        config.Save();

        var saved = JsonSerializer.Deserialize<PatcherConfig>(File.ReadAllText(path))!;
        Assert.Equal(@"C:\UO", saved.UoDirectory);
        Assert.Equal("7.0.95.0", saved.ClientVersion);
        Assert.Equal("Razor.dll", saved.Plugins);
        Assert.Equal("http://127.0.0.1/patches", saved.PatchBaseUrl);
        Assert.True(saved.AutoUpdate);
        Assert.True(saved.SaveAccount);
        Assert.Equal("", saved.ServerName);
        Assert.Empty(saved.Components);
        Assert.True(File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly));
    }
}
