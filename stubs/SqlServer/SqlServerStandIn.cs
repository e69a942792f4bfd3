// Stand-in for SQL Server, for running and testing here only; it is not a database server. It
// listens on 127.0.0.1, speaks the part of TDS that System.Data.SqlClient uses for PartsInserter
// (login, a SQL batch, an RPC of sp_executesql) and hands each statement to SQLite. Any login is
// accepted. Usage: mono SqlServer.exe PORT SQLITE-FILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace CalteLin.Stubs
{
    /// <summary>
    /// Runs each accepted connection on its own background thread with its own SQLite connection.
    /// _ReadMessage joins TDS packets into one message, and its type byte selects the reply: a
    /// fixed prelogin answer, a login acknowledgement, or running the statement. _Reply builds each
    /// answer in memory, and _WriteMessage sends it as a single packet. A batch runs as plain text.
    /// An RPC is parsed into its statement and named parameters, which _Execute rewrites for SQLite
    /// before running them.
    /// </summary>
    public static class SqlServerStandIn
    {
        private static readonly Regex _IfExistsDrop = new Regex(
            @"^\s*IF EXISTS \(SELECT \* FROM sys\.objects WHERE object_id = OBJECT_ID\(@(\w+)\) AND type in \(N'U'\)\)\s*BEGIN\s+(.*?)\s*END\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        // A string literal, a bracketed identifier, a parameter, or the schema dbo.
        private static readonly Regex _Tokens = new Regex(
            @"'(?:[^']|'')*'|\[((?:[^\]]|\]\])*)\]|@(\w+)|\bdbo\.", RegexOptions.IgnoreCase);

        public static void Main(string[] args)
        {
            var port = Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:{0}, SQLite file {1}", port, args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on a background thread and returns the port, which port 0 lets the system pick.
        /// </summary>
        public static int Start(int port, string databaseFile)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
                           {
                               while (true)
                               {
                                   var client = listener.AcceptTcpClient();
                                   new Thread(() => _Serve(client, databaseFile)) {IsBackground = true}.Start();
                               }
                           }) {IsBackground = true}.Start();
            return ((IPEndPoint) listener.LocalEndpoint).Port;
        }

        private static void _Serve(TcpClient client, string databaseFile)
        {
            try
            {
                _Converse(client, databaseFile);
            }
            catch (Exception exc)
            {
                Console.Error.WriteLine("SQL Server stand-in: connection ended: " + exc.Message);
            }
        }

        private static void _Converse(TcpClient client, string databaseFile)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var database = new SqliteConnection("Data Source=" + databaseFile))
            {
                database.Open();
                byte type;
                byte[] message;
                while ((message = _ReadMessage(stream, out type)) != null)
                {
                    switch (type)
                    {
                        case 0x12: // PRELOGIN: version 15.0, encryption not supported
                            _WriteMessage(stream, new byte[] {0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 0x02});
                            break;
                        case 0x10: // LOGIN7
                            _WriteMessage(stream, _Reply(_LoginAck));
                            break;
                        case 0x01: // SQL batch
                        case 0x03: // RPC
                            _WriteMessage(stream, _Reply(w => _Run(w, database, message, type == 0x03)));
                            break;
                    }
                }
            }
        }

        private static byte[] _ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!_ReadFully(stream, header))
                {
                    return null;
                }

                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!_ReadFully(stream, body))
                {
                    return null;
                }

                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);

            return message.ToArray();
        }

        private static bool _ReadFully(Stream stream, byte[] buffer)
        {
            for (var read = 0; read < buffer.Length;)
            {
                var count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }

                read += count;
            }

            return true;
        }

        private static void _WriteMessage(Stream stream, byte[] body)
        {
            var length = body.Length + 8;
            var header = new byte[] {0x04, 0x01, (byte) (length >> 8), (byte) length, 0, 0, 1, 0};
            stream.Write(header, 0, header.Length);
            stream.Write(body, 0, body.Length);
        }

        private static byte[] _Reply(Action<BinaryWriter> writeTokens)
        {
            var buffer = new MemoryStream();
            writeTokens(new BinaryWriter(buffer, Encoding.Unicode));
            return buffer.ToArray();
        }

        /// <summary>
        /// Writes a token whose body follows a two-byte length.
        /// </summary>
        private static void _Token(BinaryWriter w, byte token, Action<BinaryWriter> writeBody)
        {
            var body = _Reply(writeBody);
            w.Write(token);
            w.Write((ushort) body.Length);
            w.Write(body);
        }

        private static void _ByteLengthText(BinaryWriter w, string text)
        {
            w.Write((byte) text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void _Done(BinaryWriter w, byte token, ushort status, long rowCount)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort) 0);
            w.Write(rowCount);
        }

        private static void _LoginAck(BinaryWriter w)
        {
            // The LOGIN7 body is never read, so this always reports master as the current
            // database. SQL Server would switch to the database named in the login.
            _Token(w, 0xE3, b =>
                                {
                                    b.Write((byte) 1);
                                    _ByteLengthText(b, "master");
                                    _ByteLengthText(b, "");
                                });
            // Collation Latin1_General, LCID 1033, case-insensitive; SqlClient copies it into
            // every nvarchar parameter.
            _Token(w, 0xE3, b => b.Write(new byte[] {7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0}));
            _Token(w, 0xE3, b =>
                                {
                                    b.Write((byte) 4);
                                    _ByteLengthText(b, "4096");
                                    _ByteLengthText(b, "4096");
                                });
            _Token(w, 0xAD, b =>
                                {
                                    b.Write(new byte[] {1, 0x74, 0x00, 0x00, 0x04});
                                    _ByteLengthText(b, "SQL Server stand-in");
                                    b.Write(new byte[] {15, 0, 0, 0});
                                });
            _Done(w, 0xFD, 0, 0);
        }

        /// <summary>
        /// Runs a batch or an sp_executesql RPC; what SQLite refuses goes back as an error token.
        /// </summary>
        private static void _Run(BinaryWriter w, SqliteConnection database, byte[] message, bool isRpc)
        {
            try
            {
                var reader = new BinaryReader(new MemoryStream(message));
                reader.ReadBytes(reader.ReadInt32() - 4); // ALL_HEADERS
                var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                string sql;
                if (isRpc)
                {
                    if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
                    {
                        throw new NotSupportedException("Only sp_executesql is served.");
                    }

                    reader.ReadUInt16(); // option flags
                    sql = (string) _ReadParameter(reader).Value;
                    _ReadParameter(reader); // the declarations
                    while (reader.BaseStream.Position < message.Length)
                    {
                        var parameter = _ReadParameter(reader);
                        parameters[parameter.Key.TrimStart('@')] = parameter.Value;
                    }
                }
                else
                {
                    sql = Encoding.Unicode.GetString(message, (int) reader.BaseStream.Position,
                                                     message.Length - (int) reader.BaseStream.Position);
                }

                var rowCount = _Execute(database, sql, parameters);
                if (isRpc)
                {
                    _Done(w, 0xFF, 0x10, rowCount);
                    w.Write((byte) 0x79);
                    w.Write(0);
                    _Done(w, 0xFE, 0, 0);
                }
                else
                {
                    _Done(w, 0xFD, 0x10, rowCount);
                }
            }
            catch (Exception exc)
            {
                _Token(w, 0xAA, b =>
                                    {
                                        // Every failure, whatever its cause, goes back as error
                                        // 50000 with state 1 and class 16, carrying the .NET or
                                        // SQLite message. SQL Server would send the number and
                                        // severity of the actual error.
                                        b.Write(50000);
                                        b.Write(new byte[] {1, 16});
                                        b.Write((ushort) exc.Message.Length);
                                        b.Write(Encoding.Unicode.GetBytes(exc.Message));
                                        _ByteLengthText(b, "SQL Server stand-in");
                                        _ByteLengthText(b, "");
                                        b.Write(1);
                                    });
                _Done(w, 0xFD, 0x02, 0);
            }
        }

        private static KeyValuePair<string, object> _ReadParameter(BinaryReader reader)
        {
            var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte()*2));
            reader.ReadByte(); // status
            var type = reader.ReadByte();
            object value;
            switch (type)
            {
                case 0xE7: // NVARCHAR: max length, collation, length
                    reader.ReadBytes(7);
                    var length = reader.ReadUInt16();
                    value = length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
                    break;
                case 0x6C: // NUMERICN: max length, precision, scale, length, sign, magnitude
                    reader.ReadBytes(2);
                    var scale = reader.ReadByte();
                    var size = reader.ReadByte();
                    if (size == 0)
                    {
                        value = null;
                        break;
                    }

                    var isNegative = reader.ReadByte() == 0;
                    var magnitude = new int[4];
                    Buffer.BlockCopy(reader.ReadBytes(size - 1), 0, magnitude, 0, size - 1);
                    value = new decimal(magnitude[0], magnitude[1], magnitude[2], isNegative, scale);
                    break;
                case 0x68: // BITN
                    reader.ReadByte();
                    value = reader.ReadByte() == 0 ? null : (object) (reader.ReadByte() != 0);
                    break;
                case 0x6F: // DATETIMN: days since 1900-01-01, then 1/300 s since midnight
                    reader.ReadByte();
                    value = reader.ReadByte() == 0
                                ? null
                                : (object) new DateTime(1900, 1, 1).AddDays(reader.ReadInt32())
                                                                   .AddMilliseconds(reader.ReadUInt32()*10/3.0);
                    break;
                // Only nvarchar, numeric, bit and datetime parameters are read. Any other type,
                // such as int, ends the statement with an error, where SQL Server would accept it.
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not served.");
            }

            return new KeyValuePair<string, object>(name, value);
        }

        /// <summary>
        /// The existence check runs on SQLite's catalog; dbo is SQLite's main database, brackets
        /// become double quotes and the filegroup clause is left out.
        /// </summary>
        private static int _Execute(SqliteConnection database, string sql, IDictionary<string, object> parameters)
        {
            var ifExists = _IfExistsDrop.Match(sql);
            if (ifExists.Success)
            {
                var objectName = (string) parameters[ifExists.Groups[1].Value];
                var nameParts = _Tokens.Matches(objectName);
                using (var cmd = database.CreateCommand())
                {
                    cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = @name";
                    cmd.Parameters.AddWithValue("@name", nameParts[nameParts.Count - 1].Groups[1].Value.Replace("]]", "]"));
                    if (Convert.ToInt64(cmd.ExecuteScalar()) == 0)
                    {
                        return 0;
                    }
                }

                sql = ifExists.Groups[2].Value;
            }

            using (var cmd = database.CreateCommand())
            {
                sql = Regex.Replace(sql, @"\s+ON\s+\[PRIMARY\]\s*$", "", RegexOptions.IgnoreCase);
                cmd.CommandText = _Tokens.Replace(sql, m =>
                    {
                        if (m.Groups[1].Success)
                        {
                            return "\"" + m.Groups[1].Value.Replace("]]", "]").Replace("\"", "\"\"") + "\"";
                        }

                        if (m.Groups[2].Success)
                        {
                            object value;
                            if (!parameters.TryGetValue(m.Groups[2].Value, out value))
                            {
                                throw new ArgumentException("Must declare the scalar variable \"" + m.Value + "\".");
                            }

                            cmd.Parameters.AddWithValue(m.Value, value ?? DBNull.Value);
                        }

                        return m.Value.StartsWith("dbo", StringComparison.OrdinalIgnoreCase) ? "main." : m.Value;
                    });
                return cmd.ExecuteNonQuery();
            }
        }
    }
}
