// Stand-in for SQL Server: one client connection. PRELOGIN and LOGIN7 open a PostgreSQL
// connection with the login's user, password and database; SQL batches run there after the T-SQL
// forms the library writes are rewritten; RPCs become CALLs; PostgreSQL errors come back as ERROR
// tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServer
{
    public class TdsSession
    {
        /// <summary>
        /// String literals (kept as they are), statement separators and the T-SQL forms that
        /// PostgreSQL writes otherwise. LIKE becomes ILIKE: SQL Server's default collation ignores case.
        /// </summary>
        private static readonly Regex _tsql = new Regex(@"'(?:[^']|'')*'|;|\bSET\s+DATEFORMAT\s+(\w+)|\bISNULL\s*\(|\bNVARCHAR\s*\(\s*MAX\s*\)|\bLIKE\b", RegexOptions.IgnoreCase);
        private static readonly Regex _identifier = new Regex(@"^\w+$");
        private TcpClient _client;
        private NetworkStream _stream;
        private string _pgHost;
        private int _pgPort;
        private NpgsqlConnection _pg;
        private MemoryStream _reply;
        private BinaryWriter _writer;

        public TdsSession(TcpClient client, string pgHost, int pgPort)
        {
            _client = client;
            _stream = client.GetStream();
            _pgHost = pgHost;
            _pgPort = pgPort;
            _pg = null;
            _reply = new MemoryStream();
            _writer = new BinaryWriter(_reply);
        }

        public void Run()
        {
            try
            {
                byte type, status;
                for (byte[] message = Read(out type, out status); message != null; message = Read(out type, out status))
                {
                    if (!Serve(type, status, message))
                        break;
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                if (_pg != null)
                    _pg.Dispose();
                _client.Dispose();
            }
        }

        /// <summary>
        /// Answers one message; false when the connection is to be closed.
        /// </summary>
        private bool Serve(byte type, byte status, byte[] message)
        {
            bool open = true;
            try
            {
                if (type == 0x12)
                    _writer.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                else if (type == 0x10)
                    open = Login(message);
                else if (_pg == null)
                    throw new InvalidOperationException("not logged in");
                else
                {
                    // Status 0x08: the first request on a pooled connection resets the session.
                    if ((status & 0x08) != 0)
                        new NpgsqlCommand("DISCARD ALL", _pg).ExecuteNonQuery();
                    // Only SQL batches and RPCs are run; any other message, an attention (cancel)
                    // request included, is answered with an error, where SQL Server cancels the
                    // running request on attention.
                    if (type == 0x01)
                        Batch(message);
                    else if (type == 0x03)
                        Rpc(message);
                    else
                        throw new NotSupportedException(String.Format("TDS message 0x{0:X2} is not served", type));
                }
            }
            catch (Exception ex) when (!(ex is IOException))
            {
                PostgresException pgError = ex as PostgresException;
                // Every failure, PostgreSQL errors included, is reported under one fixed error
                // number and severity, unlike SQL Server, which reports each error under its own
                // number and severity.
                Error(50000, 16, pgError != null ? pgError.MessageText : ex.Message);
                Done(type == 0x03 ? (byte)0xFE : (byte)0xFD, 0x0002, 0, 0);
                open = _pg != null && _pg.State == System.Data.ConnectionState.Open;
            }
            Send();
            return open;
        }

        private bool Login(byte[] message)
        {
            byte[] password = Field(message, 44);
            for (int i = 0; i < password.Length; i++)
            {
                int b = password[i] ^ 0xA5;
                password[i] = (byte)(((b << 4) | (b >> 4)) & 0xFF);
            }
            string user = Encoding.Unicode.GetString(Field(message, 40));
            string database = Encoding.Unicode.GetString(Field(message, 68));
            // A login without a database opens the PostgreSQL database named after the user, where
            // SQL Server would open the login's default database.
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder
            {
                Host = _pgHost,
                Port = _pgPort,
                Username = user,
                Password = Encoding.Unicode.GetString(password),
                Database = database.Length > 0 ? database : user,
                Pooling = false
            };
            try
            {
                _pg = new NpgsqlConnection(builder.ConnectionString);
                _pg.Open();
            }
            catch (Exception ex) when (ex is NpgsqlException || ex is SocketException)
            {
                _pg = null;
                Error(18456, 14, String.Format("Login failed for user '{0}'. {1}", user, ex.Message));
                Done(0xFD, 0x0002, 0, 0);
                return false;
            }

            // ENVCHANGE 7 (collation): without it SqlClient fails on RPCs with string parameters.
            _writer.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00 });
            Token(0xAD, body =>
            {
                body.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
                BVarChar(body, "SqlServer stand-in");
                body.Write(new byte[] { 0x0F, 0x00, 0x00, 0x00 });
            });
            Done(0xFD, 0, 0, 0);
            return true;
        }

        private void Batch(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            List<string> statements = Statements(Encoding.Unicode.GetString(message, headers, message.Length - headers));
            // Each statement runs as its own PostgreSQL command and gets its own DONE token, where
            // SQL Server compiles and runs the whole batch as one unit.
            for (int i = 0; i < statements.Count; i++)
            {
                ushort more = (ushort)(i < statements.Count - 1 ? 0x0001 : 0);
                using (NpgsqlCommand command = new NpgsqlCommand(statements[i], _pg))
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount > 0)
                    {
                        Done(0xFD, (ushort)(more | 0x0010), 0xC1, ResultSet(reader));
                        continue;
                    }
                    string verb = statements[i].TrimStart().Split(' ', '\t', '\r', '\n')[0].ToUpperInvariant();
                    ushort current = (ushort)(verb == "INSERT" ? 0xC3 : verb == "DELETE" ? 0xC4 : verb == "UPDATE" ? 0xC5 : 0);
                    Done(0xFD, (ushort)(more | (current != 0 ? 0x0010 : 0)), current, current != 0 ? reader.RecordsAffected : 0);
                }
            }
            if (statements.Count == 0)
                Done(0xFD, 0, 0, 0);
        }

        /// <summary>
        /// Splits a batch into statements and rewrites the T-SQL forms, leaving string literals alone.
        /// </summary>
        private static List<string> Statements(string sql)
        {
            List<string> statements = new List<string>();
            StringBuilder current = new StringBuilder();
            int at = 0;
            foreach (Match match in _tsql.Matches(sql))
            {
                current.Append(sql, at, match.Index - at);
                at = match.Index + match.Length;
                string found = match.Value.ToUpperInvariant();
                if (found == ";")
                {
                    statements.Add(current.ToString());
                    current.Clear();
                }
                else if (found.StartsWith("'"))
                    current.Append(match.Value);
                else if (match.Groups[1].Success)
                    current.Append("SET DateStyle = 'ISO, " + match.Groups[1].Value.ToUpperInvariant() + "'");
                else
                    current.Append(found.StartsWith("ISNULL") ? "COALESCE(" : found.StartsWith("NVARCHAR") ? "text" : "ILIKE");
            }
            statements.Add(current.Append(sql, at, sql.Length - at).ToString());
            return statements.Where(s => s.Trim().Length > 0).ToList();
        }

        /// <summary>
        /// CALL of the PostgreSQL procedure of that name, the parameters bound by name. Rows come
        /// back through refcursor arguments, output values as RETURNVALUE tokens under the
        /// parameters' own names.
        /// </summary>
        private void Rpc(byte[] message)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message));
            reader.ReadBytes(reader.ReadInt32() - 4);
            int nameLength = reader.ReadUInt16();
            // A procedure given by number rather than by name is refused here, whereas SQL Server
            // accepts its system procedures, such as sp_executesql, by number.
            if (nameLength == 0xFFFF)
                throw new NotSupportedException(String.Format("procedure id {0} is not served", reader.ReadUInt16()));
            string procedure = Regex.Replace(Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2)), @"[\[\]]|^dbo\.", "", RegexOptions.IgnoreCase);
            reader.ReadUInt16();

            List<string> names = new List<string>();
            List<TdsType> outputs = new List<TdsType>();
            List<string> outputNames = new List<string>();
            NpgsqlCommand call = new NpgsqlCommand { Connection = _pg };
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                byte status = reader.ReadByte();
                TdsType type = TdsType.Read(reader);
                string value = type.ReadValue(reader);
                if ((status & 0x02) != 0)
                    continue;
                if ((status & 0x01) != 0)
                {
                    outputs.Add(type);
                    outputNames.Add(name);
                }
                names.Add(name.TrimStart('@'));
                call.Parameters.Add(new NpgsqlParameter { Value = (object)value ?? DBNull.Value, NpgsqlDbType = NpgsqlDbType.Unknown });
            }
            if (!_identifier.IsMatch(procedure) || names.Any(n => !_identifier.IsMatch(n)))
                throw new ArgumentException("invalid procedure or parameter name: " + procedure);
            call.CommandText = String.Format("CALL {0}({1})", procedure, String.Join(", ", names.Select((n, i) => n + " => $" + (i + 1))));

            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            using (NpgsqlTransaction transaction = _pg.BeginTransaction())
            {
                List<string> cursors = new List<string>();
                call.Transaction = transaction;
                using (NpgsqlDataReader result = call.ExecuteReader())
                {
                    bool called = result.Read();
                    for (int i = 0; called && i < result.FieldCount; i++)
                    {
                        if (result.GetDataTypeName(i) != "refcursor")
                            values[result.GetName(i)] = result.GetValue(i);
                        else if (!result.IsDBNull(i))
                            cursors.Add(result.GetString(i));
                    }
                }
                foreach (string cursor in cursors)
                {
                    using (NpgsqlCommand fetch = new NpgsqlCommand("FETCH ALL FROM \"" + cursor.Replace("\"", "\"\"") + "\"", _pg, transaction))
                    using (NpgsqlDataReader rows = fetch.ExecuteReader())
                    {
                        Done(0xFF, 0x0011, 0xC1, ResultSet(rows));
                    }
                }
                transaction.Commit();
            }

            // The return status is always 0, unlike SQL Server, which sends the value the
            // procedure returns.
            _writer.Write((byte)0x79);
            _writer.Write(0);
            for (int i = 0; i < outputs.Count; i++)
            {
                object value;
                values.TryGetValue(outputNames[i].TrimStart('@'), out value);
                _writer.Write((byte)0xAC);
                _writer.Write((ushort)i);
                BVarChar(_writer, outputNames[i]);
                _writer.Write((byte)0x01);
                _writer.Write(0);
                _writer.Write((ushort)0);
                outputs[i].WriteInfo(_writer);
                outputs[i].WriteValue(_writer, value);
            }
            Done(0xFE, 0, 0, 0);
        }

        /// <summary>
        /// COLMETADATA and the ROWs of one result set; returns the row count.
        /// </summary>
        private long ResultSet(NpgsqlDataReader reader)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var columns = reader.GetColumnSchema();
            TdsType[] types = columns.Select((c, i) => TdsType.ForColumn(c, rows.Select(r => r[i] is decimal ? ((decimal)r[i]).Scale : 0).DefaultIfEmpty(0).Max())).ToArray();

            _writer.Write((byte)0x81);
            _writer.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                _writer.Write(0);
                _writer.Write((ushort)0x0009);
                types[i].WriteInfo(_writer);
                BVarChar(_writer, columns[i].ColumnName);
            }
            foreach (object[] row in rows)
            {
                _writer.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                    types[i].WriteValue(_writer, row[i]);
            }
            return rows.Count;
        }

        private void Error(int number, byte severity, string text)
        {
            Token(0xAA, body =>
            {
                body.Write(number);
                body.Write((byte)1);
                body.Write(severity);
                body.Write((ushort)text.Length);
                body.Write(Encoding.Unicode.GetBytes(text));
                BVarChar(body, "SqlServer stand-in");
                BVarChar(body, "");
                body.Write(0);
            });
        }

        private void Done(byte token, ushort status, ushort command, long count)
        {
            _writer.Write(token);
            _writer.Write(status);
            _writer.Write(command);
            _writer.Write(count);
        }

        /// <summary>
        /// A token whose body follows a 2-byte length.
        /// </summary>
        private void Token(byte token, Action<BinaryWriter> write)
        {
            MemoryStream body = new MemoryStream();
            write(new BinaryWriter(body));
            _writer.Write(token);
            _writer.Write((ushort)body.Length);
            _writer.Write(body.ToArray());
        }

        private static void BVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>
        /// A LOGIN7 field: offset and length in characters at the given place of the fixed part.
        /// </summary>
        private static byte[] Field(byte[] message, int at)
        {
            return message.Skip(BitConverter.ToUInt16(message, at)).Take(BitConverter.ToUInt16(message, at + 2) * 2).ToArray();
        }

        /// <summary>
        /// One client message: packets joined until the one marked last; null at end of stream.
        /// </summary>
        private byte[] Read(out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            status = 0;
            do
            {
                if (_stream.ReadAtLeast(header, 8, false) < 8)
                    return null;
                type = header[0];
                status |= header[1];
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (_stream.ReadAtLeast(payload, payload.Length, false) < payload.Length)
                    return null;
                message.Write(payload);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        /// <summary>
        /// Sends the reply as type 0x04 packets of at most 4096 bytes.
        /// </summary>
        private void Send()
        {
            byte[] data = _reply.ToArray();
            int at = 0;
            byte packet = 1;
            do
            {
                // Reply packets are cut at 4096 bytes whatever packet size the client asked for at
                // login, where SQL Server uses the size agreed at login.
                int length = Math.Min(4088, data.Length - at);
                bool last = at + length >= data.Length;
                _stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 });
                _stream.Write(data, at, length);
                at += length;
            }
            while (at < data.Length);
            _reply.SetLength(0);
        }
    }
}
