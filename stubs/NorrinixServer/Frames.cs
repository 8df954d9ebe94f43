// Stand-in for the Norrinix server: its own framing of the server's protocol. A frame is an int32
// total length (counting itself), int32 type, int32 transaction id, int32 code, then the payload;
// ints are big-endian and strings UTF-8 ending in a zero byte.
using System;
using System.IO;
using System.Text;

namespace NorrinixServer
{
    class FrameReader
    {
        private readonly byte[] _frame;
        private int _pos = 4;

        public int Type { get; }
        public int TransactionId { get; }
        public int Code { get; }

        public FrameReader(byte[] frame)
        {
            _frame = frame;
            Type = Int();
            TransactionId = Int();
            Code = Int();
        }

        /// <summary>
        /// Reads one whole frame, or returns null when the peer has closed the stream.
        /// </summary>
        public static FrameReader Read(Stream stream)
        {
            var header = ReadExactly(stream, 4);
            if (header == null)
                return null;
            var length = ToInt(header, 0);
            if (length < 16)
                throw new IOException("Bad frame length " + length);
            var rest = ReadExactly(stream, length - 4);
            if (rest == null)
                return null;
            var frame = new byte[length];
            header.CopyTo(frame, 0);
            rest.CopyTo(frame, 4);
            return new FrameReader(frame);
        }

        public int Int()
        {
            var value = ToInt(_frame, _pos);
            _pos += 4;
            return value;
        }

        public byte Byte()
        {
            return _frame[_pos++];
        }

        public string Str()
        {
            var end = Array.IndexOf(_frame, (byte)0, _pos);
            var value = Encoding.UTF8.GetString(_frame, _pos, end - _pos);
            _pos = end + 1;
            return value;
        }

        public byte[] Bytes(int count)
        {
            var value = new byte[count];
            Array.Copy(_frame, _pos, value, 0, count);
            _pos += count;
            return value;
        }

        private static int ToInt(byte[] b, int offset)
        {
            return (b[offset] << 24) | (b[offset + 1] << 16) | (b[offset + 2] << 8) | b[offset + 3];
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var done = 0; done < count;)
            {
                var read = stream.Read(buffer, done, count - done);
                if (read == 0)
                    return null;
                done += read;
            }
            return buffer;
        }
    }

    class FrameWriter
    {
        public const int Async = 0;
        public const int Reply = 2;

        private readonly MemoryStream _payload = new MemoryStream();

        public FrameWriter Int(int value)
        {
            return Bytes(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }

        public FrameWriter Str(string value)
        {
            return Bytes(Encoding.UTF8.GetBytes(value)).Bytes(new byte[1]);
        }

        /// <summary>
        /// Seven bytes: the year in two, then month, day, hour, minute and second.
        /// </summary>
        public FrameWriter DateTime(DateTime value)
        {
            return Bytes(new[] { (byte)(value.Year >> 8), (byte)value.Year, (byte)value.Month, (byte)value.Day,
                                 (byte)value.Hour, (byte)value.Minute, (byte)value.Second });
        }

        public FrameWriter Bytes(byte[] value)
        {
            _payload.Write(value, 0, value.Length);
            return this;
        }

        public byte[] ToFrame(int type, int transactionId, int code)
        {
            var payload = _payload.ToArray();
            var frame = new FrameWriter().Int(16 + payload.Length).Int(type).Int(transactionId).Int(code).Bytes(payload);
            return frame._payload.ToArray();
        }
    }
}
