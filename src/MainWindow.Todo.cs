using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DravoLor;

public partial class MainWindow
{
    private Border BuildTodoCard(TodoItem todo)
    {
        // Priority 2 maps to red and 0 to green, while any other value, including 1 or an
        // out-of-range number, maps to blue.
        var priorityColor = todo.Priority switch
        {
            2 => Color.FromRgb(255, 94, 94),
            0 => Color.FromRgb(144, 192, 144),
            _ => Color.FromRgb(128, 176, 255),
        };

        // The border reuses the priority color with alpha 68 for done items and 136 for active
        // ones, so completed cards look faded.
        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(34, 40, 40, 64)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(todo.Done ? (byte)68 : (byte)136, priorityColor.R, priorityColor.G, priorityColor.B)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(14, 10, 14, 10),
            Cursor = System.Windows.Input.Cursors.Hand
        };

        // The star column takes all remaining width for the text, and the auto column is sized to
        // the 32-pixel check button.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        var titlePanel = new StackPanel { Orientation = Orientation.Horizontal };
        if (todo.Done)
            titlePanel.Children.Add(new TextBlock
            {
                Text = "✓ ",
                Foreground = new SolidColorBrush(Color.FromRgb(96, 192, 96)),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            });
        titlePanel.Children.Add(new TextBlock
        {
            Text = todo.Title,
            Foreground = new SolidColorBrush(todo.Done
                ? Color.FromArgb(136, 242, 242, 242)
                : Color.FromRgb(242, 242, 242)),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextDecorations = todo.Done ? TextDecorations.Strikethrough : null
        });
        left.Children.Add(titlePanel);

