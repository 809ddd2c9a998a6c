using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace TelephoneSip.Audio;

/// <summary>
/// Teste les périphériques audio (capture du micro, émission d'une tonalité) en écartant SIP/RTP.
/// </summary>
public sealed class AudioTester : IDisposable
{
    private WindowsAudioEndPoint? _microphone;

    /// <summary>Niveau audio récent en 0..1, pour l'indicateur de test du micro.</summary>
    public event Action<double>? LevelChanged;

    public bool IsMicrophoneRunning => _microphone != null;

    /// <summary>Capture le micro et rapporte le niveau audio capté, sans rien émettre.</summary>
    public async Task StartMicrophoneAsync(int inputDeviceIndex)
    {
        await StopMicrophoneAsync().ConfigureAwait(false);
        // Output index -1 with capture on and rendering off: the second false disables the sink,
        // so only the microphone is opened.
        var endpoint = new WindowsAudioEndPoint(new SIPSorcery.Media.AudioEncoder(), -1, inputDeviceIndex, false, false);
        // Limiting to PCMU means samples arrive as µ-law bytes, which is what the level decoder
        // below expects.
        endpoint.RestrictFormats(format => format.Codec == AudioCodecsEnum.PCMU);
        var formats = endpoint.GetAudioSourceFormats();
        if (formats.Count == 0) throw new InvalidOperationException("Aucun format audio disponible pour ce micro.");
        endpoint.SetAudioSourceFormat(formats[0]);
        endpoint.OnAudioSourceEncodedSample += OnMicrophoneSample;
        _microphone = endpoint;
        // A capture that fails to start is closed, releasing the device and the handler.
        try { await endpoint.StartAudio().ConfigureAwait(false); }
        catch { await StopMicrophoneAsync().ConfigureAwait(false); throw; }
    }

    public async Task StopMicrophoneAsync()
    {
        // The field is cleared before awaiting the close, so a second stop call returns
        // immediately instead of closing twice.
        var endpoint = _microphone;
        _microphone = null;
        if (endpoint == null) return;
        endpoint.OnAudioSourceEncodedSample -= OnMicrophoneSample;
        try { await endpoint.CloseAudio().ConfigureAwait(false); } catch { }
        // Reset the meter to zero so the indicator does not freeze on the last level.
        LevelChanged?.Invoke(0);
    }

    private void OnMicrophoneSample(uint durationRtpUnits, byte[] sample)
    {
        // Le micro capture en µ-law : le niveau se mesure après décodage PCM.
        var peak = 0;
        foreach (var value in sample)
        {
            var amplitude = Math.Abs(MuLawDecode(value));
            if (amplitude > peak) peak = amplitude;
        }
        // A peak of 20000 or above shows as full scale; e.g. a peak of 10000 gives 0.5.
        var level = Math.Min(1.0, peak / 20000.0);
        LevelChanged?.Invoke(level);
    }

    /// <summary>Joue brièvement une tonalité de test sur le périphérique de sortie choisi.</summary>
    public async Task PlayTestToneAsync(int outputDeviceIndex)
    {
        var endpoint = new WindowsAudioEndPoint(new SIPSorcery.Media.AudioEncoder(), outputDeviceIndex);
        endpoint.RestrictFormats(format => format.Codec == AudioCodecsEnum.PCMU);
        var formats = endpoint.GetAudioSinkFormats();
        if (formats.Count == 0) throw new InvalidOperationException("Aucun format audio disponible pour cette sortie.");
        endpoint.SetAudioSinkFormat(formats[0]);
        await endpoint.StartAudioSink().ConfigureAwait(false);
        try
        {
            // On alimente le rendu en paquets le temps de la tonalité, puis on coupe.
            var remote = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0);
            uint sequence = 0, timestamp = 0;
            long sampleIndex = 0;
            // 25 frames of 20 ms is 0.5 s at 440 Hz, then 0.1 s of silence, then 0.5 s at 660 Hz.
            var segments = new[] { (Frequency: 440.0, Frames: 25), (Frequency: 0.0, Frames: 5), (Frequency: 660.0, Frames: 25) };
            foreach (var (frequency, frames) in segments)
            {
                for (int frame = 0; frame < frames; frame++)
                {
                    // 160 samples at 8 kHz make one 20 ms frame, matching the 20 ms delay and the
                    // timestamp step of 160.
                    var payload = new byte[160];
                    for (int i = 0; i < 160; i++)
                    {
                        // The sample counter keeps running across segments so the phase stays
                        // continuous; 0.35 leaves headroom below clipping.
                        var sample = frequency <= 0 ? 0 : Math.Sin(2 * Math.PI * frequency * (sampleIndex++) / 8000.0) * 0.35;
                        payload[i] = MuLawEncode((short)(sample * short.MaxValue));
                    }
                    endpoint.GotAudioRtp(remote, 0, sequence++, timestamp, 0, false, payload);
                    timestamp += 160;
                    await Task.Delay(20).ConfigureAwait(false);
                }
            }
            await Task.Delay(300).ConfigureAwait(false); // laisse le tampon de l'OS restituer la fin du signal
        }
        finally
        {
            try { await endpoint.CloseAudioSink().ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>
    /// The stop is started without awaiting it, so disposal may return before the microphone is
    /// closed.
    /// </summary>
    public void Dispose() => _ = StopMicrophoneAsync();

    // G.711 µ-law (codage usuel de la téléphonie), décodage/encodage minimal pour les tests.
    private static short MuLawDecode(byte muLaw)
    {
        // µ-law bytes are stored inverted; 0x84 is the standard bias of 132 added at encode time
        // and removed here.
        var value = ~muLaw;
        var sign = value & 0x80;
        var exponent = (value >> 4) & 0x07;
        var mantissa = ((value & 0x0F) << 3) + 0x84;
        var sample = (mantissa << exponent) - 0x84;
        return (short)(sign != 0 ? -sample : sample);
    }

    private static byte MuLawEncode(short pcm)
    {
        int sample = pcm;
        int sign = 0;
        if (sample < 0)
        {
            sample = -sample;
            sign = 0x80;
        }
        // Clamping to 32635 keeps the value plus the 132 bias within 15 bits, so the exponent
        // search never overflows.
        if (sample > 32635) sample = 32635;
        sample += 0x84;
        var exponent = 7;
        // Finds the highest set bit among bits 14..7 to choose the segment exponent (0..7).
        for (int mask = 0x4000; (sample & mask) == 0 && exponent > 0; exponent--, mask >>= 1) { }
        var mantissa = (sample >> (exponent + 3)) & 0x0F;
        return (byte)~(sign | (exponent << 4) | mantissa);
    }
}
