/*
 * Wires one Windows audio endpoint, limited to PCMU and PCMA, into a VoIP media session,
 * optionally with SDP crypto negotiation. Each received audio RTP packet bumps a counter and,
 * under a lock, updates the jitter and loss figures that GetQualityLevel turns into a 0..4 score.
 * Hold pauses those statistics and playback, while resume restarts capture and clears the
 * measurement. The mute flag is remembered so that resume and in-band DTMF bring capture back only
 * when the user has not muted.
 */
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace TelephoneSip.Audio;

/// <summary>
/// Pont audio entre SIPSorcery (SDP/RTP) et les périphériques Windows : capture le
/// micro et restitue la voix du correspondant.
/// </summary>
public sealed class CallAudio : IDisposable
{
    private readonly WindowsAudioEndPoint _endPoint;
    private bool _disposed;
    private bool _muted;

    // Compteurs de diagnostic : micro capté côté envoi, voix reçue côté lecture.
    private int _microphoneFrames;
    private int _receivedPackets;

    // Statistiques de réception (gigue, pertes) pour l'indicateur de qualité.
    private bool _statsStarted;
    private bool _statsPaused;
    private int _lastSequence;
    private int _windowExpected;
    private int _windowReceived;
    private DateTime _windowStartUtc;
    private DateTime _lastPacketUtc;
    private long _lastArrivalTicks;
    private uint _lastRtpTimestamp;
    private double _jitterMs;
    private double _lossPercent;
    private readonly object _statsLock = new();

    public CallAudio(int inputDeviceIndex, int outputDeviceIndex, bool useSrtp = false)
    {
        _endPoint = new WindowsAudioEndPoint(new SIPSorcery.Media.AudioEncoder(), outputDeviceIndex, inputDeviceIndex, false, false);
        _endPoint.RestrictFormats(format => format.Codec == AudioCodecsEnum.PCMU || format.Codec == AudioCodecsEnum.PCMA);
        Session = useSrtp
            ? new VoIPMediaSession(new VoIPMediaSessionConfig
            {
                MediaEndPoint = _endPoint.ToMediaEndPoints(),
                RtpSecureMediaOption = SIPSorcery.Net.RtpSecureMediaOptionEnum.SdpCryptoNegotiation,
            })
            : new VoIPMediaSession(_endPoint.ToMediaEndPoints());

        // Accepte le RTP quelle que soit son adresse source.
        Session.AcceptRtpFromAny = true;

        Session.OnRtpPacketReceived += OnRtpPacketReceived;
        _endPoint.OnAudioSourceEncodedSample += (duration, sample) => System.Threading.Interlocked.Increment(ref _microphoneFrames);
    }

    /// <summary>Remet les compteurs à zéro, en début d'appel.</summary>
    public void ResetCounters()
    {
        System.Threading.Interlocked.Exchange(ref _microphoneFrames, 0);
        System.Threading.Interlocked.Exchange(ref _receivedPackets, 0);
    }

    /// <summary>Résumé de ce qui a transité, pour distinguer silence, micro muet et écoute muette.</summary>
    public string DescribeCounters()
        => $"{System.Threading.Volatile.Read(ref _microphoneFrames)} trame(s) du micro, {System.Threading.Volatile.Read(ref _receivedPackets)} paquet(s) de voix reçu(s)";

    /// <summary>Qualité de réception estimée : 0 sans mesure, de 1 (mauvaise) à 4 (bonne).</summary>
    public int GetQualityLevel()
    {
        lock (_statsLock)
        {
            // Returns 0 before any packet since start or resume, and while on hold. More than 3 s
            // of silence scores 1, even if the last figures were good.
            if (!_statsStarted || _statsPaused) return 0;
            if ((DateTime.UtcNow - _lastPacketUtc).TotalSeconds > 3) return 1;
            if (_lossPercent < 1 && _jitterMs < 20) return 4;
            if (_lossPercent < 3 && _jitterMs < 40) return 3;
            return _lossPercent < 8 && _jitterMs < 80 ? 2 : 1;
        }
    }

