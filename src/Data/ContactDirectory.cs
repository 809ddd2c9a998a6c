using TelephoneSip.Core;

namespace TelephoneSip.Data;

/// <summary>
/// Copie en mémoire des contacts, pour ne pas ouvrir la base à chaque ligne
/// du journal d'appels ou à chaque numéro affiché. Reconstruite à partir de
/// la liste fournie à chaque appel de <see cref="Load"/>.
/// </summary>
public static class ContactDirectory
{
    /// <summary>
    /// Both fields are replaced whole and never changed in place, so readers never see a half-built
    /// dictionary. The two are swapped one after the other, though.
    /// </summary>
    private static volatile Dictionary<string, string> _namesByKey = new();
    private static volatile List<Contact> _contacts = new();

    /// <summary>Déclenché quand l'annuaire change, pour réafficher les noms.</summary>
    public static event Action? Changed;

    /// <summary>Remplace le contenu du cache par la liste fournie.</summary>
    public static void Load(List<Contact> contacts)
    {
        var nameByKey = new Dictionary<string, string>();
        foreach (var contact in contacts)
        {
            var key = PhoneNumberFormatter.ToKey(contact.Number);
            // Numbers with an empty key can never be found by number. For duplicate keys, the
            // first contact in the given list keeps the name.
            if (key.Length > 0 && !nameByKey.ContainsKey(key))
            {
                nameByKey[key] = contact.Name;
            }
        }

        // The list is copied so later changes to the caller's list don't show here. The Contact
        // objects themselves are shared.
        _contacts = new List<Contact>(contacts);
        _namesByKey = nameByKey;
        // Handlers run on the thread that called Load.
        Changed?.Invoke();
    }

    /// <summary>Nom du contact correspondant à un numéro affiché, ou null.</summary>
    public static string? FindName(string? number)
    {
        var key = PhoneNumberFormatter.ToKey(number);
        return key.Length > 0 && _namesByKey.TryGetValue(key, out var name) ? name : null;
    }

    public static List<Contact> GetFavorites() => _contacts.FindAll(contact => contact.IsFavorite);

    /// <summary>Recherche dans l'annuaire local : nom contenu, ou chiffres pour un numéro.</summary>
    public static List<Contact> Search(string? text, int maximum)
    {
        var results = new List<Contact>();
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return results;
        }

        var digits = PhoneNumberFormatter.DigitsOnly(trimmed);
        foreach (var contact in _contacts)
        {
            var matchesName = contact.Name.Contains(trimmed, StringComparison.CurrentCultureIgnoreCase);
            // At least two digits are required, so a single digit does not match nearly every
            // contact.
            var matchesNumber = digits.Length >= 2
                && PhoneNumberFormatter.ToKey(contact.Number).Contains(digits, StringComparison.Ordinal);

            if (matchesName || matchesNumber)
            {
                results.Add(contact);
                // A maximum of zero or less still returns the first match, because the check comes
                // after the add.
                if (results.Count >= maximum)
                {
                    break;
                }
            }
        }

        return results;
    }
}
