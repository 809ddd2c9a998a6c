/*
 * Holds one call's state and a fixed table of allowed (state, trigger) moves; any pair that is not
 * in the table is refused and leaves the state unchanged. Ended has no entries as a source state,
 * so once a call reaches it, the state is final. A lock makes each read and each transition
 * atomic, so a SIP event and a user action racing on the same call cannot both apply.
 */
namespace TelephoneSip.Calls;

/// <summary>Machine à états pure (testable).</summary>
public sealed class CallStateMachine
{
    /// <summary>
    /// For example, Held with Resume gives Active, but Held with Hold or Answer is not in the table
    /// and is refused.
    /// </summary>
    private static readonly Dictionary<(CallState State, CallTrigger Trigger), CallState> Transitions = new()
    {
        [(CallState.Incoming, CallTrigger.Answer)] = CallState.Answering,
        [(CallState.Incoming, CallTrigger.Reject)] = CallState.Ended,
        [(CallState.Incoming, CallTrigger.RemoteCancel)] = CallState.Ended,
        [(CallState.Incoming, CallTrigger.RemoteHangup)] = CallState.Ended,

        [(CallState.Answering, CallTrigger.AnswerSucceeded)] = CallState.Active,
        [(CallState.Answering, CallTrigger.AnswerFailed)] = CallState.Ended,
        [(CallState.Answering, CallTrigger.RemoteCancel)] = CallState.Ended,
        [(CallState.Answering, CallTrigger.RemoteHangup)] = CallState.Ended,

        [(CallState.Active, CallTrigger.Hold)] = CallState.Held,
        [(CallState.Active, CallTrigger.LocalHangup)] = CallState.Ended,
        [(CallState.Active, CallTrigger.RemoteHangup)] = CallState.Ended,

        [(CallState.Held, CallTrigger.Resume)] = CallState.Active,
        [(CallState.Held, CallTrigger.LocalHangup)] = CallState.Ended,
        [(CallState.Held, CallTrigger.RemoteHangup)] = CallState.Ended,

        [(CallState.Dialing, CallTrigger.DialAnswered)] = CallState.Active,
        [(CallState.Dialing, CallTrigger.DialFailed)] = CallState.Ended,
        [(CallState.Dialing, CallTrigger.LocalHangup)] = CallState.Ended,
        [(CallState.Dialing, CallTrigger.RemoteHangup)] = CallState.Ended,
    };

    private readonly object _lock = new();
    private CallState _state;

    public CallStateMachine(CallState initial)
    {
        _state = initial;
    }

    public CallState State
    {
        get { lock (_lock) return _state; }
    }

    /// <summary>Tente la transition ; retourne faux si elle est invalide (ignorée).</summary>
    public bool TryFire(CallTrigger trigger, out CallState from, out CallState to)
    {
        lock (_lock)
        {
            from = _state;
            if (Transitions.TryGetValue((_state, trigger), out to))
            {
                _state = to;
                return true;
            }
            // On refusal, to is set equal to from, so callers can log the unchanged state.
            to = _state;
            return false;
        }
    }
}
