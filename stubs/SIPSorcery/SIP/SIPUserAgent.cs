// Stand-in for SIPSorcery (not served by any registry here): see README.md, "stubs/SIPSorcery".
// One call over the stand-in's UDP transport: INVITE with an SDP offer, CANCEL, BYE, hold and
// resume as re-INVITEs, REFER. No authentication, no retransmission.
using Microsoft.Extensions.Logging;
using SIPSorcery.Media;

namespace SIPSorcery.SIP.App;

public sealed class SIPCallDescriptor
{
    /// <summary>
    /// Unlike SIPSorcery's descriptor, which keeps them, this stub drops the password, route set,
    /// auth username, call direction, content and mangle address, so a call placed with it carries
    /// none of them.
    /// </summary>
    public SIPCallDescriptor(string username, string? password, string uri, string from, string to, string? routeSet,
        List<string>? customHeaders, string? authUsername, SIPCallDirection callDirection, string? contentType,
        string? content, System.Net.IPAddress? mangleIPAddress)
    {
        Username = username;
        Uri = uri;
        From = from;
        To = to;
        CustomHeaders = customHeaders;
        ContentType = contentType;
    }

    internal string Username { get; }
    internal string Uri { get; }
    internal string From { get; }
    internal string To { get; }
    internal List<string>? CustomHeaders { get; }
    internal string? ContentType { get; }
}

/// <summary>The answering side of an incoming INVITE, until the call is answered, rejected or cancelled.</summary>
public sealed class SIPServerUserAgent
{
    private readonly SIPTransport _transport;
    private int _finalSent;

    internal SIPServerUserAgent(SIPTransport transport, SIPRequest invite)
    {
        _transport = transport;
        CallRequest = invite;
    }

    internal SIPRequest CallRequest { get; }
    public bool IsCancelled { get; internal set; }
    internal string LocalTag { get; } = SIPUserAgent.NewTag();

    /// <summary>
    /// This stub ignores customHeaders, progressContentType and progressBody, so the provisional
    /// response has no extra headers or body, whereas SIPSorcery adds them.
    /// </summary>
    public void Progress(SIPResponseStatusCodesEnum progressStatus, string? reasonPhrase, string[]? customHeaders,
        string? progressContentType, string? progressBody)
    {
        if (Volatile.Read(ref _finalSent) == 0)
        {
            _ = _transport.SendResponseAsync(Response(progressStatus, reasonPhrase));
        }
    }

    /// <summary>
    /// As in Progress, customHeaders is ignored here, unlike SIPSorcery.
    /// </summary>
    public void Reject(SIPResponseStatusCodesEnum failureStatus, string? reasonPhrase, string[]? customHeaders)
    {
        if (TakeFinal())
        {
            _ = _transport.SendResponseAsync(Response(failureStatus, reasonPhrase));
        }
    }

    /// <summary>True for the one caller allowed to send the final response.</summary>
    internal bool TakeFinal() => Interlocked.Exchange(ref _finalSent, 1) == 0;

    internal SIPResponse Response(SIPResponseStatusCodesEnum status, string? reasonPhrase = null)
    {
        var response = SIPResponse.GetResponse(CallRequest, status, reasonPhrase);
        response.Header.To!.Tag = LocalTag;
        return response;
    }
}

public sealed class SIPUserAgent : IDisposable
{
    private static readonly TimeSpan NoResponseLimit = TimeSpan.FromSeconds(32);

    private readonly ILogger _logger = LogFactory.CreateLogger("SIPSorcery.SIP.App.SIPUserAgent");
    private readonly SIPTransport _transport;
    private readonly SIPEndPoint? _outboundProxy;
    private readonly Dictionary<int, TaskCompletionSource<SIPResponse>> _waiting = new();
    private VoIPMediaSession? _media;
    private SIPRequest? _clientInvite;
    private TaskCompletionSource<bool>? _calling;
    private Timer? _noResponse;
    private SIPServerUserAgent? _serverAgent;
    private bool _localHold;
    private bool _remoteHold;

