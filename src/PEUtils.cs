using System;
using System.Collections.Generic;

namespace RhinoXDebugger
{
    /// <summary>
    /// Little-endian writes into a byte buffer, each returning the offset just after what it wrote, and the matching
    /// reads from received bytes.
    /// </summary>
    public static class PEUtils
    {
        public static int WriteInt(int value, byte[] buffer, int offset)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
            return offset + 4;
        }

        public static int WriteShort(short value, byte[] buffer, int offset)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            return offset + 2;
        }

        /// <summary>
        /// Writes the length as a 4-byte int, then the bytes.
        /// </summary>
        public static int WriteBytes(byte[] source, int sourceOffset, int length, byte[] buffer, int offset)
        {
            offset = WriteInt(length, buffer, offset);
            Array.Copy(source, sourceOffset, buffer, offset, length);
            return offset + length;
        }

        public static int ReadInt(IReadOnlyList<byte> buffer, int offset)
        {
            return buffer[offset] | buffer[offset + 1] << 8 | buffer[offset + 2] << 16 | buffer[offset + 3] << 24;
        }

        public static short ReadShort(IReadOnlyList<byte> buffer, int offset)
        {
            return (short)(buffer[offset] | buffer[offset + 1] << 8);
        }

        /// <summary>
        /// Reads the 4-byte length that WriteBytes put first, then that many bytes.
        /// </summary>
        public static byte[] ReadByteArray(IReadOnlyList<byte> buffer, int offset)
        {
            var bytes = new byte[ReadInt(buffer, offset)];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = buffer[offset + 4 + i];
            }
            return bytes;
        }
    }
}
