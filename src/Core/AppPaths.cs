namespace TelephoneSip.Core;

/// <summary>Emplacements des fichiers de l'application dans le profil utilisateur.</summary>
public static class AppPaths
{
    /// <remarks>
    /// Sous-dossier du <c>LocalApplicationData</c> de l'utilisateur en cours : il
    /// contient les paramètres, l'historique et les journaux.
    /// </remarks>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TelephoneSip");

    /// <summary>
    /// Every file path is derived from DataDirectory, which is computed once per process.
    /// </summary>
    public static string SettingsFile => Path.Combine(DataDirectory, "parametres.json");
    public static string DatabaseFile => Path.Combine(DataDirectory, "historique.db");

    /// <summary>Fichier contenant un numéro en attente de composition.</summary>
    public static string PendingDialFile => Path.Combine(DataDirectory, "numero-a-composer.txt");
    public static string LogsDirectory => Path.Combine(DataDirectory, "logs");

    public static void EnsureCreated()
    {
        // CreateDirectory does nothing when the folder already exists and creates missing parents,
        // so calling this repeatedly is harmless.
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogsDirectory);
    }
}
