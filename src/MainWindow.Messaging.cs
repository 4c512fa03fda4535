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
        private void MsgAttachButton_Click(object sender, RoutedEventArgs e) => _ = AttachMxFileAsync();

        private void MxLoginButton_Click(object sender, RoutedEventArgs e) => _ = LoginOrRegisterAsync(false);

        private void MxRegisterButton_Click(object sender, RoutedEventArgs e) => _ = LoginOrRegisterAsync(true);

        private void ShowLoginScreen()
        {
            MxChatPanel.Visibility = Visibility.Collapsed;
            MxLoginPanel.Visibility = Visibility.Visible;
        }

        private void ShowChatScreen()
        {
            MxLoginPanel.Visibility = Visibility.Collapsed;
            MxChatPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Öppnar chatten: med en sparad session direkt till rummen (synken startas om den inte
        /// redan går), annars till inloggningen.
        /// </summary>
        private void OpenMessaging()
        {
            if (_isInMessaging) return;
            _isInMessaging = true;
            MessagingAutoStartCheckbox.IsChecked = BackgroundNotifierService.IsAutoStartEnabled();
            _mxSession ??= MatrixSessionStore.Load();
            if (_mxSession != null)
            {
                ShowChatScreen();
                if (_syncTask == null) StartMatrixSync();
            }
            else ShowLoginScreen();
            ShowFeatureView(MessagingView);
        }

        /// <summary>Slår på eller av autostart med Windows; registret skrivs utanför UI-tråden.</summary>
        private Task SetAutoStartEnabledAsync(bool enabled) =>
            Task.Run(() => BackgroundNotifierService.SetAutoStart(enabled));

        private void BackFromMessagingButton_Click(object sender, RoutedEventArgs e)
        {
            BackToMain();
        }
    }
}
