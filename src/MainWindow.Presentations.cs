/*
 * The part of the main window that saves the spreadsheet editor to .xlsx and runs a simple slide
 * editor with .pptx loading and saving. Slide state lives in shared fields: _slides,
 * _activeSlideIndex, _presCurrentPath and the _suppressSlideEditorEvents flag. Changes to the
 * slides or the active index are followed by RebuildSlideList, which recreates every thumbnail
 * card. ShowActiveSlide then loads the active slide into the editors and mutes their change
 * handlers so loading text is not written back. Save handlers reuse the remembered path or ask for
 * one, and report failures in a message box.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DravoLor
{
    public partial class MainWindow : Window
    {
        // ---- Spreadsheets ------------------------------------------------
        private void SheetsSaveButton_Click(object sender, RoutedEventArgs e)
        {
            // With a remembered path the save goes straight to that file; the dialog appears only
            // when no path is set.
            string? path = _sheetsCurrentPath;
            if (string.IsNullOrEmpty(path))
            {
                var saver = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel-ark (*.xlsx)|*.xlsx",
                    Title  = "Spara kalkylark",
                    FileName = "Spreadsheet.xlsx"
                };
                if (saver.ShowDialog(this) != true) return;
                path = saver.FileName;
            }

            try
            {
                // Commits any pending cell edit so the typed value reaches the DataTable before it
                // is read below.
                SheetsGrid.CommitEdit(DataGridEditingUnit.Row, true);
                SaveColWidths();
                using var wb = new ClosedXML.Excel.XLWorkbook();
                foreach (var sheet in _sheetsWorkbook)
                {
                    var ws = wb.Worksheets.Add(sheet.Name);
                    for (int r = 0; r < sheet.Data.Rows.Count; r++)
                    {
                        for (int c = 0; c < sheet.Data.Columns.Count; c++)
                        {
                            // A stored formula takes precedence over the cell value. Formulas are
                            // keyed by zero-based (row, column), while ClosedXML cells are
                            // one-based, hence the +1.
                            if (sheet.Formulas.TryGetValue((r, c), out var formula))
                            {
                                // The leading '=' is dropped before the formula is assigned to
                                // FormulaA1.
                                ws.Cell(r + 1, c + 1).FormulaA1 = formula.TrimStart('=');
                            }
                            else
                            {
                                var v = sheet.Data.Rows[r][c]?.ToString() ?? "";
                                if (!string.IsNullOrEmpty(v))
                                {
                                    // Commas become dots so "3,5" parses as 3.5 under the
                                    // invariant culture and is stored as a number; text that does
                                    // not parse is stored as text.
                                    if (double.TryParse(v.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d))
                                        ws.Cell(r + 1, c + 1).Value = d;
                                    else ws.Cell(r + 1, c + 1).Value = v;
                                }
                            }
                        }
                    }
                    // Write column widths
                    // ClosedXML: ColumnWidth in ClosedXML is in "characters" (Excel char width ≈ 7px @ 11pt).
                    // Our stored widths are in pixels, so convert: px / 7.
                    for (int c = 0; c < sheet.Data.Columns.Count; c++)
                    {
                        // Only positive stored widths are written; for example, 140 px becomes a
                        // width of 20.
                        if (sheet.ColWidths.TryGetValue(c, out double w) && w > 0)
                            ws.Column(c + 1).Width = w / 7.0;
                    }
                }
                // The path and title change only after SaveAs succeeds, so a failed save keeps the
                // previous path.
                wb.SaveAs(path);
                _sheetsCurrentPath = path;
                SheetsTitle.Text = "SPREADSHEETS — " + System.IO.Path.GetFileName(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Kunde inte spara: " + ex.Message, "Spreadsheets",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ---- Presentations -----------------------------------------------
        private void InitPresEditor()
        {
            // Makes sure at least one slide exists before the UI is built.
            if (_slides.Count == 0)
            {
                _slides.Add(new SlideModel { Title = "Slide 1", Body = "Klicka för att redigera innehåll" });
                _activeSlideIndex = 0;
            }
            RebuildSlideList();
            ShowActiveSlide();
            PresTitle.Text = string.IsNullOrEmpty(_presCurrentPath)
                ? "PRESENTATIONS"
                : "PRESENTATIONS — " + Path.GetFileName(_presCurrentPath);
        }

        private void RebuildSlideList()
        {
            // The whole list is rebuilt from scratch on every call.
            SlideListPanel.Children.Clear();
            for (int i = 0; i < _slides.Count; i++)
            {
                // A per-iteration copy of the index for the click handler, so each card selects
                // its own slide.
                int captured = i;
                var slide = _slides[i];
                bool isActive = i == _activeSlideIndex;

                var itemPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8), Cursor = System.Windows.Input.Cursors.Hand };

                itemPanel.Children.Add(new TextBlock
                {
                    Text = "Slide " + (i + 1),
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(160, 255, 255, 255)),
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = 10,
                    Margin = new Thickness(2, 0, 0, 4)
                });

                // The active slide gets a 2-px bluish border; the others get a 1-px translucent
                // one.
                var card = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Background = System.Windows.Media.Brushes.White,
                    BorderBrush = isActive
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(204, 128, 176, 255))
                        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(102, 255, 255, 255)),
                    BorderThickness = new Thickness(isActive ? 2 : 1),
                    Width = 178, Height = 100,
                    ClipToBounds = true
                };

                var cardGrid = new Grid { Margin = new Thickness(8, 6, 8, 6) };
                cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                var titleText = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(slide.Title) ? "(utan titel)" : slide.Title,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 16, 16)),
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetRow(titleText, 0);
                cardGrid.Children.Add(titleText);

                // When a slide has an image, its thumbnail shows the image instead of the body
                // text.
                if (slide.ImageBytes != null)
                {
                    var thumbImg = new Image
                    {
                        Source = BytesToBitmap(slide.ImageBytes),
                        Stretch = System.Windows.Media.Stretch.Uniform,
                        Margin = new Thickness(0, 4, 0, 0)
                    };
                    Grid.SetRow(thumbImg, 1);
                    cardGrid.Children.Add(thumbImg);
                }
                else
                {
                    var bodyText = new TextBlock
                    {
                        Text = (slide.Body ?? "").Replace("\r\n", "\n").Replace('\n', ' '),
                        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(192, 16, 16, 16)),
                        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                        FontSize = 9,
                        TextWrapping = TextWrapping.Wrap,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(0, 4, 0, 0)
                    };
                    Grid.SetRow(bodyText, 1);
                    cardGrid.Children.Add(bodyText);
                }

                card.Child = cardGrid;
                itemPanel.Children.Add(card);

                // A click sets the active index, rebuilds the list to move the highlight, and
                // loads that slide into the editors.
                itemPanel.MouseLeftButtonDown += (_, _) =>
                {
                    _activeSlideIndex = captured;
                    RebuildSlideList();
                    ShowActiveSlide();
                };

                SlideListPanel.Children.Add(itemPanel);
            }
        }

        private void ShowActiveSlide()
        {
            // Setting the editors' Text raises their TextChanged handlers. This flag makes those
            // handlers return early, so loading neither writes back to the slide nor rebuilds the
            // list.
            _suppressSlideEditorEvents = true;
            // An index out of range clears the editors and hides the image.
            if (_activeSlideIndex < 0 || _activeSlideIndex >= _slides.Count)
            {
                SlideTitleEditor.Text = "";
                SlideBodyEditor.Text = "";
                SlideImageContainer.Visibility = Visibility.Collapsed;
                SlideImage.Source = null;
            }
            else
            {
                var s = _slides[_activeSlideIndex];
                SlideTitleEditor.Text = s.Title;
                SlideBodyEditor.Text = s.Body;
                if (s.ImageBytes != null)
                {
                    SlideImage.Source = BytesToBitmap(s.ImageBytes);
                    SlideImageContainer.Visibility = Visibility.Visible;
                }
                else
                {
                    SlideImage.Source = null;
                    SlideImageContainer.Visibility = Visibility.Collapsed;
                }
            }
            _suppressSlideEditorEvents = false;
        }

        private static System.Windows.Media.Imaging.BitmapImage? BytesToBitmap(byte[]? bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            // OnLoad decodes all bytes during EndInit, so the stream is not needed afterwards.
            // Freeze makes the bitmap read-only and usable from any thread. Bytes that fail to
            // decode give null, so no image is shown.
            try
            {
                var img = new System.Windows.Media.Imaging.BitmapImage();
                img.BeginInit();
                img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                img.StreamSource = new System.IO.MemoryStream(bytes);
                img.EndInit();
                img.Freeze();
                return img;
            }
            catch { return null; }
        }

        private void PresInsertImageButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when there is no valid active slide.
            if (_activeSlideIndex < 0 || _activeSlideIndex >= _slides.Count) return;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Bilder (*.png;*.jpg;*.jpeg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp",
                Title = "Infoga bild i slide"
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                byte[] bytes = File.ReadAllBytes(dlg.FileName);
                string ext = (Path.GetExtension(dlg.FileName) ?? "").ToLowerInvariant();
                // The MIME type comes from the file extension; any other extension falls back to
                // image/png.
                string mime = ext switch
                {
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".gif" => "image/gif",
                    ".bmp" => "image/bmp",
                    _ => "image/png"
                };
                // Replaces any existing image, since a slide holds one image.
                _slides[_activeSlideIndex].ImageBytes = bytes;
                _slides[_activeSlideIndex].ImageMime = mime;
                ShowActiveSlide();
                RebuildSlideList();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Kunde inte infoga bild: " + ex.Message, "Presentations",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PresRemoveImageButton_Click(object sender, RoutedEventArgs e)
        {
            if (_activeSlideIndex < 0 || _activeSlideIndex >= _slides.Count) return;
            _slides[_activeSlideIndex].ImageBytes = null;
            _slides[_activeSlideIndex].ImageMime = null;
            ShowActiveSlide();
            RebuildSlideList();
        }

        private void SlideTitleEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressSlideEditorEvents) return;
            if (_activeSlideIndex >= 0 && _activeSlideIndex < _slides.Count)
            {
                _slides[_activeSlideIndex].Title = SlideTitleEditor.Text;
                // Each keystroke rebuilds the whole list so the thumbnail title stays in step with
                // the editor.
                RebuildSlideList();
            }
        }

        private void SlideBodyEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressSlideEditorEvents) return;
            if (_activeSlideIndex >= 0 && _activeSlideIndex < _slides.Count)
            {
                _slides[_activeSlideIndex].Body = SlideBodyEditor.Text;
                RebuildSlideList();
            }
        }

        private void PresAddSlideButton_Click(object sender, RoutedEventArgs e)
        {
            // The default title uses the new slide count; for example, adding to two slides gives
            // "Slide 3".
            _slides.Add(new SlideModel { Title = $"Slide {_slides.Count + 1}", Body = "" });
            _activeSlideIndex = _slides.Count - 1;
            RebuildSlideList();
            ShowActiveSlide();
        }

        private void PresDeleteSlideButton_Click(object sender, RoutedEventArgs e)
        {
            if (_activeSlideIndex < 0 || _activeSlideIndex >= _slides.Count) return;
            // The last remaining slide cannot be deleted, so the list never becomes empty here.
            if (_slides.Count <= 1) return;
            _slides.RemoveAt(_activeSlideIndex);
            // Deleting the last slide selects the new last one; otherwise the next slide moves
            // into the same index. For example, deleting index 2 of 3 selects index 1.
            if (_activeSlideIndex >= _slides.Count) _activeSlideIndex = _slides.Count - 1;
            RebuildSlideList();
            ShowActiveSlide();
        }

        private void PresNewButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the path makes the next save ask for a file.
            _presCurrentPath = null;
            _slides.Clear();
            _slides.Add(new SlideModel { Title = "Slide 1", Body = "" });
            _activeSlideIndex = 0;
            RebuildSlideList();
            ShowActiveSlide();
            PresTitle.Text = "PRESENTATIONS";
        }

        private void PresOpenButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "PowerPoint (*.pptx)|*.pptx",
                Title  = "Öppna presentation"
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                var loaded = LoadPptx(dlg.FileName);
                // Slides are replaced only after LoadPptx returns, so a failed open leaves the
                // current deck untouched.
                _slides.Clear();
                foreach (var s in loaded) _slides.Add(s);
                // A file with no slides still leaves one empty slide to edit.
                if (_slides.Count == 0) _slides.Add(new SlideModel { Title = "Slide 1", Body = "" });
                _activeSlideIndex = 0;
                RebuildSlideList();
                ShowActiveSlide();
                _presCurrentPath = dlg.FileName;
                PresTitle.Text = "PRESENTATIONS — " + System.IO.Path.GetFileName(dlg.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Kunde inte öppna: " + ex.Message, "Presentations",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PresSaveButton_Click(object sender, RoutedEventArgs e)
        {
            string? path = _presCurrentPath;
            if (string.IsNullOrEmpty(path))
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter   = "PowerPoint (*.pptx)|*.pptx",
                    Title    = "Spara presentation",
                    FileName = "Presentation.pptx"
                };
                if (dlg.ShowDialog(this) != true) return;
                path = dlg.FileName;
            }
            try
            {
                // The path is remembered only when SavePptx returns without throwing.
                SavePptx(_slides, path);
                _presCurrentPath = path;
                PresTitle.Text = "PRESENTATIONS — " + System.IO.Path.GetFileName(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Kunde inte spara: " + ex.Message, "Presentations",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ---- .pptx I/O (OpenXML, minimal version) --------------------------
        private static List<SlideModel> LoadPptx(string path)
        {
            var slides = new List<SlideModel>();
            // Opened read-only; the document is disposed when the method returns.
            using var doc = DocumentFormat.OpenXml.Packaging.PresentationDocument.Open(path, false);
            var presPart = doc.PresentationPart;
            // With no slide list an empty list is returned, and the caller adds a default slide.
            if (presPart?.Presentation?.SlideIdList == null) return slides;
            foreach (var sldId in presPart.Presentation.SlideIdList.Elements<DocumentFormat.OpenXml.Presentation.SlideId>())
            {
                string? relId = sldId.RelationshipId?.Value;
                if (string.IsNullOrEmpty(relId)) continue;
                // Slides are read in SlideIdList order. The cast throws if the relationship points
                // to a part that is not a slide, and the open handler reports that error.
                var slidePart = (DocumentFormat.OpenXml.Packaging.SlidePart)presPart.GetPartById(relId);
                var sd = slidePart.Slide;
                string title = "";
                string body = "";
                int idx = 0;
                // Shapes are visited in document order. Each shape's text is its paragraphs joined
                // by newlines, with the runs inside a paragraph joined without a separator.
                foreach (var shp in sd.Descendants<DocumentFormat.OpenXml.Presentation.Shape>())
                {
                    var txts = shp.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>()
                        .Select(p => string.Join("", p.Descendants<DocumentFormat.OpenXml.Drawing.Text>().Select(t => t.Text)));
                    string joined = string.Join("\n", txts);
                    // Shapes with no text are skipped so they cannot take the title slot.
                    if (string.IsNullOrEmpty(joined)) continue;
                    var ph = shp.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?
                        .GetFirstChild<DocumentFormat.OpenXml.Presentation.PlaceholderShape>();
                    if (ph?.Type != null && ph.Type == DocumentFormat.OpenXml.Presentation.PlaceholderValues.Title)
                    {
                        // A text shape taken as the title before the real title goes back to the
                        // front of the body.
                        if (title.Length > 0) body = title + (body.Length > 0 ? "\n" + body : "");
                        title = joined;
                    }
                    else if (idx == 0 && string.IsNullOrEmpty(title) && ph == null)
                    {
                        // Without a title placeholder, the first text shape that is not any
                        // placeholder becomes the title. The idx increment limits this to the
                        // first such shape.
                        title = joined;
                        idx++;
                    }
                    else
                    {
                        // For example, shapes plain "A", title placeholder "T" and body
                        // placeholder "B" end as title "T" and body "A\nB".
                        body += (body.Length > 0 ? "\n" : "") + joined;
                        idx++;
                    }
                }
                // Added before the image is read, so slides[^1] refers to this slide.
                slides.Add(new SlideModel { Title = title, Body = body });
                // The slide's picture, as SavePptx writes it, comes back as the slide's image.
                if (slidePart.ImageParts.FirstOrDefault() is { } imagePart)
                {
                    // Copied into memory so the bytes outlive the document, which is disposed at
                    // return.
                    using var imageStream = new MemoryStream();
                    using (var partStream = imagePart.GetStream()) partStream.CopyTo(imageStream);
                    slides[^1].ImageBytes = imageStream.ToArray();
                    // The part's content type is kept as the MIME type, for example "image/png".
                    slides[^1].ImageMime = imagePart.ContentType;
                }
            }
            return slides;
        }
    }
}
