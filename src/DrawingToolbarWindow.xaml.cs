/*
 * Hosts the floating drawing toolbar, which keeps no drawing state of its own. Each button click
 * is turned into one of the public events, and the window that subscribes does the actual work.
 * The only state kept here is the passthrough flag and the AutoPassthrough setting. The
 * passthrough flag is flipped either by the mode button or by a global Ctrl+Alt+P hotkey. That
 * hotkey is registered once the native window handle exists and unregistered when the window
 * closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace DravoLor;

// Flytande verktygsfält för ritläget. Alltid ovanpå alla fönster (Topmost).
public partial class DrawingToolbarWindow : Window
{
    /// <summary>
    /// Starts false, so the toolbar opens in drawing mode, and it changes only through
    /// TogglePassthrough.
    /// </summary>
    private bool _passthrough;   // true = ritning avstängd/ignorerar musen
    private const int HotkeyId = 0xC001;
    private const uint VK_P = 0x50;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_ALT = 0x0001;

    public event Action? PenSelected;
    public event Action? HighlighterSelected;
    public event Action? EraserSelected;
    public event Action<string>? ColorSelected;
    public event Action<double>? ThicknessSelected;
    public event Action? ModeTransparent;
    public event Action? ModeBlackboard;
    public event Action? ModeWhiteboard;
    public event Action? UndoRequested;
    public event Action? ClearRequested;
    public event Action? SaveRequested;
    public event Action<bool>? PassthroughChanged;  // true = musen går igenom
    public event Action? AutoPassthroughToggled;
    public event Action? CloseRequested;
    /// <summary>
    /// Flipped only by the AUTO button, and AutoPassthroughToggled carries no value, so handlers
    /// read this property to learn the new state.
    /// </summary>
    public bool AutoPassthrough { get; private set; }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public DrawingToolbarWindow()
    {
        InitializeComponent();
        // Fast startposition uppe till vänster.
        Left = 30;
        Top = 40;
        // Justera max-höjden efter arbetsytan så verktygslådan aldrig
        // tar mer än skärmens höjd (annars kapas knappen med markup/
        // stäng nedanför kanten).
        MaxHeight = SystemParameters.WorkArea.Height - 60;
        // The hotkey needs a window handle, which does not exist yet in the constructor, so
        // registration waits for SourceInitialized.
        SourceInitialized += OnSourceInitialized;
        Closed += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Skipped when no handle was ever created, since then nothing was registered for it.
            if (hwnd != IntPtr.Zero) UnregisterHotKey(hwnd, HotkeyId);
        };
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // The id is what WndProc matches against wParam to recognise the WM_HOTKEY messages of
        // this registration.
        RegisterHotKey(hwnd, HotkeyId, MOD_CONTROL | MOD_ALT, VK_P);
        var src = HwndSource.FromHwnd(hwnd);
        // The hook sees every message of the window; WndProc marks only the matching hotkey
        // message as handled and lets all others through.
        src?.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WM_HOTKEY = 0x0312;
        if (msg == WM_HOTKEY && wParam.ToInt32() == HotkeyId)
        {
            // CTRL+ALT+P: togglar passthrough-läge (rita kontra musen går igenom).
            TogglePassthrough();
            handled = true;
        }
        return IntPtr.Zero;
    }

    public void TogglePassthrough()
    {
        _passthrough = !_passthrough;
        UpdateModeButton();
        // The flag and the button are updated before subscribers run, so a handler that reads
        // IsPassthrough already sees the new value.
        PassthroughChanged?.Invoke(_passthrough);
    }

    public bool IsPassthrough => _passthrough;

    private void UpdateModeButton()
    {
        // FindName returns nothing until the template has been applied; in that case the button is
        // left as it is, although the flag has already changed.
        if (ModeToggleButton.Template.FindName("ModeIcon", ModeToggleButton) is not TextBlock icon) return;
        if (ModeToggleButton.Template.FindName("ModeLabel", ModeToggleButton) is not TextBlock label) return;

        if (_passthrough)
        {
            icon.Text = "🖱";
            label.Text = "MUS";
            label.Foreground = new SolidColorBrush(Color.FromRgb(64, 192, 96));
            // The border is optional: if the template has no element named Bd, only the icon and
            // the label change.
            if (ModeToggleButton.Template.FindName("Bd", ModeToggleButton) is Border bd)
                bd.Background = new SolidColorBrush(Color.FromArgb(0x55, 0x20, 0x80, 0x30));
        }
        else
        {
            icon.Text = "✏";
            label.Text = "RITA";
            label.Foreground = new SolidColorBrush(Color.FromRgb(128, 176, 255));
            if (ModeToggleButton.Template.FindName("Bd", ModeToggleButton) is Border bd)
                bd.Background = new SolidColorBrush(Color.FromArgb(0x33, 0x40, 0x60, 0x80));
        }
    }

    private void Pen_Click(object sender, RoutedEventArgs e) => PenSelected?.Invoke();
    private void Highlighter_Click(object sender, RoutedEventArgs e) => HighlighterSelected?.Invoke();
    private void Eraser_Click(object sender, RoutedEventArgs e) => EraserSelected?.Invoke();

    private void Color_Click(object sender, RoutedEventArgs e)
    {
        // The colour is passed on as the button's Tag string without parsing, and a button without
        // a string Tag raises nothing.
        if ((sender as Button)?.Tag is string tag)
            ColorSelected?.Invoke(tag);
    }

    private void Thickness_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is Button btn)) return;
        // Parsing uses the invariant culture, so a Tag of "2.5" gives 2.5 under any system locale,
        // while "2,5" fails to parse and no event is raised.
        if (btn.Tag is string tag && double.TryParse(tag, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var t))
            ThicknessSelected?.Invoke(t);
    }

    private void ModeTransparent_Click(object sender, RoutedEventArgs e) => ModeTransparent?.Invoke();
    private void ModeBlackboard_Click(object sender, RoutedEventArgs e) => ModeBlackboard?.Invoke();
    private void ModeWhiteboard_Click(object sender, RoutedEventArgs e) => ModeWhiteboard?.Invoke();
    private void Undo_Click(object sender, RoutedEventArgs e) => UndoRequested?.Invoke();
    private void Clear_Click(object sender, RoutedEventArgs e) => ClearRequested?.Invoke();
    private void Save_Click(object sender, RoutedEventArgs e) => SaveRequested?.Invoke();
    private void ModeToggle_Click(object sender, RoutedEventArgs e) => TogglePassthrough();
    private void AutoPass_Click(object sender, RoutedEventArgs e)
    {
        AutoPassthrough = !AutoPassthrough;
        // Markera knappen visuellt: grön bakgrund när AUTO PÅ, transparent
        // när AUTO AV.
        AutoPassButton.Background = AutoPassthrough
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x44, 0x40, 0xC0, 0x60))
            : System.Windows.Media.Brushes.Transparent;
        // Notifiera huvudfönstret om det nya läget.
        AutoPassthroughToggled?.Invoke();
    }
    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();

    private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        // Dra fönstret, utom när klicket landar på en knapp eller en rullningslist.
        DependencyObject? src = e.OriginalSource as DependencyObject;
        // Walks up from the element actually clicked towards the window; if any ancestor is a
        // button or a scroll bar, the click belongs to that control and the window is not dragged.
        while (src != null && src != this)
        {
            if (src is Button) return;   // klick på en knapp — låt knappen ta det
            if (src is System.Windows.Controls.Primitives.ScrollBar) return; // rullningslist
            src = VisualTreeHelper.GetParent(src);
        }
        // DragMove throws when the left button is no longer down by the time it runs; the
        // exception is ignored, so a missed drag simply does nothing.
        try { DragMove(); } catch { }
    }
}
