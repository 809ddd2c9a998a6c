using TelephoneSip.Core;

namespace TelephoneSip.Data;

/// <summary>Un appel tel qu'il est stocké dans le journal.</summary>
public sealed class CallRecord
{
    /// <summary>
    /// Valeurs stockées dans la base. Ce ne sont pas des libellés d'affichage :
    /// il faut les garder stables, car toutes les anciennes lignes les utilisent.
    /// </summary>
    public const string StatusInProgress = "en_cours";
    public const string StatusAnswered = "repondu";
    public const string StatusMissed = "manque";
    public const string StatusRejected = "refuse";
    public const string StatusNotConnected = "non_abouti";

    public const string TypeIncoming = "entrant";
    public const string TypeOutgoing = "sortant";

    public long Id { get; set; }
    public string CallerNumber { get; set; } = "";

    /// <summary>Nom de l'appelant tel qu'annoncé par le téléphone, s'il est connu.</summary>
    public string? CallerName { get; set; }

    /// <summary>Nom du contact retrouvé dans l'annuaire local pour ce numéro.</summary>
    public string ContactName => ContactDirectory.FindName(CallerNumber) ?? "";

    /// <summary>
    /// The contact name is looked up on every read, so after ContactDirectory.Load the list shows
    /// the new names without being reloaded.
    /// </summary>
    public string DisplayText => ContactName.Length > 0 ? ContactName : NumberText;
    public string CallDate { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? AnsweredAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public int DurationSeconds { get; set; }

    /// <summary>Note libre prise pendant ou après l'appel.</summary>
    public string? Notes { get; set; }
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);

    /// <summary>
    /// These defaults match the column defaults 'entrant' and 'en_cours' in the schema.
    /// </summary>
    public string CallType { get; set; } = TypeIncoming;
    public string Status { get; set; } = StatusInProgress;
    public string NumberText => PhoneNumberFormatter.Format(CallerNumber);

    /// <summary>
    /// Numéro sur lequel l'appel entrant est arrivé. Vide sur les appels
    /// sortants et sur ceux enregistrés avant l'introduction de ce champ :
    /// l'absence est normale et l'affichage doit la tolérer sans erreur.
    /// </summary>
    public string? CalledNumber { get; set; }
    public bool HasCalledNumber => !string.IsNullOrWhiteSpace(CalledNumber);

    /// <summary>
    /// Ligne reçue nommée quand son numéro appartient à l'annuaire ("bureau"),
    /// sinon formatée comme tout numéro de l'application.
    /// </summary>
    public string CalledLabel => DescribeCalledNumber(CalledNumber);

    /// <summary>Texte complet affiché dans les détails ; vide sans numéro de ligne connu.</summary>
    public string CalledLineText => HasCalledNumber ? "Reçu sur " + CalledLabel : "";

    /// <summary>
    /// Libellé d'affichage d'un numéro de ligne appelée : le nom de la ligne
    /// dans l'annuaire ("bureau", "home"...) suivi du numéro formaté, ou le
    /// numéro formaté seul s'il ne correspond à aucune ligne connue.
    /// </summary>
    public static string DescribeCalledNumber(string? calledNumber)
    {
        if (string.IsNullOrWhiteSpace(calledNumber))
        {
            return "";
        }

        // The raw number is passed to both calls. The lookup normalises it through ToKey.
        var formatted = PhoneNumberFormatter.Format(calledNumber);
        var name = ContactDirectory.FindName(calledNumber);
        // For example a line named "bureau" gives "bureau (<formatted number>)".
        return string.IsNullOrWhiteSpace(name) ? formatted : name + " (" + formatted + ")";
    }

    /// <summary>
    /// Rejected and not-connected calls are not counted as missed.
    /// </summary>
    public bool IsMissed => Status == StatusMissed;

    /// <summary>
    /// Sens de l'appel pour l'affichage : "in" (entrant qu'on a pris),
    /// "out" (emis) ou "missed" (manque). Sert a styler la fleche.
    /// </summary>
    public string DirectionKind =>
        IsMissed ? "missed" :
        CallType == TypeOutgoing ? "out" : "in";

    /// <summary>
    /// Initiales du contact, pour l'avatar dans la liste ("" s'il n'est pas enregistre).
    /// </summary>
    public string Initials
    {
        get
        {
            // Names are split on spaces and hyphens, keeping the first and last parts. "a b-c"
            // gives "AC".
            var parts = ContactName.Split(' ', '-', StringSplitOptions.RemoveEmptyEntries);
            // With no matching contact the result is "", unlike Contact.Initials, which gives "?".
            if (parts.Length == 0)
            {
                return "";
            }

            // RemoveEmptyEntries guarantees each part has at least one character.
            var initials = parts[0][..1];
            if (parts.Length > 1)
            {
                initials += parts[^1][..1];
            }

            return initials.ToUpperInvariant();
        }
    }

    public bool HasInitials => Initials.Length > 0;
    public bool HasNoInitials => Initials.Length == 0;

