/*
 * Shared test fixtures. Line joins the history, SipService and CallManager, and registers account
 * 100 with a FarEnd on a free loopback UDP port. FarEnd is a SIPSorcery transport: it answers
 * REGISTER with the status chosen at construction, keeps the endpoint the line registered from,
 * and accepts or rejects the line's INVITEs according to AnswerWith. Dial sends its calls through
 * that endpoint, which is set only once a REGISTER has arrived, so Ring is meant to follow
 * Registered. TempFolder gives each fixture its own directory, and Wait polls a condition up to a
 * ten-second limit.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using TelephoneSip.Audio;
using TelephoneSip.Calls;
using TelephoneSip.Data;
using TelephoneSip.Logging;
using TelephoneSip.Sip;

namespace TelephoneSip.Tests;

/// <summary>
/// The project's line as App joins it (history, SipService, CallManager), registered with a far end
/// on 127.0.0.1 that is both the registrar and the other party of the calls.
/// </summary>
internal sealed class Line : IDisposable
{
    public readonly TempFolder Folder = new();
    public readonly FileLog Log;
    public readonly CallHistoryRepository History;
    public readonly SipService Sip;
    public readonly CallManager Calls;
    public readonly FarEnd Far;
    /// <summary>
    /// Every call CallManager announces through CallAdded lands here, so Ring can take it with a
    /// timeout.
    /// </summary>
    public readonly BlockingCollection<Call> Added = new();

    public Line(SIPResponseStatusCodesEnum registrarAnswer = SIPResponseStatusCodesEnum.Ok)
    {
        Log = new FileLog(Folder.Combine("logs"));
        var database = new Database(Folder.Combine("historique.db"), Log);
        database.Initialize();
        History = new CallHistoryRepository(database);
        Sip = new SipService(Log);
        // CallManager reaches audio and SIP only through these delegates: an audio factory taking
        // the secure flag, SipService's outgoing call builder and its number URI builder.
        Calls = new CallManager(History, secure => new CallAudio(-1, -1, secure), Sip.CreateOutgoingCall, Sip.BuildNumberUri, Log);
        // SIP's incoming calls go to CallManager, and the calls it shows are queued into Added.
        Sip.IncomingCall += Calls.OnIncomingCall;
        Calls.CallAdded += Added.Add;
        // The far end is created before Start because the account points at its port.
        Far = new FarEnd(registrarAnswer);
        // Account 100 with password secret registers over UDP to the far end on loopback.
        Sip.Start(new SipAccount("100", "secret", "127.0.0.1", Far.Port, SipTransportKind.Udp, 600, null, null), false);
    }

    /// <summary>Waits for the line to be registered.</summary>
    public Line Registered()
    {
        // Wait.Until fails the test if registration has not reached Connected within Wait.Limit.
        Wait.Until(() => Sip.State == RegistrationState.Connected);
        return this;
    }

    /// <summary>The far end calls the line; the call is the one CallManager shows.</summary>
    public (SIPUserAgent Caller, Task<bool> Answered, Call Call) Ring(string from = "0612345678")
    {
        var (caller, answered) = Far.Dial(from);
        // TryTake fails the test with "no call shown" if CallManager raises nothing within the
        // limit.
        Assert.True(Added.TryTake(out var call, Wait.Limit), "no call shown");
        return (caller, answered, call!);
    }

    /// <summary>
    /// Finds a call's history row by HistoryId; Single throws if the row is missing.
    /// </summary>
    public CallRecord Record(Call call) => History.GetRecent(-1).Single(r => r.Id == call.HistoryId);

    public void Dispose()
    {
        Sip.Dispose();
        Far.Dispose();
        Log.Dispose();
        Folder.Dispose();
    }
}

/// <summary>The other side, built from the SIP stand-in's public types.</summary>
internal sealed class FarEnd : IDisposable
{
    private readonly SIPResponseStatusCodesEnum _registrarAnswer;
    private readonly List<IDisposable> _owned = new();

    public FarEnd(SIPResponseStatusCodesEnum registrarAnswer)
    {
        _registrarAnswer = registrarAnswer;
        Port = FreeUdpPort();
        Transport.AddSIPChannel(new SIPUDPChannel(new IPEndPoint(IPAddress.Loopback, Port)));
        Transport.SIPTransportRequestReceived += OnRequest;
    }

    public SIPTransport Transport { get; } = new();
    public int Port { get; }

    /// <summary>Where the line registered from.</summary>
    public SIPEndPoint? LineEndPoint { get; private set; }

    /// <summary>How the far end answers the calls the line places: 200 with media, or this failure.</summary>
    public SIPResponseStatusCodesEnum AnswerWith { get; set; } = SIPResponseStatusCodesEnum.Ok;

    /// <summary>The user agents of the calls the line placed to the far end.</summary>
    public BlockingCollection<SIPUserAgent> Called { get; } = new();

    /// <summary>
    /// Every request the line sends is queued here in arrival order, for tests to inspect.
    /// </summary>
    public ConcurrentQueue<SIPRequest> Received { get; } = new();

    /// <summary>
    /// Calls the line from the given number, with a display name, using LineEndPoint as outbound
    /// proxy. The returned task tells whether the call was answered, and the user agent is kept in
    /// _owned so Dispose ends it.
    /// </summary>
    public (SIPUserAgent, Task<bool>) Dial(string from)
    {
        var caller = new SIPUserAgent(Transport, LineEndPoint);
        _owned.Add(caller);
        var descriptor = new SIPCallDescriptor(from, null, "sip:100@127.0.0.1", $"\"Jean Dupont\" <sip:{from}@127.0.0.1>",
            "<sip:0140000000@127.0.0.1>", null, null, null, SIPCallDirection.Out, "application/sdp", null, null);
        return (caller, caller.Call(descriptor, Media()));
    }

    private SIPSorcery.Media.VoIPMediaSession Media()
    {
        // Each side has its own CallAudio whose Session carries the media; it is owned so Dispose
        // releases it.
        var audio = new CallAudio(-1, -1);
        _owned.Add(audio);
        return audio.Session;
    }

    private async Task OnRequest(SIPEndPoint local, SIPEndPoint remote, SIPRequest request)
    {
        // Each request is recorded before it is handled, whatever its method.
        Received.Enqueue(request);
        if (request.Method == SIPMethodsEnum.REGISTER)
        {
            LineEndPoint = remote;
            await Transport.SendResponseAsync(SIPResponse.GetResponse(request, _registrarAnswer, null));
        }
        else if (request.Method == SIPMethodsEnum.INVITE && request.Header.To?.ToTag == null)
        {
            var callee = new SIPUserAgent(Transport, null);
            _owned.Add(callee);
            var uas = callee.AcceptCall(request);
            if (AnswerWith == SIPResponseStatusCodesEnum.Ok)
            {
                // Answer is not awaited, so the request handler returns at once.
                _ = callee.Answer(uas, Media());
            }
            else
            {
                uas.Reject(AnswerWith, null, null);
            }
            // The callee is published whether the call was answered or rejected, so tests can wait
            // on Called either way.
            Called.Add(callee);
        }
    }

    private static int FreeUdpPort()
    {
        // Binding to port 0 lets the system pick a free port, which is freed when the probe is
        // disposed and then given to the SIP channel.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    public void Dispose()
    {
        Transport.Shutdown();
        // The transport stops first, then every user agent and audio session created by this far
        // end is disposed.
        _owned.ForEach(o => o.Dispose());
    }
}

internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance creates a new uniquely named directory when it is constructed.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("allodesk-").FullName;

    public string Combine(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // An IOException, such as a file still held open, is swallowed so that cleanup does not
        // fail the test.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

internal static class Wait
{
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

    public static void Until(Func<bool> condition, string? what = null)
    {
        // The deadline is taken once from UtcNow, before the first check.
        var end = DateTime.UtcNow + Limit;
        while (!condition())
        {
            // The condition is checked before the deadline, so a condition already true returns at
            // once; after the limit the assertion fails and shows the optional description.
            Assert.True(DateTime.UtcNow < end, "timed out waiting: " + what);
            Thread.Sleep(20);
        }
    }
}
