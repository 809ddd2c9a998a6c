using System.Text;

namespace TelephoneSip.Core;

/// <summary>
/// Numéros de téléphone : chaîne à composer, clé de comparaison et forme affichée.
/// </summary>
public static class PhoneNumberFormatter
{
    /// <summary>
    /// Chaîne envoyée pour un numéro saisi : espaces, points, tirets, barres obliques et
    /// parenthèses retirés, « + » initial remplacé par « 00 ». Null, avec la raison dans
    /// <paramref name="error"/>, si le numéro est vide ou contient autre chose que des
    /// chiffres, * et #.
    /// </summary>
    public static string? ToDialString(string? text, out string? error)
    {
        var dial = new StringBuilder();
        foreach (var c in (text ?? "").Trim())
        {
            if (!char.IsWhiteSpace(c) && c is not ('.' or '-' or '/' or '(' or ')' or '[' or ']'))
            {
                dial.Append(c);
            }
        }

        if (dial.Length == 0)
        {
            error = "Saisissez un numéro.";
            return null;
        }

        // "+41 22 123 45 67" gives "0041221234567"; SipService puts the + back when KeepPlusPrefix is set.
        if (dial[0] == '+')
        {
            dial.Remove(0, 1).Insert(0, "00");
        }

        foreach (var c in dial.ToString())
        {
            if (!char.IsAsciiDigit(c) && c != '*' && c != '#')
            {
                error = "Le numéro ne peut contenir que des chiffres, * et #, avec éventuellement un + au début.";
                return null;
            }
        }

        error = null;
        return dial.ToString();
    }

    /// <summary>Les chiffres d'un texte, dans l'ordre ; vide pour null.</summary>
    public static string DigitsOnly(string? text) => new((text ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>
    /// Clé commune aux écritures d'un même numéro : « 06 12 34 56 78 », « +33 6 12 34 56 78 » et
    /// « 0033612345678 » donnent toutes « 0612345678 ». Vide quand le numéro n'a pas de chiffre.
    /// </summary>
    public static string ToKey(string? number)
    {
        var digits = DigitsOnly(ToDialString(number, out _));
        return digits.StartsWith("0033", StringComparison.Ordinal) ? "0" + digits[4..] : digits;
    }

    /// <summary>
    /// Forme affichée : « 06 12 34 56 78 » pour un numéro national français,
    /// « +33 6 12 34 56 78 » pour un numéro français au format international, sinon le texte
    /// tel qu'il a été donné.
    /// </summary>
    public static string Format(string? number)
    {
        var text = (number ?? "").Trim();
        var dial = ToDialString(text, out _) ?? "";
        if (dial.Length == 10 && dial[0] == '0' && dial.All(char.IsAsciiDigit))
        {
            return Pairs(dial);
        }

        if (dial.Length == 13 && dial.StartsWith("0033", StringComparison.Ordinal) && dial[4] != '0' && dial.All(char.IsAsciiDigit))
        {
            return "+33 " + dial[4] + " " + Pairs(dial[5..]);
        }

        return text;
    }

    private static string Pairs(string digits) =>
        string.Join(' ', Enumerable.Range(0, digits.Length / 2).Select(i => digits.Substring(i * 2, 2)));
}
