using System.Windows;
using System.Windows.Media;

namespace TelephoneSip.UI;

/// <summary>
/// Popup d'appel entrant.
///
/// <para>Position : l'empilement vertical des fenêtres est géré par <c>IncomingCallPopups</c>
/// qui pilote aussi le cycle de vie de la sonnerie — la fenêtre, elle, ne fait que s'afficher.</para>
/// </summary>
public partial class IncomingCallWindow : Window
{
    // Gelés : static readonly partagés par toutes les instances (pas de new par arrivée d'appel).
    private static readonly Brush Amber = Frozen(0xB7, 0x79, 0x1F);
    private static readonly Brush AmberSoft = Frozen(0xFB, 0xEF, 0xD5);
    private static readonly Brush AmberDisc = Frozen(0xF3, 0xDD, 0xAE);
    private static readonly Brush Green = Frozen(0x1F, 0x8A, 0x5B);
    private static readonly Brush GreenSoft = Frozen(0xDD, 0xEF, 0xE5);
    private static readonly Brush GreenDisc = Frozen(0xC4, 0xE3, 0xD2);

    // Couleurs du bandeau : vert pour un appel entrant seul, ambre quand un autre appel
    // est déjà en cours sur cet appareil. Fond, disque, icône, texte et ondes suivent.

    private const double ActiveCallPanelHeight = 74;   // bloc de l'appel en cours, marges comprises
    private const double CalledNumberLineHeight = 30;  // ligne du numéro appelé, visible seulement si l'appel en porte un
    private readonly double _baseHeight;

    public IncomingCallWindow(CallViewModel call)
    {
        InitializeComponent();
        // Une seule fois : le DataContext ne change jamais.
        DataContext = call;
        // 372 matches the Height set in the XAML; it has to be kept in step with that file. A call
        // with a called number gets 30 more, giving 402.
        _baseHeight = 372 + (call.HasCalledNumber ? CalledNumberLineHeight : 0);
        // Starts in the single-call layout; IncomingCallPopups applies the real mode straight
        // away.
        SetActiveCall(null);
    }

    /// <summary>
    /// Applique le mode du bandeau : nouvelle entrante seule, ou nouvelle entrante alors
    /// qu'un appel est déjà en cours sur cet appareil. Décision prise par
    /// <see cref="IncomingCallPopups"/> qui connaît tous les appels.
    /// </summary>
    public void SetActiveCall(CallViewModel? active)
    {
        var alert = active is not null;
        var color = alert ? Amber : Green;

        // Ressources partagées gelées : pas de new à chaque changement de mode.
        Banner.Background = alert ? AmberSoft : GreenSoft;
        BannerDisc.Fill = alert ? AmberDisc : GreenDisc;
        BannerGlyph.Foreground = color;
        BannerText.Foreground = color;
        BannerText.Text = alert ? "DEUXIÈME APPEL ENTRANT" : "APPEL ENTRANT";

        // Ondes décoratives : même couleur que le bandeau.
        foreach (var child in Wave.Children)
        {
            if (child is System.Windows.Shapes.Rectangle wave)
            {
                wave.Fill = color;
            }
        }

        // L'appel en cours reste visible : l'alerte prévient que ce n'est pas le seul appel.
        ActiveCallPanel.DataContext = active;
        ActiveCallPanel.Visibility = alert ? Visibility.Visible : Visibility.Collapsed;
        // The "!" relies on alert being true only when active is not null.
        AnswerSubText.Text = alert ? $"(mettre {active!.ShortName} en attente)" : "";
        AnswerSubText.Visibility = alert ? Visibility.Visible : Visibility.Collapsed;

        // Height is set explicitly because the window does not size itself to content. Arrange
        // reads this value, so it must be updated before Arrange runs, e.g. 372 + 74 = 446 in
        // alert mode.
        Height = alert ? _baseHeight + ActiveCallPanelHeight : _baseHeight;
    }

    /// <summary>Pinceau gelé, partageable entre toutes les fenêtres.</summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        // A frozen brush is read-only and can be shared by every window, which is what allows
        // these static fields.
        brush.Freeze();
        return brush;
    }

}
