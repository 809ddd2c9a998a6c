using TelephoneSip.Audio;
using TelephoneSip.Sip;

namespace TelephoneSip.Calls;

/// <summary>
/// Un appel suivi par <see cref="CallManager"/> : sa jambe SIP, son état métier, son audio et
/// ce qu'il en restera dans l'historique.
/// </summary>
public sealed class Call
{
    private readonly CallStateMachine _machine;

    /// <summary>Passe à 1 à la clôture (Interlocked), pour ne clôturer l'appel qu'une fois.</summary>
    public int FinishedFlag;

    public Call(SipCallLeg leg)
    {
        Leg = leg;
        _machine = new CallStateMachine(leg.IsOutgoing ? CallState.Dialing : CallState.Incoming);
        StartedAt = DateTimeOffset.Now;
    }

    public SipCallLeg Leg { get; }
    public CallState State => _machine.State;

    public bool TryFire(CallTrigger trigger, out CallState from, out CallState to) => _machine.TryFire(trigger, out from, out to);

    /// <summary>Numéro de l'appelant ; pour un appel sortant, le numéro composé.</summary>
    public string CallerNumber => Leg.CallerNumber;
    public string? CallerName => Leg.CallerName;
    public string? CalledNumber => Leg.CalledNumber;
    public bool IsOutgoing => Leg.IsOutgoing;
    public DateTimeOffset StartedAt { get; }

    /// <summary>Ligne de l'historique ; 0 si elle n'a pas pu être écrite.</summary>
    public long HistoryId { get; set; }
    public CallAudio? Audio { get; set; }
    public DateTimeOffset? AnsweredAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public CallOutcome Outcome { get; set; }
    public bool IsMuted { get; set; }
    public bool IsRemoteRinging { get; set; }
    public bool IsOnRemoteHold { get; set; }
    public string? FailureReason { get; set; }
    public bool RejectedByUser { get; set; }
    public bool CancelledByUser { get; set; }
}
