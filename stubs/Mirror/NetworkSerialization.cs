// Stand-in for the Mirror networking library's serialization (NetworkWriter, NetworkReader,
// Writer<T>/Reader<T>, NetworkMessage): a small working replacement written from its callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Mirror
{
    /// <summary>Marks a struct that can be sent as a network message.</summary>
    public interface NetworkMessage
    {
    }

    /// <summary>The serializer for T; assigned by whoever sends or receives T.</summary>
    public static class Writer<T>
    {
        public static Action<NetworkWriter, T> write;
    }

    /// <summary>The deserializer for T; assigned by whoever sends or receives T.</summary>
    public static class Reader<T>
    {
        public static Func<NetworkReader, T> read;
    }

    public class NetworkWriter
    {
        private readonly List<byte> _buffer = new List<byte>();

        public void WriteByte(byte value) => _buffer.Add(value);

        public byte[] ToArray() => _buffer.ToArray();
    }

    public class NetworkReader
    {
        private readonly byte[] _buffer;

        public NetworkReader(byte[] bytes) => _buffer = bytes ?? throw new ArgumentNullException(nameof(bytes));

        public int Position { get; private set; }

        public int Remaining => _buffer.Length - Position;

        public byte ReadByte()
        {
            if (Position >= _buffer.Length)
            {
                throw new EndOfStreamException($"ReadByte past the end: position {Position}, length {_buffer.Length}.");
            }
            return _buffer[Position++];
        }
    }

    public static class NetworkWriterExtensions
    {
        /// <summary>Four bytes, little-endian.</summary>
        public static void WriteUInt(this NetworkWriter writer, uint value)
        {
            for (int i = 0; i < 4; i++)
            {
                writer.WriteByte((byte)(value >> (8 * i)));
            }
        }

        internal static void WriteUShort(this NetworkWriter writer, ushort value)
        {
            writer.WriteByte((byte)value);
            writer.WriteByte((byte)(value >> 8));
        }
    }

    public static class NetworkReaderExtensions
    {
        /// <summary>Four bytes, little-endian.</summary>
        public static uint ReadUInt(this NetworkReader reader)
        {
            if (reader.Remaining < 4)
            {
                throw new EndOfStreamException($"ReadUInt needs 4 bytes, {reader.Remaining} left.");
            }
            uint value = 0;
            for (int i = 0; i < 4; i++)
            {
                value |= (uint)reader.ReadByte() << (8 * i);
            }
            return value;
        }

        internal static ushort ReadUShort(this NetworkReader reader)
        {
            if (reader.Remaining < 2)
            {
                throw new EndOfStreamException($"ReadUShort needs 2 bytes, {reader.Remaining} left.");
            }
            return (ushort)(reader.ReadByte() | reader.ReadByte() << 8);
        }
    }

    /// <summary>
    /// A message type's id on the wire: FNV-1a (32 bit) of the type's full name, folded to 16 bits,
    /// so it is the same on every peer and every run.
    /// </summary>
    internal static class MessageId<T>
    {
        internal static readonly ushort Value = Compute(typeof(T).FullName);

        private static ushort Compute(string name)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                hash = (hash ^ b) * 16777619;
            }
            return (ushort)((hash >> 16) ^ (hash & 0xFFFF));
        }
    }
}
