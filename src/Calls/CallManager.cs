/*
 * Drives every phone call: each SIP leg is wrapped in a Call whose state machine decides which
 * user actions and network events take effect, while this manager opens audio, writes history rows
 * and raises events for the UI. Incoming calls enter through OnIncomingCall, and outgoing ones
 * through DialAsync, which registers the call under the _gate semaphore and then lets
 * CompleteDialAsync wait for the answer outside it. Most user actions take _gate, fire a trigger
 * and act only if the transition happened. Every path that ends a call goes through Finish, which
 * runs once per call, picks the history status, removes the call from _calls and releases audio at
 * once and the SIP leg five seconds later. _calls has its own lock, _listLock, so Snapshot can be
 * read from any thread without waiting on _gate.
 */
using TelephoneSip.Audio;
using TelephoneSip.Data;
using TelephoneSip.Logging;
using TelephoneSip.Sip;

namespace TelephoneSip.Calls;

/// <summary>Moteur des appels : orchestre statut SIP, état métier, audio et historique.</summary>
public sealed class CallManager
{
    private const string Category = "Appels";

    private readonly CallHistoryRepository _history;
    /// <summary>
    /// Called with true for outgoing calls and with the leg's OffersSecureMedia value when
    /// answering; it may throw, and each caller turns that into an audio failure.
    /// </summary>
    private readonly Func<bool,CallAudio> _audioFactory;
    /// <summary>
    /// DialAsync reads a null result as a disconnected line and an exception as a failed
    /// preparation.
    /// </summary>
    private readonly Func<string,SipCallLeg> _outgoingLegFactory;
    /// <summary>
    /// A null result means the transfer target cannot be built, and TransferAsync reports the line
    /// as not configured.
    /// </summary>
    private readonly Func<string,string?> _numberUriBuilder;
    private readonly FileLog _log;

    // Toutes les opérations sont sérialisées par ce verrou.
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards only _calls and is never held across an await, so Snapshot and LiveCount do not wait
    /// for an operation that is blocked on the network.
    /// </summary>
    private readonly object _listLock = new();
    private readonly List<Call> _calls = [];

    /// <summary>
    /// Passed to Leg.Reject only for rejections by the user; do-not-disturb and the end of a silent
    /// ring always pass false.
    /// </summary>
    public bool RejectWithDecline { get; set; } = true;

    // Appelants refusés récemment : si l'opérateur représente l'appel dans la foulée, on le
    // laisse sonner sans notification, sinon chaque représentation du même appel ferait
    // sonner le téléphone.
    private readonly Dictionary<string,DateTimeOffset> _recentRejections = new();
    /// <summary>
    /// For example, after a rejection at t = 0, a new INVITE from the same number at t = 4 s rings
    /// silently, but one at t = 6 s is handled as a normal call.
    /// </summary>
    private static readonly TimeSpan RepresentationWindow = TimeSpan.FromSeconds(5);

    // Appels reçus laissés sonner sans aucune notification. Au-delà de ce délai, on met fin
    // à l'appel côté réseau.
    private static readonly TimeSpan SilentRingLimit = TimeSpan.FromSeconds(45);

    public CallManager(
        CallHistoryRepository history,
        Func<bool,CallAudio> audioFactory,
        Func<string,SipCallLeg> outgoingLegFactory,
        Func<string,string?> numberUriBuilder,
        FileLog log)
    {
        _history = history;
        _audioFactory = audioFactory;
        _outgoingLegFactory = outgoingLegFactory;
        _numberUriBuilder = numberUriBuilder;
        _log = log;
    }

    /// <summary>Mode d'envoi des touches déclenchées manuellement (réglage Paramètres).</summary>
    public DtmfMode DtmfMode { get; set; }

    /// <summary>Ne pas déranger : les appels reçus sont refusés et notés comme manqués.</summary>
    public bool DoNotDisturb { get; set; }

    /// <summary>La liste des appels (ou un état d'un appel) a changé : rafraîchir l'historique.</summary>
    public event Action? HistoryChanged;

    /// <summary>
    /// CallAdded fires once per call, after the call is in _calls; CallChanged fires on every state
    /// or flag change, including the last one from Finish.
    /// </summary>
    public event Action<Call>? CallAdded;
    public event Action<Call>? CallChanged;

