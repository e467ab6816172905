/*
 * Defines the JSON shape of the news feed and a window that fetches it after loading and shows
 * every item as plain text with a count. The feed is an object holding an items array, and each
 * entry has optional date, title and body strings mapped through JsonPropertyName. The main window
 * deserializes the same types to show its item count.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace UOPatcher;

/// <summary>
/// Every field is optional; empty or missing fields are skipped when rendering.
/// </summary>
public sealed class NewsItem
{
    [JsonPropertyName("date")]
    public string? Date { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("body")]
    public string? Body { get; set; }
}

public sealed class NewsData
{
    [JsonPropertyName("items")]
    public List<NewsItem>? Items { get; set; }
}

public partial class NewsWindow : Window
{
    private readonly string _newsUrl;

    /// <summary>
    /// The accent colours only the header; an unparsable value keeps the XAML colour.
    /// </summary>
    public NewsWindow(string newsUrl, string accentColorHex)
    {
        InitializeComponent();
        _newsUrl = newsUrl;
        if (TryParseColor(accentColorHex, out var color))
            TxtNewsHeader.Foreground = new SolidColorBrush(color);
        // Fetching waits for Loaded, so the window appears before the network request starts.
        Loaded += (_, _) => LoadNews();
    }

    private async void LoadNews()
    {
        if (string.IsNullOrWhiteSpace(_newsUrl))
        {
            TxtNews.Text = "No news feed configured.";
            TxtNewsCount.Text = "";
            return;
        }

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var json = await http.GetStringAsync(_newsUrl);
            var data = System.Text.Json.JsonSerializer.Deserialize<NewsData>(json);

            if (data?.Items is { Count: > 0 })
            {
                TxtNewsCount.Text = $"{data.Items.Count} item{(data.Items.Count != 1 ? "s" : "")}";

                var sb = new System.Text.StringBuilder();
                // Each item renders as "date  title", then the body, then a blank line; for
                // example, D, T and B give "D  T", "B" and an empty line.
                foreach (var item in data.Items)
                {
                    if (!string.IsNullOrEmpty(item.Date))
                        sb.Append(item.Date).Append("  ");
                    if (!string.IsNullOrEmpty(item.Title))
                        sb.AppendLine(item.Title);
                    if (!string.IsNullOrEmpty(item.Body))
                        sb.AppendLine(item.Body);
                    sb.AppendLine();
                }
                // TrimEnd removes the blank line after the last item.
                TxtNews.Text = sb.ToString().TrimEnd();
            }
            else
            {
                TxtNews.Text = "No news available.";
                TxtNewsCount.Text = "";
            }
        }
        catch
        {
            // A timeout after 5 seconds, an HTTP error and malformed JSON all end here with the
            // same message.
            TxtNews.Text = "Could not load news.";
            TxtNewsCount.Text = "";
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

    private static bool TryParseColor(string hex, out System.Windows.Media.Color color)
    {
        color = default;
        try
        {
            var converted = System.Windows.Media.ColorConverter.ConvertFromString(hex);
            if (converted is System.Windows.Media.Color c)
            {
                color = c;
                return true;
            }
        }
        catch { }
        return false;
    }
}
