using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DravoLor
{
    public partial class MainWindow
    {
        /// <summary>KodHjälps samtal; läses från AiHistoryFile första gången det behövs.</summary>
        private AiConversation? _aiConversation;

        private static string AiHistoryFile => Path.Combine(DravoLorDataDir("KodHjalp"), "history.json");

        /// <summary>Ett meddelande i KodHjälp; FileName är satt när texten kom från en fil.</summary>
        private sealed class AiMessage
        {
            public string Sender { get; set; } = "";
            public string Text { get; set; } = "";
            public string? FileName { get; set; }
        }

        private sealed class AiConversation
        {
            public List<AiMessage> Messages { get; set; } = new();
        }

        /// <summary>Det sparade samtalet; en saknad eller trasig fil ger ett tomt samtal.</summary>
        private AiConversation GetAiConversation()
        {
            if (_aiConversation == null)
            {
                try { _aiConversation = JsonSerializer.Deserialize<AiConversation>(File.ReadAllText(AiHistoryFile)); } catch { }
                _aiConversation ??= new AiConversation();
            }
            return _aiConversation;
        }

        private void SaveHistory()
        {
            // A failed write keeps the conversation in memory until the next save succeeds.
            try { File.WriteAllText(AiHistoryFile, JsonSerializer.Serialize(GetAiConversation())); } catch { }
        }

        private UIElement RenderMessageBubble(AiMessage msg)
            => CreateMessageBubble(msg.Sender, msg.FileName == null ? msg.Text : $"📄 {msg.FileName}\n{msg.Text}");

        /// <summary>
        /// En bubbla som i Matrix-chatten: egna meddelanden ("Du") till höger, svaren till vänster.
        /// Texten går att markera och kopiera.
        /// </summary>
        private UIElement CreateMessageBubble(string sender, string text)
        {
            bool mine = sender == "Du";
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = sender, FontSize = 11, Opacity = 0.7, Margin = new Thickness(0, 0, 0, 4) });
            panel.Children.Add(new TextBox
            {
                Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent, Foreground = System.Windows.Media.Brushes.White,
            });
            return new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    mine ? System.Windows.Media.Color.FromArgb(0x33, 0x70, 0xa0, 0xff)
                         : System.Windows.Media.Color.FromArgb(0x18, 0xff, 0xff, 0xff)),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 8, 12, 8),
                MaxWidth = 720,
                HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 4),
                Child = panel,
            };
        }

        /// <summary>
        /// Rebuilds the panel from the active tab. With no tab, the panel stays empty.
        /// </summary>
        private void LoadHistoryIntoPanel()
        {
            ResponsePanel.Children.Clear();

            var tab = GetAiConversation();
            if (tab == null) return;

            foreach (var msg in tab.Messages)
            {
                ResponsePanel.Children.Add(RenderMessageBubble(msg));
            }

            // The scroll waits 50 ms for the new bubbles to lay out. Dispatcher.Invoke brings it
            // back to the UI thread.
            _ = Task.Delay(50).ContinueWith(_ => Dispatcher.Invoke(() => ResponseScroll.ScrollToEnd()));
        }

        /// <summary>
        /// Only messages on an active tab are stored and saved; without a tab, the bubble is only
        /// shown.
        /// </summary>
        private void AddMessageToPanel(string sender, string text)
        {
            var tab = GetAiConversation();
            var msg = new AiMessage { Sender = sender, Text = text };

            if (tab != null)
            {
                // "File: a.cs\ncode" splits into FileName "a.cs" and Text "code". 6 is the length
                // of "File: ".
                if (text.StartsWith("File: ") && text.IndexOf('\n') > 0)
                {
                    int firstNewLine = text.IndexOf('\n');
                    msg.FileName = text.Substring(6, firstNewLine - 6).Trim();
                    msg.Text = text.Substring(firstNewLine + 1);
                }

                tab.Messages.Add(msg);
                SaveHistory();

                // Ensure thread safety even if summoned from background threads (like Groq/Gemini API responses)
                Dispatcher.Invoke(() => ResponsePanel.Children.Add(RenderMessageBubble(msg)));
            }
            else
            {
                Dispatcher.Invoke(() => ResponsePanel.Children.Add(CreateMessageBubble(sender, text)));
            }
        }

        /// <summary>
        /// A string counts as a URL if it has a known scheme, or ends in a listed letters-only TLD.
        /// "example.com" passes; "notes.txt" and "v1.2" do not.
        /// </summary>
        private static bool IsUrl(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            // Any space, tab or newline rules the text out.
            if (s.Contains(' ') || s.Contains('\n') || s.Contains('\t')) return false;

            bool hasScheme = s.StartsWith("http://",  StringComparison.OrdinalIgnoreCase) ||
                             s.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                             s.StartsWith("ftp://",   StringComparison.OrdinalIgnoreCase) ||
                             s.StartsWith("file://",  StringComparison.OrdinalIgnoreCase);
            if (hasScheme) return true;

            var parts = s.Split('.');
            if (parts.Length < 2) return false;

            string tld = parts[parts.Length - 1].ToLowerInvariant();
            // The last segment must be 2 to 10 lowercase letters after ToLowerInvariant.
            if (tld.Length < 2 || tld.Length > 10) return false;
            if (!System.Text.RegularExpressions.Regex.IsMatch(tld, @"^[a-z]+$")) return false;

            string[] commonTlds = new[]
            {
                "com", "net", "org", "edu", "gov", "mil", "int",
                "io", "ai", "co", "dev", "app", "me", "us", "uk",
                "info", "biz", "xyz", "cloud", "tech", "design", "blog",
                "se", "go", "no", "fi", "dk", "ru", "de", "fr", "es", "it", "jp", "cn", "in", "br", "ca"
            };

            return commonTlds.Contains(tld);
        }
    }
}
