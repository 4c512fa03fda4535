/*
 * A full-screen ink overlay spanning the whole virtual screen lets the user draw on top of
 * everything. A separate toolbar window, created once the overlay has loaded, raises events that
 * the overlay handles to switch between pen, highlighter and eraser, and to change color,
 * thickness and background mode. All of those handlers mutate one shared DrawingAttributes object
 * and then reassign it to the canvas as its default. Passthrough flips the extended window style
 * through user32 so that mouse input reaches the windows behind. An optional timer turns
 * passthrough on three seconds after the last stroke, and saving hides the toolbar while the
 * screen is captured with GDI+.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Threading;

namespace DravoLor
{
    /// <summary>
    /// Helskärms-overlay för ritning ovanpå resten av skärmen. Styrs från ett separat
    /// verktygsfönster (<see cref="DrawingToolbarWindow"/>): penna, överstrykning, suddgummi,
    /// färg, tjocklek, bakgrundsläge, ångra, rensa, spara och genomsikt.
    /// Genomsikt-läge: ändra overlayens WS_EX_TRANSPARENT-flagga — musen går då
    /// igenom till appen bakom.
    /// </summary>
    public partial class DrawingOverlayWindow : Window
    {
        /// <summary>
        /// The single DrawingAttributes instance shared by every toolbar handler. It is marked
        /// null! because the constructor assigns it after InitializeComponent.
        /// </summary>
        private DrawingAttributes _penAttributes = null!;
        private DrawingToolbarWindow? _toolbar;
        /// <summary>
        /// A fresh timer is created on each ResetAutoPassTimer call, and it is stopped when the
        /// overlay closes.
        /// </summary>
        private DispatcherTimer? _autoPassTimer;
        /// <summary>Pennans tjocklek, sparad medan överstrykningspennan (18) används.</summary>
        private double _penWidth = 6;

        #region GWL_EXSTYLE transparent-flagga

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// WS_EX_TRANSPARENT lets hit tests fall through the window. WS_EX_LAYERED is kept set in
        /// both branches of SetPassthrough.
        /// </summary>
        private const int GWL_EXSTYLE      = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_LAYERED     = 0x00080000;

        #endregion

        public DrawingOverlayWindow()
        {
            InitializeComponent();

            // Multi-monitor: täck hela virtuella skärmområdet (alla skärmar), inte bara
            // primär. SystemParameters.Virtual* täcker negativa koordinater
            // (skärm åt vänster/ovan om primär).
            Left   = SystemParameters.VirtualScreenLeft;
            Top    = SystemParameters.VirtualScreenTop;
            Width  = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;

            // The starting pen is red, 6 wide and round, and FitToCurve smooths strokes into
            // curves.
            _penAttributes = new DrawingAttributes
            {
                Color             = Color.FromRgb(255, 48, 48),
                Width             = 6,
                Height            = 6,
                FitToCurve        = true,
            };
            Ink.DefaultDrawingAttributes = _penAttributes;
            Ink.StrokeCollected += (_, _) =>
            {
                // Caps the history at 500 strokes by dropping the oldest first, so a 501st stroke
                // removes stroke 0 and undo can never reach past the last 500.
                while (Ink.Strokes.Count > 500)
                    Ink.Strokes.RemoveAt(0);
                // Every finished stroke restarts the countdown, so auto passthrough engages only
                // after three idle seconds.
                ResetAutoPassTimer();
            };

            Loaded += (_, _) =>
            {
                // The toolbar exists only after Loaded, and until then the null-conditional checks
                // in the timer methods treat auto passthrough as off.
                _toolbar = new DrawingToolbarWindow();
                _toolbar.PenSelected += () =>
                {
                    Ink.EditingMode = InkCanvasEditingMode.Ink;
                    // Leaving the highlighter restores the saved pen width: width 6, then
                    // highlighter 18, then pen gives 6 again. If the pen is already active the
                    // restore is skipped, so a thickness chosen there is kept.
                    if (_penAttributes.IsHighlighter) _penAttributes.Width = _penAttributes.Height = _penWidth;
                    _penAttributes.IsHighlighter = false;
                    Ink.DefaultDrawingAttributes = _penAttributes;
                };
                _toolbar.HighlighterSelected += () =>
                {
                    Ink.EditingMode = InkCanvasEditingMode.Ink;
                    // The width is saved only when coming from the pen, so choosing the
                    // highlighter twice never overwrites the saved 6 with 18.
                    if (!_penAttributes.IsHighlighter) _penWidth = _penAttributes.Width;
                    _penAttributes.IsHighlighter = true;
                    _penAttributes.Width = 18;
                    _penAttributes.Height = 18;
                    Ink.DefaultDrawingAttributes = _penAttributes;
                };
                // EraseByStroke removes each touched stroke whole rather than parts of it.
                _toolbar.EraserSelected += () => Ink.EditingMode = InkCanvasEditingMode.EraseByStroke;
                _toolbar.ColorSelected += (hex) =>
                {
                    try
                    {
                        // A string the converter rejects throws here, and the catch leaves both
                        // the color and the editing mode unchanged.
                        _penAttributes.Color = (Color)ColorConverter.ConvertFromString(hex);
                        Ink.DefaultDrawingAttributes = _penAttributes;
                        // Färgval = rit-läge oavsett aktuellt läge (även suddgummi)
                        if (Ink.EditingMode != InkCanvasEditingMode.Ink)
                            Ink.EditingMode = InkCanvasEditingMode.Ink;
                    }
                    catch { /* ogiltig färgsträng — behåll nuvarande */ }
                };
                _toolbar.ThicknessSelected += (w) =>
                {
                    // Setting both dimensions keeps the tip round. This also applies while the
                    // highlighter is active.
                    _penAttributes.Width = w;
                    _penAttributes.Height = w;
                    Ink.DefaultDrawingAttributes = _penAttributes;
                };
                _toolbar.ModeTransparent += () =>
                {
                    // Alpha=1 måste sättas så att WM_NCHITTEST inte faller igenom (whole-window click-through)
                    Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
                    Ink.Background = Brushes.Transparent;
                    // Only the white set by blackboard mode is swapped back to the starting red;
                    // any other chosen color survives the switch.
                    if (_penAttributes.Color == Colors.White)
                    {
                        _penAttributes.Color = Color.FromRgb(255, 48, 48);
                        Ink.DefaultDrawingAttributes = _penAttributes;
                    }
                };
                _toolbar.ModeBlackboard += () =>
                {
                    // The window and the canvas get the same dark fill, and the pen is forced to
                    // white, replacing any earlier color choice.
                    Background = new SolidColorBrush(Color.FromRgb(16, 16, 16));
                    Ink.Background = new SolidColorBrush(Color.FromRgb(16, 16, 16));
                    _penAttributes.Color = Colors.White;
                    Ink.DefaultDrawingAttributes = _penAttributes;
                };
                _toolbar.ModeWhiteboard += () =>
                {
                    Background = Brushes.White;
                    Ink.Background = Brushes.White;
                    _penAttributes.Color = Color.FromRgb(16, 16, 16);
                    Ink.DefaultDrawingAttributes = _penAttributes;
                };
                _toolbar.UndoRequested += () =>
                {
                    // Drops the newest stroke. The stroke is not kept, so there is no redo.
                    if (Ink.Strokes.Count > 0) Ink.Strokes.RemoveAt(Ink.Strokes.Count - 1);
                };
                _toolbar.ClearRequested += () => Ink.Strokes.Clear();
                _toolbar.SaveRequested += SaveScreenshot;
                _toolbar.PassthroughChanged += SetPassthrough;
                _toolbar.AutoPassthroughToggled += OnAutoPassthroughToggled;
                // Close raises Closed below, which closes the toolbar as well.
                _toolbar.CloseRequested += () => Close();
                _toolbar.Show();
            };

            Closed += (_, _) =>
            {
                // Stops any pending countdown so its Tick cannot toggle a toolbar that is being
                // closed.
                _autoPassTimer?.Stop();
                _toolbar?.Close();
            };
        }

        /// <summary>
        /// Slår genomsikt av/på genom att ändra nuvarande fönster-stilens
        /// WS_EX_TRANSPARENT-bit. När aktiv faller musen igenom till
        /// fönstret bakom. När inaktiv samlar overlayen musklicken igen
        /// och ritlägen fungerar som vanligt.
        /// </summary>
        private void SetPassthrough(bool active)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // The handle is zero before the native window exists, and in that case the call does
            // nothing.
            if (hwnd == IntPtr.Zero) return;
            // Reading the current style keeps its other bits. For example, with cur 0x100,
            // enabling yields 0x80120 and disabling yields 0x80100, because disabling clears only
            // the transparent bit.
            int cur = GetWindowLong(hwnd, GWL_EXSTYLE);
            if (active)
                SetWindowLong(hwnd, GWL_EXSTYLE, cur | WS_EX_TRANSPARENT | WS_EX_LAYERED);
            else
                SetWindowLong(hwnd, GWL_EXSTYLE, (cur & ~WS_EX_TRANSPARENT) | WS_EX_LAYERED);
        }

        private void OnAutoPassthroughToggled()
        {
            // Switching auto mode on starts a countdown at once; switching it off cancels any
            // pending countdown.
            if (_toolbar?.AutoPassthrough == true)
                ResetAutoPassTimer();
            else
                _autoPassTimer?.Stop();
        }

        private void ResetAutoPassTimer()
        {
            // This guard makes stroke events a no-op while auto mode is off or the toolbar is
            // missing.
            if (_toolbar?.AutoPassthrough != true) return;
            // The old timer is stopped before it is replaced, so at most one countdown is live.
            _autoPassTimer?.Stop();
            _autoPassTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _autoPassTimer.Tick += (_, _) =>
            {
                // Each timer fires once. It toggles only when the toolbar reports passthrough off,
                // so an active passthrough is never flipped back.
                _autoPassTimer.Stop();
                if (_toolbar?.IsPassthrough == false)
                    _toolbar.TogglePassthrough();
            };
            _autoPassTimer.Start();
        }

        private async void SaveScreenshot()
        {
            var dlg = new SaveFileDialog
            {
                Filter = "PNG (*.png)|*.png",
                FileName = $"drawing_{DateTime.Now:yyyyMMdd_HHmmss}.png",
                Title = "Spara skärm med ritning",
            };
            // Cancelling the dialog returns before the toolbar is hidden.
            if (dlg.ShowDialog(this) != true) return;

            bool toolbarWasVisible = _toolbar?.IsVisible == true;
            if (toolbarWasVisible) _toolbar!.Hide();
            // Gives the hidden toolbar time to leave the screen before the capture.
            await Task.Delay(150);

            try
            {
                // Converts device-independent sizes to pixels with this window's DPI scale. For
                // example, 1920x1080 at 150% gives 2880x1620, and left or top can be negative when
                // monitors sit left of or above the primary.
                var dpi = VisualTreeHelper.GetDpi(this);
                int w = (int)Math.Round(SystemParameters.VirtualScreenWidth * dpi.DpiScaleX);
                int h = (int)Math.Round(SystemParameters.VirtualScreenHeight * dpi.DpiScaleY);
                int sx = (int)Math.Round(SystemParameters.VirtualScreenLeft * dpi.DpiScaleX);
                int sy = (int)Math.Round(SystemParameters.VirtualScreenTop * dpi.DpiScaleY);

                using var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                // The copy includes the overlay itself, so the drawing and whatever shows through
                // it are saved together.
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                    g.CopyFromScreen(sx, sy, 0, 0, new System.Drawing.Size(w, h), System.Drawing.CopyPixelOperation.SourceCopy);
                bmp.Save(dlg.FileName, System.Drawing.Imaging.ImageFormat.Png);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Kunde inte spara: {ex.Message}", "Drawing", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The toolbar is shown again whether the save succeeded or failed.
                if (toolbarWasVisible) _toolbar!.Show();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Closing also closes the toolbar through the Closed handler.
                Close();
            }
            else if (e.Key == Key.Z &&
                     Keyboard.Modifiers == ModifierKeys.Control &&
                     Ink.Strokes.Count > 0)
            {
                // Fires only when Control is the sole modifier, so Ctrl+Shift+Z falls through to
                // base handling.
                Ink.Strokes.RemoveAt(Ink.Strokes.Count - 1);
            }
            else
            {
                base.OnKeyDown(e);
            }
        }
    }
}
