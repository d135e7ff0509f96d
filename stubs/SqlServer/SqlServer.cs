// Stand-in for Microsoft SQL Server, which cannot run here; not part of the program.
// Speaks just enough TDS 7.4 on 127.0.0.1 for System.Data.SqlClient: PRELOGIN without
// encryption, a LOGIN7 checked against the user and password given at start, the
// program's catalogue query answered from a catalogue file, an error for anything else.
// Usage: SqlServer <port> <user> <password> <catalogue file>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    class SqlServer
    {
        /// <summary>
        /// Only a batch whose trimmed text equals this statement, ignoring case, gets rows. Any
        /// other statement gets error 208, where SQL Server would run it.
        /// </summary>
        const String CatalogueQuery = "select dbid,a.name,state_desc from sysdatabases a, sys.databases b where a.name = b.name";
        const int MaxPacket = 4096;

        static String user;
        static String password;
        static String cataloguePath;

        static void Main(string[] args)
        {
            user = args[1];
            password = args[2];
            cataloguePath = args[3];
            TcpListener listener = new TcpListener(IPAddress.Loopback, Int32.Parse(args[0]));
            listener.Start();
            Console.WriteLine(String.Format("SQL Server stand-in listening on 127.0.0.1:{0}", args[0]));
            while (true)
            {
                // Clients are served one after another on this thread, so a second connection
                // waits until the first one closes, while SQL Server serves them at once.
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(String.Format("Connection ended: {0}", e.Message));
                    }
                }
            }
        }

        static void Serve(NetworkStream stream)
        {
            byte type;
            byte[] message;
            while ((message = ReadMessage(stream, out type)) != null)
            {
                MemoryStream answer = new MemoryStream();
                if (type == 0x12)
                {
                    // PRELOGIN: VERSION and ENCRYPTION options, encryption not supported.
                    answer.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF,
                        0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 });
                }
                else if (type == 0x10)
                {
                    Login(message, answer);
                }
                else if (type == 0x01)
                {
                    // SQL batch: ALL_HEADERS, whose first four bytes give its length, then the text.
                    int headers = BitConverter.ToInt32(message, 0);
                    String sql = Encoding.Unicode.GetString(message, headers, message.Length - headers).Trim();
                    if (sql.Equals(CatalogueQuery, StringComparison.OrdinalIgnoreCase))
                    {
                        Catalogue(answer);
                    }
                    else
                    {
                        Error(answer, 208, 16, "Invalid object name in the statement.");
                    }
                }
                else
                {
                    // Any other message type, such as an RPC request or an attention, gets no
                    // reply here, while SQL Server answers it.
                    continue;
                }
                WriteMessage(stream, answer.ToArray());
            }
        }

        static void Login(byte[] login, MemoryStream answer)
        {
            String name = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 40), 2 * BitConverter.ToUInt16(login, 42));
            byte[] pass = new byte[2 * BitConverter.ToUInt16(login, 46)];
            Array.Copy(login, BitConverter.ToUInt16(login, 44), pass, 0, pass.Length);
            for (int i = 0; i < pass.Length; ++i)
            {
                int b = pass[i] ^ 0xA5;
                pass[i] = (byte)(((b << 4) | (b >> 4)) & 0xFF);
            }
            // Only the one user and password given at start are accepted. The database asked for
            // in LOGIN7 is never checked, while SQL Server refuses a login to one that does not
            // exist.
            if (!name.Equals(user) || !Encoding.Unicode.GetString(pass).Equals(password))
            {
                Error(answer, 18456, 14, String.Format("Login failed for user '{0}'.", name));
                return;
            }
            // LOGINACK: interface, TDS 7.4, program name, program version.
            MemoryStream ack = new MemoryStream();
            ack.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(ack, "SQL Server");
            ack.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            answer.WriteByte(0xAD);
            answer.Write(BitConverter.GetBytes((ushort)ack.Length));
            answer.Write(ack.ToArray());
            Done(answer, 0x00, 0);
        }

        static void Catalogue(MemoryStream answer)
        {
            // COLMETADATA: dbid smallint, name and state_desc nvarchar.
            answer.WriteByte(0x81);
            answer.Write(BitConverter.GetBytes((ushort)3));
            foreach (String column in new String[] { "dbid", "name", "state_desc" })
            {
                answer.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
                if (column.Equals("dbid"))
                {
                    answer.WriteByte(0x34);
                }
                else
                {
                    answer.Write(new byte[] { 0xE7, 0x00, 0x01, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                }
                WriteBVarChar(answer, column);
            }
            long rows = 0;
            // The rows come from the catalogue file, read again for each query, not from real
            // databases. Lines without exactly three fields are skipped.
            foreach (String line in File.ReadAllLines(cataloguePath))
            {
                String[] fields = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length != 3)
                {
                    continue;
                }
                answer.WriteByte(0xD1);
                answer.Write(BitConverter.GetBytes(Int16.Parse(fields[0])));
                for (int i = 1; i < 3; ++i)
                {
                    byte[] text = Encoding.Unicode.GetBytes(fields[i]);
                    answer.Write(BitConverter.GetBytes((ushort)text.Length));
                    answer.Write(text);
                }
                ++rows;
            }
            Done(answer, 0x10, rows);
        }

        static void Error(MemoryStream answer, int number, byte severity, String text)
        {
            MemoryStream error = new MemoryStream();
            error.Write(BitConverter.GetBytes(number));
            error.WriteByte(1);
            error.WriteByte(severity);
            error.Write(BitConverter.GetBytes((ushort)text.Length));
            error.Write(Encoding.Unicode.GetBytes(text));
            WriteBVarChar(error, "SqlServer");
            WriteBVarChar(error, "");
            error.Write(BitConverter.GetBytes(1));
            answer.WriteByte(0xAA);
            answer.Write(BitConverter.GetBytes((ushort)error.Length));
            answer.Write(error.ToArray());
            Done(answer, 0x02, 0);
        }

        static void Done(MemoryStream answer, ushort status, long rows)
        {
            answer.WriteByte(0xFD);
            answer.Write(BitConverter.GetBytes(status));
            answer.Write(BitConverter.GetBytes((ushort)0));
            answer.Write(BitConverter.GetBytes(rows));
        }

        static void WriteBVarChar(MemoryStream target, String text)
        {
            target.WriteByte((byte)text.Length);
            target.Write(Encoding.Unicode.GetBytes(text));
        }

        // Reads the packets of one client message; null once the client has closed.
        static byte[] ReadMessage(NetworkStream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header, 8))
                {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, body, body.Length))
                {
                    return null;
                }
                message.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static bool ReadFully(NetworkStream stream, byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(buffer, done, count - done);
                if (read == 0)
                {
                    return false;
                }
                done += read;
            }
            return true;
        }

        // Writes a reply as type 0x04 packets, the last one marked end of message.
        static void WriteMessage(NetworkStream stream, byte[] message)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int size = Math.Min(MaxPacket - 8, message.Length - offset);
                bool last = offset + size == message.Length;
                byte[] packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = id++;
                Array.Copy(message, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            }
            while (offset < message.Length);
        }
    }
}
