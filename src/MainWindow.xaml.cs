/*
 * Drives the launcher's main window. The constructor loads the configuration, applies its
 * branding, probes the game server over TCP and counts the news items. It then wires the Loaded
 * event to the patcher update check and, when auto-update is on, to a patch run. RunPatchAsync
 * patches the enabled components one at a time through PatcherCore, reports progress to the UI
 * through Progress<T>, and uses _isPatching and a cancellation source shared with the Cancel
 * button to stop overlapping runs. Play rewrites the client settings file, builds the ClassicUO
 * command line from the configuration and shuts the launcher down once the client has started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace UOPatcher;

public partial class MainWindow : Window
{
    private readonly PatcherConfig _config;
    /// <summary>
    /// Exists only while a patch run is active: RunPatchAsync creates it, the Cancel button signals
    /// it, and the same run's finally block disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _patchCts;
    /// <summary>
    /// Set before the first await in RunPatchAsync, so neither the Update button nor the
    /// auto-update handler can start a second run while one is awaiting.
    /// </summary>
    private bool _isPatching;

    // Component badge indicators (small status dots)
    private readonly Dictionary<string, Ellipse> _componentBadges = new(StringComparer.OrdinalIgnoreCase);

    public MainWindow()
    {
        InitializeComponent();
        // Loaded before anything else in the constructor, because ApplyBranding, the server probe
        // and the news count all read _config.
        _config = PatcherConfig.Load();

        // Register component badges
        _componentBadges["cuo"] = BadgeCuo;
        // Keys are matched case-insensitively against component names; a component with no entry
        // here never gets a badge colour in SetComponentBadge.
        _componentBadges["uofiles"] = BadgeUoFiles;
        _componentBadges["razor"] = BadgeRazor;

        ApplyBranding();
        // Both calls are async void, so they start here and finish later on the UI thread; the
        // constructor does not wait for the network.
        CheckServerStatus();
        LoadNews();

        // Deferring to Loaded lets the window appear before network or patch work begins; the
        // handlers run in the order they were subscribed.
        Loaded += async (_, _) => await CheckForPatcherUpdateAsync();

        // Auto-update needs both the flag and a non-blank patch URL; otherwise patching only
        // starts from the Update button.
        if (_config.AutoUpdate && !string.IsNullOrWhiteSpace(_config.PatchBaseUrl))
            Loaded += async (_, _) => await RunPatchAsync();
    }

    private void ApplyBranding()
    {
        Title = _config.WindowTitle;
        TxtServerName.Text = _config.ServerName.ToUpperInvariant();
        TxtSubtitle.Text = _config.Subtitle;
        TxtVersion.Text = "v1.0 — " + _config.WindowTitle;
        TxtTitleBar.Text = _config.WindowTitle.ToUpperInvariant();

        // An accent that does not parse as a colour leaves the XAML defaults in place.
        if (TryParseColor(_config.AccentColor, out var accent))
        {
            var brush = new SolidColorBrush(accent);
            PatchTitle.Foreground = brush;
            TitleGlow.Color = accent;
            ProgressGrad1.Color = accent;
            // The second gradient stop is the accent lightened by 40 per channel and capped at
            // 255; for example, accent (224,160,48) gives (255,200,88).
            var lighter = Color.FromRgb(
                (byte)Math.Min(255, accent.R + 40),
                (byte)Math.Min(255, accent.G + 40),
                (byte)Math.Min(255, accent.B + 40));
            ProgressGrad2.Color = lighter;
        }

        // Load background image
        try
        {
            // Any exception while loading the packed image falls through to the catch, which shows
            // the solid background instead.
            var bgUri = new Uri("pack://application:,,,/Assets/main-bg.png");
            BgImage.Source = new BitmapImage(bgUri);
            BgImage.Visibility = Visibility.Visible;
            BgSolid.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // Fallback to solid background
            BgImage.Visibility = Visibility.Collapsed;
            BgSolid.Visibility = Visibility.Visible;
        }
    }

    // ──────────────────────────────────────────────
    // Event Handlers
    // ──────────────────────────────────────────────

    private void BtnPlay_Click(object sender, RoutedEventArgs e)
    {
        // The path is checked first, so a missing executable returns before the settings file is
        // touched.
        if (!File.Exists(_config.CuoExePath))
        {
            MessageBox.Show(
                $"ClassicUO.exe not found at:\n{_config.CuoExePath}\n\n" +
                $"Run Update first or place the client files in the Client folder.",
                _config.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        try
        {
            // The settings file is rewritten on every launch, before the client starts, so the
            // client reads the configured server and port.
            EnsureLockedCuoSettings();

            // Each option is appended with a leading space, so the final string begins with a
            // space whenever any option is set.
            var args = string.Empty;
            if (_config.SaveAccount)
                args += " -saveaccount true";
            if (_config.AutoLogin)
                args += " -autologin true";
            if (!string.IsNullOrWhiteSpace(_config.UoDirectory))
            {
                // A relative UO directory is resolved against ClientDir. For example, "UO" with
                // ClientDir C:\Launcher\Client becomes C:\Launcher\Client\UO, which Quote leaves
                // unquoted because it contains no space.
                var uoPath = System.IO.Path.IsPathRooted(_config.UoDirectory)
                    ? _config.UoDirectory
                    : System.IO.Path.Combine(_config.ClientDir, _config.UoDirectory);
                args += " -uopath " + Quote(uoPath);
            }
            if (!string.IsNullOrWhiteSpace(_config.ClientVersion))
                args += " -clientversion " + _config.ClientVersion;

            // Load any configured client plugins.
            if (!string.IsNullOrWhiteSpace(_config.Plugins))
                args += " -plugins " + Quote(_config.Plugins);

            // With UseShellExecute false the executable is started directly, and WorkingDirectory
            // makes relative paths in the new process resolve from ClientDir.
            Process.Start(new ProcessStartInfo
            {
                FileName = _config.CuoExePath,
                Arguments = args,
                WorkingDirectory = _config.ClientDir,
                UseShellExecute = false,
                CreateNoWindow = true
            });

            // Close the launcher once the game has been handed off.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // A launch failure is reported and the launcher stays open; EnsureLockedCuoSettings
            // swallows its own errors, so it does not reach this point.
            MessageBox.Show(
                $"Failed to launch ClassicUO:\n{ex.Message}",
                _config.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        // The dialog receives the same _config instance this window uses, and it is modal.
        var settings = new SettingsWindow(_config) { Owner = this };
        settings.ShowDialog();
    }

    private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Backs up the _isPatching guard at the top of RunPatchAsync.
        if (!_isPatching)
            await RunPatchAsync();
    }

    private async Task CheckForPatcherUpdateAsync()
    {
        await Task.CompletedTask;
    }

    // ──────────────────────────────────────────────
    // Patching
    // ──────────────────────────────────────────────

    private async Task RunPatchAsync()
    {
        if (_isPatching) return;
        if (string.IsNullOrWhiteSpace(_config.PatchBaseUrl))
        {
            MessageBox.Show("No patch URL configured.\nSet patchBaseUrl in patcher-config.json.",
                _config.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Both are set before any await, so a click that arrives during the run sees _isPatching
        // as true.
        _isPatching = true;
        _patchCts = new CancellationTokenSource();

        // Showing the overlay disables Play, Update and Settings and enables Cancel until finally
        // hides it again.
        SetPatchOverlayVisible(true);

        try
        {
            using var patcher = new PatcherCore();
            // A Progress<T> created on the UI thread posts each report back to that thread, so
            // OnPatchProgress can update controls directly.
            var progress = new Progress<PatchProgress>(OnPatchProgress);
            bool anyUpdated = false;

            // The enabled components are copied into a list and patched one after another in their
            // configured order.
            var components = _config.Components.Where(c => c.Enabled).ToList();
            foreach (var component in components)
            {
                // Cancellation is checked between components and is also passed into each patch
                // call.
                _patchCts.Token.ThrowIfCancellationRequested();

                PatchTitle.Text = $"Updating {component.Label}...";
                SetComponentBadge(component.Name, "#89b4fa"); // Blue = in progress

                var updated = await patcher.PatchComponentAsync(
                    component, _config.PatchBaseUrl, _config.ClientDir, progress, _patchCts.Token);

                // A badge turns green only after its component returns without throwing; a
                // component that fails or is cancelled stays blue.
                SetComponentBadge(component.Name, "#a6e3a1"); // Green = done
                // True if at least one component reported a change; this decides which completion
                // title is shown.
                anyUpdated |= updated;
            }

            PatchTitle.Text = anyUpdated ? "Update Complete!" : "Everything Up to Date!";
            PatchStatus.Text = anyUpdated
                ? "All components have been updated."
                : "No updates available.";
            PatchComponent.Text = "";
            PatchFile.Text = "";
            PatchSpeed.Text = "";
            PatchFileCount.Text = "";
            // The bar is forced to 100% whatever the last reported percentage was.
            PatchProgressBar.Value = 100;
            PatchPercent.Text = "100%";

            // Keeps the result on screen for two seconds before finally hides the overlay.
            await Task.Delay(2000);
        }
        catch (OperationCanceledException)
        {
            PatchTitle.Text = "Update Cancelled";
            PatchStatus.Text = "The update was cancelled.";
            await Task.Delay(1500);
        }
        catch (Exception ex)
        {
            // Diagnostics must never prevent showing the player the real error.
            var diagUrl = string.IsNullOrWhiteSpace(_config.PatchBaseUrl)
                ? null
                : _config.PatchBaseUrl.TrimEnd('/') + "/cuo/patch-manifest.json";
            // The probe URL is the patch base with trailing slashes trimmed, followed by
            // /cuo/patch-manifest.json; for example, a base ending "/files/" gives
            // ".../files/cuo/patch-manifest.json".
            string? logPath = null;
            try
            {
                // If writing the diagnostic throws, logPath stays null and ShowFailureDialog falls
                // back to an OK-only message.
                logPath = await Diagnostics.WriteDiagnosticAsync(
                    ex,
                    diagUrl,
                    httpTimeout: TimeSpan.FromMinutes(10));
            }
            catch
            {
                // The diagnostic file is a bonus; never let it mask the original error.
            }

            ShowFailureDialog(ex, logPath);
        }
        finally
        {
            // Runs after success, cancellation and error alike, so the buttons are re-enabled and
            // a new run can start.
            _patchCts?.Dispose();
            _patchCts = null;
            _isPatching = false;
            SetPatchOverlayVisible(false);
        }
    }

    private void BtnCancelPatch_Click(object sender, RoutedEventArgs e)
    {
        // Only signals the token. The run throws OperationCanceledException at its next check or
        // inside the patch call, and after a run has finished this call does nothing because the
        // source is null.
        _patchCts?.Cancel();
        BtnCancelPatch.IsEnabled = false;
    }

    private void OnPatchProgress(PatchProgress p)
    {
        // Called on UI thread via Progress<T>
        PatchComponent.Text = p.ComponentLabel;
        PatchStatus.Text = p.Status;
        PatchFile.Text = p.CurrentFile;
        PatchProgressBar.Value = p.Percentage;
        // Shown rounded to a whole number, so 42.6 displays as 43%. When TotalFiles is 0, the file
        // count text is left as it was.
        PatchPercent.Text = $"{p.Percentage:F0}%";
        PatchSpeed.Text = p.SpeedDisplay;

        // File count if we're scanning
        if (p.TotalFiles > 0)
            PatchFileCount.Text = $"{p.FilesCompleted} / {p.TotalFiles} files";
    }

    private void SetPatchOverlayVisible(bool visible)
    {
        PatchOverlay.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        BtnPlay.IsEnabled = !visible;
        BtnUpdate.IsEnabled = !visible;
        BtnSettings.IsEnabled = !visible;
        BtnCancelPatch.IsEnabled = visible;

        // Showing the overlay clears the previous run's values; hiding it leaves them as they are.
        if (visible)
        {
            PatchProgressBar.Value = 0;
            PatchPercent.Text = "0%";
            PatchFile.Text = "";
            PatchSpeed.Text = "";
            PatchComponent.Text = "";
            PatchFileCount.Text = "";
        }
    }

    // ──────────────────────────────────────────────
    // Component Badges
    // ──────────────────────────────────────────────

    private void SetComponentBadge(string componentName, string hexColor)
    {
        // An unknown component name or an unparsable colour is ignored without any visible change.
        if (_componentBadges.TryGetValue(componentName, out var badge) &&
            TryParseColor(hexColor, out var color))
        {
            badge.Fill = new SolidColorBrush(color);
        }
    }

    // ──────────────────────────────────────────────
    // Server Status
    // ──────────────────────────────────────────────

    private async void CheckServerStatus()
    {
        try
        {
            using var client = new TcpClient();
            var connectTask = client.ConnectAsync(_config.ServerIp, _config.ServerPort);
            // Races the connect against a 3000 ms delay to cap the wait. If the delay wins, the
            // status is set to offline and the using block disposes the client.
            var completed = await Task.WhenAny(connectTask, Task.Delay(3000));

            if (completed == connectTask && client.Connected)
            {
                // Online
                var onlineColor = Color.FromRgb(0x44, 0xFF, 0x44);
                StatusDotBrush.Color = onlineColor;
                StatusGlow.Color = onlineColor;
                StatusGlow.Opacity = 0.6;
                StatusText.Text = $"Server Online — {_config.ServerIp}:{_config.ServerPort}";
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xFF, 0xAA));
            }
            else
            {
                SetOffline();
            }
        }
        catch
        {
            SetOffline();
        }
    }

    /// <summary>
    /// Shared by the timeout, failed-connect and exception paths of CheckServerStatus.
    /// </summary>
    private void SetOffline()
    {
        var offlineColor = Color.FromRgb(0xFF, 0x66, 0x66);
        StatusDotBrush.Color = offlineColor;
        StatusGlow.Color = offlineColor;
        StatusGlow.Opacity = 0.4;
        StatusText.Text = $"Server Offline — {_config.ServerIp}:{_config.ServerPort}";
        StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xAA, 0xAA));
    }

    // ──────────────────────────────────────────────
    // News System
    // ──────────────────────────────────────────────

    private async void LoadNews()
    {
        // Only the item count is shown here; NewsWindow fetches the feed again to show the full
        // text.
        if (string.IsNullOrWhiteSpace(_config.NewsUrl))
        {
            TxtNewsCount.Text = "";
            return;
        }

        try
        {
            // Timeout of 5 seconds; any network, HTTP or JSON failure clears the count in the
            // catch.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var json = await http.GetStringAsync(_config.NewsUrl);
            var data = System.Text.Json.JsonSerializer.Deserialize<NewsData>(json);

            if (data?.Items is { Count: > 0 })
            {
                // Pluralises the label: 1 gives "1 item" and 3 gives "3 items".
                TxtNewsCount.Text = $"{data.Items.Count} item{(data.Items.Count != 1 ? "s" : "")}";
            }
            else
            {
                TxtNewsCount.Text = "";
            }
        }
        catch
        {
            TxtNewsCount.Text = "";
        }
    }

    private void BtnNews_Click(object sender, RoutedEventArgs e)
    {
        var newsWindow = new NewsWindow(_config.NewsUrl, _config.AccentColor) { Owner = this };
        newsWindow.ShowDialog();
    }

    // ──────────────────────────────────────────────
    // Diagnostics & failure reporting
    // ──────────────────────────────────────────────

    private async void BtnDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the clicked button blocks overlapping diagnostic runs; finally re-enables it
        // on every exit, including the early return.
        if (sender is Button button)
            button.IsEnabled = false;

        try
        {
            var diagUrl = string.IsNullOrWhiteSpace(_config.PatchBaseUrl)
                ? null
                : _config.PatchBaseUrl.TrimEnd('/') + "/cuo/patch-manifest.json";

            string? path = null;
            try
            {
                // Passes no exception, unlike the failure path in RunPatchAsync, with the same
                // probe URL and ten-minute HTTP timeout.
                path = await Diagnostics.WriteDiagnosticAsync(
                    null,
                    probeUrl: diagUrl,
                    httpTimeout: TimeSpan.FromMinutes(10));
            }
            catch
            {
                // handled below
            }

            // Reached both when the write returned null and when it threw.
            if (path == null)
            {
                MessageBox.Show(
                    "Could not write a diagnostic file. Check that the launcher folder is writable.",
                    _config.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show(
                    $"Diagnostic saved to:\n{path}\n\nOpen the Logs folder now?",
                    _config.WindowTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                OpenLogsFolder();
            }
        }
        finally
        {
            if (sender is Button b)
                b.IsEnabled = true;
        }
    }

    private void ShowFailureDialog(Exception ex, string? logPath)
    {
        string message;
        if (logPath != null)
        {
            message = $"Update failed: {ex.Message}\n\n" +
                      $"A diagnostic file was saved to:\n{logPath}\n\n" +
                      "Please send this file to support on Discord.\n\n" +
                      "Open the Logs folder now?";
        }
        else
        {
            message = $"Update failed: {ex.Message}\n\n(A diagnostic file could not be written.)";
        }

        // Yes/No is offered only when a log path exists, so the result can be Yes only in that
        // case.
        var buttons = logPath != null ? MessageBoxButton.YesNo : MessageBoxButton.OK;
        var result = MessageBox.Show(message, _config.WindowTitle, buttons, MessageBoxImage.Error);

        if (result == MessageBoxResult.Yes)
            OpenLogsFolder();
    }

    private static void OpenLogsFolder()
    {
        try
        {
            var dir = Diagnostics.GetLogsDirectory();
            // The folder is created first so Explorer has something to open even before any log
            // exists, and the path is quoted so spaces survive.
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + dir + "\"",
                UseShellExecute = true
            });
        }
        catch
        {
            // Never block error reporting on Explorer.
        }
    }

    // ──────────────────────────────────────────────
    // Window Controls
    // ──────────────────────────────────────────────

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();
    private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

    // ──────────────────────────────────────────────
    // Helpers
    // ──────────────────────────────────────────────

    private static string Quote(string value)
    {
        // For example, "C:\Program Files\UO" is wrapped in quotes, while "C:\UO" is returned
        // unchanged.
        if (value.Contains(' '))
            return $"\"{value}\"";
        return value;
    }

    private static bool TryParseColor(string hex, out Color color)
    {
        color = default;
        try
        {
            // Accepts colour names and # hex strings such as #RRGGBB. An invalid string throws,
            // and the empty catch turns that into false.
            var converted = ColorConverter.ConvertFromString(hex);
            if (converted is Color c)
            {
                color = c;
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Writes the ClassicUO settings file with empty login fields and the configured server,
    /// then marks it read-only and hidden.
    /// </summary>
    private void EnsureLockedCuoSettings()
    {
        // Any failure is swallowed, so the launch goes ahead with whatever settings file already
        // exists.
        try
        {
            // The settings file path is ClientDir\Data\Client\settings.json.
            var dataClient = System.IO.Path.Combine(_config.ClientDir, "Data", "Client");
            var settingsFile = System.IO.Path.Combine(dataClient, "settings.json");

            if (!Directory.Exists(dataClient))
                Directory.CreateDirectory(dataClient);

            var doc = new
            {
                username = "",
                password = "",
                ip = _config.ServerIp,
                address = _config.ServerIp,
                port = _config.ServerPort,
                window_size = new { width = 1024, height = 768 }
            };

            var json = System.Text.Json.JsonSerializer.Serialize(doc, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });

            // A read-only attribute left by the previous launch would make WriteAllText fail, so
            // the attributes are reset to Normal first.
            if (File.Exists(settingsFile))
                File.SetAttributes(settingsFile, FileAttributes.Normal);

            File.WriteAllText(settingsFile, json);
            var fi = new FileInfo(settingsFile);
            // Assigning Attributes replaces every earlier flag, leaving only ReadOnly and Hidden.
            fi.Attributes = FileAttributes.ReadOnly | FileAttributes.Hidden;
        }
        catch
        {
            // Non-fatal — player can still use the in-game login screen.
        }
    }
}
