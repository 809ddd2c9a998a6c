using TelephoneSip.Core;

namespace TelephoneSip.Data;

/// <summary>Un contact enregistré pour reconnaître un numéro.</summary>
public sealed class Contact
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Number { get; set; } = "";

    /// <summary>Contact marqué comme favori.</summary>
    public bool IsFavorite { get; set; }

    public string NumberText => PhoneNumberFormatter.Format(Number);

    /// <summary>Jusqu'à deux initiales pour l'avatar, d'après le nom.</summary>
    public string Initials
    {
        get
        {
            // The same split rule as CallRecord.Initials, but an empty or blank name gives "?".
            var parts = Name.Split(' ', '-', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return "?";
            }

            var initials = parts[0][..1];
            if (parts.Length > 1)
            {
                initials += parts[^1][..1];
            }

            return initials.ToUpperInvariant();
        }
    }
}
