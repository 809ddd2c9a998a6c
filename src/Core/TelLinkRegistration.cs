using Microsoft.Win32;

namespace TelephoneSip.Core;

/// <summary>Déclare AlloDesk comme programme des liens <c>tel:</c> pour l'utilisateur courant.</summary>
public static class TelLinkRegistration
{
    public static void Apply()
    {
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("Chemin du programme inconnu.");
        using var scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\tel");
        scheme.SetValue("", "URL:tel");
        scheme.SetValue("URL Protocol", "");
        using var command = scheme.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{executable}\" \"%1\"");
    }
}
