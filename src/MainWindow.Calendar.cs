using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using UglyToad.PdfPig;


namespace DravoLor
{
    public partial class MainWindow
    {
        private bool _isInTools;
        private DispatcherTimer? _alarmFireTimer;
        private DispatcherTimer? _alarmClockTimer;

        /// <summary>
        /// Tools exits via BackToMain.
        /// </summary>
        private void ToolsBackButton_Click(object sender, RoutedEventArgs e) => BackToMain();
    }

    /// <summary>
    /// Ett alarm. En äldre post som bara var en tidpunkt blir ett påslaget alarm utan etikett.
    /// </summary>
    internal sealed class AlarmEntry
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public DateTime When { get; set; }
        public string Label { get; set; } = "";
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// En kalenderhändelse med en valfri påminnelse (minuter före).
    /// </summary>
    internal sealed class CalendarEvent
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public DateTime Start { get; set; }
        public string Title { get; set; } = "";
        public int ReminderMinutes { get; set; } = 15;
    }
}
