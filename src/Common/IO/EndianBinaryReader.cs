using System;
using System.Buffers.Binary;
using System.IO;

namespace AllalorTools.IO
{
    /// <summary>
    /// A BinaryReader for big-endian data, the order of the .iwa and atlas writers:
    /// numbers are read most significant byte first, strings are a ushort length and the characters.
    /// </summary>
    public class EndianBinaryReader : BinaryReader
    {
        public EndianBinaryReader(Stream aStream)
            : base(aStream)
        {
        }

        public override ushort ReadUInt16()
        {
            return BinaryPrimitives.ReadUInt16BigEndian(ReadBytes(2));
        }

        public override short ReadInt16()
        {
            return BinaryPrimitives.ReadInt16BigEndian(ReadBytes(2));
        }

        public override uint ReadUInt32()
        {
            return BinaryPrimitives.ReadUInt32BigEndian(ReadBytes(4));
        }

        public override float ReadSingle()
        {
            return BinaryPrimitives.ReadSingleBigEndian(ReadBytes(4));
        }

        public override string ReadString()
        {
            return new string(ReadChars(ReadUInt16()));
        }
    }
}
