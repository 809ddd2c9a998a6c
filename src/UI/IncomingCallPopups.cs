using System.Windows;

namespace TelephoneSip.UI;

/// <summary>
/// Fenêtres d'appels entrants : une fenêtre par appel entrant.
///
/// <para>Les fenêtres naissent quand <c>MainViewModel.CallShown</c> survient, et sont
/// retirées quand l'appel n'est plus entrant.</para>
///
/// <para>Positionnement : les fenêtres s'empilent par le bas à droite de
/// <c>SystemParameters.WorkArea</c>, la plus ancienne en bas juste au-dessus
/// de la barre des tâches.</para>
///
/// <para>Sonnerie : une seule <c>Ringtone</c> partagée par toutes les fenêtres ouvertes.
/// Elle s'arrête quand plus aucune fenêtre n'est ouverte ou qu'un appel est connecté.</para>
/// </summary>
public sealed class IncomingCallPopups
{
    private readonly MainViewModel _main;
    private readonly TelephoneSip.Audio.Ringtone _ringtone;

    // Ordre d'ouverture, ancien en premier.
    private readonly List<(CallViewModel Call, IncomingCallWindow Window)> _open = [];

    public IncomingCallPopups(MainViewModel main, TelephoneSip.Audio.Ringtone ringtone)
    {
        // The handlers subscribed here are never removed, so this object lives as long as the
        // MainViewModel.
        _main = main;
        _ringtone = ringtone;

        main.CallShown += OnCallShown;
        main.CallUpdated += OnCallUpdated;
    }

    private void OnCallShown(CallViewModel call)
    {
        if (!call.IsIncoming)
        {
            return;
        }

        var window = new IncomingCallWindow(call);
        _open.Add((call, window));
        // The window is added to the list before it is shown, so RefreshActiveCall sets its banner
        // mode and position before it first appears.
        RefreshActiveCall();

        // Show() et non ShowDialog() : pas de fenêtre modale (sinon le softphone se bloque).
        window.Show();

        // Un appel déjà connecté : simple bip pour ne pas couvrir la conversation ;
        // sinon, sonnerie complète.
        if (_main.Calls.Any(c => c.IsConnected))
        {
            _ringtone.Beep();
        }
        else
        {
            _ringtone.StartRinging();
        }
    }

    private void OnCallUpdated(CallViewModel call)
    {
        if (call.IsIncoming)
        {
            return;   // toujours entrant : la fenêtre reste
        }

        // L'appel n'est plus entrant : on retire sa fenêtre.
        var i = _open.FindIndex(entry => ReferenceEquals(entry.Call, call));
        if (i >= 0)
        {
            var window = _open[i].Window;
            _open.RemoveAt(i);
            window.Close();
        }

        RefreshActiveCall();

        // Ringing stops once no popup remains or once any call is connected. If a call is still
        // incoming but another call is connected, the popup stays on screen silently.
        if (_open.Count == 0 || _main.Calls.Any(c => c.IsConnected))
        {
            _ringtone.Stop();
        }
    }

    /// <summary>Signale à chaque fenêtre l'appel actif (s'il n'est pas le sien), puis repositionne.</summary>
    private void RefreshActiveCall()
    {
        var active = _main.Calls.FirstOrDefault(c => c.IsActive);

        foreach (var (call, window) in _open)
        {
            // A window never shows its own call as the active one; it gets null and stays green.
            window.SetActiveCall(ReferenceEquals(active, call) ? null : active);
        }

        // SetActiveCall may have changed window heights, so the stack is recomputed after every
        // mode change.
        Arrange();
    }

    /// <summary>Repositionne toutes les fenêtres ouvertes (à appeler quand la hauteur de l'une d'elles change).</summary>
    private void Arrange()
    {
        // Zone de travail de l'écran principal, empilement du plus ancien en bas.
        var area = SystemParameters.WorkArea;
        const double margin = 6;
        var bottom = area.Bottom - margin;

        foreach (var entry in _open)
        {
            var window = entry.Window;
            window.Left = area.Right - window.Width - margin;
            window.Top = bottom - window.Height;
            // Each window sits directly above the previous one, with no gap between popups; the
            // oldest sits margin pixels above the bottom of the work area.
            bottom -= window.Height;
        }
    }

    /// <summary>Ferme les fenêtres ouvertes et coupe la sonnerie. Sans effet sur le modèle.</summary>
    public void CloseAll()
    {
        // Iterates over a copy, since closing a window could raise events that change _open during
        // enumeration.
        foreach (var (_, window) in _open.ToList())
        {
            window.Close();
        }

        _open.Clear();
        _ringtone.Stop();
    }
}
