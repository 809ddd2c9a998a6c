using System.Windows.Media;
using TelephoneSip.Calls;
using TelephoneSip.Core;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>
/// Représente un appel en cours dans l'interface : numéro affiché, durée, et commandes.
/// </summary>
public sealed class CallViewModel : ObservableObject
{
    // Teintes d'état des badges et des textes.
    private static readonly Brush IncomingBrush = Frozen(0x2B, 0x6C, 0xB0); // bleu : sonne
    private static readonly Brush ActiveBrush = Frozen(0x1F, 0x8A, 0x5B);   // vert : en ligne
    private static readonly Brush HeldBrush = Frozen(0xB7, 0x79, 0x1F);   // orange : en attente
    private static readonly Brush EndedBrush = Frozen(0x8A, 0x8F, 0x98);   // gris : terminé
    private static readonly Brush BadBrush = Frozen(0xC4, 0x43, 0x2B);     // rouge : coupure
    // Teintes pâles de l'entête, une par état, pour s'effacer derrière le texte.
    private static readonly Brush IncomingSoftBrush = Frozen(0xDC, 0xE9, 0xF6); // bleutée
    private static readonly Brush ActiveSoftBrush = Frozen(0xDD, 0xEF, 0xE5); // verdâtre (actif)
    private static readonly Brush HeldSoftBrush = Frozen(0xFB, 0xEF, 0xD5); // ambrée (attente)
    private static readonly Brush EndedSoftBrush = Frozen(0xE3, 0xE8, 0xF1); // bleutée

    private readonly CallManager _manager;
    private bool _isKeypadOpen;
    // Vrai dès qu'un caractère du champ n'est pas encore rangé sur l'appel.
    private bool _noteDirty;
    private bool _isAudioOpen;
    private bool _isNoteOpen;
    private int _qualityLevel;

    public CallViewModel(Call call, CallManager manager)
    {
        Call = call;
        _manager = manager;
        // Number, CallerName and IsKnownContact are read once here; a contact added during the
        // call does not change this card.
        Number = PhoneNumberFormatter.Format(call.CallerNumber);
        var storedName = ContactDirectory.FindName(call.CallerNumber);
        IsKnownContact = !string.IsNullOrWhiteSpace(storedName);
        // A network-supplied name equal to the number is dropped, so the number is never shown
        // twice as title and subtitle.
        CallerName = IsKnownContact
            ? storedName!
            : string.IsNullOrWhiteSpace(call.CallerName) || call.CallerName == call.CallerNumber
                ? ""
                : call.CallerName;
        ReceivedAtText = (call.IsOutgoing ? "Émis à " : "Reçu à ")
            + call.StartedAt.LocalDateTime.ToString("HH:mm:ss");

        // Each manager call runs on the thread pool, so work before its first await never blocks
        // the UI thread.
        AnswerCommand = new AsyncCommand(() => Task.Run(() => _manager.AnswerAsync(Call)));
        RejectCommand = new AsyncCommand(() => Task.Run(() => _manager.RejectAsync(Call)));
        HoldCommand = new AsyncCommand(() => Task.Run(() => _manager.HoldAsync(Call)));
        ResumeCommand = new AsyncCommand(() => Task.Run(() => _manager.ResumeAsync(Call)));
        HangupCommand = new AsyncCommand(() => Task.Run(() => _manager.HangupAsync(Call)));
        AnswerAndHoldCommand = new AsyncCommand(() => Task.Run(() => _manager.AnswerAndHoldAsync(Call)));
        ToggleMuteCommand = new AsyncCommand(() => Task.Run(() => _manager.SetMuteAsync(Call, !Call.IsMuted)));
        ToggleHoldCommand = new AsyncCommand(() => Task.Run(
            () => Call.State == CallState.Held ? _manager.ResumeAsync(Call) : _manager.HoldAsync(Call)));
        ToggleAudioCommand = new RelayCommand(_ => IsAudioOpen = !IsAudioOpen);
        ToggleNoteCommand = new RelayCommand(_ => IsNoteOpen = !IsNoteOpen);
        ToggleKeypadCommand = new RelayCommand(_ => IsKeypadOpen = !IsKeypadOpen);
        DtmfCommand = new RelayCommand(parameter =>
        {
            // Only one-character strings are accepted, and only while the call is Active; a held
            // or ended call sends nothing.
            if (parameter is string { Length: 1 } tone && IsActive)
            {
                // The digit is echoed before the send finishes; a failed send still shows it.
                DtmfDigits += tone;
                var ch = tone[0];
                // The character is copied to a local so the background task does not capture the
                // string parameter.
                _ = Task.Run(() => _manager.SendDtmfAsync(Call, ch));
            }
        });
        TransferCommand = new RelayCommand(_ => TransferRequested?.Invoke(this));
    }

