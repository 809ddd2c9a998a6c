using System.Security.Cryptography;
using System.Text;

namespace TelephoneSip.Configuration;

/// <summary>
/// Chiffrement du mot de passe SIP avec DPAPI, lié au compte Windows de l'utilisateur : le
/// fichier de paramètres copié sur un autre compte ne le révèle pas.
/// </summary>
public static class SecretProtector
{
    public static string Protect(string text) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));

    /// <summary>Le texte en clair, ou null si la valeur est vide ou ne se déchiffre pas sur ce compte.</summary>
    public static string? Unprotect(string? protectedText)
    {
        if (string.IsNullOrEmpty(protectedText))
        {
            return null;
        }

        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or PlatformNotSupportedException)
        {
            return null;
        }
    }
}
