using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

using Microsoft.Win32;

using UglyToad.PdfPig;

namespace DravoLor
{
    public partial class MainWindow
    {
        private MatrixClient? _mxClient;
        private MatrixSession? _mxSession;
        private CancellationTokenSource? _syncCts;
        private Task? _syncTask;
        private string? _activeRoomId;
        private bool _isInMessaging;
        /// <summary>Bevakar nya meddelanden i bakgrunden och visar dem som toasts.</summary>
        private BackgroundNotifierService? _bgNotifier;

    }

    /// <summary>
    /// Ett Matrix-rum som chatten visar: namn, medlemmarnas visningsnamn, meddelanden och knappen i rumslistan.
    /// </summary>
    internal sealed class RoomState
    {
        public string RoomId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        /// <summary>The room's own name from the server; empty for a DM without one.</summary>
        public string RoomName { get; set; } = "";
        public Dictionary<string, string> MemberDisplayNames { get; } = new();
        public List<RoomMessage> Messages { get; } = new();
        public Button? ListButton { get; set; }
    }

    /// <summary>
    /// Frågar efter ett Matrix-användar-id (@namn:server) för en ny direktchatt.
    /// </summary>
    internal sealed class NewChatDialog : Window
    {
        public string UserId { get; private set; } = "";

        public NewChatDialog()
        {
            Title = "Ny chatt";
            Width = 380;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            var box = new TextBox { Margin = new Thickness(12) };
            var ok = new Button { Content = "Starta chatt", IsDefault = true, Width = 110, Margin = new Thickness(12, 0, 12, 12), HorizontalAlignment = HorizontalAlignment.Right };
            ok.Click += (_, _) => { UserId = box.Text.Trim(); DialogResult = UserId.Length > 0; };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = "Användar-id, t.ex. @namn:server", Margin = new Thickness(12, 12, 12, 0) });
            panel.Children.Add(box);
            panel.Children.Add(ok);
            Content = panel;
            Loaded += (_, _) => box.Focus();
        }
    }
}
