using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TelephoneSip.Core;
using TelephoneSip.Data;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace TelephoneSip.UI;

/// <summary>
/// Journal des appels : lecture de la base locale, recherche, filtres,
/// note, rappel, ajout en contact et export CSV.
///
/// La logique de formatage reste dans CallRecord ; le code-behind ne fait que de la
/// plomberie d'interface.
/// </summary>
public partial class HistoryView : UserControl
{
    /// <summary>
    /// Caps how many records Reload pulls from the database, so filters, the count and the export
    /// only ever see the most recent 5000 calls at most.
    /// </summary>
    private const int MaxRows = 5000;

    private readonly CallHistoryRepository _history;
    // Les filtres ne sont calculés qu'à partir du moment où les contrôles existent.
    private bool _ready;

    /// <summary>Fenêtre propriétaire, pour rattacher les dialogues de fichier.</summary>
    private Window OwnerWindow => Window.GetWindow(this) ?? Application.Current.MainWindow!;

    /// <summary>Demande de rappeler un numéro.</summary>
    public event Action<string>? CallRequested;
    /// <summary>
    /// Receives the owner window so the subscriber can attach its confirmation dialog to it.
    /// </summary>
    public event Action<Window>? ClearRequested;
    /// <summary>Ajout d'un numéro dans le répertoire.</summary>
    public event Action<string>? AddContactRequested;

    /// <summary>Une note a été modifiée.</summary>
    public event Action? NotesChanged;

    public HistoryView(CallHistoryRepository history)
    {
        InitializeComponent();
        _history = history;
        // The flag is only raised after InitializeComponent, because the XAML sets
        // KindBox.SelectedIndex and fires filter events before the fields and controls are usable.
        _ready = true;
        Reload();
    }

    /// <summary>Relit la base et réapplique les filtres (appelé aussi à la demande).</summary>
    public void Reload()
    {
        try
        {
            // On failure the previous _all and grid contents are kept and only the status line
            // reports the error.
            _all = _history.GetRecent(MaxRows);
            ApplyFilters();
        }
        catch (Exception ex)
        {
            CountText.Text = $"Lecture de l'historique impossible : {ex.Message}";
        }
    }

    // ------------------------------------------------------------------
    // Filtres
    // ------------------------------------------------------------------

    private List<CallRecord> _all = [];
    /// <summary>
    /// The filtered list is kept separately because export and the status count use exactly what
    /// the grid shows, not the whole loaded set.
    /// </summary>
    private List<CallRecord> _shown = [];

