/*
 * Runs the window's file browser, plus a few nearby handlers for clearing clipboard history and
 * opening the notes view. The browser is tabbed. Each FileTab in _fileTabs holds one folder path,
 * _activeFileTabIndex picks the shown tab, and ActiveFilesPath reads and writes that tab's path.
 * Sidebar links, the path box, the up button, tab clicks and list double-clicks all set a path and
 * then call ShowActiveFolder. ShowActiveFolder refills FilesList from disk through the shared name
 * filter and redraws the tab strip. Disk-changing actions (new folder, delete, rename) also end by
 * calling ShowActiveFolder so the list matches the disk.
 */
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ClosedXML.Excel;
using Microsoft.Win32;
using PDFtoImage;
using SkiaSharp;
using DWPoint = System.Windows.Point;
using WpfPoint = System.Windows.Point;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Path = System.IO.Path;

namespace DravoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Nothing changes unless the user confirms with OK. Then the in-memory history is emptied,
        /// the empty list is saved, and the list is redrawn with an empty filter.
        /// </summary>
        private void ClipboardClearButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, "Ta bort hela klippbordshistoriken?",
                    "Clipboard", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            _clipboardHistory.Clear();
            SaveClipboardHistory();
            RefreshClipboardList("");
        }

        /// <summary>
        /// Uses 1024-based units: whole bytes below 1024, one decimal for KB and MB, two for GB.
        /// Example: 1536 is not below 1024, so 1536 / 1024.0 = 1.5 gives "1.5 KB". ToString("F1")
        /// uses the current culture, so the decimal separator may be a comma.
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("F1") + " KB";
            if (bytes < 1024 * 1024 * 1024) return (bytes / (1024.0 * 1024)).ToString("F1") + " MB";
            return (bytes / (1024.0 * 1024 * 1024)).ToString("F2") + " GB";
        }

        private void OpenFiles()
        {
            // The flag is set at once rather than after the fade, so a second call during the
            // animation returns here.
            if (_isInFiles) return;
            _isInFiles = true;
            var current = _isPageView ? PageView : GlobeView;
            ViewToggleButton.Visibility = Visibility.Hidden;
            // The first time the view opens, a single tab is created at the user profile folder.
            // Close buttons only appear when more than one tab exists, so this file's code never
            // empties the list again.
            if (_fileTabs.Count == 0)
            {
                _fileTabs.Add(new FileTab
                {
                    Path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                });
                _activeFileTabIndex = 0;
            }
            // The sidebar is rebuilt on every open, so the drive list shows the drives that are
            // ready at this moment.
            BuildFilesSidebar();
            RefreshFileTabs();
            ShowActiveFolder();
            // The old view fades out first. Only in its Completed callback are the views swapped
            // and FilesView faded in from 0, so both views are never visible at the same time.
            var fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
            fadeOut.Completed += (_, _) =>
            {
                current.Visibility = Visibility.Hidden;
                FilesView.Visibility = Visibility.Visible;
                FilesView.Opacity = 0;
                FilesView.BeginAnimation(OpacityProperty, new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade });
            };
            current.BeginAnimation(OpacityProperty, fadeOut);
        }

        private void CloseFiles()
        {
            // _isInFiles stays true until the fade-out completes, and the return target is chosen
            // from _isPageView at that point.
            if (!_isInFiles) return;
            var fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
            fadeOut.Completed += (_, _) =>
            {
                FilesView.Visibility = Visibility.Hidden;
                _isInFiles = false;
                UIElement backTarget = _isPageView ? PageView : GlobeView;
                backTarget.Visibility = Visibility.Visible;
                backTarget.Opacity = 0;
                ViewToggleButton.Visibility = Visibility.Visible;
                var fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade };
                backTarget.BeginAnimation(OpacityProperty, fadeIn);
            };
            FilesView.BeginAnimation(OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Clears the panel and rebuilds it as a quick-access heading with one link per known
        /// folder that exists, then a drives heading with one link per ready drive.
        /// </summary>
        private void BuildFilesSidebar()
        {
            FilesSidebarPanel.Children.Clear();

            var commonPlaces = new (string icon, string label, string path)[]
            {
                ("🏠", "Hem", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)),
                ("🖥", "Skrivbord", Environment.GetFolderPath(Environment.SpecialFolder.Desktop)),
                ("📥", "Hämtade filer", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")),
                ("📘", "Dokument", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
                ("🖼", "Bilder", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
                ("🎵", "Musik", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
                ("🎬", "Video", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
            };

            FilesSidebarPanel.Children.Add(MakeSidebarHeader("SNABBÅTKOMST"));
            foreach (var (icon, label, path) in commonPlaces)
            {
                // GetFolderPath returns an empty string for folders that are not defined on this
                // system; such entries, and paths that do not exist, get no link.
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) continue;
                FilesSidebarPanel.Children.Add(MakeSidebarLink(icon, label, path));
            }

            FilesSidebarPanel.Children.Add(MakeSidebarHeader("ENHETER"));
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Drives that are not ready, such as an empty card reader, are skipped because
                // reading their VolumeLabel throws.
                if (!drive.IsReady) continue;
                // The volume label is preferred over the drive name. Example: label "Data" on
                // "D:\" gives "Data (D:)", while an unlabeled drive shows "D:\ (D:)".
                string label = string.IsNullOrEmpty(drive.VolumeLabel)
                    ? drive.Name
                    : drive.VolumeLabel;
                FilesSidebarPanel.Children.Add(MakeSidebarLink("💾", label + " (" + drive.Name.TrimEnd('\\') + ")", drive.RootDirectory.FullName));
            }
        }

        private FrameworkElement MakeSidebarHeader(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.FromArgb(0x80, 0xff, 0xff, 0xff)),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(8, 12, 0, 6),
            };
        }

        /// <summary>
        /// Returns a flat button. Its replacement template is a rounded Border bound to the
        /// button's own Background and Padding, so the hover brushes set below show directly. The
        /// folder path is captured per button and checked again at click time, because it may have
        /// been removed since the sidebar was built.
        /// </summary>
        private Button MakeSidebarLink(string icon, string label, string path)
        {
            var btn = new Button
            {
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.FromRgb(0xf2, 0xf2, 0xf2)),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 1, 0, 1),
                Cursor = System.Windows.Input.Cursors.Hand,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 12,
            };
            // Without a custom template the standard button chrome would draw its own hover
            // background over the transparent one.
            var btnTemplate = new ControlTemplate(typeof(Button));
            var btnBorderFactory = new FrameworkElementFactory(typeof(Border));
            btnBorderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            btnBorderFactory.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            btnBorderFactory.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var btnContentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            btnBorderFactory.AppendChild(btnContentFactory);
            btnTemplate.VisualTree = btnBorderFactory;
            btn.Template = btnTemplate;
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            panel.Children.Add(new TextBlock { Text = icon, FontSize = 14, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            panel.Children.Add(new TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
            btn.Content = panel;
            btn.MouseEnter += (_, _) => btn.Background = new SolidColorBrush(Color.FromArgb(0x14, 0xff, 0xff, 0xff));
            btn.MouseLeave += (_, _) => btn.Background = System.Windows.Media.Brushes.Transparent;
            btn.Click += (_, _) =>
            {
                if (!Directory.Exists(path)) return;
                // Only the active tab moves to the folder; other tabs keep their paths.
                ActiveFilesPath = path;
                ShowActiveFolder();
            };
            return btn;
        }

        /// <summary>
        /// Throws away and recreates every tab button on each call, so styling follows
        /// _activeFileTabIndex and the current tab count with no per-button state to update.
        /// </summary>
        private void RefreshFileTabs()
        {
            FileTabsPanel.Children.Clear();
            for (int i = 0; i < _fileTabs.Count; i++)
            {
                // The for-loop variable is shared across iterations. Without this copy, every
                // click handler would see _fileTabs.Count instead of its own index.
                int idx = i;
                var tab = _fileTabs[i];
                bool active = i == _activeFileTabIndex;

                var btn = new Button
                {
                    Background = active
                        ? new SolidColorBrush(Color.FromArgb(0x36, 0x80, 0xb0, 0xff))
                        : new SolidColorBrush(Color.FromArgb(0x14, 0xff, 0xff, 0xff)),
                    BorderBrush = active
                        ? new SolidColorBrush(Color.FromArgb(0x99, 0x80, 0xb0, 0xff))
                        : new SolidColorBrush(Color.FromArgb(0x33, 0xff, 0xff, 0xff)),
                    BorderThickness = new Thickness(1),
                    Foreground = System.Windows.Media.Brushes.White,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = 12,
                    Padding = new Thickness(12, 5, 8, 5),
                    Margin = new Thickness(0, 0, 4, 0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                };
                var tabTemplate = new ControlTemplate(typeof(Button));
                var tabBorderFactory = new FrameworkElementFactory(typeof(Border));
                tabBorderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
                tabBorderFactory.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
                tabBorderFactory.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
                tabBorderFactory.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
                tabBorderFactory.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
                var tabContentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
                tabBorderFactory.AppendChild(tabContentFactory);
                tabTemplate.VisualTree = tabBorderFactory;
                btn.Template = tabTemplate;

                var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                panel.Children.Add(new TextBlock { Text = tab.Title, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                // A lone tab gets no close button, which keeps at least one tab in the list.
                if (_fileTabs.Count > 1)
                {
                    var closeBtn = new Button
                    {
                        Content = "×",
                        Background = System.Windows.Media.Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        Foreground = new SolidColorBrush(Color.FromArgb(0xa0, 0xff, 0xff, 0xff)),
                        FontSize = 12,
                        Width = 16,
                        Height = 16,
                        Margin = new Thickness(8, 0, 0, 0),
                        Cursor = System.Windows.Input.Cursors.Hand,
                    };
                    closeBtn.Click += (_, e) =>
                    {
                        // Click bubbles, so without Handled the enclosing tab button would also
                        // fire and select the index that was just removed. Example for the rules
                        // below: tabs 0–3 with 2 active; closing 0 makes 1 active, and closing 3
                        // while 3 is active makes 2 active.
                        e.Handled = true;
                        _fileTabs.RemoveAt(idx);
                        // A tab closed left of the active one moves the active index down with it.
                        if (idx < _activeFileTabIndex) _activeFileTabIndex--;
                        // If the last tab was active and got removed, the active index moves to
                        // the new last tab.
                        if (_activeFileTabIndex >= _fileTabs.Count) _activeFileTabIndex = _fileTabs.Count - 1;
                        RefreshFileTabs();
                        ShowActiveFolder();
                    };
                    panel.Children.Add(closeBtn);
                }
                btn.Content = panel;
                btn.Click += (_, _) =>
                {
                    // Selecting a tab only changes the index; the folder is re-read from disk by
                    // ShowActiveFolder.
                    _activeFileTabIndex = idx;
                    RefreshFileTabs();
                    ShowActiveFolder();
                };
                FileTabsPanel.Children.Add(btn);
            }
        }

        private void FilesNewTabButton_Click(object sender, RoutedEventArgs e)
        {
            // The new tab starts in the same folder as the active tab, or in the profile folder
            // when no valid tab is active, and it becomes the active tab.
            string currentPath = _activeFileTabIndex >= 0 && _activeFileTabIndex < _fileTabs.Count
                ? _fileTabs[_activeFileTabIndex].Path
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            _fileTabs.Add(new FileTab { Path = currentPath });
            _activeFileTabIndex = _fileTabs.Count - 1;
            RefreshFileTabs();
            ShowActiveFolder();
        }

        /// <summary>
        /// Reads give "" when the index is out of range, and writes are then dropped.
        /// Directory.Exists("") is false, so ShowActiveFolder then shows the missing-folder row.
        /// </summary>
        private string ActiveFilesPath
        {
            get => _activeFileTabIndex >= 0 && _activeFileTabIndex < _fileTabs.Count
                ? _fileTabs[_activeFileTabIndex].Path
                : "";
            set
            {
                if (_activeFileTabIndex >= 0 && _activeFileTabIndex < _fileTabs.Count)
                    _fileTabs[_activeFileTabIndex].Path = value;
            }
        }

        /// <summary>
        /// Puts the path in the address box and refills the list. A missing folder gives one
        /// placeholder row with an empty FullPath; double-click, delete and rename all skip rows
        /// like that.
        /// </summary>
        private void ShowActiveFolder()
        {
            string path = ActiveFilesPath;
            FilesPathInput.Text = path;
            FilesList.Items.Clear();
            if (!Directory.Exists(path))
            {
                FilesList.Items.Add(new FileEntry { Name = "(mapp finns inte)", FullPath = "", IsDirectory = false });
                return;
            }
            // The outer try turns a failed folder listing, such as access denied, into a single
            // error row. The inner try blocks drop only the one entry whose info cannot be read.
            try
            {
                var entries = new List<FileEntry>();
                foreach (string dir in Directory.EnumerateDirectories(path))
                {
                    try
                    {
                        var di = new DirectoryInfo(dir);
                        if (!FilesSearchMatches(di.Name)) continue;
                        entries.Add(new FileEntry { Name = di.Name, FullPath = dir, IsDirectory = true, Modified = di.LastWriteTime });
                    }
                    catch { }
                }
                foreach (string file in Directory.EnumerateFiles(path))
                {
                    try
                    {
                        var fi = new FileInfo(file);
                        if (!FilesSearchMatches(fi.Name)) continue;
                        entries.Add(new FileEntry { Name = fi.Name, FullPath = file, IsDirectory = false, Size = fi.Length, Modified = fi.LastWriteTime });
                    }
                    catch { }
                }

                // false sorts before true, so folders come first, then names without regard to
                // case. Example: "b.txt", "A", "a.txt" become "A", "a.txt", "b.txt".
                foreach (var entry in entries.OrderBy(e => !e.IsDirectory).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
                    FilesList.Items.Add(entry);
            }
            catch (Exception ex)
            {
                FilesList.Items.Add(new FileEntry { Name = "(fel: " + ex.Message + ")", FullPath = "" });
            }
            // Redraws the tab strip so each tab's title is read again after the path change.
            if (_activeFileTabIndex >= 0 && _activeFileTabIndex < _fileTabs.Count)
                RefreshFileTabs();
        }

        /// <summary>
        /// An empty filter matches everything. Otherwise the match is a case-insensitive substring,
        /// so "doc" matches "MyDocs.txt". The filter is one field shared by all tabs.
        /// </summary>
        private bool FilesSearchMatches(string name)
        {
            if (string.IsNullOrEmpty(_filesSearchFilter)) return true;
            return name.Contains(_filesSearchFilter, StringComparison.OrdinalIgnoreCase);
        }

        private void FilesPathInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter acts, and Handled keeps the key from going further. A path that does not
            // exist leaves the active tab unchanged and only shows a message.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            string newPath = FilesPathInput.Text.Trim();
            if (Directory.Exists(newPath))
            {
                ActiveFilesPath = newPath;
                ShowActiveFolder();
            }
            else
            {
                MessageBox.Show(this, "Mappen finns inte: " + newPath, "Files", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void FilesSearchInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each keystroke re-reads the whole folder with the new filter.
            _filesSearchFilter = FilesSearchInput.Text ?? "";
            ShowActiveFolder();
        }

        private void FilesUpButton_Click(object sender, RoutedEventArgs e)
        {
            string path = ActiveFilesPath;
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // GetParent returns null at a drive root, so "C:\" stays put. Exceptions from
                // malformed paths are swallowed and the view stays as it was.
                var parent = Directory.GetParent(path);
                if (parent != null)
                {
                    ActiveFilesPath = parent.FullName;
                    ShowActiveFolder();
                }
            }
            catch { }
        }

        private void FilesRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            ShowActiveFolder();
        }

        private void FilesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (FilesList.SelectedItem is not FileEntry entry) return;
            // Skips placeholder and error rows, which have an empty FullPath.
            if (string.IsNullOrEmpty(entry.FullPath)) return;
            if (entry.IsDirectory)
            {
                ActiveFilesPath = entry.FullPath;
                ShowActiveFolder();
            }
            else
            {
                try
                {
                    // UseShellExecute lets the shell open the file with its associated program
                    // rather than trying to run it as an executable.
                    Process.Start(new ProcessStartInfo(entry.FullPath) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Kunde inte öppna: " + ex.Message, "Files", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Picks the first free name: "Ny mapp", then "Ny mapp (2)", "(3)" and so on. The suffix is
        /// incremented before its first use, so "(1)" is never produced.
        /// </summary>
        private void FilesNewFolderButton_Click(object sender, RoutedEventArgs e)
        {
            string path = ActiveFilesPath;
            if (!Directory.Exists(path)) return;
            string baseName = "Ny mapp";
            string candidate = baseName;
            int suffix = 1;
            while (Directory.Exists(Path.Combine(path, candidate)))
            {
                suffix++;
                candidate = baseName + " (" + suffix + ")";
            }
            try
            {
                Directory.CreateDirectory(Path.Combine(path, candidate));
                ShowActiveFolder();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Kunde inte skapa mapp: " + ex.Message, "Files", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void FilesDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Works on every selected row except placeholder rows. If nothing real is selected,
            // nothing is asked.
            var selected = FilesList.SelectedItems.OfType<FileEntry>().Where(en => !string.IsNullOrEmpty(en.FullPath)).ToList();
            if (selected.Count == 0) return;
            string prompt = selected.Count == 1
                ? "Radera '" + selected[0].Name + "'?"
                : $"Radera {selected.Count} objekt?";
            if (MessageBox.Show(this, prompt, "Files", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            // A failed entry is reported on its own and the loop goes on with the rest. The list
            // is refreshed once at the end, so the rows that did get deleted disappear.
            foreach (var entry in selected)
            {
                try
                {
                    // Folders are deleted with all their contents.
                    if (entry.IsDirectory) Directory.Delete(entry.FullPath, recursive: true);
                    else File.Delete(entry.FullPath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Kunde inte radera " + entry.Name + ": " + ex.Message, "Files", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            ShowActiveFolder();
        }

        private void FilesRenameButton_Click(object sender, RoutedEventArgs e)
        {
            if (FilesList.SelectedItem is not FileEntry entry) return;
            if (string.IsNullOrEmpty(entry.FullPath)) return;
            var dlg = new RenameDialog(entry.Name) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            string newName = dlg.NewName;
            // A blank name, or the same name as before, leaves the entry alone.
            if (string.IsNullOrWhiteSpace(newName) || newName == entry.Name) return;
            try
            {
                // The new name is placed in the entry's current folder. A target that already
                // exists makes Move throw, and that is shown as an error.
                string newPath = Path.Combine(Path.GetDirectoryName(entry.FullPath)!, newName);
                if (entry.IsDirectory) Directory.Move(entry.FullPath, newPath);
                else File.Move(entry.FullPath, newPath);
                ShowActiveFolder();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Kunde inte döpa om: " + ex.Message, "Files", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds the path under local application data on every access. CreateDirectory creates it
        /// if it is missing and does nothing if it already exists.
        /// </summary>
        private static string NotesDir
        {
            get
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DravoLor", "notes");
                Directory.CreateDirectory(root);
                return root;
            }
        }

        /// <summary>
        /// Uses the same guard flag and fade pattern as OpenFiles. If the list is still empty after
        /// reloading, a welcome note is created and the list is reloaded so it shows. The first
        /// note is selected when nothing is selected yet.
        /// </summary>
        private void OpenNotes()
        {
            if (_isInNotes) return;
            _isInNotes = true;

            var current = _isPageView ? PageView : GlobeView;
            ViewToggleButton.Visibility = Visibility.Hidden;

            ReloadNoteList();
            if (NotesList.Items.Count == 0)
            {
                CreateNote("Välkommen", DefaultWelcomeContent());
                ReloadNoteList();
            }
            if (NotesList.Items.Count > 0 && NotesList.SelectedIndex < 0)
                NotesList.SelectedIndex = 0;

            var fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
            fadeOut.Completed += (_, _) =>
            {
                current.Visibility = Visibility.Hidden;
                NotesView.Visibility = Visibility.Visible;
                NotesView.Opacity = 0;
                NotesView.BeginAnimation(OpacityProperty, new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade });
            };
            current.BeginAnimation(OpacityProperty, fadeOut);
        }

    }
}
