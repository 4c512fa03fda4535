using System;
using System.Data;
using System.IO;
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
        /// <summary>
        /// The filter accepts only PdfSecurity.OwnedExtension. Cancelling the dialog loads nothing.
        /// </summary>
        private async Task OpenPdfFileAsync()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = $"PDF (*{PdfSecurity.OwnedExtension})|*{PdfSecurity.OwnedExtension}" };
            if (dlg.ShowDialog() == true)
                await LoadPdfFromFileAsync(dlg.FileName);
        }

        /// <summary>
        /// Extract mode and word select are mutually exclusive: turning extract on clears word
        /// select. The brighter colour marks the active mode.
        /// </summary>
        private void PdfExtractButton_Click(object sender, RoutedEventArgs e)
        {
            _pdfExtractMode = !_pdfExtractMode;
            if (_pdfExtractMode) _pdfWordSelect = false;
            PdfExtractButton.Background = _pdfExtractMode ? new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#44FF88")) : new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#22FF88"));
            PdfExtractCapture.Cursor = _pdfExtractMode ? System.Windows.Input.Cursors.Cross : System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Both buttons are recoloured here because enabling word select can switch extract mode
        /// off.
        /// </summary>
        private void PdfWordSelectButton_Click(object sender, RoutedEventArgs e)
        {
            _pdfWordSelect = !_pdfWordSelect;
            if (_pdfWordSelect) _pdfExtractMode = false;

            PdfWordSelectButton.Background = _pdfWordSelect ? new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#44FF88")) : new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#22FF88"));
            PdfExtractButton.Background = _pdfExtractMode ? new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#44FF88")) : new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#22FF88"));
            PdfExtractCapture.Cursor = _pdfExtractMode ? System.Windows.Input.Cursors.Cross : System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Active only in extract mode. The selection starts as a zero-size rectangle at the press
        /// point.
        /// </summary>
        private void PdfExtract_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!_pdfExtractMode) return;
            _pdfDragStart = e.GetPosition(PdfExtractCapture);
            PdfSelectionRect.Visibility = Visibility.Visible;
            System.Windows.Controls.Canvas.SetLeft(PdfSelectionRect, _pdfDragStart.X);
            System.Windows.Controls.Canvas.SetTop(PdfSelectionRect, _pdfDragStart.Y);
            PdfSelectionRect.Width = 0;
            PdfSelectionRect.Height = 0;
            // Mouse capture keeps move and up events coming here even when the pointer leaves the
            // canvas.
            PdfExtractCapture.CaptureMouse();
        }

        /// <summary>
        /// While dragging in extract mode, the rectangle is kept normalised. Otherwise, word select
        /// gets hover updates.
        /// </summary>
        private void PdfExtract_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_pdfExtractMode && PdfExtractCapture.IsMouseCaptured)
            {
                var p    = e.GetPosition(PdfExtractCapture);
                double x = Math.Min(p.X, _pdfDragStart.X);
                double y = Math.Min(p.Y, _pdfDragStart.Y);
                PdfSelectionRect.Width  = Math.Abs(p.X - _pdfDragStart.X);
                PdfSelectionRect.Height = Math.Abs(p.Y - _pdfDragStart.Y);
                System.Windows.Controls.Canvas.SetLeft(PdfSelectionRect, x);
                System.Windows.Controls.Canvas.SetTop(PdfSelectionRect, y);
            }
            else if (_pdfWordSelect)
            {
                var p = e.GetPosition(PdfExtractCapture);
                UpdateWordHover(p);
            }
        }

        /// <summary>
        /// An async void handler: work after the first await runs once the event has returned. Its
        /// exceptions are caught below.
        /// </summary>
        private async void PdfExtract_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_pdfExtractMode) return;

            // Capture position before releasing — GetPosition throws if capture already cleared
            System.Windows.Point p;
            try { p = e.GetPosition(PdfExtractCapture); }
            catch { PdfExtractCapture.ReleaseMouseCapture(); PdfSelectionRect.Visibility = Visibility.Collapsed; return; }
            // Capture is released and the rectangle hidden before the long crop and AI work
            // begins.
            PdfExtractCapture.ReleaseMouseCapture();
            PdfSelectionRect.Visibility = Visibility.Collapsed;

            int    cropDim  = 672;
            double x        = Math.Min(p.X, _pdfDragStart.X);
            double y        = Math.Min(p.Y, _pdfDragStart.Y);
            double w        = Math.Abs(p.X - _pdfDragStart.X);
            double h        = Math.Abs(p.Y - _pdfDragStart.Y);

            // A drag under 15 units in either direction is treated as a click and ignored.
            if (w < 15 || h < 15)
            {
                PdfProcessingText.Visibility = Visibility.Collapsed;
                return;
            }

            try
            {
                var croppedBitmap = await CropPdfRegionToBitmapAsync(x, y, w, h, cropDim);
                if (croppedBitmap != null)
                {
                    // Gemini is used when a non-empty Gemini key is stored; otherwise Groq. The
                    // result is treated as a file name.
                    string? file = CredentialStore.GetPlainText("Gemini") is { Length: > 0 }
                        ? await CallGeminiVisionAsync(croppedBitmap)
                        : await CallGroqVisionAsync(croppedBitmap);
                    // The file name and folder are HTML-encoded because they go straight into
                    // markup.
                    if (!string.IsNullOrEmpty(file))
                    {
                        string html = $"<html><body style='font-family:\"Segoe UI\", sans-serif; padding:15px; background-color:#0A1426; color:#CCCCDD;'>" +
                                      $"<h2 style='color:#FFFFFF;'>🖼️ File Saved & Added to Clipboard!</h2>" +
                                      $"<p style='font-size:1.05em;'><b>FileName:</b> {System.Net.WebUtility.HtmlEncode(file)}</p>" +
                                      $"<p style='font-size:0.95em;'><b>Saved to Files App folder:</b><br/><i>{System.Net.WebUtility.HtmlEncode(_currentFilesPath)}</i></p>" +
                                      $"</body></html>";
                        TranslatorWebView.NavigateToString(html);
                    }
                }
                else if (_pdfHwnd != IntPtr.Zero)
                {
                    // High-quality vector crop for offline/classic standard PDFs
                    string url = System.Net.WebUtility.UrlEncode(_pdfFilePath ?? "");
                    string app = System.Net.WebUtility.UrlEncode("DravoLor PDF Viewer");
                    // The output has a floor of 800×500. A 300×200 selection gives 800×500; a
                    // 1000×600 selection keeps its own size.
                    int outW = Math.Max(800, (int)Math.Round(w));
                    int outH = Math.Max(500, (int)Math.Round(h));
                    string crop = $"rect={(int)x},{(int)y},{(int)w},{(int)h}";
                    await TranslatorWebView.CaptureRectAndAddToClipboardAsync(_pdfHwnd, w, h, (int)x, (int)y, outW, outH, outW, outH, "Screenshot");
                }
                else if (_pdfFilePath != null)
                {
                    // This last path runs only when the crop returned null, no viewer handle is
                    // known and a file path is set.
                    FallbackRenderRegion((int)x, (int)y, (int)w, (int)h);
                }
            }
            catch (Exception ex)
            {
                // Errors are shown through the provider status, not as a dialog.
                PdfProcessingText.Visibility = Visibility.Collapsed;
                UpdateAiProvider($"Extract error: {ex.Message}", "Extractor");
            }
        }

        /// <summary>
        /// Button overload of level select. A Tag that is not an int is ignored.
        /// </summary>
        private void LevelSelect_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is int level)
                LoadLevel(level);
        }

        /// <summary>
        /// Aim handler. The arm pivot is at x = 80 + pos·s + 40·s and y = 94·s, with s = GameScale.
        /// Mouse movement is ignored while a shot is flying.
        /// </summary>
        private void GameCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (_shotInFlight) return;

            var mousePos = e.GetPosition(GameCanvas);
            var beaverCx = 80.0 + _beaverPos * GameScale + 40.0 * GameScale; // arm pivot (absolute)
            var beaverCy = 94.0 * GameScale;

            var dx  = mousePos.X - beaverCx;
            var dy  = mousePos.Y - beaverCy;
            var dx0 = dx < 0 ? Math.Min(dx, -1) : Math.Max(dx, 1); // never exactly 0
            // Negating Atan2(-dy, dx0) puts the angle in degrees with screen Y pointing down.
            var deg = -(Math.Atan2(-dy, dx0) * (180.0 / Math.PI));
            // kEW is one column's width in canvas units.
            var kEW = (double)_canvasW / GameCols;

            // The first branch keeps the raw vector (dx0, -dy) without normalising it, so its
            // length equals the pointer distance. The next two branches snap to horizontal. The
            // last branch clears the ball offset and keeps the previous axis.
            if (dy <= 5 && deg >= 0 && deg <= 180) { _axisX = dx0;  _axisY = -dy;  }
            else if (deg > 90 && deg <= 180)        { _axisX = -1;   _axisY = 0;    deg = 180; }
            else if (deg < 90)                      { _axisX = 1;    _axisY = 0;    deg = 0;   }
            else { _ballX = 0; _ballY = 0; return; }

            _aimX     = _axisX * kEW;
            _aimY     = _axisY * kEW;
            _ballX    = _axisX * kEW;
            _ballY    = _axisY * kEW;
            _currentDeg = (deg / 180.0) * 45.0; // scale 180° mouse angle to ±45° arm range
        }

        /// <summary>
        /// Fires one shot and runs its whole flight synchronously in this call. The guards below
        /// block firing after game over, during a flight, or with no current colour.
        /// </summary>
        private void GameCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_stopLevel) return; // game over
            if (_shotInFlight) return;
            if (_currentColor == GameColorming.NULL) return;

            _shotInFlight = true;
            _shots++;
            UpdateLabels();

            // Use pre-computed axis from mouse move (no re-derivation, no zero-risk)
            _shotDirX = _axisX;
            _shotDirY = _axisY;
            if (_shotDirX == 0 && _shotDirY == 0) { _shotInFlight = false; return; }

            _shotBall = new GameBall(Color.FromRgb(0xFF,0xFF,0xFF), -1);
            Canvas.SetZIndex(_shotBall.Grafik, 5);
            GameCanvas.Children.Add(_shotBall.Grafik);

            // Wall positions from actual grid cell geometry (no assumption about _stepX)
            double wallL = _gridColoredLeft[0][0];
            double wallR = _gridColoredRight[0][0];

            // The beaver timer stops so the pivot cannot move during the flight. It restarts on
            // every exit path.
            _beaverTimer.Stop();

            // Launch X = absolute pivot X = rotation center of arm
            var launchX = (double)(80.0 + _beaverPos * GameScale + 40.0 * GameScale);
            var launchY = (double)(94.0 * GameScale);

            // Step direction sequential (not concurrent) to avoid race on _ballPos.X/Y
            const double step = 3;
            // "/" binds tighter than "+", so this is ceil(W/3) + 5/2 in integer division. Canvas
            // width 600 gives 200 + 2 = 202 steps.
            var steps = (int)Math.Ceiling(_canvasW / step) + 5 / (int)Math.Sqrt(step * step / 2);

            for (var i = 0; i < steps; i++)
            {
                // Each step reflects off the walls by flipping only the X sign, then advances by
                // step × direction.
                GameCanvas.UpdateLayout();

                // Wall bounce: only update _shotDirX — mouse move owns ball.X/Y
                if (_shotBall.X < wallL)  { _shotDirX = Math.Abs(_shotDirX); }
                if (_shotBall.X > wallR)  { _shotDirX = -Math.Abs(_shotDirX); }

                // Advance ball position directly — never recompute from dir every frame
                _shotBall.X = (double)(_shotBall.X + step * _shotDirX);
                _shotBall.Y = (double)(_shotBall.Y + step * _shotDirY);
                _shotBall.Grafik.SetValue(Canvas.LeftProperty,
                    (double)(_shotBall.X - _shotBall.Grafik.Width / 2.0));
                _shotBall.Grafik.SetValue(Canvas.TopProperty,
                    (double)(_shotBall.Y - _shotBall.Grafik.Height / 2.0));

                // Top of canvas → land in next row
                if (_shotBall.Y <= 0)
                {
                    // Reaching the top adds a row to the grid instead of placing the ball. The
                    // shot then ends.
                    double snappedX = _gridColoredLeft[0][0] + 0.5 * GameScale;
                    _grid = ExtendGridOneRow(_grid);
                    _cellSize = DetermineCellSize(GameLevel);
                    RenderGrid();
                    _shotInFlight = false;
                    _beaverTimer.Start();
                    return;
                }

                // Check collision with any normal ball cell
                var hit = CheckBallCollision(_shotBall, _cellSize);
                if (hit != null)
                {
                    var (row, col, errors) = hit.Value;
                    // Hits with errors > 1 dim the ball and let it keep flying.
                    if (errors > 1)
                    {
                        _shotBall.Grafik.SetValue(UIElement.OpacityProperty, 0.5);
                        _shotBall.Grafik.SetValue(Canvas.LeftProperty, (double)(_shotBall.X - _shotBall.Grafik.Width / 2.0));
                        _shotBall.Grafik.SetValue(Canvas.TopProperty, (double)(_shotBall.Y - _shotBall.Grafik.Height / 2.0));
                        continue;
                    }

                    // Snap shooter to the CENTER of the hit cell so drawing is always aligned
                    double snappedX = _gridColoredLeft[0][0] + col * GameScale + 0.5 * GameScale;

                    // Looks up the neighbours below, left and right of the hit cell. If the cell
                    // below is empty, two rows down is tried.
                    double? sBottom = FindSurrounded(row + 1, col);
                    double? sLeft   = FindSurrounded(row,     col - 1);
                    double? sRight  = FindSurrounded(row,     col + 1);
                    var (snappedY, _) = SnapPosition(_shotBall.Y, _shotBall.Grafik.Height);

                    int sc = _shotBall.Grafik.ColorIndex;
                    // When row is 0, the short-circuit means _grid[-1] is never read.
                    bool aboveFree = (row == 0) || _grid[row - 1][col] == null;

                    // Color/index values identify this as the fired shooter, not a board anchor
                    var shooter = new GameBall(_shotBall.Color, sc);
                    if (sBottom == null) sBottom = FindSurrounded(row + 2, col);
                    if (sBottom != null) {
                        shooter.Bottom = sBottom.Value;
                        shooter.Top    = shooter.Bottom - shooter.Grafik.Height;
                        snappedY       = shooter.Top;
                    } else {
                        shooter.Top    = snappedY;
                        shooter.Bottom = snappedY + shooter.Grafik.Height;
                    }

                    if (aboveFree) {
                        // A free cell above snaps the top to row × ball height; row 3 with height
                        // 40 gives 120.
                        snappedY = row * shooter.Grafik.Height;
                        shooter.Top    = snappedY;
                        shooter.Bottom = snappedY + shooter.Grafik.Height;
                    }

                    snappedY = (double)snappedY;

                    // Snap X symmetrically to actual grid cell geometry (no _stepX assumption)
                    (snappedX, _) = SnapPosition(_shotBall.X, _shotBall.Grafik.Width);
                    shooter.Left  = (double)snappedX;
                    shooter.Right = (double)(snappedX + shooter.Grafik.Width);

                    shooter.Grafik.SetValue(Canvas.LeftProperty, (double)snappedX);
                    shooter.Grafik.SetValue(Canvas.TopProperty,  (double)snappedY);
                    Canvas.SetZIndex(shooter.Grafik, 5);

                    if (sBottom != null) sBottom += shooter.Grafik.Height;
                    if (snappedY <= (double)(0 + shooter.Grafik.Height) && aboveFree) {
                        // Below stays set only when the row is long enough to contain col.
                        sBottom = _grid[row].Length > col ? (double?)(row + 1) * shooter.Grafik.Height : null;
                    }
                    if (sBottom != null) sLeft = sLeft != null ? (double?)sLeft.Value + shooter.Grafik.Height : null;

                    // Level down needs a moving beaver, a ball near the top and a free cell above.
                    // Level up needs all three side neighbours.
                    bool doLevelDown = !_stopped && snappedY <= (double)(0 + shooter.Grafik.Height) && aboveFree;
                    bool doLevelUp    = sBottom != null && sLeft != null && sRight != null;

                    // Screen airSpace: below/right/above/left boundaries
                    _ = 0 + shooter.Grafik.Height;
                    // Positions past the play area wrap: too low resets Y to 0, too far right
                    // resets X to 0, and negative X becomes the canvas width.
                    if (snappedY >= (double)(GameScale * (GameRows + 1)))
                    {
                        shooter.Top    = 0D;
                        shooter.Bottom = shooter.Grafik.Height;
                        snappedY        = 0;
                    }
                    if (snappedX >= (double)(_canvasW + shooter.Grafik.Width)) snappedX = 0;
                    if (snappedX < 0) snappedX = _canvasW;

                    // Neighbours out of range, empty or with ColorIndex -1 are skipped. Only the
                    // first same-colour neighbour triggers explosions and cancels any level
                    // change.
                    var neighbor = GetNeighboringCoord(sc, row, col);
                    bool foundMatch = false;
                    foreach (var nb in neighbor)
                    {
                        int nr = nb.Row, nc = nb.Col;
                        if (nr < 0 || nr >= _grid.Length || nc < 0 || nc >= _grid[nr].Length) continue;
                        var nb2 = _grid[nr][nc];
                        if (nb2 == null || nb2.ColorIndex == -1) continue;
                        double right = _gridColoredLeft[0][0] + nc * GameScale + GameScale;
                        _gridColoredRight[nr][nc] = right;
                        if (sc == nb2.ColorIndex && !foundMatch)
                        {
                            doLevelUp   = false;
                            doLevelDown = false;
                            foundMatch  = true;
                            // Both explosions run without being awaited.
                            _ = ExplodeBallAsync(nr, nc);
                            _ = ExplodeBallAsync(row, col);
                        }
                    }

                    if (_shotInFlight)
                    {
                        if (doLevelUp)
                        {
                            if (_stopLevel) { _shotInFlight = false; _beaverTimer.Stop(); return; }

                            // Score rises by points per piece × the number of ColorIndex -1 cells
                            // after LevelUp, e.g. 50 × 4 = 200.
                            _grid    = LevelUp(_grid);
                            _score  += (_pointsPerPiece * Math.Abs(_grid.Sum(r => r.Where(x => x?.ColorIndex == -1)?.Count() ?? 0)));

                            RenderGrid();
                            SetupBeaver();
                            UpdateLabels();
                            _consecutive = 0;
                        }
                        else
                        {
                            shooter.Grafik.SetValue(Canvas.LeftProperty, (double)snappedX);
                            shooter.Grafik.SetValue(Canvas.TopProperty,  (double)snappedY);
                            // The shooter becomes a grid cell, and the flight ends here.
                            _grid[row][col] = shooter;
                            _shotInFlight   = false;
                            _beaverTimer.Start();
                            _consecutive++;
                        }
                    }

                    if (_shotInFlight)
                        _consecutive++;

                    // The flight stops at the first counted hit.
                    break;
                }
            }

            // This is also reached when all steps run out without a hit, so the in-flight flag and
            // the timer are always reset.
            _shotInFlight = false;
            _beaverTimer.Start();
        }

        private void UpdateLabels()
        {
            LevelLabel.Text  = $"Level: {GameLevel}";
            ShotsLabel.Text  = $"Shots: {_shots}";
            ScoreLabel.Text  = $"Score: {_score}";
        }

        /// <summary>
        /// Lays out the beaver and barrel in canvas units scaled by GameScale, then sets the
        /// movement speed.
        /// </summary>
        private void SetupBeaver()
        {
            var img = BeaverImage;
            var s   = GameScale;

            // Beaver body image: positioned above canvas, fixed size = 240x188 canvas units
            img.Source  = GetImageSource("piece/core/beaver");
            img.Width   = 240 * s;
            img.Height  = 188 * s;
            // With the lines below, top = 40s − 188s + 40s = −108s, so the image extends above the
            // canvas top.
            Canvas.SetLeft(img, 0);
            Canvas.SetTop(img, 40 * s - img.Height + 40 * s); // sit on canvas top rim

            // Cannon barrel (pivot point at the beaver's body axle = 80,94)
            // Positioned absolutely on canvas, centered at 80*s (axle x)
            GameBarrel.Width              = 50 * s;
            GameBarrel.Height             = 10 * s;
            GameBarrel.RadiusX            = 5 * s;
            GameBarrel.RadiusY            = 5 * s;
            GameBarrel.Stroke             = System.Windows.Media.Brushes.Black;
            GameBarrel.StrokeThickness    = 3 * s;
            // Half width = 2.5s. Center at 80 - 2.5s = 77.5s
            Canvas.SetLeft(GameBarrel, 77.5 * s);
            Canvas.SetTop(GameBarrel,  94 * s);
            // The barrel rotates about its own centre, (25s, 5s).
            GameBarrelPivot.CenterX = GameBarrel.Width  / 2;
            GameBarrelPivot.CenterY = GameBarrel.Height / 2;
            GameBarrel.RenderTransform = GameBarrelTransform;

            _beaverImageContainer.Content        = img;
            _beaverBarrelContainer.Content       = GameBarrel;

            ApplyBeaverRotation();
            // The tick interval shrinks as the canvas grows. An 850-wide canvas gives 10 ms per
            // 1.25-unit step.
            _beaverTimer.Interval = TimeSpan.FromMilliseconds(8500.0 / _canvasW);
        }

        /// <summary>
        /// A _beaverDir of -1 mirrors the image horizontally. The barrel angle follows the last
        /// aim.
        /// </summary>
        private void ApplyBeaverRotation()
        {
            var s = GameScale;
            BeaverScale.ScaleX = _beaverDir;
            GameBarrelTransform.Angle  = _currentDeg;
        }

        /// <summary>
        /// Physics constants matching MMBubbleShooter MonoGame logic.
        /// 45° arm range (beaver barrel max). 180° coordinate system for ball trajectory.
        /// </summary>

        private readonly double _k90 = 90.0;  // 45° * 2 -- full barrel range constant
    }
}