    /// <summary>
    /// This stub ignores isTransportExclusive and answerSipAccount and always subscribes to the
    /// transport's requests and responses, filtering them by Call-ID, whereas SIPSorcery hooks the
    /// transport's requests only when it is exclusive.
    /// </summary>
    public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy, bool isTransportExclusive = false,
        object? answerSipAccount = null)
    {
        _transport = transport;
        _outboundProxy = outboundProxy;
        _transport.SIPTransportRequestReceived += OnRequest;
        _transport.ResponseReceived += OnResponse;
    }

    public event Action<SIPUserAgent, SIPResponse>? ClientCallRinging;
    public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;
    public event Action<SIPServerUserAgent>? ServerCallCancelled;
    public event Action<SIPDialogue>? OnCallHungup;
    public event Action? RemotePutOnHold;
    public event Action? RemoteTookOffHold;

    public SIPDialogue? Dialogue { get; private set; }

    private string? CallId => _clientInvite?.Header.CallId ?? _serverAgent?.CallRequest.Header.CallId;

    internal static string NewTag() => Guid.NewGuid().ToString("N")[..10];

    /// <summary>Places the call; true once answered, false on a final failure, a cancel or no response.</summary>
    public async Task<bool> Call(SIPCallDescriptor descriptor, VoIPMediaSession? mediaSession)
    {
        // No 401 or 407 challenge is answered and the INVITE is sent only once, unlike SIPSorcery,
        // which retransmits and authenticates with the descriptor's password.
        _media = mediaSession;
        var invite = new SIPRequest(SIPMethodsEnum.INVITE, SIPURI.ParseSIPURI(descriptor.Uri));
        var from = SIPUserFieldHeader.Split(descriptor.From);
        var to = SIPUserFieldHeader.Split(descriptor.To);
        invite.Header.From = new SIPFromHeader(from.Name, from.Uri, NewTag());
        invite.Header.To = new SIPToHeader(to.Name, to.Uri, null);
        invite.Header.CallId = Guid.NewGuid().ToString("N");
        invite.Header.CSeq = 1;
        invite.Header.CSeqMethod = SIPMethodsEnum.INVITE;
        invite.Header.Contact = $"<sip:{descriptor.Username}@{_transport.ContactHost}>";
        invite.Header.Other.AddRange(descriptor.CustomHeaders ?? []);
        invite.Header.ContentType = descriptor.ContentType ?? "application/sdp";
        invite.Body = mediaSession?.CreateSdp("sendrecv");
        _calling = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _clientInvite = invite;
        _noResponse = new Timer(_ => Fail("no response to the INVITE", null), null, NoResponseLimit, Timeout.InfiniteTimeSpan);
        await Send(invite).ConfigureAwait(false);
        return await _calling.Task.ConfigureAwait(false);
    }

    /// <summary>Sends CANCEL for a call not yet answered; the call then gives false.</summary>
    public void Cancel()
    {
        var invite = _clientInvite;
        if (invite == null || _calling == null || !_calling.TrySetResult(false))
        {
            return;
        }
        _noResponse?.Dispose();
        var cancel = new SIPRequest(SIPMethodsEnum.CANCEL, invite.URI);
        cancel.Header.CopyDialogFieldsFrom(invite.Header);
        cancel.Header.CSeqMethod = SIPMethodsEnum.CANCEL;
        _ = Send(cancel);
    }

    public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest)
    {
        _serverAgent = new SIPServerUserAgent(_transport, inviteRequest);
        return _serverAgent;
    }

    /// <summary>Sends 200 OK with the SDP answer and starts the media; false if the caller has cancelled.</summary>
    public async Task<bool> Answer(SIPServerUserAgent serverAgent, VoIPMediaSession? mediaSession)
    {
        if (serverAgent.IsCancelled || !serverAgent.TakeFinal())
        {
            return false;
        }
        _serverAgent = serverAgent;
        _media = mediaSession;
        var invite = serverAgent.CallRequest;
        mediaSession?.SetRemoteDescription(invite.Body);
        var ok = serverAgent.Response(SIPResponseStatusCodesEnum.Ok);
        var contact = $"<sip:{invite.Header.To?.ToURI.User}@{_transport.ContactHost}>";
        ok.Header.Contact = contact;
        ok.Header.ContentType = "application/sdp";
        ok.Body = mediaSession?.CreateSdp("sendrecv");
        Dialogue = new SIPDialogue(invite.Header.CallId, ok.Header.To!, invite.Header.From!, invite.Header.Contact,
            invite.RemoteSIPEndPoint!, contact, 0);
        await _transport.SendResponseAsync(ok).ConfigureAwait(false);
        mediaSession?.Start();
        return true;
    }

    /// <summary>Ends the established call with a BYE.</summary>
    public void Hangup()
    {
        var dialogue = Dialogue;
        Dialogue = null;
        if (dialogue != null)
        {
            _ = Send(dialogue.GetInDialogRequest(SIPMethodsEnum.BYE));
        }
    }

    public void PutOnHold()
    {
        _localHold = true;
        SendReinvite();
    }

    public void TakeOffHold()
    {
        _localHold = false;
        SendReinvite();
    }

    public Task SendDtmf(byte key) => _media?.SendDtmf(key) ?? Task.CompletedTask;

    /// <summary>REFER to another destination; true when the other party accepts it (2xx).</summary>
    public async Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct)
    {
        return await Refer($"<{destination}>", timeout, ct).ConfigureAwait(false);
    }

    /// <summary>REFER asking the other party to replace the given dialogue's call; true when accepted.</summary>
    public async Task<bool> AttendedTransfer(SIPDialogue transferee, TimeSpan timeout, CancellationToken ct)
    {
        var replaces = Uri.EscapeDataString($"{transferee.CallId};to-tag={transferee.RemoteTag};from-tag={transferee.LocalTag}");
        return await Refer($"<{transferee.RemoteTarget}?Replaces={replaces}>", timeout, ct).ConfigureAwait(false);
    }

    private async Task<bool> Refer(string referTo, TimeSpan timeout, CancellationToken ct)
    {
        var dialogue = Dialogue;
        if (dialogue == null)
        {
            return false;
        }
        var refer = dialogue.GetInDialogRequest(SIPMethodsEnum.REFER);
        refer.Header.Other.Add("Refer-To: " + referTo);
        var answer = new TaskCompletionSource<SIPResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_waiting)
        {
            _waiting[refer.Header.CSeq] = answer;
        }
        await Send(refer).ConfigureAwait(false);
        await Task.WhenAny(answer.Task, Task.Delay(timeout, ct)).ConfigureAwait(false);
        lock (_waiting)
        {
            _waiting.Remove(refer.Header.CSeq);
        }
        return answer.Task.IsCompleted && answer.Task.Result.StatusCode is >= 200 and < 300;
    }

    private void SendReinvite()
    {
        var dialogue = Dialogue;
        if (dialogue == null || _media == null)
        {
            return;
        }
        var reinvite = dialogue.GetInDialogRequest(SIPMethodsEnum.INVITE);
        reinvite.Header.ContentType = "application/sdp";
        reinvite.Body = _media.CreateSdp(_localHold ? "sendonly" : "sendrecv");
        _ = Send(reinvite);
    }

    private Task Send(SIPRequest request) => _transport.SendRequestAsync(_outboundProxy, request);

    private void Fail(string error, SIPResponse? response)
    {
        _noResponse?.Dispose();
        if (_calling == null || _calling.Task.IsCompleted)
        {
            return;
        }
        ClientCallFailed?.Invoke(this, error, response);
        _calling.TrySetResult(false);
    }

    private void OnResponse(SIPResponse response)
    {
        if (response.Header.CallId != CallId)
        {
            return;
        }
        var invite = _clientInvite;
        if (invite != null && response.Header.CSeqMethod == SIPMethodsEnum.INVITE && response.Header.CSeq == invite.Header.CSeq)
        {
            OnInviteResponse(invite, response);
            return;
        }
        if (response.Header.CSeqMethod == SIPMethodsEnum.INVITE && response.StatusCode >= 200 && Dialogue is { } dialogue)
        {
            // Re-INVITE answered: acknowledged within the dialogue.
            _ = Send(dialogue.Request(SIPMethodsEnum.ACK, response.Header.CSeq));
        }
        TaskCompletionSource<SIPResponse>? waiting;
        lock (_waiting)
        {
            _waiting.TryGetValue(response.Header.CSeq, out waiting);
        }
        if (response.StatusCode >= 200)
        {
            waiting?.TrySetResult(response);
        }
    }

    private void OnInviteResponse(SIPRequest invite, SIPResponse response)
    {
        if (response.StatusCode < 200)
        {
            _noResponse?.Dispose();
            if (response.StatusCode is 180 or 183)
            {
                ClientCallRinging?.Invoke(this, response);
            }
            return;
        }
        if (response.StatusCode >= 300)
        {
            var ack = new SIPRequest(SIPMethodsEnum.ACK, invite.URI);
            ack.Header.CopyDialogFieldsFrom(invite.Header);
            ack.Header.To = response.Header.To;
            ack.Header.CSeqMethod = SIPMethodsEnum.ACK;
            _ = Send(ack);
            Fail($"{response.StatusCode} {response.ReasonPhrase}", response);
            return;
        }
        if (Dialogue != null)
        {
            return;
        }
        var dialogue = new SIPDialogue(invite.Header.CallId, invite.Header.From!, response.Header.To!, response.Header.Contact,
            response.RemoteSIPEndPoint!, invite.Header.Contact!, invite.Header.CSeq);
        _ = Send(dialogue.Request(SIPMethodsEnum.ACK, invite.Header.CSeq));
        _noResponse?.Dispose();
        if (_calling!.Task.IsCompleted)
        {
            // Answered after a cancel: the call is no longer wanted.
            _ = Send(dialogue.GetInDialogRequest(SIPMethodsEnum.BYE));
            return;
        }
        Dialogue = dialogue;
        _media?.SetRemoteDescription(response.Body);
        _media?.Start();
        _calling.TrySetResult(true);
    }

    private async Task OnRequest(SIPEndPoint local, SIPEndPoint remote, SIPRequest request)
    {
        if (request.Header.CallId != CallId || request.Method == SIPMethodsEnum.ACK)
        {
            return;
        }
        switch (request.Method)
        {
            case SIPMethodsEnum.CANCEL:
                await Respond(request, SIPResponseStatusCodesEnum.Ok).ConfigureAwait(false);
                var serverAgent = _serverAgent;
                if (serverAgent != null && serverAgent.TakeFinal())
                {
                    serverAgent.IsCancelled = true;
                    await _transport.SendResponseAsync(serverAgent.Response(SIPResponseStatusCodesEnum.RequestTerminated)).ConfigureAwait(false);
                    ServerCallCancelled?.Invoke(serverAgent);
                }
                break;
            case SIPMethodsEnum.BYE:
                await Respond(request, SIPResponseStatusCodesEnum.Ok).ConfigureAwait(false);
                var dialogue = Dialogue;
                Dialogue = null;
                if (dialogue != null)
                {
                    OnCallHungup?.Invoke(dialogue);
                }
                break;
            case SIPMethodsEnum.INVITE when request.Header.To?.ToTag != null:
                await OnReinvite(request).ConfigureAwait(false);
                break;
            case SIPMethodsEnum.INVITE:
                break;
            case SIPMethodsEnum.REFER:
                await Respond(request, SIPResponseStatusCodesEnum.Accepted).ConfigureAwait(false);
                break;
            default:
                await Respond(request, SIPResponseStatusCodesEnum.Ok).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>The other party puts the call on hold (a=sendonly or a=inactive) or takes it off.</summary>
    private async Task OnReinvite(SIPRequest reinvite)
    {
        var held = reinvite.Body != null
            && (reinvite.Body.Contains("a=sendonly", StringComparison.Ordinal) || reinvite.Body.Contains("a=inactive", StringComparison.Ordinal));
        _media?.SetRemoteDescription(reinvite.Body);
        var ok = SIPResponse.GetResponse(reinvite, SIPResponseStatusCodesEnum.Ok, null);
        ok.Header.Contact = reinvite.Header.To?.ToURI is { } uri ? $"<sip:{uri.User}@{_transport.ContactHost}>" : null;
        ok.Header.ContentType = "application/sdp";
        ok.Body = _media?.CreateSdp(held ? "recvonly" : _localHold ? "sendonly" : "sendrecv");
        await _transport.SendResponseAsync(ok).ConfigureAwait(false);
        if (held != _remoteHold)
        {
            _remoteHold = held;
            _logger.LogDebug("Remote hold {Held} on {CallId}.", held, reinvite.Header.CallId);
            (held ? RemotePutOnHold : RemoteTookOffHold)?.Invoke();
        }
    }

    private Task Respond(SIPRequest request, SIPResponseStatusCodesEnum status) =>
        _transport.SendResponseAsync(SIPResponse.GetResponse(request, status, null));

    public void Dispose()
    {
        _noResponse?.Dispose();
        _transport.SIPTransportRequestReceived -= OnRequest;
        _transport.ResponseReceived -= OnResponse;
    }
}
