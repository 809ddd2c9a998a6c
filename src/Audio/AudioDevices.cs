/*
 * Lists the Windows WaveIn and WaveOut devices through winmm, sets a WaveOut device's volume, and
 * maps a saved device name back to a current index. Both lists start with a synthetic default
 * entry at index -1, followed by the devices whose capability query succeeds, each keyed by its
 * winmm position. ResolveIndex searches such a list and falls back to -1 when the name is missing
 * or no longer present.
 */
using System.Runtime.InteropServices;

namespace TelephoneSip.Audio;

/// <summary>Entrées et sorties audio Windows (WaveIn/WaveOut), avec l'index de périphérique adapté à SIPSorceryMedia.</summary>
public static class AudioDevices
{
    /// <summary>Index que SIPSorceryMedia interprète comme « périphérique par défaut de Windows ».</summary>
    public const int DefaultIndex = -1;
    public const string DefaultName = "Périphérique par défaut de Windows";

    [DllImport("winmm.dll")]
    private static extern uint waveInGetNumDevs();

    /// <summary>
    /// CharSet.Unicode makes the runtime bind the wide-character export, which matches the Unicode
    /// name string in the capability structs.
    /// </summary>
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern uint waveInGetDevCaps(nuint deviceId, ref WAVEINCAPS caps, uint size);

    [DllImport("winmm.dll")]
    private static extern uint waveOutGetNumDevs();

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern uint waveOutGetDevCaps(nuint deviceId, ref WAVEOUTCAPS caps, uint size);

    [DllImport("winmm.dll")]
    private static extern int waveOutSetVolume(nint deviceOrHandle, uint volume);

    /// <summary>Règle le volume de sortie Windows d'un périphérique, en pourcentage.</summary>
    public static void SetOutputVolume(int deviceIndex, int percent)
    {
        // Clamps to 0..100, then scales to 0..65535 with integer division: 50 % gives 3276750 /
        // 100 = 32767 (0x7FFF).
        var value = (uint)(Math.Max(0, Math.Min(100, percent)) * 65535 / 100);
        // The same level goes into both 16-bit halves, so both channels get it: 0x7FFF becomes
        // 0x7FFF7FFF. The device index is passed unchanged as the first argument.
        waveOutSetVolume(new IntPtr(deviceIndex), (value << 16) | value);
    }

    /// <summary>
    /// The layout is sequential and byte-packed to mirror the native structure, and the
    /// 32-character name field matches the native MAXPNAMELEN.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    private struct WAVEINCAPS
    {
        public ushort wMid, wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
        public uint dwFormats;
        public ushort wChannels, wReserved1;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    private struct WAVEOUTCAPS
    {
        public ushort wMid, wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
        public uint dwFormats;
        public ushort wChannels, wReserved1;
        public uint dwSupport;
    }

    public static List<AudioDevice> GetInputs()
    {
        var devices = new List<AudioDevice> { new(DefaultIndex, DefaultName) };
        var count = waveInGetNumDevs();
        for (uint i = 0; i < count; i++)
        {
            var caps = default(WAVEINCAPS);
            // A zero return means success. Devices whose query fails are skipped, so a position in
            // the list may differ from the index it holds.
            if (waveInGetDevCaps(i, ref caps, (uint)Marshal.SizeOf<WAVEINCAPS>()) == 0)
                devices.Add(new AudioDevice((int)i, caps.szPname ?? $"Entrée {i}"));
        }
        return devices;
    }

    public static List<AudioDevice> GetOutputs()
    {
        var devices = new List<AudioDevice> { new(DefaultIndex, DefaultName) };
        var count = waveOutGetNumDevs();
        for (uint i = 0; i < count; i++)
        {
            var caps = default(WAVEOUTCAPS);
            if (waveOutGetDevCaps(i, ref caps, (uint)Marshal.SizeOf<WAVEOUTCAPS>()) == 0)
                devices.Add(new AudioDevice((int)i, caps.szPname ?? $"Sortie {i}"));
        }
        return devices;
    }

    /// <summary>Retrouve l'index actuel d'un périphérique d'après son nom ; tombe par défaut sinon.</summary>
    public static int ResolveIndex(string? savedName, List<AudioDevice> devices)
    {
        if (string.IsNullOrEmpty(savedName)) return DefaultIndex;
        // Skips the -1 entry and compares names case-insensitively, returning the first match.
        // With two devices of the same name, the lower index wins. For example, a saved "headset"
        // matches "Headset".
        foreach (var device in devices)
            if (device.Index != DefaultIndex
                && string.Equals(device.Name, savedName, StringComparison.OrdinalIgnoreCase))
                return device.Index;
        return DefaultIndex;
    }
}
