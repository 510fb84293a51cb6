// Stand-in for SQL Server, not a database server: answers SqlClient over TDS 7.4 (MS-TDS) on
// 127.0.0.1 with only what the migration program's calls need, and runs the SQL through SqlEngine.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    public sealed class TdsServer : IDisposable
    {
        private const int PacketSize = 4096;
        private const byte Reply = 0x04;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409 with its comparison flags, then the sort id.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpListener listener;

        public SqlEngine Engine { get; }
        public int Port { get; }

        /// <summary>Runs the scripts against the database file, then listens on 127.0.0.1:port (0 for any free port).</summary>
        public TdsServer(int port, string databaseFile, params string[] scripts)
        {
            Engine = new SqlEngine(databaseFile);
            foreach (string script in scripts)
            {
                Engine.Execute(script, Array.Empty<KeyValuePair<string, object>>());
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _ = AcceptAsync();
        }

        public void Dispose() => listener.Stop();

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (ReadMessage(stream, out byte type, out byte[] message))
                    {
                        // Only prelogin, login, SQL batch, RPC and attention requests are handled;
                        // any other type, such as a bulk load or a transaction manager request,
                        // gets error 50000, where SQL Server would carry it out.
                        byte[] reply = type switch
                        {
                            0x12 => PreLoginReply(),
                            0x10 => LoginReply(),
                            0x01 => Run(Encoding.Unicode.GetString(message[SkipAllHeaders(message)..]), new List<KeyValuePair<string, object>>()),
                            0x03 => RunRpc(message),
                            0x06 => Tokens(w => Done(w, DoneAttention, 0)),
                            _ => Tokens(w => Error(w, 50000, $"Request type 0x{type:X2} is not supported by the stand-in.")),
                        };
                        WriteMessage(stream, reply);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>Reads the packets of one message up to the one marked end of message.</summary>
        private static bool ReadMessage(Stream stream, out byte type, out byte[] message)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadExactly(stream, header, 8))
                {
                    message = null;
                    return false;
                }
                type = header[0];
                var data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, data, data.Length))
                {
                    message = null;
                    return false;
                }
                body.Write(data);
                // Status bit 0x01 ends the message; the reset-connection bits of a pooled connection are ignored.
                if ((header[1] & 0x01) != 0)
                {
                    message = body.ToArray();
                    return true;
                }
            }
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        private static void WriteMessage(Stream stream, byte[] message)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, message.Length - offset);
                bool last = offset + length == message.Length;
                var packet = new byte[length + 8];
                packet[0] = Reply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Buffer.BlockCopy(message, offset, packet, 8, length);
                stream.Write(packet);
                offset += length;
            }
            while (offset < message.Length);
        }

        /// <summary>VERSION and ENCRYPTION (not supported), so SqlClient goes on without TLS.</summary>
        private static byte[] PreLoginReply() => new byte[]
        {
            0x00, 0x00, 0x0B, 0x00, 0x06,
            0x01, 0x00, 0x11, 0x00, 0x01,
            0xFF,
            16, 0, 0x03, 0xE8, 0, 0,
            0x02,
        };

        /// <summary>Any SQL login is accepted: LOGINACK, ENVCHANGE for database, collation and packet size, DONE.</summary>
        private static byte[] LoginReply() => Tokens(w =>
        {
            WithLength(w, 0xAD, body =>
            {
                body.Write((byte)1);
                body.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                BVarChar(body, "SQL Server stand-in");
                body.Write(new byte[] { 16, 0, 0x03, 0xE8 });
            });
            WithLength(w, 0xE3, body =>
            {
                body.Write((byte)1);
                // The current database is always reported as master, whatever database the login
                // asked for, unlike SQL Server, which switches to that database.
                BVarChar(body, "master");
                BVarChar(body, "master");
            });
            WithLength(w, 0xE3, body =>
            {
                body.Write((byte)7);
                body.Write((byte)Collation.Length);
                body.Write(Collation);
                body.Write((byte)0);
            });
            WithLength(w, 0xE3, body =>
            {
                body.Write((byte)4);
                // The packet size is always 4096, whatever size the login requested, where SQL
                // Server takes the client's size.
                BVarChar(body, PacketSize.ToString());
                BVarChar(body, PacketSize.ToString());
            });
            Done(w, 0, 0);
        });

        /// <summary>sp_executesql (ProcID 10): the statement, the declarations, then the named values.</summary>
        private byte[] RunRpc(byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.BaseStream.Position = SkipAllHeaders(message);
            ushort nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? reader.ReadUInt16().ToString() : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            // Only sp_executesql is run; any other procedure, including system procedures SQL
            // Server has, gets error 2812.
            if (procedure != "10" && !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                return Tokens(w => Error(w, 2812, $"Could not find stored procedure '{procedure}'."));
            }
            reader.ReadUInt16();
            var values = new List<(string Name, bool Supplied, object Value)>();
            while (reader.BaseStream.Position < message.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                byte status = reader.ReadByte();
                values.Add((name, (status & 0x02) == 0, ReadValue(reader)));
            }
            string sql = (string)values[0].Value;
            var missing = values.Skip(2).FirstOrDefault(value => !value.Supplied);
            if (missing.Name != null)
            {
                return Tokens(w => Error(w, 8178, $"The parameterized query '({values[1].Value}){sql}' expects the parameter '{missing.Name}', which was not supplied."));
            }
            return Run(sql, values.Skip(2).Select(value => new KeyValuePair<string, object>(value.Name, value.Value)).ToList());
        }

        /// <summary>TYPE_INFO and value of the parameter types that SqlClient sends for this program.</summary>
        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0xE7:
                    ushort maxLength = reader.ReadUInt16();
                    reader.ReadBytes(Collation.Length);
                    if (maxLength != 0xFFFF)
                    {
                        ushort length = reader.ReadUInt16();
                        return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
                    }
                    if (reader.ReadUInt64() == ulong.MaxValue)
                    {
                        return null;
                    }
                    var text = new MemoryStream();
                    for (uint chunk; (chunk = reader.ReadUInt32()) != 0;)
                    {
                        text.Write(reader.ReadBytes((int)chunk));
                    }
                    return Encoding.Unicode.GetString(text.ToArray());
                case 0x24:
                    reader.ReadByte();
                    return reader.ReadByte() == 0 ? null : new Guid(reader.ReadBytes(16));
                case 0x26:
                    reader.ReadByte();
                    return reader.ReadByte() switch
                    {
                        0 => null,
                        1 => (object)reader.ReadByte(),
                        2 => reader.ReadInt16(),
                        4 => reader.ReadInt32(),
                        _ => reader.ReadInt64(),
                    };
                default:
                    // An unlisted parameter type throws out of Serve, which catches only
                    // IOException, so the connection closes with no reply, where SQL Server
                    // accepts every documented type.
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported by the stand-in.");
            }
        }

        private static int SkipAllHeaders(byte[] message) => BitConverter.ToInt32(message, 0);

        /// <summary>Each result set as COLMETADATA, ROW and DONE with its count, or one DONE with the rows changed.</summary>
        private byte[] Run(string sql, List<KeyValuePair<string, object>> parameters)
        {
            Outcome outcome;
            try
            {
                outcome = Engine.Execute(sql, parameters);
            }
            catch (Exception ex)
            {
                // Every engine failure is reported as error 50000 with the exception's message,
                // where SQL Server gives each error its own number, such as 207 for an unknown
                // column.
                return Tokens(w => Error(w, 50000, ex.Message));
            }
            return Tokens(w =>
            {
                for (int i = 0; i < outcome.Results.Count; i++)
                {
                    WriteResult(w, outcome.Results[i]);
                    Done(w, (ushort)(DoneCount | (i < outcome.Results.Count - 1 ? DoneMore : 0)), outcome.Results[i].Rows.Count);
                }
                if (outcome.Results.Count == 0)
                {
                    Done(w, outcome.RecordsAffected < 0 ? (ushort)0 : DoneCount, Math.Max(outcome.RecordsAffected, 0));
                }
            });
        }

        private static void WriteResult(BinaryWriter w, ResultSet result)
        {
            w.Write((byte)0x81);
            w.Write((ushort)result.Names.Count);
            for (int i = 0; i < result.Names.Count; i++)
            {
                w.Write(0u);
                // Every column is flagged nullable whatever its declaration, unlike SQL Server,
                // which reports each column's own nullability.
                w.Write((ushort)0x0001);
                w.Write(TypeInfo(result.Types[i]));
                BVarChar(w, result.Names[i]);
            }
            foreach (object[] row in result.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    switch (SqlEngine.ToClrValue(result.Types[i], row[i]))
                    {
                        case null when TypeInfo(result.Types[i])[0] != 0xE7:
                            w.Write((byte)0);
                            break;
                        case null:
                            w.Write(ulong.MaxValue);
                            break;
                        case Guid guid:
                            w.Write((byte)16);
                            w.Write(guid.ToByteArray());
                            break;
                        case bool bit:
                            w.Write((byte)1);
                            w.Write(bit);
                            break;
                        case int number:
                            w.Write((byte)4);
                            w.Write(number);
                            break;
                        case long number:
                            w.Write((byte)8);
                            w.Write(number);
                            break;
                        case string text:
                            byte[] bytes = Encoding.Unicode.GetBytes(text);
                            w.Write((ulong)bytes.Length);
                            if (bytes.Length > 0)
                            {
                                w.Write((uint)bytes.Length);
                                w.Write(bytes);
                            }
                            w.Write(0u);
                            break;
                    }
                }
            }
        }

        /// <summary>TYPE_INFO for a declared column type: GUID, BITN, INTN(4 or 8), else NVARCHAR(max) with the collation.</summary>
        private static byte[] TypeInfo(string declaredType) => declaredType switch
        {
            "uniqueidentifier" => new byte[] { 0x24, 16 },
            "bit" => new byte[] { 0x68, 1 },
            "int" or "integer" => new byte[] { 0x26, 4 },
            "bigint" => new byte[] { 0x26, 8 },
            _ => new byte[] { 0xE7, 0xFF, 0xFF }.Concat(Collation).ToArray(),
        };

        private static byte[] Tokens(Action<BinaryWriter> write)
        {
            var buffer = new MemoryStream();
            using (var w = new BinaryWriter(buffer))
            {
                write(w);
            }
            return buffer.ToArray();
        }

        private static void WithLength(BinaryWriter w, byte token, Action<BinaryWriter> write)
        {
            byte[] body = Tokens(write);
            w.Write(token);
            w.Write((ushort)body.Length);
            w.Write(body);
        }

        private static void Done(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        /// <summary>ERROR of class 16 and a DONE with the error bit, so that SqlClient throws SqlException.</summary>
        private static void Error(BinaryWriter w, int number, string text)
        {
            WithLength(w, 0xAA, body =>
            {
                body.Write(number);
                body.Write((byte)1);
                body.Write((byte)16);
                body.Write((ushort)text.Length);
                body.Write(Encoding.Unicode.GetBytes(text));
                BVarChar(body, "stand-in");
                BVarChar(body, "");
                body.Write(1);
            });
            Done(w, DoneError, 0);
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
