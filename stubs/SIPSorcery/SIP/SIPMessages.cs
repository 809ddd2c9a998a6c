// Stand-in for SIPSorcery (not served by any registry here): see README.md, "stubs/SIPSorcery".
// SIP messages as plain text: request or status line, the header lines the stand-in uses, a body.
using System.Net;
using System.Text;

namespace SIPSorcery.SIP;

public enum SIPMethodsEnum { UNKNOWN, INVITE, ACK, BYE, CANCEL, REGISTER, OPTIONS, INFO, NOTIFY, REFER }

public enum SIPResponseStatusCodesEnum
{
    Ringing = 180,
    Ok = 200,
    Accepted = 202,
    Forbidden = 403,
    MethodNotAllowed = 405,
    CallLegTransactionDoesNotExist = 481,
    BusyHere = 486,
    RequestTerminated = 487,
    Decline = 603,
}

public enum SIPProtocolsEnum { udp, tcp, tls }

public enum SIPSchemesEnum { sip, sips }

public enum SIPCallDirection { In, Out }

/// <summary>A SIP address: scheme, optional user, host with optional port, optional ;parameters.</summary>
public sealed class SIPURI
{
    public SIPURI(SIPSchemesEnum scheme, IPAddress address, int port)
        : this(scheme, null, port == 0 ? address.ToString() : $"{address}:{port}", "") { }

    internal SIPURI(SIPSchemesEnum scheme, string? user, string host, string parameters)
    {
        Scheme = scheme;
        User = user;
        Host = host;
        Parameters = parameters;
    }

    public SIPSchemesEnum Scheme { get; }
    public string? User { get; }
    /// <summary>Host, with ":port" when the address names one.</summary>
    public string Host { get; }
    public string Parameters { get; }

