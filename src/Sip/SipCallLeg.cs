using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using TelephoneSip.Audio;

namespace TelephoneSip.Sip;

/// <summary>
/// Côté SIP d'un appel, sur le <see cref="SIPUserAgent"/> de SIPSorcery : numérotation ou
/// décroché, refus, raccroché, attente, touches, transferts, et les événements du correspondant.
/// Créée par <see cref="SipService"/>.
/// </summary>
public sealed class SipCallLeg : IDisposable
{
    private static readonly TimeSpan TransferTimeout = TimeSpan.FromSeconds(10);

    private readonly SIPUserAgent _userAgent;
    private readonly SIPTransport _transport;
    private readonly SIPCallDescriptor? _descriptor;
    private readonly SIPServerUserAgent? _serverAgent;
    private SIPResponse? _failureResponse;
    private string? _failureError;

    /// <summary>Appel sortant, prêt à être numéroté par <see cref="DialAsync"/>.</summary>
    public SipCallLeg(SIPUserAgent userAgent, SIPTransport transport, SIPCallDescriptor descriptor, string dialNumber)
    {
        _userAgent = userAgent;
        _transport = transport;
        _descriptor = descriptor;
        IsOutgoing = true;
        CallerNumber = dialNumber;
        Subscribe();
    }

    /// <summary>Appel entrant : l'appelant entend la sonnerie dès la création.</summary>
    public SipCallLeg(SIPUserAgent userAgent, SIPTransport transport, SIPServerUserAgent serverAgent, SIPRequest invite)
    {
        _userAgent = userAgent;
        _transport = transport;
        _serverAgent = serverAgent;
        CallerNumber = invite.Header.From?.FromURI.User ?? "";
        CallerName = string.IsNullOrWhiteSpace(invite.Header.From?.FromName) ? null : invite.Header.From.FromName;
        CalledNumber = invite.Header.To?.ToURI.User;
        SipCallId = invite.Header.CallId;
        var sdp = invite.Body ?? "";
        OffersSecureMedia = sdp.Contains("RTP/SAVP", StringComparison.Ordinal) || sdp.Contains("a=crypto", StringComparison.Ordinal);
        Subscribe();
        serverAgent.Progress(SIPResponseStatusCodesEnum.Ringing, null, null, null, null);
    }

    /// <summary>Numéro de l'appelant d'un appel entrant, ou numéro composé d'un appel sortant.</summary>
    public string CallerNumber { get; }
    public string? CallerName { get; }

    /// <summary>Numéro sur lequel l'appel entrant est arrivé.</summary>
    public string? CalledNumber { get; }
    public string? SipCallId { get; }
    public bool IsOutgoing { get; }
    public bool IsCancelledByCaller => _serverAgent?.IsCancelled ?? false;

    /// <summary>L'offre SDP de l'appel entrant propose le chiffrement du son (SRTP).</summary>
    public bool OffersSecureMedia { get; }

    public event Action? RemoteRinging;
    public event Action? RemoteCancelled;
    public event Action? RemoteHungUp;
    public event Action<bool>? RemoteHoldChanged;

    private void Subscribe()
    {
        _userAgent.ClientCallRinging += (_, _) => RemoteRinging?.Invoke();
        _userAgent.ClientCallFailed += (_, error, response) =>
        {
            _failureError = error;
            _failureResponse = response;
        };
        _userAgent.ServerCallCancelled += _ => RemoteCancelled?.Invoke();
        _userAgent.OnCallHungup += _ => RemoteHungUp?.Invoke();
        _userAgent.RemotePutOnHold += () => RemoteHoldChanged?.Invoke(true);
        _userAgent.RemoteTookOffHold += () => RemoteHoldChanged?.Invoke(false);
    }

    /// <summary>Numérote ; vrai quand le correspondant a décroché.</summary>
    public Task<bool> DialAsync(CallAudio audio) => _userAgent.Call(_descriptor!, audio.Session);

    /// <summary>Décroche ; vrai quand la réponse est partie.</summary>
    public Task<bool> AnswerAsync(CallAudio audio) => _userAgent.Answer(_serverAgent!, audio.Session);

    /// <summary>Refuse l'appel entrant : 603 Decline, ou 486 Busy Here.</summary>
    public void Reject(bool decline) => _serverAgent?.Reject(
        decline ? SIPResponseStatusCodesEnum.Decline : SIPResponseStatusCodesEnum.BusyHere, null, null);

    public void Hangup() => _userAgent.Hangup();

    public void CancelDial() => _userAgent.Cancel();

    public void Hold() => _userAgent.PutOnHold();

    public void Resume() => _userAgent.TakeOffHold();

    /// <summary>Touche envoyée comme événement RTP (RFC 4733).</summary>
    public Task SendDtmfAsync(byte key) => _userAgent.SendDtmf(key);

    /// <summary>Touche envoyée par un SIP INFO dans le dialogue (application/dtmf-relay).</summary>
    public Task SendDtmfInfoAsync(char key)
    {
        var dialogue = _userAgent.Dialogue;
        if (dialogue == null)
        {
            return Task.CompletedTask;
        }
        var info = dialogue.GetInDialogRequest(SIPMethodsEnum.INFO);
        info.Header.ContentType = "application/dtmf-relay";
        info.Body = $"Signal={key}\r\nDuration=160\r\n";
        return _transport.SendRequestAsync(info);
    }

    /// <summary>Transfert aveugle (REFER) ; vrai quand l'opérateur l'accepte.</summary>
    public Task<bool> BlindTransferAsync(string uri) =>
        _userAgent.BlindTransfer(SIPURI.ParseSIPURI(uri), TransferTimeout, CancellationToken.None);

    /// <summary>Met le correspondant de cet appel en relation avec celui de <paramref name="target"/>.</summary>
    public Task<bool> AttendedTransferAsync(SipCallLeg target)
    {
        var dialogue = target._userAgent.Dialogue;
        return dialogue == null
            ? Task.FromResult(false)
            : _userAgent.AttendedTransfer(dialogue, TransferTimeout, CancellationToken.None);
    }

    /// <summary>Cause courte de l'échec d'un appel sortant, pour l'utilisateur.</summary>
    public string FailureText => _failureResponse?.StatusCode switch
    {
        null or 408 or 480 => "pas de réponse",
        486 or 600 => "occupé",
        603 => "refusé",
        404 or 484 or 604 => "numéro inconnu",
        487 => "annulé",
        401 or 403 or 407 => "refusé par l'opérateur",
        >= 500 => "erreur de l'opérateur",
        _ => "non abouti",
    };

    /// <summary>Statut et raison de l'échec, pour le journal.</summary>
    public string FailureMessage => _failureResponse == null
        ? _failureError ?? ""
        : $"SIP {_failureResponse.StatusCode} {_failureResponse.ReasonPhrase}";

    public void Dispose() => _userAgent.Dispose();
}
