/*
 * Runs an embedded terminal. A WebView2 control shows a terminal page built from an inline HTML
 * string, and a ConPtyHost runs cmd or PowerShell behind it. Keystrokes leave the page as JSON
 * "input" messages and are written into the pseudo-console. Shell output comes back as base64
 * "output" messages, posted to the page on the UI thread, and "resize" messages keep the console
 * size in step with the page. A shell starts only after the page has loaded, so until then the
 * shell buttons just record a choice. The same partial class also opens a theme popup and loads,
 * saves, filters and shows a to-do list kept as JSON under local app data, with fades between
 * views.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using DravoLor.Services;

namespace DravoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Works as a toggle: a call while the popup is visible closes it instead of opening a
        /// second one. The popup is placed 280 px left of this window's right edge and 80 px below
        /// its top. With the popup's width of 260, that leaves a 20 px gap, so on a window 1000
        /// wide at Left 100 it spans 820 to 1080 against a right edge of 1100.
        /// </summary>
        private void OpenDesktopTerminalShellSettings()
        {
            if (_themePopup != null && _themePopup.IsVisible)
            {
                _themePopup.Close();
                return;
            }

            var popup = new Window
            {
                Title = "Terminal — Teman",
                Width = 260,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = new SolidColorBrush(Color.FromArgb(242, 16, 16, 24)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(102, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Topmost = true,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            popup.Left = this.Left + this.ActualWidth - 280;
            popup.Top = this.Top + 80;

            var panel = new StackPanel { Margin = new Thickness(16) };

            var headerRow = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            headerRow.Children.Add(new TextBlock
            {
                Text = "TEMAN",
                Foreground = new SolidColorBrush(Color.FromRgb(242, 242, 242)),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                FontWeight = FontWeights.Light,
                VerticalAlignment = VerticalAlignment.Center
            });
            
            var closeBtn = new Button
            {
                Content = "✕",
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.FromRgb(255, 128, 128)),
                FontSize = 14,
                Cursor = Cursors.Hand,
                Padding = new Thickness(4)
            };
            closeBtn.Click += (_, _) => popup.Close();
            headerRow.Children.Add(closeBtn);
            panel.Children.Add(headerRow);

            // Each tuple holds the theme id passed to ApplyTheme and compared with
            // _currentThemeId, the button label, and the accent colour used for the text, the
            // border and the highlighted background.
            var themes = new[]
            {
                ("hacker_green", "Green", Color.FromRgb(0x00, 0xff, 0x41)),
                ("hacker_orange", "Orange", Color.FromRgb(0xff, 0x8c, 0x00)),
                ("hacker_blue", "Blue", Color.FromRgb(0x00, 0xbf, 0xff)),
                ("normal_black", "Normal Black", Color.FromRgb(0xf2, 0xf2, 0xf2)),
                ("grey", "Grey", Color.FromRgb(0xd4, 0xd4, 0xd4))
            };

            foreach (var (id, label, rgb) in themes)
            {
                // The current theme gets a filled dot and a background tinted with its own accent
                // at alpha 51 of 255. Every other theme gets an open dot and a faint white
                // background at alpha 24.
                var isCurrent = (id == _currentThemeId);
                var themeBtn = new Button
                {
                    Content = (isCurrent ? "● " : "○ ") + label,
                    Tag = id,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 6),
                    Padding = new Thickness(14, 8, 14, 8),
                    Background = isCurrent
                        ? new SolidColorBrush(Color.FromArgb(51, rgb.R, rgb.G, rgb.B))
                        : new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
                    Foreground = new SolidColorBrush(rgb),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(68, rgb.R, rgb.G, rgb.B)),
                    BorderThickness = new Thickness(1),
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 13,
                    Cursor = Cursors.Hand
                };
                // Each click handler captures its own id, because a foreach variable is a fresh
                // variable on each iteration in C#. The popup closes straight after the theme is
                // applied.
                themeBtn.Click += (_, _) =>
                {
                    ApplyTheme(id);
                    popup.Close();
                };
                panel.Children.Add(themeBtn);
            }

            var defaultBtn = new Button
            {
                Content = "Sätt som standard",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(14, 8, 14, 8),
                Background = new SolidColorBrush(Color.FromArgb(34, 128, 176, 255)),
                Foreground = new SolidColorBrush(Color.FromRgb(192, 216, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(68, 128, 176, 255)),
                BorderThickness = new Thickness(1),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                Cursor = Cursors.Hand
            };
            // Saves whatever theme is current when clicked. The status label shows _currentThemeId
            // as it stands after SaveDefaultTheme returns.
            defaultBtn.Click += (_, _) =>
            {
                SaveDefaultTheme();
                TerminalStatusLabel.Text = "Standardtema sparat: " + _currentThemeId;
                popup.Close();
            };
            panel.Children.Add(defaultBtn);

            popup.Content = panel;
            // The field is cleared on Closed whatever closed the popup (the ✕ button, a theme
            // pick, the default button or the toggle), so the next call builds a fresh popup
            // instead of closing a dead one.
            popup.Closed += (_, _) => _themePopup = null;
            _themePopup = popup;
            popup.Show();
        }
        /// <summary>
        /// Does its setup only once. The flag is set only after the handlers are attached, so if
        /// anything before that throws, the flag stays false and a later call retries the whole
        /// setup. Errors are shown in the status label rather than thrown to the caller.
        /// </summary>
        private async Task EnsureTerminalReadyAsync()
        {
            if (_terminalWvInitialized) return;
            try
            {
                // Persistent anvandardcatalog for WebView2 (cache + cookies)
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // WebView2 keeps its profile data in DravoLor\WebView2-Terminal under local app
                // data. CreateDirectory does nothing when the folder already exists.
                var wvUserData = Path.Combine(appData, "DravoLor", "WebView2-Terminal");
                Directory.CreateDirectory(wvUserData);

                var env = await CoreWebView2Environment.CreateAsync(userDataFolder: wvUserData);
                await TerminalWebView.EnsureCoreWebView2Async(env);

                // Turns off developer tools, the default context menu and the status bar, so the
                // view acts as a plain terminal surface.
                TerminalWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                TerminalWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                TerminalWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;

                TerminalWebView.CoreWebView2.WebMessageReceived += TerminalWebView_WebMessageReceived;
                // The shell and the theme are started only after the page loads successfully, so
                // there is a page ready to receive output and setTheme messages. OnConPtyOutput
                // also drops output while _terminalHtmlLoaded is false.
                TerminalWebView.CoreWebView2.NavigationCompleted += (_, e) =>
                {
                    if (e.IsSuccess)
                    {
                        _terminalHtmlLoaded = true;
                        // starta shell direkt
                        StartShell(_currentShell);
                        // applicera tema
                        ApplyTheme(_currentThemeId);
                    }
                    else
                    {
                        TerminalStatusLabel.Text = "Kunde inte ladda terminal-UI.";
                    }
                };
                _terminalWvInitialized = true;

                // The page is loaded from a string. Its terminal script and styles are fetched
                // from the network, and if the script fails to load the page shows its own
                // fallback text and posts no messages.
                TerminalWebView.NavigateToString(BuildTerminalHtml());
            }
            catch (Exception ex)
            {
                TerminalStatusLabel.Text = "WebView2-fel: " + ex.Message;
            }
        }

        /// <summary>
        /// Handles the objects the page script posts. A message with no "type", an unknown type or
        /// "ready" does nothing. Any parse or property error is swallowed, so a malformed message
        /// cannot throw out of the WebView2 event.
        /// </summary>
        private void TerminalWebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                var root = doc.RootElement;
                if (!root.TryGetProperty("type", out var typeEl)) return;
                var type = typeEl.GetString();
                switch (type)
                {
                    case "input":
                        if (root.TryGetProperty("data", out var dataEl))
                        {
                            // Page text is re-encoded as UTF-8 before it goes to the
                            // pseudo-console. For example, the up-arrow sequence ESC [ A becomes
                            // the three bytes 0x1B 0x5B 0x41. A null data value becomes an empty
                            // write. When no shell is running, _conpty is null and the input is
                            // dropped.
                            var s = dataEl.GetString() ?? "";
                            var bytes = Encoding.UTF8.GetBytes(s);
                            _conpty?.Write(bytes, 0, bytes.Length);
                        }
                        break;
                    case "resize":
                        // The page sends term.cols and term.rows after fitting itself to the
                        // window. If either property is missing, GetProperty throws and the catch
                        // below ignores the whole message.
                        var cols = (short)root.GetProperty("cols").GetInt32();
                        var rows = (short)root.GetProperty("rows").GetInt32();
                        _conpty?.Resize(cols, rows);
                        break;
                    case "ready":
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// _currentShell is recorded first, so the restart button and the exit message use the
        /// requested shell even when its executable is missing. Any running shell is disposed
        /// before a new one is made, so at most one ConPtyHost is live. Only "powershell" selects
        /// TerminalPwsh; any other value selects TerminalCmd.
        /// </summary>
        private void StartShell(string shell)
        {
            _currentShell = shell;
            StopShell();
            string path = shell == "powershell" ? TerminalPwsh : TerminalCmd;
            if (!File.Exists(path))
            {
                TerminalStatusLabel.Text = "Hittade inte " + path;
                return;
            }
            try
            {
                _conpty = new ConPtyHost();
                _conpty.Output += OnConPtyOutput;
                _conpty.Exited += OnConPtyExited;
                // The console starts at 100 columns by 30 rows. The page's next resize message
                // replaces that size.
                _conpty.Start(path, initialCols: 100, initialRows: 30);
                TerminalStatusLabel.Text = Path.GetFileName(path) + " igång";
            }
            catch (Exception ex)
            {
                TerminalStatusLabel.Text = "Kunde inte starta shell: " + ex.Message;
            }
        }

        /// <summary>
        /// Setting _conpty to null after Dispose makes later input and resize messages fall through
        /// the null-conditional calls. Exceptions from Dispose are swallowed so that a restart can
        /// go on.
        /// </summary>
        private void StopShell()
        {
            if (_conpty != null)
            {
                try { _conpty.Dispose(); } catch { }
                _conpty = null;
            }
        }

        /// <summary>
        /// The page must be loaded first. The received bytes are copied into their own array before
        /// the work is queued, so the queued post does not read buffer later. Base64 carries raw
        /// bytes, including a UTF-8 sequence split across two reads, through JSON unchanged. For
        /// example, the bytes 0x41 0x42 0x43 travel as "QUJD", and the page's b64ToBytes turns them
        /// back into a Uint8Array for term.write.
        /// </summary>
        private void OnConPtyOutput(byte[] buffer, int count)
        {
            if (!_terminalHtmlLoaded) return;
            // base64 for att undvika escape-fel i JSON
            var slice = new byte[count];
            Buffer.BlockCopy(buffer, 0, slice, 0, count);
            var b64 = Convert.ToBase64String(slice);
            // The CoreWebView2 call is queued on the window's Dispatcher, since WebView2 objects
            // are used from the UI thread. BeginInvoke returns without waiting for the post.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var msg = System.Text.Json.JsonSerializer.Serialize(new { type = "output", data = b64 });
                    TerminalWebView.CoreWebView2?.PostWebMessageAsJson(msg);
                }
                catch { }
            }));
        }

        /// <summary>
        /// Only updates the status label, on the UI thread. A new shell starts only when the user
        /// presses the restart button or a shell button.
        /// </summary>
        private void OnConPtyExited()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TerminalStatusLabel.Text = _currentShell + " avslutad — tryck ↻ för att starta om";
            }));
        }

        /// <summary>
        /// Before the page has loaded, this only stores the choice, and NavigationCompleted starts
        /// that shell later. After that, it clears the screen and restarts with cmd.
        /// </summary>
        private void TerminalShellCmdButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_terminalHtmlLoaded) { _currentShell = "cmd"; return; }
            ClearXtermAndRestart("cmd");
        }

        /// <summary>
        /// Same as the cmd button, but selects PowerShell.
        /// </summary>
        private void TerminalShellPwshButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_terminalHtmlLoaded) { _currentShell = "powershell"; return; }
            ClearXtermAndRestart("powershell");
        }

        /// <summary>
        /// Does nothing before the page loads, because the first start comes from
        /// NavigationCompleted. After that, it relaunches whichever shell was last requested.
        /// </summary>
        private void TerminalRestartButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_terminalHtmlLoaded) return;
            ClearXtermAndRestart(_currentShell);
        }

        /// <summary>
        /// Sends "clear" first, which the page handles with term.reset(). This message is posted
        /// right away, while the new shell's output is queued through the Dispatcher, so the reset
        /// comes before that output. A failed post is ignored and the shell still restarts.
        /// </summary>
        private void ClearXtermAndRestart(string shell)
        {
            try
            {
                var clear = System.Text.Json.JsonSerializer.Serialize(new { type = "clear" });
                TerminalWebView.CoreWebView2?.PostWebMessageAsJson(clear);
            }
            catch { }
            StartShell(shell);
        }

        /// <summary>
        /// The page posts {type:"input",data}, {type:"resize",cols,rows} and a single
        /// {type:"ready"}. It accepts "output" with base64 data, "clear", and "setTheme" with an
        /// xterm theme object, whose background also colours the body. It sends a resize once just
        /// after opening and again on every window resize. The arrow keys are caught on keydown and
        /// sent as ESC [ A to D whatever the terminal mode, and the key is then kept from xterm's
        /// own handling.
        /// </summary>
        private static string BuildTerminalHtml()
        {
            return @"<!DOCTYPE html>
<html>
<head>
<meta charset=""utf-8"" />
<title>DravoLor Terminal</title>
<link rel=""stylesheet"" href=""https://cdn.jsdelivr.net/npm/xterm@5.3.0/css/xterm.min.css"" />
<style>
  html, body { margin: 0; padding: 0; height: 100%; background: #000; overflow: hidden; }
  #term { position: absolute; inset: 8px; }
  .xterm-viewport::-webkit-scrollbar { width: 8px; }
  .xterm-viewport::-webkit-scrollbar-thumb { background: #444; border-radius: 4px; }
  #fallback { color: #f88; font: 13px Consolas, monospace; padding: 16px; display: none; }
</style>
</head>
<body>
  <div id=""term""></div>
  <div id=""fallback"">Kunde inte ladda terminal-rendering. Kontrollera nätverk vid första uppstart.</div>
<script src=""https://cdn.jsdelivr.net/npm/xterm@5.3.0/lib/xterm.min.js""></script>
<script src=""https://cdn.jsdelivr.net/npm/xterm-addon-fit@0.8.0/lib/xterm-addon-fit.min.js""></script>
<script>
(function() {
  function postNet() { return window.chrome && window.chrome.webview; }
  function send(obj) { try { postNet().postMessage(obj); } catch (e) {} }

  if (typeof Terminal === 'undefined') {
    document.getElementById('fallback').style.display = 'block';
    return;
  }

  const term = new Terminal({
    fontFamily: 'Cascadia Mono, Consolas, monospace',
    fontSize: 13,
    cursorBlink: true,
    convertEol: false,
    allowProposedApi: true,
    // applicationCursor: false gör att pilar skickar \x1b[A/B/C/D (normal mode)
    // istället för \x1bOA/B/C/D (application mode) — cmd.exe doskey kräver normal mode
    applicationCursor: false,
    theme: {
      background: '#000000',
      foreground: '#F2F2F2',
      cursor: '#80B0FF',
      selectionBackground: '#3a4a6a'
    }
  });

  let fitAddon = null;
  if (typeof FitAddon !== 'undefined') {
    fitAddon = new FitAddon.FitAddon();
    term.loadAddon(fitAddon);
  }

  term.open(document.getElementById('term'));

  function doFit() {
    try {
      if (fitAddon) fitAddon.fit();
      send({ type: 'resize', cols: term.cols, rows: term.rows });
    } catch (e) {}
  }
  setTimeout(doFit, 0);
  window.addEventListener('resize', doFit);

  // Explicit key-handler för pilknappar — skickar normal-mode ANSI till PTY
  // så att cmd.exe doskey-historik fungerar (pil-upp/ner)
  term.attachCustomKeyEventHandler(function(ev) {
    if (ev.type !== 'keydown') return true;
    var seq = null;
    if (ev.key === 'ArrowUp')    seq = '\x1b[A';
    if (ev.key === 'ArrowDown')  seq = '\x1b[B';
    if (ev.key === 'ArrowRight') seq = '\x1b[C';
    if (ev.key === 'ArrowLeft')  seq = '\x1b[D';
    if (seq) {
      send({ type: 'input', data: seq });
      return false; // hindra xterm från att hantera den ytterligare
    }
    return true;
  });

  term.onData(function(data) { send({ type: 'input', data: data }); });

  function b64ToBytes(b64) {
    var bin = atob(b64);
    var out = new Uint8Array(bin.length);
    for (var i = 0; i < bin.length; i++) out[i] = bin.charCodeAt(i);
    return out;
  }

  postNet().addEventListener('message', function(ev) {
    var m = ev.data;
    if (!m || !m.type) return;
    if (m.type === 'output') {
      term.write(b64ToBytes(m.data));
    } else if (m.type === 'clear') {
      term.reset();
    } else if (m.type === 'setTheme') {
      term.options.theme = m.theme;
      // Uppdatera bakgrundsfärg på body också
      document.body.style.background = m.theme.background || '#000';
    }
  });

  send({ type: 'ready' });
})();
</script>
</body>
</html>";
        }

        /// <summary>
        /// The to-do file sits in the same DravoLor folder under local app data as the WebView2
        /// profile.
        /// </summary>
        private static string TodoFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DravoLor", "todos.json");

        /// <summary>
        /// If the file does not exist, _todos keeps its current contents. A JSON null gives an
        /// empty list. Any read or parse error is swallowed and the existing list is kept.
        /// </summary>
        private void LoadTodos()
        {
            try
            {
                if (File.Exists(TodoFile))
                {
                    var json = File.ReadAllText(TodoFile);
                    _todos = JsonSerializer.Deserialize<List<TodoItem>>(json) ?? new();
                }
            }
            catch { }
        }

        /// <summary>
        /// The folder is created first, because a save can happen before anything else has made it.
        /// The list is written as compact JSON, replacing the whole file, and write errors are
        /// ignored.
        /// </summary>
        private void SaveTodos()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TodoFile)!);
                File.WriteAllText(TodoFile, JsonSerializer.Serialize(_todos,
                    new JsonSerializerOptions { WriteIndented = false }));
            }
            catch { }
        }

        /// <summary>
        /// _isInTodo is set at once, before the fade, so a second call during the fade-out returns
        /// early. The list is reloaded from disk each time the view opens. The toggle button is
        /// hidden straight away, but the page or globe view is hidden only after it fades out, and
        /// then the to-do view fades in from opacity 0.
        /// </summary>
        private void OpenTodo()
        {
            if (_isInTodo) return;
            _isInTodo = true;
            LoadTodos();

            var current = _isPageView ? PageView : GlobeView;
            ViewToggleButton.Visibility = Visibility.Hidden;

            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1.0, To = 0.0,
                Duration = ViewSwitchFade
            };
            fadeOut.Completed += (_, _) =>
            {
                current.Visibility = Visibility.Hidden;
                TodoListView.Visibility = Visibility.Visible;
                TodoListView.Opacity = 0;
                RefreshTodoList();

                var fadeIn = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0.0, To = 1.0,
                    Duration = ViewSwitchFade
                };
                TodoListView.BeginAnimation(OpacityProperty, fadeIn);
            };
            current.BeginAnimation(OpacityProperty, fadeOut);
        }

        /// <summary>
        /// _isInTodo is cleared only when the fade-out finishes, so OpenTodo returns early during
        /// the fade. The view to return to is chosen from _isPageView at that moment and faded in
        /// from 0. Its opacity stays at 0 after an earlier fade-out, so the new animation is what
        /// makes it visible.
        /// </summary>
        private void CloseTodo()
        {
            if (!_isInTodo) return;

            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1.0, To = 0.0,
                Duration = ViewSwitchFade
            };
            fadeOut.Completed += (_, _) =>
            {
                TodoListView.Visibility = Visibility.Hidden;
                _isInTodo = false;

                var target = _isPageView ? PageView : GlobeView;
                target.Visibility = Visibility.Visible;
                target.Opacity = 0;
                ViewToggleButton.Visibility = Visibility.Visible;

                var fadeIn = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0.0, To = 1.0,
                    Duration = ViewSwitchFade
                };
                target.BeginAnimation(OpacityProperty, fadeIn);
            };
            TodoListView.BeginAnimation(OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Rebuilds every card from scratch. A blank or whitespace-only search shows all items.
        /// Otherwise an item is kept if its title or description contains the search text, ignoring
        /// case. Done items are hidden unless _todoShowDone is set.
        /// </summary>
        private void RefreshTodoList()
        {
            TodoItemsPanel.Children.Clear();

            var items = _todos.AsEnumerable();
            if (!string.IsNullOrWhiteSpace(_todoSearch))
                items = items.Where(t =>
                    t.Title.Contains(_todoSearch, StringComparison.OrdinalIgnoreCase) ||
                    t.Description.Contains(_todoSearch, StringComparison.OrdinalIgnoreCase));

            if (!_todoShowDone)
                items = items.Where(t => !t.Done);

            // Sorts open items before done ones, because false orders before true. Within each
            // group, higher Priority comes first, then Deadline ascending as a string. A missing
            // deadline counts as "9999", so an item with no deadline sorts after any deadline
            // string that orders before "9999".
            items = items
                .OrderBy(t => t.Done)           // ofardiga forst
                .ThenByDescending(t => t.Priority)
                .ThenBy(t => t.Deadline ?? "9999");

            foreach (var todo in items)
            {
                var card = BuildTodoCard(todo);
                TodoItemsPanel.Children.Add(card);
            }
        }
    }
}
