/*
 * Shows the local contact list in a grid beside a form that creates or edits one entry, and reads
 * and writes contacts through the injected ContactRepository. Saving, toggling a favorite,
 * deleting and importing each write to the repository first, then call Reload. Reload refetches
 * every contact into _all, hands the list to ContactDirectory and reapplies the search and
 * favorite filter, optionally reselecting a contact by id. _editing holds the contact loaded in
 * the form, or null for a new one, and decides the Id passed to Save. Calls leave the view only
 * through CallRequested, and CSV export and import share one semicolon layout.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;
using TelephoneSip.Core;
using TelephoneSip.Data;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace TelephoneSip.UI;

/// <summary>
/// Gestion des contacts : annuaire local AlloDesk stocké dans SQLite.
/// </summary>
public partial class ContactsView : System.Windows.Controls.UserControl
{
    private readonly ContactRepository _repository;
    /// <summary>
    /// Full unfiltered list from the last Reload; the grid shows a filtered copy, while the totals,
    /// export and the import duplicate check use this list.
    /// </summary>
    private List<Contact> _all = new();
    /// <summary>
    /// Contact shown in the form, set by a grid selection and cleared by StartNew; its Id keeps the
    /// same row selected after refiltering.
    /// </summary>
    private Contact? _editing;

    /// <summary>
    /// Falls back to the application's main window when this control is not yet in a window, so
    /// dialogs still get an owner.
    /// </summary>
    private System.Windows.Window? OwnerWindow => System.Windows.Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow;

    public ContactsView(ContactRepository repository)
    {
        InitializeComponent();
        _repository = repository;
        // Reload runs first so the grid is filled; StartNew then clears the selection so the form
        // opens blank in creation mode.
        Reload();
        StartNew();
    }

    /// <summary>Demande d'appeler un numéro (ex. depuis la liste).</summary>
    public event Action<string>? CallRequested;

    /// <summary>Prépare un nouveau contact, éventuellement pré-rempli le numéro.</summary>
    public void StartNew(string? number = null)
    {
        _editing = null;
        // If this raises SelectionChanged, OnSelectionChanged ignores the null item, so the fields
        // set below are not overwritten.
        ContactsGrid.SelectedItem = null;
        FormTitle.Text = "Nouveau contact";
        NameBox.Text = "";
        NumberBox.Text = number ?? "";
        DeleteButton.IsEnabled = false;
        HideMessage();
        NameBox.Focus();
    }

    // ------------------------------------------------------------------
    // Liste
    // ------------------------------------------------------------------

    private void Reload(long? selectId = null)
    {
        try
        {
            _all = _repository.GetAll();
        }
        catch (Exception ex)
        {
            // On a read failure the view goes on with an empty list, so the grid, the counts and
            // ContactDirectory are still refreshed while the error stays visible.
            _all = new List<Contact>();
            ShowMessage("Lecture des contacts impossible : " + ex.Message);
        }

        // ContactDirectory receives the same list on every reload, including the empty one after a
        // failure.
        ContactDirectory.Load(_all);
        ApplyFilter(selectId);
    }

    private void ApplyFilter(long? selectId)
    {
        // The query is matched as text against the name, and its DigitsOnly form against
        // PhoneNumberFormatter.ToKey of each number.
        var query = SearchBox.Text.Trim();
        var digits = PhoneNumberFormatter.DigitsOnly(query);
        // Index 1 of FilterList is the favorites filter; any other index shows all contacts.
        var favoritesOnly = FilterList.SelectedIndex == 1;

        IEnumerable<Contact> shown = _all;
        if (favoritesOnly)
        {
            shown = shown.Where(c => c.IsFavorite);
        }

        if (query.Length > 0)
        {
            // A query without digits matches names only, since an empty digit string would be
            // contained in every key.
            shown = shown.Where(c =>
                c.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || (digits.Length > 0 && PhoneNumberFormatter.ToKey(c.Number).Contains(digits, StringComparison.Ordinal)));
        }

        // Built once so the grid, the count and the reselection below all use the same filtered
        // snapshot.
        var list = shown.ToList();
        ContactsGrid.ItemsSource = list;

        // These totals come from _all and ignore the search and filter, unlike CountText.
        AllCountText.Text = _all.Count.ToString();
        FavoriteCountText.Text = _all.Count(c => c.IsFavorite).ToString();

        CountText.Text = list.Count switch
        {
            0 => "Aucun contact",
            1 => "1 contact",
            _ => list.Count + " contacts"
        };

        // Reselection happens only when the requested contact passes the filter; otherwise this
        // method selects nothing.
        if (selectId is { } idToSelect)
        {
            var match = list.FirstOrDefault(c => c.Id == idToSelect);
            if (match != null)
            {
                ContactsGrid.SelectedItem = match;
                ContactsGrid.ScrollIntoView(match);
            }
        }
    }

    private void OnSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // While InitializeComponent runs, this event can fire before later XAML elements are
        // assigned, so the handler waits until the grid exists; the edited contact's id keeps its
        // row selected if it still matches.
        if (ContactsGrid != null)
        {
            ApplyFilter(_editing?.Id);
        }
    }

    private void OnFilterChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Same guard as OnSearchChanged, also covering CountText, which ApplyFilter writes.
        if (ContactsGrid != null && CountText != null)
        {
            ApplyFilter(_editing?.Id);
        }
    }

    // ------------------------------------------------------------------
    // Actions depuis le menu d'une ligne
    // ------------------------------------------------------------------

    private static Contact? ContactOf(object sender)
    {
        // Row buttons and menu items carry the row's Contact as DataContext; any other sender
        // yields null and the handlers do nothing.
        return (sender as System.Windows.FrameworkElement)?.DataContext as Contact;
    }

    /// <summary>Ouvre le menu d'actions de la ligne sous le bouton cliqué.</summary>
    private void OnRowMenuClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button button && button.ContextMenu != null)
        {
            // Opens the button's ContextMenu on a normal left click, anchored below the button.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }
    }

    private void OnRowCallClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var contact = ContactOf(sender);
        if (contact != null)
        {
            CallRequested?.Invoke(contact.Number);
        }
    }

    private void OnRowFavoriteClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var contact = ContactOf(sender);
        if (contact == null)
        {
            return;
        }

        try
        {
            // Writes the toggled flag, then Reload refetches so the row, the favorite count and
            // the favorites filter show the stored value, and reselects this contact.
            _repository.SetFavorite(contact.Id, !contact.IsFavorite);
            Reload(contact.Id);
        }
        catch (Exception ex)
        {
            ShowMessage("Modification impossible : " + ex.Message);
        }
    }

    private void OnRowDeleteClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var contact = ContactOf(sender);
        if (contact != null)
        {
            DeleteContact(contact);
        }
    }

    private void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event, so changes from selectors nested inside the grid
        // bubble up here too; only the grid's own change loads the form.
        if (e.OriginalSource != ContactsGrid)
        {
            return;
        }

        // A null selection does not clear the form; the previous contact stays in _editing.
        if (ContactsGrid.SelectedItem is Contact contact)
        {
            _editing = contact;
            FormTitle.Text = "Modifier le contact";
            NameBox.Text = contact.Name;
            NumberBox.Text = contact.Number;
            DeleteButton.IsEnabled = true;
            HideMessage();
        }
    }

    // ------------------------------------------------------------------
    // Edition
    // ------------------------------------------------------------------

    private void OnSaveClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        var number = NumberBox.Text.Trim();

        if (name.Length == 0)
        {
            ShowMessage("Indiquez le nom du contact.");
            return;
        }

        // ToDialString only validates here: a null result rejects the number, with reason as the
        // message when given, but the trimmed text as typed is what gets stored.
        if (PhoneNumberFormatter.ToDialString(number, out var reason) == null)
        {
            ShowMessage(reason ?? "Numéro invalide.");
            return;
        }

        try
        {
            // Id 0 marks a new contact when _editing is null; otherwise the edited contact's Id is
            // reused.
            var contact = new Contact
            {
                Id = _editing?.Id ?? 0,
                Name = name,
                Number = number
            };
            // Save returns the stored id, which Reload uses to select and scroll to the saved row,
            // new contacts included.
            var id = _repository.Save(contact);
            HideMessage();
            Reload(id);
        }
        catch (Exception ex)
        {
            ShowMessage("Enregistrement impossible : " + ex.Message);
        }
    }

    private void OnNewClick(object sender, System.Windows.RoutedEventArgs e)
    {
        StartNew();
    }

    private void OnDeleteClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_editing != null)
        {
            DeleteContact(_editing);
        }
    }

    private void DeleteContact(Contact contact)
    {
        // The default button is No, so pressing Enter on the confirmation keeps the contact.
        var answer = WpfMessageBox.Show(
            OwnerWindow,
            "Supprimer le contact « " + contact.Name + " » ?",
            "AlloDesk",
            WpfMessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question,
            WpfMessageBoxResult.No);
        if (answer != WpfMessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            _repository.Delete(contact.Id);
            // The form is reset after deletion because _editing may still point at the removed
            // contact.
            Reload();
            StartNew();
        }
        catch (Exception ex)
        {
            ShowMessage("Suppression impossible : " + ex.Message);
        }
    }

    /// <summary>Double-clic sur une ligne : ouvre la fenêtre d'appel avec ce contact.</summary>
    private void OnGridDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Ignore les doubles-clics sur l'en-tête ou sur un bouton de la grille.
        var source = e.OriginalSource as System.Windows.DependencyObject;
        // Walks up from the clicked element: reaching a DataGridRow first means a row was
        // double-clicked, while a column header or any button met first ends the walk without a
        // call.
        while (source != null)
        {
            if (source is System.Windows.Controls.DataGridRow)
            {
                RequestCall();
                return;
            }

            if (source is System.Windows.Controls.Primitives.DataGridColumnHeader
                || source is System.Windows.Controls.Primitives.ButtonBase)
            {
                return;
            }

            // Text elements such as Run are not Visuals and VisualTreeHelper.GetParent does not
            // accept them, so their logical parent is used instead.
            source = source is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(source)
                : System.Windows.LogicalTreeHelper.GetParent(source);
        }
    }

    private void RequestCall()
    {
        // The number comes from the selected item, which the first click of the double-click has
        // set, not from the row found by the walk.
        if (ContactsGrid.SelectedItem is Contact contact)
        {
            CallRequested?.Invoke(contact.Number);
        }
    }

    // ------------------------------------------------------------------
    // Import / export CSV
    // ------------------------------------------------------------------

    private void OnExportClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // With no contacts the notice goes to CountText and no dialog opens; export always writes
        // _all, not the filtered grid.
        if (_all.Count == 0)
        {
            CountText.Text = "Aucun contact à exporter.";
            return;
        }

        // The proposed file name carries today's date in year-month-day form.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exporter les contacts",
            Filter = "Fichier CSV (*.csv)|*.csv",
            FileName = "AlloDesk-contacts-" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv",
            AddExtension = true,
            DefaultExt = ".csv"
        };
        if (dialog.ShowDialog(OwnerWindow) != true)
        {
            return;
        }

        try
        {
            var content = new StringBuilder();
            // One header line, then one line per contact; the oui/non favorite column is what
            // IsYes reads back on import.
            content.AppendLine("Nom;Numéro;Favori");
            foreach (var contact in _all)
            {
                content.AppendLine(CsvField(contact.Name) + ";" + CsvField(contact.Number) + ";" + (contact.IsFavorite ? "oui" : "non"));
            }

            // UTF-8 avec BOM : Excel détecte l'encodage et affiche les accents sans importation.
            File.WriteAllText(dialog.FileName, content.ToString(), new UTF8Encoding(true));
            CountText.Text = _all.Count + " contact(s) exporté(s) vers " + Path.GetFileName(dialog.FileName) + ".";
        }
        catch (Exception ex)
        {
            ShowMessage("Export impossible : " + ex.Message);
        }
    }

    /// <summary>Protège une cellule CSV : guillemets + désamorçage des formules tableur.</summary>
    private static string CsvField(string value)
    {
        // Line breaks become spaces so each contact stays on one CSV line.
        var safe = value.Replace("\r", " ").Replace("\n", " ");
        // A leading '=', '+', '-', '@' or tab gets an apostrophe so spreadsheets show text instead
        // of a formula: "=1+1" is written as "'=1+1", "+33 6…" as "'+33 6…".
        if (safe.Length > 0 && (safe[0] == '=' || safe[0] == '+' || safe[0] == '-' || safe[0] == '@' || safe[0] == '\t'))
        {
            safe = "'" + safe;
        }

        // Quotes inside the value are doubled within the surrounding quotes, so a"b is written as
        // "a""b", which ParseCsv turns back into a"b.
        return "\"" + safe.Replace("\"", "\"\"") + "\"";
    }

    private void OnImportClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Importer des contacts",
            Filter = "Fichier CSV (*.csv;*.txt)|*.csv;*.txt|Tous les fichiers (*.*)|*.*"
        };
        if (dialog.ShowDialog(OwnerWindow) != true)
        {
            return;
        }

        try
        {
            var rows = ParseCsv(ReadText(dialog.FileName));
            // Keyed by PhoneNumberFormatter.ToKey and extended by each added row, so a number
            // repeated inside the same file also counts as already present.
            var existing = new HashSet<string>(_all.Select(c => PhoneNumberFormatter.ToKey(c.Number)));
            int added = 0, skipped = 0, ignored = 0;

            foreach (var row in rows)
            {
                // La colonne "numéro" est située grâce au contenu : les autres cellules
                // deviennent automatiquement le nom, quel que soit l'ordre des colonnes
                // (AlloDesk écrit nom+numéro, Excel ou Google Contacts ont le plus souvent
                // un prénom et un nom distincts).
                var numberIndex = Array.FindIndex(row, LooksLikeNumber);
                if (numberIndex < 0)
                {
                    ignored++; // ligne d'en-tête ou sans numéro exploitable
                    continue;
                }

                // The apostrophe CsvField puts before "+", "-" or "=" is stripped, so an exported
                // '+33… is stored again as +33….
                var number = row[numberIndex].Trim().TrimStart('\'');
                var name = "";
                // The name is the first non-blank cell other than the number, scanning left to
                // right; with separate first and last name columns only the first one is kept.
                for (var i = 0; i < row.Length; i++)
                {
                    if (i != numberIndex && row[i].Trim().Length > 0)
                    {
                        name = row[i].Trim();
                        break;
                    }
                }

                if (name.Length == 0)
                {
                    ignored++;
                    continue;
                }

                if (!existing.Add(PhoneNumberFormatter.ToKey(number)))
                {
                    skipped++; // doublon : on ne touche pas au contact existant
                    continue;
                }

                // Names longer than 80 characters are cut to their first 80.
                var contact = new Contact { Name = name.Length > 80 ? name[..80] : name, Number = number };
                var id = _repository.Save(contact);
                // The favorite flag is read from the cell right after the number, as in the
                // Nom;Numéro;Favori export, and is set by a second call once Save has returned the
                // id.
                if (numberIndex + 1 < row.Length && IsYes(row[numberIndex + 1]))
                {
                    _repository.SetFavorite(id, true);
                }

                added++;
            }

            Reload();
            // Example: 5 added, 2 duplicates and 1 header line give "5 contact(s) importé(s), 2
            // déjà présent(s), 1 ligne(s) ignorée(s).".
            CountText.Text = added + " contact(s) importé(s)"
                + (skipped > 0 ? ", " + skipped + " déjà présent(s)" : "")
                + (ignored > 0 ? ", " + ignored + " ligne(s) ignorée(s)" : "") + ".";
        }
        catch (Exception ex)
        {
            // Import partiel : la liste rechargée montre les contacts déjà ajoutés.
            Reload();
            ShowMessage("Import impossible : " + ex.Message);
        }
    }

    /// <summary>Une cellule est un numéro si elle compte au moins 3 chiffres et forme un numéro composable.</summary>
    private static bool LooksLikeNumber(string cell)
    {
        // The apostrophe that export puts before "+33…" is not part of the number.
        var value = cell.Trim().TrimStart('\'');
        // Cells with fewer than 3 digits are rejected even when ToDialString would accept them.
        return PhoneNumberFormatter.DigitsOnly(value).Length >= 3
            && PhoneNumberFormatter.ToDialString(value, out _) != null;
    }

    private static bool IsYes(string cell)
    {
        var value = cell.Trim().ToLowerInvariant();
        // Compared after trimming and lowercasing; any other value, including an empty cell, means
        // not a favorite.
        return value is "oui" or "yes" or "1" or "true" or "x";
    }

    /// <summary>Lit un fichier texte : UTF-8 en priorité, repli Latin-1 pour les vieux exports (cp1252).</summary>
    private static string ReadText(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // The BOM written by export decodes to U+FEFF and is trimmed so it does not become part of
        // the first cell.
        try
        {
            // throwOnInvalidBytes : un fichier Latin-1 avec des accents serait sinon décodé avec des caractères de remplacement.
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            // A single invalid UTF-8 sequence switches the whole file to Latin-1, which decodes
            // every byte.
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>Découpe un fichier CSV/TSV en lignes de cellules (séparateur ; , ou tabulation détecté, guillemets).</summary>
    private static List<string[]> ParseCsv(string text)
    {
        // Détecte le séparateur le plus probable parmi ceux utilisés par les annuaires.
        var firstLine = text.IndexOfAny(new[] { '\r', '\n' }) is var eol && eol >= 0 ? text[..eol] : text;
        // Example: a first line "Nom;Numéro;Favori" has 2 semicolons and no comma or tab, so ';'
        // is kept; only a strictly greater count replaces it, so ties go to ';', then ',' over
        // tab.
        char delimiter = ';';
        var best = firstLine.Count(c => c == ';');
        foreach (var candidate in new[] { ',', '\t' })
        {
            var count = firstLine.Count(c => c == candidate);
            if (count > best)
            {
                best = count;
                delimiter = candidate;
            }
        }

        var rows = new List<string[]>();
        var cells = new List<string>();
        var value = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // Inside quotes, delimiters and line breaks are plain text; a doubled quote adds one
            // quote and a single quote ends the quoted part.
            if (inQuotes)
            {
                if (ch == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        value.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    value.Append(ch);
                }
            }
            else if (ch == '"')
            {
                // A quote opens quoted mode even in the middle of a cell, and quote characters
                // themselves are never added to the value.
                inQuotes = true;
            }
            else if (ch == delimiter)
            {
                cells.Add(value.ToString());
                value.Clear();
            }
            else if (ch == '\r' || ch == '\n')
            {
                // CRLF counts as one line break; a lone CR or LF also ends the row.
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }

                cells.Add(value.ToString());
                value.Clear();
                // Rows whose cells are all blank are dropped, so empty lines never reach the
                // import counts.
                if (cells.Any(cell => cell.Trim().Length > 0))
                {
                    rows.Add(cells.ToArray());
                }

                cells.Clear();
            }
            else
            {
                value.Append(ch);
            }
        }

        // Flushes the last row when the text does not end with a line break; otherwise this list
        // holds one empty cell and is dropped.
        cells.Add(value.ToString());
        if (cells.Any(cell => cell.Trim().Length > 0))
        {
            rows.Add(cells.ToArray());
        }

        return rows;
    }

    /// <summary>
    /// MessageText is the single error area: each call replaces the previous text, which stays
    /// until HideMessage runs on a new form, a selection or a successful save.
    /// </summary>
    private void ShowMessage(string message)
    {
        MessageText.Text = message;
        MessageText.Visibility = System.Windows.Visibility.Visible;
    }

    private void HideMessage()
    {
        MessageText.Visibility = System.Windows.Visibility.Collapsed;
    }
}
