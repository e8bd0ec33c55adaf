// Stand-in for SQL Server in the tests: no server can be had on this machine. It listens on
// 127.0.0.1 and speaks just the TDS that System.Data.SqlClient under Mono and Entity Framework 6
// send for the database diagnostics, answering from the databases that its caller gives it.
// Any other statement gets an error, so a change in the project's SQL shows as a failing test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WpfAsystentRecoveryTools.Tests
{
    public class StubDatabase
    {
        public StubDatabase(string name, bool readCommittedSnapshot, Dictionary<string, string> konfiguracja)
        {
            Name = name;
            ReadCommittedSnapshot = readCommittedSnapshot;
            Konfiguracja = konfiguracja;
        }

        public string Name { get; }
        public bool ReadCommittedSnapshot { get; }
        /// <summary>
        /// Rows of [dbo].[Konfiguracja]: Pole to Wartosc.
        /// </summary>
        public Dictionary<string, string> Konfiguracja { get; }
    }

    public sealed class SqlServerStub : IDisposable
    {
        private const string DefaultDatabase = "master";
        private const int EngineEditionEnterprise = 3;
        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Dictionary<string, Type> ColumnTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            ["Pole"] = typeof(string),
            ["Wartosc"] = typeof(string),
            ["name"] = typeof(string),
            ["is_read_committed_snapshot_on"] = typeof(bool)
        };

        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Dictionary<string, StubDatabase> _databases;

        public SqlServerStub(params StubDatabase[] databases)
        {
            _databases = databases.ToDictionary(database => database.Name, StringComparer.OrdinalIgnoreCase);
            _listener.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Dispose()
        {
            _listener.Stop();
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            var loginDatabase = DefaultDatabase;
            var database = DefaultDatabase;

            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        var message = ReadMessage(stream, out var type, out var status);
                        var reply = new BinaryWriter(new MemoryStream());

                        // A pooled connection's first message asks to reset the session.
                        if ((status & 0x18) != 0)
                        {
                            database = loginDatabase;
                        }

                        switch (type)
                        {
                            case 0x12: // PRELOGIN: version 13.0 and no encryption
                                // The reply is fixed and ignores what the client sent, whereas SQL
                                // Server states its own version and answers the client's
                                // encryption request.
                                reply.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 13, 0, 0, 0, 0, 0, 0x02 });
                                break;
                            case 0x10: // LOGIN7
                                database = loginDatabase = Login(message, reply);
                                break;
                            case 0x01: // SQL batch
                                var skip = BitConverter.ToInt32(message, 0);
                                Run(Encoding.Unicode.GetString(message, skip, message.Length - skip),
                                    new Dictionary<string, string>(), ref database, reply, 0xFD, 0);
                                break;
                            case 0x03: // RPC
                                RunRpc(message, ref database, reply);
                                break;
                            default:
                                return;
                        }

                        Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    }
                }
                catch (Exception)
                {
                    // The client closed the connection, or sent what the stub does not read:
                    // either way the connection ends.
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type, out byte status)
        {
            var message = new MemoryStream();

            do
            {
                var header = ReadExactly(stream, 8);
                type = header[0];
                status = header[1];
                // The packet length is big-endian and counts the header.
                var length = (header[2] << 8 | header[3]) - 8;
                message.Write(ReadExactly(stream, length), 0, length);
            }
            while ((status & 0x01) == 0);

            return message.ToArray();
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];

            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new IOException("Connection closed.");
                }
                read += n;
            }

            return buffer;
        }

        private static void Send(Stream stream, byte[] payload)
        {
            const int chunk = 4096 - 8;
            byte packetId = 1;

            for (var offset = 0; offset < payload.Length || offset == 0; offset += chunk)
            {
                var length = Math.Min(chunk, payload.Length - offset);
                var last = offset + length >= payload.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(payload, offset, length);
                if (last)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Accepts any login; only the database that it asks for must be held.
        /// </summary>
        private string Login(byte[] message, BinaryWriter reply)
        {
            var database = ReadString(message, 68);
            database = string.IsNullOrEmpty(database) ? DefaultDatabase : database;

            if (database != DefaultDatabase && _databases.ContainsKey(database) == false)
            {
                WriteError(reply, 4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
                WriteDone(reply, 0xFD, 0x02, 0);
                return database;
            }

            WriteEnvChange(reply, 1, database);
            WriteToken(reply, 0xE3, body =>
            {
                body.Write((byte)7);
                body.Write((byte)Collation.Length);
                body.Write(Collation);
                body.Write((byte)0);
            });
            WriteToken(reply, 0xAD, body =>
            {
                body.Write((byte)1);
                body.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                WriteBVarChar(body, "SqlServerStub");
                body.Write(new byte[] { 13, 0, 0, 0 });
            });
            WriteDone(reply, 0xFD, 0, 0);
            return database;
        }

        /// <summary>
        /// Reads a LOGIN7 string from its offset and length pair at the given position.
        /// </summary>
        private static string ReadString(byte[] message, int position)
        {
            return Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, position), 2 * BitConverter.ToUInt16(message, position + 2));
        }

        /// <summary>
        /// Serves sp_executesql: its statement, its declarations, then the named values, all
        /// sent as nvarchar.
        /// </summary>
        private void RunRpc(byte[] message, ref string database, BinaryWriter reply)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.ReadBytes(reader.ReadInt32() - 4);

            var nameLength = reader.ReadUInt16();
            var procedure = nameLength == 0xFFFF ? reader.ReadUInt16().ToString() : Encoding.Unicode.GetString(reader.ReadBytes(2 * nameLength));
            reader.ReadUInt16();

            var values = new List<KeyValuePair<string, string>>();
            while (reader.BaseStream.Position < message.Length)
            {
                var name = Encoding.Unicode.GetString(reader.ReadBytes(2 * reader.ReadByte()));
                reader.ReadByte();
                if (reader.ReadByte() != 0xE7)
                {
                    throw new NotSupportedException("Only nvarchar parameters are served.");
                }
                reader.ReadBytes(2 + Collation.Length);
                var length = reader.ReadUInt16();
                values.Add(new KeyValuePair<string, string>(name, length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length))));
            }

            if (procedure != "10" && procedure != "sp_executesql")
            {
                WriteError(reply, 2812, 16, $"Could not find stored procedure '{procedure}'.");
                WriteDone(reply, 0xFE, 0x02, 0);
                return;
            }

            // As SQL Server does: the statement ends in DONEINPROC, then the return status and
            // DONEPROC.
            Run(values[0].Value, values.Skip(2).ToDictionary(value => value.Key, value => value.Value), ref database, reply, 0xFF, 0x01);
            reply.Write((byte)0x79);
            reply.Write(0);
            WriteDone(reply, 0xFE, 0, 0);
        }

        private void Run(string sql, Dictionary<string, string> parameters, ref string database, BinaryWriter reply, byte doneToken, ushort more)
        {
            try
            {
                var use = Regex.Match(sql, @"^\s*use \[(.+)\]\s*$", RegexOptions.IgnoreCase);
                var select = Regex.Match(sql, @"^\s*SELECT\s+(TOP \((?<top>\d+)\)\s+)?(?<columns>.+?)\s+FROM\s+(?<table>\[\w+\]\.\[\w+\])(\s+AS\s+\[\w+\])?\s+WHERE\s+(?<left>.+?)\s*=\s*(?<right>.+?)\s*$", RegexOptions.Singleline);
                var serverProperty = Regex.Match(sql, @"^\s*select (cast\()?serverproperty\('(?<name>\w+)'\)", RegexOptions.IgnoreCase);

                if (use.Success)
                {
                    var name = use.Groups[1].Value.Replace("]]", "]");
                    if (name != DefaultDatabase && _databases.ContainsKey(name) == false)
                    {
                        throw new ServerError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
                    }
                    WriteEnvChange(reply, 1, name, database);
                    database = name;
                    WriteDone(reply, doneToken, more, 0);
                }
                else if (select.Success)
                {
                    var columns = select.Groups["columns"].Value.Split(',')
                        .Select(column => Regex.Match(column, @"^\s*(\[\w+\]\.)?\[(?<name>\w+)\](\s+AS\s+\[(?<alias>\w+)\])?\s*$"))
                        .Select(column => column.Success ? column : throw new ServerError(102, $"Incorrect syntax near '{column}'."))
                        .Select(column => new
                        {
                            Name = column.Groups["name"].Value,
                            Alias = column.Groups["alias"].Success ? column.Groups["alias"].Value : column.Groups["name"].Value,
                            Type = ColumnTypes.TryGetValue(column.Groups["name"].Value, out var type) ? type : throw new ServerError(207, $"Invalid column name '{column.Groups["name"].Value}'.")
                        })
                        .ToArray();
                    // Equals compares strings ordinally, so 'asystent' does not match 'Asystent'
                    // here, although SQL Server under the CI collation this stub reports would
                    // match them.
                    var rows = Table(select.Groups["table"].Value, database)
                        .Where(row => Equals(Operand(select.Groups["left"].Value, row, parameters), Operand(select.Groups["right"].Value, row, parameters)))
                        .Take(select.Groups["top"].Success ? int.Parse(select.Groups["top"].Value) : int.MaxValue)
                        .Select(row => columns.Select(column => Column(row, column.Name)).ToArray())
                        .ToArray();
                    WriteResult(reply, columns.Select(column => column.Alias).ToArray(), columns.Select(column => column.Type).ToArray(), rows);
                    WriteDone(reply, doneToken, (ushort)(more | 0x10), rows.Length);
                }
                else if (serverProperty.Success && serverProperty.Groups["name"].Value == "EngineEdition")
                {
                    // Always 3 here; SQL Server reports the edition it actually runs.
                    WriteResult(reply, new[] { "" }, new[] { typeof(int) }, new[] { new object[] { EngineEditionEnterprise } });
                    WriteDone(reply, doneToken, (ushort)(more | 0x10), 1);
                }
                else
                {
                    throw new ServerError(102, $"The stub does not serve this statement: {sql}");
                }
            }
            catch (ServerError error)
            {
                WriteError(reply, error.Number, 16, error.Message);
                WriteDone(reply, doneToken, (ushort)(more | 0x02), 0);
            }
        }

        private IEnumerable<Dictionary<string, object>> Table(string name, string database)
        {
            if (name == "[sys].[databases]")
            {
                // Lists only the databases given to the constructor, with no master row, so a
                // lookup of master's flag finds nothing here, unlike SQL Server.
                return _databases.Values.Select(held => new Dictionary<string, object>
                {
                    ["name"] = held.Name,
                    ["is_read_committed_snapshot_on"] = held.ReadCommittedSnapshot
                });
            }

            if (name == "[dbo].[Konfiguracja]" && _databases.TryGetValue(database, out var current))
            {
                return current.Konfiguracja.Select(row => new Dictionary<string, object>
                {
                    ["Pole"] = row.Key,
                    ["Wartosc"] = row.Value
                });
            }

            throw new ServerError(208, $"Invalid object name '{name}'.");
        }

        private static object Column(Dictionary<string, object> row, string name)
        {
            return row.TryGetValue(name, out var value) ? value : throw new ServerError(207, $"Invalid column name '{name}'.");
        }

        /// <summary>
        /// A column such as [Extent1].[Pole], a parameter such as @name, or a literal such as
        /// N'WersjaDb'.
        /// </summary>
        private static object Operand(string text, Dictionary<string, object> row, Dictionary<string, string> parameters)
        {
            var column = Regex.Match(text, @"^(\[\w+\]\.)?\[(\w+)\]$");
            var literal = Regex.Match(text, @"^N?'(.*)'$", RegexOptions.Singleline);

            if (column.Success)
            {
                return Column(row, column.Groups[2].Value);
            }

            if (literal.Success)
            {
                return literal.Groups[1].Value.Replace("''", "'");
            }

            return parameters.TryGetValue(text, out var value) ? value : throw new ServerError(137, $"Must declare the scalar variable \"{text}\".");
        }

        private static void WriteResult(BinaryWriter reply, string[] names, Type[] types, object[][] rows)
        {
            reply.Write((byte)0x81);
            reply.Write((ushort)names.Length);
            for (var i = 0; i < names.Length; i++)
            {
                reply.Write(0u);
                reply.Write((ushort)1);
                if (types[i] == typeof(string))
                {
                    reply.Write((byte)0xE7);
                    reply.Write((ushort)8000);
                    reply.Write(Collation);
                }
                else if (types[i] == typeof(bool))
                {
                    reply.Write(new byte[] { 0x68, 1 });
                }
                else
                {
                    reply.Write((byte)0x38);
                }
                WriteBVarChar(reply, names[i]);
            }

            foreach (var row in rows)
            {
                reply.Write((byte)0xD1);
                foreach (var value in row)
                {
                    if (value is string text)
                    {
                        reply.Write((ushort)(2 * text.Length));
                        reply.Write(Encoding.Unicode.GetBytes(text));
                    }
                    else if (value is bool flag)
                    {
                        reply.Write((byte)1);
                        reply.Write(flag);
                    }
                    else if (value is int number)
                    {
                        reply.Write(number);
                    }
                    else
                    {
                        reply.Write((ushort)0xFFFF);
                    }
                }
            }
        }

        private static void WriteEnvChange(BinaryWriter reply, byte type, string newValue, string oldValue = "")
        {
            WriteToken(reply, 0xE3, body =>
            {
                body.Write(type);
                WriteBVarChar(body, newValue);
                WriteBVarChar(body, oldValue);
            });
        }

        private static void WriteError(BinaryWriter reply, int number, byte severity, string message)
        {
            WriteToken(reply, 0xAA, body =>
            {
                body.Write(number);
                body.Write((byte)1);
                body.Write(severity);
                body.Write((ushort)message.Length);
                body.Write(Encoding.Unicode.GetBytes(message));
                WriteBVarChar(body, "SqlServerStub");
                WriteBVarChar(body, "");
                body.Write(1);
            });
        }

        private static void WriteDone(BinaryWriter reply, byte token, ushort status, long rowCount)
        {
            reply.Write(token);
            reply.Write(status);
            reply.Write((ushort)0);
            reply.Write(rowCount);
        }

        /// <summary>
        /// Writes a token whose body is preceded by its two-byte length.
        /// </summary>
        private static void WriteToken(BinaryWriter reply, byte token, Action<BinaryWriter> writeBody)
        {
            var body = new MemoryStream();
            writeBody(new BinaryWriter(body));
            reply.Write(token);
            reply.Write((ushort)body.Length);
            reply.Write(body.ToArray());
        }

        private static void WriteBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private class ServerError : Exception
        {
            public ServerError(int number, string message) : base(message)
            {
                Number = number;
            }

            public int Number { get; }
        }
    }
}
