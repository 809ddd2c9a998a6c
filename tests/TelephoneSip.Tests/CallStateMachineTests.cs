/*
 * Checks that the call state machine refuses triggers that do not fit a state, such as answering
 * an active call, and keeps that state as both from and to.
 */
using TelephoneSip.Calls;

namespace TelephoneSip.Tests;

public class CallStateMachineTests
{
    [Theory]
    [InlineData(CallState.Incoming, CallTrigger.LocalHangup)]
    [InlineData(CallState.Incoming, CallTrigger.Hold)]
    [InlineData(CallState.Active, CallTrigger.RemoteCancel)]
    [InlineData(CallState.Active, CallTrigger.Answer)]
    [InlineData(CallState.Held, CallTrigger.Hold)]
    [InlineData(CallState.Dialing, CallTrigger.Reject)]
    [InlineData(CallState.Ended, CallTrigger.RemoteHangup)]
    public void Refused_transition_leaves_the_state_unchanged(CallState state, CallTrigger trigger)
    {
        var machine = new CallStateMachine(state);
        Assert.False(machine.TryFire(trigger, out var from, out var to));
        Assert.Equal(state, from);
        Assert.Equal(state, to);
        Assert.Equal(state, machine.State);
    }
}
