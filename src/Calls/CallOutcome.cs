namespace TelephoneSip.Calls
{
    /// <summary>
    /// Issue d'un appel.
    /// </summary>
    public enum CallOutcome
    {
        /// <summary>
        /// None is the outcome before a call has resolved.
        /// </summary>
        None,
        Answered,
        Missed,
        Rejected,
        NotConnected
    }
}