    private void ApplyFilters()
    {
        // Guards against filter events raised during InitializeComponent and during
        // OnResetFiltersClick, where each control change would otherwise refilter.
        if (!_ready)
        {
            return;
        }

        var query = SearchBox.Text.Trim();
        // Digits of the query are matched separately against normalized numbers, so "06 12" can
        // find a number stored as "0612…"; a query with no digits skips these two tests.
        var digits = PhoneNumberFormatter.DigitsOnly(query);
        var kind = KindBox.SelectedIndex;
        // Bounds are whole days compared with the call's local start date, so From and To are both
        // inclusive; a From later than To simply yields no rows.
        DateTime? from = FromDate.SelectedDate?.Date;
        DateTime? to = ToDate.SelectedDate?.Date;

        var view = _all.AsEnumerable();

        // Indices follow the order of the KindBox items in XAML, so reordering the items there
        // changes which filter each one selects.
        view = kind switch
        {
            1 => view.Where(r => r.Status == "manque"),
            2 => view.Where(r => r.Status == "repondu"),
            3 => view.Where(r => r.Status == "refuse"),
            4 => view.Where(r => r.CallType == "entrant"),
            5 => view.Where(r => r.CallType == "sortant"),
            _ => view,
        };

        if (from is not null)
        {
            // StartedAt is converted to local time before taking the date, so a call just after
            // midnight local time is filed under that local day.
            view = view.Where(r => r.StartedAt.LocalDateTime.Date >= from);
        }

        if (to is not null)
        {
            view = view.Where(r => r.StartedAt.LocalDateTime.Date <= to);
        }

        if (query.Length > 0)
        {
            // La recherche porte aussi sur la note.
            view = view.Where(r =>
                r.ContactName.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || (r.Notes is not null && r.Notes.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                || r.NumberText.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || r.CalledLabel.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || (digits.Length > 0 && PhoneNumberFormatter.ToKey(r.CalledNumber).Contains(digits, StringComparison.Ordinal))
                || (digits.Length > 0 && PhoneNumberFormatter.ToKey(r.CallerNumber).Contains(digits, StringComparison.Ordinal)));
        }

        _shown = view.ToList();
        CallsGrid.ItemsSource = _shown;

        // Three messages: empty database, no filter effect, or "shown out of total", e.g. "12
        // appel(s) sur 340.".
        CountText.Text = _all.Count == 0
            ? "Aucun appel enregistré."
            : _shown.Count == _all.Count
                ? $"{_all.Count} appel(s)."
                : $"{_shown.Count} appel(s) sur {_all.Count}.";
    }

    private void OnFilterTextChanged(object sender, TextChangedEventArgs e) => ApplyFilters();

    private void OnFilterSelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilters();

    private void OnFilterDateChanged(object? sender, SelectionChangedEventArgs e) => ApplyFilters();

    private void OnResetFiltersClick(object sender, RoutedEventArgs e)
    {
        // Suspends filtering while the four controls are cleared, so the list is rebuilt once
        // instead of after each change.
        _ready = false;
        SearchBox.Text = "";
        KindBox.SelectedIndex = 0;
        FromDate.SelectedDate = null;
        ToDate.SelectedDate = null;
        _ready = true;
        ApplyFilters();
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e) => Reload();

    // ------------------------------------------------------------------
    // Actions sur la sélection
    // ------------------------------------------------------------------

    /// <summary>Numéro de la ligne sélectionnée, s'il est rappelable.</summary>
    private string? SelectedCallableNumber()
    {
        // Only numbers that ToDialString accepts count as callable; the dial string itself is
        // discarded and the raw caller number is what gets passed on.
        return CallsGrid.SelectedItem is CallRecord record
               && PhoneNumberFormatter.ToDialString(record.CallerNumber, out _) is not null
            ? record.CallerNumber
            : null;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles from inner selectors such as the DatePicker calendars or combo
        // boxes in cells; only the grid's own selection should toggle the buttons.
        if (e.OriginalSource != CallsGrid)
        {
            return;
        }

        var callable = SelectedCallableNumber() is not null;
        CallBackButton.IsEnabled = callable;
        AddContactButton.IsEnabled = callable;
    }

    private void OnCallBackClick(object sender, RoutedEventArgs e) => RequestCallBack();

    private void OnAddContactClick(object sender, RoutedEventArgs e)
    {
        if (SelectedCallableNumber() is { } number)
        {
            AddContactRequested?.Invoke(number);
        }
    }

    /// <summary>
    /// Double-clic sur une ligne = rappeler, sauf sur la colonne Notes où il sert à
    /// commencer à éditer.
    /// </summary>
    private void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // L'événement est émis sur toute la grille, pas seulement sur les lignes :
        // sur les en-têtes, on tombe jusqu'à la racine sans rencontrer de DataGridRow.
        DependencyObject? element = e.OriginalSource as DependencyObject;
        // Walks up from the clicked element; the loop ends at a row or at the root, which is null.
        while (element is not null and not DataGridRow)
        {
            // Géré par l'en-tête ou le bouton lui-même : on ne déclenche rien à sa place.
            if (element is DataGridColumnHeader or ButtonBase)
            {
                return;
            }

            if (element is DataGridCell cell && cell.Column == NotesColumn)
            {
                // Le double-clic sert à commencer à éditer la note.
                return;
            }

            // Content elements such as Run are not Visuals, so VisualTreeHelper.GetParent would
            // throw on them; the logical tree is used for those.
            element = element is Visual
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }

        if (element is DataGridRow)
        {
            RequestCallBack();
        }
    }

    private void RequestCallBack()
    {
        if (SelectedCallableNumber() is { } number)
        {
            CallRequested?.Invoke(number);
        }
    }

    // Le bouton de ligne et les trois entrées de son menu sont câblés en XAML : le
    // DataContext de l'élément cliqué est la ligne.

    /// <summary>Ouvre le menu contextuel du bouton de ligne.</summary>
    private void OnRowMenuClick(object sender, RoutedEventArgs e)
    {
        // A left click on a Button does not open its ContextMenu, so it is placed under the button
        // and opened by hand.
        if (sender is Button { ContextMenu: { } menu } button)
        {
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    /// <summary>Ligne de la grille portée par l'élément cliqué.</summary>
    private static CallRecord? RecordOf(object sender)
        => (sender as FrameworkElement)?.DataContext as CallRecord;

    private void OnRowCallBackClick(object sender, RoutedEventArgs e)
    {
        // Row actions check the clicked row's own record rather than the grid selection, since the
        // row button can be clicked without selecting its row.
        if (RecordOf(sender) is { CanCallBack: true } record)
        {
            CallRequested?.Invoke(record.CallerNumber);
        }
    }

    private void OnRowAddContactClick(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is { CanCallBack: true } record)
        {
            AddContactRequested?.Invoke(record.CallerNumber);
        }
    }

    private void OnRowCopyClick(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is { } record)
        {
            try
            {
                Clipboard.SetText(record.NumberText);
            }
            catch
            {
                // Presse-papiers verrouillé par un autre processus : on n'insiste pas.
            }
        }
    }

