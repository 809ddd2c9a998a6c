/*
 * Prepares two in-memory WAV streams at construction and plays them through SoundPlayer. The ring
 * stream is the embedded ringtone if the assembly carries one, otherwise a generated 440 Hz ring;
 * the beep is always generated as a double beep. The ringing flag keeps StartRinging and Stop
 * idempotent, and playback errors are swallowed so sound problems never reach the caller.
 */
using System.IO;
using System.Media;

namespace TelephoneSip.Audio;

/// <summary>Sonnerie embarquée si présente, sinon générée en mémoire ; bip généré en mémoire.</summary>
public sealed class Ringtone : IDisposable
{
    private const int SampleRate = 22050;
    private readonly MemoryStream _ringStream;
    private readonly MemoryStream _beepStream;
    private readonly SoundPlayer _ringPlayer;
    private readonly SoundPlayer _beepPlayer;
    private bool _ringing;

    private const string RingtoneResource = "AlloDesk.sonnerie.wav";

    public Ringtone()
    {
        // The fallback cycle is 1.5 s of 440 Hz at amplitude 0.6 followed by 2.5 s of silence, so
        // looping rings every 4 s. The beep is two 0.2 s tones, 0.15 s apart.
        _ringStream = LoadEmbeddedRingtone() ?? BuildWave(new[] { (440.0, 1.5, 0.6), (0.0, 2.5, 0.0) });
        _beepStream = BuildWave(new[] { (440.0, 0.2, 0.18), (0.0, 0.15, 0.0), (440.0, 0.2, 0.18) });
        _ringPlayer = new SoundPlayer(_ringStream);
        _beepPlayer = new SoundPlayer(_beepStream);
    }

    private static MemoryStream? LoadEmbeddedRingtone()
    {
        try
        {
            using var resource = typeof(Ringtone).Assembly.GetManifestResourceStream(RingtoneResource);
            if (resource == null) return null;
            // The resource is copied so its stream can be disposed here, while the rewindable copy
            // lives as long as the player.
            var copy = new MemoryStream();
            resource.CopyTo(copy);
            copy.Position = 0;
            return copy;
        }
        catch { return null; }
    }

    public void StartRinging()
    {
        // A second call while ringing does nothing, so the loop is not restarted from the
        // beginning.
        if (_ringing) return;
        _ringing = true;
        try
        {
            // Rewound so the player reads the WAV from its header each time.
            _ringStream.Position = 0;
            _ringPlayer.PlayLooping();
        }
        catch { }
    }

    public void Beep()
    {
        try
        {
            _beepStream.Position = 0;
            _beepPlayer.Play();
        }
        catch { }
    }

    public void Stop()
    {
        if (!_ringing) return;
        _ringing = false;
        try { _ringPlayer.Stop(); } catch { }
    }

    /// <summary>Construit un WAV 16 bits à partir de segments (fréquence Hz, durée s, amplitude 0..1).</summary>
    private static MemoryStream BuildWave((double Frequency, double Duration, double Amplitude)[] segments)
    {
        var pcm = new MemoryStream();
        using (var writer = new BinaryWriter(pcm, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            foreach (var (frequency, duration, amplitude) in segments)
            {
                var count = (int)(SampleRate * duration);
                // 220 samples is about 10 ms at 22050 Hz. A 0.2 s segment has 4410 samples, so its
                // first and last 220 samples ramp linearly.
                var fade = Math.Min(count / 2, 220); // courtes montée/descente anti-clic
                for (int i = 0; i < count; i++)
                {
                    double envelope = 1.0;
                    if (fade > 0 && i < fade) envelope = i / (double)fade;
                    else if (fade > 0 && i > count - fade) envelope = (count - i) / (double)fade;
                    var sample = frequency <= 0 ? 0.0
                        : Math.Sin(2 * Math.PI * frequency * i / SampleRate) * amplitude * envelope;
                    writer.Write((short)(sample * short.MaxValue));
                }
            }
        }
        var data = pcm.ToArray();

        var wav = new MemoryStream();
        using (var writer = new BinaryWriter(wav, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after this field: 36 header bytes plus the data, for
            // 44 header bytes in total.
            writer.Write(36 + data.Length);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            writer.Write((short)1); // PCM
            writer.Write((short)1); // mono
            writer.Write(SampleRate);
            writer.Write(SampleRate * 2); // débit en octets/s
            writer.Write((short)2); // octets par trame
            writer.Write((short)16); // bits par échantillon
            writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            writer.Write(data.Length);
            writer.Write(data);
        }
        wav.Position = 0;
        return wav;
    }

    public void Dispose()
    {
        // Stops the looping ring before the players and their streams are released.
        Stop();
        _ringPlayer.Dispose();
        _beepPlayer.Dispose();
        _ringStream.Dispose();
        _beepStream.Dispose();
    }
}
