/*
 * Runs the notes view, the Apps (office) launcher and the start of the Documents editor inside the
 * main window. Notes are .md files in NotesDir, listed newest first and filtered by file name or
 * file content. Picking one loads its text into NoteEditor as one paragraph per line, with larger
 * type for heading lines. Title and text edits start a 700 ms debounced save, which is flushed
 * before switching note, creating a note or closing the view, and a changed title renames the
 * file. _suppressNoteEvents is raised around programmatic changes so they do not count as edits,
 * and the office methods fade between views, tracked by _isInOffice and _activeOfficeKind.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text;
using System.Text.Json;
using DravoLor.Services;
using Velopack;

namespace DravoLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// _isInNotes is cleared only in the fade-out's Completed handler, together with the swap back
    /// to the page or globe view chosen by _isPageView.
    /// </summary>
    private void CloseNotes()
    {
        if (!_isInNotes) return;
        // Flush any pending edits
        FlushPendingSave();

        var fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
        fadeOut.Completed += (_, _) =>
        {
            NotesView.Visibility = Visibility.Hidden;
            _isInNotes = false;
            var mainView = _isPageView ? PageView : GlobeView;
            mainView.Visibility = Visibility.Visible;
            mainView.Opacity = 0;
            ViewToggleButton.Visibility = Visibility.Visible;
            var fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade };
            mainView.BeginAnimation(OpacityProperty, fadeIn);
        };
        NotesView.BeginAnimation(OpacityProperty, fadeOut);
    }

    // === File browser ===

    private void ReloadNoteList()
    {
        // Files are ordered by last write time, most recent first, and the search box text is
        // reapplied; if the box is null, the filter uses an empty query.
        _noteFiles = Directory.GetFiles(NotesDir, "*.md")
            .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
            .ToList();
        ApplyNoteListFilter(NotesSearchInput?.Text ?? "");
    }

    /// <summary>
    /// An empty or whitespace query keeps every file. Otherwise the name is checked first, and the
    /// whole file is read only when the name misses. A file that cannot be read is dropped from the
    /// results. Example: " plan " is trimmed to "plan" and matches "Planering.md" by name, without
    /// opening it.
    /// </summary>
    private void ApplyNoteListFilter(string query)
    {
        var q = (query ?? "").Trim();
        var filtered = _noteFiles.Where(f =>
        {
            if (string.IsNullOrEmpty(q)) return true;
            if (Path.GetFileNameWithoutExtension(f).Contains(q, StringComparison.OrdinalIgnoreCase))
                return true;
            try
            {
                return File.ReadAllText(f).Contains(q, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }).ToList();

        var currentPath = _noteCurrentPath;
        NotesList.Items.Clear();
        foreach (var p in filtered)
        {
            NotesList.Items.Add(new NoteListItem(p));
        }

        // Re-select the currently open note if it's still in list
        if (!string.IsNullOrEmpty(currentPath))
        {
            for (int i = 0; i < NotesList.Items.Count; i++)
            {
                // Setting SelectedIndex raises NotesList_SelectionChanged, which reloads that note
                // from disk unless _suppressNoteEvents is set by the caller.
                if (NotesList.Items[i] is NoteListItem item && string.Equals(item.Path, currentPath, StringComparison.OrdinalIgnoreCase))
                {
                    NotesList.SelectedIndex = i;
                    break;
                }
            }
        }
    }

    private void NotesSearchInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Typing in the search box while the notes view is closed does not rebuild the list.
        if (!_isInNotes) return;
        ApplyNoteListFilter(NotesSearchInput.Text);
    }

    /// <summary>
    /// The pending save must run before LoadNoteIntoEditor, because SaveCurrentNote writes to
    /// _noteCurrentPath and the editor contents, and loading replaces both.
    /// </summary>
    private void NotesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressNoteEvents) return;
        FlushPendingSave();
        if (NotesList.SelectedItem is NoteListItem item)
        {
            LoadNoteIntoEditor(item.Path);
            NotesDeleteButton.IsEnabled = true;
        }
        else
        {
            NotesDeleteButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Finds the first free name: "Ny anteckning", then "Ny anteckning 2", "Ny anteckning 3" and so
    /// on. n is raised to 2 before the first suffix, so no "1" is ever used. Example: if the first
    /// two exist, "Ny anteckning 3.md" is created.
    /// </summary>
    private void NotesNewButton_Click(object sender, RoutedEventArgs e)
    {
        FlushPendingSave();
        var baseName = "Ny anteckning";
        int n = 1;
        while (File.Exists(Path.Combine(NotesDir, SanitizeFileName(baseName) + ".md")))
        {
            n++;
            baseName = $"Ny anteckning {n}";
        }
        // The note is created empty on disk, and selecting it below loads it through
        // NotesList_SelectionChanged.
        var path = CreateNote(baseName, "");
        ReloadNoteList();
        for (int i = 0; i < NotesList.Items.Count; i++)
        {
            if (NotesList.Items[i] is NoteListItem item && string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase))
            {
                NotesList.SelectedIndex = i;
                break;
            }
        }
        // Selecting the whole title lets typing replace it; the new title then renames the file on
        // the next save.
        NoteTitleInput.Focus();
        NoteTitleInput.SelectAll();
    }

    /// <summary>
    /// The file is deleted only after the user confirms with OK. If the delete throws, an error is
    /// shown and the list is left unchanged.
    /// </summary>
    private void NotesDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (NotesList.SelectedItem is not NoteListItem item) return;
        var result = MessageBox.Show(this,
            $"Ta bort anteckningen '{Path.GetFileNameWithoutExtension(item.Path)}'?",
            "Notes", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (result != MessageBoxResult.OK) return;
        try
        {
            File.Delete(item.Path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Kunde inte ta bort: " + ex.Message, "Notes", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (string.Equals(_noteCurrentPath, item.Path, StringComparison.OrdinalIgnoreCase))
        {
            // The path is cleared before the editor is emptied, and events are suppressed, so
            // clearing the title and document does not schedule a save.
            _noteCurrentPath = null;
            _suppressNoteEvents = true;
            NoteTitleInput.Text = "";
            NoteEditor.Document = new FlowDocument(new Paragraph());
            _suppressNoteEvents = false;
        }
        ReloadNoteList();
        // Selecting the first remaining note loads it into the editor; an empty list leaves the
        // editor blank.
        if (NotesList.Items.Count > 0) NotesList.SelectedIndex = 0;
    }

    // === Note CRUD ===

    private string CreateNote(string title, string content)
    {
        // File.WriteAllText overwrites any file with the same sanitized name. NotesNewButton_Click
        // checks for that name first.
        var fileName = SanitizeFileName(title) + ".md";
        var path = Path.Combine(NotesDir, fileName);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// The file is read before any field changes, so a read failure leaves the previous note's path
    /// and editor contents as they were. Path and title are set under suppression, so the title's
    /// TextChanged handler does not save the freshly loaded note.
    /// </summary>
    private void LoadNoteIntoEditor(string path)
    {
        try
        {
            var text = File.ReadAllText(path);
            _suppressNoteEvents = true;
            _noteCurrentPath = path;
            NoteTitleInput.Text = Path.GetFileNameWithoutExtension(path);
            // Convert markdown to FlowDocument (basic: paragraphs separated by newlines)
            var doc = new FlowDocument { Background = Brushes.Transparent, PagePadding = new Thickness(0) };
            // Blank lines become empty paragraphs, so GetEditorMarkdown rejoins them into the same
            // text. Example: "# A\n\nb" gives three paragraphs, the first at heading size.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            foreach (var line in lines)
            {
                var paragraph = new Paragraph(new Run(line))
                {
                    Margin = new Thickness(0, 0, 0, 4)
                };
                ApplyHeadingFormat(paragraph);
                doc.Blocks.Add(paragraph);
            }
            if (doc.Blocks.Count == 0) doc.Blocks.Add(new Paragraph());
            NoteEditor.Document = doc;
            _suppressNoteEvents = false;
            NoteSaveStatus.Text = "";
        }
        catch (Exception ex)
        {
            _suppressNoteEvents = false;
            NoteSaveStatus.Text = "Fel: " + ex.Message;
        }
    }

    /// <summary>
    /// The prefixes are tested in order, and each needs its trailing space. "## Plan" does not
    /// start with "# ", because its second character is '#', so it gets 22. "#Plan" and "#### x"
    /// match none of them. ClearValue makes a paragraph return to inherited size and weight when
    /// its marker is removed while editing.
    /// </summary>
    private static void ApplyHeadingFormat(Paragraph p)
    {
        var range = new TextRange(p.ContentStart, p.ContentEnd);
        var text = range.Text ?? "";
        // Render `# `, `## `, `### ` as larger, bolder text. Keep markdown markers visible.
        if (text.StartsWith("# "))
        {
            p.FontSize = 28;
            p.FontWeight = FontWeights.SemiBold;
        }
        else if (text.StartsWith("## "))
        {
            p.FontSize = 22;
            p.FontWeight = FontWeights.SemiBold;
        }
        else if (text.StartsWith("### "))
        {
            p.FontSize = 17;
            p.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            p.ClearValue(Paragraph.FontSizeProperty);
            p.ClearValue(Paragraph.FontWeightProperty);
        }
    }

    /// <summary>
    /// Paragraph texts are joined with '\n', with no trailing newline, and any block that is not a
    /// Paragraph is skipped. Only plain text is written, so font sizes from ApplyHeadingFormat are
    /// rebuilt from the markers on the next load.
    /// </summary>
    private string GetEditorMarkdown()
    {
        var sb = new StringBuilder();
        bool first = true;
        foreach (var block in NoteEditor.Document.Blocks)
        {
            if (block is Paragraph p)
            {
                if (!first) sb.Append('\n');
                first = false;
                var range = new TextRange(p.ContentStart, p.ContentEnd);
                var text = range.Text ?? "";
                sb.Append(text);
            }
        }
        return sb.ToString();
    }

    private void NoteEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressNoteEvents || _noteCurrentPath == null) return;
        // Apply heading formatting to affected paragraphs
        foreach (var change in e.Changes)
        {
            // Each change offset is mapped to a position from the document start, and only the
            // paragraph holding the start of that change is reformatted.
            var pos = NoteEditor.Document.ContentStart.GetPositionAtOffset(change.Offset);
            var paragraph = pos?.Paragraph;
            if (paragraph != null) ApplyHeadingFormat(paragraph);
        }
        ScheduleAutoSave();
    }

    private void NoteTitleInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Title edits take the same debounced path; SaveCurrentNote detects the changed title and
        // renames the file.
        if (_suppressNoteEvents || _noteCurrentPath == null) return;
        ScheduleAutoSave();
    }

    /// <summary>
    /// Each call throws away the previous timer, so the save runs 700 ms after the last change.
    /// Example: five keystrokes 200 ms apart give one save, 700 ms after the fifth.
    /// </summary>
    private void ScheduleAutoSave()
    {
        NoteSaveStatus.Text = "Sparas...";
        _noteAutoSaveTimer?.Stop();
        _noteAutoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _noteAutoSaveTimer.Tick += (_, _) =>
        {
            // The timer is nulled before saving, so FlushPendingSave finds nothing pending
            // afterwards.
            _noteAutoSaveTimer?.Stop();
            _noteAutoSaveTimer = null;
            SaveCurrentNote();
        };
        _noteAutoSaveTimer.Start();
    }

    /// <summary>
    /// A non-null timer means there are unsaved edits. With no timer, nothing is written.
    /// </summary>
    private void FlushPendingSave()
    {
        if (_noteAutoSaveTimer != null)
        {
            _noteAutoSaveTimer.Stop();
            _noteAutoSaveTimer = null;
            SaveCurrentNote();
        }
    }

    /// <summary>
    /// The target name is the trimmed, sanitized title, or "Untitled" if that is empty. The
    /// comparison ignores case, so changing only letter case ("plan" to "Plan") writes to the
    /// existing file without renaming it. Errors are caught and shown in NoteSaveStatus.
    /// </summary>
    private void SaveCurrentNote()
    {
        if (_noteCurrentPath == null) return;
        try
        {
            var title = NoteTitleInput.Text.Trim();
            var safe = SanitizeFileName(title);
            if (string.IsNullOrEmpty(safe)) safe = "Untitled";
            var newPath = Path.Combine(NotesDir, safe + ".md");
            if (!string.Equals(newPath, _noteCurrentPath, StringComparison.OrdinalIgnoreCase))
            {
                // Title changed — rename the file
                if (File.Exists(newPath))
                {
                    // Collision — append (n)
                    var n = 2;
                    while (File.Exists(Path.Combine(NotesDir, $"{safe} ({n}).md"))) n++;
                    // Example: with "Plan.md" and "Plan (2).md" present, the loop stops at n = 3
                    // and the note is written as "Plan (3).md".
                    newPath = Path.Combine(NotesDir, $"{safe} ({n}).md");
                }
                // The new file is written with the editor contents first, so a failed write
                // keeps the old file. The old file may already be gone, so it is deleted only if present.
                File.WriteAllText(newPath, GetEditorMarkdown());
                if (File.Exists(_noteCurrentPath))
                {
                    File.Delete(_noteCurrentPath);
                }
                _noteCurrentPath = newPath;
                // The list reselects the renamed note without reloading it, so the title and text
                // being typed stay as they are.
                _suppressNoteEvents = true;
                ReloadNoteList();
                _suppressNoteEvents = false;
                // Re-select
                for (int i = 0; i < NotesList.Items.Count; i++)
                {
                    if (NotesList.Items[i] is NoteListItem item && string.Equals(item.Path, _noteCurrentPath, StringComparison.OrdinalIgnoreCase))
                    {
                        _suppressNoteEvents = true;
                        NotesList.SelectedIndex = i;
                        _suppressNoteEvents = false;
                        break;
                    }
                }
            }
            else
            {
                File.WriteAllText(_noteCurrentPath, GetEditorMarkdown());
            }
            // The status shows the local save time as hours, minutes and seconds.
            NoteSaveStatus.Text = "Sparat " + DateTime.Now.ToString("HH:mm:ss");
        }
        catch (Exception ex)
        {
            NoteSaveStatus.Text = "Fel: " + ex.Message;
        }
    }

    /// <summary>
    /// Each character from Path.GetInvalidFileNameChars becomes '_', and the result is trimmed.
    /// Example on Windows: "a/b: c " becomes "a_b_ c".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Returns Markdown text as a verbatim string. On load, only its "# " and "## " lines get
    /// heading formatting; the other markers stay plain text.
    /// </summary>
    private static string DefaultWelcomeContent()
    {
        return
@"# Välkommen till Notes

Det här är din lokala anteckningssamling. Allt sparas automatiskt som
Markdown-filer i `%LOCALAPPDATA%\DravoLor\notes\`.

## Markdown som stöds

- **Fet text** med `**...**`
- *Kursiv* med `*...*`
- `inline-kod` med backtick
- Punktlistor med `-` eller `*`

## Tips

1. Klicka **+ Ny anteckning** för att skapa en till
2. Sökrutan letar i både titlar och innehåll
3. Auto-spar sker ungefär en sekund efter senaste tangent
";
    }

    // === Dictation in notes ===

    private async void NoteMicButton_Click(object sender, RoutedEventArgs e)
    {
        // A second click on a running session stops it, disposes it and resets the button to its
        // idle look.
        if (_dictation != null && _dictation.IsRunning)
        {
            await _dictation.StopAsync();
            _dictation.Dispose();
            _dictation = null;
            NoteMicButton.Content = "🎤";
            NoteMicButton.Background = new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
            return;
        }

        // Make sure a note is active so we have somewhere to write
        if (_noteCurrentPath == null)
        {
            MessageBox.Show(this, "Välj eller skapa en anteckning först.", "Notes", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A session that ended on its own is disposed before the new one replaces it.
        _dictation?.Dispose();
        // Each handler runs through Dispatcher.Invoke before touching controls, because the
        // service's events are handled on the UI thread that way.
        _dictation = new SpeechDictationService();
        _dictation.Recognized += OnDictationRecognized;
        _dictation.Error += msg => Dispatcher.Invoke(() =>
        {
            MessageBox.Show(this, msg, "Voice", MessageBoxButton.OK, MessageBoxImage.Warning);
            NoteMicButton.Content = "🎤";
        });
        _dictation.Stopped += () => Dispatcher.Invoke(() =>
        {
            NoteMicButton.Content = "🎤";
            NoteMicButton.Background = new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
        });

        // The button switches to the recording symbol and red background before StartAsync is
        // awaited.
        NoteMicButton.Content = "⏺";
        NoteMicButton.Background = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0x40, 0x40));

        // Recognition is started for Swedish ("sv-SE").
        await _dictation.StartAsync("sv-SE");
    }

    /// <summary>
    /// Final, non-empty text is inserted at the caret with a trailing space, and the caret moves
    /// past it. Example: "hej" inserts "hej " and moves the caret 4 symbols, or to the document end
    /// if that offset does not exist. The insert raises NoteEditor_TextChanged, which schedules an
    /// autosave. Partial results, and empty finals, only update the status line.
    /// </summary>
    private void OnDictationRecognized(string text, bool isFinal)
    {
        Dispatcher.Invoke(() =>
        {
            if (isFinal && !string.IsNullOrEmpty(text))
            {
                // Insert finalized text at caret
                var caret = NoteEditor.CaretPosition;
                caret.InsertTextInRun(text + " ");
                NoteEditor.CaretPosition = caret.GetPositionAtOffset(text.Length + 1) ?? NoteEditor.Document.ContentEnd;
                _dictationHypothesis = "";
            }
            else
            {
                _dictationHypothesis = text;
                // Update save status so the user sees the live transcript hint
                NoteSaveStatus.Text = "🎤 " + (string.IsNullOrEmpty(text) ? "lyssnar..." : "\"" + text + "\"");
            }
        });
    }

    // === Office menu (Apps launcher) ===

    private void OpenOfficeMenu()
    {
        // _isInOffice is set before the fade starts, so repeated calls during the animation return
        // at once. Any previously active editor kind is cleared.
        if (_isInOffice) return;
        _isInOffice = true;
        _activeOfficeKind = null;

        var currentView = _isPageView ? PageView : GlobeView;
        ViewToggleButton.Visibility = Visibility.Hidden;

        var fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
        fadeOut.Completed += (_, _) =>
        {
            currentView.Visibility = Visibility.Hidden;
            OfficeMenuView.Visibility = Visibility.Visible;
            OfficeMenuView.Opacity = 0;
            var fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade };
            OfficeMenuView.BeginAnimation(OpacityProperty, fadeIn);
        };
        currentView.BeginAnimation(OpacityProperty, fadeOut);
    }

    private void OfficeBackButton_Click(object sender, RoutedEventArgs e)
    {
        // This mirrors OpenOfficeMenu. _isInOffice stays true until the fade-out completes, and
        // then the page or globe view is restored.
        if (!_isInOffice) return;
        var fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
        fadeOut.Completed += (_, _) =>
        {
            OfficeMenuView.Visibility = Visibility.Hidden;
            _isInOffice = false;
            var mainView = _isPageView ? PageView : GlobeView;
            mainView.Visibility = Visibility.Visible;
            mainView.Opacity = 0;
            ViewToggleButton.Visibility = Visibility.Visible;
            var fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade };
            mainView.BeginAnimation(OpacityProperty, fadeIn);
        };
        OfficeMenuView.BeginAnimation(OpacityProperty, fadeOut);
    }

    private void OfficeDocumentsCard_Click(object sender, RoutedEventArgs e) => TransitionToOfficeEditor(OfficeKind.Documents);
    private void OfficeSpreadsheetsCard_Click(object sender, RoutedEventArgs e) => TransitionToOfficeEditor(OfficeKind.Spreadsheets);
    private void OfficePresentationsCard_Click(object sender, RoutedEventArgs e) => TransitionToOfficeEditor(OfficeKind.Presentations);

    /// <summary>
    /// An unknown kind falls back to DocumentsView without running any init. The editor is
    /// initialized before the fade so its content is in place once it becomes visible.
    /// </summary>
    private void TransitionToOfficeEditor(OfficeKind kind)
    {
        _activeOfficeKind = kind;
        FrameworkElement targetView = kind switch
        {
            OfficeKind.Documents => DocumentsView,
            OfficeKind.Spreadsheets => SpreadsheetsView,
            OfficeKind.Presentations => PresentationsView,
            _ => DocumentsView
        };

        // Initialize the editor area for that kind
        switch (kind)
        {
            case OfficeKind.Documents: InitDocsEditor(); break;
            case OfficeKind.Spreadsheets: InitSheetsEditor(); break;
            case OfficeKind.Presentations: InitPresEditor(); break;
        }

        var fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
        fadeOut.Completed += (_, _) =>
        {
            OfficeMenuView.Visibility = Visibility.Hidden;
            targetView.Visibility = Visibility.Visible;
            targetView.Opacity = 0;
            var fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade };
            targetView.BeginAnimation(OpacityProperty, fadeIn);
        };
        OfficeMenuView.BeginAnimation(OpacityProperty, fadeOut);
    }

    private void NavigateToOffice(OfficeKind kind)
    {
        // When the office menu is not open, NavigateToFeature(4) runs first, and the editor
        // transition is queued at Background priority so it runs after that. Otherwise the
        // transition happens immediately.
        if (!_isInOffice)
        {
            // First open the Apps category, then drill into the requested editor.
            NavigateToFeature(4);
            // Schedule the editor transition on a later dispatcher pass so the
            // category fade-in lands first.
            Dispatcher.BeginInvoke(() => TransitionToOfficeEditor(kind), System.Windows.Threading.DispatcherPriority.Background);
            return;
        }
        TransitionToOfficeEditor(kind);
    }

    /// <summary>
    /// Fades the given editor view back to the office menu. _isInOffice stays set, and
    /// _activeOfficeKind is cleared only when the fade completes.
    /// </summary>
    private void BackFromOfficeEditor(FrameworkElement view)
    {
        var fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
        fadeOut.Completed += (_, _) =>
        {
            view.Visibility = Visibility.Hidden;
            OfficeMenuView.Visibility = Visibility.Visible;
            OfficeMenuView.Opacity = 0;
            _activeOfficeKind = null;
            var fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade };
            OfficeMenuView.BeginAnimation(OpacityProperty, fadeIn);
        };
        view.BeginAnimation(OpacityProperty, fadeOut);
    }

    // === Documents editor ===

    private void InitDocsEditor()
    {
        // A new document is created only when there is none or it has no blocks, so reopening
        // keeps earlier content. PageWidth 800 is set only on that new document.
        if (DocsEditor.Document == null || DocsEditor.Document.Blocks.Count == 0)
        {
            DocsEditor.Document = new FlowDocument(new Paragraph());
            DocsEditor.Document.PageWidth = 800;
        }
        DocsTitle.Text = string.IsNullOrEmpty(_docsCurrentPath) ? "DOCUMENTS" : "DOCUMENTS — " + Path.GetFileName(_docsCurrentPath);
        InitDocsToolbar();
    }

    private void InitDocsToolbar()
    {
        // This guard runs only once, so re-entering the editor does not add the font, size and
        // heading entries again.
        if (_docsToolbarReady) return;
        _docsToolbarReady = true;

        // Populate font family box with common font families
        var families = new[] { "Segoe UI", "Calibri", "Arial", "Times New Roman", "Cambria", "Consolas", "Courier New", "Verdana", "Tahoma", "Georgia" };
        foreach (var f in families) DocsFontFamilyBox.Items.Add(f);
        DocsFontFamilyBox.SelectedIndex = 0;

        // Font sizes
        var sizes = new[] { "8", "9", "10", "11", "12", "14", "16", "18", "20", "22", "24", "28", "32", "36", "48", "72" };
        foreach (var s in sizes) DocsFontSizeBox.Items.Add(s);
        // Index 4 in sizes is "12".
        DocsFontSizeBox.SelectedIndex = 4;

        // Heading styles
        var headings = new[] { "Brödtext", "Rubrik 1", "Rubrik 2", "Rubrik 3" };
        foreach (var h in headings) DocsHeadingBox.Items.Add(h);
        DocsHeadingBox.SelectedIndex = 0;
    }

    private void DocsFontFamilyBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DocsFontFamilyBox.SelectedItem is not string fam) return;
        // Focus returns to the editor so typing continues after the choice.
        DocsEditor.Selection.ApplyPropertyValue(Paragraph.FontFamilyProperty, new FontFamily(fam));
        DocsEditor.Focus();
    }

    private void DocsFontSizeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyDocsFontSizeFromBox();
    }

    /// <summary>
    /// Uses the selected item if it is a string, otherwise the typed text, and parses it with
    /// invariant culture. Values outside 4–200 are ignored. Example: "12.5" applies 12.5, "300" is
    /// ignored and "abc" fails to parse, so nothing changes.
    /// </summary>
    private void ApplyDocsFontSizeFromBox()
    {
        if (double.TryParse(DocsFontSizeBox.SelectedItem as string ?? DocsFontSizeBox.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var size))
        {
            if (size < 4 || size > 200) return;
            DocsEditor.Selection.ApplyPropertyValue(Paragraph.FontSizeProperty, size);
        }
    }
}
