/*
 * Lets the user edit a copy of the application settings in a categorised dialog, and returns it
 * through Result only after validation. The constructor copies each setting into its control,
 * opens the SIP line tab when the settings are incomplete, and fills the device lists. OnSaveClick
 * checks the fields, switching to the faulty tab on error, then clones the original settings and
 * overwrites them from the controls. The microphone and speaker tests share one AudioTester, which
 * is disposed when the window closes. Clearing history or logs and the ringtone test are passed to
 * subscribers through events.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TelephoneSip.Audio;
using TelephoneSip.Configuration;
using TelephoneSip.Core;

namespace TelephoneSip.UI
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Kept to be cloned on save, so settings this window does not edit keep their values, and
        /// to know whether a password is already stored.
        /// </summary>
        private readonly AppSettings _original;
        /// <summary>
        /// Shared by both audio tests, so a running microphone test is stopped by the same
        /// instance.
        /// </summary>
        private readonly AudioTester _audioTester = new AudioTester();

        public SettingsWindow(AppSettings current)
        {
            InitializeComponent();
            _original = current;

            UserBox.Text = current.SipUser;
            ServerBox.Text = current.SipServer;
            PortBox.Text = current.SipPort.ToString();
            // Index 2 is TLS, 1 is TCP and 0 is UDP, the same order OnSaveClick uses. TLS wins
            // when it is set, and a UseTcp value other than false selects TCP.
            TransportBox.SelectedIndex = current.UseTls ? 2 : (current.UseTcp !=
                false ? 1 : 0);
            AuthUserBox.Text = current.SipAuthUser ?? "";
            ProxyBox.Text = current.OutboundProxy ?? "";
            SrtpBox.IsChecked = current.UseSrtp;
            // Index 1 keeps the plus prefix. Any value other than false selects it.
            PlusBox.SelectedIndex = current.KeepPlusPrefix != false ? 1 : 0;
            // DTMF mode names are compared without regard to case, and any other value, including
            // null, falls back to index 0 (RtpEvent on save).
            DtmfBox.SelectedIndex = string.Equals(current.DtmfMode, "SipInfo",
                StringComparison.OrdinalIgnoreCase) ? 1 :
                string.Equals(current.DtmfMode, "Inband",
                    StringComparison.OrdinalIgnoreCase) ? 2 : 0;
            DisplayNameBox.Text = current.CallerDisplayName ?? "";
            PresentedNumberBox.Text = current.PresentedNumber ?? "";
            StartupBox.IsChecked = current.StartWithWindows;
            VerboseBox.IsChecked = current.VerboseSipLog;
            ShortcutsBox.IsChecked = current.GlobalShortcuts;
            DeclineBox.IsChecked = current.DeclineOnReject;
            // The stored password is never shown. The hint only says that one exists, so the
            // password box may be left empty.
            PasswordHint.Visibility = string.IsNullOrEmpty(current.ProtectedPassword)
                ? Visibility.Collapsed : Visibility.Visible;
            // Réglages incomplets : on ouvre directement l'onglet de la ligne SIP.
            if (!current.IsComplete)
            {
                // This runs after InitializeComponent, so the panels already exist and
                // OnCategoryChanged does not skip the change.
                CategoryList.SelectedIndex = 1;
            }
            VolumeSlider.Value = current.OutputVolume;
            VolumeText.Text = current.OutputVolume + " %";
            // The level is reported off the UI thread, so the bar is updated through the
            // Dispatcher. A level of 0.42 shows as 42 on the bar.
            _audioTester.LevelChanged += level => Dispatcher.BeginInvoke(new Action(() =>
                MicLevelBar.Value = level * 100));
            // Disposing the tester on close also ends a microphone test that is still running.
            Closed += (_, _) => _audioTester.Dispose();

            FillDevices(InputBox, AudioDevices.GetInputs(), current.AudioInputDevice);
            FillDevices(OutputBox, AudioDevices.GetOutputs(), current.AudioOutputDevice);
        }

        /// <summary>Appelé pour effacer l'historique quand l'utilisateur clique sur le bouton correspondant.</summary>
        public event Func<Window, string> ClearHistoryRequested;

        /// <summary>Appelé pour effacer les messages de diagnostic.</summary>
        public event Func<Window, string> ClearLogsRequested;

        /// <summary>Appelé pour faire entendre la sonnerie.</summary>
        public event Action TestRingtoneRequested;

        /// <summary>Renseigné après validation.</summary>
        public AppSettings Result { get; private set; }

        /// <summary>
        /// Selects the saved device by name, ignoring case, and skips entries whose Index is -1.
        /// When nothing matches, or the saved name is null, it falls back to the first entry, so
        /// the list must not be empty.
        /// </summary>
        private static void FillDevices(System.Windows.Controls.ComboBox box,
            System.Collections.Generic.List<AudioDevice> devices, string savedName)
        {
            box.ItemsSource = devices;
            var match = devices.FirstOrDefault(d =>
                d.Index != -1 && string.Equals(d.Name, savedName,
                    StringComparison.OrdinalIgnoreCase));
            box.SelectedItem = match ?? devices[0];
        }

        /// <summary>
        /// Entries with Index -1 are stored as null, the same as having no selection.
        /// </summary>
        private static string DeviceName(System.Windows.Controls.ComboBox box)
        {
            var device = box.SelectedItem as AudioDevice;
            return device == null || device.Index == -1 ? null : device.Name;
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            var user = UserBox.Text.Trim();
            var server = ServerBox.Text.Trim();
            var password = PasswordInput.Password;
            if (user.Length == 0)
            {
                ShowError("Indiquez l'identifiant (numéro) de la ligne SIP.", 1);
                return;
            }
            // A server value with a space or slash, such as "sip:host" followed by a path, is
            // refused. The server must be a bare host.
            if (server.Length == 0 || server.Contains(" ") || server.Contains("/"))
            {
                ShowError("Indiquez le serveur SIP, par exemple sip.operateur.fr " +
                    "(sans « sip: » ni port).", 1);
                return;
            }
            int port;
            // TryParse fails on empty or non-numeric text. Numbers outside 1–65535 are also
            // refused.
            if (!int.TryParse(PortBox.Text.Trim(), out port) || port < 1 || port > 65535)
            {
                ShowError("Le port doit être un nombre entre 1 et 65535 (5060 en général).", 1);
                return;
            }
            // An empty password field is accepted only when a protected password is already
            // stored. It then stays unchanged through the clone.
            if (password.Length == 0 && string.IsNullOrEmpty(_original.ProtectedPassword))
            {
                ShowError("Indiquez le mot de passe de la ligne SIP.", 1);
                return;
            }

            // Le nom affiché part dans l'en-tête SIP From entre guillemets : ces trois
            // caractères-là y auraient les mains trop libres.
            var displayName = DisplayNameBox.Text.Trim();
            var presentedNumber = PresentedNumberBox.Text.Trim();
            if (displayName.Contains("\"") || displayName.Contains("<") || displayName.Contains(">"))
            {
                ShowError("Le nom affiché ne peut pas contenir de guillemets ni les " +
                    "caractères < et >.", 2);
                return;
            }
            // ToDialString returning null marks the number as invalid. An empty field skips the
            // check and clears the presented number.
            if (presentedNumber.Length > 0 && PhoneNumberFormatter.ToDialString(presentedNumber, out _) == null)
            {
                ShowError("Le numéro présenté doit être au format international, par exemple +33972123456, ou laissé vide.", 2);
                return;
            }

            // Each validation has passed at this point. Empty optional fields are stored as null
            // rather than "".
            var settings = _original.Clone();
            settings.CallerDisplayName = displayName.Length == 0 ? null : displayName;
            settings.PresentedNumber = presentedNumber.Length == 0 ? null : presentedNumber;
            settings.SipUser = user;
            settings.SipServer = server;
            settings.SipPort = port;
            settings.Transport = TransportBox.SelectedIndex == 2 ? "TLS" :
                TransportBox.SelectedIndex == 1 ? "TCP" : "UDP";
            var authUser = AuthUserBox.Text.Trim();
            var proxy = ProxyBox.Text.Trim();
            settings.SipAuthUser = authUser.Length == 0 ? null : authUser;
            settings.OutboundProxy = proxy.Length == 0 ? null : proxy;
            settings.UseSrtp = SrtpBox.IsChecked ?? false;
            settings.KeepPlusPrefix = PlusBox.SelectedIndex == 1;
            settings.DtmfMode = DtmfBox.SelectedIndex == 1 ? "SipInfo" :
                DtmfBox.SelectedIndex == 2 ? "Inband" : "RtpEvent";
            settings.AudioInputDevice = DeviceName(InputBox);
            settings.AudioOutputDevice = DeviceName(OutputBox);
            settings.StartWithWindows = StartupBox.IsChecked ?? false;
            settings.VerboseSipLog = VerboseBox.IsChecked ?? false;
            settings.GlobalShortcuts = ShortcutsBox.IsChecked ?? false;
            settings.DeclineOnReject = DeclineBox.IsChecked ?? false;
            // The slider value is rounded, so 67.6 is stored as 68.
            settings.OutputVolume = (int)Math.Round(VolumeSlider.Value);
            // Only a newly typed password replaces the stored one, and it is protected before
            // being kept.
            if (password.Length > 0)
            {
                settings.ProtectedPassword = SecretProtector.Protect(password);
            }
            Result = settings;
            // Setting DialogResult closes the dialog. Callers read Result only when ShowDialog
            // returned true.
            DialogResult = true;
        }

        private void OnTestRingtoneClick(object sender, RoutedEventArgs e)
        {
            TestRingtoneRequested?.Invoke();
        }

        /// <summary>
        /// Returns -1 when nothing is selected, and otherwise the device's Index, which may itself
        /// be -1.
        /// </summary>
        private static int SelectedIndex(System.Windows.Controls.ComboBox box)
        {
            var device = box.SelectedItem as AudioDevice;
            return device == null ? -1 : device.Index;
        }

        /// <summary>
        /// The same button starts and stops the test, depending on whether the tester is currently
        /// capturing.
        /// </summary>
        private async void OnTestMicClick(object sender, RoutedEventArgs e)
        {
            AudioTestText.Visibility = Visibility.Collapsed;
            try
            {
                if (_audioTester.IsMicrophoneRunning)
                {
                    await _audioTester.StopMicrophoneAsync();
                    MicTestButton.Content = "Tester le micro";
                    MicLevelBar.Value = 0;
                }
                else
                {
                    await _audioTester.StartMicrophoneAsync(SelectedIndex(InputBox));
                    MicTestButton.Content = "Arrêter le test";
                }
            }
            catch (Exception ex)
            {
                // Nommer le vrai problème est l'idée : « aucun micro » alors que c'est un
                // droit refusé par Windows, ça fait chercher l'appareil pour rien.
                MicTestButton.Content = "Tester le micro";
                ShowAudioTestError("Le micro n'a pas pu être ouvert : " + ex.Message);
            }
        }

        /// <summary>
        /// The button stays disabled until the tone finishes or fails, so plays cannot overlap.
        /// </summary>
        private async void OnTestSpeakerClick(object sender, RoutedEventArgs e)
        {
            AudioTestText.Visibility = Visibility.Collapsed;
            SpeakerTestButton.IsEnabled = false;
            try
            {
                var output = SelectedIndex(OutputBox);
                // The output device gets the slider volume before the tone plays, so the test is
                // heard at the level about to be saved.
                AudioDevices.SetOutputVolume(output, (int)Math.Round(VolumeSlider.Value));
                await _audioTester.PlayTestToneAsync(output);
            }
            catch (Exception ex)
            {
                ShowAudioTestError("Le haut-parleur n'a pas pu être testé : " + ex.Message);
            }
            finally
            {
                SpeakerTestButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Also raised during InitializeComponent, before VolumeText exists, hence the null check.
        /// </summary>
        private void OnVolumeSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (VolumeText != null)
            {
                VolumeText.Text = (int)Math.Round(e.NewValue) + " %";
            }
        }

        private void ShowAudioTestError(string message)
        {
            AudioTestText.Text = message;
            AudioTestText.Visibility = Visibility.Visible;
        }

        private void OnClearHistoryClick(object sender, RoutedEventArgs e)
        {
            // With no subscriber, or a subscriber that returns null, nothing is shown.
            ShowDataInfo(ClearHistoryRequested?.Invoke(this));
        }

        private void OnClearLogsClick(object sender, RoutedEventArgs e)
        {
            ShowDataInfo(ClearLogsRequested?.Invoke(this));
        }

        /// <summary>
        /// A null message leaves the info text as it was.
        /// </summary>
        private void ShowDataInfo(string message)
        {
            if (message != null)
            {
                DataInfoText.Text = message;
                DataInfoText.Visibility = Visibility.Visible;
            }
        }

        private void OnCategoryChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged s'annonce aussi pendant InitializeComponent, avant
            // que les panneaux soient créés.
            if (Panel5 == null || e.OriginalSource != CategoryList)
            {
                return;
            }
            ShowCategory(CategoryList.SelectedIndex);
        }

        /// <summary>
        /// The array order fixes tab numbering: index 1 is the SIP line and 2 holds the display
        /// name and presented number. An index outside 0–5 hides all of them.
        /// </summary>
        private void ShowCategory(int index)
        {
            var panels = new[] { Panel0, Panel1, Panel2, Panel3, Panel4, Panel5 };
            for (var i = 0; i < panels.Length; i++)
            {
                panels[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void ShowError(string message, int category)
        {
            // Changing SelectedIndex may already show the panel through OnCategoryChanged. The
            // direct call keeps the right panel visible either way.
            CategoryList.SelectedIndex = category;
            ShowCategory(category);
            ShowError(message);
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
