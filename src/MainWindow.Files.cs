using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DravoLor
{
    public partial class MainWindow
    {
        private bool _isInFiles;
        /// <summary>Så många poster behåller klippbordshistoriken; fästa poster tas aldrig bort.</summary>
        private const int ClipboardHistoryMax = 200;

        private static string ClipboardHistoryFile => System.IO.Path.Combine(DravoLorDataDir("Clipboard"), "history.json");

        /// <summary>
        /// Läser in den sparade historiken och läser sedan klippbordets text varje sekund. Ny text
        /// läggs först; finns den redan flyttas den upp och behåller sin nål.
        /// </summary>
        private void StartClipboardWatcher()
        {
            try
            {
                if (System.IO.File.Exists(ClipboardHistoryFile))
                    _clipboardHistory = JsonSerializer.Deserialize<List<ClipboardEntry>>(System.IO.File.ReadAllText(ClipboardHistoryFile)) ?? new();
            }
            catch { }
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, _) =>
            {
                string text;
                // Another program may hold the clipboard open; the next tick tries again.
                try { text = Clipboard.ContainsText() ? Clipboard.GetText() : ""; } catch { return; }
                if (text.Length == 0 || text == _clipboardLastSeen) return;
                _clipboardLastSeen = text;
                var old = _clipboardHistory.Find(c => c.Text == text);
                if (old != null) _clipboardHistory.Remove(old);
                _clipboardHistory.Insert(0, new ClipboardEntry { Text = text, Pinned = old?.Pinned == true });
                // The oldest unpinned entries go first when the list is full.
                while (_clipboardHistory.Count > ClipboardHistoryMax)
                {
                    int last = _clipboardHistory.FindLastIndex(c => !c.Pinned);
                    if (last < 0) break;
                    _clipboardHistory.RemoveAt(last);
                }
                SaveClipboardHistory();
                if (ClipboardView.IsVisible) RefreshClipboardList(ClipboardFilterInput.Text);
            };
            timer.Start();
        }

        private void SaveClipboardHistory()
        {
            // A failed write keeps the history in memory until the next save succeeds.
            try { System.IO.File.WriteAllText(ClipboardHistoryFile, JsonSerializer.Serialize(_clipboardHistory)); } catch { }
        }

        /// <summary>
        /// Listar posterna som innehåller filtret (skiftlägesokänsligt), fästa först och annars
        /// nyast först.
        /// </summary>
        private void RefreshClipboardList(string filter)
        {
            ClipboardList.Items.Clear();
            foreach (var entry in _clipboardHistory
                         .Where(c => c.Text.Contains(filter, StringComparison.OrdinalIgnoreCase))
                         .OrderByDescending(c => c.Pinned))
                ClipboardList.Items.Add(entry);
        }

        private void ToggleClipboardPin(ClipboardEntry entry)
        {
            entry.Pinned = !entry.Pinned;
            SaveClipboardHistory();
            RefreshClipboardList(ClipboardFilterInput.Text);
        }

        private void OpenClipboard()
        {
            RefreshClipboardList(ClipboardFilterInput.Text);
            ShowFeatureView(ClipboardView);
        }

        private void ClipboardFilterInput_TextChanged(object sender, TextChangedEventArgs e) =>
            RefreshClipboardList(ClipboardFilterInput.Text);

        private void ClipboardBackButton_Click(object sender, RoutedEventArgs e) => BackToMain();

        /// <summary>
        /// Double-click toggles the pin. With nothing selected, or a non-clipboard item, nothing
        /// happens.
        /// </summary>
        private void ClipboardList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ClipboardList.SelectedItem is ClipboardEntry item)
            {
                ToggleClipboardPin(item);
            }
        }

        /// <summary>
        /// Files leaves through BackToMain.
        /// </summary>
        private void FilesBackButton_Click(object sender, RoutedEventArgs e) => BackToMain();
    }

    /// <summary>
    /// En flik i filhanteraren; rubriken är mappens namn.
    /// </summary>
    internal sealed class FileTab
    {
        public string Path { get; set; } = "";
        public string Title
        {
            get
            {
                var name = System.IO.Path.GetFileName(Path.TrimEnd('\\', '/'));
                return string.IsNullOrEmpty(name) ? Path : name;
            }
        }
    }

    /// <summary>
    /// En rad i fillistan. En tom FullPath betyder en informationsrad.
    /// </summary>
    internal sealed class FileEntry
    {
        public string Name { get; set; } = "";
        public string FullPath { get; set; } = "";
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
        public DateTime Modified { get; set; }
    }

    /// <summary>
    /// En post i klippbordshistoriken. Fästa poster ligger först.
    /// </summary>
    internal sealed class ClipboardEntry
    {
        public string Text { get; set; } = "";
        public bool Pinned { get; set; }
        public override string ToString()
        {
            var line = Text.Replace("\r", " ").Replace("\n", " ");
            if (line.Length > 120) line = line[..120] + "…";
            return (Pinned ? "📌 " : "") + line;
        }
    }

    /// <summary>
    /// Frågar efter ett nytt namn; NewName är satt när användaren tryckt OK.
    /// </summary>
    internal sealed class RenameDialog : Window
    {
        public string NewName { get; private set; } = "";

        public RenameDialog(string name)
        {
            Title = "Byt namn";
            Width = 360;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            var box = new TextBox { Text = name, Margin = new Thickness(12) };
            var ok = new Button { Content = "OK", IsDefault = true, Width = 80, Margin = new Thickness(12, 0, 12, 12), HorizontalAlignment = HorizontalAlignment.Right };
            ok.Click += (_, _) => { NewName = box.Text.Trim(); DialogResult = NewName.Length > 0; };
            var panel = new StackPanel();
            panel.Children.Add(box);
            panel.Children.Add(ok);
            Content = panel;
            Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        }
    }
}
