namespace TelephoneSip.Sip;

/// <summary>Compte SIP utilisé pour l'enregistrement et les appels.</summary>
public sealed class SipAccount
{
    public SipAccount(string user, string password, string server, int port, SipTransportKind transport,
        int expirySeconds, string? authUser, string? outboundProxy)
    {
        User = user;
        Password = password;
        Server = server;
        Port = port;
        Transport = transport;
        ExpirySeconds = expirySeconds;
        // Blank values mean "not used": the SIP user authenticates, and no proxy is in the way.
        AuthUser = string.IsNullOrWhiteSpace(authUser) ? null : authUser.Trim();
        OutboundProxy = string.IsNullOrWhiteSpace(outboundProxy) ? null : outboundProxy.Trim();
    }

    public string User { get; }
    public string Password { get; }
    public string Server { get; }
    public int Port { get; }
    public SipTransportKind Transport { get; }
    public int ExpirySeconds { get; }
    public string? AuthUser { get; }
    public string? OutboundProxy { get; }

    public bool UseTls => Transport == SipTransportKind.Tls;
    public bool UseTcp => Transport == SipTransportKind.Tcp;
    public string TransportName => Transport.ToString().ToUpperInvariant();

    /// <summary>Paramètre d'URI du transport : vide pour UDP.</summary>
    public string TransportParameter => UseTls ? ";transport=tls" : UseTcp ? ";transport=tcp" : "";

    /// <summary>Serveur d'enregistrement : « serveur:port », avec le paramètre de transport.</summary>
    public string RegistrarAddress => $"{Server}:{Port}{TransportParameter}";
}
