using System.Windows;
using System.Windows.Controls;
using TelephoneSip.Core;

namespace TelephoneSip.UI;

/// <summary>
/// Aide intégrée : lancement, compte SIP, appels, secours et dépannage.
/// </summary>
public partial class HelpWindow : System.Windows.Window
{
    /// <summary>
    /// The order must match the TopicList items, because the selected index picks the section.
    /// </summary>
    private readonly FrameworkElement[] _sections;

    /// <summary>Rubrique « Source et nouveautés » (notes de version).</summary>
    public const int ReleaseNotesTopic = 7;

    public HelpWindow()
    {
        InitializeComponent();
        _sections = new FrameworkElement[] { Section0, Section1, Section2, Section3, Section4, Section5, Section6, Section7 };

        var releases = ReleaseNotes.Load();
        ReleaseList.ItemsSource = releases;
        NoReleaseText.Visibility = releases.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        ShowSection(TopicList.SelectedIndex);
    }

    /// <summary>Ouvre la fenêtre sur une rubrique précise (raccourci depuis les réglages).</summary>
    public void ShowTopic(int index)
    {
        TopicList.SelectedIndex = index;
        // Called directly because choosing the index that is already selected raises no
        // SelectionChanged.
        ShowSection(index);
    }

    private void OnTopicChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged fires during InitializeComponent (SelectedIndex="0") before _sections
        // is assigned.
        if (_sections != null)
        {
            ShowSection(TopicList.SelectedIndex);
        }
    }

    private void ShowSection(int index)
    {
        // An index outside the array, such as -1, hides every section.
        for (var i = 0; i < _sections.Length; i++)
        {
            _sections[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
