/*
 * Reads and writes the contacts table, and each method opens and disposes its own connection from
 * Database. Save stores the number as typed along with the key that PhoneNumberFormatter.ToKey
 * derives from it, then writes the resulting id back onto the Contact it was given. The favorite
 * flag is written only by SetFavorite, so Save leaves it unchanged on an update and at the column
 * default of 0 on an insert.
 */
using Microsoft.Data.Sqlite;
using TelephoneSip.Core;

namespace TelephoneSip.Data;

/// <summary>
/// Accès à la table des contacts : le carnet de l'utilisateur, saisi à la main
/// dans cette application.
/// </summary>
public sealed class ContactRepository
{
    private readonly Database _database;

    public ContactRepository(Database database)
    {
        _database = database;
    }

    public List<Contact> GetAll()
    {
        var contacts = new List<Contact>();

        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // Sorts by name ignoring case, and id breaks ties so that contacts sharing a name keep a
        // stable order.
        command.CommandText = "SELECT id, name, number, favorite FROM contacts ORDER BY name COLLATE NOCASE, id;";

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The favorite column holds an integer, and any nonzero value reads as true.
            contacts.Add(new Contact
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                Number = reader.GetString(2),
                IsFavorite = reader.GetInt64(3) != 0,
            });
        }

        return contacts;
    }

    /// <summary>
    /// Enregistre un contact. Avec un identifiant nul c'est un ajout, sinon une
    /// modification. Retourne l'identifiant du contact enregistré.
    /// </summary>
    public long Save(Contact contact)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();

        // An id of 0 means the contact has never been saved. Both branches end with a SELECT, so
        // ExecuteScalar returns an id either way: the new one from last_insert_rowid or the one
        // passed in.
        if (contact.Id == 0)
        {
            command.CommandText =
                """
                      INSERT INTO contacts (name, number, number_key) VALUES ($name, $number, $key);
                      SELECT last_insert_rowid();
                      """;
        }
        else
        {
            command.CommandText =
                """
                      UPDATE contacts SET name = $name, number = $number, number_key = $key WHERE id = $id;
                      SELECT $id;
                      """;
            command.Parameters.AddWithValue("$id", contact.Id);
        }

        command.Parameters.AddWithValue("$name", contact.Name);
        command.Parameters.AddWithValue("$number", contact.Number);
        command.Parameters.AddWithValue("$key", PhoneNumberFormatter.ToKey(contact.Number));

        var id = Convert.ToInt64(command.ExecuteScalar() ?? 0L);
        // Writing the id back means a second Save of the same object updates the row instead of
        // inserting a duplicate.
        contact.Id = id;
        return id;
    }

    public void SetFavorite(long id, bool favorite)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE contacts SET favorite = $favorite WHERE id = $id;";
        // Stored as 1 or 0, which matches how GetAll reads the column.
        command.Parameters.AddWithValue("$favorite", favorite ? 1 : 0);
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    public void Delete(long id)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM contacts WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }
}
