/*
 * Builds PowerPoint slide XML from a slide model and runs the main window's search box.
 * BuildSlideContent places a title shape and a body shape, each made by BuildShape. For search,
 * typing goes through SearchInput_TextChanged, then UpdateSearchResults, then GetFilteredResults,
 * which scores the entries in _searchIndex; matches become popup buttons from BuildResultButton. A
 * click or Enter calls ActivateSearchEntry, which runs the entry's action, usually a NavigateTo*
 * method. _searchIndex is built lazily on the first query, and NavigateToFeature keeps
 * _featureIndex, the feature button label and the dots in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using SkColor = SkiaSharp.SKColor;
using SkColors = SkiaSharp.SKColors;

namespace DravoLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shape ids 1, 2 and 3 are unique within this tree, with 1 used by the group root. Offsets and
    /// sizes are in EMUs, at 914400 per inch. So the title box starts 0.75 in from the left and 0.5
    /// in from the top, and is 8.5 in wide by 1.25 in tall. The body starts 2 in from the top at
    /// the same left edge and width, and is 5 in tall.
    /// </summary>
    private static DocumentFormat.OpenXml.Presentation.Slide BuildSlideContent(SlideModel s)
    {
        return new DocumentFormat.OpenXml.Presentation.Slide(
            new DocumentFormat.OpenXml.Presentation.CommonSlideData(
                new DocumentFormat.OpenXml.Presentation.ShapeTree(
                    new DocumentFormat.OpenXml.Presentation.NonVisualGroupShapeProperties(
                        new DocumentFormat.OpenXml.Presentation.NonVisualDrawingProperties { Id = 1U, Name = "" },
                        new DocumentFormat.OpenXml.Presentation.NonVisualGroupShapeDrawingProperties(),
                        new DocumentFormat.OpenXml.Presentation.ApplicationNonVisualDrawingProperties()),
                    new DocumentFormat.OpenXml.Presentation.GroupShapeProperties(new DocumentFormat.OpenXml.Drawing.TransformGroup()),
                    BuildShape(2, "Title", s.Title, true, 685800, 457200, 7772400, 1143000),
                    BuildShape(3, "Content", s.Body, false, 685800, 1828800, 7772400, 4572000)
                )
            ),
            new DocumentFormat.OpenXml.Presentation.ColorMapOverride(new DocumentFormat.OpenXml.Drawing.MasterColorMapping())
        );
    }

    private static DocumentFormat.OpenXml.Presentation.Shape BuildShape(
        uint id, string name, string text,
        bool isTitle, long x, long y, long cx, long cy)
    {
        // The order of the three children matters here: non-visual properties, then shape
        // properties, then the text body. DrawingML requires them in this sequence.
        var shape = new DocumentFormat.OpenXml.Presentation.Shape();
        // The placeholder type links the shape to the layout's title or body placeholder, so
        // inherited styling follows the isTitle flag. NoGrouping stops the shape from being
        // grouped in an editor.
        shape.Append(
            new DocumentFormat.OpenXml.Presentation.NonVisualShapeProperties(
                new DocumentFormat.OpenXml.Presentation.NonVisualDrawingProperties { Id = id, Name = name },
                new DocumentFormat.OpenXml.Presentation.NonVisualShapeDrawingProperties(
                    new DocumentFormat.OpenXml.Drawing.ShapeLocks { NoGrouping = true }),
                new DocumentFormat.OpenXml.Presentation.ApplicationNonVisualDrawingProperties(
                    new DocumentFormat.OpenXml.Presentation.PlaceholderShape
                        { Type = isTitle
                            ? DocumentFormat.OpenXml.Presentation.PlaceholderValues.Title
                            : DocumentFormat.OpenXml.Presentation.PlaceholderValues.Body })
            )
        );
        // The explicit Transform2D fixes the position and size instead of taking them from the
        // placeholder on the layout.
        shape.Append(
            new DocumentFormat.OpenXml.Presentation.ShapeProperties(
                new DocumentFormat.OpenXml.Drawing.Transform2D(
                    new DocumentFormat.OpenXml.Drawing.Offset { X = x, Y = y },
                    new DocumentFormat.OpenXml.Drawing.Extents { Cx = cx, Cy = cy }
                ),
                new DocumentFormat.OpenXml.Drawing.PresetGeometry(
                    new DocumentFormat.OpenXml.Drawing.AdjustValueList()
                ) { Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle }
            )
        );
        // Body properties and list style are left empty, so insets, wrapping and bullet levels
        // come from the placeholder and master.
        var body = new DocumentFormat.OpenXml.Presentation.TextBody(
            new DocumentFormat.OpenXml.Drawing.BodyProperties(),
            new DocumentFormat.OpenXml.Drawing.ListStyle()
        );
        // Split text on any newline (or \r\n) and emit one paragraph per line.
        // DrawingML supports multiple <a:p> per shape, each containing one <a:r> run.
        var paragraphsText = (text ?? "").Replace("\r\n", "\n").Split('\n');
        // A null or empty text still yields one empty line, and so one paragraph. For example,
        // "A\r\n\nB" becomes ["A", "", "B"], which gives three paragraphs with the middle one
        // blank.
        foreach (var line in paragraphsText)
        {
            var p = new DocumentFormat.OpenXml.Drawing.Paragraph();
            // Empty lines still need a paragraph — a paragraph with no run keeps the vertical spacing.
            if (!string.IsNullOrEmpty(line))
            {
                // Dirty = false marks the run's properties as already checked for language.
                var runProps = new DocumentFormat.OpenXml.Drawing.RunProperties
                {
                    Language = "sv-SE",
                    Dirty = false
                };
                // DrawingML font sizes are in hundredths of a point, so 4400 is 44 pt for titles
                // and 2400 is 24 pt for body text.
                if (isTitle) runProps.FontSize = 4400;
                else runProps.FontSize = 2400;
                p.Append(new DocumentFormat.OpenXml.Drawing.Run(
                    runProps,
                    new DocumentFormat.OpenXml.Drawing.Text(line)
                ));
            }
            else
            {
                // End-of-paragraph marker only — keeps blank line spacing.
                p.Append(new DocumentFormat.OpenXml.Drawing.EndParagraphRunProperties { Language = "sv-SE" });
            }
            body.Append(p);
        }
        shape.Append(body);
        return shape;
    }

    /// <summary>
    /// Each call replaces the whole list. Each entry holds a title, a subtitle, keywords and an
    /// action. The numbers passed to NavigateToFeature must be valid positions in Features, or that
    /// call does nothing. Entry order decides ties in ranking. For example, "spel" is an exact
    /// keyword for GAMES, Bubble Shooter, Chess and Monopol, so all four score 900 and appear in
    /// that order.
    /// </summary>
    private void BuildSearchIndex()
    {
        _searchIndex = new List<SearchEntry>
        {
            new("AI", "Kodassistent (KODHJÄLP)",
                new[] { "ai", "kod", "kodhjälp", "kodhjalp", "code", "assistant", "groq", "gemini", "llm" },
                () => NavigateToFeature(0)),
            new("MESSAGING", "Matrix-chatt",
                new[] { "messaging", "chat", "chatt", "matrix", "meddelanden" },
                () => NavigateToFeature(1)),
            new("GAMES", "Spel-meny",
                new[] { "games", "spel", "play" },
                () => NavigateToFeature(2)),
            new("CAPTURE", "Translate, screenshot, OCR, summary, screen-record",
                new[] { "capture", "translator", "translate", "översätt", "skärmklipp", "screenshot", "ocr", "pdf", "browser", "summary", "sammanfatta", "spela in", "skärminspelning" },
                () => NavigateToFeature(3)),
            new("OFFICE", "Documents, Spreadsheets, Presentations",
                new[] { "office", "kontor", "documents", "word", "spreadsheets", "excel", "presentations", "powerpoint" },
                () => NavigateToFeature(4)),
            new("NOTES", "Markdown-anteckningar",
                new[] { "notes", "anteckningar", "markdown", "evernote", "obsidian", "note" },
                () => NavigateToFeature(5)),
            new("CLIPBOARD", "Klippbordshistorik",
                new[] { "clipboard", "klippbord", "kopiera", "history", "historik", "paste" },
                () => NavigateToFeature(6)),
            new("FILES", "Filhanterare",
                new[] { "files", "filer", "filhanterare", "explorer", "filhantering" },
                () => NavigateToFeature(7)),
            new("CALENDAR", "Kalender med påminnelser",
                new[] { "calendar", "kalender", "schema", "events", "händelser", "påminnelser", "reminders" },
                () => NavigateToFeature(8)),
            new("APPS", "Hitta + avinstallera appar",
                new[] { "apps", "appar", "installerade", "avinstallera", "uninstall", "kontrollpanel", "control panel", "program" },
                () => NavigateToFeature(9)),
            new("DRAWING", "Rita på skärmen — overlay som Epic Pen",
                new[] { "drawing", "rita", "penna", "annotate", "epic pen", "whiteboard", "overlay" },
                () => NavigateToFeature(10)),
            new("TERMINAL", "Inbyggd terminal — cmd & PowerShell",
                new[] { "terminal", "cmd", "powershell", "pwsh", "console", "konsol", "shell", "kommando", "kommandorad", "command line", "bash", "prompt" },
                () => NavigateToFeature(11)),
            new("TO DO", "Uppgiftslista med prioritet och deadline",
                new[] { "todo", "uppgifter", "tasks", "task", "lista", "göra", "att göra", "prioritet", "deadline" },
                () => NavigateToFeature(12)),
            new("Bubble Shooter", "Spel — 1000 nivåer",
                new[] { "bubble", "shooter", "bubbla", "spel", "game" },
                () => NavigateToBubbleShooter()),
            new("Chess", "Spel — chess.com",
                new[] { "chess", "schack", "spel", "game" },
                () => NavigateToChess()),
            new("Monopol", "Spel — richup.io",
                new[] { "monopol", "monopoly", "richup", "spel", "game", "brädspel" },
                () => NavigateToMonopol()),
            new("Documents", "Office — textdokument (Word-stil)",
                new[] { "documents", "document", "word", "text", "doc", "docx" },
                () => NavigateToOffice(OfficeKind.Documents)),
            new("Spreadsheets", "Office — kalkylark (Excel-stil)",
                new[] { "spreadsheets", "spreadsheet", "excel", "kalkyl", "kalkylark", "xls", "xlsx", "spread" },
                () => NavigateToOffice(OfficeKind.Spreadsheets)),
            new("Presentations", "Office — bildspel (PowerPoint-stil)",
                new[] { "presentations", "presentation", "powerpoint", "slides", "ppt", "pptx", "bildspel" },
                () => NavigateToOffice(OfficeKind.Presentations)),
            // ── Smart Terminal (multiplexer) ──
            new("SMART TERMINAL", "Terminal-multiplexer (panes, windows, sessions, hotkeys)",
                new[] { "smart", "smart terminal", "multiplexer", "tmux", "panes", "split", "sessions", "windows", "tabs", "delad terminal" },
                () => NavigateToFeature(13)),
        };
    }

    private void SearchInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Every edit refreshes the results, including edits made in code such as clearing the
        // text.
        var query = SearchInput.Text;
        // The placeholder is shown only when the box is completely empty, so a box holding only
        // spaces hides it even though there are no results.
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(query) ? Visibility.Visible : Visibility.Collapsed;
        UpdateSearchResults(query);
    }

    private void SearchInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Setting Text to "" raises TextChanged, which clears the result panel. Focus then moves
        // to FeatureButton, and the deferred LostFocus check closes the popup for good.
        if (e.Key == Key.Escape)
        {
            SearchInput.Text = "";
            SearchPopup.IsOpen = false;
            FeatureButton.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter reruns the filter on the current text and takes the top-ranked entry. This
            // works even when no result button has focus.
            var first = GetFilteredResults(SearchInput.Text).FirstOrDefault();
            if (first != null)
            {
                ActivateSearchEntry(first);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Down && SearchResultsPanel.Children.Count > 0)
        {
            // The Down arrow moves keyboard focus into the popup. From there the buttons can be
            // reached with the keyboard.
            if (SearchResultsPanel.Children[0] is Button first)
            {
                first.Focus();
                e.Handled = true;
            }
        }
    }

    private void SearchInput_GotFocus(object sender, RoutedEventArgs e)
    {
        // When focus returns to a box that still holds a query, the popup reopens. An empty query
        // is skipped because it would only close the popup.
        if (!string.IsNullOrEmpty(SearchInput.Text))
            UpdateSearchResults(SearchInput.Text);
    }

    private void SearchInput_LostFocus(object sender, RoutedEventArgs e)
    {
        // The check is queued at Background priority so it runs after the focus change has
        // finished. Moving focus onto a result button then leaves the popup open instead of
        // closing it before the click arrives.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!SearchInput.IsKeyboardFocusWithin && !PopupContainsFocus())
                SearchPopup.IsOpen = false;
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private bool PopupContainsFocus()
    {
        // The loop walks up from the focused element and returns true only if it passes
        // SearchResultsPanel.
        var cur = Keyboard.FocusedElement as DependencyObject;
        while (cur != null)
        {
            if (cur == SearchResultsPanel) return true;
            // When an element has no visual parent, the logical parent is used so the walk can
            // continue.
            cur = VisualTreeHelper.GetParent(cur) ?? LogicalTreeHelper.GetParent(cur);
        }
        return false;
    }

    private IEnumerable<SearchEntry> GetFilteredResults(string? query)
    {
        // The index is built lazily on the first query, for example if search runs before anything
        // else has filled it.
        if (_searchIndex.Count == 0) BuildSearchIndex();
        if (string.IsNullOrWhiteSpace(query)) return Array.Empty<SearchEntry>();
        // Matching ignores case and surrounding spaces because both sides are lower-cased with the
        // invariant culture.
        var q = query.Trim().ToLowerInvariant();
        var scored = new List<(int score, SearchEntry e)>();
        foreach (var entry in _searchIndex)
        {
            int score = 0;
            var title = entry.Title.ToLowerInvariant();
            // Scores are: title prefix 1000, exact keyword 900, title contains 500, keyword prefix
            // 400, keyword contains 200, and subtitle contains 100. Each entry keeps its highest
            // score. For example, "exc" is a prefix of "excel" for both OFFICE and Spreadsheets.
            // Both score 400, and OFFICE ranks first by index order.
            if (title.StartsWith(q)) score = 1000;
            else if (title.Contains(q)) score = 500;
            foreach (var kw in entry.Keywords)
            {
                var kwLow = kw.ToLowerInvariant();
                // An exact keyword match ends the keyword scan, since no other keyword can score
                // higher. Math.Max still keeps a 1000 title-prefix score.
                if (kwLow == q) { score = Math.Max(score, 900); break; }
                if (kwLow.StartsWith(q)) score = Math.Max(score, 400);
                else if (kwLow.Contains(q)) score = Math.Max(score, 200);
            }
            if (entry.Subtitle.ToLowerInvariant().Contains(q)) score = Math.Max(score, 100);
            // Entries with no match at all are left out, rather than listed with a score of zero.
            if (score > 0) scored.Add((score, entry));
        }
        // OrderByDescending is a stable sort, so equal scores keep index order. At most 8 results
        // are returned.
        return scored.OrderByDescending(s => s.score).Select(s => s.e).Take(8);
    }

    private void UpdateSearchResults(string? query)
    {
        // The panel is cleared first so old buttons never mix with new ones. An empty result
        // closes the popup and leaves the panel empty.
        SearchResultsPanel.Children.Clear();
        var results = GetFilteredResults(query).ToList();
        if (results.Count == 0)
        {
            SearchPopup.IsOpen = false;
            return;
        }
        foreach (var entry in results)
        {
            var btn = BuildResultButton(entry);
            SearchResultsPanel.Children.Add(btn);
        }
        SearchPopup.IsOpen = true;
    }

    /// <summary>
    /// Each call builds a new button with its own brushes, and the click handler captures the entry
    /// it belongs to.
    /// </summary>
    private Button BuildResultButton(SearchEntry entry)
    {
        var titleBlock = new TextBlock
        {
            Text = entry.Title,
            Foreground = new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF5)),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            FontWeight = FontWeights.Medium
        };
        var subBlock = new TextBlock
        {
            Text = entry.Subtitle,
            Foreground = new SolidColorBrush(Color.FromArgb(0xA0, 0xFF, 0xFF, 0xFF)),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11
        };
        var content = new StackPanel { Orientation = Orientation.Vertical };
        content.Children.Add(titleBlock);
        content.Children.Add(subBlock);

        var btn = new Button
        {
            Content = content,
            Margin = new Thickness(2),
            Padding = new Thickness(12, 8, 12, 8),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Cursor = Cursors.Hand,
            Background = new SolidColorBrush(Color.FromArgb(0x10, 0xFF, 0xFF, 0xFF)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Foreground = new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF5)),
        };

        // Style: rounded corners + hover
        var template = new ControlTemplate(typeof(Button));
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        borderFactory.SetBinding(Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        borderFactory.SetBinding(Border.BorderBrushProperty,
            new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        borderFactory.SetBinding(Border.BorderThicknessProperty,
            new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        borderFactory.SetBinding(Border.PaddingProperty,
            new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        borderFactory.AppendChild(contentPresenter);
        template.VisualTree = borderFactory;
        btn.Template = template;

        // Hovering raises the background alpha from 0x10 to 0x22, and leaving puts it back to the
        // resting value set above.
        btn.MouseEnter += (_, _) =>
        {
            btn.Background = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));
        };
        btn.MouseLeave += (_, _) =>
        {
            btn.Background = new SolidColorBrush(Color.FromArgb(0x10, 0xFF, 0xFF, 0xFF));
        };
        btn.Click += (_, _) => ActivateSearchEntry(entry);
        return btn;
    }

    private void ActivateSearchEntry(SearchEntry entry)
    {
        // Clearing the text first raises TextChanged, which removes the result buttons before the
        // entry's action runs.
        SearchInput.Text = "";
        SearchPopup.IsOpen = false;
        // Any exception from the action is swallowed. A failed navigation still leaves the search
        // box cleared and the popup closed.
        try { entry.Activate(); } catch { }
    }

    private void NavigateToFeature(int index)
    {
        // An index outside Features is ignored, leaving the current feature, label and dots
        // unchanged.
        if (index < 0 || index >= Features.Length) return;
        _featureIndex = index;
        FeatureButton.Content = Features[_featureIndex];
        UpdateDots();
        // The index, label and dots are updated before OpenFeature runs, so they already show the
        // new feature when it opens.
        OpenFeature(index);
    }

    private void NavigateToBubbleShooter()
    {
        // Index 2 is the games menu. The card click is queued at Background priority so it runs
        // after the work queued by opening that menu has been processed.
        NavigateToFeature(2);
        Dispatcher.BeginInvoke(new Action(() =>
        {
            GameCardBubbleShooter_Click(this, new RoutedEventArgs());
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void NavigateToChess()
    {
        // This works the same way as NavigateToBubbleShooter: it opens the games menu, then sends
        // a deferred click to the Chess card.
        NavigateToFeature(2);
        Dispatcher.BeginInvoke(new Action(() =>
        {
            GameCardChess_Click(this, new RoutedEventArgs());
        }), System.Windows.Threading.DispatcherPriority.Background);
    }
}
