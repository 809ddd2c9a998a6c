// Stand-in for SIPSorcery (not served by any registry here): see README.md, "stubs/SIPSorcery".
namespace SIPSorcery.SIP;

/// <summary>An established call: the two parties' fields and tags, and where in-dialog requests go.</summary>
public sealed class SIPDialogue
{
    internal SIPDialogue(string callId, SIPUserFieldHeader local, SIPUserFieldHeader remote, string? remoteContact,
        SIPEndPoint remoteEndPoint, string localContact, int cseq)
    {
        _cseq = cseq;
        CallId = callId;
        LocalName = local.Name;
        LocalURI = local.URI;
        LocalTag = local.Tag ?? "";
        RemoteName = remote.Name;
        RemoteURI = remote.URI;
        RemoteTag = remote.Tag ?? "";
        LocalContact = localContact;
        // In-dialog requests go back to the address the peer's messages came from, whatever its
        // Contact names: the stand-in has no NAT handling and no DNS of its own.
        var contact = remoteContact == null ? remote.URI : SIPUserFieldHeader.Split(remoteContact).Uri;
        var from = remoteEndPoint.EndPoint;
        RemoteTarget = new SIPURI(contact.Scheme, contact.User, from.Address.ToString() + ":" + from.Port, contact.Parameters);
    }

    private int _cseq;

    internal string CallId { get; }
    internal SIPURI RemoteTarget { get; }
    internal string LocalTag { get; }
    internal string RemoteTag { get; }
    private string? LocalName { get; }
    private SIPURI LocalURI { get; }
    private string? RemoteName { get; }
    private SIPURI RemoteURI { get; }
    private string LocalContact { get; }

    /// <summary>A new request inside this dialogue, with the next local CSeq.</summary>
    public SIPRequest GetInDialogRequest(SIPMethodsEnum method) => Request(method, Interlocked.Increment(ref _cseq));

    internal SIPRequest Request(SIPMethodsEnum method, int cseq)
    {
        var request = new SIPRequest(method, RemoteTarget);
        request.Header.From = new SIPFromHeader(LocalName, LocalURI, LocalTag);
        request.Header.To = new SIPToHeader(RemoteName, RemoteURI, RemoteTag);
        request.Header.CallId = CallId;
        request.Header.CSeq = cseq;
        request.Header.CSeqMethod = method;
        request.Header.Contact = LocalContact;
        return request;
    }
}
