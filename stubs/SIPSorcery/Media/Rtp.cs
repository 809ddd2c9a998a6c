// Stand-in for SIPSorcery (not served by any registry here): see README.md, "stubs/SIPSorcery".
namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum { audio }

public enum RtpSecureMediaOptionEnum { None, SdpCryptoNegotiation }

public sealed class RTPHeader
{
    public int PayloadType { get; internal set; }
    public ushort SequenceNumber { get; internal set; }
    public uint Timestamp { get; internal set; }
    public uint SyncSource { get; internal set; }
    public int MarkerBit { get; internal set; }
}

/// <summary>An RTP packet: the 12-byte fixed header (version 2, no CSRC, no extension) and the payload.</summary>
public sealed class RTPPacket
{
    public RTPHeader Header { get; } = new();
    public byte[] Payload { get; internal set; } = [];

    internal byte[] GetBytes()
    {
        var bytes = new byte[12 + Payload.Length];
        bytes[0] = 0x80;
        bytes[1] = (byte)((Header.MarkerBit << 7) | Header.PayloadType);
        bytes[2] = (byte)(Header.SequenceNumber >> 8);
        bytes[3] = (byte)Header.SequenceNumber;
        WriteUInt32(bytes, 4, Header.Timestamp);
        WriteUInt32(bytes, 8, Header.SyncSource);
        Payload.CopyTo(bytes, 12);
        return bytes;
    }

    internal static RTPPacket? Parse(byte[] bytes)
    {
        if (bytes.Length < 12 || bytes[0] >> 6 != 2)
        {
            return null;
        }
        // The first 12 bytes are read as a fixed header and everything after them becomes the
        // payload. Padding, CSRC count and extension bits are ignored, unlike SIPSorcery's
        // RTPHeader, which reads them.
        var packet = new RTPPacket { Payload = bytes[12..] };
        packet.Header.MarkerBit = bytes[1] >> 7;
        packet.Header.PayloadType = bytes[1] & 0x7F;
        packet.Header.SequenceNumber = (ushort)((bytes[2] << 8) | bytes[3]);
        packet.Header.Timestamp = ReadUInt32(bytes, 4);
        packet.Header.SyncSource = ReadUInt32(bytes, 8);
        return packet;
    }

    private static void WriteUInt32(byte[] bytes, int offset, uint value) =>
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(offset), value);

    private static uint ReadUInt32(byte[] bytes, int offset) =>
        System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset));
}
