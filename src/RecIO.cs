/*
 * Provides a matched writer and reader for the record format. The writer appends to a growable
 * buffer, and the reader walks a byte array with bounds checks. Fixed-size numbers are
 * little-endian, small integers and lengths are zigzag VarInts, and strings and byte arrays carry
 * a length prefix. The stream has no type tags or field markers, so the reader must call the Read
 * methods in exactly the order the writer called the matching Write methods.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using UnityEngine;

namespace PeakRecord
{
    /// <summary>
    /// 记录格式的写入器: 小端定长整数/浮点, VarInt 为 zigzag 编码(负数也能往返),
    /// 字符串 = VarInt 字节数 + UTF-8, 字节串 = VarInt 长度 + 内容(null 写 -1)。
    /// </summary>
    public sealed class RecWriter : IDisposable
    {
        /// <summary>
        /// The buffer can be larger than the data; only the first _length bytes are content, which
        /// is why ToArray copies exactly _length bytes.
        /// </summary>
        private byte[] _buffer;
        private int _length;

        public RecWriter(int capacity)
        {
            // The minimum of 16 means the doubling in Take starts from a nonzero size, even when
            // capacity is zero or negative.
            _buffer = new byte[Math.Max(16, capacity)];
        }

        public byte[] ToArray()
        {
            var result = new byte[_length];
            Buffer.BlockCopy(_buffer, 0, result, 0, _length);
            return result;
        }

        public void Dispose()
        {
            // After Dispose, writing still works: Take grows the empty buffer to exactly the size
            // requested.
            _buffer = Array.Empty<byte>();
            _length = 0;
        }

        /// <summary>
        /// Reserves count bytes at the end and returns a span over them for the caller to fill.
        /// When the buffer is full it grows to the larger of double its size and the exact need.
        /// Example: a 16-byte buffer holding 14 bytes that is asked for 8 more grows to max(32, 22)
        /// = 32.
        /// </summary>
        private Span<byte> Take(int count)
        {
            if (_length + count > _buffer.Length)
            {
                var grown = new byte[Math.Max(_buffer.Length * 2, _length + count)];
                Buffer.BlockCopy(_buffer, 0, grown, 0, _length);
                _buffer = grown;
            }
            var span = new Span<byte>(_buffer, _length, count);
            _length += count;
            return span;
        }

        public void WriteByte(byte value) { Take(1)[0] = value; }
        public void WriteSByte(sbyte value) { Take(1)[0] = (byte)value; }
        public void WriteBool(bool value) { Take(1)[0] = value ? (byte)1 : (byte)0; }
        public void WriteShort(short value) { BinaryPrimitives.WriteInt16LittleEndian(Take(2), value); }
        public void WriteUShort(ushort value) { BinaryPrimitives.WriteUInt16LittleEndian(Take(2), value); }
        public void WriteInt(int value) { BinaryPrimitives.WriteInt32LittleEndian(Take(4), value); }
        public void WriteUInt(uint value) { BinaryPrimitives.WriteUInt32LittleEndian(Take(4), value); }
        public void WriteLong(long value) { BinaryPrimitives.WriteInt64LittleEndian(Take(8), value); }
        public void WriteFloat(float value) { WriteInt(BitConverter.SingleToInt32Bits(value)); }
        public void WriteHalf(float value) { WriteUShort(HalfUtil.Encode(value)); }

        public void WriteVarInt(int value)
        {
            // Zigzag maps 0, -1, 1, -2, 2 to 0, 1, 2, 3, 4, so small negatives stay short. The
            // loop then emits 7 bits per byte, low bits first, and sets the high bit while more
            // bytes follow. Example: 300 zigzags to 600, which is written as 0xD8 0x04.
            uint v = (uint)((value << 1) ^ (value >> 31));
            while (v >= 0x80)
            {
                WriteByte((byte)(v | 0x80));
                v >>= 7;
            }
            WriteByte((byte)v);
        }

        public void WriteString(string value)
        {
            // Null and empty both write length 0, so a null string reads back as an empty string.
            var bytes = string.IsNullOrEmpty(value) ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(value);
            WriteVarInt(bytes.Length);
            bytes.CopyTo(Take(bytes.Length));
        }

        public void WriteBytes(byte[] value)
        {
            if (value == null)
            {
                // A length of -1 marks null, so ReadBytes can tell null apart from an empty array,
                // which writes 0.
                WriteVarInt(-1);
                return;
            }
            WriteVarInt(value.Length);
            value.CopyTo(Take(value.Length));
        }

        /// <summary>
        /// Writes the 16 bytes in ToByteArray order; ReadGuid rebuilds the value with new Guid over
        /// the same 16 bytes.
        /// </summary>
        public void WriteGuid(Guid value) { value.ToByteArray().CopyTo(Take(16)); }

        public void WriteVector3(Vector3 value)
        {
            WriteFloat(value.x);
            WriteFloat(value.y);
            WriteFloat(value.z);
        }
    }

    /// <summary>RecWriter 的对应读取器; 越界或长度无效时抛 InvalidDataException。</summary>
    public sealed class RecReader : IDisposable
    {
        private byte[] _data;
        private int _position;

        public RecReader(byte[] data)
        {
            // Null data is treated as empty: HasMore is false and every read throws.
            _data = data ?? Array.Empty<byte>();
        }

        public bool HasMore => _position < _data.Length;

        public void Dispose()
        {
            _data = Array.Empty<byte>();
            _position = 0;
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            // Comparing against _data.Length - _position avoids the overflow that _position +
            // count could hit with a huge length from corrupt data. Negative counts are rejected
            // too.
            if (count < 0 || count > _data.Length - _position)
                throw new InvalidDataException($"记录数据意外结束 (位置 {_position}, 需要 {count} 字节, 共 {_data.Length})");
            var span = new ReadOnlySpan<byte>(_data, _position, count);
            _position += count;
            return span;
        }

        public void Skip(int count) { Take(count); }

        public byte ReadByte() { return Take(1)[0]; }
        public sbyte ReadSByte() { return (sbyte)Take(1)[0]; }
        public bool ReadBool() { return Take(1)[0] != 0; }
        public short ReadShort() { return BinaryPrimitives.ReadInt16LittleEndian(Take(2)); }
        public ushort ReadUShort() { return BinaryPrimitives.ReadUInt16LittleEndian(Take(2)); }
        public int ReadInt() { return BinaryPrimitives.ReadInt32LittleEndian(Take(4)); }
        public uint ReadUInt() { return BinaryPrimitives.ReadUInt32LittleEndian(Take(4)); }
        public long ReadLong() { return BinaryPrimitives.ReadInt64LittleEndian(Take(8)); }
        public float ReadFloat() { return BitConverter.Int32BitsToSingle(ReadInt()); }
        public float ReadHalf() { return HalfUtil.Decode(ReadUShort()); }

        public int ReadVarInt()
        {
            uint v = 0;
            for (int shift = 0; ; shift += 7)
            {
                // Five bytes carry 35 bits, which covers 32, so a sixth continuation byte means
                // the data is corrupt.
                if (shift > 28) throw new InvalidDataException("VarInt 过长");
                byte b = ReadByte();
                v |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
            }
            // Undoes the zigzag mapping: 1 becomes 0 ^ -1 = -1, and 600 becomes 300 ^ 0 = 300.
            return (int)(v >> 1) ^ -(int)(v & 1);
        }

        public string ReadString()
        {
            int length = ReadVarInt();
            if (length < 0) throw new InvalidDataException($"字符串长度无效 ({length})");
            return length == 0 ? string.Empty : Encoding.UTF8.GetString(Take(length));
        }

        public byte[] ReadBytes()
        {
            int length = ReadVarInt();
            // Only -1 means null; any other negative length is corrupt and throws.
            if (length == -1) return null;
            if (length < 0) throw new InvalidDataException($"字节串长度无效 ({length})");
            return Take(length).ToArray();
        }

        public Guid ReadGuid() { return new Guid(Take(16)); }

        public Vector3 ReadVector3()
        {
            float x = ReadFloat();
            float y = ReadFloat();
            float z = ReadFloat();
            return new Vector3(x, y, z);
        }
    }
}
