// Stand-in for SQL Server holding TFS's work item tracking database (TfsWorkItemTracking): a small
// TDS 7.4 server on 127.0.0.1:1433, run inside the process of the TFS stand-in, that answers
// PRELOGIN (no encryption), LOGIN7 (the integrated-security ticket is accepted unchecked), SQL
// batches and sp_executesql calls, running their UPDATE statements on the stand-in's revisions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.SqlServer
{
    internal class TdsServer
    {
        private readonly WorkItemStore store;

        private TdsServer(WorkItemStore store)
        {
            this.store = store;
        }

        /// <summary>Listens on 127.0.0.1:port for the store's database, unless another process already does.</summary>
        internal static void Start(WorkItemStore store, int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
            }
            catch (SocketException)
            {
                return;
            }
            TdsServer server = new TdsServer(store);
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => server.Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        switch (type)
                        {
                            case 0x12: Send(stream, PreLoginReply()); break;
                            case 0x10: Send(stream, LoginReply()); break;
                            case 0x01: Send(stream, Run(Encoding.Unicode.GetString(message, SkipHeaders(message), message.Length - SkipHeaders(message)), null, false)); break;
                            case 0x03: Send(stream, RunRpc(message)); break;
                            // Any other message, an attention signal included, gets a bare DONE
                            // with no status bits; SQL Server answers an attention with the
                            // DONE_ATTN status bit set.
                            default: Send(stream, Done(0xFD, 0, 0)); break;
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header, 8)) return null;
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, body, body.Length)) return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0) return false;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] payload)
        {
            byte[] packet = new byte[payload.Length + 8];
            // Every reply goes out as one packet marked end of message; SQL Server splits a reply
            // into packets of the size agreed at login.
            packet[0] = 0x04;
            packet[1] = 0x01;
            packet[2] = (byte)(packet.Length >> 8);
            packet[3] = (byte)packet.Length;
            packet[6] = 1;
            payload.CopyTo(packet, 8);
            stream.Write(packet, 0, packet.Length);
        }

        private static byte[] PreLoginReply()
        {
            // VERSION at 11 (6 bytes), ENCRYPTION at 17 (1 byte: not supported), terminator
            return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 };
        }

        private static byte[] LoginReply()
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            string program = "Microsoft SQL Server";
            // Only LOGINACK, one collation ENVCHANGE and DONE are sent; SQL Server also sends
            // ENVCHANGE tokens for the database, language and packet size, as well as INFO
            // messages.
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            writer.Write((byte)program.Length);
            writer.Write(Encoding.Unicode.GetBytes(program));
            writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            // ENVCHANGE: collation Latin1_General_CI_AS
            writer.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            writer.Write(Done(0xFD, 0, 0));
            return reply.ToArray();
        }

        private static byte[] Done(byte token, ushort status, long rows)
        {
            MemoryStream done = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(done);
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0xC5);
            writer.Write(rows);
            return done.ToArray();
        }

        private static byte[] Error(SqlError error)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(body);
            writer.Write(error.Number);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)error.Message.Length);
            writer.Write(Encoding.Unicode.GetBytes(error.Message));
            writer.Write((byte)"localhost".Length);
            writer.Write(Encoding.Unicode.GetBytes("localhost"));
            writer.Write((byte)0);
            writer.Write(1);
            byte[] token = new byte[body.Length + 3];
            token[0] = 0xAA;
            BitConverter.GetBytes((ushort)body.Length).CopyTo(token, 1);
            body.ToArray().CopyTo(token, 3);
            return token;
        }

        private static int SkipHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private byte[] Run(string statement, Dictionary<string, object> parameters, bool rpc)
        {
            MemoryStream reply = new MemoryStream();
            ushort status = 0x0010;
            long rows = 0;
            try
            {
                lock (store)
                {
                    rows = new SqlUpdate(statement, parameters).Execute(store);
                }
            }
            catch (SqlError error)
            {
                byte[] token = Error(error);
                reply.Write(token, 0, token.Length);
                status = 0x0002;
            }
            if (rpc)
            {
                reply.Write(new byte[] { 0x79, 0, 0, 0, 0 }, 0, 5);
            }
            byte[] done = Done(rpc ? (byte)0xFE : (byte)0xFD, status, rows);
            reply.Write(done, 0, done.Length);
            return reply.ToArray();
        }

        /// <summary>sp_executesql: the statement, the parameter declarations, then the named parameters.</summary>
        private byte[] RunRpc(byte[] message)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message));
            reader.BaseStream.Position = SkipHeaders(message);
            ushort nameLength = reader.ReadUInt16();
            // Whatever procedure is called, by name or by ID, is run here as sp_executesql with
            // its first parameter taken as the statement; SQL Server runs the procedure that is
            // named.
            if (nameLength == 0xFFFF)
            {
                reader.ReadUInt16();
            }
            else
            {
                reader.ReadBytes(nameLength * 2);
            }
            reader.ReadUInt16();
            List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
            }
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i < values.Count; i++)
            {
                parameters[values[i].Key] = values[i].Value;
            }
            return Run((string)values[0].Value, parameters, true);
        }

        /// <summary>An NVARCHAR parameter, as SqlClient sends strings.</summary>
        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type != 0xE7)
            {
                // Any other parameter type ends the connection here, since Serve catches the
                // IOException and closes the client, while SQL Server accepts every TDS type.
                throw new IOException("TDS type " + type + " is not supported by the stand-in.");
            }
            reader.ReadBytes(2 + 5);
            ushort length = reader.ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
        }

    }
}
