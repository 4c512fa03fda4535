/*
 * Supplies the toolbar handlers and .docx file handling for the rich-text editor DocsEditor, plus
 * the sheet-tab handling of the spreadsheet editor. Formatting buttons read the selection's
 * current value and apply either the toggled value or a fixed one. The open file's path is kept in
 * _docsCurrentPath, so Save only asks for a name when no path is set. LoadDocx and SaveDocx
 * convert between OpenXml paragraphs and runs and FlowDocument paragraphs and runs, carrying text,
 * bold, italic and underline, plus line breaks on save. The spreadsheet part keeps a list of sheet
 * workspaces and an active index, and it rebuilds every tab button whenever either of them
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Data.Common;
using System.Linq;
using System.Security.AccessControl;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using ClosedXML.Excel;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using PDFtoImage;
using SkiaSharp;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace DravoLor;

public partial class MainWindow : Window
{
    // ------------------------------------------------------
    //  UniOffice — fristående Documents + Spreadsheets
    // ------------------------------------------------------

    #region UniOffice / Documents + Spreadsheets

    private void DocsHeadingBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is chosen, and applying formatting then would be
        // meaningless. Index 0, and any index above 3, falls to the 12 pt Normal body style.
        if (DocsHeadingBox.SelectedIndex < 0) return;
        double size; FontWeight weight;
        switch (DocsHeadingBox.SelectedIndex)
        {
            // Example: choosing index 2 gives the selection 18 pt SemiBold text.
            case 1: size = 24; weight = FontWeights.SemiBold; break;
            case 2: size = 18; weight = FontWeights.SemiBold; break;
            case 3: size = 14; weight = FontWeights.SemiBold; break;
            default: size = 12; weight = FontWeights.Normal; break;
        }
        DocsEditor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, size);
        DocsEditor.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, weight);
        // The combo box took keyboard focus when it was used, so focus goes back to the editor so
        // the user can keep typing.
        DocsEditor.Focus();
    }

    void DocsStrikeButton_Click(object sender, RoutedEventArgs e)
    {
        // A selection with mixed decorations returns an unset marker instead of a collection, so
        // the cast yields null, has is false, and strikethrough is applied to the whole selection.
        var cur = DocsEditor.Selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
        bool has = cur != null && System.Linq.Enumerable.Any(cur, d => d.Location == TextDecorationLocation.Strikethrough);
        // Removing means replacing the whole value with an empty collection, which also clears any
        // underline in the selection.
        DocsEditor.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty,
            has ? new TextDecorationCollection() : TextDecorations.Strikethrough);
    }

    /// <summary>
    /// Text colour and highlight share one palette builder, and the flag decides which property a
    /// swatch sets.
    /// </summary>
    void DocsColorButton_Click(object sender, RoutedEventArgs e) => ShowColorPaletteFor(isHighlight: false);
    void DocsHighlightButton_Click(object sender, RoutedEventArgs e) => ShowColorPaletteFor(isHighlight: true);

    /// <summary>
    /// A new popup is built on every call. StaysOpen = false closes it when the user clicks outside
    /// it, so no popup is kept between calls.
    /// </summary>
    void ShowColorPaletteFor(bool isHighlight)
    {
        string[] hex = new[]
        {
            "#000000","#404040","#808080","#C0C0C0","#FFFFFF",
            "#FF3B30","#FF9500","#FFCC00","#34C759","#00C7BE",
            "#30B0FF","#0A84FF","#5E5CE6","#AF52DE","#FF2D55",
        };
        // The popup opens under whichever button asked for it.
        var popup = new Popup { Placement = PlacementMode.Bottom, PlacementTarget = isHighlight ? DocsHighlightButton : DocsColorButton, StaysOpen = false, AllowsTransparency = true };
        // Each swatch takes 28 + 2 × 2 = 32 px, so a 180 px panel fits five per row (6 × 32 = 192
        // would overflow), and the 15 colours form three rows.
        var panel = new WrapPanel { Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)), Width = 180 };
        foreach (var h in hex)
        {
            var col = (Color)ColorConverter.ConvertFromString(h);
            var swatch = new Button { Width = 28, Height = 28, Margin = new Thickness(2), Background = new SolidColorBrush(col), BorderBrush = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF)), BorderThickness = new Thickness(1) };
            // Each handler captures its own col, because a foreach variable is a fresh variable on
            // every iteration.
            swatch.Click += (_, _) =>
            {
                var b = new SolidColorBrush(col);
                if (isHighlight) DocsEditor.Selection.ApplyPropertyValue(TextElement.BackgroundProperty, b);
                else DocsEditor.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, b);
                // Picking a colour closes the palette and returns focus so the caret stays in the
                // text.
                popup.IsOpen = false; DocsEditor.Focus();
            };
            panel.Children.Add(swatch);
        }
        popup.Child = panel; popup.IsOpen = true;
    }

    /// <summary>
    /// These buttons run WPF's built-in editing commands against DocsEditor, so alignment, lists
    /// and undo history are handled by the control itself.
    /// </summary>
    void DocsAlignLeftButton_Click(object sender, RoutedEventArgs e) => EditingCommands.AlignLeft.Execute(null, DocsEditor);
    void DocsAlignCenterButton_Click(object sender, RoutedEventArgs e) => EditingCommands.AlignCenter.Execute(null, DocsEditor);
    void DocsAlignRightButton_Click(object sender, RoutedEventArgs e) => EditingCommands.AlignRight.Execute(null, DocsEditor);
    void DocsAlignJustifyButton_Click(object sender, RoutedEventArgs e) => EditingCommands.AlignJustify.Execute(null, DocsEditor);
    void DocsBulletButton_Click(object sender, RoutedEventArgs e) => EditingCommands.ToggleBullets.Execute(null, DocsEditor);
    void DocsNumberButton_Click(object sender, RoutedEventArgs e) => EditingCommands.ToggleNumbering.Execute(null, DocsEditor);
    void DocsUndoButton_Click(object sender, RoutedEventArgs e) => DocsEditor.Undo();
    void DocsRedoButton_Click(object sender, RoutedEventArgs e) => DocsEditor.Redo();

    // ---------------- Insert Image ----------------
    void DocsImageButton_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Bilder (*.png;*.jpg;*.jpeg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp", Title = "Infoga bild" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            // Freeze makes the bitmap immutable once it is loaded.
            bmp.BeginInit(); bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.UriSource = new Uri(dlg.FileName); bmp.EndInit(); bmp.Freeze();
            // The display width is capped at 600: a 1200-pixel-wide image shows at 600 and a
            // 400-pixel one at 400. Uniform stretch keeps the aspect ratio.
            var img = new Image { Source = bmp, Width = Math.Min(bmp.PixelWidth, 600), Stretch = Stretch.Uniform };
            // This constructor inserts the container at the caret position itself, so the new
            // object does not need to be stored.
            new InlineUIContainer(img, DocsEditor.CaretPosition);
        }
        catch (Exception ex) { MessageBox.Show(this, "Kunde inte infoga bild: " + ex.Message, "Documents", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    // ---------------- File ops ----------------
    void DocsNewButton_Click(object sender, RoutedEventArgs e)
    {
        // With no path set, the next Save asks for a file name.
        _docsCurrentPath = null;
        // The new document gets one empty paragraph for the caret, and the same 800 page width
        // that LoadDocx uses.
        DocsEditor.Document = new FlowDocument(new Paragraph()) { PageWidth = 800 };
        DocsTitle.Text = "DOCUMENTS";
    }

    // Quick toggles (ribbon buttons, no popup menu)
    void DocsBoldButton_Click(object sender, RoutedEventArgs e)
    {
        // A selection that is partly bold returns an unset marker, the pattern does not match, and
        // the whole selection becomes bold.
        var cur = DocsEditor.Selection.GetPropertyValue(TextElement.FontWeightProperty);
        System.Windows.FontWeight next = (cur is System.Windows.FontWeight fw && fw == FontWeights.Bold)
            ? FontWeights.Normal : FontWeights.Bold;
        DocsEditor.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, next);
    }

    void DocsItalicButton_Click(object sender, RoutedEventArgs e)
    {
        var cur = DocsEditor.Selection.GetPropertyValue(TextElement.FontStyleProperty);
        System.Windows.FontStyle next = (cur is System.Windows.FontStyle fs && fs == FontStyles.Italic)
            ? FontStyles.Normal : FontStyles.Italic;
        DocsEditor.Selection.ApplyPropertyValue(TextElement.FontStyleProperty, next);
    }

    void DocsUnderlineButton_Click(object sender, RoutedEventArgs e)
    {
        // Any existing decoration, not only underline, makes this click a removal. A selection
        // with only strikethrough therefore loses its strikethrough instead of gaining an
        // underline.
        var cur = DocsEditor.Selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
        TextDecorationCollection next = (cur != null && cur.Count > 0)
            ? new TextDecorationCollection()
            : TextDecorations.Underline;
        DocsEditor.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty, next);
    }

    void DocsOpenButton_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Word-dokument (*.docx)|*.docx",
            Title = "Öppna dokument"
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The document is replaced before the path and title are updated, so if LoadDocx
            // throws, the editor, path and title all stay as they were.
            DocsEditor.Document = LoadDocx(dlg.FileName);
            _docsCurrentPath = dlg.FileName;
            DocsTitle.Text = "DOCUMENTS — " + System.IO.Path.GetFileName(dlg.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Kunde inte öppna: " + ex.Message, "Documents",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    void DocsSaveButton_Click(object sender, RoutedEventArgs e)
    {
        // When a path is stored, Save writes straight to it with no dialog.
        string? path = _docsCurrentPath;
        if (string.IsNullOrEmpty(path))
        {
            var dlg = new SaveFileDialog
            {
                Filter = "Word-dokument (*.docx)|*.docx",
                Title = "Spara dokument",
                FileName = "Document.docx"
            };
            if (dlg.ShowDialog(this) != true) return;
            path = dlg.FileName;
        }
        try
        {
            // The path and title change only after a successful write, so a failed save keeps the
            // previous target.
            SaveDocx(DocsEditor.Document, path);
            _docsCurrentPath = path;
            DocsTitle.Text = "DOCUMENTS — " + System.IO.Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Kunde inte spara: " + ex.Message, "Documents",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---------------- DOCX I/O (OpenXml) ----------------

    static FlowDocument LoadDocx(string path)
    {
        var fd = new FlowDocument { PageWidth = 800 };
        // The file is opened read-only (the false argument).
        using (var wdoc = WordprocessingDocument.Open(path, false))
        {
            var body = wdoc.MainDocumentPart?.Document?.Body;
            // A package with no body returns here, before the empty-paragraph fallback, so that
            // document has no blocks.
            if (body == null) return fd;

            // Only direct paragraph children of the body are read, so tables and the paragraphs
            // inside them are skipped.
            foreach (var para in body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
            {
                var p = new Paragraph();
                // Only direct run children are read, and only their text elements are joined. Runs
                // nested in other elements, and tabs or breaks inside runs, are not carried over.
                foreach (var run in para.Elements<DocumentFormat.OpenXml.Wordprocessing.Run>())
                {
                    var text = string.Concat(
                        run.Elements<DocumentFormat.OpenXml.Wordprocessing.Text>().Select(t => t.Text));
                    var r = new System.Windows.Documents.Run(text);
                    var rpr = run.RunProperties;
                    if (rpr != null)
                    {
                        // An element with an explicit off value ("0", "false", underline "none") is off.
                        if (rpr.Bold != null && (rpr.Bold.Val?.Value ?? true)) r.FontWeight = FontWeights.Bold;
                        if (rpr.Italic != null && (rpr.Italic.Val?.Value ?? true)) r.FontStyle = FontStyles.Italic;
                        // A w:u element with no val attribute gives a null Val, which is not None,
                        // so it counts as underlined.
                        if (rpr.Underline != null && rpr.Underline.Val?.Value != DocumentFormat.OpenXml.Wordprocessing.UnderlineValues.None) r.TextDecorations = TextDecorations.Underline;
                    }
                    p.Inlines.Add(r);
                }
                // Each Word paragraph, even an empty one, becomes one block that holds at least
                // one run.
                if (p.Inlines.Count == 0) p.Inlines.Add(new System.Windows.Documents.Run(""));
                fd.Blocks.Add(p);
            }

            // A body with no paragraphs still yields one paragraph for the caret to sit in.
            if (fd.Blocks.Count == 0) fd.Blocks.Add(new Paragraph());
        }
        return fd;
    }

    static void SaveDocx(FlowDocument fd, string path)
    {
        // Create builds a new package at the path and replaces any file already there.
        using (var wdoc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var mainPart = wdoc.AddMainDocumentPart();
            var doc = new DocumentFormat.OpenXml.Wordprocessing.Document();
            var body = new DocumentFormat.OpenXml.Wordprocessing.Body();
            doc.Append(body);
            mainPart.Document = doc;

            // Walk each FlowDocument block and convert Paragraphs → OpenXml Paragraphs/Runs
            foreach (Block block in fd.Blocks)
            {
                // Lists made with the bullet or numbering buttons are List blocks, not Paragraphs,
                // so they are skipped here along with any other block type.
                if (block is not Paragraph wpfPara) continue;

                var oxPara = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();

                foreach (var inline in wpfPara.Inlines)
                {
                    // Only runs, spans and line breaks produce tuples, so images inserted as
                    // InlineUIContainer are not written. Colour, size and strikethrough are not
                    // carried over either.
                    foreach (var (text, bold, italic, underline) in FlattenInlines(inline))
                    {
                        // Empty text is dropped so that no empty w:r elements are written.
                        if (string.IsNullOrEmpty(text)) continue;
                        // A manual line break becomes a break element, which Word shows as a new line.
                        if (text == "\n") { oxPara.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Break())); continue; }

                        var oxRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                        var props = new DocumentFormat.OpenXml.Wordprocessing.RunProperties();

                        if (bold) props.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Bold());
                        if (italic) props.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Italic());
                        if (underline) props.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Underline { Val = DocumentFormat.OpenXml.Wordprocessing.UnderlineValues.Single });

                        // Run properties are attached only when at least one flag is set.
                        if (props.HasChildren)
                            oxRun.AppendChild(props);

                        // Preserve keeps leading and trailing spaces that XML whitespace handling
                        // would otherwise drop. For example, the run "Hello " keeps its trailing
                        // space before the next run.
                        oxRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(text)
                        {
                            Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve
                        });

                        oxPara.AppendChild(oxRun);
                    }
                }

                body.AppendChild(oxPara);
            }

            // Required OpenXml section properties
            var sectPr = new DocumentFormat.OpenXml.Wordprocessing.SectionProperties();
            // Page size is in twentieths of a point: 12240 / 20 = 612 pt = 8.5 in and 15840 / 20 =
            // 792 pt = 11 in, which is US Letter.
            var pgSz = new DocumentFormat.OpenXml.Wordprocessing.PageSize { Width = 12240U, Height = 15840U };
            sectPr.Append(pgSz);
            body.Append(sectPr);

            // Saving writes the document part, and disposing the package at the end of the using
            // block completes the file.
            mainPart.Document.Save();
        }
    }

    // Recursively flatten Inline elements into (text, bold, italic, underline) tuples
    static IEnumerable<(string text, bool bold, bool italic, bool underline)> FlattenInlines(Inline inline)
    {
        // Each run becomes one tuple, spans are walked depth-first in order, and any other inline
        // type yields nothing.
        switch (inline)
        {
            case System.Windows.Documents.Run run:
                // Only exactly Bold counts, so SemiBold heading text from DocsHeadingBox is saved
                // as not bold.
                bool bold = run.FontWeight == FontWeights.Bold;
                bool italic = run.FontStyle == FontStyles.Italic;
                bool underline = run.TextDecorations != null && System.Linq.Enumerable.Any(run.TextDecorations, d => d.Location == TextDecorationLocation.Underline);
                yield return (run.Text, bold, italic, underline);
                break;
            // Bold, Italic, Underline and Hyperlink derive from Span, so their children are walked
            // here.
            case System.Windows.Documents.Span span:
                foreach (var child in span.Inlines)
                    foreach (var t in FlattenInlines(child))
                        yield return t;
                break;
            case LineBreak:
                // A line break becomes the "\n" marker that SaveDocx turns into a Word break. A
                // Run whose text is exactly "\n" is written the same way.
                yield return ("\n", false, false, false);
                break;
        }
    }

    // ------------------------------------------------------
    //  Spreadsheets — in-window OfficeEditor host
    // ------------------------------------------------------

    // ---- Spreadsheets editor state ----

    private MainWindow.SheetWorkspace ActiveSheet =>
        _activeSheetIdx >= 0 && _activeSheetIdx < _sheetsWorkbook.Count
            ? _sheetsWorkbook[_activeSheetIdx]
            : _sheetsWorkbook[0];

    /// <summary>
    /// Both shortcuts go through ActiveSheet, which falls back to the first sheet when
    /// _activeSheetIdx is outside the list.
    /// </summary>
    private System.Data.DataTable ActiveSheetData => ActiveSheet.Data;
    private Dictionary<(int, int), string> ActiveSheetFormulas => ActiveSheet.Formulas;

    private void InitSheetsEditor()
    {
        // The first time this runs, it creates a single sheet, so the list is never empty when the
        // grid is bound.
        if (_sheetsWorkbook.Count == 0)
        {
            _sheetsWorkbook.Add(new MainWindow.SheetWorkspace { Name = "Sheet1", Data = NewSheetsTable(8, 20) });
            _activeSheetIdx = 0;
        }
        // The tabs are rebuilt before the grid is bound. The title shows the file name only when a
        // spreadsheet path is set.
        RebuildSheetTabs();
        BindSheetsGrid();
        SheetsTitle.Text = string.IsNullOrEmpty(_sheetsCurrentPath)
            ? "SPREADSHEETS"
            : "SPREADSHEETS — " + System.IO.Path.GetFileName(_sheetsCurrentPath);
    }

    private void RebuildSheetTabs()
    {
        // All tabs are recreated from scratch, and their active styling comes from
        // _activeSheetIdx, so callers must set the index before calling this.
        SheetsTabBar.Children.Clear();
        for (int i = 0; i < _sheetsWorkbook.Count; i++)
        {
            // A for-loop variable is shared across iterations, so lambdas capturing i would all
            // see its final value. The copy gives each tab its own index.
            int captured = i;
            var ws = _sheetsWorkbook[i];
            // The active tab differs from the others by alpha: a background of 204 versus 85, full
            // white text versus alpha 160, and a bluish border.
            bool isActive = (i == _activeSheetIdx);
            var tab = new Button
            {
                Content = ws.Name,
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(2, 4, 0, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = isActive
                    ? new SolidColorBrush(Color.FromArgb(204, 40, 40, 48))
                    : new SolidColorBrush(Color.FromArgb(85, 40, 40, 48)),
                Foreground = isActive
                    ? new SolidColorBrush(Color.FromRgb(242, 242, 242))
                    : new SolidColorBrush(Color.FromArgb(160, 242, 242, 242)),
                BorderBrush = isActive
                    ? new SolidColorBrush(Color.FromArgb(136, 128, 176, 255))
                    : new SolidColorBrush(Color.FromArgb(68, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 11
            };
            // A single click switches to the sheet and a double-click renames it. The context menu
            // offers rename and delete with the same captured index.
            tab.Click += (_, _) => SwitchToSheet(captured);
            tab.MouseDoubleClick += (_, _) => RenameSheet(captured);
            var ctx = new ContextMenu();
            var rename = new MenuItem { Header = "Byt namn" };
            rename.Click += (_, _) => RenameSheet(captured);
            var del = new MenuItem { Header = "Ta bort ark" };
            del.Click += (_, _) => DeleteSheet(captured);
            ctx.Items.Add(rename);
            ctx.Items.Add(del);
            tab.ContextMenu = ctx;
            SheetsTabBar.Children.Add(tab);
        }
    }

    private void SwitchToSheet(int idx)
    {
        // SaveColWidths runs while _activeSheetIdx still names the sheet being left. The index
        // changes only after that, and then the tabs and grid are refreshed.
        SaveColWidths();
        _activeSheetIdx = idx;
        RebuildSheetTabs();
        BindSheetsGrid();
        // The cell label and formula bar referred to a cell on the previous sheet, so they are
        // cleared.
        SheetsCellLabel.Text = "";
        SheetsFormulaBar.Text = "";
    }

    void SheetsAddSheetButton_Click(object sender, RoutedEventArgs e)
    {
        SaveColWidths();
        // The name comes from the count: with three sheets, the new one is named "Sheet4".
        string name = $"Sheet{_sheetsWorkbook.Count + 1}";
        _sheetsWorkbook.Add(new MainWindow.SheetWorkspace { Name = name, Data = NewSheetsTable(8, 20) });
        // The new sheet is last in the list, so switching to Count - 1 opens it.
        SwitchToSheet(_sheetsWorkbook.Count - 1);
    }

    #endregion
}
