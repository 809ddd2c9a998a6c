using Microsoft.Data.Sqlite;
using TelephoneSip.Logging;

namespace TelephoneSip.Data;

/// <summary>
/// Base SQLite locale. SQLite ne lit que <c>user_version</c> ; les migrations
/// sont appliquées en ordre croissant et ne sont jamais renumérotées.
/// </summary>
public sealed class Database
{
    /// <summary>Version cible = nombre d'éléments du tableau.</summary>
    private static readonly string[] Migrations =
    [
        """
              CREATE TABLE calls (
                id               INTEGER PRIMARY KEY AUTOINCREMENT,
                sip_call_id      TEXT,
                caller_number    TEXT    NOT NULL,
                caller_name      TEXT,
                call_date        TEXT    NOT NULL,
                started_at       TEXT    NOT NULL,
                answered_at      TEXT,
                ended_at         TEXT,
                duration_seconds INTEGER NOT NULL DEFAULT 0,
                call_type        TEXT    NOT NULL DEFAULT 'entrant',
                status           TEXT    NOT NULL DEFAULT 'en_cours'
              );
              CREATE INDEX ix_calls_call_date ON calls (call_date);
              """,
        """
              ALTER TABLE calls ADD COLUMN notes TEXT;
              CREATE TABLE contacts (
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                name       TEXT NOT NULL,
                number     TEXT NOT NULL,
                number_key TEXT NOT NULL
              );
              CREATE INDEX ix_contacts_number_key ON contacts (number_key);
              """,
        """
              ALTER TABLE contacts ADD COLUMN favorite INTEGER NOT NULL DEFAULT 0;
              """,
        """
              ALTER TABLE calls ADD COLUMN called_number TEXT;
              """,
    ];

    private readonly string _connectionString;
    private readonly FileLog _log;

    public Database(string path, FileLog log)
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
        }.ToString();
        _log = log;
    }

    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    public void Initialize()
    {
        using var connection = Open();
        long current;
        using (var get = connection.CreateCommand())
        {
            get.CommandText = "PRAGMA user_version;";
            // A newly created SQLite file reports 0, so the loop starts at the first migration.
            current = Convert.ToInt64(get.ExecuteScalar() ?? 0L);
        }

        // If the file already reports a version equal to or above the array length, no migration
        // runs.
        for (var version = current + 1; version <= Migrations.Length; version++)
        {
            using var transaction = connection.BeginTransaction();
            using (var run = connection.CreateCommand())
            {
                run.Transaction = transaction;
                run.CommandText = Migrations[version - 1] + " PRAGMA user_version = " + version + ";";
                run.ExecuteNonQuery();
            }

            transaction.Commit();
            // One log line is written for each version applied, and only after its commit
            // succeeds.
            _log.Info("Base", "Schéma SQLite migré en version " + version + ".");
        }
    }
}
