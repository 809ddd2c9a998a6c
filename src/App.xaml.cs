/*
 * Runs the telephone client as a single WPF instance and builds every service it needs. A second
 * launch hands any tel: number to the running instance through a file, signals it with a named
 * event and quits. OnStartup sets up logging, the persisted settings, the SQLite history and
 * contacts, the SIP service, the call manager, the windows and the tray icon, then wires their
 * events to each other. The mutable _settings object is shared: several handlers edit it and save
 * it, and ShowSettings replaces it whole. Shutdown always goes through Shutdown and then OnExit,
 * which frees resources in a fixed order, releases the mutex, starts any downloaded installer and
 * closes the log last.
 */
using System.IO;
using System.Threading;
using System.Windows;
using TelephoneSip.Audio;
using TelephoneSip.Calls;
using TelephoneSip.Configuration;
using TelephoneSip.Core;
using TelephoneSip.Data;
using TelephoneSip.Logging;
using TelephoneSip.Sip;
using TelephoneSip.UI;

namespace TelephoneSip;

public partial class App : Application
{
    /// <summary>
    /// Used for both the version check and the installer download, so checks and installs go
    /// through the same object.
    /// </summary>
    private readonly UpdateChecker _updates = new();
    private const string Category = "App";
    /// <summary>
    /// Both names must match between instances: a second process finds the running one only through
    /// these exact strings.
    /// </summary>
    private const string SingleInstanceName = "TelephoneSip.SingleInstance";
    private const string ShowWindowEventName = "TelephoneSip.ShowWindow";
    /// <summary>
    /// Non-null only in the process that created the mutex; OnExit uses this to decide whether any
    /// cleanup runs.
    /// </summary>
    private Mutex? _singleInstance;
    private EventWaitHandle? _showWindowEvent;
    /// <summary>
    /// Keeps the thread-pool wait on the show-window event registered; OnExit unregisters it before
    /// the event is disposed.
    /// </summary>
    private RegisteredWaitHandle? _showWindowWait;

    private FileLog? _log;
    private SettingsStore? _settingsStore;
    /// <summary>
    /// Replaced by the loaded settings at startup and by the dialog's result object in
    /// ShowSettings, so handlers always read this field and never keep a copy.
    /// </summary>
    private AppSettings _settings = new();
    private CallHistoryRepository? _history;
    private ContactRepository? _contacts;
    private ContactsView? _contactsView;
    private HistoryView? _historyView;
    private SipService? _sip;
    private CallManager? _calls;
    private Ringtone? _ringtone;
    private MainViewModel? _mainViewModel;
    private MainWindow? _mainWindow;
    private IncomingCallPopups? _popups;
    private TrayIcon? _tray;
    private GlobalHotkeys? _hotkeys;
    private HelpWindow? _helpWindow;
    /// <summary>
    /// Created on the first volume change only and reused afterwards; OnExit checks it to flush a
    /// save that is still waiting.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _volumeSaveTimer;
    private UpdateWindow? _updateWindow;
    private AboutWindow? _aboutWindow;
    /// <summary>
    /// Version and deadline of an update prompt that was closed without installing; only automatic
    /// prompts honour them.
    /// </summary>
    private Version? _postponedUpdate;
    private DateTime _postponedUntilUtc;
    /// <summary>
    /// Set just before exiting for an update; OnExit launches it once the mutex and other resources
    /// are released.
    /// </summary>
    private string? _pendingInstaller;
    /// <summary>
    /// Limits the tray balloon to once per session.
    /// </summary>
    private bool _trayHintShown;
    /// <summary>
    /// Set at the start of ExitApplication so no update prompt or tray balloon appears while the
    /// app closes.
    /// </summary>
    private bool _exiting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A non-null result is a number passed on the command line by a tel: link, to be dialled
        // by whichever instance ends up running.
        string? takenOver = TelLink.ExtractNumber(e.Args);

        // With initiallyOwned true, createdNew is true only in the first process, which then owns
        // the mutex until OnExit releases it.
        _singleInstance = new Mutex(true, SingleInstanceName, out bool createdNew);
        if (!createdNew)
        {
            // Une instance tourne déjà : on la réveille (éventuellement avec un numéro
            // demandé par un lien tel:) et on quitte.
            try
            {
                // The number is written before the event is set so the running instance finds the
                // file when it reacts to the signal.
                if (takenOver != null)
                {
                    AppPaths.EnsureCreated();
                    File.WriteAllText(AppPaths.PendingDialFile, takenOver);
                }
                // OpenExisting throws when no event of that name exists, which the empty catch
                // below absorbs.
                EventWaitHandle.OpenExisting(ShowWindowEventName).Set();
            }
            catch
            {
                // l'instance existante est peut-être fermée, on quitte quand même
            }
            // Cleared so OnExit skips every cleanup step, including ReleaseMutex on a mutex this
            // process does not own.
            _singleInstance = null;
            // Returning right after Shutdown keeps the second instance from building any service
            // or window.
            Shutdown();
            return;
        }

        // Folders must exist before the log, settings and database files are opened inside them.
        AppPaths.EnsureCreated();
        _log = new FileLog(AppPaths.LogsDirectory);
        // The version is shown with three components, for example 2.3.1, or as "?" when the
        // assembly carries none.
        _log.Info(Category, $"Démarrage (version {GetType().Assembly.GetName().Version?.ToString(3) ?? "?"}).");

