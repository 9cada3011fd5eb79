/*
 * STAND-IN for SQL Server, which cannot run here. A listener on this machine that speaks just
 * enough of TDS 7.4 for SqlConnection and SqlCommand: pre-login without encryption, login, and one
 * sp_executesql call. It answers the UserExtendedProperties query from users.txt: the login's
 * database user, that user's roles followed recursively, and the extended properties defined on
 * each role or on the login, as columns Name, RoleName, ExtendedPropertyName and
 * ExtendedPropertyValue. It does not parse the SQL text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Dictionary<string, string> logins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string[]> members = new List<string[]>();
        private readonly List<string[]> properties = new List<string[]>();

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public TdsServer(int port, string dataFile)
        {
            foreach (string line in File.ReadAllLines(dataFile))
            {
                string[] f = line.Split('\t');
                if (f[0] == "login") logins[f[1]] = f[2];
                else if (f[0] == "member") members.Add(f);
                else if (f[0] == "property") properties.Add(f);
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Stop(); }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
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
                        // Any credentials in the login message are accepted without a check, where
                        // SQL Server authenticates them. Every RPC request gets the same result
                        // set from users.txt, whatever procedure or SQL text it names. SQL Server
                        // would run the statement instead. A SQL batch or other message gets only
                        // an empty DONE. An attention (0x06) gets no reply, though SQL Server
                        // answers one with a DONE that carries the attention flag.
                        if (type == 0x12) Send(stream, PreLoginResponse());
                        else if (type == 0x10) Send(stream, LoginResponse());
                        else if (type == 0x03) Send(stream, Result(LoginName(message)));
                        else if (type != 0x06) Send(stream, Done(0xFD, 0, 0));
                    }
                }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Rows of the query for one login, as the SQL batch computes them.
        /// </summary>
        public List<string[]> Rows(string login)
        {
            var rows = new List<string[]>();
            string user;
            if (login == null || !logins.TryGetValue(login, out user)) return rows;
            var roles = new List<string>();
            var found = new Queue<string>(new[] { user });
            while (found.Count > 0)
            {
                string member = found.Dequeue();
                foreach (string[] m in members.Where(m => m[1] == member && !roles.Contains(m[2])))
                {
                    roles.Add(m[2]);
                    found.Enqueue(m[2]);
                }
            }
            foreach (string role in roles)
            {
                var matches = properties.Where(p => string.Equals(p[1], role, StringComparison.OrdinalIgnoreCase) || p[1] == login).ToList();
                if (matches.Count == 0) rows.Add(new[] { role, null, null, null });
                foreach (string[] p in matches) rows.Add(new[] { role, p[1], p[2], p[3] });
            }
            return rows;
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = ReadExactly(stream, length - 8);
                if (body == null) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        private static void Send(Stream stream, byte[] payload)
        {
            const int size = 4096;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int chunk = Math.Min(size - 8, payload.Length - offset);
                bool last = offset + chunk == payload.Length;
                byte[] packet = new byte[chunk + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, chunk);
                stream.Write(packet, 0, packet.Length);
                offset += chunk;
            } while (offset < payload.Length);
            stream.Flush();
        }

        /// <summary>
        /// Encryption is always reported as not supported, so a connection whose client requires
        /// encryption cannot go ahead, unlike SQL Server, which can offer TLS.
        /// </summary>
        private static byte[] PreLoginResponse()
        {
            // Options: version, encryption (2 = not supported), instance, thread id, MARS off.
            byte[][] data = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            var w = new MemoryStream();
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                w.WriteByte((byte)i);
                w.WriteByte((byte)(offset >> 8)); w.WriteByte((byte)offset);
                w.WriteByte(0); w.WriteByte((byte)data[i].Length);
                offset += data[i].Length;
            }
            w.WriteByte(0xFF);
            foreach (byte[] d in data) w.Write(d, 0, d.Length);
            return w.ToArray();
        }

        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static byte[] LoginResponse()
        {
            var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            EnvChange(w, 1, Text("master"), Text("master"));
            EnvChange(w, 7, Bytes(Collation), Bytes(new byte[0]));
            EnvChange(w, 4, Text("4096"), Text("4096"));
            byte[] name = Text("SqlServerStandIn");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + name.Length + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write(name);
            w.Write(new byte[] { 16, 0, 0, 0 });
            w.Write(Done(0xFD, 0, 0));
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        /// <summary>B_VARCHAR: a character count and UTF-16 text.</summary>
        private static byte[] Text(string s)
        {
            return new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();
        }

        private static byte[] Bytes(byte[] b)
        {
            return new[] { (byte)b.Length }.Concat(b).ToArray();
        }

        private static byte[] Done(byte token, ushort status, long count)
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0xC1);
            w.Write(count);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private byte[] Result(string login)
        {
            string[] columns = { "Name", "RoleName", "ExtendedPropertyName", "ExtendedPropertyValue" };
            List<string[]> rows = Rows(login);
            var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            w.Write((byte)0x81);
            w.Write((ushort)columns.Length);
            foreach (string column in columns)
            {
                w.Write(0u);
                w.Write((ushort)0x0001);
                w.Write((byte)0xE7);
                w.Write((ushort)512);
                w.Write(Collation);
                w.Write(Text(column));
            }
            foreach (string[] row in rows)
            {
                w.Write((byte)0xD1);
                foreach (string value in row)
                {
                    if (value == null) { w.Write((ushort)0xFFFF); continue; }
                    byte[] bytes = Encoding.Unicode.GetBytes(value);
                    w.Write((ushort)bytes.Length);
                    w.Write(bytes);
                }
            }
            w.Write(Done(0xFF, 0x10, rows.Count));
            w.Write((byte)0x79);
            w.Write(0);
            w.Write(Done(0xFE, 0, 0));
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        /// <summary>
        /// Reads the @LoginName value from an RPC request; null when the call carries none.
        /// </summary>
        private static string LoginName(byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.ReadBytes((int)r.ReadUInt32() - 4);
            if (r.ReadUInt16() == 0xFFFF) r.ReadUInt16();
            else r.BaseStream.Position -= 2;
            r.ReadUInt16();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                string value = ReadValue(r);
                if (name == "@LoginName") return value;
            }
            return null;
        }

        /// <summary>
        /// Reads one parameter value of the character types that SqlCommand sends for strings.
        /// </summary>
        private static string ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type != 0xE7 && type != 0xEF) throw new IOException("The stand-in reads only nvarchar parameters.");
            ushort max = r.ReadUInt16();
            r.ReadBytes(5);
            if (max != 0xFFFF)
            {
                ushort length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var data = new MemoryStream();
            uint chunk;
            while ((chunk = r.ReadUInt32()) != 0) data.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
            return Encoding.Unicode.GetString(data.ToArray());
        }
    }
}
