// Stand-in for SIPSorcery (not served by any registry here): see README.md, "stubs/SIPSorcery".
// RTP over UDP with a plain SDP (PCMU, PCMA, telephone-event); with SDP crypto negotiation the SDP
// says RTP/SAVP with an a=crypto line, but nothing is encrypted.
using System.Net;
using System.Net.Sockets;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace SIPSorcery.Media;

/// <summary>The audio encoder handed to the audio end point; here it only knows G.711 µ-law.</summary>
public sealed class AudioEncoder
{
    /// <summary>16-bit linear sample to µ-law: bias, segment from the highest set bit, 4-bit mantissa, inverted.</summary>
    internal static byte MuLawEncode(short pcm)
    {
        const int bias = 0x84;
        var magnitude = Math.Min(Math.Abs((int)pcm), 32635) + bias;
        var sign = pcm < 0 ? 0x80 : 0;
        var segment = 7;
        while (segment > 0 && (magnitude & (0x80 << segment)) == 0)
        {
            segment--;
        }
        var mantissa = (magnitude >> (segment + 3)) & 0x0F;
        return (byte)~(sign | (segment << 4) | mantissa);
    }
}

public sealed class VoIPMediaSessionConfig
{
    public MediaEndPoints? MediaEndPoint { get; set; }
    public RtpSecureMediaOptionEnum RtpSecureMediaOption { get; set; }
}

/// <summary>Plays 8 kHz 16-bit PCM into the call, as PCMU packets every 20 ms.</summary>
public sealed class AudioExtrasSource
{
    private readonly VoIPMediaSession _session;

    internal AudioExtrasSource(VoIPMediaSession session) => _session = session;

    /// <summary>
    /// The sample rate argument is ignored in this stub. Every stream is read as 8 kHz 16-bit PCM
    /// in the machine's byte order and sent as PCMU with payload type 0, whatever formats the SDP
    /// offered. SIPSorcery's version encodes with the session's selected format.
    /// </summary>
    public async Task SendAudioFromStream(Stream audioStream, AudioSamplingRatesEnum streamSampleRate)
    {
        var pcm = new byte[VoIPMediaSession.FrameSamples * 2];
        int read;
        while ((read = await audioStream.ReadAsync(pcm).ConfigureAwait(false)) > 1)
        {
            var frame = new byte[read / 2];
            for (var i = 0; i < frame.Length; i++)
            {
                frame[i] = AudioEncoder.MuLawEncode(BitConverter.ToInt16(pcm, i * 2));
            }
            _session.SendAudio(0, frame);
            await Task.Delay(20).ConfigureAwait(false);
        }
    }
}

public sealed class VoIPMediaSession
{
    internal const int FrameSamples = 160;
    private const int DtmfPayloadType = 101;

    private readonly UdpClient _socket = new(new IPEndPoint(IPAddress.Any, 0));
    private readonly CancellationTokenSource _closing = new();
    private readonly WindowsAudioEndPoint? _audio;
    private readonly bool _secure;
    private readonly uint _ssrc = (uint)Random.Shared.Next();
    private readonly object _sendLock = new();
    private IPEndPoint? _remote;
    private ushort _sequence;
    private uint _timestamp;
    private int _sdpVersion;
    private bool _onHold;
    private bool _started;

    public VoIPMediaSession(MediaEndPoints mediaEndPoint) : this(new VoIPMediaSessionConfig { MediaEndPoint = mediaEndPoint })
    {
    }

    public VoIPMediaSession(VoIPMediaSessionConfig config)
    {
        _audio = config.MediaEndPoint?.Audio;
        _secure = config.RtpSecureMediaOption == RtpSecureMediaOptionEnum.SdpCryptoNegotiation;
        AudioExtrasSource = new AudioExtrasSource(this);
        _ = ReceiveAsync();
    }

    /// <summary>False: only packets from the address the SDP answer gave are taken.</summary>
    public bool AcceptRtpFromAny { get; set; }

    public AudioExtrasSource AudioExtrasSource { get; }

    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;

    internal string CreateSdp(string direction)
    {
        // The socket is bound to any address: the SDP gives the loopback address.
        var address = IPAddress.Loopback;
        var port = ((IPEndPoint)_socket.Client.LocalEndPoint!).Port;
        var formats = (_audio?.GetAudioSourceFormats() ?? [new AudioFormat(AudioCodecsEnum.PCMU)])
            .Select(f => f.Codec == AudioCodecsEnum.PCMU ? 0 : 8).ToList();
        var sdp = $"v=0\r\no=- {_ssrc} {Interlocked.Increment(ref _sdpVersion)} IN IP4 {address}\r\ns=-\r\nc=IN IP4 {address}\r\nt=0 0\r\n"
            + $"m=audio {port} {(_secure ? "RTP/SAVP" : "RTP/AVP")} {string.Join(' ', formats)} {DtmfPayloadType}\r\n";
        if (_secure)
        {
            sdp += "a=crypto:1 AES_CM_128_HMAC_SHA1_80 inline:" + Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + "\r\n";
        }
        foreach (var format in formats)
        {
            sdp += format == 0 ? "a=rtpmap:0 PCMU/8000\r\n" : "a=rtpmap:8 PCMA/8000\r\n";
        }
        return sdp + $"a=rtpmap:{DtmfPayloadType} telephone-event/8000\r\na=fmtp:{DtmfPayloadType} 0-16\r\na={direction}\r\n";
    }