    private void OnRtpPacketReceived(System.Net.IPEndPoint remoteEndPoint, SIPSorcery.Net.SDPMediaTypesEnum mediaType, SIPSorcery.Net.RTPPacket packet)
    {
        // Only audio with a static payload type (below 96) is counted or measured; dynamic types
        // are ignored entirely.
        if (mediaType != SIPSorcery.Net.SDPMediaTypesEnum.audio || packet.Header.PayloadType >= 96) return;
        System.Threading.Interlocked.Increment(ref _receivedPackets);

        var now = DateTime.UtcNow;
        int sequence = packet.Header.SequenceNumber;
        uint timestamp = packet.Header.Timestamp;
        lock (_statsLock)
        {
            if (_statsPaused) return;
            // A packet more than 2 s after the previous one restarts the window, so a long silence
            // is not counted as loss. The first packet of a window only sets the reference values.
            if (!_statsStarted || (now - _lastPacketUtc).TotalSeconds > 2)
            {
                // Début de mesure, ou reprise après un long silence.
                _statsStarted = true;
                _windowStartUtc = now;
                _windowExpected = 0;
                _windowReceived = 0;
                _jitterMs = 0;
            }
            else
            {
                // Sequence numbers wrap at 16 bits: a last value of 65535 followed by 1 gives (1 -
                // 65535 + 65536) % 65536 = 2, counted as two expected and one received. A
                // duplicate (gap 0) or a jump of 3000 or more leaves the figures untouched but
                // still becomes the new reference.
                var gap = (sequence - _lastSequence + 65536) % 65536;
                if (gap > 0 && gap < 3000)
                {
                    _windowExpected += gap;
                    _windowReceived++;
                    var arrivalMs = (now.Ticks - _lastArrivalTicks) / 10000.0;
                    // Assumes an 8 kHz RTP clock, which is 8 units per millisecond. The int cast
                    // turns a backwards timestamp into a negative value rather than a huge one.
                    var rtpMs = (int)(timestamp - _lastRtpTimestamp) / 8.0;
                    // Smoothed by 1/16 per packet: packets arriving 25 ms apart that carry 160
                    // units (20 ms) differ by 5 ms, which moves a jitter of 0 to 0.3125 ms.
                    _jitterMs += (Math.Abs(arrivalMs - rtpMs) - _jitterMs) / 16.0;
                }
            }
            _lastSequence = sequence;
            _lastRtpTimestamp = timestamp;
            _lastArrivalTicks = now.Ticks;
            _lastPacketUtc = now;
            // Loss is recomputed every 3 s from the window: 150 expected and 147 received gives 2
            // %. That value then holds until the next window closes.
            if ((now - _windowStartUtc).TotalSeconds >= 3 && _windowExpected > 0)
            {
                _lossPercent = Math.Max(0, 100.0 * (_windowExpected - _windowReceived) / _windowExpected);
                _windowStartUtc = now;
                _windowExpected = 0;
                _windowReceived = 0;
            }
        }
    }

    public VoIPMediaSession Session { get; }

    public async Task HoldAsync()
    {
        // Statistics stop before the session goes on hold, so packets arriving in between are not
        // measured.
        lock (_statsLock) _statsPaused = true;
        await Session.PutOnHold().ConfigureAwait(false);
        await _endPoint.PauseAudioSink().ConfigureAwait(false);
    }

    public async Task ResumeAsync()
    {
        await Session.TakeOffHold().ConfigureAwait(false);
        await _endPoint.ResumeAudioSink().ConfigureAwait(false);
        try
        {
            // On redémarre la capture, puis on applique le muet choisi avant la pause.
            await _endPoint.PauseAudio().ConfigureAwait(false);
            // The 150 ms delay separates stopping capture from restarting it. Any failure in this
            // block is swallowed so that leaving hold still completes.
            await Task.Delay(150).ConfigureAwait(false);
            if (!_muted) await _endPoint.ResumeAudio().ConfigureAwait(false);
        }
        catch { }
        ResetCounters();
        lock (_statsLock)
        {
            _statsPaused = false;
            // Clearing the started flag makes the next packet open a fresh window, instead of
            // measuring the gap across the hold.
            _statsStarted = false;
        }
    }

    /// <summary>Émet des tonalités DTMF dans le flux audio lui-même (in-band).</summary>
    public async Task SendInbandDtmfAsync(char key)
    {
        if (!TryGetDtmfFrequencies(key, out var low, out var high)) return;
        const int tenthsMs = 1280; // 1280 échantillons à 8 kHz : 160 ms de tonalité
        const int gapMs = 480;     // puis 60 ms de silence
        var wav = new System.IO.MemoryStream();
        using (var writer = new System.IO.BinaryWriter(wav, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            for (int i = 0; i < tenthsMs; i++)
            {
                // Each sine is scaled by 0.35, so their sum peaks at 0.7 of full scale and never
                // overflows a short. The stream holds raw 16-bit samples with no WAV header.
                var sample = (Math.Sin(2 * Math.PI * low * i / 8000.0) +
                              Math.Sin(2 * Math.PI * high * i / 8000.0)) * 0.35;
                writer.Write((short)(sample * short.MaxValue));
            }
            for (int i = 0; i < gapMs; i++) writer.Write((short)0);
        }
        wav.Position = 0;
        // La lecture extras émet aussi sur le micro : on le coupe le temps du DTMF.
        await _endPoint.PauseAudio().ConfigureAwait(false);
        try
        {
            await Session.AudioExtrasSource.SendAudioFromStream(wav, AudioSamplingRatesEnum.Rate8KHz).ConfigureAwait(false);
        }
        finally
        {
            // Capture comes back only when not muted, and this holds even if sending failed.
            if (!_muted) await _endPoint.ResumeAudio().ConfigureAwait(false);
        }
    }

    private static bool TryGetDtmfFrequencies(char key, out double low, out double high)
    {
        // Grille DTMF standard : lignes 697/770/852/941 Hz, colonnes 1209/1336/1477/1633 Hz.
        var lows = new[] { 697.0, 770.0, 852.0, 941.0 };
        var highs = new[] { 1209.0, 1336.0, 1477.0, 1633.0 };
        // The key's position in the 4x4 grid picks the row (index / 4) and the column (index % 4):
        // '5' at position 5 gives 770 and 1336 Hz. Any other character returns false, and nothing
        // is sent.
        var index = "123A456B789C*0#D".IndexOf(key);
        if (index < 0) { low = high = 0; return false; }
        low = lows[index / 4];
        high = highs[index % 4];
        return true;
    }

    public async Task SetMutedAsync(bool muted)
    {
        // Stored first so that ResumeAsync and SendInbandDtmfAsync respect the choice when they
        // restart capture.
        _muted = muted;
        if (muted) await _endPoint.PauseAudio().ConfigureAwait(false);
        else await _endPoint.ResumeAudio().ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Session.Close("fin d'appel");
    }
}
