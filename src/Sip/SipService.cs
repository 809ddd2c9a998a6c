using System.Net;
using System.Net.Sockets;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using TelephoneSip.Logging;
using Timer = System.Threading.Timer;

namespace TelephoneSip.Sip;

/// <summary>
/// Connexion au serveur SIP : enregistrement (REGISTER) avec renouvellement
/// automatique, et réception des appels entrants. Les appels sortants, eux,
/// sont créés par <see cref="CreateOutgoingCall"/>.
/// </summary>
public sealed class SipService : IDisposable
{
    private const string Category = "SIP";

    /// <summary>
    /// Identifiant applicatif annoncé dans les messages SIP. Pratique pour
    /// reconnaître l'application dans une capture réseau ou les traces du
    /// serveur d'appels.
    /// </summary>
    private const string UserAgentName = "AlloDesk/1.0";

    private readonly FileLog _log;
    private readonly object _sync = new();
    /// <summary>
    /// Debounce timer for network changes: it starts disarmed and each address change pushes its
    /// single expiry back by 3 s.
    /// </summary>
    private readonly Timer _networkTimer;

    private SIPTransport? _transport;
    private SIPRegistrationUserAgent? _registration;
    private SipAccount? _account;
    private Timer? _retryTimer;
    /// <summary>
    /// Counts failed attempts since the last success, Start or Reconnect; it sets the retry delay
    /// in OnRegistrationFailed.
    /// </summary>
    private int _retryCount;
    private bool _disposed;

    public RegistrationState State { get; private set; }
    public string? StateDetail { get; private set; }

    /// <summary>
    /// Identité présentée sur les appels sortants. Facultative : à défaut,
    /// aucun nom ni numéro particulier n'est demandé au serveur.
    /// </summary>
    private string? _callerDisplayName;
    private string? _presentedNumber;

    /// <summary>Proxy sortant résolu (adresse IP), en mode infrastructure.</summary>
    private SIPEndPoint? _outboundProxy;

    /// <summary>
    /// Quand il est actif, un numéro composé avec le préfixe international 00
    /// est envoyé avec un + à la place. Réglé depuis la configuration du compte.
    /// </summary>
    private bool _keepPlusPrefix;

    /// <summary>
    /// État de la connexion.
    /// </summary>
    public event Action<RegistrationState, string?>? StateChanged;

    /// <summary>
    /// Un appel entrant est signalé (l'appelant sonne déjà).
    /// </summary>
    public event Action<SipCallLeg>? IncomingCall;

    public SipService(FileLog log)
    {
        _log = log;
        // Reconnect returns at once while nothing is started, so a network change before Start or
        // after Stop does nothing.
        _networkTimer = new Timer(_ => Reconnect("changement de réseau"), null, Timeout.Infinite, Timeout.Infinite);
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
    }

