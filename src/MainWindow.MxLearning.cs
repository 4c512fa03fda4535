using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

using UglyToad.PdfPig;

namespace DravoLor
{
    public partial class MainWindow
    {
        private const string WikiRoomName = "DravoLor Feedback";
        private const string WikiRoomTopic = "Feedback & support requests from DravoLor users";

        /// <summary>
        /// Guards against attaching the beaver Tick handler more than once.
        /// </summary>
        private bool _beaverTickAttached;

        /// <summary>
        /// Picks one file of at most 10 MB and attaches it as an inline bubble, either on the
        /// active messaging tab or in the pending-file panel.
        /// </summary>
        private void OpenFilePickerForMessage()
        {
            Debug.WriteLine("[MX-DBG] File picker opened");
            var dlg = new OpenFileDialog
            {
                Title  = "Select file to upload",
                Filter = Fsx.OpenFileFilter,
                Multiselect = false
            };
            if (dlg.ShowDialog(this) != true) { Debug.WriteLine("[MX-DBG] File picker cancelled"); return; }

            var path = dlg.FileName;
            var fi   = new FileInfo(path);
            Debug.WriteLine($"[MX-DBG] File selected: {fi.Name} ({fi.Length} bytes)");
            // The limit is 10 × 1024 × 1024 = 10,485,760 bytes. The message shows whole MB rounded
            // down, so 15.7 MB reads as 15.
            if (fi.Length > 10L * 1024 * 1024)
            {
                Debug.WriteLine("[MX-DBG] ABORT: file > 10 MB");
                System.Windows.MessageBox.Show(
                    $"File too large ({fi.Length / 1024 / 1024} MB). Max 10 MB.",
                    "Upload failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Clear any previous attachment (removes old bubble + TextBox + clears data)
            ClearAttachment();

            // Add inline preview bubble — same window, no popup
            _pendingFilePath  = path;
            _pendingFileName  = fi.Name;
            _pendingFileSize  = fi.Length;
            _pendingFilePanel = null!;

            // If in Messaging active mode, set attachment on the tab
            if (MessagingActiveView.Visibility == Visibility.Visible)
            {
                var tab = GetActiveMsgMemoryTab();
                if (tab != null)
                {
                    tab.AttachmentName = fi.Name;
                    tab.AttachmentPath = path;
                    tab.AttachmentSize = fi.Length;
                    AddActiveAttachmentBubble(fi.Name, fi.Length);
                }
                // The placeholder replaces any text already typed.
                MessageInput.Text = $"[{fi.Name}]  ";
            }
            else
            {
                AddFilePreviewBubble();
                _pendingFilePanel.Child.Text = $"[{fi.Name}]  ";
            }
        }

        private void ShowFilePreviewPopup() { /* replaced by inline bubble */ }

        /// <summary>
        /// Shows the built-in welcome page. Any WebView2 error is ignored.
        /// </summary>
        private void InitializeTranslatorWebView()
        {
            var welcomeHtml = @"<html><body style='background-color:#0A1426;color:#CCCCDD;font-family:Segoe UI, sans-serif;display:flex;align-items:center;justify-content:center;height:100vh;margin:0;'>
                <div style='text-align:center;'>
                    <h1 style='color:#FFFFFF;'>🚀 DravoLor Browser</h1>
                    <p>Enter a URL in the top box to surf the web.</p>
                </div>
            </body></html>";
            try
            {
                TranslatorWebView.NavigateToString(welcomeHtml);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Borders named LevelLocked* keep their locked background on hover.
        /// </summary>
        private void LevelBubble_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Border b)
            {
                // Don't change bg on locked levels — keep LockedBorder
                if (!b.Name.StartsWith("LevelLocked"))
                    b.Background = System.Windows.Media.Brushes.Transparent;
            }
        }

        private void LevelBubble_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Border b && !b.Name.StartsWith("LevelLocked"))
                b.Background = new SolidColorBrush(Color.FromArgb(0x40, 0x00, 0x40, 0x00));
        }

        /// <summary>
        /// Border overload of level select. It adds a time bonus only if play happened (score above
        /// 0 or the beaver has moved).
        /// </summary>
        private void LevelSelect_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border b && b.Tag is int level)
            {
                var elapsed = DateTime.UtcNow - _comboStartTime;
                var secs    = elapsed.TotalSeconds;
                // Only award if player has actually played (beaver moved this session or saved score)
                if (_score > 0 || _beaverPos > 0)
                {
                    // At most 30 s: 1000 − secs·30 (10 s gives 700). Up to 990 s: 100 − (secs −
                    // 30)·0.09375 (510 s gives 55). After that: 0.
                    int bonus = secs <= 30 ? (1000 - (int)(secs * (900.0 / 30.0)))
                              : secs <= 990 ? (100  - (int)((secs - 30) * (90.0 / 960.0))) : 0;
                    if (bonus > 0) { _score += bonus; UpdateLabels(); }
                }
                // MaxValue marks the combo timer as not running until it is set again.
                _comboStartTime = DateTime.MaxValue;
                LoadLevel(level);
            }
        }

        private void StartBeaver()
        {
            // The timer stops first so a stopped beaver stays still.
            _beaverTimer.Stop();
            if (_stopped) { return; }  // stop beaver when too many pieces

            // Without the flag, each call would add another handler and the beaver would move
            // several steps per tick.
            if (!_beaverTickAttached)
            {
                _beaverTimer.Tick += (_, __) =>
                {
                    _beaverPos += _beaverDir * 1.25;       // 1.25 = BeaverImageSpeed
                    // The position is clamped into MinX..MaxX first, and the direction reverses on
                    // reaching either end.
                    if (_beaverPos > _offset.MaxX) _beaverPos = _offset.MaxX;  // hard clamp right
                    if (_beaverPos < _offset.MinX) _beaverPos = _offset.MinX;  // hard clamp left
                    if (_beaverPos >= _offset.MaxX) _beaverDir = -1; // reverse right → left
                    if (_beaverPos <= _offset.MinX) _beaverDir = 1;  // reverse left → right
                    ApplyBeaverRotation();
                };
                _beaverTickAttached = true;
            }
            _beaverTimer.Start();
        }
    }
}
