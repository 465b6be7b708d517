using System;
using System.Buffers.Binary;
using System.Text;
using UnityEngine;

namespace RhinoXDebugger.UnityNetworking
{
    // Base of every network message. A subclass marked [Message(code)] writes its fields in
    // OnSerialize and reads them back in the same order in OnDeserialize. Values are little-endian.
    public abstract class TiNetMessage
    {
        byte[] buffer = new byte[64];
        int length;   // end of the written (or received) bytes
        int position; // read position

        public abstract void OnSerialize();
        public abstract void OnDeserialize();

        // Clears the buffer, then the subclass's fields through OnReset.
        internal virtual void Reset()
        {
            length = position = 0;
            OnReset();
        }

        protected virtual void OnReset()
        {
        }

        // The wire form: the short message code, then the fields.
        internal byte[] Serialize(short code)
        {
            length = position = 0;
            BinaryPrimitives.WriteInt16LittleEndian(Grow(2), code);
            OnSerialize();
            return buffer.AsSpan(0, length).ToArray();
        }

        // Reads the fields from data[offset..offset+count), which follows the code.
        internal void Deserialize(byte[] data, int offset, int count)
        {
            buffer = data;
            position = offset;
            length = offset + count;
            OnDeserialize();
        }

        Span<byte> Grow(int n)
        {
            if (length + n > buffer.Length)
                Array.Resize(ref buffer, Math.Max(buffer.Length * 2, length + n));
            var span = buffer.AsSpan(length, n);
            length += n;
            return span;
        }

        ReadOnlySpan<byte> Take(int n)
        {
            if (position + n > length)
                throw new FormatException("TiNetMessage: read past the end of " + GetType().Name);
            var span = new ReadOnlySpan<byte>(buffer, position, n);
            position += n;
            return span;
        }

        protected void WriteInt(int value) { BinaryPrimitives.WriteInt32LittleEndian(Grow(4), value); }
        protected int ReadInt() { return BinaryPrimitives.ReadInt32LittleEndian(Take(4)); }

        protected void WriteUShort(ushort value) { BinaryPrimitives.WriteUInt16LittleEndian(Grow(2), value); }
        protected ushort ReadUShort() { return BinaryPrimitives.ReadUInt16LittleEndian(Take(2)); }

        protected void WriteByte(byte value) { Grow(1)[0] = value; }
        protected byte ReadByte() { return Take(1)[0]; }

        protected void WriteBool(bool value) { WriteByte(value ? (byte)1 : (byte)0); }
        protected bool ReadBool() { return ReadByte() != 0; }

        void WriteFloat(float value) { BinaryPrimitives.WriteSingleLittleEndian(Grow(4), value); }
        float ReadFloat() { return BinaryPrimitives.ReadSingleLittleEndian(Take(4)); }

        // A 4-byte length (-1 for null), then the bytes.
        protected void WriteBytes(byte[] value)
        {
            WriteInt(value == null ? -1 : value.Length);
            if (value != null)
                value.CopyTo(Grow(value.Length));
        }

        protected byte[] ReadBytes()
        {
            var count = ReadInt();
            return count < 0 ? null : Take(count).ToArray();
        }

        // UTF-8, framed as WriteBytes (null stays null).
        protected void WriteString(string value) { WriteBytes(value == null ? null : Encoding.UTF8.GetBytes(value)); }

        protected string ReadString()
        {
            var bytes = ReadBytes();
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        protected void WriteVector3(Vector3 v) { WriteFloat(v.x); WriteFloat(v.y); WriteFloat(v.z); }
        protected Vector3 ReadVector3() { return new Vector3(ReadFloat(), ReadFloat(), ReadFloat()); }

        protected void WriteQuaternion(Quaternion q) { WriteFloat(q.x); WriteFloat(q.y); WriteFloat(q.z); WriteFloat(q.w); }
        protected Quaternion ReadQuaternion() { return new Quaternion(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat()); }
    }
}