    /// <summary>
    /// Sous-titre plus fin sous le titre, pour la liste : "Appel manqué",
    /// le numéro si un contact est identifié, "Refusé" ou "Non abouti",
    /// ou rien du tout pour un historique ordinaire.
    /// </summary>
    public string SecondaryText
    {
        get
        {
            // A missed call shows "Appel manqué" even when a contact is known.
            if (IsMissed)
            {
                return "Appel manqué";
            }

            if (ContactName.Length > 0)
            {
                return NumberText;
            }

            return Status switch
            {
                StatusRejected => "Refusé",
                StatusNotConnected => "Non abouti",
                _ => "",
            };
        }
    }

    public bool HasSecondaryText => SecondaryText.Length > 0;
    public string DayText
    {
        get
        {
            var local = StartedAt.LocalDateTime;
            // This is compared with today's date at the moment of reading. Older calls get day and
            // month with no year.
            if (local.Date == DateTime.Today)
            {
                return local.ToString("HH:mm");
            }

            if (local.Date == DateTime.Today.AddDays(-1))
            {
                return "Hier";
            }

            return local.ToString("dd/MM");
        }
    }

    /// <summary>
    /// Durée compacte mais lisible pour la liste : secondes en dessous d'une minute,
    /// vide si l'appel n'a jamais été décroché.
    /// </summary>
    public string ShortDurationText
    {
        get
        {
            // Without an answer time no duration is shown, even if DurationSeconds is set.
            if (!AnsweredAt.HasValue)
            {
                return "";
            }

            var duration = TimeSpan.FromSeconds(DurationSeconds);
            if (duration.TotalHours >= 1)
            {
                // 3725 s gives "1 h 02 min". The seconds are dropped.
                return $"{(int)duration.TotalHours} h {duration.Minutes:00} min";
            }

            if (duration.TotalMinutes >= 1)
            {
                // 125 s gives "2 min 05 s".
                return $"{duration.Minutes} min {duration.Seconds:00} s";
            }

            // 42 s gives "42 s".
            return $"{duration.Seconds} s";
        }
    }

    public bool HasShortDuration => ShortDurationText.Length > 0;

    /// <summary>Date et heure complètes du début d'appel, pour le panneau de détail.</summary>
    public string DateTimeText => StartedAt.LocalDateTime.ToString("dd/MM/yyyy HH:mm");

    /// <summary>Heure de fin, tiret pour un appel jamais décroché.</summary>
    public string EndOrDash => EndedAt.HasValue && AnsweredAt.HasValue
        ? EndedAt.Value.LocalDateTime.ToString("HH:mm:ss")
        : "-";

    /// <summary>Durée formatée humainement pour le panneau de détail.</summary>
    public string DurationOrDash => ShortDurationText.Length > 0 ? ShortDurationText : "-";

    /// <summary>Date seule, sans heure, pour les cartes du panneau de détail.</summary>
    public string DateText => StartedAt.LocalDateTime.ToString("dd/MM/yyyy");

    /// <summary>Heure de début seule, sans date.</summary>
    public string StartText => StartedAt.LocalDateTime.ToString("HH:mm:ss");

    /// <summary>Heure de décroché, vide pour un appel qui n'a pas abouti.</summary>
    public string AnswerText => AnsweredAt?.LocalDateTime.ToString("HH:mm:ss") ?? "";

    /// <summary>Heure de fin seule, sans date.</summary>
    public string EndText => EndedAt?.LocalDateTime.ToString("HH:mm:ss") ?? "";

    /// <summary>Heure d'affichage brute du jour, "dd/MM HH:mm" pour les appels plus anciens.</summary>
    public string WhenText
    {
        get
        {
            var local = StartedAt.LocalDateTime;
            return local.Date == DateTime.Today ? local.ToString("HH:mm") : local.ToString("dd/MM HH:mm");
        }
    }

    /// <summary>Résumé sur une ligne : sens, issue et durée, précédé du numéro si un contact est identifié.</summary>
    public string SummaryText
    {
        get
        {
            // The duration is included only when the call was answered.
            var end = AnsweredAt.HasValue
                ? $"{TypeText} · {StatusText} · {DurationText}"
                : $"{TypeText} · {StatusText}";

            return ContactName.Length > 0 ? $"{NumberText} · {end}" : end;
        }
    }

    /// <summary>Le numéro peut-il être rappelé directement depuis cette ligne ?</summary>
    public bool CanCallBack =>
        PhoneNumberFormatter.ToDialString(CallerNumber, out _) != null;

    public string DurationText
    {
        get
        {
            var duration = TimeSpan.FromSeconds(DurationSeconds);
            // TotalHours is not capped at 24, so 3725 s gives "01:02:05" and 90000 s gives
            // "25:00:00".
            return $"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
        }
    }

    /// <summary>
    /// Unknown stored values are shown as they are.
    /// </summary>
    public string TypeText => CallType switch
    {
        TypeIncoming => "Entrant",
        TypeOutgoing => "Sortant",
        _ => CallType,
    };

    public string StatusText => Status switch
    {
        StatusAnswered => "Répondu",
        StatusMissed => "Manqué",
        StatusRejected => "Refusé",
        StatusNotConnected => "Non abouti",
        StatusInProgress => "En cours",
        _ => Status,
    };
}
