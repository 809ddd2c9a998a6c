/*
 * Collects the target of a call transfer and runs the blind, attended or consulting transfer
 * through callbacks supplied by the caller. Each action goes through RunAsync, which disables the
 * buttons, closes the dialog when the callback returns null, and shows the returned text or
 * exception otherwise. The attended layout is used only when a second call and an attended
 * callback are both given. Typing in the number box searches the contact directory, and picking a
 * suggestion fills the box without searching again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TelephoneSip.Core;

namespace TelephoneSip.UI
{
    /// <summary>
    /// Saisie du destinataire d'un transfert d'appel (REFER).
    /// </summary>
    public partial class TransferWindow : Window
    {
        /// <summary>
        /// Each callback resolves to null on success or to an error message to display.
        /// </summary>
        private readonly Func<string, System.Threading.Tasks.Task<string>> _blindTransfer;
        private readonly Func<System.Threading.Tasks.Task<string>> _attendedTransfer;
        private readonly Func<string, System.Threading.Tasks.Task<string>> _consult;

        public TransferWindow(CallViewModel call, CallViewModel other,
            Func<string, System.Threading.Tasks.Task<string>> blindTransfer,
            Func<System.Threading.Tasks.Task<string>> attendedTransfer,
            Func<string, System.Threading.Tasks.Task<string>> consult)
        {
            InitializeComponent();
            _blindTransfer = blindTransfer;
            _attendedTransfer = attendedTransfer;
            _consult = consult;
            IntroText.Text = "Transférer " + call.Title + " vers :";
            if (other != null && attendedTransfer != null)
            {
                // De préférence, l'appel en attente est celui qu'on transfère : on peut
                // encore parler à l'autre avant de les mettre en relation.
                var human = call.IsHeld || !other.IsHeld ? call : other;
                var held = ReferenceEquals(human, call) ? other : call;
                BannerText.Text = "TRANSFERT ASSISTÉ";
                Fill(human, FirstInitials, FirstName, FirstNumber, FirstState);
                Fill(held, SecondInitials, SecondName, SecondNumber, SecondState);
                AttendedHint.Text = "Vous pouvez parler à " + held.ShortName +
                    " avant de transférer " + human.ShortName + ".";
                AttendedButton.Content = "Mettre " + human.ShortName +
                    " en relation avec " + held.ShortName;
                AttendedPanel.Visibility = Visibility.Visible;
                // La consultation ne sert à rien ici puisqu'un second appel est déjà en cours.
                ConsultButton.Visibility = Visibility.Collapsed;
                // With the consult button hidden, the transfer button takes over both columns and
                // drops its margin.
                Grid.SetColumn(TransferButton, 0);
                Grid.SetColumnSpan(TransferButton, 2);
                TransferButton.Margin = new Thickness(0);
            }
            else
            {
                Loaded += (_, _) => NumberBox.Focus();
            }
        }

        private static void Fill(CallViewModel call, TextBlock initials, TextBlock name,
            TextBlock number, TextBlock state)
        {
            initials.Text = call.HasInitials ? call.Initials : "?";
            name.Text = call.Title;
            // The number line stays empty when the call has no caller name.
            number.Text = call.HasCallerName ? call.Number : "";
            state.Text = call.IsHeld ? "En attente" : "En appel";
        }

        private async void OnAttendedClick(object sender, RoutedEventArgs e)
        {
            if (_attendedTransfer == null)
            {
                return;
            }
            // RunAsync handles failures, so this async void handler does not let an exception
            // escape.
            await RunAsync(_attendedTransfer);
        }

        private async void OnTransferClick(object sender, RoutedEventArgs e)
        {
            var number = ReadNumber();
            if (number == null)
            {
                return;
            }
            await RunAsync(() => _blindTransfer(number));
        }

        private async void OnConsultClick(object sender, RoutedEventArgs e)
        {
            var number = ReadNumber();
            if (number == null)
            {
                return;
            }
            await RunAsync(() => _consult(number));
        }

        private string ReadNumber()
        {
            // Returns null on invalid input. A generic message covers a missing error text.
            var number = PhoneNumberFormatter.ToDialString(NumberBox.Text, out var error);
            if (number == null)
            {
                ShowError(error ?? "Numéro invalide.");
            }
            return number;
        }

        private async System.Threading.Tasks.Task RunAsync(
            Func<System.Threading.Tasks.Task<string>> action)
        {
            SetBusy(true);
            ErrorText.Visibility = Visibility.Collapsed;
            try
            {
                // null = transfert ou consultation lancé, la boîte de dialogue se ferme.
                var error = await action();
                // Setting DialogResult closes the dialog. The finally block still re-enables the
                // buttons.
                if (error == null)
                {
                    DialogResult = true;
                    return;
                }
                ShowError(error);
            }
            catch (Exception ex)
            {
                ShowError("Le transfert a échoué : " + ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            TransferButton.IsEnabled = !busy;
            ConsultButton.IsEnabled = !busy;
            AttendedButton.IsEnabled = !busy;
        }

        private void OnNumberTextChanged(object sender, TextChangedEventArgs e)
        {
            if (SuggestionList == null)
            {
                return; // appelé par InitializeComponent avant la création du contrôle
            }
            if (_choosingSuggestion)
            {
                SuggestionList.Visibility = Visibility.Collapsed;
                return;
            }
            var text = NumberBox.Text.Trim();
            var containsLetters = false;
            foreach (var c in text) // lettres accentuées comprises
            {
                if (char.IsLetter(c))
                {
                    containsLetters = true;
                    break;
                }
            }
            // Une lettre suffit pour chercher un nom ; un numéro attend 3 caractères.
            var suggestions = containsLetters || text.Length >= 3
                ? Data.ContactDirectory.Search(text, 5)
                : new System.Collections.Generic.List<Data.Contact>();
            SuggestionList.ItemsSource = suggestions;
            SuggestionList.Visibility = suggestions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private bool _choosingSuggestion;

        private void OnSuggestionSelected(object sender, SelectionChangedEventArgs e)
        {
            if (!(SuggestionList.SelectedItem is Data.Contact contact))
            {
                return;
            }
            // remplacer le texte relance la recherche, qui propose... ce numéro encore
            _choosingSuggestion = true;
            // Setting Text raises TextChanged synchronously. While the flag is set, that handler
            // hides the list instead of searching again.
            NumberBox.Text = contact.Number;
            _choosingSuggestion = false;
            SuggestionList.Visibility = Visibility.Collapsed;
            NumberBox.Focus();
            // Putting the caret at the end lets the user keep typing after the chosen number.
            NumberBox.CaretIndex = NumberBox.Text.Length;
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
