using System.IO;
using System.Text.Json;
using TelephoneSip.Logging;

namespace TelephoneSip.Configuration;

/// <summary>Lecture et écriture des paramètres dans un fichier JSON.</summary>
public sealed class SettingsStore
{
    private const string Category = "Paramètres";
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _path;
    private readonly FileLog _log;

    public SettingsStore(string path, FileLog log)
    {
        _path = path;
        _log = log;
    }

    /// <summary>Les paramètres enregistrés ; les valeurs par défaut si le fichier manque ou est illisible.</summary>
    public AppSettings Load()
    {
        if (!File.Exists(_path))
        {
            _log.Info(Category, "Aucun fichier de paramètres : valeurs par défaut.");
            return new AppSettings();
        }

        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Options) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            _log.Warn(Category, "Fichier de paramètres illisible : valeurs par défaut.", ex);
            return new AppSettings();
        }
    }

    /// <summary>Enregistre les paramètres ; une erreur d'écriture remonte à l'appelant.</summary>
    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, Options));
    }
}
