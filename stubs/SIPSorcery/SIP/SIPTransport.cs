// Stand-in for SIPSorcery (not served by any registry here): see README.md, "stubs/SIPSorcery".
// Every channel is one UDP socket, one SIP message a datagram: no TCP, TLS or retransmission.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SIPSorcery.SIP;

/// <summary>A UDP socket bound on the given end point (port 0: the system picks one).</summary>
public abstract class SIPChannel
{
    protected SIPChannel(IPEndPoint endPoint, SIPProtocolsEnum protocol)
    {
        Socket = new UdpClient(endPoint);
        Protocol = protocol;
    }

    internal UdpClient Socket { get; }
    internal SIPProtocolsEnum Protocol { get; }
    internal IPEndPoint LocalEndPoint => (IPEndPoint)Socket.Client.LocalEndPoint!;
}

public sealed class SIPUDPChannel : SIPChannel
{
    public SIPUDPChannel(IPEndPoint endPoint) : base(endPoint, SIPProtocolsEnum.udp) { }
}

/// <summary>Stand-in: carries SIP over UDP as well.</summary>
public sealed class SIPTCPChannel : SIPChannel
{
    public SIPTCPChannel(IPEndPoint endPoint) : base(endPoint, SIPProtocolsEnum.tcp) { }
}

/// <summary>Stand-in: carries SIP over UDP as well, without encryption.</summary>
public sealed class SIPTLSChannel : SIPChannel
{
    public SIPTLSChannel(IPEndPoint endPoint) : base(endPoint, SIPProtocolsEnum.tls) { }
}

public sealed class SIPTransport
{
    private readonly ILogger _logger = LogFactory.CreateLogger("SIPSorcery.SIP.SIPTransport");
    private readonly CancellationTokenSource _closing = new();
    private SIPChannel? _channel;

    public event Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task>? SIPTransportRequestReceived;
    public event Action<SIPEndPoint, SIPEndPoint, SIPRequest>? SIPRequestInTraceEvent;
    public event Action<SIPEndPoint, SIPEndPoint, SIPRequest>? SIPRequestOutTraceEvent;
    public event Action<SIPEndPoint, SIPEndPoint, SIPResponse>? SIPResponseInTraceEvent;
    public event Action<SIPEndPoint, SIPEndPoint, SIPResponse>? SIPResponseOutTraceEvent;

    /// <summary>Every response received, for the user agents waiting on their requests.</summary>
    internal event Action<SIPResponse>? ResponseReceived;

    /// <summary>The stand-in uses one channel: the last one added.</summary>
    public void AddSIPChannel(SIPChannel channel)
    {
        _channel = channel;
        _ = ReceiveAsync(channel);
    }

    internal SIPEndPoint LocalSIPEndPoint => new(Channel.Protocol, Channel.LocalEndPoint);

    private SIPChannel Channel => _channel ?? throw new InvalidOperationException("No SIP channel.");

    /// <summary>Address written in Via and Contact: the bound address, or the loopback address when bound to any.</summary>
    internal string ContactHost
    {
        get
        {
            var local = Channel.LocalEndPoint;
            var address = local.Address.Equals(IPAddress.Any) ? IPAddress.Loopback : local.Address;
            return $"{address}:{local.Port}";
        }
    }

    /// <summary>Sends to the request URI's host and port.</summary>
    public Task SendRequestAsync(SIPRequest request) => SendRequestAsync(null, request);

    /// <summary>Sends to the given end point (an outbound proxy), or to the request URI when null.</summary>
    public Task SendRequestAsync(SIPEndPoint? destination, SIPRequest request)
    {
        if (request.Header.Vias.Count == 0)
        {
            request.Header.Vias.Add($"SIP/2.0/UDP {ContactHost};branch=z9hG4bK{Guid.NewGuid():N}");
        }
        var target = destination ?? new SIPEndPoint(Channel.Protocol, request.URI.ToIPEndPoint());
        SIPRequestOutTraceEvent?.Invoke(LocalSIPEndPoint, target, request);
        return SendAsync(target, request);
    }

    /// <summary>Sends back to the end point the request came from.</summary>
    public Task SendResponseAsync(SIPResponse response)
    {
        var target = response.RemoteSIPEndPoint ?? throw new InvalidOperationException("Response without destination.");
        SIPResponseOutTraceEvent?.Invoke(LocalSIPEndPoint, target, response);
        return SendAsync(target, response);
    }

    private async Task SendAsync(SIPEndPoint target, SIPMessage message)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToString());
        await Channel.Socket.SendAsync(bytes, bytes.Length, target.EndPoint).ConfigureAwait(false);
    }

    private async Task ReceiveAsync(SIPChannel channel)
    {
        var local = new SIPEndPoint(channel.Protocol, channel.LocalEndPoint);
        while (!_closing.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try
            {
                datagram = await channel.Socket.ReceiveAsync(_closing.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                // An ICMP "port unreachable" for an earlier datagram surfaces here on some systems.
                continue;
            }
            try
            {
                var message = SIPMessage.Parse(Encoding.UTF8.GetString(datagram.Buffer));
                var remote = new SIPEndPoint(channel.Protocol, datagram.RemoteEndPoint);
                message.RemoteSIPEndPoint = remote;
                if (message is SIPRequest request)
                {
                    SIPRequestInTraceEvent?.Invoke(local, remote, request);
                    foreach (var handler in SIPTransportRequestReceived?.GetInvocationList() ?? [])
                    {
                        await ((Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task>)handler)(local, remote, request).ConfigureAwait(false);
                    }
                }
                else if (message is SIPResponse response)
                {
                    SIPResponseInTraceEvent?.Invoke(local, remote, response);
                    ResponseReceived?.Invoke(response);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "SIP message from {Remote} not handled.", datagram.RemoteEndPoint);
            }
        }
    }

    public void Shutdown()
    {
        _closing.Cancel();
        _channel?.Socket.Dispose();
    }
}
