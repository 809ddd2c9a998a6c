using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;

namespace TelephoneSip.UI;

/// <summary>
/// Fenêtre « À propos » : ce qu'est AlloDESK, la version installée, la date de
/// compilation, et le bouton pour vérifier s'il existe une version plus récente
/// (la vérification, elle, est fournie par l'appelant).
/// </summary>
public partial class AboutWindow : Window
{
    private readonly Func<Task<string>>? _checkForUpdate;

    /// <summary>
    /// <paramref name="checkForUpdate"/> produit le texte à afficher après la
    /// vérification ; sans lui, le bouton « Vérifier les mises à jour » reste masqué.
    /// </summary>
    public AboutWindow(Func<Task<string>>? checkForUpdate = null)
    {
        InitializeComponent();
        _checkForUpdate = checkForUpdate;
        CheckUpdateButton.Visibility = checkForUpdate == null
            ? Visibility.Collapsed
            : Visibility.Visible;

        // Version and build date come from this assembly's own attributes, so they describe the
        // running binary; either missing or blank shows "inconnue".
        var assembly = typeof(AboutWindow).Assembly;
        VersionText.Text = assembly.GetName().Version?.ToString(3) ?? "inconnue";
        var buildDate = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
        DateText.Text = string.IsNullOrWhiteSpace(buildDate) ? "inconnue" : buildDate;
        var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
        CopyrightText.Text = string.IsNullOrWhiteSpace(copyright) ? "© ZalleNex" : copyright;
    }

    /// <summary>Ouvre le lien (page de publication) dans le navigateur par défaut.</summary>
    private void OnLinkNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute is required so the URI opens in the default browser rather than
            // being run as a program.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
        }

        // Marking the event handled stops the Hyperlink from trying to navigate inside the window,
        // whether or not the browser started.
        e.Handled = true;
    }

    /// <summary>Lance la vérification fournie par l'appelant et en affiche le résultat.</summary>
    private async void OnCheckUpdateClick(object sender, RoutedEventArgs e)
    {
        if (_checkForUpdate == null) return;
        // The button stays disabled while a check runs, so repeated clicks cannot start
        // overlapping checks.
        CheckUpdateButton.IsEnabled = false;
        UpdateResultText.Text = "Recherche en cours…";
        UpdateResultText.Visibility = Visibility.Visible;
        try
        {
            UpdateResultText.Text = await _checkForUpdate();
        }
        catch (Exception ex)
        {
            // Any failure of the supplied check is shown in the window; as an async void handler,
            // letting it escape would reach the dispatcher unhandled.
            UpdateResultText.Text = "Recherche impossible : " + ex.Message;
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>Levé quand l'utilisateur demande les notes de version.</summary>
    public event Action? ReleaseNotesRequested;

    /// <summary>Ferme la fenêtre puis demande l'affichage des notes de version.</summary>
    private void OnReleaseNotesClick(object sender, RoutedEventArgs e)
    {
        // The window closes before the event fires, so a handler that opens the notes is not left
        // behind this dialog.
        Close();
        ReleaseNotesRequested?.Invoke();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
