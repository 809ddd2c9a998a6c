using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace TelephoneSip.Logging;

/// <summary>
/// Journal vers fichier : un fichier par jour, limité aux derniers jours, et
/// expurgation des mots de passe avant écriture.
/// </summary>
/// <remarks>
/// Thread safe : un verrou simple suffit, les appels restent de faible
/// fréquence et l'écriture directe sur un disque local est rapide.
/// </remarks>
public sealed class FileLog : IDisposable
{
    /// <summary>Nombre de fichiers conservés (un par jour).</summary>
    private const int RetainedFiles = 14;

    private const string FilePrefix = "telephone-sip-";

    /// <summary>
    /// Digest responses are masked even with no secrets set, since this covers the Authorization
    /// headers that SIP tracing writes.
    /// </summary>
    private static readonly Regex DigestResponse = new("response=\"[^\"]*\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly string _directory;
    private readonly object _lock = new();

    private StreamWriter? _writer;
    private DateTime _writerDate;

    /// <summary>Niveau minimal écrit par le code applicatif (pas par la lib SIP).</summary>
    public LogLevel MinimumLevel { get; set; } = LogLevel.Information;

    /// <summary>Niveau minimal écrit pour les messages émis par la lib SIP.</summary>
    public LogLevel LibraryMinimumLevel { get; set; } = LogLevel.Warning;

    /// <summary>
    /// Replaced as a whole array, so Sanitize reads a consistent set without taking the lock.
    /// </summary>
    private volatile string[] _secrets = Array.Empty<string>();

    public FileLog(string directory)
    {
        _directory = directory;
        Directory.CreateDirectory(directory);
        PurgeOldFiles();
    }

    /// <summary>
    /// Valeurs à expurger des messages écrits (mots de passe et identifiants
    /// d'inscription notamment).
    /// </summary>
    public void SetSecrets(params string?[] secrets)
    {
        // Values shorter than 3 characters are ignored, since masking them would blur common text
        // all through the log.
        _secrets = secrets.Where(s => !string.IsNullOrEmpty(s) && s!.Length >= 3).Select(s => s!).Distinct().ToArray();
    }

    public void Debug(string category, string message) => Write(LogLevel.Debug, category, message);
    public void Info(string category, string message) => Write(LogLevel.Information, category, message);
    public void Warn(string category, string message, Exception? exception = null) => Write(LogLevel.Warning, category, message, exception);
    public void Error(string category, string message, Exception? exception = null) => Write(LogLevel.Error, category, message, exception);

    public void Write(LogLevel level, string category, string message, Exception? exception = null)
    {
        if (level < MinimumLevel)
        {
            return;
        }

        WriteRaw(level, category, message, exception);
    }

    internal void WriteRaw(LogLevel level, string category, string message, Exception? exception)
    {
        var full = exception == null ? message : message + Environment.NewLine + exception;
        // The timestamp and sanitizing happen outside the lock, so lines can reach the file
        // slightly out of order.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Label(level)}] {category}: {Sanitize(full)}";

        lock (_lock)
        {
            try
            {
                EnsureWriter();
                // AutoFlush writes each line right away, so it survives a crash.
                _writer!.WriteLine(line);
            }
            catch
            {
                // Le journal ne doit jamais faire tomber l'application.
            }
        }
    }

    /// <summary>Supprime tous les journaux conservés. Renvoie le nombre de fichiers effacés.</summary>
    public int Clear()
    {
        lock (_lock)
        {
            var count = 0;
            try
            {
                _writer?.Dispose();
            }
            catch
            {
            }
            // The next write opens today's file again through EnsureWriter.
            _writer = null;

            try
            {
                foreach (var file in new DirectoryInfo(_directory).GetFiles(FilePrefix + "*.log"))
                {
                    try
                    {
                        file.Delete();
                        count++;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return count;
        }
    }

    /// <summary>Retire mots de passe et « responses » Digest du message.</summary>
    public string Sanitize(string text)
    {
        text = DigestResponse.Replace(text, "response=\"***\"");
        foreach (var secret in _secrets)
        {
            text = text.Replace(secret, "***");
        }

        return text;
    }

    private static string Label(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Information => "INF",
        LogLevel.Warning => "AVT",
        LogLevel.Error => "ERR",
        LogLevel.Critical => "CRT",
        _ => "---",
    };

    private void EnsureWriter()
    {
        var today = DateTime.Today;
        // Changing the day opens a new file, even in a long-running session.
        if (_writer != null && _writerDate == today)
        {
            return;
        }

        _writer?.Dispose();
        var path = Path.Combine(_directory, FilePrefix + today.ToString("yyyyMMdd") + ".log");
        // ReadWrite sharing lets the log be read, or a second instance append to it, while it is
        // open.
        var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        _writerDate = today;
    }

    private void PurgeOldFiles()
    {
        try
        {
            var files = new DirectoryInfo(_directory).GetFiles(FilePrefix + "*.log");
            // yyyyMMdd names sort by date, so the newest 14 are kept. Old files are only purged at
            // start-up.
            foreach (var file in files.OrderByDescending(f => f.Name).Skip(RetainedFiles))
            {
                file.Delete();
            }
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}

/// <summary>
/// Fournit les ILogger réclamés par SIPSorcery, branchés sur le FileLog.
/// </summary>
public sealed class FileLogLoggerFactory : ILoggerFactory
{
    private readonly FileLog _log;

    public FileLogLoggerFactory(FileLog log)
    {
        _log = log;
    }

    public ILogger CreateLogger(string categoryName) => new FileLogLogger(_log, categoryName);

    public void AddProvider(ILoggerProvider provider)
    {
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// Logger de la bibliothèque SIP : filtré par <see cref="FileLog.LibraryMinimumLevel"/>
/// et taggé pour distinguer le trafic de l'application.
/// </summary>
internal sealed class FileLogLogger : ILogger
{
    private readonly FileLog _log;
    private readonly string _category;

    public FileLogLogger(FileLog log, string categoryName)
    {
        _log = log;
        var dot = categoryName.LastIndexOf('.');
        // Keeps the last part of the category: "SIPSorcery.SIP.SIPTransport" becomes
        // "lib/SIPTransport".
        _category = "lib/" + ((dot >= 0 && dot < categoryName.Length - 1) ? categoryName.Substring(dot + 1) : categoryName);
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= _log.LibraryMinimumLevel;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }

        // WriteRaw skips the MinimumLevel check, so library messages follow only
        // LibraryMinimumLevel.
        _log.WriteRaw(logLevel, _category, formatter(state, exception), exception);
    }
}
