/*
 * States of a SIP registration: disconnected, connecting, connected or error.
 */
namespace TelephoneSip.Sip
{
    public enum RegistrationState
    {
        Disconnected,
        Connecting,
        Connected,
        Error
    }
}
