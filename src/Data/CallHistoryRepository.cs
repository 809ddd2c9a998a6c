using System.Globalization;
using Microsoft.Data.Sqlite;

namespace TelephoneSip.Data;

/// <summary>Accès à la table des journaux d'appels.</summary>
public sealed class CallHistoryRepository
{
    /// <summary>
    /// Every method opens its own connection and disposes it before returning, so no connection is
    /// shared between calls.
    /// </summary>
    private readonly Database _database;

    public CallHistoryRepository(Database database)
    {
        _database = database;
    }

    /// <summary>Enregistre un appel entrant au moment où il sonne ; retourne son identifiant.</summary>
    public long InsertIncoming(string? sipCallId, string callerNumber, string? callerName,
        string? calledNumber, DateTimeOffset startedAt)
    {
        // Only incoming calls carry a SIP call id, an announced caller name and the line that was
        // called.
        return Insert(sipCallId, callerNumber, callerName, calledNumber, startedAt, CallRecord.TypeIncoming);
    }

    /// <summary>Enregistre un appel au moment où il est lancé ; retourne son identifiant.</summary>
    public long InsertOutgoing(string dialedNumber, DateTimeOffset startedAt)
    {
        // The dialed number goes into caller_number, which is NOT NULL and is the number the list
        // shows, so an outgoing row reads like an incoming one.
        return Insert(null, dialedNumber, null, null, startedAt, CallRecord.TypeOutgoing);
    }

    /// <summary>
    /// Every new row starts "en_cours" with no end time. It stays that way until Close or
    /// CloseDanglingRecords runs, and DeleteAll never removes it before then.
    /// </summary>
    private long Insert(string? sipCallId, string number, string? callerName,
        string? calledNumber, DateTimeOffset startedAt, string callType)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // The insert and last_insert_rowid() run on the same connection in one command, so the id
        // returned is the id of this row.
        command.CommandText =
            """
                  INSERT INTO calls (sip_call_id, caller_number, caller_name, called_number, call_date, started_at, call_type, status)
                  VALUES ($sipCallId, $number, $name, $called, $date, $startedAt, $type, $status);
                  SELECT last_insert_rowid();
                  """;
        command.Parameters.AddWithValue("$sipCallId", (object?)sipCallId ?? DBNull.Value);
        command.Parameters.AddWithValue("$number", number);
        command.Parameters.AddWithValue("$name", (object?)callerName ?? DBNull.Value);
        command.Parameters.AddWithValue("$called", (object?)calledNumber ?? DBNull.Value);
        // call_date is the local calendar day of the start. A call at 23:30 UTC on a machine at
        // UTC+2 is filed under the next day.
        command.Parameters.AddWithValue("$date", startedAt.LocalDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The round-trip "o" format keeps the UTC offset, so FromText rebuilds the same instant.
        command.Parameters.AddWithValue("$startedAt", ToText(startedAt));
        command.Parameters.AddWithValue("$type", callType);
        command.Parameters.AddWithValue("$status", CallRecord.StatusInProgress);
        // The INSERT returns no rows, so the scalar is the SELECT's rowid. The result is 0 only if
        // nothing comes back.
        return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
    }

