using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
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

        /// <summary>Dagen som kalenderns händelselista och formulär gäller.</summary>
        private DateTime _calSelectedDay = DateTime.Today;

        private static string CalendarEventsFile => System.IO.Path.Combine(DravoLorDataDir("Calendar"), "events.json");

        /// <summary>
        /// Tools exits via BackToMain.
        /// </summary>
        private void ToolsBackButton_Click(object sender, RoutedEventArgs e) => BackToMain();

        /// <summary>
        /// Läser in händelserna, ritar månaden och kollar påminnelserna var 30:e sekund.
        /// </summary>
        private void StartCalendarReminderWatcher()
        {
            try
            {
                if (System.IO.File.Exists(CalendarEventsFile))
                    _calEvents = JsonSerializer.Deserialize<List<CalendarEvent>>(System.IO.File.ReadAllText(CalendarEventsFile)) ?? new();
            }
            catch { }
            RenderCalendarMonth();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            timer.Tick += (_, _) => CheckCalendarReminders();
            timer.Start();
            CheckCalendarReminders();
        }

        /// <summary>
        /// Visar en påminnelse en gång per händelse, från ReminderMinutes före starten till
        /// starten; en händelse som redan börjat påminns inte om.
        /// </summary>
        private void CheckCalendarReminders()
        {
            var now = DateTime.Now;
            foreach (var ev in _calEvents)
            {
                if (now < ev.Start.AddMinutes(-ev.ReminderMinutes) || now > ev.Start) continue;
                if (!_calRemindersFired.Add(ev.Id)) continue;
                ShowToast("📅 " + ev.Title, ev.Start.ToString("HH:mm — yyyy-MM-dd"), true);
            }
        }

        private void SaveCalendarEvents()
        {
            try { System.IO.File.WriteAllText(CalendarEventsFile, JsonSerializer.Serialize(_calEvents)); } catch { }
        }

        /// <summary>
        /// Bygger månadsrutnätet för <see cref="_calMonth"/> (måndag först) och listar den valda
        /// dagens händelser med en ta-bort-knapp. Klick på en dag väljer den.
        /// </summary>
        private void RenderCalendarMonth()
        {
            var sv = new System.Globalization.CultureInfo("sv-SE");
            CalMonthLabel.Text = _calMonth.ToString("MMMM yyyy", sv);
            CalDaysGrid.Children.Clear();
            foreach (var name in new[] { "mån", "tis", "ons", "tor", "fre", "lör", "sön" })
                CalDaysGrid.Children.Add(new TextBlock { Text = name, HorizontalAlignment = HorizontalAlignment.Center, Foreground = new SolidColorBrush(Color.FromArgb(144, 200, 200, 216)) });
            for (int i = 0; i < ((int)_calMonth.DayOfWeek + 6) % 7; i++) CalDaysGrid.Children.Add(new Border());
            for (var day = _calMonth; day.Month == _calMonth.Month; day = day.AddDays(1))
            {
                var date = day;
                var cell = new StackPanel();
                cell.Children.Add(new TextBlock { Text = date.Day.ToString(), FontWeight = date == DateTime.Today ? FontWeights.Bold : FontWeights.Normal });
                foreach (var ev in _calEvents.Where(ev => ev.Start.Date == date).OrderBy(ev => ev.Start))
                    cell.Children.Add(new TextBlock
                    {
                        Text = ev.Start.ToString("HH:mm") + " " + ev.Title, FontSize = 10,
                        Foreground = new SolidColorBrush(Color.FromRgb(128, 176, 255)), TextTrimming = TextTrimming.CharacterEllipsis
                    });
                var border = new Border
                {
                    Child = cell, Margin = new Thickness(2), Padding = new Thickness(4),
                    CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
                    Background = new SolidColorBrush(date == _calSelectedDay ? Color.FromArgb(68, 128, 176, 255) : Color.FromArgb(34, 40, 40, 64)),
                    BorderBrush = new SolidColorBrush(date == DateTime.Today ? Color.FromRgb(128, 176, 255) : Color.FromArgb(40, 255, 255, 255)),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                border.MouseLeftButtonDown += (_, _) =>
                {
                    _calSelectedDay = date;
                    RenderCalendarMonth();
                };
                CalDaysGrid.Children.Add(border);
            }

            CalEventsPanel.Children.Clear();
            CalEventsPanel.Children.Add(new TextBlock { Text = _calSelectedDay.ToString("dddd d MMMM", sv), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            foreach (var ev in _calEvents.Where(ev => ev.Start.Date == _calSelectedDay).OrderBy(ev => ev.Start))
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                var delete = new Button { Content = "✕", ToolTip = "Ta bort händelsen", Foreground = new SolidColorBrush(Color.FromRgb(255, 94, 94)) };
                delete.Click += (_, _) =>
                {
                    if (MessageBox.Show(this, $"Ta bort '{ev.Title}'?", "Kalender",
                            MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                    _calEvents.Remove(ev);
                    SaveCalendarEvents();
                    RenderCalendarMonth();
                };
                DockPanel.SetDock(delete, Dock.Right);
                row.Children.Add(delete);
                row.Children.Add(new TextBlock { Text = ev.Start.ToString("HH:mm") + "  " + ev.Title, VerticalAlignment = VerticalAlignment.Center });
                CalEventsPanel.Children.Add(row);
            }
        }

        private void CalPrevButton_Click(object sender, RoutedEventArgs e)
        {
            _calMonth = _calMonth.AddMonths(-1);
            RenderCalendarMonth();
        }

        private void CalNextButton_Click(object sender, RoutedEventArgs e)
        {
            _calMonth = _calMonth.AddMonths(1);
            RenderCalendarMonth();
        }

        /// <summary>
        /// Lägger till en händelse på den valda dagen med formulärets tid (TT:MM) och titel.
        /// </summary>
        private void CalAddEventButton_Click(object sender, RoutedEventArgs e)
        {
            var title = CalEventTitleInput.Text.Trim();
            if (title.Length == 0 || !TimeSpan.TryParse(CalEventTimeInput.Text.Trim(), out var time)
                || time < TimeSpan.Zero || time >= TimeSpan.FromDays(1))
            {
                MessageBox.Show(this, "Välj en dag och ange tid (TT:MM) och en titel.", "Kalender",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _calEvents.Add(new CalendarEvent { Start = _calSelectedDay + time, Title = title });
            SaveCalendarEvents();
            CalEventTitleInput.Clear();
            RenderCalendarMonth();
        }

        /// <summary>
        /// Listar alarmen i tidsordning, vart och ett med en ta-bort-knapp.
        /// </summary>
        private void RefreshAlarmsList()
        {
            AlarmsListPanel.Children.Clear();
            foreach (var alarm in _alarms.OrderBy(a => a.When))
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                var remove = new Button
                {
                    Content = "✕", Width = 28, Height = 28, BorderThickness = new Thickness(0),
                    Background = new SolidColorBrush(Color.FromArgb(34, 255, 94, 94)),
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 94, 94)), ToolTip = "Ta bort alarmet"
                };
                remove.Click += (_, _) =>
                {
                    _alarms.Remove(alarm);
                    SaveAlarms();
                    RefreshAlarmsList();
                };
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                row.Children.Add(new TextBlock
                {
                    Text = alarm.When.ToString("yyyy-MM-dd HH:mm") + (alarm.Label.Length > 0 ? "  " + alarm.Label : ""),
                    Foreground = new SolidColorBrush(Color.FromRgb(242, 242, 242)),
                    FontSize = 13, VerticalAlignment = VerticalAlignment.Center
                });
                AlarmsListPanel.Children.Add(row);
            }
        }

        /// <summary>
        /// Ställer ett alarm på nästa gång klockan blir TT:MM (i dag, eller i morgon om tiden passerat).
        /// </summary>
        private void AlarmAddButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TimeSpan.TryParse(AlarmTimeInput.Text.Trim(), out var time) || time < TimeSpan.Zero || time >= TimeSpan.FromDays(1))
            {
                MessageBox.Show(this, "Ange en tid som TT:MM.", "Alarm", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var when = DateTime.Today + time;
            if (when <= DateTime.Now) when = when.AddDays(1);
            _alarms.Add(new AlarmEntry { When = when, Label = AlarmLabelInput.Text.Trim() });
            SaveAlarms();
            AlarmLabelInput.Clear();
            RefreshAlarmsList();
        }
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
