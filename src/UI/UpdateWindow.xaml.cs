using System.Windows;
using TelephoneSip.Core;

namespace TelephoneSip.UI;

/// <summary>
/// Propose une nouvelle version : « Installer » lance l'installation fournie par l'appelant
/// (téléchargement avec progression), « Plus tard » ferme la fenêtre.
/// </summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateInfo _update;
    private readonly Func<UpdateInfo, IProgress<double>, Task> _install;

    public UpdateWindow(UpdateInfo update, string currentVersion, Func<UpdateInfo, IProgress<double>, Task> install)
    {
        InitializeComponent();
        _update = update;
        _install = install;
        NewVersionText.Text = update.VersionText;
        CurrentVersionText.Text = currentVersion;
    }

    /// <summary>Vrai dès que l'installation est en cours ; redevient faux si elle échoue.</summary>
    public bool InstallStarted { get; private set; }

    private async void OnInstallClick(object sender, RoutedEventArgs e)
    {
        InstallStarted = true;
        InstallButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        DownloadProgress.Value = 0;
        DownloadProgress.Visibility = Visibility.Visible;
        try
        {
            // Progress<T> reports back on this (UI) thread.
            await _install(_update, new Progress<double>(value => DownloadProgress.Value = value));
        }
        catch (Exception ex)
        {
            // async void: anything left uncaught here would reach the dispatcher.
            InstallStarted = false;
            DownloadProgress.Visibility = Visibility.Collapsed;
            ErrorText.Text = "L'installation n'a pas pu se faire : " + ex.Message;
            ErrorText.Visibility = Visibility.Visible;
            InstallButton.IsEnabled = true;
            LaterButton.IsEnabled = true;
        }
    }

    private void OnLaterClick(object sender, RoutedEventArgs e) => Close();
}
