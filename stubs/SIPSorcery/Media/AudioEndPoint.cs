// Stand-in for SIPSorceryMedia.Abstractions and SIPSorceryMedia.Windows (not served by any registry
// here): see README.md, "stubs/SIPSorcery". The sound card is a device: this end point captures
// silence and drops what it is given to play.
namespace SIPSorceryMedia.Abstractions
{
    public enum AudioCodecsEnum { PCMU, PCMA }

    public enum AudioSamplingRatesEnum { Rate8KHz = 8000 }

    public sealed record AudioFormat(AudioCodecsEnum Codec, int ClockRate = 8000);

    /// <summary>The audio source and sink a media session sends from and plays to.</summary>
    public sealed class MediaEndPoints
    {
        internal SIPSorceryMedia.Windows.WindowsAudioEndPoint? Audio { get; init; }
    }
}

namespace SIPSorceryMedia.Windows
{
    using SIPSorceryMedia.Abstractions;

    public sealed class WindowsAudioEndPoint
    {
        private const int FrameSamples = 160;
        private List<AudioFormat> _formats = [new(AudioCodecsEnum.PCMU), new(AudioCodecsEnum.PCMA)];
        private AudioFormat? _sourceFormat;
        private Timer? _capture;
        private bool _paused;

        public WindowsAudioEndPoint(SIPSorcery.Media.AudioEncoder audioEncoder, int audioOutDeviceIndex = -1,
            int audioInDeviceIndex = -1, bool disableSource = false, bool disableSink = false)
        {
        }

        /// <summary>A 20 ms frame from the microphone: its duration in RTP units and its encoded bytes.</summary>
        public event Action<uint, byte[]>? OnAudioSourceEncodedSample;

        public void RestrictFormats(Func<AudioFormat, bool> filter) => _formats = _formats.Where(filter).ToList();

        public List<AudioFormat> GetAudioSourceFormats() => [.. _formats];

        public List<AudioFormat> GetAudioSinkFormats() => [.. _formats];

        public void SetAudioSourceFormat(AudioFormat audioFormat) => _sourceFormat = audioFormat;

        public void SetAudioSinkFormat(AudioFormat audioFormat)
        {
        }

        internal AudioCodecsEnum SourceCodec => (_sourceFormat ?? _formats.FirstOrDefault())?.Codec ?? AudioCodecsEnum.PCMU;

        public MediaEndPoints ToMediaEndPoints() => new() { Audio = this };

        /// <summary>Starts the capture: a silent frame every 20 ms while not paused.</summary>
        public Task StartAudio()
        {
            _capture ??= new Timer(_ => Capture(), null, 20, 20);
            return Task.CompletedTask;
        }

        public Task PauseAudio()
        {
            _paused = true;
            return Task.CompletedTask;
        }

        public Task ResumeAudio()
        {
            _paused = false;
            return Task.CompletedTask;
        }

        public Task CloseAudio()
        {
            _capture?.Dispose();
            _capture = null;
            return Task.CompletedTask;
        }

        public Task StartAudioSink() => Task.CompletedTask;

        public Task PauseAudioSink() => Task.CompletedTask;

        public Task ResumeAudioSink() => Task.CompletedTask;

        public Task CloseAudioSink() => Task.CompletedTask;

        /// <summary>Received audio to play: dropped, there is no sound card.</summary>
        public void GotAudioRtp(System.Net.IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp,
            int payloadID, bool marker, byte[] payload)
        {
        }

        private void Capture()
        {
            if (_paused)
            {
                return;
            }
            // Silence is 0xFF in µ-law and 0xD5 in A-law.
            var frame = new byte[FrameSamples];
            Array.Fill(frame, SourceCodec == AudioCodecsEnum.PCMU ? (byte)0xFF : (byte)0xD5);
            OnAudioSourceEncodedSample?.Invoke(FrameSamples, frame);
        }
    }
}