    // ------------------------------------------------------------------
    // Note (éditable, persistée, réutilisée pour la recherche)
    // ------------------------------------------------------------------

    private void OnCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits and edits in other columns are ignored; only a committed note is saved.
        if (e.EditAction != DataGridEditAction.Commit || e.Column != NotesColumn)
        {
            return;
        }

        if (e.Row.Item is not CallRecord record || e.EditingElement is not TextBox textBox)
        {
            return;
        }

        // Blank or whitespace-only text is stored as null so a cleared note is removed rather than
        // saved as spaces.
        var notes = string.IsNullOrWhiteSpace(textBox.Text) ? null : textBox.Text.Trim();

        try
        {
            // The database is written first and the in-memory record only afterwards, so a failed
            // save leaves the record's old note in memory.
            _history.UpdateNotes(record.Id, notes);
            record.Notes = notes;
            NotesChanged?.Invoke();
        }
        catch (Exception ex)
        {
            CountText.Text = $"La note n'a pas pu être enregistrée : {ex.Message}";
        }
    }

    // ------------------------------------------------------------------
    // Export CSV
    // ------------------------------------------------------------------

    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        // Exports the filtered view, not the full history; nothing is written when the filter
        // matches no calls.
        if (_shown.Count == 0)
        {
            CountText.Text = "Aucun appel à exporter.";
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Exporter l'historique",
            Filter = "Fichier CSV (*.csv)|*.csv",
            FileName = $"AlloDesk-historique-{DateTime.Now:yyyy-MM-dd}.csv",
            AddExtension = true,
            DefaultExt = ".csv",
        };

        if (dialog.ShowDialog(OwnerWindow) != true)
        {
            return;
        }

        try
        {
            var builder = new StringBuilder();
            // Point-virgule : séparateur utilisé par Excel en français.
            builder.AppendLine("N°;Date;Début;Réponse;Fin;Durée;Nom;Numéro;Numéro appelé;Type;Statut;Note");

            foreach (var record in _shown)
            {
                builder.AppendLine(string.Join(';',
                    record.Id,
                    record.DateText,
                    record.StartText,
                    record.AnswerText,
                    record.EndText,
                    record.DurationText,
                    Csv(record.ContactName, true),
                    Csv(record.NumberText, true),
                    Csv(record.CalledLabel, true),
                    Csv(record.TypeText, false),
                    Csv(record.StatusText, false),
                    Csv(record.Notes, true)));
            }

            // UTF-8 avec BOM : Excel rendrait les accents sinon.
            File.WriteAllText(dialog.FileName, builder.ToString(), new UTF8Encoding(true));
            CountText.Text = $"{_shown.Count} appel(s) exporté(s) vers {Path.GetFileName(dialog.FileName)}.";
        }
        catch (Exception ex)
        {
            CountText.Text = $"Export impossible : {ex.Message}";
        }
    }

    /// <summary>
    /// Échappement CSV d'un champ : toujours entre guillemets ; pour le texte libre et les
    /// numéros, neutralisation des formules (=, +, -, @ sont exécutées par Excel).
    /// </summary>
    private static string Csv(string? value, bool freeText)
    {
        // Line breaks become spaces so each call stays on exactly one CSV line even though fields
        // are quoted.
        var text = (value ?? "").Replace("\r", " ").Replace("\n", " ");

        // The apostrophe makes Excel treat a leading =, +, -, or @ as text. Free-text fields and
        // numbers get it ("+33…" is written "'+33…"); type and status are fixed texts.
        if (freeText && text.Length > 0 && text[0] is '=' or '+' or '-' or '@')
        {
            text = "'" + text;
        }

        // Embedded quotes are doubled per CSV quoting: a"b becomes "a""b".
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    // ------------------------------------------------------------------
    // Maintenance
    // ------------------------------------------------------------------

    private void OnClearClick(object sender, RoutedEventArgs e) => ClearRequested?.Invoke(OwnerWindow);

    private void OnLogsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(AppPaths.LogsDirectory) { UseShellExecute = true });
        }
        catch
        {
            // Ouvrir le dossier est un confort, pas une fonction vitale.
        }
    }
}