        // Les exceptions ne doivent jamais provoquer une fermeture silencieuse.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // These handlers only write to the log; they are registered before anything else is built
        // so early failures are recorded too.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            _log.Error(Category, "Exception non gérée.", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _log.Error(Category, "Exception de tâche non observée.", args.Exception);
            // Marking the exception observed stops it from being treated as unhandled once it has
            // been logged.
            args.SetObserved();
        };

        // Errors thrown by asynchronous UI commands end up in the same log instead of being lost.
        AsyncCommand.ErrorHandler = ex => _log.Error(Category, "Erreur pendant une action.", ex);
        // SIPSorcery's own messages go to the same file log, filtered by the library level set in
        // ApplySettings.
        SIPSorcery.LogFactory.Set(new FileLogLoggerFactory(_log));

        // --- Données persistées ---------------------------------------------------------
        _settingsStore = new SettingsStore(AppPaths.SettingsFile, _log);
        // Loaded before any service is built, because ApplySettings and several handlers read it
        // from here on.
        _settings = _settingsStore.Load();

        // The repositories are created before Initialize, so they still exist when it fails and
        // the rest of startup can use them.
        var database = new Database(AppPaths.DatabaseFile, _log);
        _history = new CallHistoryRepository(database);
        _contacts = new ContactRepository(database);
        try
        {
            database.Initialize();
            // The contact directory is filled before any window shows names for numbers.
            ContactDirectory.Load(_contacts.GetAll());
            // Records left open by a session that ended abruptly are closed; a positive count, for
            // example 2, is only logged as a warning.
            int closed = _history.CloseDanglingRecords();
            if (closed > 0)
                _log.Warn(Category, $"{closed} appel(s) non clôturé(s) lors de la session précédente.", null);
        }
        catch (Exception ex)
        {
            // A database failure does not stop startup: calls still work, only the history is not
            // stored.
            _log.Error(Category, "Initialisation de la base SQLite impossible.", ex);
            MessageBox.Show(
                "La base de l'historique n'a pas pu être ouverte. Les appels fonctionneront, mais l'historique ne sera pas enregistré.\n\n" + ex.Message,
                "AlloDesk", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // --- Services -------------------------------------------------------------------
        _sip = new SipService(_log);
        // The call manager gets factories rather than objects: CreateCallAudio builds the audio of
        // each call, and the SIP service creates outgoing calls and turns dialled numbers into
        // URIs.
        _calls = new CallManager(_history, CreateCallAudio, _sip.CreateOutgoingCall, _sip.BuildNumberUri, _log);
        // Incoming calls reach the call manager only through this subscription.
        _sip.IncomingCall += _calls.OnIncomingCall;

        // --- Interface ------------------------------------------------------------------
        _mainViewModel = new MainViewModel(_calls, _sip, _history, Dispatcher);
        _mainWindow = new MainWindow(_mainViewModel);
        _contactsView = new ContactsView(_contacts);
        // Calling a contact brings the main window to the front first, then dials the number.
        _contactsView.CallRequested += number =>
        {
            _mainWindow.ShowAndActivate();
            _mainViewModel.Dial(number);
        };
        _historyView = new HistoryView(_history);
        // The owner window is passed so the confirmation box opens over the history page;
        // ClearHistory returns the message to show, or null when cancelled.
        _historyView.ClearRequested += owner => ClearHistory(owner);
        _historyView.AddContactRequested += number => ShowContacts(number);
        // Edited notes also appear in the recent-calls list, so it is rebuilt.
        _historyView.NotesChanged += () => _mainViewModel.RefreshRecentCalls();
        _historyView.CallRequested += number =>
        {
            // Rappel d'un appel récent : on revient sur le pavé avec le numéro prêt à etre relancé.
            _mainWindow.ShowAndActivate();
            _mainViewModel.Dial(number);
        };
        _mainWindow.SetPages(_contactsView, _historyView);
        // The history page reloads each time it is shown, so calls made while it was hidden
        // appear.
        _mainWindow.PageShown += page =>
        {
            if (page == MainPage.History)
                _historyView.Reload();
        };
        // Reconnecting from the main window re-runs ApplySettings, which restarts or stops the SIP
        // connection depending on the account.
        _mainWindow.ReconnectRequested += () => ApplySettings();
        _mainWindow.DisconnectRequested += DisconnectLine;
        // The seen-at time of missed calls is restored from settings and saved straight away on
        // every change, unlike the volume, whose save waits.
        _mainViewModel.MissedSeenAt = _settings.MissedSeenAt;
        _mainViewModel.MissedSeenChanged += seenAt =>
        {
            _settings.MissedSeenAt = seenAt;
            try { _settingsStore.Save(_settings); }
            catch (Exception ex) { _log?.Warn(Category, "Enregistrement des paramètres impossible.", ex); }
        };
        // Fills the recent-calls list once before the window is shown.
        _mainViewModel.RefreshRecentCalls();
        _mainWindow.SettingsRequested += ShowSettings;
        _mainWindow.AddContactRequested += number => ShowContacts(number);
        _mainWindow.AboutRequested += ShowAbout;
        _mainWindow.HelpRequested += ShowHelp;
        // L'annuaire bouge (ajout ou changement de numéro d'un contact, rafraîchissement des noms
        // inconnus) : les listes affichées reprennent la vue, sans attendre le prochain appel
        ContactDirectory.Changed += () => Dispatcher.BeginInvoke(new Action(() =>
        {
            // Queued on the dispatcher so both refreshes run on the UI thread whatever thread
            // raises Changed.
            _mainViewModel.RefreshRecentCalls();
            _historyView.Reload();
        }));
        _mainViewModel.TransferRequested += ShowTransfer;
        // Hotkeys must exist before ApplySettings runs, because ApplyShortcuts does nothing while
        // this field is null.
        _hotkeys = new GlobalHotkeys(_mainWindow);
        _mainWindow.HiddenToTray += OnHiddenToTray;
        _ringtone = new Ringtone();
        // Incoming-call popups share the view model's calls and drive the same ringtone that
        // TestRingtone uses.
        _popups = new IncomingCallPopups(_mainViewModel, _ringtone);

        _tray = new TrayIcon();
        _tray.OpenRequested += () => _mainWindow.ShowAndActivate();
        _tray.HistoryRequested += ShowHistory;
        _tray.SettingsRequested += ShowSettings;
        // The tray's reconnect calls the SIP service directly with the current account, whereas
        // the main window's reconnect re-runs ApplySettings.
        _tray.ReconnectRequested += () => _sip.Reconnect("demande de l'utilisateur");
        _tray.ExitRequested += ExitApplication;

        // The tray only flips the flag; DoNotDisturbChanged then updates the tray and the log.
        _tray.DoNotDisturbToggleRequested += () => _mainViewModel.IsDoNotDisturb = !_mainViewModel.IsDoNotDisturb;
        _mainViewModel.DoNotDisturbChanged += enabled =>
        {
            _tray.SetDoNotDisturb(enabled);
            _log.Info(Category, enabled ? "Ne pas déranger activé." : "Ne pas déranger désactivé.");
        };

        // The saved volume is assigned before VolumeChanged is subscribed, so if the assignment
        // raises the event, OnVolumeChanged does not run for the starting value.
        _mainViewModel.Volume = _settings.OutputVolume;
        _mainViewModel.VolumeChanged += OnVolumeChanged;

        // The tray icon mirrors the registration state and status text each time they change.
        _mainViewModel.StatusChanged += () => _tray.SetStatus(_mainViewModel.State, _mainViewModel.StatusText);

        // Auto-reset: each Set from a second instance wakes exactly one wait, then the event
        // resets by itself.
        _showWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowWindowEventName);
        // With an infinite timeout and executeOnlyOnce false, the callback runs on a pool thread
        // each time the event is set, so the activation is marshalled to the UI thread.
        _showWindowWait = ThreadPool.RegisterWaitForSingleObject(_showWindowEvent, (_, _) =>
            Dispatcher.BeginInvoke(OnActivationRequested), null, System.Threading.Timeout.Infinite, false);

        // Déclenché au réveil d'une veille pour reconnecter la ligne.
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;

        // --- Démarrage ------------------------------------------------------------------
        if (Array.Exists(e.Args, a => a == "--minimized"))
            _mainWindow.WindowState = WindowState.Minimized;

        // The window is shown before ApplySettings, which writes the account label and status into
        // its view model.
        _mainWindow.Show();
        ApplySettings();

        // Premier lancement : aucun compte SIP déclaré, on le fait saisir directement.
        if (!_settings.IsComplete)
        {
            // The settings dialog is queued at Background priority, so it opens after the
            // dispatcher has handled higher-priority work such as laying out and rendering the
            // main window.
            _mainWindow.Show();
            Dispatcher.BeginInvoke(new Action(ShowSettings), System.Windows.Threading.DispatcherPriority.Background);
        }

        // Les liens tel: doivent pointer vers cette version (un registre obsolète après une mise
        // à jour ferait ouvrir la page "Open With" de Windows)
        try { TelLinkRegistration.Apply(); }
        catch (Exception ex) { _log.Warn(Category, "Déclaration des liens tel: impossible.", ex); }

        if (takenOver != null)
        {
            string number = takenOver;
            // The number is copied into a local for the lambda, which runs once the window is up.
            Dispatcher.BeginInvoke(new Action(() => OpenDialPadWith(number)), System.Windows.Threading.DispatcherPriority.Background);
        }

        // Nouveautés affichées automatiquement après une mise à jour
        Dispatcher.BeginInvoke(new Action(ShowReleaseNotesAfterUpdate), System.Windows.Threading.DispatcherPriority.Background);

        // Runs on a pool thread and is not awaited; the method handles its own exceptions.
        _ = Task.Run(CheckForUpdateQuietlyAsync);
    }

    /// <summary>
    /// Falls back to 0.0.0 when the assembly has no version, so any published version counts as
    /// newer.
    /// </summary>
    private static Version CurrentVersion => typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0);

    private Task<UpdateInfo?> CheckForUpdateAsync() => _updates.CheckAsync(CurrentVersion);

    /// <summary>
    /// Automatic check: a failure is logged at debug level only and a null result means no update,
    /// so the user sees nothing in either case.
    /// </summary>
    private async Task CheckForUpdateQuietlyAsync()
    {
        try
        {
            // ConfigureAwait(false) resumes off the UI thread, which is why the prompt below goes
            // through the dispatcher.
            UpdateInfo? update = await CheckForUpdateAsync().ConfigureAwait(false);
            if (update == null)
                return;
            _log!.Info(Category, $"Mise à jour disponible : version {update.VersionText}.");
            // Automatic prompt without an owner, so the live-call and postponement checks in
            // ShowUpdatePrompt apply.
            await Dispatcher.BeginInvoke(new Action(() => ShowUpdatePrompt(update, null, false)));
        }
        catch (Exception ex)
        {
            _log?.Debug(Category, $"Recherche de mise à jour impossible : {ex.Message}");
        }
    }

    /// <summary>Résultat affiche dans la fenêtre "A propos" pour la recherche manuelle.</summary>
    private async Task<string> CheckForUpdateFromAboutAsync()
    {
        UpdateInfo? update;
        try
        {
            // Unlike the quiet check, a failure here is turned into a message for the About
            // window.
            update = await CheckForUpdateAsync();
        }
        catch (Exception ex)
        {
            _log?.Warn(Category, "Recherche de mise à jour impossible.", ex);
            return "Le serveur de mise à jour est injoignable pour le moment.";
        }

        // The up-to-date message shows the running version with three components.
        if (update == null)
            return $"AlloDesk est à jour (version {CurrentVersion.ToString(3)}).";

        // A manual request passes requestedByUser true, which skips the live-call and postponement
        // checks, and uses the About window as owner when it is visible.
        ShowUpdatePrompt(update, _aboutWindow, true);
        return $"La version {update.VersionText} est disponible.";
    }

    private void ShowUpdatePrompt(UpdateInfo update, Window? owner, bool requestedByUser)
    {
        // No prompt is opened once shutdown has begun.
        if (_exiting)
            return;
        // Only one update window exists at a time; a second request brings the open one to the
        // front.
        if (_updateWindow != null)
        {
            _updateWindow.Activate();
            return;
        }
        if (!requestedByUser)
        {
            // Automatic prompts wait while any call is live and until a closed prompt's
            // postponement for the same version ends.
            if (_calls!.LiveCount > 0)
                return; // on ne dérange pas pendant un appel
            // For example, closing the prompt for 3.2.0 without installing at 10:00 UTC hides
            // automatic prompts for 3.2.0 until 10:00 UTC the next day; another version is shown
            // at once.
            if (update.Version == _postponedUpdate && DateTime.UtcNow < _postponedUntilUtc)
                return;
        }

        var window = new UpdateWindow(update, CurrentVersion.ToString(3), InstallUpdateAsync);
        _updateWindow = window;
        // The window's own close handler clears the single-window reference and postpones the
        // version, including after a manual prompt, when no install was started.
        window.Closed += (_, _) =>
        {
            _updateWindow = null;
            if (!window.InstallStarted)
            {
                _postponedUpdate = update.Version;
                _postponedUntilUtc = DateTime.UtcNow.AddHours(24);
            }
        };
        // Modal over a visible owner; otherwise modeless and brought to the front.
        if (owner != null && owner.IsVisible)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.ShowDialog();
        }
        else
        {
            window.Show();
            window.Activate();
        }
    }

    private async Task InstallUpdateAsync(UpdateInfo update, IProgress<double> progress)
    {
        // Live calls are checked before the download and again after it, since a call can start
        // while the installer downloads.
        if (_calls!.LiveCount > 0)
            throw new InvalidOperationException("terminez d'abord les appels en cours.");

        _log!.Info(Category, $"Téléchargement de la version {update.VersionText}.");
        // The installer path is only stored; starting it waits until OnExit, once the mutex and
        // other resources are released.
        string installer = await _updates.DownloadAsync(update, progress);
        if (_calls.LiveCount > 0)
            throw new InvalidOperationException("un appel a commencé pendant le téléchargement. Réessayez après l'appel.");

        _log.Info(Category, $"Installation de la version {update.VersionText} : fermeture de l'application.");
        _pendingInstaller = installer;
        // Goes through the normal exit path, which hangs up and closes the windows before
        // Shutdown.
        ExitApplication();
    }

    /// <summary>
    /// Applique les paramètres (identité, raccourcis, volume, journal, démarrage automatique),
    /// puis démarre la connexion SIP si le compte est complet, ou l'arrête sinon.
    /// </summary>
    private void ApplySettings()
    {
        // An empty or null result with a stored value means the password could not be decrypted
        // under this Windows account, which the else branch reports.
        string? password = SecretProtector.Unprotect(_settings.ProtectedPassword);
        ApplyCallerIdentity();
        ApplyShortcuts();
        ApplyVolume();
        // The current password is handed to the log before any SIP start.
        _log!.SetSecrets(new[] { password });
        // Verbose SIP logging lowers both thresholds to Debug; otherwise the app logs from
        // Information and the SIP library only from Warning.
        _log.MinimumLevel = _settings.VerboseSipLog ? Microsoft.Extensions.Logging.LogLevel.Debug : Microsoft.Extensions.Logging.LogLevel.Information;
        _log.LibraryMinimumLevel = _settings.VerboseSipLog ? Microsoft.Extensions.Logging.LogLevel.Debug : Microsoft.Extensions.Logging.LogLevel.Warning;

        try
        {
            // A failure here only warns, so the SIP connection below is still applied.
            StartupRegistration.Apply(_settings.StartWithWindows);
        }
        catch (Exception ex)
        {
            _log.Warn(Category, "Réglage du démarrage automatique impossible.", ex);
        }

        // SIP starts only with complete settings and a readable, non-empty password.
        if (_settings.IsComplete && !string.IsNullOrEmpty(password))
        {
            // TLS wins over TCP, which wins over UDP; the registration expiry is floored at 30
            // seconds, so 20 becomes 30 while 3600 stays 3600.
            var account = new SipAccount(
                _settings.SipUser.Trim(), password, _settings.SipServer.Trim(), _settings.SipPort,
                _settings.UseTls ? SipTransportKind.Tls : _settings.UseTcp ? SipTransportKind.Tcp : SipTransportKind.Udp,
                Math.Max(30, _settings.RegisterExpirySeconds),
                _settings.SipAuthUser, _settings.OutboundProxy);
            // The flag is copied into a local so the pool thread uses the value read here.
            bool trace = _settings.VerboseSipLog;
            // Start runs off the UI thread; any failure is logged and shown as an Error status
            // through the dispatcher.
            _ = Task.Run(() =>
            {
                try
                {
                    _sip!.Start(account, trace);
                }
                catch (Exception ex)
                {
                    _log!.Error(Category, "Démarrage de la connexion SIP impossible.", ex);
                    Dispatcher.BeginInvoke(new Action(() => _mainViewModel!.SetStatus(Sip.RegistrationState.Error,
                        "Démarrage de la connexion SIP impossible : " + ex.Message)));
                }
            });
        }
        else
        {
            // Aucun compte valable : on arrête la connexion et on affiche la raison
            string detail = string.IsNullOrEmpty(_settings.ProtectedPassword) || !string.IsNullOrEmpty(password)
                ? "Compte SIP non configuré. Ouvrez les Paramètres."
                : "Le mot de passe enregistré est illisible sur ce compte Windows. Saisissez-le à nouveau dans les Paramètres.";
            // The detail chosen above says the account is not configured when no password is
            // stored or the stored one decrypted, and names an unreadable password when a stored
            // one decrypted to nothing.
            _ = Task.Run(() =>
            {
                // Stop also runs off the UI thread, and the status is set only after it returns.
                _sip!.Stop();
                Dispatcher.BeginInvoke(new Action(() => _mainViewModel!.SetStatus(Sip.RegistrationState.Disconnected, detail)));
            });
        }
    }

    /// <summary>
    /// Identité présentée aux correspondants, format du champ composé et refus des appels :
    /// ces réglages ne dépendent pas de la connexion, ils s'appliquent tout de suite.
    /// </summary>
    private void ApplyCallerIdentity()
    {
        // A blank presented number sends no number at all; otherwise the number is converted to
        // dial form and the second output is ignored.
        string? sipNumber = string.IsNullOrWhiteSpace(_settings.PresentedNumber)
            ? null
            : PhoneNumberFormatter.ToDialString(_settings.PresentedNumber, out _);
        _sip!.SetCallerIdentity(_settings.CallerDisplayName, sipNumber);
        // These call-manager options apply to the next calls without touching the connection.
        _calls!.RejectWithDecline = _settings.DeclineOnReject;
        // An unknown or empty DTMF setting falls back to RtpEvent.
        _calls.DtmfMode = Enum.TryParse(_settings.DtmfMode, true, out DtmfMode mode) ? mode : DtmfMode.RtpEvent;
        // Sets on the SIP service whether a leading plus is kept when numbers are dialled.
        _sip.SetDialFormat(_settings.KeepPlusPrefix);

        string name = (_settings.CallerDisplayName ?? "").Trim();
        string figures = string.IsNullOrWhiteSpace(_settings.PresentedNumber) ? "" : PhoneNumberFormatter.Format(_settings.PresentedNumber);
        // With a name "Accueil" and a formatted number "01 23 45 67 89" the label is "Accueil · 01
        // 23 45 67 89"; when one part is empty the other stands alone, and both empty gives an
        // empty label.
        _mainViewModel!.AccountLabel = name.Length > 0 && figures.Length > 0 ? name + " · " + figures : name + figures;
    }

    /// <summary>Enregistre ou retire les raccourcis clavier globaux selon le réglage.</summary>
    private void ApplyShortcuts()
    {
        // Returns while hotkeys are not yet created.
        var hotkeys = _hotkeys;
        if (hotkeys == null)
            return;
        // Everything is unregistered first, so applying twice never registers a key twice and
        // switching the setting off removes them all.
        hotkeys.UnregisterAll();
        if (!_settings.GlobalShortcuts)
            return;

        // The non-short-circuit & tries every key even after one fails; F8 mutes, F9 answers, F10
        // hangs up, F11 holds and F12 opens the dial pad.
        bool ok =
            hotkeys.Register(System.Windows.Input.Key.F8, () => _ = Task.Run(() => _calls!.ToggleMuteCurrentAsync())) &
            hotkeys.Register(System.Windows.Input.Key.F9, () => _ = Task.Run(() => _calls!.AnswerNextAsync())) &
            hotkeys.Register(System.Windows.Input.Key.F10, () => _ = Task.Run(() => _calls!.HangupCurrentAsync())) &
            hotkeys.Register(System.Windows.Input.Key.F11, () => _ = Task.Run(() => _calls!.ToggleHoldAsync())) &
            hotkeys.Register(System.Windows.Input.Key.F12, ShowDialPad);
        // Only a warning is logged; the warning text names Ctrl + Shift as the modifier of these
        // keys.
        if (!ok)
            _log!.Warn(Category, "Certains raccourcis clavier (Ctrl + Maj + F8 à F12) sont déjà utilisés par un autre programme et n'ont pas pu être activés.", null);
    }

    /// <summary>Volume de sortie demandé (curseur de l'onglet Appel, sauvegarde des paramètres).</summary>
    private void ApplyVolume()
    {
        try
        {
            // The saved output device is resolved against the current list before its volume is
            // set; errors only warn.
            AudioDevices.SetOutputVolume(
                AudioDevices.ResolveIndex(_settings.AudioOutputDevice, AudioDevices.GetOutputs()),
                _settings.OutputVolume);
        }
        catch (Exception ex)
        {
            _log!.Warn(Category, "Réglage du volume impossible.", ex);
        }
    }

    private void OnVolumeChanged(int volume)
    {
        // The volume is applied at once and only the disk save is postponed.
        _settings.OutputVolume = volume;
        ApplyVolume();
        // Sauvegarde en différé : pas d'écriture disque à chaque cran du curseur
        if (_volumeSaveTimer == null)
        {
            // The timer stops itself in its Tick, so each burst of changes gives a single save.
            _volumeSaveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _volumeSaveTimer.Tick += (_, _) =>
            {
                _volumeSaveTimer!.Stop();
                try { _settingsStore!.Save(_settings); }
                catch (Exception ex) { _log?.Warn(Category, "Enregistrement du volume impossible.", ex); }
            };
        }
        // Restarting resets the countdown: moves at 0.0, 0.3 and 0.6 seconds give one save at
        // about 1.6 seconds.
        _volumeSaveTimer.Stop();
        _volumeSaveTimer.Start();
    }

    /// <summary>Joue la sonnerie quelques secondes pour vérifier qu'elle produit du son sur le bon canal.</summary>
    private void TestRingtone()
    {
        // Pas d'essai pendant un appel.
        if (_calls!.LiveCount > 0)
            return;
        // Rings for four seconds unless a call is live, in which case the method returned above.
        _ringtone!.StartRinging();
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        timer.Tick += (_, _) =>
        {
            // The timer is stopped first so it fires once, and the ringtone is left alone if an
            // incoming call appeared meanwhile.
            timer.Stop();
            // Ne pas couper une vraie sonnerie d'appel déclenchée entre temps.
            if (!_mainViewModel!.Calls.Any(c => c.IsIncoming))
                _ringtone.Stop();
        };
        timer.Start();
    }

    private void ShowTransfer(CallViewModel call)
    {
        // The first other connected call, if any, makes an attended transfer possible.
        var other = _mainViewModel!.Calls.FirstOrDefault(c => !ReferenceEquals(c, call) && c.IsConnected);
        Func<Task<string?>>? complete = null;
        // The call transferred is this one unless this one is active and the other held: with A
        // active and B held, transferring from A sends B to A.
        if (other != null)
        {
            // Transfert accompagné : l'appel en attente est transféré vers l'autre correspondant.
            var transferee = call.IsHeld || !other.IsHeld ? call : other;
            var target = ReferenceEquals(transferee, call) ? other : call;
            complete = () => Task.Run(() => _calls!.AttendedTransferAsync(transferee.Call, target.Call));
        }
        // The window receives a blind transfer to a dialled number, the attended completion, null
        // without a second call, and a function that dials a new call; each runs on a pool thread.
        var window = new TransferWindow(call, other, dial => Task.Run(() => _calls!.TransferAsync(call.Call, dial)),
            complete, dial => Task.Run(() => _calls!.DialAsync(dial)));
        // Centred over the main window when it is visible; otherwise shown without an owner.
        if (_mainWindow!.IsVisible)
        {
            window.Owner = _mainWindow;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        window.ShowDialog();
    }

    /// <summary>
    /// Construit l'audio d'un appel selon les préférences du compte (microphone, haut-parleur,
    /// chiffrement) : ces réglages ne vaudront qu'aux prochains appels.
    /// </summary>
    private CallAudio CreateCallAudio(bool secureMediaPossible)
    {
        // Secure media needs both the setting and an offer that allows it; otherwise the call
        // proceeds unencrypted with a warning.
        bool secure = _settings.UseSrtp && secureMediaPossible;
        if (_settings.UseSrtp && !secureMediaPossible)
            _log!.Warn(Category, "Chiffrement du son (SRTP) activé, mais non proposé par l'opérateur pour cet appel : appel accepté sans chiffrement.", null);

        // Devices are looked up by their saved names each call, so settings changes apply from the
        // next call.
        int input = AudioDevices.ResolveIndex(_settings.AudioInputDevice, AudioDevices.GetInputs());
        int output = AudioDevices.ResolveIndex(_settings.AudioOutputDevice, AudioDevices.GetOutputs());
        // The exception filter retries with -1 for both only when a chosen device was involved; if
        // both were already -1 the exception propagates.
        try
        {
            return new CallAudio(input, output, secure);
        }
        catch (Exception ex) when (input != -1 || output != -1)
        {
            _log!.Warn(Category, "Périphérique audio choisi indisponible, utilisation du périphérique par défaut.", ex);
            return new CallAudio(-1, -1, secure);
        }
    }

    private void ShowHistory()
    {
        _mainWindow!.ShowAndActivate();
        _mainWindow.ShowPage(MainPage.History);
    }

    /// <summary>
    /// Met la ligne hors ligne à la demande de l'utilisateur : plus aucun appel n'est reçu tant
    /// que la ligne n'est pas reconnectée.
    /// </summary>
    private void DisconnectLine()
    {
        // Going offline is refused during live calls, with a message over the main window.
        if (_calls!.LiveCount > 0)
        {
            MessageBox.Show(_mainWindow!, "Terminez d'abord les appels en cours.", "AlloDesk", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _log!.Info(Category, "Déconnexion de la ligne demandée par l'utilisateur.");
        _ = Task.Run(() =>
        {
            // Stop runs on a pool thread, and the disconnected status with how to reconnect is set
            // afterwards on the UI thread.
            _sip!.Stop();
            Dispatcher.BeginInvoke(new Action(() => _mainViewModel!.SetStatus(Sip.RegistrationState.Disconnected,
                "Ligne déconnectée : vous ne recevez plus d'appels. Cliquez sur l'état, puis Reconnecter la ligne.")));
        });
    }

    /// <summary>Vide l'historique après confirmation ; retourne le bilan affiché, ou null si annulé.</summary>
    private string? ClearHistory(Window owner)
    {
        // The default button is No, so pressing Enter does not delete.
        var result = MessageBox.Show(owner,
            "Supprimer définitivement tout l'historique des appels ?\n\nCette action est irréversible.",
            "AlloDesk", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (result != MessageBoxResult.Yes)
            return null;
        try
        {
            // After deletion both the history page and the recent-calls list are rebuilt; any
            // failure becomes the returned message instead of an exception.
            int deleted = _history!.DeleteAll();
            _log!.Info(Category, $"Historique vidé à la demande de l'utilisateur ({deleted} appel(s)).");
            _historyView!.Reload();
            _mainViewModel!.RefreshRecentCalls();
            return $"{deleted} appel(s) supprimé(s) de l'historique.";
        }
        catch (Exception ex)
        {
            _log!.Error(Category, "Vidage de l'historique impossible.", ex);
            return "L'historique n'a pas pu être vidé : " + ex.Message;
        }
    }

    /// <summary>Supprime les fichiers des journaux après confirmation (la session courante continue d'écrire).</summary>
    private string? ClearLogs(Window owner)
    {
        var result = MessageBox.Show(owner,
            "Supprimer tous les fichiers du journal technique ?\n\nCette action est irréversible.",
            "AlloDesk", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (result != MessageBoxResult.Yes)
            return null;
        // The count returned by Clear is reported; the Info line after it is written to the log,
        // which stays open.
        int deleted = _log!.Clear();
        _log.Info(Category, "Journaux vidés à la demande de l'utilisateur.");
        return $"{deleted} fichier(s) journal supprimé(s).";
    }

    private void ShowDialPad()
    {
        _mainWindow!.ShowAndActivate();
        _mainWindow.FocusDialField();
    }

    /// <summary>
    /// Seconde instance détectée (lien <c>tel:</c> ou simple relance) : récupère le numéro éventuel
    /// dans le fichier déposé par la seconde instance, puis ramène l'application sur le devant.
    /// </summary>
    private void OnActivationRequested()
    {
        // The file is read and then deleted, so the same number is not dialled again on a later
        // activation.
        string? number = null;
        try
        {
            if (File.Exists(AppPaths.PendingDialFile))
            {
                number = File.ReadAllText(AppPaths.PendingDialFile).Trim();
                File.Delete(AppPaths.PendingDialFile);
            }
        }
        catch (Exception ex)
        {
            _log!.Warn(Category, "Lecture du numéro transmis impossible.", ex);
        }

        // No number, or one that is empty after trimming, just brings the window to the front.
        if (string.IsNullOrEmpty(number))
        {
            _mainWindow!.ShowAndActivate();
            return;
        }
        OpenDialPadWith(number);
    }

    private void OpenDialPadWith(string number)
    {
        // The number is placed in the dial field and the field is focused.
        _log!.Info(Category, "Numéro reçu par un lien tel: " + number);
        _mainWindow!.ShowAndActivate();
        _mainViewModel!.DialNumber = number;
        ShowDialPad();
    }

    /// <summary>Fiche contact pour un numéro d'historique ; pas de numéro = liste, création manuelle.</summary>
    private void ShowContacts(string? newNumber)
    {
        _mainWindow!.ShowAndActivate();
        _mainWindow.ShowPage(MainPage.Contacts);
        // A null number only opens the contacts page; a number opens a new contact prefilled with
        // it.
        if (newNumber != null)
            _contactsView!.StartNew(newNumber);
    }

    private void ShowHelp() => ShowHelp(releaseNotes: false);

    private void ShowHelp(bool releaseNotes)
    {
        // One help window at a time; its Closed handler clears the reference so the next request
        // creates a new one.
        if (_helpWindow == null)
        {
            _helpWindow = new HelpWindow();
            _helpWindow.Closed += (_, _) => _helpWindow = null;
            _helpWindow.Show();
        }
        else
        {
            _helpWindow.Activate();
        }
        // The release-notes topic is shown whether the window was just created or already open.
        if (releaseNotes)
            _helpWindow.ShowTopic(7);
    }

    /// <summary>
    /// Au premier démarrage d'une nouvelle version, ouvre les notes de version de l'aide.
    /// Rien n'est montré au tout premier lancement.
    /// </summary>
    private void ShowReleaseNotesAfterUpdate()
    {
        // The running version is compared with the last one saved; equal values mean nothing to
        // do.
        string current = CurrentVersion.ToString(3);
        string previous = _settings.LastRunVersion;
        if (previous == current)
            return;

        // The new version is saved before anything is shown, so the notes appear once per version
        // even if saving later fails.
        _settings.LastRunVersion = current;
        try { _settingsStore!.Save(_settings); }
        catch (Exception ex) { _log?.Warn(Category, "Enregistrement des paramètres impossible.", ex); }

        // Premier lancement (pas de paramètre) ou installation initiale : rien à montrer.
        if (!string.IsNullOrEmpty(previous) && _settings.IsComplete)
        {
            // Shown only when an earlier version was recorded and the account is complete: 1.4.0
            // to 1.5.0 opens the notes, a first run shows nothing.
            _log?.Info(Category, $"Mise à jour de {previous} vers {current} : affichage des nouveautés.");
            ShowHelp(releaseNotes: true);
        }
    }

    private void ShowAbout()
    {
        // The About window runs the manual update check through this class; _aboutWindow lets the
        // update prompt use it as owner.
        var window = new AboutWindow(CheckForUpdateFromAboutAsync);
        window.ReleaseNotesRequested += () => ShowHelp(releaseNotes: true);
        _aboutWindow = window;
        window.Closed += (_, _) => _aboutWindow = null;
        if (_mainWindow!.IsVisible)
        {
            window.Owner = _mainWindow;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        window.ShowDialog();
    }

    private void ShowSettings()
    {
        // The dialog works on the current settings and exposes a separate Result, which is
        // compared with _settings below.
        var window = new SettingsWindow(_settings);
        window.TestRingtoneRequested += TestRingtone;
        window.ClearHistoryRequested += ClearHistory;
        window.ClearLogsRequested += ClearLogs;
        if (_mainWindow!.IsVisible)
        {
            window.Owner = _mainWindow;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // Cancelling or a null Result leaves every setting untouched.
        if (window.ShowDialog() != true || window.Result == null)
            return;

        var updated = window.Result;
        // Verbose logging counts as an account change because its value is passed to the SIP start
        // and sets the log levels.
        bool accountChanged = updated.SipUser != _settings.SipUser
                              || updated.SipServer != _settings.SipServer
                              || updated.SipPort != _settings.SipPort
                              || updated.Transport != _settings.Transport
                              || updated.SipAuthUser != _settings.SipAuthUser
                              || updated.OutboundProxy != _settings.OutboundProxy
                              || updated.ProtectedPassword != _settings.ProtectedPassword
                              || updated.VerboseSipLog != _settings.VerboseSipLog;

        // An account change with live calls needs confirmation, after which every call is hung up.
        if (accountChanged && _calls!.LiveCount > 0)
        {
            if (MessageBox.Show("Modifier le compte SIP va terminer les appels en cours. Continuer ?",
                    "AlloDesk", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            _calls.HangupAll();
        }

        try
        {
            // The new settings are saved before they replace _settings, so a failed save keeps the
            // previous ones in effect.
            _settingsStore!.Save(updated);
        }
        catch (Exception ex)
        {
            _log!.Error(Category, "Enregistrement des paramètres impossible.", ex);
            MessageBox.Show("Les paramètres n'ont pas pu être enregistrés.\n\n" + ex.Message, "AlloDesk",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        _settings = updated;
        _mainViewModel!.Volume = updated.OutputVolume;
        // A changed account, or a line that is not connected, goes through the full ApplySettings,
        // which restarts SIP; otherwise only the parts that need no restart are reapplied.
        if (accountChanged || _sip!.State != Sip.RegistrationState.Connected)
        {
            ApplySettings();
            return;
        }
        ApplyCallerIdentity();
        ApplyShortcuts();
        ApplyVolume();

        // Hors compte, le démarrage avec Windows est toujours modifiable : on n'impose pas
        // le redémarrage SIP pour cela.
        try
        {
            StartupRegistration.Apply(_settings.StartWithWindows);
        }
        catch (Exception ex)
        {
            _log!.Warn(Category, "Réglage du démarrage automatique impossible.", ex);
        }
    }

    /// <summary>
    /// Exécute une étape de l'arrêt en journalisant toute erreur : l'arrêt doit toujours se poursuivre.
    /// </summary>
    private void SafeCleanup(Action action)
    {
        try
        {
            // Any exception is caught so each shutdown step runs even when an earlier one fails.
            action();
        }
        catch (Exception ex)
        {
            // assez tard pour que le journal soit peut-être déjà fermé : rien à faire d'autre
            try { _log?.Warn(Category, "Erreur sans gravité pendant la fermeture.", ex); } catch { }
        }
    }

    /// <summary>Lance l'installateur de la mise à jour après la libération des fichiers verrouillés.</summary>
    private void StartInstaller(string installerPath)
    {
        try
        {
            // A direct start is tried first; on failure the same installer and /SILENT argument
            // are started again through the Windows shell.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installerPath, "/SILENT") { UseShellExecute = false });
            _log?.Info(Category, "Installateur de la mise à jour lancé : " + installerPath);
        }
        catch (Exception ex)
        {
            _log?.Warn(Category, "Lancement direct de l'installateur impossible, nouvel essai par Windows.", ex);
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installerPath, "/SILENT") { UseShellExecute = true });
                _log?.Info(Category, "Installateur de la mise à jour lancé (par Windows) : " + installerPath);
            }
            catch (Exception ex2)
            {
                _log?.Error(Category, "L'installateur de la mise à jour n'a pas pu être lancé.", ex2);
            }
        }
    }

    private void OnHiddenToTray()
    {
        // Message expliquant où est passée l'application, au premier masquage seulement.
        if (_trayHintShown || _exiting)
            return;
        // Set before showing so later hides never repeat the balloon.
        _trayHintShown = true;
        _tray!.ShowBalloon("AlloDesk reste actif", "Les appels continuent d'arriver. Pour quitter : clic droit sur l'icône, puis Quitter.");
    }

    /// <summary>
    /// Au réveil d'une veille, le transport SIP est presque toujours mort : on repart d'une ligne
    /// propre après un court délai, le temps que le réseau remonte.
    /// </summary>
    private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        // Only a resume from sleep triggers the reconnect; suspend and other power events are
        // ignored.
        if (e.Mode != Microsoft.Win32.PowerModes.Resume)
            return;
        _ = Task.Run(async () =>
        {
            // The four-second wait gives the network time to return before the SIP line is
            // rebuilt.
            await Task.Delay(TimeSpan.FromSeconds(4));
            _sip!.Reconnect("sortie de veille");
        });
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        _log!.Error(Category, "Exception non gérée dans l'interface.", e.Exception);
        // Marking it handled keeps the application running after a UI exception.
        e.Handled = true;
    }

    private void ExitApplication()
    {
        // With live calls, quitting needs confirmation; a refusal leaves everything running.
        if (_calls!.LiveCount > 0
            && MessageBox.Show("Des appels sont en cours. Quitter va les terminer. Continuer ?",
                "AlloDesk", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // Set first so no update prompt or tray balloon appears while windows close.
        _exiting = true;
        _log!.Info(Category, "Arrêt demandé.");
        _popups!.CloseAll();
        _calls.HangupAll();
        _helpWindow?.Close();
        // AllowClose is set before Close so the main window is actually allowed to close.
        _mainWindow!.AllowClose = true;
        _mainWindow.Close();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Seule l'instance principale a créé le mutex ; une seconde instance sort avant l'initialisation.
        var singleInstance = _singleInstance;
        // Only the primary instance runs these steps; a second instance left _singleInstance null.
        if (singleInstance != null)
        {
            // Chaque étape est protégée : une erreur ne doit pas empêcher les suivantes,
            // notamment la libération du mutex.
            SafeCleanup(() => Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged);
            // Global hotkeys, the show-window wait and its event are released first; the wait is
            // unregistered before the event it watches is disposed.
            SafeCleanup(() => _hotkeys?.Dispose());
            SafeCleanup(() => _showWindowWait?.Unregister(null));
            SafeCleanup(() => _showWindowEvent?.Dispose());
            // Un volume changé moins d'une seconde avant l'arrêt est enregistré maintenant.
            SafeCleanup(() => { if (_volumeSaveTimer?.IsEnabled == true) { _volumeSaveTimer.Stop(); _settingsStore!.Save(_settings); } });
            // The pending volume save above runs before the SIP service, tray and ringtone are
            // disposed.
            SafeCleanup(() => _sip?.Dispose());
            SafeCleanup(() => _tray?.Dispose());
            SafeCleanup(() => _ringtone?.Dispose());

            // The mutex is released before the installer starts, so a process started by the
            // installer is not taken for a second instance.
            SafeCleanup(() => singleInstance.ReleaseMutex());
            SafeCleanup(() => singleInstance.Dispose());

            // L'installation d'une mise à jour démarre ici, une fois les fichiers libérés.
            if (_pendingInstaller != null)
                StartInstaller(_pendingInstaller);

            // En dernier : le journal sert aux étapes précédentes.
            SafeCleanup(() => { _log?.Info(Category, "Arrêt."); _log?.Dispose(); });
        }
        // Runs for both instances, after any cleanup.
        base.OnExit(e);
    }
}
