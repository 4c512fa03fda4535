/*
 * Dialog that edits settings held in UserSettings: two preference checkboxes, terms acceptance,
 * the legal and terms texts, a proxy URL and key, and SMTP credentials. The constructor copies the
 * current values into the controls, and ApplyAdminMode locks the texts and the acceptance
 * checkboxes for non-admin sessions. Save writes each changed value through its own verified
 * setter in a fixed order and stops at the first one that reports failure. Fields after that point
 * stay unsaved. On full success the dialog closes and AdminStateClient.PushAck is called. Logout
 * clears the session store and closes.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace DravoLor
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();

            SoundCheck.IsChecked = UserSettings.SoundEnabled;
            ExpandedCheck.IsChecked = UserSettings.ExpandedMode;
            TermsCheck.IsChecked = UserSettings.AcceptTerms;
            // The legal and terms settings are stored as a small JSON object; ItemText extracts
            // its Value string for display.
            LegalText.Text = ItemText(UserSettings.LegalText);
            TermsText.Text = ItemText(UserSettings.TermsText);
            ProxyUrlText.Text = UserSettings.ProxyUrl ?? "";
            ProxyKeyText.Text = UserSettings.ProxyKey ?? "";
            SmtpGmailUserText.Text = UserSettings.SmtpGmailUser ?? "";
            SmtpGmailPassText.Text = UserSettings.SmtpGmailPass ?? "";
            SmtpGeneralUserText.Text = UserSettings.SmtpGeneralUser ?? "";
            SmtpGeneralPassText.Text = UserSettings.SmtpGeneralPass ?? "";
            SmtpAnomalyToText.Text = UserSettings.SmtpAnomalyTo ?? "";

            if (!string.IsNullOrWhiteSpace(UserSession.Email))
            {
                // Non-admin users see a note that only an admin changes the terms and legal texts.
                AuthInfo.Text = UserSession.IsAdmin
                    ? UserSession.Email + " — ADMIN"
                    : UserSession.Email + " — standardanvändare. Du ändrar inte Terms/Legal här (Admin behöver göra dessa ändringar och applicerar sedan till alla).";
                LogoutButton.IsEnabled = true;
            }
            else
            {
                AuthInfo.Text = "Du är inte inloggad med lösenord. Installerade sekreterare kräver inloggning.";
                LogoutButton.IsEnabled = false;
            }

            // Runs after the controls are filled, because it resets TermsCheck from the stored
            // value.
            ApplyAdminMode();
        }

        private void ApplyAdminMode()
        {
            bool admin = UserSession.IsAdmin;
            LegalText.IsReadOnly = !admin;
            TermsText.IsReadOnly = !admin;
            SaveTextsButton.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
            // Standardanvändare får inte godkänna Terms själv — bara Admin sätter "jag har läst och accepterat".
            if (!admin)
            {
                // Resets the checkbox to the stored value so a non-admin view shows the saved
                // acceptance.
                TermsCheck.IsChecked = UserSettings.AcceptTerms;
                // IsHitTestVisible false blocks mouse clicks while the checkbox still looks
                // enabled.
                TermsCheck.IsHitTestVisible = false;
                LegalCheck.IsHitTestVisible = false;
            }
        }

        /// <summary>
        /// Wraps text in the stored JSON shape; for example, Item("Hej") gives { "Type": "String",
        /// "Value": "Hej" }. Serialize handles the escaping of quotes and control characters.
        /// </summary>
        private static string Item(string s) => "{ \"Type\": \"String\", \"Value\": " + JsonSerializer.Serialize(s) + " }";
        private static string? ItemText(string? json)
        {
            // Blank, malformed or Value-less JSON all display as an empty string, and a non-string
            // Value throws into the catch.
            if (string.IsNullOrWhiteSpace(json)) return "";
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("Value", out var v)) return v.GetString();
                return "";
            }
            catch { return ""; }
        }

        private void Close_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Ordningen spelar roll: SoundEnabled/ExpandedMode skriver Preferences direkt i UserSettings,
            // så de ska räknas bort från Preferences INNAN LegalText/TermsText/AcceptTerms (och ProxyUrl)
            // skrivs med ReloadPreferences() + Preferences = baseline + payload + isUserDefined:true.
            // Gör man i annan ordning skrivs dessa över av det senaste = baseline-värdena (beta.56:s förra bugg).
            UserSettings.SoundEnabled = SoundCheck.IsChecked == true;
            UserSettings.ExpandedMode = ExpandedCheck.IsChecked == true;
            var legal = (LegalText.Text ?? "").Trim();
            var terms = (TermsText.Text ?? "").Trim();
            // The trimmed box text is compared with the text extracted from the stored JSON; only
            // a difference triggers a write.
            if (legal != ItemText(UserSettings.LegalText))
            {
                // A false result shows a warning and returns. Changes saved earlier stay saved,
                // later fields are not written, and the dialog remains open.
                if (!await UserSettings.SetLegalTextVerifiedAsync(Item(legal)))
                {
                    MessageBox.Show("Kunde inte spara Legal Notice — baseline-filen kunde inte skrivas.",
                        "Inställningar", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            if (terms != ItemText(UserSettings.TermsText))
            {
                if (!await UserSettings.SetTermsTextVerifiedAsync(Item(terms)))
                {
                    MessageBox.Show("Kunde inte spara Terms of Use — baseline-filen kunde inte skrivas.",
                        "Inställningar", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            // Written only after both texts were saved or left unchanged.
            UserSettings.AcceptTerms = TermsCheck.IsChecked == true;
            var proxyUrl = (ProxyUrlText.Text ?? "").Trim();
            // A null stored value compares as an empty string, so an empty box over an unset value
            // writes nothing.
            if (proxyUrl != (UserSettings.ProxyUrl ?? ""))
            {
                if (!await UserSettings.SetProxyUrlVerifiedAsync(proxyUrl))
                {
                    MessageBox.Show("Kunde inte spara HTTP-proxy — baseline-filen kunde inte skrivas.",
                        "Inställningar", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            var proxyKey = (ProxyKeyText.Text ?? "").Trim();
            if (proxyKey != (UserSettings.ProxyKey ?? ""))
            {
                if (!await UserSettings.SetProxyKeyVerifiedAsync(proxyKey))
                {
                    MessageBox.Show("Kunde inte spara Proxy-nyckel — baseline-filen kunde inte skrivas.",
                        "Inställningar", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            var gmailUser = (SmtpGmailUserText.Text ?? "").Trim();
            var gmailPass = (SmtpGmailPassText.Text ?? "").Trim();
            var genUser = (SmtpGeneralUserText.Text ?? "").Trim();
            var genPass = (SmtpGeneralPassText.Text ?? "").Trim();
            var anomTo = (SmtpAnomalyToText.Text ?? "").Trim();
            // Each SMTP value follows the same pattern: written only if changed, and a failure
            // stops the save.
            if (gmailUser != (UserSettings.SmtpGmailUser ?? ""))
            {
                if (!await UserSettings.SetSmtpGmailUserVerifiedAsync(gmailUser))
                {
                    MessageBox.Show("Kunde inte spara SMTP-Gmail User — baseline-filen kunde inte skrivas.",
                        "Inställningar", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            if (gmailPass != (UserSettings.SmtpGmailPass ?? ""))
            {
                if (!await UserSettings.SetSmtpGmailPassVerifiedAsync(gmailPass))
                {
                    MessageBox.Show("Kunde inte spara SMTP-Gmail Pass — baseline-filen kunde inte skrivas.",
                        "Inställningar", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            if (genUser != (UserSettings.SmtpGeneralUser ?? ""))
            {
                if (!await UserSettings.SetSmtpGeneralUserVerifiedAsync(genUser))
                {
                    MessageBox.Show("Kunde inte spara SMTP-General User — baseline-filen kunde inte skrivas.",
                        "Inställningar", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            if (genPass != (UserSettings.SmtpGeneralPass ?? ""))
            {
                if (!await UserSettings.SetSmtpGeneralPassVerifiedAsync(genPass))
                {
                    MessageBox.Show("Kunde inte spara SMTP-General Pass — baseline-filen kunde inte skrivas.",
                        "Inställningar", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            if (anomTo != (UserSettings.SmtpAnomalyTo ?? ""))
            {
                if (!await UserSettings.SetSmtpAnomalyToVerifiedAsync(anomTo))
                {
                    MessageBox.Show("Kunde inte spara Anomali-mottagare — baseline-filen kunde inte skrivas.",
                        "Inställningar", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            // Allt klart — stäng först, ACK i bakgrunden (redan sant behind den blockerade dialogen).
            DialogResult = true;
            Close();
            // Reached only when every changed field was saved; it runs after Close has been
            // called.
            AdminStateClient.PushAck();
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            var ok = MessageBox.Show("Logga ut? Installerade sekreterare låses tills du loggar in igen.", "Logga ut",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            // Cancelling leaves the session untouched.
            if (ok != MessageBoxResult.OK) return;
            SessionStore.Clear();
            // Logout also returns true, the same result as a successful save.
            DialogResult = true;
            Close();
        }
    }
}
