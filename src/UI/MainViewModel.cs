/*
 * Connects the call manager, SIP registration, call history and contact directory to WPF bindings.
 * Handlers from the manager, SIP service and contact directory go through OnUi, so bound
 * collections and properties change on the dispatcher thread. New calls go to the top of Calls and
 * are refreshed on each change. An ended call stays listed for a fixed delay and is then removed,
 * while a half-second timer ticks the calls still live. History is reloaded on a worker thread and
 * published back through OnUi. The registration state drives the status text and colours, and
 * do-not-disturb replaces the header chip only while connected.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using TelephoneSip.Calls;
using TelephoneSip.Core;
using TelephoneSip.Data;
using TelephoneSip.Sip;

namespace TelephoneSip.UI;

/// <summary>Shell state: calls, registration aggregate state and notifications.</summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Caps each displayed history list at 30 rows, out of the 300 records fetched per reload.
    /// </summary>
    private const int RecentCallCount = 30;

    /// <summary>
    /// How long an ended call stays in Calls before its one-shot removal timer drops it.
    /// </summary>
    private static readonly TimeSpan EndedCallDisplayTime = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Static, frozen brushes are created once and shared by every instance and by bindings on any
    /// thread.
    /// </summary>
    private static readonly Brush ConnectedBrush = Frozen(31, 138, 91);
    private static readonly Brush ConnectingBrush = Frozen(183, 121, 31);
    private static readonly Brush DisconnectedBrush = Frozen(138, 143, 152);
    private static readonly Brush ErrorBrush = Frozen(196, 67, 43);

    private readonly CallManager _manager;
    private readonly CallHistoryRepository _history;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _timer;

    private RegistrationState _state;
    private bool _isDoNotDisturb;
    private int _unseenMissedCount;
    private string _statusDetail = "";
    private string _accountLabel = "";
    private string _dialNumber = "";
    private string _dialError = "";
    private int _volume = 100;
    /// <summary>
    /// MinValue makes every missed call in the fetched window count as unseen until MarkMissedSeen
    /// runs or a stored time is assigned.
    /// </summary>
    private DateTimeOffset _missedSeenAt = DateTimeOffset.MinValue;

    public MainViewModel(CallManager manager, SipService sip, CallHistoryRepository history, Dispatcher dispatcher)
    {
        _manager = manager;
        _history = history;
        _dispatcher = dispatcher;
        DialCommand = new AsyncCommand(DialAsync);
        // Toggling goes through the IsDoNotDisturb setter, so the manager flag, the chip
        // properties and DoNotDisturbChanged all follow.
        ToggleDoNotDisturbCommand = new RelayCommand(_ => IsDoNotDisturb = !IsDoNotDisturb);
        // Subscribed directly because RefreshRecentCalls already moves its work off the UI thread
        // and marshals its results back.
        manager.HistoryChanged += RefreshRecentCalls;
        // The directory event is static, so the reload is routed through OnUi rather than assuming
        // the caller's thread.
        ContactDirectory.Changed += () => OnUi(RefreshFavorites);
        RefreshFavorites();

        manager.CallAdded += call => OnUi(() => AddCall(call));
        manager.CallChanged += call => OnUi(() => UpdateCall(call));
        manager.UserError += message => OnUi(() => StatusDetail = message);
        sip.StateChanged += (state, detail) => OnUi(() => SetStatus(state, detail));

        // Background priority keeps the 500 ms ticks behind input and rendering work on the same
        // dispatcher.
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) =>
        {
            foreach (var call in Calls)
            {
                // Ended calls are skipped, so they stop ticking while they wait out the removal
                // delay.
                if (!call.IsEnded)
                {
                    call.Tick();
                }
            }
        };
        _timer.Start();
        RefreshRecentCalls();
    }

    public ObservableCollection<CallViewModel> Calls { get; } = new();

    public ObservableCollection<CallRecord> RecentCalls { get; } = new();

    public ObservableCollection<Contact> FavoriteContacts { get; } = new();

    public ObservableCollection<CallRecord> MissedCalls { get; } = new();

    public bool HasNoRecentCalls => RecentCalls.Count == 0;

    /// <summary>Reloads the bounded recent query off the UI thread.</summary>
    public void RefreshRecentCalls()
    {
        // Fire-and-forget: nothing awaits this task, and any failure in the query is swallowed
        // below.
        _ = Task.Run(() =>
        {
            List<CallRecord> records;
            List<CallRecord> missed;
            int unseen;
            try
            {
                // Calls whose status is "en_cours" are filtered out, so the 30 shown are the first
                // non-ongoing rows of the 300 fetched.
                var all = _history.GetRecent(300).Where(r => r.Status != "en_cours").ToList();
                records = all.Take(RecentCallCount).ToList();
                var allMissed = all.Where(r => r.IsMissed).ToList();
                missed = allMissed.Take(RecentCallCount).ToList();
                // Snapshotted into a local because this lambda reads it on a worker thread while
                // the UI thread may reassign it.
                var seenAt = _missedSeenAt;
                // The badge counts every missed record in the fetched window, not just the 30
                // listed; with 45 newer than the seen-time, the list shows 30 and the badge 45.
                unseen = allMissed.Count(r => r.StartedAt > seenAt);
            }
            catch
            {
                // On a query failure the current lists and badge are left as they were.
                return;
            }
            OnUi(() =>
            {
                RecentCalls.Clear();
                foreach (var record in records)
                {
                    RecentCalls.Add(record);
                }
                MissedCalls.Clear();
                foreach (var record in missed)
                {
                    MissedCalls.Add(record);
                }
                // Written to the field directly, so MissedTabText is raised explicitly below.
                _unseenMissedCount = unseen;
                RaisePropertyChanged(nameof(HasNoRecentCalls));
                RaisePropertyChanged(nameof(HasNoMissedCalls));
                RaisePropertyChanged(nameof(MissedTabText));
            });
        });
    }

    /// <summary>Raised with the call a user asked to transfer.</summary>
    public event Action<CallViewModel>? TransferRequested;

    /// <summary>Raised when a call becomes visible (surface policy).</summary>
    public event Action<CallViewModel>? CallShown;

    /// <summary>Raised when a call state changes.</summary>
    public event Action<CallViewModel>? CallUpdated;

    /// <summary>Raised when the registration aggregate state changed.</summary>
    public event Action? StatusChanged;

    /// <summary>Softphone dialpad input.</summary>
    public string DialNumber
    {
        get => _dialNumber;
        set
        {
            // Null becomes "", and any real change clears a previous dial error and updates both
            // emptiness flags.
            if (Set(ref _dialNumber, value ?? ""))
            {
                DialError = "";
                RaisePropertyChanged(nameof(IsDialEmpty));
                RaisePropertyChanged(nameof(HasDialNumber));
            }
        }
    }

    /// <summary>Call playback volume, 0–100.</summary>
    public int Volume
    {
        get => _volume;
        set
        {
            // Example: 150 becomes 100 and -5 becomes 0. VolumeChanged fires only when the stored
            // value actually changes, so setting 150 when already at 100 raises nothing.
            int clamped = Math.Max(0, Math.Min(100, value));
            if (Set(ref _volume, clamped))
            {
                VolumeChanged?.Invoke(clamped);
            }
        }
    }

    /// <summary>Raised when the user moves the volume slider.</summary>
    public event Action<int>? VolumeChanged;

    public bool IsDoNotDisturb
    {
        get => _isDoNotDisturb;
        set
        {
            if (Set(ref _isDoNotDisturb, value))
            {
                // Pushes the flag into the call manager before listeners are told.
                _manager.DoNotDisturb = value;
                RaisePropertyChanged(nameof(IsAvailable));
                RaisePropertyChanged(nameof(StatusChipText));
                RaisePropertyChanged(nameof(StatusChipBrush));
                DoNotDisturbChanged?.Invoke(value);
            }
        }
    }

    /// <summary>Raised when availability changes.</summary>
    public event Action<bool>? DoNotDisturbChanged;

    /// <summary>True while the user wants incoming calls.</summary>
    public bool IsAvailable => !_isDoNotDisturb;

    /// <summary>Header chip text; the DND presence is secondary reassurance about a healthy link.</summary>
    public string StatusChipText => _isDoNotDisturb && _state == RegistrationState.Connected ? "Ne pas déranger" : StatusText;

    /// <summary>Header chip color; neutral while connected in DND.</summary>
    public Brush StatusChipBrush => _isDoNotDisturb && _state == RegistrationState.Connected ? ConnectingBrush : StatusBrush;

    public bool HasNoFavorites => FavoriteContacts.Count == 0;

    /// <summary>True when the missed-calls filter has nothing to show.</summary>
    public bool HasNoMissedCalls => MissedCalls.Count == 0;

    /// <summary>Missed tab caption, with an unseen count badge.</summary>
    public string MissedTabText => _unseenMissedCount > 0 ? "Manqués (" + _unseenMissedCount + ")" : "Manqués";

    /// <summary>Raised when the user opens the missed view and the seen-time advances.</summary>
    public event Action<DateTimeOffset>? MissedSeenChanged;

    /// <summary>
    /// Assigning here raises no notification and does not recount; the new time applies at the next
    /// RefreshRecentCalls.
    /// </summary>
    public DateTimeOffset MissedSeenAt
    {
        get => _missedSeenAt;
        set => _missedSeenAt = value;
    }

    /// <summary>Marks missed calls as seen and persists the seen-time.</summary>
    public void MarkMissedSeen()
    {
        // Uses local time, and the comparison in RefreshRecentCalls is against StartedAt.
        _missedSeenAt = DateTimeOffset.Now;
        if (_unseenMissedCount != 0)
        {
            _unseenMissedCount = 0;
            RaisePropertyChanged(nameof(MissedTabText));
        }
        // Fires even when nothing was unseen, so listeners can store the new time on every visit.
        MissedSeenChanged?.Invoke(_missedSeenAt);
    }

    private void RefreshFavorites()
    {
        // Only reached on the UI thread: directly from the constructor or through OnUi.
        FavoriteContacts.Clear();
        foreach (var contact in ContactDirectory.GetFavorites())
        {
            FavoriteContacts.Add(contact);
        }
        RaisePropertyChanged(nameof(HasNoFavorites));
    }

    public RelayCommand ToggleDoNotDisturbCommand { get; }

    public bool IsDialEmpty => _dialNumber.Length == 0;

    public bool HasDialNumber => _dialNumber.Length > 0;

    public string DialError
    {
        get => _dialError;
        private set
        {
            if (Set(ref _dialError, value))
            {
                RaisePropertyChanged(nameof(HasDialError));
            }
        }
    }

    public bool HasDialError => _dialError.Length > 0;

    public AsyncCommand DialCommand { get; }

    /// <summary>Raised after a call was accepted for dialing; used to focus the call.</summary>
    public event Action? DialStarted;

    /// <summary>Fills a number and dials it — used by call-history rows.</summary>
    public void Dial(string number)
    {
        // Setting DialNumber clears any previous error before the command validates the new
        // number.
        DialNumber = number;
        DialCommand.Execute(null);
    }

    private async Task DialAsync()
    {
        // A null result means the input could not be formatted; the formatter's message is used,
        // or a generic one if it gives none.
        string? sipUri = PhoneNumberFormatter.ToDialString(DialNumber, out string? error);
        if (sipUri is null)
        {
            DialError = error ?? "Numéro invalide.";
            return;
        }

        DialError = "";

        // The manager's dial runs on the thread pool; it returns a failure message, or null once
        // the call was accepted.
        string? failure = await Task.Run(() => _manager.DialAsync(sipUri));
        if (failure is not null)
        {
            DialError = failure;
        }
        else
        {
            // Clearing the dialpad also clears DialError through the DialNumber setter.
            DialNumber = "";
            DialStarted?.Invoke();
        }
    }

    public RegistrationState State => _state;

    public bool HasNoCalls => Calls.Count == 0;

    /// <summary>
    /// Any state other than the three named, Disconnected included, shows "Déconnecté".
    /// </summary>
    public string StatusText => _state switch
    {
        RegistrationState.Connected => "Connecté",
        RegistrationState.Connecting => "Connexion…",
        RegistrationState.Error => "Erreur SIP",
        _ => "Déconnecté"
    };

    public Brush StatusBrush => _state switch
    {
        RegistrationState.Connected => ConnectedBrush,
        RegistrationState.Connecting => ConnectingBrush,
        RegistrationState.Error => ErrorBrush,
        _ => DisconnectedBrush
    };

    public string StatusDetail
    {
        get => _statusDetail;
        set
        {
            if (Set(ref _statusDetail, value))
            {
                RaisePropertyChanged(nameof(HasStatusDetail));
            }
        }
    }

    public bool HasStatusDetail => _statusDetail.Length > 0;

    /// <summary>"0123 456 789" style label; empty while not provisioned.</summary>
    public string AccountLabel
    {
        get => _accountLabel;
        set
        {
            if (Set(ref _accountLabel, value ?? ""))
            {
                RaisePropertyChanged(nameof(HasAccountLabel));
            }
        }
    }

    public bool HasAccountLabel => _accountLabel.Length > 0;

    public string EmptyText => _state == RegistrationState.Connected
        ? "Prêt à recevoir des appels"
        : "Aucun appel en cours";

    public void SetStatus(RegistrationState state, string? detail)
    {
        // The field is set directly and every dependent property is raised, even when the state
        // did not change.
        _state = state;
        StatusDetail = detail ?? "";
        RaisePropertyChanged(nameof(State));
        RaisePropertyChanged(nameof(StatusText));
        RaisePropertyChanged(nameof(StatusBrush));
        RaisePropertyChanged(nameof(StatusChipText));
        RaisePropertyChanged(nameof(StatusChipBrush));
        RaisePropertyChanged(nameof(EmptyText));
        StatusChanged?.Invoke();
    }

    private void AddCall(Call call)
    {
        var viewModel = new CallViewModel(call, _manager);
        viewModel.TransferRequested += source => TransferRequested?.Invoke(source);
        // Inserted at index 0 so the newest call is listed first.
        Calls.Insert(0, viewModel);
        RaisePropertyChanged(nameof(HasNoCalls));
        CallShown?.Invoke(viewModel);
        // A call that is already ringing or beyond when it is added is refreshed at once, so
        // CallUpdated also fires for its first state.
        if (call.State != CallState.Idle && call.State != CallState.Dialing)
        {
            UpdateCall(call);
        }
    }

    private void UpdateCall(Call call)
    {
        // Found by reference identity; updates for a call no longer listed, for example after its
        // removal delay, are ignored.
        var viewModel = Calls.FirstOrDefault(c => ReferenceEquals(c.Call, call));
        if (viewModel is null)
        {
            return;
        }
        viewModel.Refresh();
        CallUpdated?.Invoke(viewModel);

        if (viewModel.IsEnded)
        {
            // An ending call reloads history so the finished call appears in the recent and missed
            // lists.
            RefreshRecentCalls();
            // Each ended call gets its own one-shot timer, which stops itself on its first tick.
            var removal = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = EndedCallDisplayTime };
            removal.Tick += (_, _) =>
            {
                removal.Stop();
                Calls.Remove(viewModel);
                RaisePropertyChanged(nameof(HasNoCalls));
            };
            removal.Start();
        }
    }

    private void OnUi(Action action)
    {
        // Already on the UI thread, the action runs inline; otherwise it is queued asynchronously
        // and the caller does not wait for it.
        if (_dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            _dispatcher.BeginInvoke(action);
        }
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        // Freezing makes the brush immutable, so it can be used from threads other than the one
        // that created it.
        brush.Freeze();
        return brush;
    }
}
