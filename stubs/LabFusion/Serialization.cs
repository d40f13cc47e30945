/* Stand-in for LabFusion written for this project: message data serialisation. NetWriter appends
   each value as little-endian bytes, NetReader reads them back in the same order. */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace LabFusion.Network.Serialization;

/// <summary>
/// A data type's one Serialize method works both ways: given a NetWriter it appends each value's
/// little-endian bytes, and given a NetReader it overwrites each ref value from the buffer, so both
/// sides must visit the same fields in the same order.
/// </summary>
public interface INetSerializable
{
    int? GetSize();
    void Serialize(INetSerializer serializer);
}

public interface INetSerializer
{
    void SerializeValue(ref byte value);
    void SerializeValue(ref short value);
    void SerializeValue(ref int value);
    void SerializeValue(ref uint value);
    void SerializeValue(ref float value);
}

public class NetWriter : INetSerializer
{
    private readonly List<byte> bytes;

    public NetWriter(int capacity = 0) { bytes = new List<byte>(capacity); }

    public byte[] ToArray() => bytes.ToArray();

    private void Put(Span<byte> b) { foreach (var x in b) bytes.Add(x); }
    public void SerializeValue(ref byte value) => bytes.Add(value);
    public void SerializeValue(ref short value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteInt16LittleEndian(b, value); Put(b); }
    public void SerializeValue(ref int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); Put(b); }
    public void SerializeValue(ref uint value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, value); Put(b); }
    public void SerializeValue(ref float value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteSingleLittleEndian(b, value); Put(b); }
}

// Reads from data starting at offset; reading past the end throws.
public class NetReader : INetSerializer
{
    private readonly byte[] data;
    private int pos;

    public NetReader(byte[] data, int offset = 0) { this.data = data; pos = offset; }


    private ReadOnlySpan<byte> Take(int n)
    {
        if (pos + n > data.Length) throw new IndexOutOfRangeException("Message data is too short");
        var s = new ReadOnlySpan<byte>(data, pos, n);
        pos += n;
        return s;
    }
    public void SerializeValue(ref byte value) => value = Take(1)[0];
    public void SerializeValue(ref short value) => value = BinaryPrimitives.ReadInt16LittleEndian(Take(2));
    public void SerializeValue(ref int value) => value = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public void SerializeValue(ref uint value) => value = BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public void SerializeValue(ref float value) => value = BinaryPrimitives.ReadSingleLittleEndian(Take(4));
}
