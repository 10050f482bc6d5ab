using System;
using System.Text;

namespace Norritec.Shared.Network
{
    public enum ByteOrder
    {
        LittleEndian
    }

    /// <summary>
    /// A growing byte buffer for network messages. Values are written one after the other with no type tags;
    /// a string is an Int32 byte count (-1 for null) followed by its characters.
    /// </summary>
    public class DataBuffer
    {
        public enum StringEncoding
        {
            UNICODE
        }

        private byte[] data;
        private int position;   // next byte to read or write
        private int length;     // end of the written data

        public DataBuffer(int capacity)
        {
            data = new byte[Math.Max(capacity, 16)];
        }

        /// <summary>
        /// A received message, positioned at its first byte.
        /// </summary>
        public DataBuffer(byte[] bytes)
        {
            data = bytes;
            length = bytes.Length;
        }

        /// <summary>
        /// The bytes not yet decoded: from the position to the end of the data.
        /// </summary>
        public int Length { get { return length - position; } }
        public int EndPosition { get { return length; } }

        /// <summary>
        /// The written bytes.
        /// </summary>
        public byte[] ToArray()
        {
            byte[] bytes = new byte[length];
            Array.Copy(data, bytes, length);
            return bytes;
        }

        public void Rewind()
        {
            position = 0;
        }

        /// <summary>
        /// Writes the values in order: short, int, uint, ulong, float, string, byte[] (Int32 length + bytes).
        /// </summary>
        public static DataBuffer CreateBuffer(int capacity, params object[] values)
        {
            DataBuffer buffer = new DataBuffer(capacity);
            foreach (object value in values)
            {
                switch (value)
                {
                    case short v: buffer.EncodeInt16(v); break;
                    case int v: buffer.EncodeInt32(v); break;
                    case uint v: buffer.EncodeUInt32(v); break;
                    case ulong v: buffer.EncodeUInt64(v); break;
                    case float v: buffer.EncodeFloat(v); break;
                    case string v: buffer.EncodeString(v); break;
                    case byte[] v: buffer.EncodeInt32(v.Length); buffer.SetBytes(v); break;
                    default: throw new ArgumentException("DataBuffer.CreateBuffer: type not supported: " + value?.GetType());
                }
            }
            return buffer;
        }

        private int Reserve(int size)
        {
            if (position + size > data.Length)
            {
                Array.Resize(ref data, Math.Max(data.Length * 2, position + size));
            }
            int start = position;
            position += size;
            length = Math.Max(length, position);
            return start;
        }

        private void Put(ulong bits, int size)
        {
            int start = Reserve(size);
            for (int i = 0; i < size; i++)
            {
                data[start + i] = (byte)(bits >> (8 * i));
            }
        }

        private ulong Get(int size)
        {
            if (position + size > length)
            {
                throw new InvalidOperationException("DataBuffer: read past the end of the message.");
            }
            ulong bits = 0;
            for (int i = 0; i < size; i++)
            {
                bits |= (ulong)data[position + i] << (8 * i);
            }
            position += size;
            return bits;
        }

        public void EncodeUInt8(byte v, ByteOrder order = ByteOrder.LittleEndian) { Put(v, 1); }
        public void EncodeBool(bool v, ByteOrder order = ByteOrder.LittleEndian) { Put(v ? 1UL : 0UL, 1); }
        public void EncodeInt16(short v, ByteOrder order = ByteOrder.LittleEndian) { Put((ushort)v, 2); }
        public void EncodeInt32(int v, ByteOrder order = ByteOrder.LittleEndian) { Put((uint)v, 4); }
        public void EncodeUInt32(uint v, ByteOrder order = ByteOrder.LittleEndian) { Put(v, 4); }
        public void EncodeUInt64(ulong v, ByteOrder order = ByteOrder.LittleEndian) { Put(v, 8); }
        public void EncodeFloat(float v, ByteOrder order = ByteOrder.LittleEndian) { Put(BitConverter.SingleToUInt32Bits(v), 4); }

        public byte DecodeUInt8(ByteOrder order = ByteOrder.LittleEndian) { return (byte)Get(1); }
        public short DecodeInt16(ByteOrder order = ByteOrder.LittleEndian) { return (short)Get(2); }
        public int DecodeInt32(ByteOrder order = ByteOrder.LittleEndian) { return (int)Get(4); }
        public uint DecodeUInt32(ByteOrder order = ByteOrder.LittleEndian) { return (uint)Get(4); }
        public ulong DecodeUInt64(ByteOrder order = ByteOrder.LittleEndian) { return Get(8); }
        public float DecodeFloat(ByteOrder order = ByteOrder.LittleEndian) { return BitConverter.UInt32BitsToSingle((uint)Get(4)); }

        /// <summary>
        /// Writes a string, with its Int32 byte count first when withLength is set (-1 for null).
        /// </summary>
        public void EncodeString(string s, bool withLength = true, StringEncoding encoding = StringEncoding.UNICODE, ByteOrder order = ByteOrder.LittleEndian)
        {
            byte[] bytes = s == null ? null : Encoding.Unicode.GetBytes(s);
            if (withLength)
            {
                EncodeInt32(bytes == null ? -1 : bytes.Length, order);
            }
            if (bytes != null)
            {
                SetBytes(bytes);
            }
        }

        /// <summary>
        /// Reads a string written with its length; null if it was written as null.
        /// </summary>
        public string DecodeString(StringEncoding encoding = StringEncoding.UNICODE, ByteOrder order = ByteOrder.LittleEndian)
        {
            int count = DecodeInt32(order);
            return count < 0 ? null : Encoding.Unicode.GetString(GetBytes(count));
        }

        /// <summary>
        /// Writes the bytes as they are, with no length.
        /// </summary>
        public void SetBytes(byte[] bytes)
        {
            int start = Reserve(bytes.Length);
            Array.Copy(bytes, 0, data, start, bytes.Length);
        }

        public byte[] GetBytes(int count)
        {
            if (count < 0 || position + count > length)
            {
                throw new InvalidOperationException("DataBuffer: read past the end of the message.");
            }
            byte[] bytes = new byte[count];
            Array.Copy(data, position, bytes, 0, count);
            position += count;
            return bytes;
        }
    }
}
