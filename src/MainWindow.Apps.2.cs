using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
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
        /// <summary>
        /// Page index stays within 0..GamePageCount-1, and the grid is redrawn only when the page
        /// actually changes.
        /// </summary>
        private void LevelPrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (GameLevelPage > 0) { GameLevelPage--; RenderLevelGrid(); }
        }

        private void LevelNextPage_Click(object sender, RoutedEventArgs e)
        {
            if (GameLevelPage < GamePageCount - 1) { GameLevelPage++; RenderLevelGrid(); }
        }

        /// <summary>
        /// Resets all per-level state and switches from level select to the game screen.
        /// </summary>
        private void LoadLevel(int level)
        {
            // The seed depends only on the level, so a level always gets the same random sequence.
            // Level 1: 2654435761 >> 4 = 165902235.
            _gameRng   = new Random(level * 2654435761L is long l ? (int)(l >> 4) : 1);
            _cellSize  = DetermineCellSize(level);
            _grid      = GenerateLevel(level, _cellSize);

            // Find openings
            _openings.Clear();
            // Empty (null) cells in the generated grid are recorded as openings.
            for (int r = 0; r < GameRows; r++)
                for (int c = 0; c < GameCols; c++)
                    if (_grid[r][c] == null) _openings.Add((r, c));

            // Points per piece
            _pointsPerPiece = (int)Math.Max(10, Math.Round(1000.0 / Math.Max(1, _grid[0].Length) / 50) * 50);

            // Points per piece are rounded to a multiple of 50 with a floor of 10. 20 columns:
            // 1000/20/50 = 1 → 50. 8 columns: 2.5 rounds to 2 → 100. 100 columns: 0.2 → 0 → 10.
            // The counters below start every level at zero.
            _score        = 0;
            _shots        = 0;
            _consecutive  = 0;
            _beaverPos    = 0;
            _stopped      = false;       // beaver ALWAYS moves
            _stopLevel    = false;
            _shotInFlight = false;

            // Clears any popup left over from the previous level before drawing.
            HidePopup();
            RenderGrid();
            DrawCurrentAndNext();
            SetupBeaver();
            UpdateLabels();

            // Show game
            LevelSelectScreen.Visibility = Visibility.Collapsed;
            // The screens swap here. The beaver starts 50 ms later from a thread-pool
            // continuation, so Dispatcher.Invoke is needed to run StartBeaver on the UI thread.
            BubbleGameScreen.Visibility  = Visibility.Visible;

            // Start beaver movement after a tick
            _ = Task.Delay(50).ContinueWith(_ => Dispatcher.Invoke(StartBeaver));
        }

        private void TranslatorBackButton_Click(object sender, RoutedEventArgs e)
        {
            BackToMain();
        }

        /// <summary>
        /// These handlers request only the neighbouring page or a 0.1 zoom step. The tasks are not
        /// awaited, so a second click can start before the first completes.
        /// </summary>
        private void PdfOpenButton_Click(object sender, RoutedEventArgs e) => _ = OpenPdfFileAsync();
        private void PdfPrevButton_Click(object sender, RoutedEventArgs e) => _ = ChangePdfPageAsync(_pdfCurrentPage - 1);
        private void PdfNextButton_Click(object sender, RoutedEventArgs e) => _ = ChangePdfPageAsync(_pdfCurrentPage + 1);
        private void PdfZoomOutButton_Click(object sender, RoutedEventArgs e) => _ = ChangePdfZoomAsync(_pdfZoom - 0.1);
        private void PdfZoomInButton_Click(object sender, RoutedEventArgs e) => _ = ChangePdfZoomAsync(_pdfZoom + 0.1);
        /// <summary>
        /// Back does not walk browser history; it reloads the built-in welcome page and clears the
        /// URL box. Any exception is swallowed.
        /// </summary>
        private void WebBackButton_Click(object sender, RoutedEventArgs e)
        {
            const string welcomeHtml = @"<html><body style='background-color:#0A1426;color:#CCCCDD;font-family:Segoe UI, sans-serif;display:flex;align-items:center;justify-content:center;height:100vh;margin:0;'>
            <div style='text-align:center;'>
            <h1 style='color:#FFFFFF;'>🚀 DravoLor Browser</h1>
            <p>Enter a URL in the top box to surf the web.</p>
            </div>
            </body></html>";
            try
            {
                TranslatorWebView.NavigateToString(welcomeHtml);
                if (WebUrlInput != null) WebUrlInput.Text = "";
            }
            catch { }
        }

        private void WebUrlInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter reuses the Go handler with null arguments; WebGoButton_Click reads neither.
            if (e.Key == Key.Enter) WebGoButton_Click(null!, null!);
        }

        private void WebGoButton_Click(object sender, RoutedEventArgs e)
        {
            var url = WebUrlInput?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(url)) return;

            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url;
            }

            try
            {
                TranslatorWebView.Source = new Uri(url);
            }
            catch
            {
                try { TranslatorWebView.Source = new Uri("https://www.google.com/search?q=" + Uri.EscapeDataString(url)); }
                catch { }
            }
        }

        /// <summary>
        /// Opens a topmost, maximised, semi-transparent overlay. The user drags a rectangle over
        /// it, and the region is captured to a file.
        /// </summary>
        private void ScreenCaptureButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // AllowsTransparency requires WindowStyle.None; WPF throws if any other style is
                // combined with it.
                var captureWin = new Window
                {
                    Title = "Screen Capture",
                    WindowStyle = WindowStyle.None,
                    WindowState = WindowState.Maximized,
                    AllowsTransparency = true,
                    Background = new SolidColorBrush(Color.FromArgb(0x55, 0x00, 0x00, 0x00)),
                    Topmost = true
                };

                System.Windows.Shapes.Rectangle? selectionRect = null;
                System.Windows.Point startPoint = new System.Windows.Point();
                bool isDragging = false;

                var canvas = new Canvas { Cursor = System.Windows.Input.Cursors.Cross };

                var instructionText = new TextBlock
                {
                    Text = " Drag to select screen area... [Press ESC to cancel] ",
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Background = new SolidColorBrush(Color.FromArgb(0xDD, 0x00, 0x00, 0x00)),
                    Padding = new Thickness(10, 6, 10, 6),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Margin = new Thickness(0, 40, 0, 0)
                };
                // The hint is placed 220 units left of the primary screen's horizontal centre, 40
                // units from the top.
                System.Windows.Controls.Canvas.SetLeft(instructionText, System.Windows.SystemParameters.PrimaryScreenWidth / 2 - 220);
                System.Windows.Controls.Canvas.SetTop(instructionText, 40);
                canvas.Children.Add(instructionText);

                // Each press starts a new selection and removes the previous rectangle, so at most
                // one rectangle is on the canvas.
                captureWin.MouseDown += (_, args) =>
                {
                    startPoint = args.GetPosition(canvas);
                    isDragging = true;
                    if (selectionRect != null)
                        canvas.Children.Remove(selectionRect);

                    selectionRect = new System.Windows.Shapes.Rectangle
                    {
                        Stroke = System.Windows.Media.Brushes.Cyan,
                        StrokeThickness = 2,
                        Fill = new SolidColorBrush(Color.FromArgb(0x33, 0x00, 0xFF, 0xFF))
                    };
                    System.Windows.Controls.Canvas.SetLeft(selectionRect, startPoint.X);
                    System.Windows.Controls.Canvas.SetTop(selectionRect, startPoint.Y);
                    canvas.Children.Add(selectionRect);
                    args.Handled = true;
                };

                // The rectangle is normalised so width and height stay non-negative when dragging
                // up or left. Start (100,100), pointer (40,160): x=40, y=100, w=60, h=60.
                captureWin.MouseMove += (_, args) =>
                {
                    if (!isDragging || selectionRect == null) return;
                    var p = args.GetPosition(canvas);
                    double x = Math.Min(p.X, startPoint.X);
                    double y = Math.Min(p.Y, startPoint.Y);
                    double w = Math.Max(p.X, startPoint.X) - x;
                    double h = Math.Max(p.Y, startPoint.Y) - y;
                    selectionRect.Width = w;
                    selectionRect.Height = h;
                    System.Windows.Controls.Canvas.SetLeft(selectionRect, x);
                    System.Windows.Controls.Canvas.SetTop(selectionRect, y);
                    args.Handled = true;
                };

                // Releasing the mouse ends the drag. The overlay closes before the capture call,
                // and the coordinates are cast to int, dropping fractions.
                captureWin.MouseUp += async (_, args) =>
                {
                    if (!isDragging) return;
                    isDragging = false;
                    var p = args.GetPosition(canvas);

                    double x = Math.Min(p.X, startPoint.X);
                    double y = Math.Min(p.Y, startPoint.Y);
                    double w = Math.Abs(p.X - startPoint.X);
                    double h = Math.Abs(p.Y - startPoint.Y);

                    captureWin.Close();

                    // A plain click or a drag under 15 units in either direction counts as a
                    // cancel.
                    if (w < 15 || h < 15)
                        return;

                    try
                    {
                        string? capturedFile = await TranslatorWebView.CaptureRegionToCurrentFolder((int)x, (int)y, (int)w, (int)h);
                        // A null or empty file name means nothing was captured, and no result
                        // window appears.
                        if (!string.IsNullOrEmpty(capturedFile))
                        {
                            var resultWin = new Window
                            {
                                Title = "Success!",
                                Width = 380,
                                Height = 180,
                                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                                Background = new SolidColorBrush(Color.FromRgb(0x15, 0x15, 0x1C)),
                                WindowStyle = System.Windows.WindowStyle.ToolWindow,
                                Topmost = true
                            };

                            var grid = new Grid();
                            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                            var lblMsg = new TextBlock
                            {
                                Text = $"Screenshot captured successfully!\n\nFileName: {capturedFile}\n\nSaved to folder:\n{_currentFilesPath}",
                                Foreground = System.Windows.Media.Brushes.White,
                                FontSize = 12.5,
                                Margin = new Thickness(20, 15, 20, 20),
                                TextWrapping = System.Windows.TextWrapping.Wrap,
                                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                            };
                            Grid.SetRow(lblMsg, 0);
                            Grid.SetColumnSpan(lblMsg, 2);
                            grid.Children.Add(lblMsg);

                            var chkBoth = new System.Windows.Controls.CheckBox
                            {
                                Content = "Add to Files AND Clipboard",
                                Foreground = System.Windows.Media.Brushes.White,
                                Margin = new Thickness(20, 5, 20, 15),
                                IsChecked = true,
                                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                            };
                            Grid.SetRow(chkBoth, 1);
                            Grid.SetColumnSpan(chkBoth, 2);
                            grid.Children.Add(chkBoth);
                            // This overrides the IsChecked = true set above with the inverse of
                            // _settClipAutoAdd.
                            chkBoth.IsChecked = !_settClipAutoAdd;

                            var btnToClip = new System.Windows.Controls.Button
                            {
                                Content = " Add to Clipboard ",
                                Height = 32,
                                Margin = new Thickness(10, 5, 5, 12),
                                Background = System.Windows.Media.Brushes.SteelBlue,
                                Foreground = System.Windows.Media.Brushes.White,
                                BorderThickness = new Thickness(0),
                                Cursor = System.Windows.Input.Cursors.Hand
                            };
                            Grid.SetRow(btnToClip, 2);
                            Grid.SetColumn(btnToClip, 0);
                            grid.Children.Add(btnToClip);

                            var btnClose = new System.Windows.Controls.Button
                            {
                                Content = " Close ",
                                Height = 32,
                                Margin = new Thickness(5, 5, 10, 12),
                                Background = new SolidColorBrush(Color.FromRgb(0x28, 0x28, 0x32)),
                                Foreground = System.Windows.Media.Brushes.White,
                                BorderThickness = new Thickness(0),
                                Cursor = System.Windows.Input.Cursors.Hand
                            };
                            Grid.SetRow(btnClose, 2);
                            Grid.SetColumn(btnClose, 1);
                            grid.Children.Add(btnClose);

                            // The clipboard entry holds only a text reference to the captured file
                            // name, not the image data.
                            btnToClip.Click += async (_, __) =>
                            {
                                var clip = new DravoLor.Clipboard.ClipboardItem
                                {
                                    Type = "Screenshot",
                                    Text = $"Screenshot: {capturedFile}"
                                };
                                await AddClipboardItemAsync(clip);
                                resultWin.Close();
                                System.Windows.MessageBox.Show($"'{capturedFile}' copied to Clipboard!", "Clipboard", MessageBoxButton.OK, MessageBoxImage.Information);
                            };

                            btnClose.Click += (_, __) => resultWin.Close();

                            resultWin.Content = grid;
                            resultWin.ShowDialog();
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("Screenshot failed: " + ex.Message, "Capture Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                };

                // Escape closes the overlay without capturing.
                captureWin.KeyDown += (_, args) =>
                {
                    if (args.Key == Key.Escape)
                        captureWin.Close();
                };

                captureWin.Content = canvas;
                // Exceptions thrown while building the overlay land in the outer catch. Failures
                // during capture are reported inside the MouseUp handler.
                captureWin.ShowDialog();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Failed to open or capture screen: " + ex.Message, "Capture Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The summarise and translate tasks are started and not awaited.
        /// </summary>
        private void WebSummarizeButton_Click(object sender, RoutedEventArgs e)
        {
            _ = SummarizeTranslatorWebPageAsync();
        }

        private void WebTranslateButton_Click(object sender, RoutedEventArgs e)
        {
            _ = TranslateTranslatorPageAsync();
        }

        /// <summary>
        /// Every game back button returns through the same BackToMain path.
        /// </summary>
        private void GamesBackButton_Click(object sender, RoutedEventArgs e)
        {
            BackToMain();
        }

        private void ChessBackButton_Click(object sender, RoutedEventArgs e)
        {
            BackToMain();
        }

        private void MonopolBackButton_Click(object sender, RoutedEventArgs e)
        {
            BackToMain();
        }

        private void BubbleBackButton_Click(object sender, RoutedEventArgs e)
        {
            BackToMain();
        }
    }
}