    /// <summary>Erreur à montrer à l'utilisateur (ex. micro indisponible au décroché).</summary>
    public event Action<string>? UserError;

    /// <summary>Copie de la liste des appels vivants, dans l'ordre de création (thread UI).</summary>
    public List<Call> Snapshot()
    {
        // Returns a copy so callers can iterate while other threads add or remove calls.
        lock (_listLock)
        {
            return [.. _calls];
        }
    }

    public int LiveCount
    {
        get { lock (_listLock) { return _calls.Count; } }
    }

    // --- entrants -------------------------------------------------------

    public void OnIncomingCall(SipCallLeg leg)
    {
        // An empty key turns off both rejection checks, so a caller with no usable number is never
        // silenced.
        var callerKey = Core.PhoneNumberFormatter.ToKey(leg.CallerNumber);

        // Checked before DoNotDisturb, so a re-presented call rings silently even in
        // do-not-disturb mode and gets no history row.
        if (WasJustRejected(callerKey))
        {
            _log.Info(Category, $"{leg.CallerNumber} : appel représenté par l'opérateur juste après un refus, laissé sonner sans notification.");
            RingSilently(leg, callerKey);
            return;
        }

        if (DoNotDisturb)
        {
            _log.Info(Category, $"{leg.CallerNumber} : appel refusé (ne pas déranger).");

            // The same instant is used as both start and end, so the row is closed with a duration
            // of 0 and the status "manque".
            var startedAt = DateTimeOffset.Now;
            TryRun(() =>
            {
                var id = _history.InsertIncoming(leg.SipCallId, leg.CallerNumber, leg.CallerName, leg.CalledNumber,
                    startedAt);
                _history.UpdateNotes(id, "Ne pas déranger");
                _history.Close(id, startedAt, 0, "manque");
            }, "historique (ne pas déranger)");

            TryRun(() => leg.Reject(false), "refus (ne pas déranger)");
            RememberRejection(callerKey);

            // This leg never enters _calls and never reaches Finish, so it is released here after
            // the same 5 s delay that Finish uses.
            Task.Delay(5000).ContinueWith(_ => TryRun(() => leg.Dispose(), "libération SIP"));

            HistoryChanged?.Invoke();
            return;
        }

        // If the history insert fails, the call still goes ahead with HistoryId left unset, and
        // SaveNote then skips it.
        var call = new Call(leg);
        try
        {
            call.HistoryId = _history.InsertIncoming(leg.SipCallId, call.CallerNumber, call.CallerName, call.CalledNumber,
                call.StartedAt);
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Écriture de l'historique impossible.", ex);
        }

        // These handlers can fire after the call has ended; Fire then refuses the trigger, so
        // OnRemoteEnded does not finish the call twice.
        leg.RemoteCancelled += () => OnRemoteEnded(call, CallTrigger.RemoteCancel);
        leg.RemoteHungUp += () => OnRemoteEnded(call, CallTrigger.RemoteHangup);
        leg.RemoteHoldChanged += held => { call.IsOnRemoteHold = held; RaiseChanged(call); };

        // Added before CallAdded is raised, so handlers already find the call in Snapshot.
        lock (_listLock)
        {
            _calls.Add(call);
        }
        // L'appelant a pu annuler avant que les événements soient écoutés : on consulte
        // l'état directement, sinon la fiche resterait sur un appel mort.
        CallAdded?.Invoke(call);
        if (leg.IsCancelledByCaller)
        {
            OnRemoteEnded(call, CallTrigger.RemoteCancel);
        }
    }

