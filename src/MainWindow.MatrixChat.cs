/*
 * Drives the chat pane against a Matrix homeserver. Login or registration builds a MatrixClient
 * and a session, saves the session, then starts a background long-poll sync loop. Each sync result
 * is passed to the UI thread and merged into the per-room state in _rooms. That state is shown as
 * a list of generated room buttons and a message panel that is rebuilt for the active room.
 * Sending text, uploading attachments, downloading media and creating direct chats all go through
 * the shared _mxClient and return early while it is null. A games menu is opened and closed by
 * cross-fading it with the current view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DravoLor.Services;

namespace DravoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs both login and registration: reads and validates the inputs, calls the server, and
        /// on success installs the session and switches to the chat screen.
        /// </summary>
        private async Task LoginOrRegisterAsync(bool register)
        {
            string server = (MxServerInput.Text ?? "").Trim();
            if (!server.StartsWith("http")) server = "https://" + server;
            string user = (MxUsernameInput.Text ?? "").Trim();
            string pass = MxPasswordInput.Password;
            // The username is trimmed, so whitespace alone counts as empty; the password is used
            // exactly as entered.
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
            {
                ShowMxStatus("Fyll i användarnamn och lösenord.");
                return;
            }

            // Inputs stay disabled for the whole request so a second click cannot start a parallel
            // login; the finally block re-enables them whatever the outcome.
            SetLoginEnabled(false);
            ShowMxStatus(register ? "Skapar konto..." : "Loggar in...");

            try
            {
                // The client starts without a token because login or register supplies one.
                // ConfigureAwait(true) brings each continuation back to the UI thread, which the
                // control updates further down depend on.
                var client = new MatrixClient(server, null);
                MatrixSession session;
                if (register)
                    session = await client.RegisterAsync(user, pass).ConfigureAwait(true);
                else
                    session = await client.LoginAsync(user, pass).ConfigureAwait(true);

                // Pull our own displayname for the chat header; non-fatal if it fails.
                try
                {
                    session.DisplayName = await client.GetDisplayNameAsync(session.UserId).ConfigureAwait(true);
                }
                catch { }

                // Nothing is installed until login and save have both succeeded, so a failed
                // attempt leaves any previous _mxClient and _mxSession in place.
                MatrixSessionStore.Save(session);
                _mxSession = session;
                // The old client is disposed only after the new session is assigned, so nothing
                // keeps using a disposed instance.
                _mxClient?.Dispose();
                _mxClient = client;
                // The password box is cleared only on success; after an error the user can retry
                // without retyping.
                MxPasswordInput.Clear();

                ShowChatScreen();
                // This must follow the _mxSession assignment, because StartMatrixSync returns at
                // once when no session is set.
                StartMatrixSync();
            }
            catch (Exception ex)
            {
                // Errors from login, registration or saving the session all end up here, and their
                // raw message is shown in the status line.
                ShowMxStatus(ex.Message);
            }
            finally
            {
                SetLoginEnabled(true);
            }
        }

        /// <summary>
        /// Toggles every login control together, so the form is either fully usable or fully
        /// locked.
        /// </summary>
        private void SetLoginEnabled(bool enabled)
        {
            MxLoginButton.IsEnabled = enabled;
            MxRegisterButton.IsEnabled = enabled;
            MxServerInput.IsEnabled = enabled;
            MxUsernameInput.IsEnabled = enabled;
            MxPasswordInput.IsEnabled = enabled;
        }
        /// <summary>
        /// Makes the status line visible; no code here hides it again.
        /// </summary>
        private void ShowMxStatus(string text)
        {
            MxLoginStatus.Text = text;
            MxLoginStatus.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The sync loop is stopped before anything is cleared, so a late sync cannot repopulate
        /// _rooms or the panels during teardown.
        /// </summary>
        private async void MessagingLogoutButton_Click(object sender, RoutedEventArgs e)
        {
            StopMatrixSync();
            try
            {
                // A failed server-side logout is ignored so that local state is cleared
                // regardless.
                if (_mxClient != null) await _mxClient.LogoutAsync();
            }
            catch { }
            MatrixSessionStore.Clear();
            _mxSession = null;
            _mxClient?.Dispose();
            _mxClient = null;
            // Rooms, both panels and the active room are all reset; with _activeRoomId null, no
            // later render can target a stale room.
            _rooms.Clear();
            RoomListPanel.Children.Clear();
            MessagesPanel.Children.Clear();
            ActiveRoomTitle.Text = "Välj eller starta en konversation";
            _activeRoomId = null;
            ShowLoginScreen();
        }

        // Sync loop runs on a background thread and reports back into the UI thread via
        // the Dispatcher. We use a 25s long-poll so the server holds the request until
        // there's something to report — keeps polling cheap.
        private void StartMatrixSync()
        {
            // Needs a session, since the server URL and access token both come from it.
            if (_mxSession == null) return;
            // Cancels any running loop first, so each call leaves at most one loop started by this
            // method.
            StopMatrixSync();
            // After login the client already exists and is reused; only a restored session needs a
            // new one. The token is set in both cases.
            if (_mxClient == null) _mxClient = new MatrixClient(_mxSession.Server, _mxSession.AccessToken);
            _mxClient.SetAccessToken(_mxSession.AccessToken);

            _syncCts = new CancellationTokenSource();
            var ct = _syncCts.Token;
            // The loop is not awaited. It captures the client and token at this moment, so later
            // changes to _mxClient do not affect the running loop.
            _syncTask = Task.Run(() => SyncLoopAsync(_mxClient!, ct), ct);
        }

        /// <summary>
        /// Signals cancellation and drops the references without waiting. The loop stops at its
        /// next cancellable await or at the next check of its while condition.
        /// </summary>
        private void StopMatrixSync()
        {
            try { _syncCts?.Cancel(); } catch { }
            _syncCts = null;
            _syncTask = null;
        }

        private async Task SyncLoopAsync(MatrixClient client, CancellationToken ct)
        {
            // A null since token marks the first sync. It uses timeout 0 so the initial state
            // returns at once; later calls long-poll for up to 25000 ms.
            string? since = null;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    int timeoutMs = since == null ? 0 : 25000;
                    var result = await client.SyncAsync(since, timeoutMs, ct).ConfigureAwait(false);
                    // The batch token advances before the updates are applied, so each response is
                    // fetched only once.
                    since = result.NextBatch;
                    if (result.Rooms.Count > 0)
                    {
                        // Hop to the UI thread to mutate the rendered list and messages —
                        // WPF controls may only be touched from the thread that owns them.
                        var updates = result.Rooms;
                        // Awaiting the dispatcher means the next sync is not sent until this batch
                        // is applied, so batches reach the UI in order.
                        await Dispatcher.InvokeAsync(() => ApplySyncUpdates(updates));
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // Surface the error briefly in the chat list, then back off so we
                    // don't hammer a server that's temporarily unreachable.
                    var msg = ex.Message;
                    // The error text only shows while the messaging view is active. Otherwise the
                    // loop still backs off silently.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (_isInMessaging) ActiveRoomTitle.Text = "Sync-fel: " + msg;
                    });
                    // Waits 5 seconds, but cancellation ends the wait early. since is unchanged,
                    // so the retry resumes from the last successful batch.
                    try { await Task.Delay(5000, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. It merges each room update into _rooms, creating the state on
        /// first sight, then refreshes the list row and, when needed, the open conversation.
        /// </summary>
        private void ApplySyncUpdates(System.Collections.Generic.List<RoomUpdate> updates)
        {
            foreach (var u in updates)
            {
                if (!_rooms.TryGetValue(u.RoomId, out var state))
                {
                    state = new RoomState { RoomId = u.RoomId };
                    _rooms[u.RoomId] = state;
                }
                // Member names accumulate across syncs, and a newer value for the same user
                // overwrites the old one.
                foreach (var (k, v) in u.MemberDisplayNames) state.MemberDisplayNames[k] = v;
                // An update without a name keeps the previously known room name.
                if (!string.IsNullOrEmpty(u.Name)) state.RoomName = u.Name;
                state.DisplayName = state.RoomName;
                // For DMs without an explicit room name we fall back to the other side's
                // display name, and ultimately the room ID if nothing else is known.
                // It is worked out anew on each update, so a later member name replaces it.
                if (string.IsNullOrEmpty(state.DisplayName))
                {
                    // The first loop takes the first non-self member in dictionary order and stops
                    // even if that member's name is empty. Example: {@me:"Me", @bob:""} picks ""
                    // for @bob, so the second loop then falls back to the ID "@bob".
                    string otherName = "";
                    foreach (var (uid, dn) in state.MemberDisplayNames)
                    {
                        if (uid != _mxSession?.UserId) { otherName = dn; break; }
                    }
                    if (string.IsNullOrEmpty(otherName))
                    {
                        foreach (var uid in state.MemberDisplayNames.Keys)
                        {
                            if (uid != _mxSession?.UserId) { otherName = uid; break; }
                        }
                    }
                    // With no other member known, for example a room holding only the user, the
                    // room ID becomes the label.
                    state.DisplayName = string.IsNullOrEmpty(otherName) ? u.RoomId : otherName;
                }

                foreach (var m in u.Messages)
                {
                    // Dedup by event ID — the server occasionally sends an event in
                    // both timeline and as an echo on a later sync.
                    if (state.Messages.Exists(x => x.EventId == m.EventId)) continue;
                    // Exists scans the whole list for every incoming message, so merge cost grows
                    // with the room's history.
                    state.Messages.Add(m);
                }
                // The list is re-sorted by server timestamp after each merge, so messages from
                // different batches end up in chronological order.
                state.Messages.Sort((a, b) => a.ServerTs.CompareTo(b.ServerTs));

                EnsureRoomInList(state);
                // Only the open room is re-rendered, and only when new messages came in. A name
                // change does not update ActiveRoomTitle here.
                if (_activeRoomId == u.RoomId && u.Messages.Count > 0) RenderMessages(state);
            }
        }

        // Adds or updates a room row in the chat list on the left.
        private void EnsureRoomInList(RoomState state)
        {
            // A room that already has a row only gets its label refreshed. The cast relies on the
            // content being the TextBlock created below.
            if (state.ListButton != null)
            {
                ((TextBlock)state.ListButton.Content).Text = state.DisplayName;
                return;
            }

            // Row height breathes a bit more vertically so the list feels less cramped.
            var btn = new Button
            {
                Content = new TextBlock
                {
                    Text = state.DisplayName,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xf2, 0xf2, 0xf2)),
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = 13,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 2, 0, 2),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = state.RoomId,
            };
            // All rows share one handler; it identifies the room through Tag.
            btn.Click += RoomListItem_Click;

            // Round the corners using our own template instead of the system default.
            var template = new System.Windows.Controls.ControlTemplate(typeof(Button));
            // A custom template replaces the default button chrome. Its Border binds Background to
            // the button, so the hover and selection fills assigned later are what actually shows.
            var border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
                new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var presenter = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            // The presenter's margin is the button's Padding, so the row padding set above applies.
            presenter.SetBinding(System.Windows.FrameworkElement.MarginProperty,
                new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            // The ContentPresenter is the only child, so the label is the row's sole visual
            // content inside the rounded border.
            border.AppendChild(presenter);
            template.VisualTree = border;
            btn.Template = template;

            // The handlers capture this room's state and compare against _activeRoomId when the
            // event fires, so the selected row keeps its stronger fill.
            btn.MouseEnter += (_, _) =>
            {
                // Only lift on hover — active state already has its own fill via SelectRoom.
                if (_activeRoomId != state.RoomId)
                    btn.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x18, 0xff, 0xff, 0xff));
            };
            // Leaving the row restores transparency, except on the active row, whose fill
            // SelectRoom owns.
            btn.MouseLeave += (_, _) =>
            {
                if (_activeRoomId != state.RoomId)
                    btn.Background = System.Windows.Media.Brushes.Transparent;
            };

            // Keeping the button on the state lets later syncs relabel it and SelectRoom recolor
            // it.
            state.ListButton = btn;
            RoomListPanel.Children.Add(btn);
        }

        private void RoomListItem_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the room ID assigned in EnsureRoomInList.
            var roomId = (string)((Button)sender).Tag!;
            SelectRoom(roomId);
        }

        /// <summary>
        /// Marks a room as active, recolors every row, and shows the room's title and messages.
        /// </summary>
        private void SelectRoom(string roomId)
        {
            // Set before recoloring, so the hover handlers already see the new active room.
            _activeRoomId = roomId;
            // Clear active highlight on all rooms, then mark this one.
            foreach (var r in _rooms.Values)
            {
                if (r.ListButton != null)
                    r.ListButton.Background = r.RoomId == roomId
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x33, 0xff, 0xff, 0xff))
                        : System.Windows.Media.Brushes.Transparent;
            }
            // An ID not yet in _rooms still becomes active, but nothing renders until a sync adds
            // it.
            if (_rooms.TryGetValue(roomId, out var state))
            {
                ActiveRoomTitle.Text = state.DisplayName;
                RenderMessages(state);
                MessageInput.Focus();
            }
        }

        // Rebuilds the message scroll panel from the active room's state. Called after
        // a room switch and whenever a new message lands in the active room.
        private void RenderMessages(RoomState state)
        {
            // Rebuilds from scratch each time, so the cost grows with the room's message count.
            MessagesPanel.Children.Clear();
            foreach (var m in state.Messages)
            {
                // Messages count as the user's own only when the sender matches the session's user
                // ID. Without a session, none do.
                bool mine = m.Sender == _mxSession?.UserId;
                // Other senders show their known display name, or the raw user ID when none has
                // arrived yet.
                string senderName = mine
                    ? "Du"
                    : (state.MemberDisplayNames.TryGetValue(m.Sender, out var dn) ? dn : m.Sender);

                // Own messages are tinted and right-aligned, others left-aligned; MaxWidth keeps
                // long text from spanning the whole panel.
                var bubble = new Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(
                        mine ? System.Windows.Media.Color.FromArgb(0x33, 0x70, 0xa0, 0xff)
                             : System.Windows.Media.Color.FromArgb(0x18, 0xff, 0xff, 0xff)),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(0x33, 0xff, 0xff, 0xff)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(12, 8, 12, 8),
                    MaxWidth = 560,
                    HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    Margin = new Thickness(0, 4, 0, 4),
                };

                var panel = new StackPanel();
                panel.Children.Add(new TextBlock
                {
                    Text = senderName + "  ·  " + m.Time.LocalDateTime.ToString("HH:mm"),
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = 11,
                    Opacity = 0.7,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xf2, 0xf2, 0xf2)),
                    Margin = new Thickness(0, 0, 0, 4),
                });

                if (m.IsImage)
                {
                    // Target downsized to 320px max so long chats stay scroll-performable.
                    var img = new Image
                    {
                        MaxWidth = 320,
                        MaxHeight = 320,
                        Stretch = System.Windows.Media.Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Cursor = System.Windows.Input.Cursors.Hand,
                    };
                    // Known sizes are scaled to fit 320 px. For example, 1280x640 gives scale
                    // min(0.25, 0.5) = 0.25, so 320x160; 200x100 gives 1.6, so it stays 200x100.
                    // Setting the size before loading reserves the space.
                    if (m.Width > 0 && m.Height > 0)
                    {
                        var scale = Math.Min(320.0 / m.Width, 320.0 / m.Height);
                        if (scale < 1) { img.Width = m.Width * scale; img.Height = m.Height * scale; }
                        else { img.Width = m.Width; img.Height = m.Height; }
                    }
                    // Clicking downloads the image again and opens it outside the app.
                    img.MouseLeftButtonUp += (_, _) => OpenImageInDefaultApp(m.Url);
                    panel.Children.Add(img);
                    // Fire-and-forget, so rendering does not wait for downloads; the image fills
                    // in when ready.
                    _ = LoadImageIntoAsync(m.Url, img);
                }
                else if (m.IsFile)
                {
                    var fileText = new TextBlock
                    {
                        Text = "📎 " + m.Body,
                        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                        FontSize = 14,
                        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x9f, 0xc0, 0xff)),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        TextDecorations = TextDecorations.Underline,
                    };
                    // The message object is captured so the save dialog can offer its Body as the
                    // file name.
                    fileText.MouseLeftButtonUp += (_, _) => SaveFileFromMatrix(m);
                    panel.Children.Add(fileText);
                }
                else
                {
                    panel.Children.Add(new TextBlock
                    {
                        Text = m.Body,
                        TextWrapping = TextWrapping.Wrap,
                        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                        FontSize = 14,
                        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xf5, 0xf5, 0xf5)),
                    });
                }

                bubble.Child = panel;
                MessagesPanel.Children.Add(bubble);
            }
            // After each rebuild the view jumps to the newest message.
            MessagesScroll.ScrollToEnd();
        }

        /// <summary>
        /// Decoded images are cached by mxc URL, so a re-render reuses them instead of downloading
        /// again.
        /// </summary>
        private async Task LoadImageIntoAsync(string mxcUrl, Image target)
        {
            if (_imageCache.TryGetValue(mxcUrl, out var cached))
            {
                target.Source = cached;
                return;
            }
            // Without a client the image simply stays empty.
            if (_mxClient == null) return;
            try
            {
                // Resuming on the UI thread is required, because the cache dictionary and
                // target.Source are set after this await.
                var bytes = await _mxClient.DownloadMediaAsync(mxcUrl).ConfigureAwait(true);
                var img = new System.Windows.Media.Imaging.BitmapImage();
                img.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the bitmap does not depend on
                // the MemoryStream afterwards.
                img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                img.StreamSource = new MemoryStream(bytes);
                img.EndInit();
                // Freezing makes the bitmap immutable, so one cached instance can back many Image
                // controls.
                img.Freeze();
                _imageCache[mxcUrl] = img;
                target.Source = img;
            }
            catch
            {
                // Leave blank on failure; preserve pre-dimensioned Width/Height so the layout stays stable.
            }
        }

        /// <summary>
        /// Downloads the full media without the cache, writes it to a uniquely named temp file, and
        /// lets the shell open it with the app associated with the .jpg extension.
        /// </summary>
        private async void OpenImageInDefaultApp(string mxcUrl)
        {
            if (_mxClient == null) return;
            try
            {
                var bytes = await _mxClient.DownloadMediaAsync(mxcUrl);
                var ext = ".jpg";
                var tmp = Path.Combine(Path.GetTempPath(), $"dravolor_{Guid.NewGuid():N}{ext}");
                await File.WriteAllBytesAsync(tmp, bytes);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = tmp,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex) { ActiveRoomTitle.Text = "Bild-fel: " + ex.Message; }
        }

        /// <summary>
        /// The save dialog comes first, and the download starts only after the user confirms a
        /// path. The suggested name is the message body.
        /// </summary>
        private async void SaveFileFromMatrix(RoomMessage m)
        {
            if (_mxClient == null || string.IsNullOrEmpty(m.Url)) return;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = m.Body,
                Filter = "Alla filer (*.*)|*.*",
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                var bytes = await _mxClient.DownloadMediaAsync(m.Url);
                await File.WriteAllBytesAsync(dlg.FileName, bytes);
            }
            catch (Exception ex)
            {
                ActiveRoomTitle.Text = "Spara-fel: " + ex.Message;
            }
        }

        /// <summary>
        /// An async void wrapper, because click handlers must return void.
        /// </summary>
        private async void MessageSendButton_Click(object sender, RoutedEventArgs e) =>
            await SendCurrentMessageAsync();

        /// <summary>
        /// Nothing is added to the panel locally; the sent message only appears once the sync loop
        /// brings it back.
        /// </summary>
        private async Task SendCurrentMessageAsync()
        {
            if (_mxClient == null || string.IsNullOrEmpty(_activeRoomId)) return;
            string body = MessageInput.Text.Trim();
            if (body.Length == 0) return;
            // The box is cleared before the send finishes, so a quick second click finds it empty
            // and does nothing.
            MessageInput.Text = "";
            try
            {
                await _mxClient.SendMessageAsync(_activeRoomId, body);
            }
            catch (Exception ex)
            {
                ActiveRoomTitle.Text = "Skicka-fel: " + ex.Message;
            }
        }

        /// <summary>
        /// Picks one file, rejects anything over the size limit, uploads it, and then posts it to
        /// the active room as an image or file event.
        /// </summary>
        private async Task AttachMxFileAsync()
        {
            if (_mxClient == null || string.IsNullOrEmpty(_activeRoomId)) return;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Bifoga bild eller fil",
                Filter = "Bilder (*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp|Alla filer (*.*)|*.*",
                Multiselect = false,
                CheckFileExists = true,
            };
            if (dlg.ShowDialog(this) != true) return;

            string path = dlg.FileName;
            var fi = new FileInfo(path);
            // The limit is 50 MiB (52,428,800 bytes), checked from file metadata before anything
            // is read into memory.
            if (fi.Length > 50L * 1024 * 1024)
            {
                ActiveRoomTitle.Text = "Filen är för stor (max 50 MB).";
                return;
            }

            // The extension is lowercased first, so ".PNG" maps the same as ".png".
            var (mimeType, isImage) = MimeForExtension(Path.GetExtension(path).ToLowerInvariant());
            var filename = Path.GetFileName(path);

            // Send and attach stay disabled during the upload and are restored in finally.
            MsgAttachButton.IsEnabled = false;
            MessageSendButton.IsEnabled = false;
            // The title is restored after a successful upload. On failure it keeps the error
            // message instead.
            var oldTitle = ActiveRoomTitle.Text;
            ActiveRoomTitle.Text = isImage ? "Laddar upp bild..." : "Laddar upp fil...";

            try
            {
                var bytes = await File.ReadAllBytesAsync(path);
                // The upload returns a content URI, which the message event then references
                // instead of carrying the bytes.
                var mxc = await _mxClient.UploadMediaAsync(bytes, filename, mimeType);
                if (isImage)
                {
                    // Returns (0, 0) when decoding fails; those zeros are passed on unchanged.
                    var (w, h) = TryReadImageDimensions(bytes);
                    await _mxClient.SendImageAsync(_activeRoomId, mxc, filename, mimeType, bytes.Length, w, h);
                }
                else
                {
                    await _mxClient.SendFileAsync(_activeRoomId, mxc, filename, mimeType, bytes.Length);
                }
                ActiveRoomTitle.Text = oldTitle;
            }
            catch (Exception ex)
            {
                ActiveRoomTitle.Text = "Uppladdningsfel: " + ex.Message;
            }
            finally
            {
                MsgAttachButton.IsEnabled = true;
                MessageSendButton.IsEnabled = true;
            }
        }

        // Maps a file extension to (mime, isImage). Anything not in our list defaults
        // to octet-stream so the server knows how to treat it.
        private static (string mime, bool isImage) MimeForExtension(string ext) => ext switch
        {
            ".png" => ("image/png", true),
            ".jpg" or ".jpeg" => ("image/jpeg", true),
            ".gif" => ("image/gif", true),
            ".webp" => ("image/webp", true),
            ".bmp" => ("image/bmp", true),
            ".pdf" => ("application/pdf", false),
            ".txt" => ("text/plain", false),
            ".zip" => ("application/zip", false),
            _ => ("application/octet-stream", false),
        };

        // Best-effort dimension probe through WPF's bitmap decoder. Failures are
        // silent (we just omit the w/h hint).
        private static (int w, int h) TryReadImageDimensions(byte[] bytes)
        {
            // Any decode error becomes (0, 0) through the catch below.
            try
            {
                using var ms = new System.IO.MemoryStream(bytes);
                // Only the decoder's frame data is used; no bitmap is kept after the method
                // returns.
                var dec = System.Windows.Media.Imaging.BitmapDecoder.Create(
                    ms,
                    System.Windows.Media.Imaging.BitmapCreateOptions.None,
                    System.Windows.Media.Imaging.BitmapCacheOption.None);
                // A multi-frame image, such as an animated GIF, reports the size of its first
                // frame.
                if (dec.Frames.Count == 0) return (0, 0);
                var f = dec.Frames[0];
                return (f.PixelWidth, f.PixelHeight);
            }
            catch { return (0, 0); }
        }

        /// <summary>
        /// Asks for a user ID, completes it to a full Matrix ID, and asks the server to create a
        /// direct chat.
        /// </summary>
        private async void NewChatButton_Click(object sender, RoutedEventArgs e)
        {
            if (_mxClient == null) return;
            var dlg = new NewChatDialog { Owner = this };
            if (dlg.ShowDialog() != true) return;
            string target = dlg.UserId;
            if (string.IsNullOrWhiteSpace(target)) return;
            // Allow the user to enter just the localpart by appending the user's
            // homeserver host. Keeps the dialog low-friction for federation-quiet setups.
            if (!target.StartsWith("@")) target = "@" + target;
            // For example, "bob" becomes "@bob:" followed by the host of the session's server URL.
            // An ID that already contains a colon is left as typed.
            if (!target.Contains(":")) target = target + ":" + new Uri(_mxSession!.Server).Host;

            try
            {
                await _mxClient.CreateDirectMessageAsync(target);
                ActiveRoomTitle.Text = "Skapade rum, väntar på sync...";
                // The new room arrives via the next sync tick — ApplySyncUpdates adds
                // it to the list then. No need to refetch here.
            }
            catch (Exception ex)
            {
                ActiveRoomTitle.Text = "Kunde inte skapa rum: " + ex.Message;
            }
        }

        /// <summary>
        /// The flag is set at once, so calls made during the fade are ignored.
        /// </summary>
        private void OpenGamesMenu()
        {
            if (_isInGames) return;
            _isInGames = true;

            // Whichever view is showing is the one that gets faded.
            var current = _isPageView ? PageView : GlobeView;

            // Hide the view toggle while the games menu is open.
            ViewToggleButton.Visibility = Visibility.Collapsed;

            // Fade the underlying view out; once done, snap it invisible and reveal the
            // games menu with its own fade-in. Reversed on close.
            var outFade = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = ViewSwitchFade,
            };
            // The menu is shown only after the fade-out finishes, so the two views never overlap.
            outFade.Completed += (_, _) =>
            {
                // Once the underlying view has fully faded, snap it off so its
                // child visuals stop rendering behind the menu.
                current.Visibility = Visibility.Collapsed;
                GamesMenuView.Visibility = Visibility.Visible;
                // Starting from opacity 0 keeps the menu from flashing fully visible for one frame
                // before its fade begins.
                GamesMenuView.Opacity = 0;
                var fadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = ViewSwitchFade,
                };
                GamesMenuView.BeginAnimation(OpacityProperty, fadeIn);
            };
            // With WPF's default hold-end behavior, the faded view's Opacity stays animated at 0
            // until a new animation replaces it.
            current.BeginAnimation(OpacityProperty, outFade);
        }

        /// <summary>
        /// Only closes while the menu is marked open; the flag is cleared when the fade-out
        /// completes, not here.
        /// </summary>
        private void CloseGamesMenu()
        {
            if (!_isInGames) return;

            // Reverse of open: the games menu fades out, then the underlying view fades
            // back in and the menu is collapsed again for zero idle cost.
            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = ViewSwitchFade,
            };
            fadeOut.Completed += (_, _) =>
            {
                GamesMenuView.Visibility = Visibility.Collapsed;
                _isInGames = false;
                // Picks the view from _isPageView at completion time, so a view switch during the
                // fade is respected.
                var revealed = _isPageView ? PageView : GlobeView;
                revealed.Visibility = Visibility.Visible;
                // The new fade-in animation replaces the one still holding this view at 0.
                revealed.Opacity = 0;
                // The view toggle is shown again only once the underlying view is back.
                ViewToggleButton.Visibility = Visibility.Visible;
                var fadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = ViewSwitchFade,
                };
                revealed.BeginAnimation(OpacityProperty, fadeIn);
            };
            GamesMenuView.BeginAnimation(OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Skips the fade and clears the games flag directly before starting the game. The
        /// underlying view stays collapsed and the view toggle stays hidden.
        /// </summary>
        private void GameCardBubbleShooter_Click(object sender, RoutedEventArgs e)
        {
            // Hide the card grid synchronously so it doesn't paint on top of the
            // game while it opens.
            GamesMenuView.Visibility = Visibility.Collapsed;
            _isInGames = false;
            OpenBubbleShooter();
        }
    }
}
