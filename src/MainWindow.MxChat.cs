using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

using Microsoft.Win32;

using UglyToad.PdfPig;

namespace DravoLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Enter sends; Ctrl+Enter inserts a newline and moves the caret to the end.
        /// </summary>
        private void MessageInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                e.Handled = true;
                MessageSendButton_Click(sender, e);
            }
            else if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                e.Handled = true;
                MessageInput.AppendText(Environment.NewLine);
                MessageInput.CaretIndex = MessageInput.Text.Length;
            }
        }

        private void MessageSendButton_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input is ignored.
            var body = (MessageInput.Text ?? "").Trim();
            if (string.IsNullOrEmpty(body)) return;

            // Runs on the thread pool, so every UI change goes through Dispatcher.Invoke. If no
            // room is found, nothing is sent and the input is kept.
            _ = Task.Run(async () =>
            {
                var roomId = await EnsureMmDmRoomAsync();
                if (roomId == null) return;

                // The transaction id is "u_" plus 16 hex characters.
                var txnId = "u_" + Guid.NewGuid().ToString("N")[..16];

                // FIRST: optimistic UI — add to active memory tab immediately
                Dispatcher.Invoke(() =>
                {
                    _suppressIncomingUntil = DateTime.UtcNow.AddSeconds(3); // block echo for 3s
                    _activeMmTab = "direct";
                    var tab = GetActiveMsgMemoryTab();
                    if (tab != null)
                    {
                        tab.Messages.Add(new AiMessage { Sender = "Me", Text = body });
                        tab.LastEventId = txnId;
                        _lastSeenEventId = txnId;
                    }
                    ShowActiveMessages(msgs =>
                    {
                        // msgs[^1] is the last message, so the list must not be empty at this
                        // point.
                        MessagesPanel.Children.Add(RenderActiveMessageBubble(msgs[^1]));
                        MessageInput.Clear();
                        MessagesScroll.ScrollToEnd();
                    });
                });

                // THEN fire to server in background
                try { await SendMmMessageAsync(roomId, body, txnId); }
                catch { }
            });
        }
    }
}
