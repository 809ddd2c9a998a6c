using System.Windows;
using System.Windows.Controls;

namespace TelephoneSip.UI;

/// <summary>
/// Actions propres à l'appel en cours d'écran : on délègue au <see cref="MainWindow"/>
/// propriétaire, seul à savoir où vit la zone de saisie.
/// </summary>
public partial class CallCard : UserControl
{
    public CallCard() => InitializeComponent();

    /// <summary>
    /// Donne le focus au champ de numérotation, pour composer un autre appel.
    /// </summary>
    private void OnAddCallClick(object sender, RoutedEventArgs e)
    {
        // A card hosted outside a MainWindow does nothing here.
        if (Window.GetWindow(this) is MainWindow window)
        {
            window.FocusDialField();
        }
    }

    private void OnAddContactClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is CallViewModel card &&
            Window.GetWindow(this) is MainWindow window)
        {
            // The raw caller number is passed, not the formatted Number shown on the card.
            window.RequestAddContact(card.Call.CallerNumber);
        }
    }
}