    // Appel représenté juste après un refus : on le laisse s'arrêter de lui-même sans
    // notification ; passé SilentRingLimit, on y met fin côté réseau.
    private void RingSilently(SipCallLeg leg, string callerKey)
    {
        // An int so that Interlocked.Exchange can make sure only the first of the cancel, hangup
        // and timer paths runs the cleanup.
        var finished = 0;
        void Finish(bool release)
        {
            if (Interlocked.Exchange(ref finished, 1) != 0)
            {
                return;
            }

            // Only the timer passes true; when the caller ends the call, the network session is
            // already over and needs no reject.
            if (release)
            {
                TryRun(() => leg.Reject(false), "fin de la sonnerie muette");
            }

            // Re-arms the 5 s window from the end of the silent ring, so a further re-presentation
            // right after also rings silently.
            RememberRejection(callerKey);
            Task.Delay(5000).ContinueWith(_ => TryRun(() => leg.Dispose(), "libération SIP"));
        }

        leg.RemoteCancelled += () => Finish(false);
        leg.RemoteHungUp += () => Finish(false);
        // The timer is never cancelled; if the caller ended the call first, Finish returns at once
        // when the timer fires.
        _ = Task.Delay(SilentRingLimit).ContinueWith(_ => Finish(true));

        // L'origine a pu annuler entre la prise en compte de l'INVITE et l'écoute de
        // l'événement.
        if (leg.IsCancelledByCaller)
        {
            Finish(false);
        }
    }

    private void RememberRejection(string callerKey)
    {
        // Empty keys are not stored, matching WasJustRejected, which never matches them.
        if (callerKey.Length == 0)
        {
            return;
        }

        lock (_recentRejections)
        {
            _recentRejections[callerKey] = DateTimeOffset.Now;
        }
    }

    private bool WasJustRejected(string callerKey)
    {
        if (callerKey.Length == 0)
        {
            return false;
        }

        lock (_recentRejections)
        {
            // True only if this number was rejected less than RepresentationWindow ago; older
            // entries stay in the dictionary but no longer match.
            return _recentRejections.TryGetValue(callerKey, out var at)
                   && DateTimeOffset.Now - at < RepresentationWindow;
        }
    }

    // --- sortant --------------------------------------------------------

    /// <summary>Lance un appel sortant réel. Retourne un message d'erreur, ou null si lancé.</summary>
    public async Task<string?> DialAsync(string dialNumber)
    {
        // Le micro est ouvert AVANT l'envoi du SIP et passé à la jambe.
        Call? call = null;
        // Held while the leg is created, the call is registered, other calls are put on hold and
        // audio is opened; it is released before the network wait.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
        SipCallLeg leg;
        try
        {
            // Exceptions are turned into a message for the user instead of being thrown.
            leg = _outgoingLegFactory(dialNumber);
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Préparation de l'appel sortant impossible.", ex);
            return "L'appel n'a pas pu être lancé : " + ex.Message;
        }

        if (leg is null)
        {
            return "La ligne n'est pas connectée : impossible d'appeler pour le moment.";
        }

        call = new Call(leg);
        // A failed history insert is only logged; the call still goes ahead.
        TryRun(() => call.HistoryId = _history.InsertOutgoing(call.CallerNumber, call.StartedAt), "historique (appel sortant)");

        // --- Câblage des événements d'appel sortant.

        leg.RemoteRinging += () =>
        {
            // Only the first ringing signal while Dialing raises CallChanged; repeats and late
            // signals are ignored.
            if (call.State == CallState.Dialing && !call.IsRemoteRinging)
            {
                call.IsRemoteRinging = true;
                RaiseChanged(call);
            }
        };

        leg.RemoteHungUp += () => OnRemoteEnded(call, CallTrigger.RemoteHangup);
        leg.RemoteHoldChanged += held => { call.IsOnRemoteHold = held; RaiseChanged(call); };

        // L'appel entre dans la liste dès maintenant : un appel lancé puis raccroché avant
        // réponse doit apparaître comme appel non abouti.
        lock (_listLock)
        {
            _calls.Add(call);
        }

        _log.Info(Category, $"{call.CallerNumber} : appel sortant lancé.");
        CallAdded?.Invoke(call);

        // La ligne peut héberger plusieurs sessions, mais une seule est en communication
        // à la fois : l'ancienne passe en attente avant les sonneries de la nouvelle.
        await HoldOthersAsync(call).ConfigureAwait(false);
        try
        {
            // Audio is opened after the SIP leg exists but before it dials, because the leg
            // receives the audio in CompleteDialAsync.
            call.Audio = _audioFactory(true);
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Ouverture du micro ou du haut-parleur impossible.", ex);
            call.FailureReason = "audio indisponible";
            // DialFailed moves Dialing to Ended; Finish then closes the row with no answer time
            // and removes the call that was just added.
            Fire(call, CallTrigger.DialFailed);
            Finish(call);
            return "Impossible d'ouvrir le micro ou le haut-parleur. Vérifiez les périphériques audio dans les Paramètres.";
        }
        }
        finally
        {
            _gate.Release();
        }

