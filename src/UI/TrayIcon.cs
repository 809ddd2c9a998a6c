using System.Windows.Forms;
using TelephoneSip.Sip;

namespace TelephoneSip.UI;

/// <summary>
/// Icône de la zone de notification : menu (ouvrir, historique, paramètres, ne pas déranger,
/// reconnexion, quitter), double-clic pour ouvrir, état de la ligne en infobulle.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    // NotifyIcon.Text refuses more than 127 characters.
    private const int MaxTooltipLength = 127;

    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _doNotDisturb;

    public TrayIcon()
    {
        _doNotDisturb = new ToolStripMenuItem("Ne pas déranger", null, (_, _) => DoNotDisturbToggleRequested?.Invoke());
        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem("Ouvrir AlloDesk", null, (_, _) => OpenRequested?.Invoke()) { Font = new System.Drawing.Font(menu.Font, System.Drawing.FontStyle.Bold) });
        menu.Items.Add("Historique des appels", null, (_, _) => HistoryRequested?.Invoke());
        menu.Items.Add("Paramètres", null, (_, _) => SettingsRequested?.Invoke());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_doNotDisturb);
        menu.Items.Add("Reconnecter la ligne", null, (_, _) => ReconnectRequested?.Invoke());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quitter", null, (_, _) => ExitRequested?.Invoke());

        _icon = new NotifyIcon
        {
            Icon = LoadApplicationIcon(),
            Text = "AlloDesk",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke();
    }

    public event Action? OpenRequested;
    public event Action? HistoryRequested;
    public event Action? SettingsRequested;
    public event Action? ReconnectRequested;
    public event Action? DoNotDisturbToggleRequested;
    public event Action? ExitRequested;

    /// <summary>État de la ligne, affiché en infobulle.</summary>
    public void SetStatus(RegistrationState state, string text)
    {
        var tooltip = "AlloDesk – " + text;
        _icon.Text = tooltip.Length > MaxTooltipLength ? tooltip[..MaxTooltipLength] : tooltip;
    }

    public void SetDoNotDisturb(bool enabled) => _doNotDisturb.Checked = enabled;

    public void ShowBalloon(string title, string text) => _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);

    /// <summary>L'icône du programme, à défaut celle de Windows pour les applications.</summary>
    private static System.Drawing.Icon LoadApplicationIcon()
    {
        var executable = Environment.ProcessPath;
        return (executable == null ? null : System.Drawing.Icon.ExtractAssociatedIcon(executable))
               ?? System.Drawing.SystemIcons.Application;
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
