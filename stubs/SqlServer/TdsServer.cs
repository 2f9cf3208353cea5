/*
 * SQL Server stand-in: a TDS listener on 127.0.0.1 that speaks enough of MS-TDS for
 * System.Data.SqlClient with Encrypt=False and a SQL login. Each connection runs on its own
 * thread: PRELOGIN is answered with encryption not supported, LOGIN7 with LOGINACK and DONE, a SQL
 * batch with the result sets and errors that Statements computes from the catalog, and ATTENTION
 * with DONE (status 0x20), also while a statement is still running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public sealed class TdsServer : IDisposable
    {
        private readonly TcpListener _listener;

        public Catalog Catalog { get; private set; }

        public int Port { get; private set; }

        /// <summary>Port 0 takes a free port; Port tells which.</summary>
        public TdsServer(Catalog catalog, int port)
        {
            Catalog = catalog;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public string ConnectionString
        {
            get { return "Data Source=127.0.0.1," + Port + ";User ID=sa;Password=stand-in;Encrypt=False"; }
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is InvalidOperationException)
                {
                    return;
                }
                new Thread(() => new TdsSession(client, Catalog).Run()) { IsBackground = true }.Start();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }

    internal sealed class TdsSession
    {
        private const byte PacketBatch = 0x01, PacketAttention = 0x06, PacketLogin = 0x10, PacketPrelogin = 0x12, PacketReply = 0x04;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly Catalog _catalog;

        public TdsSession(TcpClient client, Catalog catalog)
        {
            _client = client;
            _stream = client.GetStream();
            _catalog = catalog;
        }

        public void Run()
        {
            using (_client)
            {
                try
                {
                    byte type;
                    byte[] message;
                    while (ReadMessage(out type, out message))
                    {
                        switch (type)
                        {
                            case PacketPrelogin:
                                Send(Prelogin());
                                break;
                            case PacketLogin:
                                // The LOGIN7 body is never read, so any user name and password get
                                // a LOGINACK; SQL Server checks the login and answers a wrong
                                // password with an error and no LOGINACK.
                                Send(LoginAck());
                                break;
                            case PacketBatch:
                                int headers = BitConverter.ToInt32(message, 0);
                                var text = Encoding.Unicode.GetString(message, headers, message.Length - headers);
                                Send(Reply(Statements.Execute(_catalog, text, AttentionArrived)));
                                break;
                            case PacketAttention:
                                Send(Done(DoneAttention, 0));
                                break;
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>Reads the packets of one message; the end of a message is status bit 0x01.</summary>
        private bool ReadMessage(out byte type, out byte[] message)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = 0;
            message = null;
            do
            {
                if (!ReadExactly(header))
                {
                    return false;
                }
                type = header[0];
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(payload))
                {
                    return false;
                }
                body.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            message = body.ToArray();
            return true;
        }

        private bool ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = _stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        /// <summary>True when the client has sent an ATTENTION while a statement runs.</summary>
        private bool AttentionArrived()
        {
            if (_client.Available < 8)
            {
                return false;
            }
            byte type;
            byte[] message;
            return ReadMessage(out type, out message) && type == PacketAttention;
        }

        private void Send(byte[] message)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, message.Length - offset);
                bool last = offset + length == message.Length;
                var packet = new byte[length + 8];
                packet[0] = PacketReply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                // Bytes 4 and 5, the SPID, stay zero here, whereas SQL Server puts the session's
                // process id there.
                packet[6] = packetId++;
                Array.Copy(message, offset, packet, 8, length);
                _stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < message.Length);
        }

        private static byte[] Prelogin()
        {
            // Options VERSION, ENCRYPTION (0x02: not supported), INSTOPT and MARS, then their data.
            var options = new[] { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
            var types = new byte[] { 0x00, 0x01, 0x02, 0x04 };
            var buffer = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                buffer.Write(new[] { types[i], (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[i].Length }, 0, 5);
                offset += options[i].Length;
            }
            buffer.WriteByte(0xFF);
            foreach (var option in options)
            {
                buffer.Write(option, 0, option.Length);
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// The reply holds only LOGINACK and DONE; SQL Server also sends ENVCHANGE tokens after
        /// login, for instance for the database and the packet size.
        /// </summary>
        private static byte[] LoginAck()
        {
            var name = Encoding.Unicode.GetBytes("SQL Server stand-in");
            var token = new BinaryWriter(new MemoryStream());
            token.Write((byte)0xAD);
            token.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            token.Write((byte)0x01);
            token.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            token.Write((byte)(name.Length / 2));
            token.Write(name);
            token.Write(new byte[] { 11, 0, 0, 0 });
            token.Write(Done(0, 0));
            return ((MemoryStream)token.BaseStream).ToArray();
        }

        private static byte[] Done(ushort status, long rows)
        {
            var done = new BinaryWriter(new MemoryStream());
            done.Write((byte)0xFD);
            done.Write(status);
            done.Write((ushort)0xC1);
            done.Write(rows);
            return ((MemoryStream)done.BaseStream).ToArray();
        }

        private static byte[] Reply(Answer answer)
        {
            if (answer.Cancelled)
            {
                return Done(DoneAttention, 0);
            }

            var reply = new BinaryWriter(new MemoryStream());
            foreach (var error in answer.Errors)
            {
                WriteError(reply, error.Number, error.Class, error.Message);
            }
            for (int i = 0; i < answer.Results.Count; i++)
            {
                WriteResult(reply, answer.Results[i]);
                bool last = i == answer.Results.Count - 1 && answer.Errors.Count == 0;
                reply.Write(Done((ushort)(DoneCount | (last ? 0 : DoneMore)), answer.Results[i].Rows.Count));
            }
            if (answer.Errors.Count > 0)
            {
                reply.Write(Done(DoneError, 0));
            }
            else if (answer.Results.Count == 0)
            {
                reply.Write(Done(0, 0));
            }
            return ((MemoryStream)reply.BaseStream).ToArray();
        }

        private static void WriteError(BinaryWriter reply, int number, byte errorClass, string message)
        {
            var server = "stand-in";
            reply.Write((byte)0xAA);
            reply.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            reply.Write(number);
            reply.Write((byte)1);
            reply.Write(errorClass);
            reply.Write((ushort)message.Length);
            reply.Write(Encoding.Unicode.GetBytes(message));
            reply.Write((byte)server.Length);
            reply.Write(Encoding.Unicode.GetBytes(server));
            reply.Write((byte)0);
            reply.Write(1);
        }

        /// <summary>
        /// COLMETADATA and ROW tokens. Column types: 'n' NVARCHAR(4000), 'i' int and 'b' bigint as
        /// INTN, 'f' float and 'r' real as FLTN; every column is nullable.
        /// </summary>
        private static void WriteResult(BinaryWriter reply, ResultSet result)
        {
            reply.Write((byte)0x81);
            reply.Write((ushort)result.Columns.Count);
            foreach (var column in result.Columns)
            {
                reply.Write(0);
                reply.Write((ushort)0x0001);
                switch (column.Type)
                {
                    case 'n':
                        reply.Write((byte)0xE7);
                        reply.Write((ushort)8000);
                        // Every NVARCHAR column gets this one fixed collation, whereas SQL Server
                        // sends each column's own collation.
                        reply.Write(Collation);
                        break;
                    case 'i':
                    case 'b':
                        reply.Write((byte)0x26);
                        reply.Write((byte)(column.Type == 'i' ? 4 : 8));
                        break;
                    default:
                        reply.Write((byte)0x6D);
                        reply.Write((byte)(column.Type == 'f' ? 8 : 4));
                        break;
                }
                reply.Write((byte)column.Name.Length);
                reply.Write(Encoding.Unicode.GetBytes(column.Name));
            }

            foreach (var row in result.Rows)
            {
                reply.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    var value = row[i];
                    switch (result.Columns[i].Type)
                    {
                        case 'n':
                            if (value == null)
                            {
                                reply.Write((ushort)0xFFFF);
                                break;
                            }
                            var text = Encoding.Unicode.GetBytes(Convert.ToString(value));
                            reply.Write((ushort)text.Length);
                            reply.Write(text);
                            break;
                        case 'i':
                            reply.Write((byte)(value == null ? 0 : 4));
                            if (value != null) reply.Write(Convert.ToInt32(value));
                            break;
                        case 'b':
                            reply.Write((byte)(value == null ? 0 : 8));
                            if (value != null) reply.Write(Convert.ToInt64(value));
                            break;
                        case 'f':
                            reply.Write((byte)(value == null ? 0 : 8));
                            if (value != null) reply.Write(Convert.ToDouble(value));
                            break;
                        default:
                            reply.Write((byte)(value == null ? 0 : 4));
                            if (value != null) reply.Write(Convert.ToSingle(value));
                            break;
                    }
                }
            }
        }
    }

    internal sealed class ResultSet
    {
        public readonly List<(string Name, char Type)> Columns = new List<(string Name, char Type)>();
        public readonly List<object[]> Rows = new List<object[]>();

        public ResultSet(params (string Name, char Type)[] columns)
        {
            Columns.AddRange(columns);
        }
    }

    internal sealed class Answer
    {
        public readonly List<ResultSet> Results = new List<ResultSet>();
        public readonly List<(int Number, byte Class, string Message)> Errors = new List<(int Number, byte Class, string Message)>();
        public bool Cancelled;

        public Answer Error(int number, string message)
        {
            Errors.Add((number, (byte)16, message));
            return this;
        }
    }
}