        if (!string.IsNullOrWhiteSpace(todo.Description))
            left.Children.Add(new TextBlock
            {
                Text = todo.Description,
                Foreground = new SolidColorBrush(Color.FromArgb(176, 200, 200, 216)),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0)
            });

        if (!string.IsNullOrEmpty(todo.Deadline))
        {
            // A card counts as overdue only if it is not done, its deadline text parses, and the
            // date part is strictly before today. A deadline of yesterday turns red, today's does
            // not, and unparseable text is shown but never red.
            bool overdue = !todo.Done && DateTime.TryParse(todo.Deadline, out var dl) && dl.Date < DateTime.Today;
            left.Children.Add(new TextBlock
            {
                Text = "📅 " + todo.Deadline,
                Foreground = new SolidColorBrush(overdue
                    ? Color.FromRgb(255, 94, 94)
                    : Color.FromArgb(144, 200, 200, 216)),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 10,
                Margin = new Thickness(0, 3, 0, 0)
            });
        }

        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        var checkBtn = new Button
        {
            Content = todo.Done ? "↩" : "✓",
            Width = 32,
            Height = 32,
            Background = new SolidColorBrush(Color.FromArgb(51, 96, 192, 96)),
            Foreground = new SolidColorBrush(Color.FromRgb(96, 192, 96)),
            BorderThickness = new Thickness(0),
            FontSize = 14,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = todo.Done ? "Markera som aktiv" : "Markera som klar"
        };
        checkBtn.Click += (s, e) =>
        {
            // Marking the Click as handled stops it from bubbling on to ancestor elements.
            e.Handled = true;
            // This flips the same object held in _todos, saves, and rebuilds the list, which
            // replaces this card with a new one.
            todo.Done = !todo.Done;
            SaveTodos();
            RefreshTodoList();
        };
        Grid.SetColumn(checkBtn, 1);
        grid.Children.Add(checkBtn);

        card.Child = grid;

        // A click anywhere else on the card opens the editor on this exact instance, so saving
        // there changes the object in _todos in place.
        card.MouseLeftButtonDown += (_, _) => OpenTodoEditor(todo);
        return card;
    }

    private void TodoSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The filter text is stored and the whole list is rebuilt on every keystroke.
        _todoSearch = TodoSearchBox.Text;
        RefreshTodoList();
    }

    private void TodoShowDoneButton_Click(object sender, RoutedEventArgs e)
    {
        _todoShowDone = !_todoShowDone;
        // The label names what the next click will do, not the current state.
        TodoShowDoneButton.Content = _todoShowDone ? "Dölj klara" : "Visa klara";
        RefreshTodoList();
    }

    private void TodoNewButton_Click(object sender, RoutedEventArgs e) => OpenTodoEditor(null);

    private void OpenTodoEditor(TodoItem? item)
    {
        // A null _editingTodo means a new item; both Save and Delete branch on it.
        _editingTodo = item;
        TodoEditorTitle.Text = item == null ? "Ny uppgift" : "Redigera uppgift";
        TodoEditorTitleBox.Text = item?.Title ?? "";
        TodoEditorDescBox.Text = item?.Description ?? "";
        TodoEditorDeadlineBox.Text = item?.Deadline ?? "";
        TodoEditorDoneCheck.IsChecked = item?.Done ?? false;
        // The done row is hidden for new items, because Save always creates them with Done =
        // false.
        TodoEditorDoneRow.Visibility = item == null ? Visibility.Collapsed : Visibility.Visible;
        // New items start at priority 1 (normal).
        SetTodoEditorPriority(item?.Priority ?? 1);

        var fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
        fadeOut.Completed += (_, _) =>
        {
            TodoListView.Visibility = Visibility.Collapsed;
            TodoEditorView.Visibility = Visibility.Visible;
            TodoEditorView.Opacity = 0;
            // The editor flag is only set once the fade-out completes, unlike CloseEditorToList,
            // which clears it at once.
            _isInTodoEditor = true;
            // Focus is set after the view becomes visible, because a collapsed element cannot take
            // keyboard focus.
            TodoEditorTitleBox.Focus();
            var fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade };
            TodoEditorView.BeginAnimation(OpacityProperty, fadeIn);
        };
        TodoListView.BeginAnimation(OpacityProperty, fadeOut);
    }

    /// <summary>
    /// This highlights the one button matching p. A value outside 0–2 highlights none of them but
    /// is still stored and saved.
    /// </summary>
    private void SetTodoEditorPriority(int p)
    {
        TodoPrioLow.Background = p == 0
            ? new SolidColorBrush(Color.FromArgb(102, 96, 192, 96))
            : new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
        TodoPrioNormal.Background = p == 1
            ? new SolidColorBrush(Color.FromArgb(102, 128, 176, 255))
            : new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
        TodoPrioHigh.Background = p == 2
            ? new SolidColorBrush(Color.FromArgb(102, 255, 94, 94))
            : new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
        _todoPrioritySelected = p;
    }

    private void TodoPrioLow_Click(object sender, RoutedEventArgs e) => SetTodoEditorPriority(0);
    private void TodoPrioNormal_Click(object sender, RoutedEventArgs e) => SetTodoEditorPriority(1);
    private void TodoPrioHigh_Click(object sender, RoutedEventArgs e) => SetTodoEditorPriority(2);

    private void TodoEditorSave_Click(object sender, RoutedEventArgs e)
    {
        // If the trimmed title is empty or whitespace, save does nothing and the editor stays
        // open.
        var title = TodoEditorTitleBox.Text.Trim();
        if (string.IsNullOrEmpty(title)) return;

        if (_editingTodo == null)
        {
            var todo = new TodoItem
            {
                Title = title,
                Description = TodoEditorDescBox.Text.Trim(),
                Priority = _todoPrioritySelected,
                Deadline = string.IsNullOrWhiteSpace(TodoEditorDeadlineBox.Text)
                    ? null
                    : TodoEditorDeadlineBox.Text.Trim(),
                Done = false
            };
            _todos.Add(todo);
        }
        else
        {
            _editingTodo.Title = title;
            _editingTodo.Description = TodoEditorDescBox.Text.Trim();
            _editingTodo.Priority = _todoPrioritySelected;
            _editingTodo.Deadline = string.IsNullOrWhiteSpace(TodoEditorDeadlineBox.Text)
                ? null
                : TodoEditorDeadlineBox.Text.Trim();
            // IsChecked is a nullable bool, so only an explicit true marks the item done.
            _editingTodo.Done = TodoEditorDoneCheck.IsChecked == true;
        }

        // Saving happens before the fade starts; the list itself is redrawn inside
        // CloseEditorToList's fade-out completion.
        SaveTodos();
        CloseEditorToList();
    }

    private void TodoEditorDelete_Click(object sender, RoutedEventArgs e)
    {
        // For an unsaved new item, Delete just discards the form without asking.
        if (_editingTodo == null) { CloseEditorToList(); return; }
        var result = MessageBox.Show(this, $"Ta bort '{_editingTodo.Title}'?", "Todo",
            MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (result != MessageBoxResult.OK) return;
        // The item being edited is removed from _todos, then the change is saved.
        _todos.Remove(_editingTodo);
        SaveTodos();
        CloseEditorToList();
    }

    private void TodoEditorBack_Click(object sender, RoutedEventArgs e) => CloseEditorToList();

    private void CloseEditorToList()
    {
        _isInTodoEditor = false;
        var fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
        fadeOut.Completed += (_, _) =>
        {
            TodoEditorView.Visibility = Visibility.Collapsed;
            TodoListView.Visibility = Visibility.Visible;
            TodoListView.Opacity = 0;
            // The list is rebuilt while it is still at opacity zero, so the new cards appear with
            // the fade-in.
            RefreshTodoList();
            var fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade };
            TodoListView.BeginAnimation(OpacityProperty, fadeIn);
        };
        TodoEditorView.BeginAnimation(OpacityProperty, fadeOut);
    }

    /// <summary>
    /// Every read of this property creates the folder if it is missing and then returns the file
    /// path, so LoadAlarms touches the directory on each use.
    /// </summary>
    private static string AlarmsFile
    {
        get
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DravoLor");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "alarms.json");
        }
    }

    private void OpenTools()
    {
        // _isInTools is set immediately, so a second call during the fade is ignored.
        if (_isInTools) return;
        _isInTools = true;
        // Whichever of page or globe view is showing fades out. CloseTools reads _isPageView again
        // later to pick what to restore.
        var current = _isPageView ? PageView : GlobeView;
        ViewToggleButton.Visibility = Visibility.Collapsed;
        LoadAlarms();
        StartAlarmTimers();

        var fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
        fadeOut.Completed += (_, _) =>
        {
            current.Visibility = Visibility.Collapsed;
            ToolsView.Visibility = Visibility.Visible;
            ToolsView.Opacity = 0;
            var fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade };
            ToolsView.BeginAnimation(OpacityProperty, fadeIn);
        };
        current.BeginAnimation(OpacityProperty, fadeOut);
    }

    private void CloseTools()
    {
        if (!_isInTools) return;
        var fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
        fadeOut.Completed += (_, _) =>
        {
            ToolsView.Visibility = Visibility.Collapsed;
            // The flag is cleared only after the fade-out, so OpenTools is ignored while the tools
            // view is closing.
            _isInTools = false;
            var target = _isPageView ? PageView : GlobeView;
            target.Visibility = Visibility.Visible;
            target.Opacity = 0;
            ViewToggleButton.Visibility = Visibility.Visible;
            var fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade };
            target.BeginAnimation(OpacityProperty, fadeIn);
        };
        ToolsView.BeginAnimation(OpacityProperty, fadeOut);
    }

    private void LoadAlarms()
    {
        try
        {
            // Any exception in this block leaves _alarms unchanged, and the list is refreshed
            // below.
            if (File.Exists(AlarmsFile))
            {
                var json = File.ReadAllText(AlarmsFile);
                try
                {
                    // The current format is a list of AlarmEntry. If parsing throws or yields
                    // null, the code falls back to the older format.
                    var parsed = JsonSerializer.Deserialize<List<AlarmEntry>>(json);
                    // This path returns early, so the refresh at the end of the method is skipped.
                    if (parsed != null) { _alarms = parsed; RefreshAlarmsList(); return; }
                }
                catch { }
                // In the older format the file holds a plain list of DateTime. Each value becomes
                // an entry with only When set, and the file is rewritten in the current format.
                var old = JsonSerializer.Deserialize<List<DateTime>>(json);
                if (old != null)
                {
                    _alarms = [.. old.Select(d => new AlarmEntry { When = d })];
                    SaveAlarms();
                }
            }
        }
        catch { }
        RefreshAlarmsList();
    }

    private void SaveAlarms()
    {
        // Write failures are ignored, so the file can fall behind the alarms held in memory.
        try { File.WriteAllText(AlarmsFile, JsonSerializer.Serialize(_alarms)); } catch { }
    }

    public void StartAlarmWatcher()
    {
        // Only one fire timer is ever created; a repeat call returns without reloading.
        if (_alarmFireTimer != null) return;
        LoadAlarms();
        // A 20-second tick combined with the two-minute window in CheckAlarms gives each due alarm
        // several chances to be caught.
        _alarmFireTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _alarmFireTimer.Tick += (_, _) => CheckAlarms();
        _alarmFireTimer.Start();
    }

    private void StartAlarmTimers()
    {
        StartAlarmWatcher();
        // The once-a-second clock is created only once, on the first opening of the tools view.
        if (_alarmClockTimer != null) return;
        _alarmClockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _alarmClockTimer.Tick += (_, _) =>
        {
            // The label is checked for null before it is updated.
            if (AlarmClockLabel != null)
                AlarmClockLabel.Text = DateTime.Now.ToString("HH:mm:ss");
        };
        _alarmClockTimer.Start();
    }

    private void CheckAlarms()
    {
        var now = DateTime.Now;
        // The loop iterates over a copy of the list.
        foreach (var alarm in _alarms.ToList())
        {
            if (!alarm.Enabled) continue;
            // Recording each fired Id in _alarmsFired makes an alarm toast at most once.
            if (_alarmsFired.Contains(alarm.Id)) continue;
            if (alarm.When > now) continue;
            // An alarm fires only when its time lies between two minutes ago and now. Set for
            // 08:00, it fires on a tick at 08:01:30, but a first tick at 08:03 skips it silently.
            if (now - alarm.When > TimeSpan.FromMinutes(2)) continue;
            _alarmsFired.Add(alarm.Id);
            // Toast errors are swallowed. The Id is already recorded, so a failed alarm is not
            // retried.
            try
            {
                ShowToast("⏰ " + (string.IsNullOrEmpty(alarm.Label) ? "Alarm" : alarm.Label),
                    alarm.When.ToString("HH:mm — yyyy-MM-dd"), true);
            }
            catch { }
        }
        var before = _alarms.Count;
        // Alarms more than an hour past are pruned whether enabled or not; an alarm set for 08:00
        // goes on the first tick after 09:00.
        _alarms.RemoveAll(a => now - a.When > TimeSpan.FromHours(1));
        // The file is saved only if something was actually removed.
        if (_alarms.Count != before)
        {
            SaveAlarms();
            // The visible alarm list is redrawn only while the tools view is open.
            if (_isInTools) RefreshAlarmsList();
        }
    }
}
