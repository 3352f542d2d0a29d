// SQL Server stand-in: a small TDS server on 127.0.0.1 that Mono's own System.Data.SqlClient talks
// to unchanged, running the statements on SQLite (Mono.Data.Sqlite) with one SQLite connection per
// client connection, so that #temp tables live per connection as on SQL Server. It speaks only what
// the service and its tests send: login, SQL batches, sp_executesql, SqlBulkCopy and errors.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace ValroVia.Stubs
{
    // SQL Server's ISNUMERIC, for the service's WHERE isnumeric(Phone_No)=1.
    [SqliteFunction(Name = "isnumeric", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class IsNumeric : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            decimal value;
            return decimal.TryParse(Convert.ToString(args[0], CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out value) ? 1 : 0;
        }
    }

    public class TdsServer
    {
        const byte IntN = 0x26, BitN = 0x68, NVarChar = 0xE7;
        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly string sConnectionString;

        public TdsServer(string databaseFile)
        {
            sConnectionString = "Data Source=" + databaseFile;
            SqliteFunction.RegisterFunction(typeof(IsNumeric));
        }

        // Runs a file of SQL statements (a schema, sample data) into the database.
        public void RunFile(string path)
        {
            using (SqliteConnection con = Open())
            using (SqliteCommand COM = new SqliteCommand(Translate(File.ReadAllText(path)), con))
                COM.ExecuteNonQuery();
        }

        public void Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        SqliteConnection Open()
        {
            SqliteConnection con = new SqliteConnection(sConnectionString);
            con.Open();
            return con;
        }

        void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            SqliteConnection db = Open();
            int packetSize = 8000;
            string bulkTable = null;
            try
            {
                byte type; bool reset; byte[] msg;
                while ((msg = ReadMessage(stream, out type, out reset)) != null)
                {
                    // A pooled connection handed out again: SQL Server drops its #temp tables.
                    if (reset) { db.Dispose(); db = Open(); }
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply);
                    if (type == 0x12) w.Write(new byte[] { 0x01, 0, 6, 0, 1, 0xFF, 2 }); // encryption not supported
                    else if (type == 0x10) { packetSize = BitConverter.ToInt32(msg, 8); Login(w); }
                    else if (type == 0x06) Done(w, 0x20, -1, false); // attention acknowledged
                    else if (type == 0x03) Rpc(w, db, msg);
                    else if (type == 0x07) BulkLoad(w, db, msg, bulkTable);
                    else if (type == 0x01)
                    {
                        int headers = BitConverter.ToInt32(msg, 0);
                        string sql = Encoding.Unicode.GetString(msg, headers, msg.Length - headers);
                        Match bulk = Regex.Match(sql, @"^insert bulk (\S+)", RegexOptions.IgnoreCase);
                        if (bulk.Success) { bulkTable = bulk.Groups[1].Value; Done(w, 0, -1, false); }
                        else if (sql.Contains("FMTONLY ON")) BulkPrepare(w, db, sql);
                        else Execute(w, db, sql, null, false);
                    }
                    Send(stream, reply.ToArray(), packetSize);
                }
            }
            catch (IOException) { }
            finally { db.Dispose(); client.Close(); }
        }

        static byte[] ReadMessage(Stream s, out byte type, out bool reset)
        {
            MemoryStream msg = new MemoryStream();
            byte[] header = new byte[8];
            type = 0; reset = false;
            for (bool first = true; first || (header[1] & 0x01) == 0; first = false)
            {
                if (!ReadFull(s, header)) return null;
                if (first) { type = header[0]; reset = (header[1] & 0x08) != 0; }
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFull(s, body)) return null;
                msg.Write(body, 0, body.Length);
            }
            return msg.ToArray();
        }

        static bool ReadFull(Stream s, byte[] buffer)
        {
            for (int got = 0, n; got < buffer.Length; got += n)
                if ((n = s.Read(buffer, got, buffer.Length - got)) <= 0) return false;
            return true;
        }

        static void Send(Stream s, byte[] data, int packetSize)
        {
            int offset = 0, id = 1;
            do
            {
                int n = Math.Min(packetSize - 8, data.Length - offset);
                byte status = (byte)(offset + n == data.Length ? 1 : 0);
                s.Write(new byte[] { 0x04, status, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 }, 0, 8);
                s.Write(data, offset, n);
                offset += n;
            } while (offset < data.Length);
        }

        /// <summary>
        /// Accepts every login without reading the user name or password, and always acknowledges
        /// with the server name stub. SQL Server, by contrast, checks the credentials and reports
        /// its own name.
        /// </summary>
        static void Login(BinaryWriter w)
        {
            w.Write((byte)0xE3); w.Write((short)8); w.Write((byte)7); // ENVCHANGE: collation
            w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
            byte[] name = Encoding.Unicode.GetBytes("stub");
            w.Write((byte)0xAD); w.Write((short)(10 + name.Length)); w.Write((byte)1); // LOGINACK
            w.Write(new byte[] { 0x74, 0, 0, 0x04 }); w.Write((byte)4); w.Write(name); w.Write(0);
            Done(w, 0, -1, false);
        }

        static void Done(BinaryWriter w, int status, long count, bool more)
        {
            w.Write((byte)0xFD);
            w.Write((short)(status | (count >= 0 ? 0x10 : 0) | (more ? 0x01 : 0)));
            w.Write((short)0);
            w.Write(Math.Max(count, 0));
        }

        static void Error(BinaryWriter w, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            w.Write((byte)0xAA); w.Write((short)(14 + text.Length));
            // Every failure is sent as error number 50000, state 1, class 16, carrying SQLite's
            // message. SQL Server instead sends the number of the actual error, such as 208 for an
            // unknown object name, so SqlException.Number here is always 50000.
            w.Write(50000); w.Write((byte)1); w.Write((byte)16);
            w.Write((short)message.Length); w.Write(text); w.Write((byte)0); w.Write((byte)0); w.Write(0);
            Done(w, 0x02, -1, false);
        }

        // SQL Server's spelling of what SQLite has under another name.
        static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"CREATE TABLE #", "CREATE TEMP TABLE #", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"#(\w+)", "\"#$1\"");
            sql = Regex.Replace(sql, @"\bDATABASE_DEFAULT\b", "NOCASE", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.TABLES\b", "(SELECT name AS TABLE_NAME FROM sqlite_master WHERE type = 'table')", RegexOptions.IgnoreCase);
        }

        void Execute(BinaryWriter w, SqliteConnection db, string sql, Dictionary<string, object> args, bool more)
        {
            try
            {
                using (SqliteCommand COM = new SqliteCommand(Translate(sql), db))
                {
                    foreach (KeyValuePair<string, object> arg in args ?? new Dictionary<string, object>()) COM.Parameters.AddWithValue(arg.Key, arg.Value);
                    using (SqliteDataReader reader = COM.ExecuteReader())
                    {
                        if (reader.FieldCount > 0) Results(w, reader, more);
                        else Done(w, 0, Regex.IsMatch(sql, @"^\s*(insert|update|delete)\b", RegexOptions.IgnoreCase) ? reader.RecordsAffected : -1, more);
                    }
                }
            }
            catch (Exception e)
            {
                Error(w, e.Message);
            }
        }

        static void Results(BinaryWriter w, SqliteDataReader reader, bool more)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(values);
            }
            byte[] types = new byte[reader.FieldCount];
            w.Write((byte)0x81); w.Write((short)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                string declared = reader.GetDataTypeName(i).ToUpperInvariant();
                bool integers = rows.Any(row => row[i] is long) && rows.All(row => row[i] is long || row[i] is DBNull);
                // Columns are sent only as a nullable 8-byte integer, a bit or nvarchar(max). An
                // INT column therefore reaches SqlClient as Int64 and a date or decimal column as
                // text, unlike SQL Server, which sends each column's declared type. A column with
                // no declared type whose values are all integers or null, such as COUNT(*), is
                // also sent as Int64.
                types[i] = declared.Contains("BIT") ? BitN : declared.Contains("INT") || integers ? IntN : NVarChar;
                w.Write(0); w.Write((short)0x0001); w.Write(types[i]);
                if (types[i] == NVarChar) { w.Write((short)-1); w.Write(Collation); }
                else w.Write((byte)(types[i] == IntN ? 8 : 1));
                byte[] name = Encoding.Unicode.GetBytes(reader.GetName(i));
                w.Write((byte)(name.Length / 2)); w.Write(name);
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++) WriteValue(w, types[i], row[i]);
            }
            Done(w, 0, rows.Count, more);
        }

        static void WriteValue(BinaryWriter w, byte type, object value)
        {
            if (type == NVarChar)
            {
                if (value is DBNull) { w.Write(-1L); return; }
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                w.Write((long)text.Length);
                if (text.Length > 0) { w.Write(text.Length); w.Write(text); }
                w.Write(0);
            }
            else if (value is DBNull) w.Write((byte)0);
            else if (type == IntN) { w.Write((byte)8); w.Write(Convert.ToInt64(value)); }
            else { w.Write((byte)1); w.Write(Convert.ToBoolean(value)); }
        }

        // Reads a TYPE_INFO of the types that the client sends here; gives the maximum length.
        static int ReadTypeInfo(BinaryReader r, out byte type)
        {
            type = r.ReadByte();
            if (type == IntN || type == BitN) return r.ReadByte();
            // Only intn, bitn and nvarchar parameters and bulk columns can be read. Any other
            // type, such as datetime, throws here, unlike SQL Server, which accepts every TDS
            // type.
            if (type != NVarChar) throw new NotSupportedException("TDS type " + type);
            int maxLength = r.ReadUInt16();
            r.ReadBytes(5);
            return maxLength;
        }

        static object ReadValue(BinaryReader r, byte type, int maxLength)
        {
            if (type != NVarChar)
            {
                int n = r.ReadByte();
                if (n == 0) return DBNull.Value;
                byte[] b = r.ReadBytes(n);
                return n == 1 ? b[0] : n == 2 ? BitConverter.ToInt16(b, 0) : n == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
            }
            if (maxLength != 0xFFFF)
            {
                int n = r.ReadUInt16();
                return n == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(n));
            }
            if (r.ReadInt64() == -1) return DBNull.Value;
            MemoryStream text = new MemoryStream();
            for (int n; (n = r.ReadInt32()) > 0;) text.Write(r.ReadBytes(n), 0, n);
            return Encoding.Unicode.GetString(text.ToArray());
        }

        // sp_executesql: the statement, the declarations, then the values.
        void Rpc(BinaryWriter w, SqliteConnection db, byte[] msg)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(msg));
            r.BaseStream.Position = BitConverter.ToInt32(msg, 0) + 6;
            List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < msg.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                byte type;
                int maxLength = ReadTypeInfo(r, out type);
                values.Add(new KeyValuePair<string, object>(name, ReadValue(r, type, maxLength)));
            }
            Execute(w, db, (string)values[0].Value, values.Skip(2).ToDictionary(v => v.Key, v => v.Value), false);
        }

        // SqlBulkCopy's first batch: the transaction count, the destination's columns, and a
        // collation row for each of them.
        void BulkPrepare(BinaryWriter w, SqliteConnection db, string sql)
        {
            string table = Regex.Match(sql, @"select \* from (\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
            Execute(w, db, "SELECT 0", null, true);
            Execute(w, db, "SELECT * FROM " + table + " LIMIT 0", null, true);
            Execute(w, db, "SELECT name, NULL, NULL, NULL FROM pragma_table_info(@table)", new Dictionary<string, object> { { "@table", table } }, false);
        }

        // SqlBulkCopy's rows: the column metadata that the client echoes, ROW tokens, then DONE.
        void BulkLoad(BinaryWriter w, SqliteConnection db, byte[] msg, string table)
        {
            try
            {
                BinaryReader r = new BinaryReader(new MemoryStream(msg));
                r.ReadByte();
                int count = r.ReadInt16();
                byte[] types = new byte[count];
                int[] maxLengths = new int[count];
                string[] names = new string[count];
                for (int i = 0; i < count; i++)
                {
                    r.ReadBytes(6);
                    maxLengths[i] = ReadTypeInfo(r, out types[i]);
                    names[i] = "[" + Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)) + "]";
                }
                int rows = 0;
                string insert = "INSERT INTO " + Translate(table) + " (" + string.Join(",", names) + ") VALUES (" + string.Join(",", names.Select((name, i) => "@p" + i)) + ")";
                using (SqliteTransaction transaction = db.BeginTransaction())
                using (SqliteCommand COM = new SqliteCommand(insert, db, transaction))
                {
                    for (; r.ReadByte() == 0xD1; rows++)
                    {
                        COM.Parameters.Clear();
                        for (int i = 0; i < count; i++) COM.Parameters.AddWithValue("@p" + i, ReadValue(r, types[i], maxLengths[i]));
                        COM.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
                Done(w, 0, rows, false);
            }
            catch (Exception e)
            {
                Error(w, e.Message);
            }
        }
    }
}
