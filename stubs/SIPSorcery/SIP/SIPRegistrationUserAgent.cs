// Stand-in for SIPSorcery (not served by any registry here): see README.md, "stubs/SIPSorcery".
// REGISTER over the stand-in's UDP transport, without authentication: a 401 or 407 is a failure.
using Microsoft.Extensions.Logging;

namespace SIPSorcery.SIP.App;

public sealed class SIPRegistrationUserAgent
{
    private readonly ILogger _logger = LogFactory.CreateLogger("SIPSorcery.SIP.App.SIPRegistrationUserAgent");
    private readonly SIPTransport _transport;
    private readonly SIPEndPoint? _outboundProxy;
    private readonly SIPURI _accountUri;
    private readonly SIPURI _registrar;
    private readonly SIPURI? _contact;
    private readonly int _expiry;
    private readonly TimeSpan _attemptTimeout;
    private readonly TimeSpan _retryInterval;
    private readonly string _callId = Guid.NewGuid().ToString("N");
    private readonly string _fromTag = SIPUserAgent.NewTag();
    private readonly object _sync = new();
    private Timer? _timer;
    private int _cseq;
    private bool _registered;
    private bool _stopped;

    /// <summary>
    /// sendUsernameInContactHeader is ignored in this stub. Without a contact URI, the Contact
    /// always carries the account user at the transport's contact host.
    /// </summary>
    public SIPRegistrationUserAgent(SIPTransport sipTransport, string username, string password, string server,
        int expiry, int maxRegistrationAttemptTimeout = 60, int registerFailureRetryInterval = 60,
        int maxRegisterAttempts = 3, bool exitOnUnequivocalFailure = true, bool sendUsernameInContactHeader = false)
        : this(sipTransport, null, SIPURI.ParseSIPURI($"sip:{username}@{HostOf(server)}"), username, password, null,
            server, null, expiry, null, maxRegistrationAttemptTimeout, registerFailureRetryInterval, maxRegisterAttempts,
            exitOnUnequivocalFailure)
    {
    }

    /// <summary>
    /// The password, authentication user name, realm, custom headers, attempt limit and
    /// exit-on-failure flag are never used here. A request that times out is therefore retried
    /// every retry interval with no limit, whereas SIPSorcery authenticates and gives up after
    /// maxRegisterAttempts.
    /// </summary>
    public SIPRegistrationUserAgent(SIPTransport sipTransport, SIPEndPoint? outboundProxy, SIPURI sipAccountAOR,
        string authUsername, string password, string? realm, string registrarHost, SIPURI? contactURI, int expiry,
        string[]? customHeaders, int maxRegistrationAttemptTimeout, int registerFailureRetryInterval,
        int maxRegisterAttempts, bool exitOnUnequivocalFailure)
    {
        _transport = sipTransport;
        _outboundProxy = outboundProxy;
        _accountUri = sipAccountAOR;
        _registrar = SIPURI.ParseSIPURI(registrarHost);
        // A contact on any address and port 0 is the transport's own.
        _contact = contactURI?.Host is "0.0.0.0" ? null : contactURI;
        _expiry = expiry;
        _attemptTimeout = TimeSpan.FromSeconds(maxRegistrationAttemptTimeout);
        _retryInterval = TimeSpan.FromSeconds(registerFailureRetryInterval);
        _transport.ResponseReceived += OnResponse;
    }

    public string? UserAgent { get; set; }

    public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
    public event Action<SIPURI, SIPResponse>? RegistrationRemoved;

    private static string HostOf(string server)
    {
        var semicolon = server.IndexOf(';');
        var host = semicolon >= 0 ? server[..semicolon] : server;
        var colon = host.LastIndexOf(':');
        return colon > 0 ? host[..colon] : host;
    }

    public void Start() => SendRegister(_expiry);

    public void Stop(bool unregister = true)
    {
        bool wasRegistered;
        lock (_sync)
        {
            _stopped = true;
            _timer?.Dispose();
            wasRegistered = _registered;
        }
        if (unregister && wasRegistered)
        {
            SendRegister(0);
        }
        else
        {
            _transport.ResponseReceived -= OnResponse;
        }
    }

    private void SendRegister(int expiry)
    {
        var register = new SIPRequest(SIPMethodsEnum.REGISTER, _registrar);
        register.Header.From = new SIPFromHeader(null, _accountUri, _fromTag);
        register.Header.To = new SIPToHeader(null, _accountUri, null);
        register.Header.CallId = _callId;
        register.Header.CSeq = Interlocked.Increment(ref _cseq);
        register.Header.CSeqMethod = SIPMethodsEnum.REGISTER;
        register.Header.Contact = $"<{_contact?.ToString() ?? $"sip:{_accountUri.User}@{_transport.ContactHost}"}>;expires={expiry}";
        register.Header.Other.Add("Expires: " + expiry);
        if (UserAgent != null)
        {
            register.Header.Other.Add("User-Agent: " + UserAgent);
        }
        if (expiry > 0)
        {
            var cseq = register.Header.CSeq;
            Schedule(_attemptTimeout, () => OnNoResponse(cseq));
        }
        _ = _transport.SendRequestAsync(_outboundProxy, register).ContinueWith(
            t => _logger.LogWarning(t.Exception, "REGISTER to {Registrar} not sent.", _registrar),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private void Schedule(TimeSpan delay, Action action)
    {
        lock (_sync)
        {
            if (_stopped)
            {
                return;
            }
            _timer?.Dispose();
            _timer = new Timer(_ => action(), null, delay, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnNoResponse(int cseq)
    {
        lock (_sync)
        {
            if (_stopped || cseq != _cseq)
            {
                return;
            }
        }
        RegistrationTemporaryFailure?.Invoke(_accountUri, null, $"Registration to {_registrar} timed out.");
        Schedule(_retryInterval, () => SendRegister(_expiry));
    }

    private void OnResponse(SIPResponse response)
    {
        if (response.Header.CallId != _callId || response.Header.CSeq != Volatile.Read(ref _cseq) || response.StatusCode < 200)
        {
            return;
        }
        lock (_sync)
        {
            _timer?.Dispose();
        }
        // A final failure response ends the cycle, and no retry is scheduled whatever the
        // exit-on-failure flag says. SIPSorcery instead retries after the failure retry interval,
        // unless the failure is unequivocal and that flag is set.
        if (response.StatusCode >= 300)
        {
            _registered = false;
            RegistrationFailed?.Invoke(_accountUri, response, $"Registration failed: {response.StatusCode} {response.ReasonPhrase}.");
            return;
        }
        if (_stopped)
        {
            _registered = false;
            _transport.ResponseReceived -= OnResponse;
            RegistrationRemoved?.Invoke(_accountUri, response);
            return;
        }
        _registered = true;
        RegistrationSuccessful?.Invoke(_accountUri, response);
        // Refreshed before the registration runs out: at 80 % of the expiry the server granted.
        var granted = int.TryParse(response.Header.Get("Expires"), out var seconds) && seconds > 0 ? seconds : _expiry;
        Schedule(TimeSpan.FromSeconds(granted * 0.8), () => SendRegister(_expiry));
    }
}
