/*
 * Transport choices for SIP signalling: UDP, TCP or TLS.
 */
namespace TelephoneSip.Sip;

public enum SipTransportKind { Udp, Tcp, Tls }
