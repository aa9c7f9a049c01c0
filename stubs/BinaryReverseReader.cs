// Stand-in for Endogine.Serialization.BinaryReverseReader of the outside PSD library:
// a BinaryReader for the big-endian numbers of the Photoshop file format.
using System;
using System.IO;

namespace Endogine.Serialization
{
    public class BinaryReverseReader : BinaryReader
    {
        public BinaryReverseReader(Stream stream) : base(stream)
        {
        }

        private byte[] ReadReversed(int count)
        {
            byte[] bytes = ReadBytes(count);
            if (bytes.Length < count)
            {
                throw new EndOfStreamException();
            }
            Array.Reverse(bytes);
            return bytes;
        }

        /// <summary>
        /// Only ReadInt16, ReadInt32 and ReadDouble swap bytes here, so ReadUInt16, ReadUInt32 and
        /// ReadInt64 stay little-endian, unlike the library's reader, which reverses those too.
        /// </summary>
        public override short ReadInt16()
        {
            return BitConverter.ToInt16(ReadReversed(2), 0);
        }

        public override int ReadInt32()
        {
            return BitConverter.ToInt32(ReadReversed(4), 0);
        }

        public override double ReadDouble()
        {
            return BitConverter.ToDouble(ReadReversed(8), 0);
        }

        public static unsafe void SwapBytes(byte* ptr, int length)
        {
            for (int i = 0; i < length / 2; i++)
            {
                byte b = ptr[i];
                ptr[i] = ptr[length - 1 - i];
                ptr[length - 1 - i] = b;
            }
        }
    }
}
