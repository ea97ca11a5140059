// Stand-in for the game engine's binary streams (CommonLang.IO), which cannot be had here.
// Little-endian fixed-width integers, zigzag varints and length-prefixed UTF-8; no buffering.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using CommonNetwork;

namespace CommonLang.IO
{
    /// <summary>
    /// A class that writes and reads its own fields through the streams.
    /// </summary>
    public interface IExternalizable
    {
        void WriteExternal(OutputStream output);
        void ReadExternal(InputStream input);
    }

    public class OutputStream
    {
        private Stream mStream;
        private MessageCodec mCodec;

        public OutputStream(Stream stream, MessageCodec codec)
        {
            this.mStream = stream;
            this.mCodec = codec;
        }

        public void SetStream(Stream stream)
        {
            this.mStream = stream;
        }

        public void PutRawData(byte[] data, int offset, int count)
        {
            mStream.Write(data, offset, count);
        }

        public void PutU32(uint value)
        {
            byte[] buf = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(buf, value);
            PutRawData(buf, 0, 4);
        }

        public void PutS32(int value)
        {
            PutU32((uint)value);
        }

        public void PutS64(long value)
        {
            byte[] buf = new byte[8];
            BinaryPrimitives.WriteInt64LittleEndian(buf, value);
            PutRawData(buf, 0, 8);
        }

        /// <summary>
        /// Zigzag, then seven bits a byte with the high bit set on all but the last.
        /// </summary>
        public void PutVS64(long value)
        {
            ulong v = (ulong)((value << 1) ^ (value >> 63));
            while (v >= 0x80)
            {
                mStream.WriteByte((byte)(v | 0x80));
                v >>= 7;
            }
            mStream.WriteByte((byte)v);
        }

        /// <summary>
        /// Length + 1 as a varint (0 for null), then the UTF-8 bytes.
        /// </summary>
        public void PutUTF(string value)
        {
            if (value == null)
            {
                PutVS64(0);
                return;
            }
            byte[] buf = Encoding.UTF8.GetBytes(value);
            PutVS64(buf.Length + 1);
            PutRawData(buf, 0, buf.Length);
        }

        public void PutExt(IExternalizable value)
        {
            mCodec.WriteExt(this, value);
        }
    }

    public class InputStream
    {
        private Stream mStream;
        private MessageCodec mCodec;

        public InputStream(Stream stream, MessageCodec codec)
        {
            this.mStream = stream;
            this.mCodec = codec;
        }

        /// <summary>
        /// Reads exactly count bytes; throws when the stream ends first.
        /// </summary>
        private byte[] GetRawData(int count)
        {
            byte[] buf = new byte[count];
            mStream.ReadExactly(buf, 0, count);
            return buf;
        }

        public uint GetU32()
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(GetRawData(4));
        }

        public int GetS32()
        {
            return (int)GetU32();
        }

        public long GetS64()
        {
            return BinaryPrimitives.ReadInt64LittleEndian(GetRawData(8));
        }

        public long GetVS64()
        {
            ulong v = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = GetRawData(1)[0];
                v |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80)
                {
                    break;
                }
            }
            return (long)(v >> 1) ^ -(long)(v & 1);
        }

        public string GetUTF()
        {
            int length = (int)GetVS64() - 1;
            return length < 0 ? null : Encoding.UTF8.GetString(GetRawData(length));
        }

        public object GetExtAny()
        {
            return mCodec.ReadExt(this);
        }
    }
}
