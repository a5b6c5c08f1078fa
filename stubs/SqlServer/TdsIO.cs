/*
 * Encodes reply tokens into a byte buffer that TdsSession then splits into packets, and decodes
 * RPC parameters from a whole reassembled request by advancing a shared Position. Value handles
 * only the parameter types SqlClient sends by default, turning decimals into doubles and dates
 * into text before they reach SQLite.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace A3ERPSqlServer
{
    /// <summary>Builds the token stream of one reply (little-endian, strings in UTF-16LE).</summary>
    public class TokenWriter
    {
        private readonly MemoryStream buffer = new MemoryStream();

        public void Byte(int value)
        {
            buffer.WriteByte((byte)value);
        }

        public void Bytes(byte[] value)
        {
            buffer.Write(value, 0, value.Length);
        }

        public void UShort(int value)
        {
            Bytes(BitConverter.GetBytes((ushort)value));
        }

        public void UInt(uint value)
        {
            Bytes(BitConverter.GetBytes(value));
        }

        public void BVarChar(string value)
        {
            Byte(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        public void Done(int status, int command, long rows)
        {
            Byte(0xFD);
            UShort(status);
            UShort(command);
            Bytes(BitConverter.GetBytes(rows));
        }

        public void Error(int number, string message)
        {
            if (message.Length > 4000)
            {
                message = message.Substring(0, 4000);
            }
            string server = "A3ERPSqlServer";
            Byte(0xAA);
            UShort(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
            Bytes(BitConverter.GetBytes(number));
            Byte(1);
            Byte(16);
            UShort(message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            BVarChar(server);
            BVarChar("");
            Bytes(BitConverter.GetBytes(1));
        }

        public byte[] ToArray()
        {
            return buffer.ToArray();
        }
    }

    /// <summary>Reads an RPC request: plain fields and parameter values (TYPE_INFO + value).</summary>
    public class TdsReader
    {
        private readonly byte[] data;

        public int Position;

        public TdsReader(byte[] data, int position)
        {
            this.data = data;
            Position = position;
        }

        public int Byte()
        {
            return data[Position++];
        }

        public int UShort()
        {
            int value = BitConverter.ToUInt16(data, Position);
            Position += 2;
            return value;
        }

        public int Int()
        {
            int value = BitConverter.ToInt32(data, Position);
            Position += 4;
            return value;
        }

        public byte[] Take(int count)
        {
            var value = new byte[count];
            Buffer.BlockCopy(data, Position, value, 0, count);
            Position += count;
            return value;
        }

        public string Unicode(int byteCount)
        {
            return Encoding.Unicode.GetString(Take(byteCount));
        }

        /// <summary>
        /// Reads TYPE_INFO and the value of the types SqlClient sends by default (NVARCHAR, NTEXT,
        /// INTN, BITN, FLTN, DECIMALN/NUMERICN, DATETIMEN); NULL gives DBNull.Value.
        /// </summary>
        public object Value()
        {
            int type = Byte();
            if (type == 0xE7 || type == 0xEF)
            {
                int max = UShort();
                Take(5);
                byte[] bytes;
                if (max == 0xFFFF)
                {
                    bytes = Plp();
                }
                else
                {
                    int length = UShort();
                    bytes = length == 0xFFFF ? null : Take(length);
                }
                return bytes == null ? (object)DBNull.Value : Encoding.Unicode.GetString(bytes);
            }
            if (type == 0x63)
            {
                Int();
                Take(5);
                int length = Int();
                return length < 0 ? (object)DBNull.Value : Encoding.Unicode.GetString(Take(length));
            }
            if (type != 0x26 && type != 0x68 && type != 0x6D && type != 0x6F && type != 0x6C && type != 0x6A)
            {
                // Other parameter types, such as binary or GUID, are refused here, though SQL
                // Server accepts them.
                throw new NotSupportedException("parameter type 0x" + type.ToString("X2") + " is not supported");
            }
            Byte();
            int scale = 0;
            if (type == 0x6C || type == 0x6A)
            {
                Byte();
                scale = Byte();
            }
            int size = Byte();
            if (size == 0)
            {
                return DBNull.Value;
            }
            byte[] b = Take(size);
            switch (type)
            {
                case 0x26:
                    return size == 1 ? b[0] : size == 2 ? BitConverter.ToInt16(b, 0) : size == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                case 0x68:
                    return (long)b[0];
                case 0x6D:
                    return size == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                case 0x6F:
                    return DateTimeText(b);
                default:
                    int lo = BitConverter.ToInt32(b, 1);
                    int mid = size > 5 ? BitConverter.ToInt32(b, 5) : 0;
                    int hi = size > 9 ? BitConverter.ToInt32(b, 9) : 0;
                    // A double keeps only about 15 significant digits of the decimal, while SQL
                    // Server keeps the exact value.
                    return (double)new decimal(lo, mid, hi, b[0] == 0, (byte)scale);
            }
        }

        /// <summary>DATETIME (days since 1900, 1/300 s) or SMALLDATETIME as yyyy-MM-dd HH:mm:ss.fff.</summary>
        private static string DateTimeText(byte[] b)
        {
            DateTime value;
            if (b.Length == 4)
            {
                value = new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
            }
            else
            {
                long ms = (BitConverter.ToUInt32(b, 4) * 10L + 1) / 3;
                value = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(ms);
            }
            return value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>Partially length-prefixed value: 8-byte total, then chunks up to a zero length.</summary>
        private byte[] Plp()
        {
            long total = BitConverter.ToInt64(Take(8), 0);
            if (total == -1)
            {
                return null;
            }
            var body = new MemoryStream();
            while (true)
            {
                int chunk = Int();
                if (chunk == 0)
                {
                    return body.ToArray();
                }
                body.Write(Take(chunk), 0, chunk);
            }
        }
    }
}
