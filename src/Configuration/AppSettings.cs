using System.Text.Json.Serialization;

namespace TelephoneSip.Configuration;

/// <summary>Paramètres de l'application, enregistrés en JSON par <see cref="SettingsStore"/>.</summary>
public sealed class AppSettings
{
    // --- Ligne SIP ---
    public string SipUser { get; set; } = "";
    public string SipServer { get; set; } = "";
    public int SipPort { get; set; } = 5060;

    /// <summary>"UDP", "TCP" ou "TLS".</summary>
    public string Transport { get; set; } = "UDP";

    [JsonIgnore]
    public bool UseTls => string.Equals(Transport, "TLS", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool UseTcp => string.Equals(Transport, "TCP", StringComparison.OrdinalIgnoreCase);

    /// <summary>Identifiant d'authentification, quand il diffère de l'identifiant SIP.</summary>
    public string? SipAuthUser { get; set; }
    public string? OutboundProxy { get; set; }

    /// <summary>Mot de passe chiffré par <see cref="SecretProtector"/>, jamais en clair.</summary>
    public string? ProtectedPassword { get; set; }
    public bool UseSrtp { get; set; }
    public int RegisterExpirySeconds { get; set; } = 600;

    // --- Appels ---
    public bool KeepPlusPrefix { get; set; }

    /// <summary>"RtpEvent", "SipInfo" ou "Inband".</summary>
    public string DtmfMode { get; set; } = "RtpEvent";
    public string? CallerDisplayName { get; set; }
    public string? PresentedNumber { get; set; }
    public bool DeclineOnReject { get; set; } = true;

    // --- Audio ---
    /// <summary>Nom du périphérique choisi ; null pour celui de Windows.</summary>
    public string? AudioInputDevice { get; set; }
    public string? AudioOutputDevice { get; set; }
    public int OutputVolume { get; set; } = 100;

    // --- Application ---
    public bool StartWithWindows { get; set; }
    public bool VerboseSipLog { get; set; }
    public bool GlobalShortcuts { get; set; }
    public DateTimeOffset MissedSeenAt { get; set; } = DateTimeOffset.MinValue;
    public string LastRunVersion { get; set; } = "";

    /// <summary>Compte utilisable : identifiant, serveur, port et mot de passe enregistré.</summary>
    [JsonIgnore]
    public bool IsComplete => !string.IsNullOrWhiteSpace(SipUser)
                              && !string.IsNullOrWhiteSpace(SipServer)
                              && SipPort is > 0 and <= 65535
                              && !string.IsNullOrEmpty(ProtectedPassword);

    public AppSettings Clone() => (AppSettings)MemberwiseClone();
}