    /// <summary>Enregistre l'heure de décroché sur un appel déjà créé.</summary>
    public void MarkAnswered(long id, DateTimeOffset answeredAt)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // An unknown id matches no row and is ignored without error.
        command.CommandText = "UPDATE calls SET answered_at = $answeredAt WHERE id = $id;";
        command.Parameters.AddWithValue("$answeredAt", ToText(answeredAt));
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>Clôture un appel déjà créé avec son issue finale.</summary>
    public void Close(long id, DateTimeOffset endedAt, int durationSeconds, string status)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            "UPDATE calls SET ended_at = $endedAt, duration_seconds = $duration, status = $status WHERE id = $id;";
        command.Parameters.AddWithValue("$endedAt", ToText(endedAt));
        // The duration is stored as given. Nothing here checks it against answered_at and
        // ended_at.
        command.Parameters.AddWithValue("$duration", durationSeconds);
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Ferme les lignes restées "en cours" d'une session précédente (arrêt brutal,
    /// coupure, crash).
    ///
    /// L'issue est décidée par la nature de l'appel, pas par ce qu'on croit
    /// savoir de sa fin :
    ///   - un appel ayant eu un décroché aboutit, quel que soit son moment
    ///     d'interruption ;
    ///   - un appel sortant sans décroché n'a pas abouti (typiquement 404,
    ///     numéro invalide) : "manqué" désignerait mal un appel lancé par
    ///     l'utilisateur ;
    ///   - un appel entrant sans décroché a bien sonné sans être pris : manqué.
    ///
    /// La fin retenue suit la même logique : à défaut de fin connue, l'heure
    /// du décroché signale un appel effectivement passé et borne sa durée ;
    /// sinon c'est l'échec enregistré au démarrage qui sert de repère.
    /// </summary>
    public int CloseDanglingRecords()
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // Any row without ended_at is closed, including a call of the current session that is
        // still live if this runs during it. duration_seconds is left at its stored value, which
        // is 0 for a row that was never closed.
        command.CommandText =
            """
                     UPDATE calls
                     SET ended_at = COALESCE(answered_at, started_at),
                         status   = CASE WHEN answered_at IS NOT NULL THEN $answered
                                         WHEN call_type = $outgoing THEN $notConnected
                                         ELSE $missed END
                   WHERE ended_at IS NULL;
                  """;
        command.Parameters.AddWithValue("$missed", CallRecord.StatusMissed);
        command.Parameters.AddWithValue("$outgoing", CallRecord.TypeOutgoing);
        command.Parameters.AddWithValue("$notConnected", CallRecord.StatusNotConnected);
        command.Parameters.AddWithValue("$answered", CallRecord.StatusAnswered);
        // Returns the number of rows closed.
        return command.ExecuteNonQuery();
    }

    /// <summary>Enregistre ou retire une note rapide sur un appel.</summary>
    public void UpdateNotes(long id, string? notes)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE calls SET notes = $notes WHERE id = $id;";
        // Blank or whitespace-only notes are stored as NULL, so HasNotes is false. Other notes are
        // trimmed.
        command.Parameters.AddWithValue("$notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : notes.Trim());
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Efface tout l'historique terminé. Un appel encore en cours n'est jamais
    /// pris en compte : il pourrait se terminer juste après et indiquer une issue
    /// inexistante.
    /// </summary>
    public int DeleteAll()
    {
        using var connection = _database.Open();
        int deleted;
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "DELETE FROM calls WHERE status <> $inProgress;";
            command.Parameters.AddWithValue("$inProgress", CallRecord.StatusInProgress);
            deleted = command.ExecuteNonQuery();
        }

        using (var reset = connection.CreateCommand())
        {
            // The AUTOINCREMENT counter is reset only when the table is now empty, so ids restart
            // at 1. If an in-progress row survived, the counter is kept and new ids stay above it.
            reset.CommandText = "DELETE FROM sqlite_sequence WHERE name = 'calls' AND NOT EXISTS (SELECT 1 FROM calls);";
            reset.ExecuteNonQuery();
        }

        return deleted;
    }

    /// <summary>Renvoie les appels les plus récents, le plus récent d'abord.</summary>
    public List<CallRecord> GetRecent(int limit)
    {
        var records = new List<CallRecord>();

        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // Ordering is by id, which means insertion order, not started_at.
        command.CommandText =
            """
                  SELECT id, caller_number, caller_name, call_date, started_at, answered_at, ended_at,
                         duration_seconds, call_type, status, notes, called_number
                    FROM calls
                   ORDER BY id DESC
                   LIMIT $limit;
                  """;
        // In SQLite a negative LIMIT means no limit.
        command.Parameters.AddWithValue("$limit", limit);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            records.Add(new CallRecord
            {
                Id = reader.GetInt64(0),
                CallerNumber = reader.GetString(1),
                CallerName = reader.IsDBNull(2) ? null : reader.GetString(2),
                CallDate = reader.GetString(3),
                StartedAt = FromText(reader.GetString(4)) ?? DateTimeOffset.MinValue,
                AnsweredAt = reader.IsDBNull(5) ? null : FromText(reader.GetString(5)),
                EndedAt = reader.IsDBNull(6) ? null : FromText(reader.GetString(6)),
                DurationSeconds = reader.GetInt32(7),
                CallType = reader.GetString(8),
                Status = reader.GetString(9),
                Notes = reader.IsDBNull(10) ? null : reader.GetString(10),
                CalledNumber = reader.IsDBNull(11) ? null : reader.GetString(11),
            });
        }

        return records;
    }

    private static string ToText(DateTimeOffset value)
    {
        return value.ToString("o", CultureInfo.InvariantCulture);
    }

    private static DateTimeOffset? FromText(string text)
    {
        // Parsing with RoundtripKind restores the stored offset.
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
            ? value
            : null;
    }
}