        // L'attente de la réponse ne se fait pas sous le verrou des opérations.
        _ = Task.Run(() => CompleteDialAsync(call));

        return null;
    }

    /// <summary>Suite d'un appel sortant : l'attente de la réponse se fait hors du verrou.</summary>
    private async Task CompleteDialAsync(Call call)
    {
        var answered = false;
        try
        {
            // Audio is not null, because DialAsync does not start this method if opening the audio
            // failed.
            answered = await call.Leg.DialAsync(call.Audio!).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Échec de l'appel sortant.", ex);
        }

        // The gate is taken again so the result cannot interleave with a hangup or hold running at
        // the same time.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Fire fails if the user or the remote party ended the call while it was ringing; the
            // call is then Ended and not Dialing.
            if (answered && Fire(call, CallTrigger.DialAnswered))
            {
                call.AnsweredAt = DateTimeOffset.Now;
                call.IsRemoteRinging = false;
                TryRun(() => _history.MarkAnswered(call.HistoryId, call.AnsweredAt.Value), "historique (réponse)");
                // Another call may have become active while this one rang, so calls are put on
                // hold again once the answer arrives.
                await HoldOthersAsync(call).ConfigureAwait(false);
                RaiseChanged(call);
                return;
            }

            // Répondu alors que l'appel était déjà terminé de notre côté.
            if (answered)
            {
                // Finish below does nothing in this case, because the path that ended the call
                // already set FinishedFlag.
                TryRun(() => call.Leg.Hangup(), "raccroché après annulation tardive");
            }
            else if (Fire(call, CallTrigger.DialFailed))
            {
                // The leg's failure text becomes the reason shown for the failed call; the longer
                // FailureMessage only goes to the log.
                call.FailureReason = call.Leg.FailureText;
                _log.Info(Category, $"{call.CallerNumber} : appel non abouti ({call.Leg.FailureText}). {call.Leg.FailureMessage}");
            }

            Finish(call);
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Clôture de l'appel sortant impossible.", ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    // --- actions utilisateur -------------------------------------------

    public async Task AnswerAsync(Call call)
    {
        // Answer only moves Incoming to Answering, so a second click or a call that has already
        // ended is ignored here.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!Fire(call, CallTrigger.Answer))
            {
                return;
            }

            // Raised before the other calls are put on hold, so the UI shows Answering at once.
            RaiseChanged(call);
            await HoldOthersAsync(call).ConfigureAwait(false);

            try
            {
                call.Audio = _audioFactory(call.Leg.OffersSecureMedia);
            }
            catch (Exception ex)
            {
                _log.Error(Category, "Ouverture du micro ou du haut-parleur impossible.", ex);
                UserError?.Invoke("Impossible d'ouvrir le micro ou le haut-parleur. Vérifiez les périphériques audio dans les Paramètres.");
                // AnswerFailed fails if a remote cancel has already ended the call, and that path
                // has already finished it.
                if (Fire(call, CallTrigger.AnswerFailed))
                {
                    TryRun(() => call.Leg.Reject(false), "refus après échec audio");
                    Finish(call);
                }
                return;
            }

            var answered = false;
            try
            {
                // This awaits under the gate, so other operations wait until the answer completes;
                // remote events do not take the gate and can still end the call.
                answered = await call.Leg.AnswerAsync(call.Audio).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Error(Category, "Échec du décroché.", ex);
            }

            // AnswerSucceeded fails if a remote cancel or hangup moved the call to Ended during
            // the await above.
            if (answered && Fire(call, CallTrigger.AnswerSucceeded))
            {
                call.AnsweredAt = DateTimeOffset.Now;
                LogAudioLater(call, "après le décroché");
                TryRun(() => _history.MarkAnswered(call.HistoryId, call.AnsweredAt.Value), "historique (réponse)");
                RaiseChanged(call);
                return;
            }

            // Atteint pendant que le décroché se terminait : la session est déjà fermée.
            if (answered)
            {
                TryRun(() => call.Leg.Hangup(), "raccroché après décroché tardif");
            }
            else if (call.State == CallState.Answering)
            {
                // Le décroché a échoué : on refuse l'appel plutôt que de le laisser sonner.
                TryRun(() => call.Leg.Reject(false), "refus après échec du décroché");
            }
            // If the call has already ended, this is only logged as ignored, and Finish does
            // nothing because of its once-only flag.
            Fire(call, CallTrigger.AnswerFailed);
            Finish(call);
        }
        finally
        {
            _gate.Release();
        }
    }

    // Décroche un appel entrant puis le met aussitôt en attente ; l'appel qui était en
    // communication reprend.
    public async Task AnswerAndHoldAsync(Call call)
    {
        // L'appel déjà en communication, mémorisé avant le décroché : il n'est plus actif
        // une fois le nouvel appel décroché.
        var previouslyActive = Snapshot().Find(c => c.State == CallState.Active && !ReferenceEquals(c, call));
        // AnswerAsync puts previouslyActive on hold through HoldOthersAsync. For example, with A
        // active and B answered, A becomes Held, then B is put on hold and A is resumed.
        await AnswerAsync(call).ConfigureAwait(false);
        // Stop if the answer failed or the call ended during it.
        if (call.State != CallState.Active)
        {
            return;
        }
        await HoldAsync(call).ConfigureAwait(false);
        // A is resumed only if it is still held, so nothing is done if it hung up in the meantime.
        if (previouslyActive is { State: CallState.Held })
        {
            await ResumeAsync(previouslyActive).ConfigureAwait(false);
        }
    }

    public async Task RejectAsync(Call call)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Reject is valid only from Incoming; any other state leaves the call untouched.
            if (!Fire(call, CallTrigger.Reject))
            {
                return;
            }
            call.RejectedByUser = true;
            TryRun(() => call.Leg.Reject(RejectWithDecline), "refus");
            // Remembered so that if the operator presents the same caller again right away, the
            // call rings silently.
            RememberRejection(Core.PhoneNumberFormatter.ToKey(call.CallerNumber));
            Finish(call);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task HoldAsync(Call call)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await HoldCoreAsync(call).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ResumeAsync(Call call)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked before HoldOthersAsync, so a call that is not held does not cause the active
            // one to be put on hold.
            if (call.State != CallState.Held)
            {
                return;
            }

            // L'autre appel (actif) passe en attente avant le retour de celui-ci.
            await HoldOthersAsync(call).ConfigureAwait(false);
            if (!Fire(call, CallTrigger.Resume))
            {
                return;
            }

            try
            {
                if (call.Audio != null)
                {
                    await call.Audio.ResumeAsync().ConfigureAwait(false);
                }
                call.Leg.Resume();
                LogAudioLater(call, "après la reprise");
            }
            catch (Exception ex)
            {
                _log.Error(Category, "Reprise de l'appel impossible.", ex);
            }
            // Raised even if the resume failed; the state is Active anyway, because Fire has
            // already run.
            RaiseChanged(call);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SetMuteAsync(Call call, bool muted)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Only an active call with open audio can be muted; for other calls the request is
            // dropped.
            if (call.State != CallState.Active || call.Audio is null)
            {
                return;
            }
            try
            {
                await call.Audio.SetMutedAsync(muted).ConfigureAwait(false);
                // Updated only after SetMutedAsync succeeds, so on failure the flag keeps its old
                // value.
                call.IsMuted = muted;
                _log.Info(Category, $"{call.CallerNumber} : micro {(muted ? "coupé" : "réactivé")}.");
            }
            catch (Exception ex)
            {
                _log.Error(Category, "Changement de l'état du micro impossible.", ex);
            }
            RaiseChanged(call);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>(Dé)coupe le micro de l'appel en cours. Thread UI.</summary>
    public Task ToggleMuteCurrentAsync()
    {
        // Toggles the first Active call in creation order; with none, nothing happens.
        var call = Snapshot().Find(c => c.State == CallState.Active);
        return call is not null ? SetMuteAsync(call, !call.IsMuted) : Task.CompletedTask;
    }

    public async Task SendDtmfAsync(Call call, char key)
    {
        // Checked without the gate, so the state can change just after this test.
        if (call.State != CallState.Active)
        {
            return;
        }
        byte value;
        // Maps keys to event codes: '0' to '9' become 0 to 9 (for example, '7' gives 7), '*' gives
        // 10 and '#' gives 11; any other key is ignored. Only the default mode uses this code.
        if (key is >= '0' and <= '9')
        {
            value = (byte)(key - '0');
        }
        else if (key == '*')
        {
            value = 10;
        }
        else if (key == '#')
        {
            value = 11;
        }
        else
        {
            return;
        }

        try
        {
            switch (DtmfMode)
            {
                case DtmfMode.SipInfo:
                    await call.Leg.SendDtmfInfoAsync(key).ConfigureAwait(false);
                    break;
                case DtmfMode.Inband:
                    // In-band mode needs open audio; without it the key is dropped with no error.
                    if (call.Audio != null)
                    {
                        await call.Audio.SendInbandDtmfAsync(key).ConfigureAwait(false);
                    }
                    break;
                default:
                    await call.Leg.SendDtmfAsync(value).ConfigureAwait(false);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged as warnings and are not reported to the user.
            _log.Warn(Category, "Envoi de la touche impossible.", ex);
        }
    }

    public async Task<string?> TransferAsync(Call call, string dialNumber)
    {
        // Checked without the gate, and the network request below also runs outside it.
        if (call.State != CallState.Active && call.State != CallState.Held)
        {
            return "Seul un appel en communication ou en attente peut être transféré.";
        }

        var target = _numberUriBuilder(dialNumber);
        if (target is null)
        {
            return "La ligne n'est pas configurée : transfert impossible.";
        }

        _log.Info(Category, $"{call.CallerNumber} : demande de transfert vers {dialNumber}.");
        bool accepted;
        try
        {
            accepted = await call.Leg.BlindTransferAsync(target).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Transfert impossible.", ex);
            return "Le transfert a échoué : " + ex.Message;
        }

        if (!accepted)
        {
            _log.Warn(Category, $"{call.CallerNumber} : transfert vers {dialNumber} refusé ou sans réponse.", null);
            return "Le transfert n'a pas été accepté (refus de l'opérateur ou pas de réponse). L'appel est toujours en cours.";
        }

        // Accepté : l'appel ne nous concerne plus.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _log.Info(Category, $"{call.CallerNumber} : transféré vers {dialNumber}.");
            // TryFire is called directly so the log line names the transfer; it fails if the
            // remote party has already hung up, and then nothing more is done.
            if (call.TryFire(CallTrigger.LocalHangup, out var before, out var after))
            {
                _log.Info(Category, $"{call.CallerNumber} : {before} -> {after} (transfert).");
                TryRun(() => call.Leg.Hangup(), "raccroché après transfert");
                Finish(call);
            }
        }
        finally
        {
            _gate.Release();
        }
        return null;
    }

    /// <summary>
    /// Transfert assisté : met en relation les correspondants de deux appels établis,
    /// puis raccroche les deux appels de notre côté.
    /// </summary>
    public async Task<string?> AttendedTransferAsync(Call transferee, Call target)
    {
        // The same call cannot be both parties, and both must be Active or Held.
        if (ReferenceEquals(transferee, target) || !IsEstablished(transferee) || !IsEstablished(target))
        {
            return "Les deux appels doivent être établis pour être mis en relation.";
        }

        _log.Info(Category, $"Transfert assisté : mise en relation de {transferee.CallerNumber} avec {target.CallerNumber}.");
        bool accepted;
        try
        {
            accepted = await transferee.Leg.AttendedTransferAsync(target.Leg).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Transfert assisté impossible.", ex);
            return "Le transfert a échoué : " + ex.Message;
        }

        if (!accepted)
        {
            _log.Warn(Category, "Transfert assisté refusé ou sans réponse.", null);
            return "Le transfert n'a pas été accepté (refus de l'opérateur ou pas de réponse). Les deux appels sont toujours en cours.";
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _log.Info(Category, "Transfert assisté accepté : les deux correspondants sont en relation.");
            // Each call is ended on its own; one that is already Ended fails TryFire and is
            // skipped.
            foreach (var call in new[] { transferee, target })
            {
                if (call.TryFire(CallTrigger.LocalHangup, out var before, out var after))
                {
                    _log.Info(Category, $"{call.CallerNumber} : {before} -> {after} (transfert assisté).");
                    TryRun(() => call.Leg.Hangup(), "raccroché après transfert assisté");
                    Finish(call);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
        return null;
    }

    // Bilan du son reçu quelques secondes après la mise en communication.
    private void LogAudioLater(Call call, string moment)
    {
        // The audio object is captured now, so the delayed log uses it even if call.Audio changes
        // later.
        var audio = call.Audio;
        if (audio is null)
        {
            return;
        }

        // After 3 s, counters are logged only if the call is still Active, so nothing is logged
        // after a hold or a hangup.
        _ = Task.Delay(3000).ContinueWith(_ =>
        {
            if (call.State == CallState.Active)
            {
                _log.Info(Category, $"{call.CallerNumber} : son 3 s {moment} : {audio.DescribeCounters()}.");
            }
        });
    }

    private static bool IsEstablished(Call call) =>
        call.State is CallState.Active or CallState.Held;

    public void SaveNote(Call call, string note)
    {
        // A HistoryId that is not positive means no history row exists for this call.
        if (call.HistoryId > 0)
        {
            TryRun(() => _history.UpdateNotes(call.HistoryId, note), "historique (note)");
        }
    }

    // --- raccourcis globaux --------------------------------------------

    public Task AnswerNextAsync()
    {
        // Answers the first Incoming call in creation order.
        var call = Snapshot().Find(c => c.State == CallState.Incoming);
        return call is not null ? AnswerAsync(call) : Task.CompletedTask;
    }

    public Task HangupCurrentAsync()
    {
        var calls = Snapshot();
        // Priority is Active, then Dialing, then Incoming, then a held call only when it is the
        // only call; for example, two held calls and nothing else lead to no action.
        var current = calls.Find(c => c.State == CallState.Active)
                      ?? calls.Find(c => c.State == CallState.Dialing)
                      ?? calls.Find(c => c.State == CallState.Incoming)
                      ?? (calls.Count == 1 && calls[0].State == CallState.Held ? calls[0] : null);
        return current is not null ? HangupAsync(current) : Task.CompletedTask;
    }

    public Task ToggleHoldAsync()
    {
        var calls = Snapshot();
        // An active call takes priority, so with one active and one held call the active one is
        // put on hold and the held one stays held.
        var active = calls.Find(c => c.State == CallState.Active);
        if (active is not null)
        {
            return HoldAsync(active);
        }
        var held = calls.Find(c => c.State == CallState.Held);
        return held is not null ? ResumeAsync(held) : Task.CompletedTask;
    }

    // --- fin d'appel ---------------------------------------------------

    public async Task HangupAsync(Call call)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            HangupCore(call);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs HangupCore on each call of a snapshot without taking _gate.
    /// </summary>
    public void HangupAll()
    {
        foreach (var call in Snapshot())
        {
            HangupCore(call);
        }
    }

    private void HangupCore(Call call)
    {
        // LocalHangup is valid from Active, Held and Dialing. An Incoming call falls through to
        // the reject below, and an Answering call accepts neither trigger, so it is left
        // unchanged.
        if (call.TryFire(CallTrigger.LocalHangup, out var before, out var after))
        {
            _log.Info(Category, $"{call.CallerNumber} : {before} -> {after} ({CallTrigger.LocalHangup}).");

            // before holds the state from before the transition; a Dialing call is cancelled
            // instead of hung up, and CompleteDialAsync later finds Fire refused.
            if (before == CallState.Dialing)
            {
                call.CancelledByUser = true;
                call.FailureReason = "annulé";
                TryRun(() => call.Leg.CancelDial(), "annulation de l'appel sortant");
            }
            else
            {
                TryRun(() => call.Leg.Hangup(), "raccroché");
            }

            Finish(call);
            return;
        }

        // Raccrocher aussi un appel entrant non décroché : c'est un refus.
        if (Fire(call, CallTrigger.Reject))
        {
            call.RejectedByUser = true;
            TryRun(() => call.Leg.Reject(RejectWithDecline), "refus");
            RememberRejection(Core.PhoneNumberFormatter.ToKey(call.CallerNumber));
            Finish(call);
        }
    }

    /// <summary>
    /// Takes no gate itself; each caller already holds _gate while calling it.
    /// </summary>
    private async Task HoldOthersAsync(Call except)
    {
        foreach (var other in Snapshot())
        {
            if (!ReferenceEquals(other, except) && other.State == CallState.Active)
            {
                await HoldCoreAsync(other).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Hold is valid only from Active. The state becomes Held even if the audio or the leg fails to
    /// hold, and that error is only logged.
    /// </summary>
    private async Task HoldCoreAsync(Call call)
    {
        if (!Fire(call, CallTrigger.Hold))
        {
            return;
        }
        try
        {
            if (call.Audio != null)
            {
                await call.Audio.HoldAsync().ConfigureAwait(false);
            }
            call.Leg.Hold();
        }
        catch (Exception ex)
        {
            _log.Error(Category, "Mise en attente impossible.", ex);
        }
        RaiseChanged(call);
    }

    /// <summary>
    /// Called from SIP event threads without _gate; Fire is atomic inside the state machine, so
    /// only one ending trigger can win.
    /// </summary>
    private void OnRemoteEnded(Call call, CallTrigger trigger)
    {
        if (Fire(call, trigger))
        {
            Finish(call);
        }
    }

    /// <summary>Tente une transition : vrai si elle a eu lieu, faux si événement ignoré.</summary>
    private bool Fire(Call call, CallTrigger trigger)
    {
        // A refused trigger is normal, for example late network events after the call has ended,
        // and is logged only at debug level.
        var ok = call.TryFire(trigger, out var before, out var after);
        if (ok)
        {
            _log.Info(Category, $"{call.CallerNumber} : {before} -> {after} ({trigger}).");
        }
        else
        {
            _log.Debug(Category, $"{call.CallerNumber} : événement {trigger} ignoré dans l'état {before}.");
        }
        return ok;
    }

    /// <summary>Clôture unique : libère audio et SIP, écrit l'historique, retire de la liste.</summary>
    private void Finish(Call call)
    {
        // FinishedFlag makes the cleanup run only once, even when a remote end and a local action
        // reach it at the same time.
        if (Interlocked.Exchange(ref call.FinishedFlag, 1) != 0)
        {
            return;
        }

        var endedAt = DateTimeOffset.Now;
        call.EndedAt = endedAt;
        var duration = 0;
        string status;
        // The duration is rounded from the answer time. For example, a call answered at 10:00:00
        // and ended at 10:02:30.4 gives 150 s; Math.Max keeps it from being negative if the clock
        // goes back.
        if (call.AnsweredAt.HasValue)
        {
            call.Outcome = CallOutcome.Answered;
            status = "repondu";
            duration = Math.Max(0, (int)Math.Round((endedAt - call.AnsweredAt.Value).TotalSeconds));
        }
        else if (call.IsOutgoing)
        {
            call.Outcome = CallOutcome.NotConnected;
            status = "non_abouti";
        }
        else if (call.RejectedByUser)
        {
            call.Outcome = CallOutcome.Rejected;
            status = "refuse";
        }
        else
        {
            call.Outcome = CallOutcome.Missed;
            status = "manque";
        }

        lock (_listLock)
        {
            // Removed from the list before resources are released, so Snapshot no longer returns a
            // call whose audio is being disposed.
            _calls.Remove(call);
        }

        TryRun(() => call.Audio?.Dispose(), "libération audio");
        TryRun(() => _history.Close(call.HistoryId, endedAt, duration, status), "historique (fin)");
        // Laisse le raccrochage se propager avant de rendre la jambe SIP.
        _ = Task.Delay(5000).ContinueWith(_ => TryRun(() => call.Leg.Dispose(), "libération SIP"));

        _log.Info(Category, $"{call.CallerNumber} : appel terminé ({status}, {duration} s).");
        // Raised after removal, so handlers see the final Outcome and EndedAt and no longer find
        // the call in Snapshot.
        RaiseChanged(call);
    }

    private void RaiseChanged(Call call) => CallChanged?.Invoke(call);

    /// <summary>
    /// Swallows and logs any exception, so a failing cleanup step does not stop the steps after it.
    /// </summary>
    private void TryRun(Action action, string what)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _log.Warn(Category, $"Opération en échec : {what}.", ex);
        }
    }
}
