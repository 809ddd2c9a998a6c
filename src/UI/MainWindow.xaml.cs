/*
 * Code-behind for the main window: it switches the body between the dial page and two hosted
 * pages, runs a keypad with a long-press zero, shows live directory suggestions and handles
 * actions on recent-call rows. It hides to the tray on close unless AllowClose is set. Settings,
 * help, about, reconnect, disconnect and add-contact requests are raised as events for the owner
 * to act on. The keypad, backspace, suggestions and row clicks all write the view model's
 * DialNumber rather than the text box, then usually put focus in DialBox with the caret at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TelephoneSip.Core;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by every window instance; Highlight and ShowTab pick between these brushes for the
    /// selected and unselected looks.
    /// </summary>
    private static readonly Brush SelectedBackground = new SolidColorBrush(Color.FromRgb(220, 226, 245));
    private static readonly Brush AccentText = new SolidColorBrush(Color.FromRgb(0, 36, 178));
    private static readonly Brush InkText = new SolidColorBrush(Color.FromRgb(28, 33, 39));
    private static readonly Brush MutedText = new SolidColorBrush(Color.FromRgb(107, 114, 128));
    /// <summary>
    /// Holding the zero key at least this long produces "+" instead of "0".
    /// </summary>
    private static readonly TimeSpan LongPressDelay = TimeSpan.FromMilliseconds(600);
    private readonly MainViewModel _viewModel;
    private readonly DispatcherTimer _zeroTimer;
    /// <summary>
    /// Set by the timer tick so the Click that follows the button release knows "+" was already
    /// added and skips "0".
    /// </summary>
    private bool _zeroLongPress;
    /// <summary>
    /// True only while a chosen suggestion's number is written into DialNumber, so the text change
    /// this causes hides the list instead of searching again.
    /// </summary>
    private bool _choosingSuggestion;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = viewModel;

        // Started on mouse down over zero; if it ticks before release, it stops itself so "+" is
        // appended only once per press.
        _zeroTimer = new DispatcherTimer { Interval = LongPressDelay };
        _zeroTimer.Tick += (_, _) =>
        {
            _zeroTimer.Stop();
            _zeroLongPress = true;
            Append("+");
        };

        // Any call being shown brings the body back to the dial page.
        viewModel.CallShown += _ => ShowPage(MainPage.Dial);
        // The call cards head the lower list: a dialled call is brought into view there.
        viewModel.DialStarted += () => MainScroll.ScrollToTop();

        // Initial state is the dial page with the Recent tab; PageShown is raised here too, but
        // nothing outside can have subscribed yet.
        ShowPage(MainPage.Dial);
        ShowTab(0);
    }

    public event Action<MainPage>? PageShown;
    public event Action? ReconnectRequested;
    public event Action? DisconnectRequested;

    /// <summary>The page currently shown in the body.</summary>
    public MainPage CurrentPage { get; private set; }

    /// <summary>Embeds the Contacts and History pages into the main window body.</summary>
    public void SetPages(UIElement contactsPage, UIElement historyPage)
    {
        ContactsHost.Content = contactsPage;
        HistoryHost.Content = historyPage;
    }

    /// <summary>Switches the unified window between the dialler and the embedded pages.</summary>
    public void ShowPage(MainPage page)
    {
        // Exactly one of the three bodies is visible and only its nav button is highlighted;
        // PageShown is raised after the visibility is updated.
        CurrentPage = page;
        PageDial.Visibility = page == MainPage.Dial ? Visibility.Visible : Visibility.Collapsed;
        ContactsHost.Visibility = page == MainPage.Contacts ? Visibility.Visible : Visibility.Collapsed;
        HistoryHost.Visibility = page == MainPage.History ? Visibility.Visible : Visibility.Collapsed;

        Highlight(NavDial, page == MainPage.Dial);
        Highlight(NavContacts, page == MainPage.Contacts);
        Highlight(NavHistory, page == MainPage.History);

        PageShown?.Invoke(page);
    }

    private static void Highlight(Button button, bool selected)
    {
        button.Background = selected ? SelectedBackground : Brushes.Transparent;
        button.Foreground = selected ? AccentText : InkText;
        button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <summary>
    /// Index 0 is Recent, 1 Favorites, 2 Missed; any other index hides all three panels and leaves
    /// every tab unselected.
    /// </summary>
    private void ShowTab(int index)
    {
        RecentPanel.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
        FavoritesPanel.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
        MissedPanel.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;

        Button[] tabs = { TabRecent, TabFavorites, TabMissed };
        for (var i = 0; i < tabs.Length; i++)
        {
            var selected = i == index;
            tabs[i].Foreground = selected ? AccentText : MutedText;
            tabs[i].BorderBrush = selected ? AccentText : Brushes.Transparent;
            tabs[i].FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    private void OnTabRecentClick(object sender, RoutedEventArgs e) => ShowTab(0);

    private void OnTabFavoritesClick(object sender, RoutedEventArgs e) => ShowTab(1);

    private void OnTabMissedClick(object sender, RoutedEventArgs e)
    {
        ShowTab(2);
        // Opening the Missed tab lets the view model mark the missed calls as seen.
        _viewModel.MarkMissedSeen();
    }

    /// <summary>Selecting a favourite fills the dialler and puts focus on the dial field.</summary>
    private void OnFavoriteRowClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The row's DataContext is its bound Contact; a row bound to anything else does nothing.
        if ((sender as FrameworkElement)?.DataContext is Contact contact)
        {
            _viewModel.DialNumber = contact.Number;
            FocusDialField();
        }
    }

    private void OnFavoriteCallClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is Contact contact)
        {
            // Unlike a row click, this places the call at once instead of only filling the dial
            // field.
            _viewModel.Dial(contact.Number);
        }
    }

    private void OnStatusClick(object sender, RoutedEventArgs e)
    {
        // Opens the button's context menu below it on a plain click; nothing happens if no menu is
        // attached.
        if (StatusButton.ContextMenu is { } menu)
        {
            menu.PlacementTarget = StatusButton;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    private void OnAvailableClick(object sender, RoutedEventArgs e) => _viewModel.IsDoNotDisturb = false;

    private void OnDoNotDisturbClick(object sender, RoutedEventArgs e) => _viewModel.IsDoNotDisturb = true;

    private void OnReconnectClick(object sender, RoutedEventArgs e) => ReconnectRequested?.Invoke();

    private void OnDisconnectClick(object sender, RoutedEventArgs e) => DisconnectRequested?.Invoke();

    public event Action? SettingsRequested;
    public event Action? AboutRequested;
    public event Action? HelpRequested;
    public event Action<string>? AddContactRequested;

    /// <summary>Raised each time the window is hidden to the tray instead of closing.</summary>
    public event Action? HiddenToTray;

    /// <summary>Whether the window is really closing (quit) instead of hiding to the tray.</summary>
    public bool AllowClose { get; set; }

    /// <summary>Shows the window and brings it to the front.</summary>
    public void ShowAndActivate()
    {
        Show();
        // A minimized window is restored first, so Activate brings a visible window to the front.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    /// <summary>Opens the contact editor for the given number.</summary>
    public void RequestAddContact(string number) => AddContactRequested?.Invoke(number);

    /// <summary>Returns to the dialler page and puts the keyboard in the dial field.</summary>
    public void FocusDialField()
    {
        if (CurrentPage != MainPage.Dial)
        {
            ShowPage(MainPage.Dial);
        }
        DialScroll.ScrollToTop();
        DialBox.Focus();
        // The caret goes to the end so further typing follows the existing digits.
        DialBox.CaretIndex = DialBox.Text.Length;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing hides to the tray; only an explicit quit really closes.
        if (!AllowClose)
        {
            // The close is cancelled and the window hidden; base.OnClosing still runs, with Cancel
            // already set.
            e.Cancel = true;
            Hide();
            HiddenToTray?.Invoke();
        }
        base.OnClosing(e);
    }

    private void Append(string text)
    {
        // Writing through the view model lets the binding update DialBox; focus returns there with
        // the caret at the end.
        _viewModel.DialNumber = _viewModel.DialNumber + text;
        DialBox.Focus();
        DialBox.CaretIndex = DialBox.Text.Length;
    }

    private void OnKeyClick(object sender, RoutedEventArgs e)
    {
        // Digit keys carry their character as string Content; a key with other content is ignored.
        if (sender is Button { Content: string digit })
        {
            Append(digit);
        }
    }

    private void OnZeroDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Each press clears the long-press flag and restarts the timer, so the delay counts from
        // this press.
        _zeroLongPress = false;
        _zeroTimer.Stop();
        _zeroTimer.Start();
    }

    private void OnZeroUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Releasing before the delay stops the timer, so no "+" is added.
        _zeroTimer.Stop();
    }

    /// <summary>A short press produces "0"; a long press produces "+".</summary>
    private void OnZeroClick(object sender, RoutedEventArgs e)
    {
        // Click arrives after release. Example: hold for 800 ms, the tick appends "+" and sets the
        // flag; Click then clears the flag and returns, so only "+" is added. A 200 ms press never
        // ticks, so Click appends "0".
        _zeroTimer.Stop();
        if (_zeroLongPress)
        {
            _zeroLongPress = false;
            return;
        }
        Append("0");
    }

    private void OnBackspaceClick(object sender, RoutedEventArgs e)
    {
        var value = _viewModel.DialNumber;
        // An empty field is left as is, but focus still returns to DialBox.
        if (value.Length > 0)
        {
            // Drops the last character, so "123" becomes "12".
            _viewModel.DialNumber = value[..^1];
        }
        DialBox.Focus();
        DialBox.CaretIndex = DialBox.Text.Length;
    }

    /// <summary>Live suggestions from the directory, as digits or letters are typed.</summary>
    private void OnDialTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Returns early if the event fires while SuggestionList is still null.
        if (SuggestionList is null)
        {
            return;
        }
        if (_choosingSuggestion)
        {
            SuggestionList.Visibility = Visibility.Collapsed;
            return;
        }

        var text = DialBox.Text.Trim();
        var containsLetters = false;
        foreach (var c in text)
        {
            if (char.IsLetter(c))
            {
                containsLetters = true;
                break;
            }
        }
        // Searches for up to 6 contacts only when the text holds a letter or at least 3
        // characters: "12" shows nothing, while "123" and "a" search. An empty or short numeric
        // text gives an empty list, which hides the suggestions.
        var hits = containsLetters || text.Length >= 3
            ? ContactDirectory.Search(text, 6)
            : new List<Contact>();
        SuggestionList.ItemsSource = hits;
        SuggestionList.Visibility = hits.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSuggestionSelected(object sender, SelectionChangedEventArgs e)
    {
        if (SuggestionList.SelectedItem is Contact contact)
        {
            // The flag is set only around this assignment, so only a text change raised during it
            // skips the search.
            _choosingSuggestion = true;
            _viewModel.DialNumber = contact.Number;
            _choosingSuggestion = false;
            SuggestionList.Visibility = Visibility.Collapsed;
            DialBox.Focus();
            DialBox.CaretIndex = DialBox.Text.Length;
        }
    }

    /// <summary>+ Contact with the current dial value in the number field when it is a valid number.</summary>
    private void OnAddContactClick(object sender, RoutedEventArgs e)
    {
        var typed = _viewModel.DialNumber.Trim();
        // Prefills the editor only when ToDialString returns a value for the typed text; otherwise
        // the editor gets an empty number.
        var number = PhoneNumberFormatter.ToDialString(typed, out _) is not null ? typed : "";
        AddContactRequested?.Invoke(number);
    }

    // ---- Recent ---------------------------------------------------------

    private static CallRecord? RecordOf(object sender) => (sender as FrameworkElement)?.DataContext as CallRecord;

    /// <summary>Selecting a recent call places its number back in the dialler.</summary>
    private void OnRecentRowClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only records that allow a call back fill the dialler.
        if (RecordOf(sender) is { CanCallBack: true } record)
        {
            _viewModel.DialNumber = record.CallerNumber;
            FocusDialField();
        }
    }

    private void OnRecentMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { ContextMenu: { } menu })
        {
            // Each row's menu is anchored to that row's own button.
            menu.PlacementTarget = (UIElement)sender;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    private void OnRecentCallBackClick(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is { CanCallBack: true } record)
        {
            _viewModel.Dial(record.CallerNumber);
        }
    }

    private void OnRecentAddContactClick(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is { CanCallBack: true } record)
        {
            AddContactRequested?.Invoke(record.CallerNumber);
        }
    }

    private void OnRecentCopyClick(object sender, RoutedEventArgs e)
    {
        // Copying works for any record, including ones that cannot be called back, and copies
        // NumberText rather than CallerNumber.
        if (RecordOf(sender) is { } record)
        {
            /// <summary>
            /// Clipboard.SetText can throw when another process holds the clipboard; the copy is
            /// then dropped without notice.
            /// </summary>
            try { Clipboard.SetText(record.NumberText); } catch { /* clipboard busy */ }
        }
    }

    // ---- Top bar + nav bar ----------------------------------------------

    /// <summary>Dialler nav button: return to the dial page.</summary>
    private void OnNavDialClick(object sender, RoutedEventArgs e)
    {
        // ShowPage always raises PageShown here; FocusDialField then skips its own page switch,
        // since the dial page is already current.
        ShowPage(MainPage.Dial);
        FocusDialField();
    }

    private void OnContactsClick(object sender, RoutedEventArgs e) => ShowPage(MainPage.Contacts);

    private void OnHelpClick(object sender, RoutedEventArgs e) => HelpRequested?.Invoke();

    private void OnAboutClick(object sender, RoutedEventArgs e) => AboutRequested?.Invoke();

    private void OnHistoryClick(object sender, RoutedEventArgs e) => ShowPage(MainPage.History);

    private void OnSettingsClick(object sender, RoutedEventArgs e) => SettingsRequested?.Invoke();
}