    /// <summary>Parses "sip:user@host:port;params", with or without angle brackets; "sip:" may be left out.</summary>
    public static SIPURI ParseSIPURI(string text)
    {
        // A value with no scheme is taken as sip here, and a URI without a host throws
        // FormatException. SIPSorcery's ParseSIPURI rejects a missing scheme and reports bad URIs
        // with SIPValidationException.
        var value = text.Trim().Trim('<', '>');
        var scheme = SIPSchemesEnum.sip;
        if (value.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
        {
            scheme = SIPSchemesEnum.sips;
            value = value[5..];
        }
        else if (value.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
        {
            value = value[4..];
        }
        var headers = value.IndexOf('?');
        var semicolon = value.IndexOf(';');
        var end = semicolon >= 0 ? semicolon : headers >= 0 ? headers : value.Length;
        var parameters = value[end..];
        var address = value[..end];
        var at = address.LastIndexOf('@');
        string? user = at >= 0 ? address[..at] : null;
        var host = at >= 0 ? address[(at + 1)..] : address;
        if (host.Length == 0)
        {
            throw new FormatException("SIP URI without host: " + text);
        }
        return new SIPURI(scheme, user, host, parameters);
    }

    /// <summary>Resolves the host (IPv4 first) and the port, 5060 when none is given.</summary>
    internal IPEndPoint ToIPEndPoint()
    {
        var host = Host;
        var port = 5060;
        var colon = host.LastIndexOf(':');
        if (colon > 0 && !host.EndsWith(']') && int.TryParse(host[(colon + 1)..], out var parsed))
        {
            port = parsed;
            host = host[..colon];
        }
        host = host.Trim('[', ']');
        if (!IPAddress.TryParse(host, out var address))
        {
            var addresses = Dns.GetHostAddresses(host);
            address = Array.Find(addresses, a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                ?? addresses.FirstOrDefault()
                ?? throw new InvalidOperationException("Unknown host " + host);
        }
        return new IPEndPoint(address, port);
    }

    public override string ToString() => $"{Scheme}:{(User == null ? "" : User + "@")}{Host}{Parameters}";
}

public sealed class SIPEndPoint
{
    public SIPEndPoint(SIPProtocolsEnum protocol, IPEndPoint endPoint)
    {
        Protocol = protocol;
        EndPoint = endPoint;
    }

    public SIPProtocolsEnum Protocol { get; }
    internal IPEndPoint EndPoint { get; }

    public override string ToString() => $"{Protocol}:{EndPoint}";
}

/// <summary>A name-address header: From or To.</summary>
public abstract class SIPUserFieldHeader
{
    internal SIPUserFieldHeader(string? name, SIPURI uri, string? tag)
    {
        Name = name;
        URI = uri;
        Tag = tag;
    }

    internal string? Name { get; }
    internal SIPURI URI { get; }
    internal string? Tag { get; set; }

    /// <summary>Splits <c>"Name" &lt;sip:user@host&gt;;tag=abc</c>.</summary>
    internal static (string? Name, SIPURI Uri, string? Tag) Split(string value)
    {
        string? name = null;
        var rest = value.Trim();
        var open = rest.IndexOf('<');
        string uriText;
        string parameters;
        if (open >= 0)
        {
            var close = rest.IndexOf('>', open);
            name = rest[..open].Trim().Trim('"');
            uriText = rest[(open + 1)..close];
            parameters = rest[(close + 1)..];
        }
        else
        {
            var semicolon = rest.IndexOf(';');
            uriText = semicolon >= 0 ? rest[..semicolon] : rest;
            parameters = semicolon >= 0 ? rest[semicolon..] : "";
        }
        string? tag = null;
        foreach (var parameter in parameters.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = parameter.Trim().Split('=', 2);
            if (pair.Length == 2 && pair[0].Equals("tag", StringComparison.OrdinalIgnoreCase))
            {
                tag = pair[1];
            }
        }
        return (string.IsNullOrEmpty(name) ? null : name, SIPURI.ParseSIPURI(uriText), tag);
    }

    public override string ToString() =>
        (Name == null ? "" : $"\"{Name}\" ") + $"<{URI}>" + (Tag == null ? "" : ";tag=" + Tag);
}

public sealed class SIPFromHeader : SIPUserFieldHeader
{
    internal SIPFromHeader(string? name, SIPURI uri, string? tag) : base(name, uri, tag) { }

    public string? FromName => Name;
    public SIPURI FromURI => URI;
    public string? FromTag => Tag;
}

public sealed class SIPToHeader : SIPUserFieldHeader
{
    internal SIPToHeader(string? name, SIPURI uri, string? tag) : base(name, uri, tag) { }

    public SIPURI ToURI => URI;
    public string? ToTag => Tag;
}

public sealed class SIPHeader
{
    public SIPFromHeader? From { get; set; }
    public SIPToHeader? To { get; set; }
    public string CallId { get; set; } = "";
    public string? ContentType { get; set; }
    internal List<string> Vias { get; } = new();
    internal int CSeq { get; set; }
    internal SIPMethodsEnum CSeqMethod { get; set; }
    internal string? Contact { get; set; }
    /// <summary>Every other header line, as written.</summary>
    internal List<string> Other { get; } = new();

    internal string? Get(string name)
    {
        foreach (var line in Other)
        {
            var colon = line.IndexOf(':');
            if (colon > 0 && line[..colon].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return line[(colon + 1)..].Trim();
            }
        }
        return null;
    }

    internal void CopyDialogFieldsFrom(SIPHeader source)
    {
        Vias.AddRange(source.Vias);
        From = source.From;
        To = source.To == null ? null : new SIPToHeader(source.To.Name, source.To.ToURI, source.To.ToTag);
        CallId = source.CallId;
        CSeq = source.CSeq;
        CSeqMethod = source.CSeqMethod;
    }
}

/// <summary>What requests and responses share: headers, body, the text form and the parser.</summary>
public abstract class SIPMessage
{
    public SIPHeader Header { get; } = new();
    public string? Body { get; set; }
    /// <summary>Where a received message came from; where a response goes back to.</summary>
    internal SIPEndPoint? RemoteSIPEndPoint { get; set; }

    protected abstract string FirstLine { get; }

    public override string ToString()
    {
        var text = new StringBuilder();
        text.Append(FirstLine).Append("\r\n");
        foreach (var via in Header.Vias)
        {
            text.Append("Via: ").Append(via).Append("\r\n");
        }
        text.Append("From: ").Append(Header.From).Append("\r\n");
        text.Append("To: ").Append(Header.To).Append("\r\n");
        text.Append("Call-ID: ").Append(Header.CallId).Append("\r\n");
        text.Append("CSeq: ").Append(Header.CSeq).Append(' ').Append(Header.CSeqMethod).Append("\r\n");
        if (Header.Contact != null)
        {
            text.Append("Contact: ").Append(Header.Contact).Append("\r\n");
        }
        foreach (var line in Header.Other)
        {
            text.Append(line).Append("\r\n");
        }
        if (!string.IsNullOrEmpty(Body) && Header.ContentType != null)
        {
            text.Append("Content-Type: ").Append(Header.ContentType).Append("\r\n");
        }
        text.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(Body ?? "")).Append("\r\n\r\n");
        text.Append(Body);
        return text.ToString();
    }

    /// <summary>Reads one datagram: a request or a response.</summary>
    internal static SIPMessage Parse(string text)
    {
        var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var head = split >= 0 ? text[..split] : text;
        var body = split >= 0 ? text[(split + 4)..] : "";
        var lines = head.Split("\r\n");
        var first = lines[0].Split(' ', 3);
        SIPMessage message;
        if (first[0] == "SIP/2.0")
        {
            message = new SIPResponse(int.Parse(first[1]), first.Length > 2 ? first[2] : "");
        }
        else
        {
            message = new SIPRequest(ParseMethod(first[0]), SIPURI.ParseSIPURI(first[1]));
        }
        var header = message.Header;
        // Each header line is read on its own, so folded continuation lines are not joined and one
        // without a colon is dropped. SIPSorcery's header parser joins such lines to the header
        // before them.
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }
            var value = line[(colon + 1)..].Trim();
            switch (line[..colon].Trim().ToLowerInvariant())
            {
                case "via" or "v":
                    // A Via line that lists several comma-separated values is kept as one entry
                    // and written back as one line. SIPSorcery splits such a line into separate
                    // Via headers.
                    header.Vias.Add(value);
                    break;
                case "from" or "f":
                    var from = SIPUserFieldHeader.Split(value);
                    header.From = new SIPFromHeader(from.Name, from.Uri, from.Tag);
                    break;
                case "to" or "t":
                    var to = SIPUserFieldHeader.Split(value);
                    header.To = new SIPToHeader(to.Name, to.Uri, to.Tag);
                    break;
                case "call-id" or "i":
                    header.CallId = value;
                    break;
                case "cseq":
                    var cseq = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    header.CSeq = int.Parse(cseq[0]);
                    header.CSeqMethod = ParseMethod(cseq.Length > 1 ? cseq[1] : "");
                    break;
                case "contact" or "m":
                    header.Contact = value;
                    break;
                case "content-type" or "c":
                    header.ContentType = value;
                    break;
                case "content-length" or "l":
                    break;
                default:
                    header.Other.Add(line);
                    break;
            }
        }
        message.Body = body.Length == 0 ? null : body;
        return message;
    }

