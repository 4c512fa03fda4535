/*
 * Lets the user drag out a rectangle on a borderless overlay that covers the whole virtual
 * desktop. A drag is tracked from mouse-down through mouse-up, with _start marking a drag in
 * progress. The result is published as SelectedRect in virtual-screen coordinates, and
 * DialogResult is set, so the window is meant to be opened with ShowDialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;

namespace DravoLor;

public partial class ScreenCaptureWindow : Window
{
    /// <summary>
    /// Stays null unless a drag of at least 4×4 units finishes; it is then offset by the window's
    /// Left and Top.
    /// </summary>
    public WpfRect? SelectedRect { get; private set; }
    private WpfPoint? _start;

    public ScreenCaptureWindow()
    {
        InitializeComponent();
        // The virtual screen can start at negative coordinates when a monitor sits left of or
        // above the primary one.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
    }

    private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _start = e.GetPosition(this);
        Canvas.SetLeft(SelectionRect, _start.Value.X);
        Canvas.SetTop(SelectionRect, _start.Value.Y);
        SelectionRect.Width = 0;
        SelectionRect.Height = 0;
        SelectionRect.Visibility = Visibility.Visible;
        // Capture keeps move and up events coming even when the pointer leaves the element.
        Mouse.Capture((IInputElement)sender);
    }

    private void Root_MouseMove(object sender, MouseEventArgs e)
    {
        if (_start == null) return;
        var cur = e.GetPosition(this);
        var start = _start.Value;
        // Min and Abs let the drag go in any direction: start (100,100) and cursor (40,160) give
        // left 40, top 100, size 60×60.
        Canvas.SetLeft(SelectionRect, Math.Min(cur.X, start.X));
        Canvas.SetTop(SelectionRect, Math.Min(cur.Y, start.Y));
        SelectionRect.Width = Math.Abs(cur.X - start.X);
        SelectionRect.Height = Math.Abs(cur.Y - start.Y);
    }

    private void Root_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_start == null) return;
        Mouse.Capture(null);
        var start = _start.Value;
        var end = e.GetPosition(this);
        double w = Math.Abs(end.X - start.X);
        double h = Math.Abs(end.Y - start.Y);
        // A click or a thin drag such as 3×200 counts as a cancel.
        if (w < 4 || h < 4) { DialogResult = false; Close(); return; }
        // Window-relative points become screen points: with Left = -1920, x = 100 becomes -1820.
        SelectedRect = new WpfRect(
            Math.Min(end.X, start.X) + Left,
            Math.Min(end.Y, start.Y) + Top,
            w, h);
        DialogResult = true;
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { DialogResult = false; Close(); }
        base.OnKeyDown(e);
    }
}
