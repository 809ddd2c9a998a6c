/*
 * Runs the line and call jobs end to end against a far end on 127.0.0.1. Each test builds a Line
 * and waits for it to register, then places or receives calls through the far end's user agents.
 * It checks the call states, the history rows and the SIP requests the far end received, polling
 * with Wait.Until wherever the result arrives from the network.
 */
using SIPSorcery.SIP;
using TelephoneSip.Calls;
using TelephoneSip.Data;
using TelephoneSip.Sip;

namespace TelephoneSip.Tests;

/// <summary>The line and call jobs, through SipService and CallManager against a far end on 127.0.0.1.</summary>
public class CallFlowTests
{
    [Fact]
    public void Line_registers_and_a_refused_registration_is_an_error()
    {
        // The first line is disposed at the end of this block, before the refused one is created.
        using (var line = new Line())
        {
            line.Registered();
        }

        using var refused = new Line(SIPResponseStatusCodesEnum.Forbidden);
        // A 403 Forbidden from the far end leaves the line in Error, with the French message about
        // a refused login.
        Wait.Until(() => refused.Sip.State == RegistrationState.Error);
        Assert.Equal("Identifiant ou mot de passe refusé par le serveur.", refused.Sip.StateDetail);
    }

    [Fact]
    public async Task Incoming_call_rings_is_answered_and_hung_up_by_the_caller()
    {
        using var line = new Line().Registered();
        // Ring gives the far end's agent, the far end's pending Call result and the local call it
        // produced.
        var (caller, answered, call) = line.Ring();
        Assert.Equal(CallState.Incoming, call.State);
        Assert.Equal("0612345678", call.CallerNumber);
        Assert.Equal(CallRecord.StatusInProgress, line.Record(call).Status);

        await line.Calls.AnswerAsync(call);
        Assert.Equal(CallState.Active, call.State);
        // The far end's Call gives true only once it has received the 200 OK.
        Assert.True(await answered);

        // The far end sends the BYE, so the local call reaches Ended without any local action, and
        // its record keeps both timestamps.
        caller.Hangup();
        Wait.Until(() => call.State == CallState.Ended);
        var record = line.Record(call);
        Assert.Equal(CallRecord.StatusAnswered, record.Status);
        Assert.NotNull(record.AnsweredAt);
        Assert.NotNull(record.EndedAt);
    }

    [Fact]
    public async Task Incoming_call_cancelled_is_missed_and_rejected_is_refused_then_rings_silently()
    {
        using var line = new Line().Registered();
        var (caller, _, cancelled) = line.Ring("0611111111");
        // A CANCEL before the answer turns the call into a missed one rather than a rejected one.
        caller.Cancel();
        Wait.Until(() => cancelled.State == CallState.Ended);
        Assert.Equal(CallRecord.StatusMissed, line.Record(cancelled).Status);

        var (_, answered, rejected) = line.Ring("0622222222");
        await line.Calls.RejectAsync(rejected);
        Assert.False(await answered);
        Assert.Equal(CallRecord.StatusRejected, line.Record(rejected).Status);

        // Presented again by the operator straight after the refusal: no new card, no new row.
        var rows = line.History.GetRecent(-1).Count;
        // Same digits as the rejected number, written with spaces.
        var (again, againAnswered) = line.Far.Dial("06 22 22 22 22");
        Thread.Sleep(500);
        Assert.Empty(line.Added);
        Assert.Equal(rows, line.History.GetRecent(-1).Count);
        // Cancelling lets the far end's Call finish with false, so the test does not wait on it.
        again.Cancel();
        Assert.False(await againAnswered);
    }

    [Fact]
    public async Task Do_not_disturb_refuses_at_once_as_missed()
    {
        using var line = new Line().Registered();
        line.Calls.DoNotDisturb = true;
        var (_, answered) = line.Far.Dial("0633333333");
        // With do not disturb the far end is refused without ringing, and the only history row is
        // missed, with "Ne pas déranger" in its notes.
        Assert.False(await answered);
        Wait.Until(() => line.History.GetRecent(-1).Any(r => r.Status == CallRecord.StatusMissed));
        var record = line.History.GetRecent(-1).Single();
        Assert.Equal("Ne pas déranger", record.Notes);
        Assert.Empty(line.Added);
    }

    [Fact]
    public async Task Outgoing_call_answered_is_active_and_refused_is_not_connected()
    {
        using var line = new Line().Registered();
        // DialAsync gives null for both the answered and the busy call here; the outcome only
        // shows on the call taken from Added.
        Assert.Null(await line.Calls.DialAsync("0644444444"));
        Assert.True(line.Added.TryTake(out var answered, Wait.Limit));
        Wait.Until(() => answered!.State == CallState.Active);
        Assert.Equal("0644444444", line.Far.Received.Single(r => r.Method == SIPMethodsEnum.INVITE).URI.User);
        await line.Calls.HangupAsync(answered!);
        // The line names the loopback address, never another of this machine, in Via, Contact and SDP.
        Assert.All(line.Far.Received.SelectMany(r => r.ToString().Split("\r\n"))
            .Where(l => l.StartsWith("Via:") || l.StartsWith("Contact:") || l.StartsWith("c=")),
            l => Assert.Contains("127.0.0.1", l));

        // The far end now answers 486 Busy Here, which the line reports as "occupé" and records as
        // not connected.
        line.Far.AnswerWith = SIPResponseStatusCodesEnum.BusyHere;
        Assert.Null(await line.Calls.DialAsync("0655555555"));
        Assert.True(line.Added.TryTake(out var busy, Wait.Limit));
        Wait.Until(() => busy!.State == CallState.Ended);
        Assert.Equal("occupé", busy!.FailureReason);
        Assert.Equal(CallRecord.StatusNotConnected, line.Record(busy).Status);
    }

    [Fact]
    public async Task Second_answer_holds_the_first_transfer_ends_the_call_and_info_carries_the_key()
    {
        using var line = new Line().Registered();
        var (first, _, firstCall) = line.Ring("0611111111");
        await line.Calls.AnswerAsync(firstCall);
        var heldSeen = new TaskCompletionSource();
        // The far end's agent raises this when the line's re-INVITE carries a=sendonly or
        // a=inactive.
        first.RemotePutOnHold += () => heldSeen.TrySetResult();

        var (_, _, secondCall) = line.Ring("0622222222");
        // Answering a second call puts the first one on hold.
        await line.Calls.AnswerAsync(secondCall);
        Assert.Equal(CallState.Held, firstCall.State);
        Assert.Equal(CallState.Active, secondCall.State);
        await heldSeen.Task.WaitAsync(Wait.Limit);

        // In SIP INFO mode the key travels as an INFO request whose body contains "Signal=5".
        line.Calls.DtmfMode = DtmfMode.SipInfo;
        await line.Calls.SendDtmfAsync(secondCall, '5');
        Wait.Until(() => line.Far.Received.Any(r => r.Method == SIPMethodsEnum.INFO && r.Body!.Contains("Signal=5")));

        // A blind transfer ends the local call; the REFER names the target number at the loopback
        // address.
        Assert.Null(await line.Calls.TransferAsync(secondCall, "0699999999"));
        Assert.Equal(CallState.Ended, secondCall.State);
        var refer = line.Far.Received.Single(r => r.Method == SIPMethodsEnum.REFER);
        Assert.Contains("0699999999@127.0.0.1", refer.ToString());
    }
}
