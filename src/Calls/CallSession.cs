using SIPSorcery.SIP;

namespace TelephoneSip.Calls
{
    /// <summary>
    /// Call states used by the call state machine.
    /// </summary>
    public enum CallState
    {
        Incoming,
        /// <summary>
        /// Stays here until the ACK arrives after the answer is sent.
        /// </summary>
        Answering, // réponse envoyée, en attente de l'ACK
        Active,
        Held,
        Dialing,
        Ended,
        /// <summary>Aucun appel : état qu'aucun appel ne prend.</summary>
        Idle,
    }

    /// <summary>
    /// Transition demandée à la machine d'état d'appel.
    /// </summary>
    public enum CallTrigger
    {
        /// <summary>L'opérateur accepte l'appel entrant.</summary>
        Answer,
        /// <summary>Le 200 OK a bien été envoyé.</summary>
        AnswerSucceeded,
        /// <summary>La réponse n'a pas pu être envoyée.</summary>
        AnswerFailed,
        Hold,
        Resume,
        Reject,
        /// <summary>L'opérateur raccroche l'appel actif.</summary>
        LocalHangup,
        RemoteCancel,
        RemoteHangup,
        DialAnswered,
        DialFailed,
    }

    /// <summary>
    /// How keypad tones are sent during a call.
    /// </summary>
    public enum DtmfMode
    {
        /// <summary>Événement RFC 2833 / RFC 4733 dans le canal audio (recommandé).</summary>
        RtpEvent,
        /// <summary>Message SIP INFO distinct du canal audio.</summary>
        SipInfo,
        /// <summary>Émission directe dans le flux audio.</summary>
        Inband,
    }
}
