namespace TelephoneSip.Audio;

/// <summary>Périphérique de capture ou de restitution Windows (waveIn/waveOut).</summary>
public sealed class AudioDevice
{
    public AudioDevice(int index, string name)
    {
        Index = index;
        Name = name;
    }

    public int Index { get; }
    public string Name { get; }

    /// <summary>
    /// Lists that display the device show its name.
    /// </summary>
    public override string ToString() => Name;
}