    private static SIPMethodsEnum ParseMethod(string text) =>
        Enum.TryParse<SIPMethodsEnum>(text, false, out var method) ? method : SIPMethodsEnum.UNKNOWN;
}

public sealed class SIPRequest : SIPMessage
{
    public SIPRequest(SIPMethodsEnum method, SIPURI uri)
    {
        Method = method;
        URI = uri;
    }

    public SIPMethodsEnum Method { get; }
    public SIPURI URI { get; }

    protected override string FirstLine => $"{Method} {URI} SIP/2.0";
}

public sealed class SIPResponse : SIPMessage
{
    internal SIPResponse(int statusCode, string reasonPhrase)
    {
        StatusCode = statusCode;
        ReasonPhrase = reasonPhrase;
    }

    public int StatusCode { get; }
    public string ReasonPhrase { get; }

    protected override string FirstLine => $"SIP/2.0 {StatusCode} {ReasonPhrase}";

    /// <summary>A response to the request, going back to where the request came from.</summary>
    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase)
    {
        var response = new SIPResponse((int)status, reasonPhrase ?? DefaultReason(status));
        response.Header.CopyDialogFieldsFrom(request.Header);
        response.RemoteSIPEndPoint = request.RemoteSIPEndPoint;
        return response;
    }

    /// <summary>"BusyHere" gives "Busy Here".</summary>
    private static string DefaultReason(SIPResponseStatusCodesEnum status)
    {
        // The phrase is built from the enum name, so 200 gives "Ok", 481 gives "Call Leg
        // Transaction Does Not Exist", and a code not in this enum gives "Unknown". SIPSorcery
        // takes its phrases from a table of the standard reason phrases, such as "OK".
        var name = Enum.IsDefined(status) ? status.ToString() : "Unknown";
        var text = new StringBuilder();
        foreach (var c in name)
        {
            if (char.IsUpper(c) && text.Length > 0)
            {
                text.Append(' ');
            }
            text.Append(c);
        }
        return text.ToString();
    }
}
