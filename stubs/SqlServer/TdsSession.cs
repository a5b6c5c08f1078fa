/*
 * Serves one connection on its own thread: ReadMessage joins packets into a message, Handle
 * dispatches it by type, and each reply is built with TokenWriter and split by Send into packets
 * of the size agreed at login. Only Login changes the database a session works on, and Execute
 * declares every column as NVARCHAR text, whatever its SQLite type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace A3ERPSqlServer
{
    /// <summary>
    /// One client connection: reads TDS messages, answers PRELOGIN and LOGIN7, and runs SQL
    /// batches and sp_executesql RPCs through the SqliteHost.
    /// </summary>
    public class TdsSession
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly SqliteHost host;
        private int packetSize = 4096;
        private string database = SqliteHost.SystemName;

        public TdsSession(TcpClient client, SqliteHost host)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.host = host;
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type;
                    byte[] message = ReadMessage(out type);
                    if (message == null)
                    {
                        break;
                    }
                    Handle(type, message);
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException) && !(e is SocketException))
                {
                    Console.Error.WriteLine("A3ERPSqlServer: session ended: " + e);
                }
            }
            finally
            {
                client.Close();
            }
        }

        private void Handle(byte type, byte[] message)
        {
            switch (type)
            {
                case 0x12:
                    SendPreLogin();
                    break;
                case 0x10:
                    Login(message);
                    break;
                case 0x01:
                    int headers = AllHeadersLength(message);
                    string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
                    Execute(sql, new List<KeyValuePair<string, object>>());
                    break;
                case 0x03:
                    Rpc(message);
                    break;
                case 0x06:
                    // An attention is acknowledged at once with the attention status; batches run
                    // to completion before the next read, so nothing is left to cancel, where SQL
                    // Server first stops the running batch.
                    var done = new TokenWriter();
                    done.Done(0x0020, 0, 0);
                    Send(done.ToArray());
                    break;
                default:
                    SendError(50000, "A3ERPSqlServer: unsupported TDS message type 0x" + type.ToString("X2"));
                    break;
            }
        }

        private void SendPreLogin()
        {
            // Options VERSION, ENCRYPTION (02: not supported), INSTOPT, THREADID, MARS.
            var w = new TokenWriter();
            int offset = 5 * 5 + 1;
            byte[][] options =
            {
                new byte[] { 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00 },
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                new byte[0],
                new byte[] { 0x00 }
            };
            for (int i = 0; i < options.Length; i++)
            {
                w.Byte((byte)i);
                w.Byte((byte)(offset >> 8));
                w.Byte((byte)offset);
                w.Byte((byte)(options[i].Length >> 8));
                w.Byte((byte)options[i].Length);
                offset += options[i].Length;
            }
            w.Byte(0xFF);
            foreach (byte[] option in options)
            {
                w.Bytes(option);
            }
            Send(w.ToArray());
        }

        private void Login(byte[] m)
        {
            int size = BitConverter.ToInt32(m, 8);
            if (size >= 512 && size <= 32767)
            {
                packetSize = size;
            }
            int dbOffset = BitConverter.ToUInt16(m, 68);
            int dbLength = BitConverter.ToUInt16(m, 70);
            string requested = Encoding.Unicode.GetString(m, dbOffset, dbLength * 2);
            if (requested.Length > 0)
            {
                database = requested;
            }

            var w = new TokenWriter();
            try
            {
                host.Prepare(database);
            }
            catch (Exception e)
            {
                string message = "Cannot open database \"" + database + "\" requested by the login: " + MessageOf(e);
                Console.Error.WriteLine("A3ERPSqlServer: " + message);
                w.Error(4060, message);
                w.Done(0x0002, 0, 0);
                Send(w.ToArray());
                return;
            }

            byte[] dbName = Encoding.Unicode.GetBytes(database);
            byte[] master = Encoding.Unicode.GetBytes("master");
            w.Byte(0xE3);
            w.UShort(1 + 1 + dbName.Length + 1 + master.Length);
            w.Byte(1);
            w.BVarChar(database);
            w.BVarChar("master");

            w.Byte(0xE3);
            w.UShort(8);
            w.Byte(7);
            w.Byte(5);
            w.Bytes(Collation);
            w.Byte(0);

            string sizeText = packetSize.ToString();
            w.Byte(0xE3);
            w.UShort(1 + 1 + sizeText.Length * 2 + 1 + 8);
            w.Byte(4);
            w.BVarChar(sizeText);
            w.BVarChar("4096");

            string program = "Microsoft SQL Server";
            w.Byte(0xAD);
            w.UShort(1 + 4 + 1 + program.Length * 2 + 4);
            w.Byte(1);
            w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.BVarChar(program);
            w.Bytes(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            w.Done(0, 0, 0);
            Send(w.ToArray());
        }

        private static int AllHeadersLength(byte[] m)
        {
            if (m.Length < 4)
            {
                return 0;
            }
            int length = BitConverter.ToInt32(m, 0);
            return length >= 4 && length <= m.Length ? length : 0;
        }

        private void Rpc(byte[] m)
        {
            var parameters = new List<KeyValuePair<string, object>>();
            string sql;
            try
            {
                var r = new TdsReader(m, AllHeadersLength(m));
                int nameLength = r.UShort();
                if (nameLength == 0xFFFF)
                {
                    int procId = r.UShort();
                    if (procId != 10)
                    {
                        throw new NotSupportedException("only sp_executesql is supported (procedure id " + procId + ")");
                    }
                }
                else
                {
                    string proc = r.Unicode(nameLength * 2);
                    if (!proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new NotSupportedException("only sp_executesql is supported, not " + proc);
                    }
                }
                r.UShort();

                var values = new List<KeyValuePair<string, object>>();
                while (r.Position < m.Length && m[r.Position] != 0xFF && m[r.Position] != 0x80)
                {
                    string name = r.Unicode(r.Byte() * 2);
                    r.Byte();
                    values.Add(new KeyValuePair<string, object>(name, r.Value()));
                }
                if (values.Count == 0)
                {
                    throw new NotSupportedException("sp_executesql without a statement");
                }
                sql = Convert.ToString(values[0].Value);
                // The second value, the parameter declaration list, is dropped, so parameters keep
                // the types they arrived with rather than the declared types SQL Server would
                // convert them to.
                for (int i = 2; i < values.Count; i++)
                {
                    parameters.Add(values[i]);
                }
            }
            catch (Exception e)
            {
                SendError(50000, e.Message);
                return;
            }
            Execute(sql, parameters);
        }

        private void Execute(string sql, List<KeyValuePair<string, object>> parameters)
        {
            ExecResult result;
            try
            {
                result = host.Execute(database, sql, parameters);
            }
            catch (Exception e)
            {
                string message = MessageOf(e);
                Console.Error.WriteLine("A3ERPSqlServer: error: " + message + "\n  in: " + sql);
                // Every SQLite failure is reported as error 102, which SQL Server keeps for syntax
                // errors, so clients cannot tell kinds of failure apart by number.
                SendError(e is NotSupportedException ? 50000 : 102, message);
                return;
            }

            var w = new TokenWriter();
            for (int s = 0; s < result.Sets.Count; s++)
            {
                ResultSet set = result.Sets[s];
                w.Byte(0x81);
                w.UShort(set.Columns.Length);
                foreach (string column in set.Columns)
                {
                    // Each column gets the same fixed collation and a 4000-character limit, where
                    // SQL Server declares each column's own type and collation.
                    w.UInt(0);
                    w.UShort(0x0009);
                    w.Byte(0xE7);
                    w.UShort(8000);
                    w.Bytes(Collation);
                    w.BVarChar(column.Length > 255 ? column.Substring(0, 255) : column);
                }
                foreach (string[] row in set.Rows)
                {
                    w.Byte(0xD1);
                    foreach (string value in row)
                    {
                        if (value == null)
                        {
                            w.UShort(0xFFFF);
                        }
                        else
                        {
                            // Values longer than 4000 characters are cut, where SQL Server would
                            // return them whole.
                            byte[] text = Encoding.Unicode.GetBytes(value.Length > 4000 ? value.Substring(0, 4000) : value);
                            w.UShort(text.Length);
                            w.Bytes(text);
                        }
                    }
                }
                bool more = s < result.Sets.Count - 1;
                w.Done(0x0010 | (more ? 0x0001 : 0), 0xC1, set.Rows.Count);
            }
            if (result.Sets.Count == 0)
            {
                if (result.RecordsAffected >= 0)
                {
                    w.Done(0x0010, 0xC5, result.RecordsAffected);
                }
                else
                {
                    w.Done(0, 0xC5, 0);
                }
            }
            Send(w.ToArray());
        }

        /// <summary>Mono.Data.Sqlite's messages start with a line "SQLite error"; the client gets the rest.</summary>
        private static string MessageOf(Exception e)
        {
            return e.Message.StartsWith("SQLite error") ? e.Message.Substring(12).Trim() : e.Message;
        }

        private void SendError(int number, string message)
        {
            var w = new TokenWriter();
            w.Error(number, message);
            w.Done(0x0002, 0, 0);
            Send(w.ToArray());
        }

        /// <summary>Reads packets up to the one marked last; null when the client has gone.</summary>
        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            var body = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadExactly(header, 8))
                {
                    return null;
                }
                type = header[0];
                int length = (header[2] << 8) | header[3];
                if (length < 8)
                {
                    throw new IOException("bad TDS packet length " + length);
                }
                var payload = new byte[length - 8];
                if (!ReadExactly(payload, payload.Length))
                {
                    return null;
                }
                body.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return body.ToArray();
                }
            }
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        /// <summary>Sends one reply message, split into packets of the negotiated size.</summary>
        private void Send(byte[] data)
        {
            int chunk = packetSize - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int n = Math.Min(chunk, data.Length - offset);
                bool last = offset + n >= data.Length;
                int length = n + 8;
                var packet = new byte[length];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(length >> 8);
                packet[3] = (byte)length;
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                stream.Write(packet, 0, length);
                offset += n;
            }
            while (offset < data.Length);
            stream.Flush();
        }
    }
}