    public Call Call { get; }
    public string Number { get; }
    public string CallerName { get; }

    public bool HasCallerName => CallerName.Length > 0;

    public bool IsKnownContact { get; }

    /// <summary>
    /// The add-contact button appears only when the caller number can be turned into a dialable
    /// string.
    /// </summary>
    public bool IsUnknownContact =>
        !IsKnownContact && PhoneNumberFormatter.ToDialString(Call.CallerNumber, out _) != null;

    public string ContactStatusText => IsKnownContact ? "Contact enregistré" : "Numéro non enregistré";

    /// <summary>Les initiales du nom (premier et dernier mot), pour l'avatar.</summary>
    public string Initials
    {
        get
        {
            // Hyphens count as separators, so "Jean-Marc Dupont" gives "JD": first letter of the
            // first and last words.
            var words = CallerName.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return "";
            }
            string value = words[0][..1];
            if (words.Length > 1)
            {
                value += words[^1][..1];
            }
            return value.ToUpperInvariant();
        }
    }

    public bool HasInitials => Initials.Length > 0;

    public bool HasNoInitials => Initials.Length == 0;

    /// <summary>Le premier mot du nom, pour l'en-tête de l'appel ; à défaut, le numéro.</summary>
    public string ShortName
    {
        get
        {
            var words = CallerName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return words.Length > 0 ? words[0] : Number;
        }
    }

    /// <summary>
    /// Libellé clair du numéro réellement composé — sur la ligne d'info, pour qu'on
    /// sache sur quelle ligne l'appel est pris ou raccroché.
    /// </summary>
    public string CalledLabel => CallRecord.DescribeCalledNumber(Call.CalledNumber);

    /// <summary>
    /// Derived from CalledLabel, so an empty description hides the called-line text.
    /// </summary>
    public bool HasCalledNumber => CalledLabel.Length > 0;

    /// <summary>La ligne qui répète le numéro composé, préfixée du libellé « Numéro appelé ».</summary>
    public string CalledLineText => HasCalledNumber ? $"Numéro appelé : {CalledLabel}" : "";

    /// <summary>
    /// Le moment de l'appel, en clair (« Aujourd'hui à 14:32:05 », sinon « Le 12/12/2026 à
    /// 23:58:10 ») pour l'en-tête.
    /// </summary>
    public string ReceivedFullText => (Call.StartedAt.LocalDateTime.Date == DateTime.Today
        ? "Aujourd'hui à " : "Le " + Call.StartedAt.LocalDateTime.ToString("dd/MM/yyyy") + " à ")
        + Call.StartedAt.LocalDateTime.ToString("HH:mm:ss");

    /// <summary>
    /// Ce qui s'inscrit en gros : le nom si le numéro est connu, sinon le numéro
    /// lui-même, formaté — un correspondant ne se reconnaît pas à dix chiffres.
    /// </summary>
    public string Title => HasCallerName ? CallerName : Number;

    /// <summary>Le numéro sous le nom, quand le nom est connu.</summary>
    public string SubTitle => HasCallerName ? Number : "";

    /// <summary>
    /// Note saisie pendant l'appel : rangée sur l'appel au fil des rafraîchissements
    /// (voir <see cref="Refresh"/>), ou aussitôt si l'appel est déjà terminé.
    /// </summary>
    private string _note = "";
    // Chaque sauvegarde de la note attend la précédente.
    private Task _noteSave = Task.CompletedTask;
    /// <summary>
    /// The value is copied and the flag cleared before the save starts, so a later keystroke marks
    /// the note dirty again and is saved by the next flush. Saves run one after another, so the
    /// last value is written last.
    /// </summary>
    private void FlushNote()
    {
        if (!_noteDirty)
        {
            return;
        }
        _noteDirty = false;
        var value = _note;
        _noteSave = _noteSave.ContinueWith(_ => _manager.SaveNote(Call, value), TaskScheduler.Default);
    }

    public string Note
    {
        get => _note;
        set
        {
            // On marque seulement la note comme modifiée : l'écrire sur l'appel
            // à chaque frappe serait inutile.
            if (Set(ref _note, value ?? ""))
            {
                _noteDirty = true;
                RaisePropertyChanged(nameof(ShowNote));
                // L'appel est terminé : on range tout de suite, sans attendre le
                // prochain rafraîchissement.
                if (IsEnded)
                {
                    // An ended call is no longer ticked in this flow, so edits would otherwise
                    // wait for an explicit Refresh.
                    FlushNote();
                }
            }
        }
    }

    public bool CanNote => IsConnected || IsEnded;

    public string ReceivedAtText { get; }

    public AsyncCommand AnswerCommand { get; }
    public AsyncCommand RejectCommand { get; }
    public AsyncCommand HoldCommand { get; }
    public AsyncCommand ResumeCommand { get; }
    public AsyncCommand HangupCommand { get; }
    public AsyncCommand AnswerAndHoldCommand { get; }
    public AsyncCommand ToggleHoldCommand { get; }

    /// <summary>Libellé du bouton unique : « Attente » hors attente, « Reprendre » en attente.</summary>
    public string HoldLabel => IsHeld ? "Reprendre" : "Attente";

    /// <summary>Déploie ou replie la barre audio.</summary>
    public RelayCommand ToggleAudioCommand { get; }
    public RelayCommand ToggleNoteCommand { get; }

    /// <summary>Vrai quand la barre audio est déployée.</summary>
    public bool IsAudioOpen
    {
        get => _isAudioOpen;
        set { if (Set(ref _isAudioOpen, value)) RaisePropertyChanged(nameof(ShowAudio)); }
    }

    /// <summary>
    /// Stays hidden while the call is not connected even if the bar was left open; the open flag
    /// survives and reappears on reconnection.
    /// </summary>
    public bool ShowAudio => _isAudioOpen && IsConnected;

    /// <summary>Vrai quand le champ de note est déployé.</summary>
    public bool IsNoteOpen
    {
        get => _isNoteOpen;
        set { if (Set(ref _isNoteOpen, value)) RaisePropertyChanged(nameof(ShowNote)); }
    }

    /// <summary>
    /// A non-empty note stays visible even after the field is toggled closed.
    /// </summary>
    public bool ShowNote => CanNote && (_isNoteOpen || _note.Length > 0);

    public string HeaderText => Call.State switch
    {
        CallState.Incoming => "APPEL ENTRANT",
        CallState.Answering => "CONNEXION…",
        CallState.Dialing => Call.IsRemoteRinging ? "ÇA SONNE…" : "APPEL SORTANT…",
        CallState.Active => "APPEL EN COURS",
        CallState.Held => "EN ATTENTE",
        _ => "APPEL TERMINÉ"
    };

    /// <summary>
    /// La phrase qui dit ce qui se passe de l'autre côté : l'interlocuteur nous a mis
    /// en attente, vous l'avez mis en attente ou vous avez coupé votre micro —
    /// soigneusement distingués. Vide hors de ces cas.
    /// </summary>
    public string DetailText => Call.State switch
    {
        CallState.Active when Call.IsOnRemoteHold => "Votre correspondant vous a mis en attente",
        CallState.Active when Call.IsMuted =>
            "Micro coupé : votre correspondant ne vous entend pas",
        CallState.Held => "Votre correspondant entend la musique d'attente",
        CallState.Ended => StateText,
        _ => ""
    };

    public bool HasDetailText => DetailText.Length > 0;

    /// <summary>L'entête est repeint dans la teinte pâle de son état à chaque rafraîchissement.</summary>
    public Brush HeaderSoftBrush => Call.State switch
    {
        CallState.Active => ActiveSoftBrush,
        CallState.Held => HeldSoftBrush,
        CallState.Ended => EndedSoftBrush,
        _ => IncomingSoftBrush
    };

    /// <summary>
    /// Niveau de qualité du réseau (1 à 4), pour l'indicateur de l'entête : 0 tant
    /// qu'on ne sait pas encore, donc rien d'affiché.
    /// </summary>
    public int QualityLevel
    {
        get => _qualityLevel;
        private set
        {
            if (Set(ref _qualityLevel, value))
            {
                RaisePropertyChanged(nameof(QualityText));
                RaisePropertyChanged(nameof(HasQuality));
                RaisePropertyChanged(nameof(QualityBrush));
            }
        }
    }

    /// <summary>
    /// A stale level is never shown outside the Active state; Tick also resets it to 0 there.
    /// </summary>
    public bool HasQuality => _qualityLevel > 0 && IsActive;

    public string QualityText => _qualityLevel switch
    {
        4 => "Qualité : excellente",
        3 => "Qualité : bonne",
        2 => "Qualité : moyenne",
        1 => "Qualité : mauvaise",
        _ => ""
    };

    /// <summary>Teinte propre au niveau : verte tant que le réseau suit l'appel.</summary>
    public Brush QualityBrush => _qualityLevel switch
    {
        3 or 4 => ActiveBrush,
        2 => HeldBrush,
        _ => BadBrush
    };

    /// <summary>Bascule micro coupé / réactivé.</summary>
    public AsyncCommand ToggleMuteCommand { get; }

    public bool IsMuted => Call.IsMuted;

    public string MuteLabel => Call.IsMuted ? "Réactiver le micro" : "Muet";

    /// <summary>Affiche ou masque le pavé DTMF.</summary>
    public RelayCommand ToggleKeypadCommand { get; }

    /// <summary>Envoie un chiffre (ou *, #) de la touche en cours d'appel.</summary>
    public RelayCommand DtmfCommand { get; }

    public RelayCommand TransferCommand { get; }

    public event Action<CallViewModel>? TransferRequested;

    public bool IsKeypadOpen
    {
        get => _isKeypadOpen;
        set { if (Set(ref _isKeypadOpen, value)) RaisePropertyChanged(nameof(ShowKeypad)); }
    }

    public bool ShowKeypad => _isKeypadOpen && IsActive;

    /// <summary>Chiffres envoyés dans l'appel en cours (écho visuel).</summary>
    private string _dtmfDigits = "";
    public string DtmfDigits
    {
        get => _dtmfDigits;
        private set { if (Set(ref _dtmfDigits, value)) RaisePropertyChanged(nameof(HasDtmfDigits)); }
    }

    public bool HasDtmfDigits => _dtmfDigits.Length > 0;

    public bool IsIncoming => Call.State == CallState.Incoming;
    public bool IsActive => Call.State == CallState.Active;
    public bool IsHeld => Call.State == CallState.Held;
    public bool IsEnded => Call.State == CallState.Ended;
    public bool IsConnected => IsActive || IsHeld;
    public bool IsDialing => Call.State == CallState.Dialing;
    /// <summary>
    /// An incoming call that is still ringing cannot be hung up here; Reject covers it.
    /// </summary>
    public bool CanHangup => IsConnected || IsDialing;

    public string StateText => Call.State switch
    {
        CallState.Incoming => "Appel entrant",
        CallState.Answering => "Connexion…",
        CallState.Dialing => Call.IsRemoteRinging ? "Ça sonne…" : "Appel en cours…",
        CallState.Active => Call.IsOnRemoteHold
            ? "En communication (mis en attente par le correspondant)"
            : Call.IsMuted
                ? "En communication (micro coupé)"
                : "En communication",
        CallState.Held => "En attente",
        _ => Call.Outcome switch
        {
            CallOutcome.Missed => "Terminé (manqué)",
            CallOutcome.Rejected => "Terminé (refusé)",
            CallOutcome.NotConnected => "Terminé (" + (string.IsNullOrEmpty(Call.FailureReason) ? "non abouti" : Call.FailureReason) + ")",
            _ => "Terminé"
        }
    };

    public Brush StateBrush => Call.State switch
    {
        CallState.Incoming or CallState.Answering or CallState.Dialing => IncomingBrush,
        CallState.Active => ActiveBrush,
        CallState.Held => HeldBrush,
        _ => EndedBrush
    };

    private string _durationText = "00:00:00";
    public string DurationText
    {
        get => _durationText;
        private set => Set(ref _durationText, value);
    }

    /// <summary>Met tout à jour d'un coup : durée, qualité et note, puis toutes les liaisons.</summary>
    public void Refresh()
    {
        Tick();
        // Tick already flushed; this second call only matters if the note changed between them and
        // is otherwise a no-op.
        FlushNote();
        // RaiseAllChanged is needed because most properties are computed from Call and raise no
        // change of their own.
        RaiseAllChanged();
    }

    /// <summary>Range la note en attente et rafraîchit la qualité et la durée.</summary>
    public void Tick()
    {
        FlushNote();
        // Quality is polled only while Active with audio present; any other state resets it to 0,
        // hiding the indicator.
        QualityLevel = Call.State == CallState.Active && Call.Audio != null
            ? Call.Audio.GetQualityLevel()
            : 0;
        if (Call.AnsweredAt is null)
        {
            DurationText = "00:00:00";
            return;
        }
        // A call still in progress measures against now; an ended one freezes at its end time.
        var end = Call.EndedAt ?? DateTimeOffset.Now;
        var elapsed = end - Call.AnsweredAt.Value;
        // Clock adjustments can put the answer time after the end or now; the duration is then
        // clamped to 00:00:00.
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }
        // Total hours are not wrapped at 24: 25 h 3 min 7 s shows as "25:03:07".
        DurationText = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    /// <summary>
    /// Une brosse figée, pour pouvoir être relue depuis n'importe quel thread.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        // Frozen brushes are read-only and can be shared as statics across every card and thread.
        brush.Freeze();
        return brush;
    }
}
