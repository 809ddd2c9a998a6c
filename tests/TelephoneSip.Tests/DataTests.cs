/*
 * Tests the SQLite call history and contact stores against a database file made fresh in a
 * temporary folder. xUnit builds a new instance for each test, so each test gets its own folder,
 * log and database, already initialised by the constructor, and Dispose frees them in reverse
 * order. The history tests check that a second Initialize keeps rows and schema version, how
 * CloseDanglingRecords settles calls left open, and that DeleteAll spares an open call. The
 * contact test runs save, rename, favourite and delete, and reloads ContactDirectory from the
 * repository before each lookup.
 */
using Microsoft.Data.Sqlite;
using TelephoneSip.Data;
using TelephoneSip.Logging;

namespace TelephoneSip.Tests;

public class DataTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly FileLog _log;
    private readonly Database _database;

    public DataTests()
    {
        // The log is made first because Database takes it.
        _log = new FileLog(_folder.Combine("logs"));
        _database = new Database(_folder.Combine("historique.db"), _log);
        _database.Initialize();
    }

    public void Dispose()
    {
        _log.Dispose();
        // SQLite keeps pooled connections, and so the file, open after they are closed; clearing
        // every pool lets the folder be deleted, since TempFolder swallows an IOException and
        // would leave a held file behind.
        SqliteConnection.ClearAllPools();
        _folder.Dispose();
    }

    [Fact]
    public void Initialize_run_twice_keeps_the_schema_and_the_rows()
    {
        var history = new CallHistoryRepository(_database);
        history.InsertOutgoing("0612345678", DateTimeOffset.Now);
        // A second Initialize over a filled database must leave the data alone; the schema version
        // read below must still be 4.
        _database.Initialize();
        // GetRecent(-1) is used in these tests to read the whole history, as the dictionary of all
        // rows below relies on.
        Assert.Single(history.GetRecent(-1));
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        Assert.Equal(4L, command.ExecuteScalar());
    }

    [Fact]
    public void Dangling_records_close_as_answered_not_connected_or_missed()
    {
        var history = new CallHistoryRepository(_database);
        var start = DateTimeOffset.Now.AddMinutes(-5);
        var answered = history.InsertIncoming("a", "0611111111", null, null, start);
        history.MarkAnswered(answered, start.AddSeconds(10));
        var outgoing = history.InsertOutgoing("0622222222", start);
        var incoming = history.InsertIncoming("b", "0633333333", null, null, start);
        var closed = history.InsertOutgoing("0644444444", start);
        history.Close(closed, start.AddSeconds(3), 0, CallRecord.StatusNotConnected);

        // Of the four records, only the explicitly closed one is settled, so three are counted.
        // Expected results: the answered call stays Answered and ends at its answer time; the
        // unanswered outgoing call becomes NotConnected; the unanswered incoming one becomes
        // Missed and ends at its start time.
        Assert.Equal(3, history.CloseDanglingRecords());
        var rows = history.GetRecent(-1).ToDictionary(r => r.Id);
        Assert.Equal(CallRecord.StatusAnswered, rows[answered].Status);
        Assert.Equal(start.AddSeconds(10), rows[answered].EndedAt);
        Assert.Equal(CallRecord.StatusNotConnected, rows[outgoing].Status);
        Assert.Equal(CallRecord.StatusMissed, rows[incoming].Status);
        Assert.Equal(start, rows[incoming].EndedAt);
    }

    [Fact]
    public void Delete_all_keeps_a_call_in_progress()
    {
        var history = new CallHistoryRepository(_database);
        var done = history.InsertOutgoing("0611111111", DateTimeOffset.Now);
        history.Close(done, DateTimeOffset.Now, 0, CallRecord.StatusNotConnected);
        var live = history.InsertIncoming("c", "0622222222", null, null, DateTimeOffset.Now);

        // Only the finished record goes; the incoming call, never closed, stays. The next insert
        // gets an id above the live one, so the delete does not reset ids.
        Assert.Equal(1, history.DeleteAll());
        Assert.Equal(live, Assert.Single(history.GetRecent(-1)).Id);
        Assert.True(history.InsertOutgoing("0633333333", DateTimeOffset.Now) > live);
    }

    [Fact]
    public void Contacts_save_update_favourite_delete_and_the_directory_finds_them()
    {
        var contacts = new ContactRepository(_database);
        var jean = new Contact { Name = "Jean Dupont", Number = "06 12 34 56 78" };
        // Save writes the new id back into the object, and a later Save of the same object updates
        // that row instead of adding one.
        var id = contacts.Save(jean);
        Assert.Equal(id, jean.Id);
        var marie = new Contact { Name = "Marie Curie", Number = "01 40 00 00 00" };
        contacts.Save(marie);

        jean.Name = "Jean Martin";
        Assert.Equal(id, contacts.Save(jean));
        contacts.SetFavorite(id, true);
        // ContactDirectory is loaded through a static Load from GetAll, so it is reloaded after
        // each repository change before it is queried.
        ContactDirectory.Load(contacts.GetAll());
        // Lookup goes by number key, so the +33 form finds the contact saved in the national 06
        // form.
        Assert.Equal("Jean Martin", ContactDirectory.FindName("+33 6 12 34 56 78"));
        Assert.Equal("Jean Martin", Assert.Single(ContactDirectory.GetFavorites()).Name);
        Assert.Equal("Marie Curie", Assert.Single(ContactDirectory.Search("curie", 10)).Name);
        Assert.Equal("Marie Curie", Assert.Single(ContactDirectory.Search("0140", 10)).Name);
        // A single digit matches nothing, although both saved numbers contain a 0.
        Assert.Empty(ContactDirectory.Search("0", 10));

        contacts.Delete(id);
        ContactDirectory.Load(contacts.GetAll());
        Assert.Null(ContactDirectory.FindName("0612345678"));
        // A caller id without digits has an empty key and must match no contact.
        Assert.Null(ContactDirectory.FindName("anonymous"));
    }
}
