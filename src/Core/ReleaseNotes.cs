using System.IO;

namespace TelephoneSip.Core;

/// <summary>
/// Notes de version affichées dans l'aide (« Source et nouveautés »), lues dans le fichier
/// livré à côté du programme.
/// </summary>
public static class ReleaseNotes
{
    public const string FileName = "notes-de-version.txt";

    /// <summary>Une entrée par version, la plus récente d'abord ; vide si le fichier manque.</summary>
    public static List<string> Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, FileName);
        if (!File.Exists(path))
        {
            return new List<string>();
        }

        // Entries are separated by a blank line; the lines of one entry stay together.
        return File.ReadAllText(path).ReplaceLineEndings("\n")
            .Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
    }
}
