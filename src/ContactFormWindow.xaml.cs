/*
 * Dialog that sends a free-text message, with an optional subject, to the server's contact
 * endpoint, tagged with the signed-in user's email and name. The send handler validates the body
 * and disables the button while the request runs. It reports progress and outcome in StatusText
 * with coloured text. On success it pauses briefly, sets DialogResult to true and closes;
 * otherwise it re-enables the button so the user can retry.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DravoLor
{
    public partial class ContactFormWindow : Window
    {
        public ContactFormWindow()
        {
            InitializeComponent();
        }

        private void Title_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets a mouse press on the title area drag the window.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void BodyHint_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Shows the placeholder only while the body box is empty; the null check covers the
            // handler running before BodyHint is assigned.
            if (BodyHint != null) BodyHint.Visibility = string.IsNullOrEmpty(BodyTextBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            var body = (BodyTextBox.Text ?? "").Trim();
            // An empty or whitespace-only body never reaches the network.
            if (string.IsNullOrWhiteSpace(body))
            {
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 60, 60));
                StatusText.Text = "Skriv lite innehåll först.";
                return;
            }
            var subject = (SubjectTextBox.Text ?? "").Trim();

            // Disabled to block a second send while this one runs; both failure paths below
            // re-enable it.
            SendButton.IsEnabled = false;
            StatusText.Foreground = new SolidColorBrush(Color.FromArgb(160, 255, 255, 255));
            StatusText.Text = "Skickar...";

            try
            {
                var payload = new
                {
                    email = string.IsNullOrWhiteSpace(UserSession.Email) ? "okänd" : UserSession.Email,
                    name  = string.IsNullOrWhiteSpace(UserSession.FullName) ? null : UserSession.FullName,
                    subject,
                    body
                };
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                // Awaited without ConfigureAwait, so the code resumes on the UI thread that the
                // StatusText updates below need.
                var resp = await http.PostAsJsonAsync(AuthService.BaseUrl + "/api/contact", payload);
                if (resp.IsSuccessStatusCode)
                {
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(60, 140, 80));
                    StatusText.Text = "Skickat. Tack!";
                    // Leaves the success message visible for 900 ms before the window closes.
                    await Task.Delay(900);
                    DialogResult = true;
                    Close();
                }
                else
                {
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 60, 60));
                    // Shows the numeric status code, for example "(500)".
                    StatusText.Text = "Kunde inte skicka (" + ((int)resp.StatusCode) + "). Försök igen.";
                    SendButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 60, 60));
                StatusText.Text = "Kunde inte nå servern: " + ex.Message;
                SendButton.IsEnabled = true;
            }
        }
    }
}