    /// <summary>Takes the other party's RTP address from its c= and m=audio lines.</summary>
    internal void SetRemoteDescription(string? sdp)
    {
        IPAddress? address = null;
        var port = 0;
        foreach (var line in (sdp ?? "").Split('\n', StringSplitOptions.TrimEntries))
        {
            if (line.StartsWith("c=IN IP4 ", StringComparison.Ordinal))
            {
                IPAddress.TryParse(line[9..], out address);
            }
            else if (line.StartsWith("m=audio ", StringComparison.Ordinal))
            {
                int.TryParse(line.Split(' ')[1], out port);
            }
        }
        if (address != null && !address.Equals(IPAddress.Any) && port > 0)
        {
            _remote = new IPEndPoint(address, port);
        }
    }

    /// <summary>Starts sending what the audio source captures.</summary>
    internal void Start()
    {
        if (_started || _audio == null)
        {
            return;
        }
        _started = true;
        _audio.OnAudioSourceEncodedSample += OnCaptured;
        _ = _audio.StartAudio();
    }

    public Task PutOnHold()
    {
        _onHold = true;
        return Task.CompletedTask;
    }

    public Task TakeOffHold()
    {
        _onHold = false;
        return Task.CompletedTask;
    }

    /// <summary>RFC 4733 telephone-event: three packets of growing duration, then three end packets.</summary>
    internal async Task SendDtmf(byte key)
    {
        uint timestamp;
        lock (_sendLock)
        {
            timestamp = _timestamp;
            _timestamp += 3 * FrameSamples;
        }
        for (var i = 1; i <= 6; i++)
        {
            var end = i > 3;
            var duration = (ushort)(Math.Min(i, 3) * FrameSamples);
            byte[] payload = [key, (byte)((end ? 0x80 : 0) | 10), (byte)(duration >> 8), (byte)duration];
            Send(DtmfPayloadType, payload, timestamp, i == 1);
            await Task.Delay(20).ConfigureAwait(false);
        }
    }

    private void OnCaptured(uint durationRtpUnits, byte[] sample) =>
        SendAudio(_audio?.SourceCodec == AudioCodecsEnum.PCMA ? 8 : 0, sample, durationRtpUnits);

    internal void SendAudio(int payloadType, byte[] payload, uint duration = FrameSamples)
    {
        uint timestamp;
        lock (_sendLock)
        {
            timestamp = _timestamp;
            _timestamp += duration;
        }
        Send(payloadType, payload, timestamp, false);
    }

    private void Send(int payloadType, byte[] payload, uint timestamp, bool marker)
    {
        var remote = _remote;
        if (_onHold || remote == null || _closing.IsCancellationRequested)
        {
            return;
        }
        var packet = new RTPPacket { Payload = payload };
        packet.Header.PayloadType = payloadType;
        packet.Header.Timestamp = timestamp;
        packet.Header.SyncSource = _ssrc;
        packet.Header.MarkerBit = marker ? 1 : 0;
        lock (_sendLock)
        {
            packet.Header.SequenceNumber = _sequence++;
        }
        var bytes = packet.GetBytes();
        try
        {
            _socket.Send(bytes, bytes.Length, remote);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // The call is ending or the other party is gone: the packet is lost, as on a network.
        }
    }

    private async Task ReceiveAsync()
    {
        while (!_closing.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try
            {
                datagram = await _socket.ReceiveAsync(_closing.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }
            var packet = RTPPacket.Parse(datagram.Buffer);
            if (packet == null || (!AcceptRtpFromAny && _remote != null && !datagram.RemoteEndPoint.Equals(_remote)))
            {
                continue;
            }
            OnRtpPacketReceived?.Invoke(datagram.RemoteEndPoint, SDPMediaTypesEnum.audio, packet);
            // Only payload types below 96 reach the audio sink, so telephone-event packets are
            // seen only through OnRtpPacketReceived. This stub raises no separate event for them,
            // unlike SIPSorcery's RTPSession, which has OnRtpEvent.
            if (packet.Header.PayloadType < 96)
            {
                _audio?.GotAudioRtp(datagram.RemoteEndPoint, packet.Header.SyncSource, packet.Header.SequenceNumber,
                    packet.Header.Timestamp, packet.Header.PayloadType, packet.Header.MarkerBit == 1, packet.Payload);
            }
        }
    }

    /// <summary>
    /// This stub sends and reads no RTCP, so closing sends no RTCP BYE and the reason is not used,
    /// unlike SIPSorcery's RTPSession.
    /// </summary>
    public void Close(string reason)
    {
        _closing.Cancel();
        _socket.Dispose();
        if (_audio != null)
        {
            _audio.OnAudioSourceEncodedSample -= OnCaptured;
            _ = _audio.CloseAudio();
        }
    }
}