    /// <summary>
    /// Démarre (ou redémarre) la connexion avec les paramètres donnés.
    /// </summary>
    public void Start(SipAccount account, bool traceSipMessages)
    {
        lock (_sync)
        {
            if (_disposed) return;
            // The old registration is dropped without unregistering, since a new one with the same
            // account follows at once.
            StopLocked(unregister: false);

            _account = account;
            _retryCount = 0;

            var transport = new SIPTransport();
            SIPChannel channel;
            if (account.UseTls)
            {
                // Port 0 lets the OS pick a free local port, so several instances or restarts do
                // not clash on 5060.
                channel = new SIPTLSChannel(new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0));
            }
            else if (account.UseTcp)
            {
                channel = new SIPTCPChannel(new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0));
            }
            else
            {
                channel = new SIPUDPChannel(new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0));
            }
            transport.AddSIPChannel(channel);

            // Proxy sortant (infrastructure) résolu en adresse IP : l'en-tête
            // Route passée à SIPSorcery doit être une adresse.
            _outboundProxy = ResolveOutboundProxy(account);

            transport.SIPTransportRequestReceived += OnRequestReceived;
            if (traceSipMessages)
            {
                AttachTrace(transport);
            }

            _transport = transport;

            _log.Info(Category, $"Connexion à {account.Server}:{account.Port} ({account.TransportName}) avec l'identifiant {account.User}" +
                (account.AuthUser == null ? "" : $", authentification {account.AuthUser}") +
                (_outboundProxy == null ? "" : $", proxy sortant {_outboundProxy}") + ".");
            // Called under the lock with _transport and _account already set, which
            // BeginRegistrationLocked reads with the null-forgiving operator.
            BeginRegistrationLocked();
        }
    }

    /// <summary>Nouveau nom et numéro affichés sur les appels sortants qui suivront.</summary>
    public void SetCallerIdentity(string? displayName, string? presentedNumber)
    {
        lock (_sync)
        {
            _callerDisplayName = CleanDisplayName(displayName);
            _presentedNumber = string.IsNullOrWhiteSpace(presentedNumber) ? null : presentedNumber.Trim();
        }
    }

    /// <summary>
    /// URI d'appel SIP pour un numéro : « sip:&lt;numéro&gt;@&lt;serveur&gt; ».
    /// Renvoie null s'il n'y a pas (plus) de connexion.
    /// </summary>
    public string? BuildNumberUri(string dialNumber)
    {
        SipAccount? account;
        lock (_sync)
        {
            account = _account;
        }
        // The port and transport parameter are left out here, unlike the URI built in
        // CreateOutgoingCall.
        return account == null ? null : "sip:" + ToNetworkNumber(dialNumber) + "@" + account.Server;
    }

    /// <summary>
    /// Prépare (sans le démarrer) un appel sortant vers le numéro composé.
    /// </summary>
    public SipCallLeg? CreateOutgoingCall(string dialNumber)
    {
        SIPTransport? transport;
        SipAccount? account;
        string? displayName, presentedNumber;
        lock (_sync)
        {
            transport = _transport;
            account = _account;
            displayName = _callerDisplayName;
            presentedNumber = _presentedNumber;
        }

        // State is read outside the lock, so a change of state right after this check can still
        // let a call through.
        if (transport == null || account == null || State != RegistrationState.Connected)
        {
            return null;
        }

        var networkNumber = ToNetworkNumber(dialNumber);
        var callUri = $"sip:{networkNumber}@{account.Server}:{account.Port}{account.TransportParameter}";
        var from = $"<sip:{account.User}@{account.Server}>";
        // Nom affiché optionnel.
        var fromHeader = displayName == null ? from : $"\"{displayName}\" {from}";
        var to = $"<sip:{networkNumber}@{account.Server}>";

        // Numéro présenté demandé au serveur via l'en-tête P-Preferred-Identity.
        List<string>? customHeaders = null;
        if (presentedNumber != null)
        {
            customHeaders = new List<string> { $"P-Preferred-Identity: <sip:{presentedNumber}@{account.Server}>" };
        }

        var descriptor = new SIPCallDescriptor(
            account.User,
            account.Password,
            callUri,
            fromHeader,
            to,
            null,
            customHeaders,
            account.AuthUser,
            SIPCallDirection.Out,
            "application/sdp",
            null,
            null);

        var userAgent = new SIPUserAgent(transport, _outboundProxy, false, null);
        _log.Info(Category, $"Appel sortant vers {networkNumber}" +
            (displayName == null ? "" : $", nom affiché « {displayName} »") +
            (presentedNumber == null ? "" : $", numéro présenté demandé {presentedNumber}") + ".");
        // The original dialNumber is kept for display, not the network form with + or %23.
        return new SipCallLeg(userAgent, transport, descriptor, dialNumber);
    }

    /// <summary>Configuration du format du numéro composé.</summary>
    public void SetDialFormat(bool keepPlusPrefix)
    {
        lock (_sync)
        {
            _keepPlusPrefix = keepPlusPrefix;
        }
    }

    /// <summary>Numéro effectivement envoyé dans l'URI SIP de l'appel.</summary>
    /// <remarks>
    /// Selon le réglage, le préfixe international 00 est remplacé par +.
    /// Le # est un délimiteur dans l'URI : il est envoyé sous la forme « %23 ».
    /// </remarks>
    private string ToNetworkNumber(string dialNumber)
    {
        var network = dialNumber;
        // Only when more than four characters, so "00" or a short service code starting with 00
        // stays as typed; e.g. "0041221234567" becomes "+41221234567".
        if (_keepPlusPrefix && network.StartsWith("00", StringComparison.Ordinal) && network.Length > 4)
        {
            network = "+" + network.Substring(2);
        }

        // "*21#" is sent as "*21%23".
        return network.Replace("#", "%23");
    }

    private SIPEndPoint? ResolveOutboundProxy(SipAccount account)
    {
        if (account.OutboundProxy == null)
        {
            return null;
        }

        try
        {
            var spec = account.OutboundProxy;
            // Default SIP ports when the setting gives none: 5061 for TLS, 5060 otherwise.
            int port = account.UseTls ? 5061 : 5060;

            // LastIndexOf finds the last colon, so a bare IPv6 literal may have its last group
            // taken as a port.
            int colon = spec.LastIndexOf(':');
            if (colon > 0 && int.TryParse(spec.Substring(colon + 1), out var parsedPort))
            {
                port = parsedPort;
                spec = spec.Substring(0, colon);
            }

            IPAddress? ip;
            if (!IPAddress.TryParse(spec, out ip))
            {
                // Blocking DNS lookup made while Start holds _sync.
                var addresses = Dns.GetHostAddresses(spec);
                // IPv4 is preferred, then the first address of any family; an empty result gives
                // null and a direct connection.
                ip = Array.Find(addresses, a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    ?? (addresses.Length > 0 ? addresses[0] : null);
            }

            if (ip == null)
            {
                _log.Warn(Category, $"Proxy sortant introuvable : {account.OutboundProxy}. Connexion directe au serveur.");
                return null;
            }

            var protocol = account.UseTls ? SIPProtocolsEnum.tls
                : account.UseTcp ? SIPProtocolsEnum.tcp
                : SIPProtocolsEnum.udp;

            return new SIPEndPoint(protocol, new System.Net.IPEndPoint(ip, port));
        }
        catch (Exception ex)
        {
            _log.Warn(Category, $"Proxy sortant inutilisable : {account.OutboundProxy}. Connexion directe au serveur.", ex);
            return null;
        }
    }

    /// <summary>
    /// Filtre le nom affiché avant de l'insérer entre guillemets dans un
    /// en-tête SIP : pas de guillemets, ni de caractère de contrôle.
    /// </summary>
    private static string? CleanDisplayName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var builder = new System.Text.StringBuilder();
        foreach (var c in value.Trim())
        {
            if (c == '"' || c == '\\' || c == '<' || c == '>' || char.IsControl(c))
            {
                continue;
            }
            // Keeps at most 40 characters once the unwanted ones are skipped; the final Trim can
            // make it shorter.
            if (builder.Length < 40)
            {
                builder.Append(c);
            }
        }

        var result = builder.ToString().Trim();
        return result.Length == 0 ? null : result;
    }

    /// <summary>
    /// Coupe la connexion en se désenregistrant.
    /// </summary>
    public void Stop()
    {
        lock (_sync)
        {
            StopLocked(unregister: true);
            // Clearing the account makes Reconnect and the retry path do nothing until the next
            // Start.
            _account = null;
        }
    }

    /// <summary>
    /// Provoque un nouvel enregistrement.
    /// </summary>
    public void Reconnect(string reason, bool resetBackoff = true)
    {
        lock (_sync)
        {
            if (_disposed || _transport == null || _account == null) return;
            _log.Info(Category, $"Nouvel enregistrement ({reason}).");
            // A manual or network reconnect starts the backoff again from 30 s; the retry timer
            // keeps the count.
            if (resetBackoff) _retryCount = 0;
            BeginRegistrationLocked();
        }
    }

    private void BeginRegistrationLocked()
    {
        // Stops any pending retry so that two registrations never run side by side.
        _retryTimer?.Dispose();
        _retryTimer = null;

        var previous = _registration;
        // Cleared before Stop so that late events from the old agent fail IsCurrent and leave the
        // state alone.
        _registration = null;
        if (previous != null)
        {
            try { previous.Stop(unregister: false); }
            catch (Exception ex) { _log.Warn(Category, "Arrêt de l'enregistrement précédent.", ex); }
        }

        var account = _account!;
        SetState(RegistrationState.Connecting, null);

        SIPRegistrationUserAgent registration;
        if (account.AuthUser == null && _outboundProxy == null)
        {
            // Cas simple : enregistrement direct auprès du serveur, identifiant
            // et domaine d'authentification = identifiant SIP.
            registration = new SIPRegistrationUserAgent(
                _transport!,
                account.User,
                account.Password,
                account.RegistrarAddress,
                account.ExpirySeconds,
                15,
                20,
                3,
                true,
                false);
        }
        else
        {
            // Registrar, URI du compte et contact sont construits explicitement,
            // avec un identifiant d'authentification et un proxy sortant éventuels.
            var userInfo = SIPURI.ParseSIPURI($"sip:{account.User}@{account.Server}{account.TransportParameter}");
            // Used as soon as there is a separate auth user or an outbound proxy; the contact
            // address is left as Any:0.
            registration = new SIPRegistrationUserAgent(
                _transport!,
                _outboundProxy,
                userInfo,
                account.AuthUser ?? account.User,
                account.Password,
                null,
                $"{account.Server}:{account.Port}",
                new SIPURI(SIPSchemesEnum.sip, IPAddress.Any, 0),
                account.ExpirySeconds,
                null,
                15,
                20,
                3,
                true);
        }

        registration.UserAgent = UserAgentName;
        registration.RegistrationSuccessful += (uri, response) =>
        {
            // Registration events arrive on library threads; checks against the current agent drop
            // ones from a replaced agent. The lock keeps Reconnect from replacing it in between.
            lock (_sync)
            {
                if (!IsCurrent(registration)) return;
                _retryCount = 0;
                SetState(RegistrationState.Connected, null);
            }
        };
        registration.RegistrationTemporaryFailure += (uri, response, message) =>
        {
            if (!IsCurrent(registration)) return;
            _log.Warn(Category, $"Enregistrement temporairement impossible : {message}");
            SetState(RegistrationState.Disconnected, "Serveur injoignable, nouvelle tentative automatique.");
        };
        registration.RegistrationFailed += (uri, response, error) =>
        {
            if (!IsCurrent(registration)) return;
            OnRegistrationFailed(response, error);
        };
        registration.RegistrationRemoved += (uri, response) =>
        {
            if (!IsCurrent(registration)) return;
            SetState(RegistrationState.Disconnected, null);
        };

        _registration = registration;
        registration.Start();
    }

    private bool IsCurrent(SIPRegistrationUserAgent registration) => ReferenceEquals(_registration, registration);

    private void OnRegistrationFailed(SIPResponse? response, string error)
    {
        // 0 when no response came back, as on a timeout, which leads to a retry.
        var code = response?.StatusCode ?? 0;
        _log.Error(Category, $"Enregistrement refusé (code {code}) : {error}");

        // 401/403 : identifiants invalides. Inutile de relancer en boucle.
        if (code == 401 || code == 403)
        {
            SetState(RegistrationState.Error, "Identifiant ou mot de passe refusé par le serveur.");
            return;
        }

        SetState(RegistrationState.Error, string.IsNullOrWhiteSpace(error) ? "Enregistrement impossible." : error);

        // Nouvelle tentative avec un délai croissant plafonné à 5 minutes.
        lock (_sync)
        {
            if (_disposed || _account == null || _transport == null) return;
            // Delays 30, 60, 120, 240, then 300 s from the fifth failure on; the shift is capped
            // at 4 so it never overflows.
            var delaySeconds = Math.Min(300, 30 * (1 << Math.Min(_retryCount, 4)));
            _retryCount++;
            _retryTimer?.Dispose();
            // One-shot timer; the retry keeps the count, so each further failure waits longer.
            _retryTimer = new Timer(_ => Reconnect("nouvelle tentative après erreur", resetBackoff: false), null, delaySeconds * 1000, Timeout.Infinite);
        }
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        // Plusieurs rafales d'événements possibles : on attend que le réseau
        // soit stable avant de re-enregistrer.
        try { _networkTimer.Change(3000, Timeout.Infinite); }
        catch (ObjectDisposedException) { }
    }

    private async System.Threading.Tasks.Task OnRequestReceived(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest request)
    {
        try
        {
            // Une requête portant les deux tags appartient à un dialogue existant :
            // elle est laissée aux agents d'appel. Hors dialogue, un BYE reçoit 481,
            // ACK et CANCEL sont ignorés.
            var hasToTag = request.Header.From?.FromTag != null
                && request.Header.To?.ToTag != null;
            // Despite its name, the flag checks both the From and To tags.
            if (hasToTag) return;

            switch (request.Method)
            {
                case SIPMethodsEnum.INVITE:
                    HandleInvite(request, remoteEndPoint);
                    break;

                case SIPMethodsEnum.OPTIONS:
                case SIPMethodsEnum.NOTIFY:
                    await RespondAsync(request, SIPResponseStatusCodesEnum.Ok).ConfigureAwait(false);
                    break;

                case SIPMethodsEnum.BYE:
                    await RespondAsync(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist).ConfigureAwait(false);
                    break;

                // No reply: an ACK never gets one, and a stray CANCEL is dropped with no answer.
                case SIPMethodsEnum.ACK:
                case SIPMethodsEnum.CANCEL:
                    break;

                default:
                    await RespondAsync(request, SIPResponseStatusCodesEnum.MethodNotAllowed).ConfigureAwait(false);
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.Error(Category, $"Traitement d'une requête {request.Method} impossible.", ex);
        }
    }

    private void HandleInvite(SIPRequest invite, SIPEndPoint remoteEndPoint)
    {
        var transport = _transport;
        if (transport == null) return;

        var userAgent = new SIPUserAgent(transport, _outboundProxy, false, null);
        SIPServerUserAgent uas = userAgent.AcceptCall(invite);

        var leg = new SipCallLeg(userAgent, transport, uas, invite);
        _log.Info(Category, $"Appel entrant de {leg.CallerNumber} sur le numéro {leg.CalledNumber ?? "inconnu"} (Call-ID {leg.SipCallId}, depuis {remoteEndPoint}).");
        // Handlers run on the SIP receive thread.
        IncomingCall?.Invoke(leg);
    }

    private Task RespondAsync(SIPRequest request, SIPResponseStatusCodesEnum status)
    {
        var transport = _transport;
        if (transport == null) return Task.CompletedTask;

        var response = SIPResponse.GetResponse(request, status, null);
        return transport.SendResponseAsync(response);
    }

    private void AttachTrace(SIPTransport transport)
    {
        transport.SIPRequestInTraceEvent += (local, remote, request) =>
            _log.Debug("SIP-trace", $"Reçu de {remote}{Environment.NewLine}{request}");
        transport.SIPRequestOutTraceEvent += (local, remote, request) =>
            _log.Debug("SIP-trace", $"Envoyé à {remote}{Environment.NewLine}{request}");

        transport.SIPResponseInTraceEvent += (local, remote, response) =>
            _log.Debug("SIP-trace", $"Reçu de {remote}{Environment.NewLine}{response}");
        transport.SIPResponseOutTraceEvent += (local, remote, response) =>
            _log.Debug("SIP-trace", $"Envoyé à {remote}{Environment.NewLine}{response}");
    }

    private void SetState(RegistrationState state, string? detail)
    {
        // Repeats are dropped, so StateChanged fires only on a real change.
        if (State == state && StateDetail == detail) return;
        State = state;
        StateDetail = detail;
        _log.Info(Category, $"État : {state}" + (detail == null ? "" : $" ({detail})"));
        StateChanged?.Invoke(state, detail);
    }

    private void StopLocked(bool unregister)
    {
        _retryTimer?.Dispose();
        _retryTimer = null;

        var registration = _registration;
        _registration = null;
        var transport = _transport;
        _transport = null;

        if (registration != null)
        {
            try
            {
                registration.Stop(unregister);
                if (unregister)
                {
                    // Le REGISTER de désenregistrement est émis en arrière-plan :
                    // on lui laisse le temps de partir avant de fermer le transport.
                    System.Threading.Thread.Sleep(300);
                }
            }
            catch (Exception ex)
            {
                _log.Warn(Category, "Arrêt de l'enregistrement.", ex);
            }
        }

        if (transport != null)
        {
            try
            {
                // Unhooked before Shutdown so that no request is handled against a transport
                // already taken off.
                transport.SIPTransportRequestReceived -= OnRequestReceived;
                transport.Shutdown();
            }
            catch (Exception ex)
            {
                _log.Warn(Category, "Fermeture du transport SIP.", ex);
            }
        }

        SetState(RegistrationState.Disconnected, null);
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            // Unhooked first so that no address change arms the timer after it has been disposed.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            _networkTimer.Dispose();
            StopLocked(unregister: true);
        }
    }
}
