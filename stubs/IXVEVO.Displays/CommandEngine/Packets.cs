// Replaces the packet classes and serialization of the maker's IXVEVO.Displays library.
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using IXVEVO.Displays.CommandEngine.ParserModel;
using IXVEVO.Displays.Common;

namespace IXVEVO.Displays.CommandEngine.PacketParser
{
    /// <summary>The payload of every packet but the monitor list and a firmware package.</summary>
    [Serializable]
    public class PacketParserEngine
    {
        public InitializePacket InitializePacket { get; set; }
        public CommandPacket CommandPacket { get; set; }
        public VcpCommandPacket VcpCommandPacket { get; set; }
        public TheftDeterrent TheftDeterrent { get; set; }
        public DataResult DataResult { get; set; }
        public AckResponse AckResponse { get; set; }
        public MessagePacket MessagePacket { get; set; }
    }

    /// <summary>
    /// Precedes each payload: PacketId, CommandType, Version and DataLength as four little-endian
    /// 32-bit fields.
    /// </summary>
    public class HeaderPacket
    {
        public const int Size = 16;

        public int PacketId { get; set; }
        public CommandType CommandType { get; set; }
        public int Version { get; set; }
        public uint DataLength { get; set; }

        public byte[] GetBytes()
        {
            var bytes = new byte[Size];
            BitConverter.GetBytes(PacketId).CopyTo(bytes, 0);
            BitConverter.GetBytes((int)CommandType).CopyTo(bytes, 4);
            BitConverter.GetBytes(Version).CopyTo(bytes, 8);
            BitConverter.GetBytes(DataLength).CopyTo(bytes, 12);
            return bytes;
        }

        /// <summary>Reads a header from the start of a received message.</summary>
        public static HeaderPacket FromBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length < Size)
            {
                throw new ArgumentException("A header needs " + Size + " bytes.");
            }

            return new HeaderPacket
            {
                PacketId = BitConverter.ToInt32(bytes, 0),
                CommandType = (CommandType)BitConverter.ToInt32(bytes, 4),
                Version = BitConverter.ToInt32(bytes, 8),
                DataLength = BitConverter.ToUInt32(bytes, 12)
            };
        }
    }
}

namespace IXVEVO.Displays.CommandEngine.Util
{
    public static class SerializationExtensions
    {
        public static MemoryStream SerializeToStream(this object value)
        {
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, value);
            return stream;
        }

        public static object DeserializeFromStream(this byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
