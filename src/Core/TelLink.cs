namespace TelephoneSip.Core;

/// <summary>Liens <c>tel:</c> transmis en argument par Windows (« tel:+33612345678 »).</summary>
public static class TelLink
{
    /// <summary>Numéro du premier argument <c>tel:</c>, décodé et sans ses paramètres ; null sinon.</summary>
    public static string? ExtractNumber(string[] args)
    {
        foreach (var arg in args)
        {
            if (!arg.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // "tel:%2B33612345678;phone-context=example" gives "+33612345678".
            var value = arg[4..].TrimStart('/');
            var semicolon = value.IndexOf(';');
            if (semicolon >= 0)
            {
                value = value[..semicolon];
            }
            value = Uri.UnescapeDataString(value).Trim();
            return value.Length > 0 ? value : null;
        }
        return null;
    }
}
