// Stands in for Microsoft SQL Server: the TDS 7.4 conversation with one client (prelogin, login,
// SQL batches, RPC, transaction requests, bulk load) and the encoding of types on the wire.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStub
{
    // A column or parameter: T-SQL type name, length (-1 = max), precision and scale
    public sealed class Col
    {
        public string Name = "", T = "int";
        public int Len;
        public byte Tds;

        public static readonly Dictionary<string, (byte Tds, int Size)> Types = new Dictionary<string, (byte, int)>
        {
            ["tinyint"] = (0x26, 1), ["smallint"] = (0x26, 2), ["int"] = (0x26, 4), ["bigint"] = (0x26, 8),
            ["bit"] = (0x68, 1), ["float"] = (0x6D, 8), ["real"] = (0x6D, 4), ["datetime"] = (0x6F, 8),
            ["uniqueidentifier"] = (0x24, 16), ["decimal"] = (0x6A, 17),
            ["nvarchar"] = (0xE7, 0), ["nchar"] = (0xEF, 0), ["varchar"] = (0xA7, 0), ["char"] = (0xAF, 0),
            ["varbinary"] = (0xA5, 0), ["binary"] = (0xAD, 0), ["ntext"] = (0x63, 0), ["text"] = (0x23, 0), ["image"] = (0x22, 0)
        };

        public bool Text => T == "ntext" || T == "text" || T == "image";
        public bool Plp => Len < 0 && !Text && Types[T].Size == 0;
        public bool Uni => T[0] == 'n';
        public bool Chars => T.Contains("char") || T.EndsWith("text");
    }

    public sealed class Session
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        public static Encoding Ansi => Encoding.GetEncoding(1252);

        readonly TcpClient client;
        readonly Stream ns;
        readonly MemoryStream o = new MemoryStream();
        public readonly int Spid;
        public bool InProc;
        int packetSize = 4096, lastDone = -1;
        Engine e;

        public Session(TcpClient client, int spid)
        {
            this.client = client;
            ns = client.GetStream();
            Spid = spid;
            lock (Server.Sessions)
            {
                Server.Sessions.Add(this);
            }
        }

        public Db Db => e?.Db;

        public void Kill() => client.Dispose();

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte[] m = Read(out byte type, out byte status);
                    if (m == null)
                    {
                        return;
                    }
                    if ((status & 0x08) != 0)
                    {
                        e?.Reset();
                    }
                    var r = new Rd(m);
                    if (type != 18 && type != 16 && type != 7 && type != 6)
                    {
                        r.P = r.I32();
                    }
                    switch (type)
                    {
                        case 18:
                            PreLogin();
                            break;
                        case 16:
                            if (!Login(m))
                            {
                                return;
                            }
                            break;
                        case 1:
                            Call(() => e.Batch(Encoding.Unicode.GetString(m, r.P, m.Length - r.P), null));
                            break;
                        case 3:
                            Rpc(r);
                            break;
                        case 14:
                            int req = r.U16();
                            Call(() =>
                            {
                                if (req == 5)
                                {
                                    e.Begin();
                                }
                                else if (req == 7)
                                {
                                    e.Commit();
                                }
                                else if (req == 8)
                                {
                                    e.Rollback();
                                }
                                else
                                {
                                    throw new SqlErr(8009, "The transaction request is not supported.");
                                }
                                Done(0, 0, 0);
                            });
                            break;
                        case 7:
                            Call(() => Bulk(r));
                            break;
                        case 6:
                            Call(() => Done(0x20, 0, 0));
                            break;
                    }
                    Flush();
                }
            }
            catch (Exception x) when (!(x is IOException || x is ObjectDisposedException))
            {
                Console.Error.WriteLine(x);
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (Server.Sessions)
                {
                    Server.Sessions.Remove(this);
                }
                e?.Dispose();
                client.Dispose();
            }
        }

        byte[] Read(out byte type, out byte status)
        {
            var ms = new MemoryStream();
            var h = new byte[8];
            type = status = 0;
            bool first = true;
            do
            {
                if (!Fill(h))
                {
                    return null;
                }
                if (first)
                {
                    type = h[0];
                    status = h[1];
                    first = false;
                }
                var b = new byte[(h[2] << 8 | h[3]) - 8];
                if (!Fill(b))
                {
                    return null;
                }
                ms.Write(b, 0, b.Length);
            }
            while ((h[1] & 1) == 0);
            return ms.ToArray();
        }

        bool Fill(byte[] b)
        {
            for (int n = 0, k; n < b.Length; n += k)
            {
                if ((k = ns.Read(b, n, b.Length - n)) <= 0)
                {
                    return false;
                }
            }
            return true;
        }

        void Flush()
        {
            if (lastDone >= 0)
            {
                o.GetBuffer()[lastDone + 1] &= 0xFE;
            }
            byte[] all = o.ToArray();
            o.SetLength(0);
            lastDone = -1;
            byte id = 1;
            for (int at = 0; at < all.Length || at == 0; id++)
            {
                int n = Math.Min(packetSize - 8, all.Length - at);
                var p = new byte[n + 8];
                p[0] = 4;
                p[1] = (byte)(at + n >= all.Length ? 1 : 0);
                p[2] = (byte)((n + 8) >> 8);
                p[3] = (byte)(n + 8);
                p[5] = (byte)Spid;
                p[6] = id;
                Array.Copy(all, at, p, 8, n);
                ns.Write(p, 0, p.Length);
                if ((at += n) >= all.Length)
                {
                    break;
                }
            }
        }

        // Runs a request; an exception becomes an ERROR token (Flush clears MORE on the last DONE)
        void Call(Action a)
        {
            try
            {
                a();
            }
            catch (Exception x)
            {
                Error(x);
                Done(2, 0, 0);
            }
            if (lastDone < 0)
            {
                Done(0, 0, 0);
            }
        }

        void PreLogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (declined)
            int[] len = { 6, 1, 1, 4, 1 };
            int at = 26;
            for (int i = 0; i < 5; i++)
            {
                B(i);
                B(at >> 8);
                B(at);
                B(0);
                B(len[i]);
                at += len[i];
            }
            B(0xFF);
            var v = Version();
            B(v[0]);
            B(v[1]);
            B(v[2] >> 8);
            B(v[2]);
            B(v[3] >> 8);
            B(v[3]);
            B(2);
            B(0);
            I32(Spid);
            B(0);
        }

        static int[] Version()
        {
            var v = Server.Version.Split('.').Select(x => int.TryParse(x, out int n) ? n : 0).Concat(new[] { 0, 0, 0 }).ToArray();
            return v;
        }

        bool Login(byte[] m)
        {
            string F(int at)
            {
                return Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
            }
            int size = BitConverter.ToInt32(m, 8);
            packetSize = size < 512 || size > 32767 ? 4096 : size;
            string user = F(40), db = F(68);
            var pw = new byte[BitConverter.ToUInt16(m, 46) * 2];
            for (int i = 0; i < pw.Length; i++)
            {
                int b = m[BitConverter.ToUInt16(m, 44) + i] ^ 0xA5;
                pw[i] = (byte)(b >> 4 | (b << 4 & 0xF0));
            }
            try
            {
                if (!string.Equals(user, Server.User, StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(pw) != Server.Password)
                {
                    throw new SqlErr(18456, $"Login failed for user '{user}'.", 14);
                }
                var d = Server.Find(db.Length == 0 ? "master" : db);
                if (d == null)
                {
                    Error(new SqlErr(4060, $"Cannot open database \"{db}\" requested by the login. The login failed.", 11));
                    throw new SqlErr(18456, $"Login failed for user '{user}'.", 14);
                }
                e = new Engine(this, d);
            }
            catch (Exception x)
            {
                Error(x);
                Done(2, 0, 0);
                Flush();
                return false;
            }
            Env(1, e.Db.Name, "master");
            Info(5701, $"Changed database context to '{e.Db.Name}'.");
            B(0xE3);
            U16(8);
            B(7);
            B(5);
            o.Write(Collation);
            B(0);
            string prog = "Microsoft SQL Server";
            var v = Version();
            B(0xAD);
            U16(10 + prog.Length * 2);
            B(1);
            o.Write(new byte[] { 0x74, 0, 0, 4 });
            BVar(prog);
            B(v[0]);
            B(v[1]);
            B(v[2] >> 8);
            B(v[2]);
            Env(4, packetSize.ToString(), "4096");
            Done(0, 0, 0);
            return true;
        }

        void Rpc(Rd r)
        {
            InProc = true;
            int status = 0;
            try
            {
                int n = r.U16();
                string proc = n == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Str(n);
                r.U16();
                var args = new List<(string, object)>();
                while (r.P < r.B.Length && r.B[r.P] < 0x80)
                {
                    string name = r.BVar();
                    r.U8();
                    var c = TypeIn(r);
                    args.Add((name, Value(r, c, false)));
                }
                e.Call(proc, args);
            }
            catch (Exception x)
            {
                Error(x);
                status = 2;
            }
            InProc = false;
            B(0x79);
            I32(0);
            B(0xFE);
            U16(status);
            U16(0xE0);
            I64(0);
            lastDone = (int)o.Length - 13;
        }

        void Bulk(Rd r)
        {
            var cols = new List<Col>();
            var rows = new List<object[]>();
            while (r.P < r.B.Length)
            {
                int tok = r.U8();
                if (tok == 0x81)
                {
                    for (int i = r.U16(); i > 0; i--)
                    {
                        r.P += 6;
                        var c = TypeIn(r);
                        if (c.Text)
                        {
                            r.Str(r.U16());
                        }
                        c.Name = r.BVar();
                        cols.Add(c);
                    }
                }
                else if (tok == 0xD1)
                {
                    rows.Add(cols.Select(c => Value(r, c, true)).ToArray());
                }
                else
                {
                    break;
                }
            }
            Done(0x10, 0xC3, e.BulkInsert(cols, rows));
        }

        // TYPE_INFO as the client sends it
        static Col TypeIn(Rd r)
        {
            var c = new Col { Tds = (byte)r.U8() };
            var k = Col.Types.FirstOrDefault(x => x.Value.Tds == c.Tds);
            c.T = k.Key ?? "int";
            switch (c.Tds)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
                    c.Len = r.U8();
                    c.T = c.Tds == 0x26 ? Col.Types.First(x => x.Value == (0x26, c.Len)).Key : c.Tds == 0x6D && c.Len == 4 ? "real" : c.T;
                    break;
                case 0x6A: case 0x6C:
                    c.T = "decimal"; // parameters only; Len keeps the scale
                    r.P += 2;
                    c.Len = r.U8();
                    break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                    c.Len = r.U16();
                    c.Len = c.Len == 0xFFFF ? -1 : c.Len;
                    r.P += c.Tds == 0xA5 || c.Tds == 0xAD ? 0 : 5;
                    break;
                case 0x23: case 0x63: case 0x22:
                    c.Len = r.I32();
                    r.P += c.Tds == 0x22 ? 0 : 5;
                    break;
                default:
                    throw new SqlErr(8016, $"The incoming stream has a type the server does not support (0x{c.Tds:X2}).");
            }
            return c;
        }

        // A value as the client sends it, as SQLite keeps it: long, double, string, byte[] or null
        static object Value(Rd r, Col c, bool row)
        {
            byte[] b;
            if (c.Text)
            {
                int n = row ? r.U8() : 16;
                if (n == 0)
                {
                    return null;
                }
                r.P += row ? n + 8 : 0;
                n = r.I32();
                b = n < 0 ? null : r.Bytes(n);
            }
            else if (c.Plp)
            {
                long total = r.I64();
                if (total == -1)
                {
                    return null;
                }
                var ms = new MemoryStream();
                for (int n; (n = r.I32()) > 0;)
                {
                    ms.Write(r.Bytes(n));
                }
                b = ms.ToArray();
            }
            else if (Col.Types[c.T].Size == 0)
            {
                int n = r.U16();
                b = n == 0xFFFF ? null : r.Bytes(n);
            }
            else
            {
                int n = r.U8();
                b = n == 0 ? null : r.Bytes(n);
            }
            if (b == null)
            {
                return null;
            }
            switch (c.T)
            {
                case "tinyint": return (long)b[0];
                case "bit": return (long)(b[0] != 0 ? 1 : 0);
                case "smallint": return (long)BitConverter.ToInt16(b);
                case "int": return (long)BitConverter.ToInt32(b);
                case "bigint": return BitConverter.ToInt64(b);
                case "real": return (double)BitConverter.ToSingle(b);
                case "float": return BitConverter.ToDouble(b);
                case "datetime": return Engine.Stamp(Epoch.AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3)));
                case "uniqueidentifier": return new Guid(b).ToString();
                case "decimal":
                    double d = 0;
                    for (int i = b.Length - 1; i > 0; i--)
                    {
                        d = d * 256 + b[i];
                    }
                    return (b[0] == 0 ? -d : d) / Math.Pow(10, c.Len);
                default:
                    return c.Chars ? (c.Uni ? Encoding.Unicode : Ansi).GetString(b) : b;
            }
        }

        // Result set: COLMETADATA and the rows
        public void Result(List<Col> cols, IEnumerable<object[]> rows)
        {
            B(0x81);
            U16(cols.Count);
            foreach (var c in cols)
            {
                I32(0);
                U16(0x09);
                var (t, size) = Col.Types[c.T];
                B(t);
                if (size > 0)
                {
                    B(size);
                }
                else if (c.Text)
                {
                    I32(c.T == "ntext" ? 0x3FFFFFFF : 0x7FFFFFFF);
                }
                else
                {
                    U16(c.Len < 0 ? 0xFFFF : c.Uni ? c.Len * 2 : c.Len);
                }
                if (c.Chars)
                {
                    o.Write(Collation);
                }
                if (c.Text)
                {
                    B(1);
                    U16(1);
                    Str("t");
                }
                BVar(c.Name);
            }
            foreach (var row in rows)
            {
                B(0xD1);
                for (int i = 0; i < cols.Count; i++)
                {
                    Put(cols[i], row[i]);
                }
            }
        }

        void Put(Col c, object v)
        {
            byte[] b = null;
            try
            {
                b = v == null || v is DBNull ? null : Encode(c, v);
            }
            catch (FormatException)
            {
            }
            catch (InvalidCastException)
            {
            }
            catch (OverflowException)
            {
            }
            if (c.Text)
            {
                if (b == null)
                {
                    B(0);
                    return;
                }
                B(16);
                o.Write(new byte[24]);
                I32(b.Length);
            }
            else if (c.Plp)
            {
                I64(b == null ? -1 : b.Length);
                if (b == null)
                {
                    return;
                }
                if (b.Length > 0)
                {
                    I32(b.Length);
                }
                o.Write(b);
                I32(0);
                return;
            }
            else if (Col.Types[c.T].Size == 0)
            {
                U16(b == null ? 0xFFFF : b.Length);
            }
            else
            {
                B(b == null ? 0 : b.Length);
            }
            if (b != null)
            {
                o.Write(b);
            }
        }

        static byte[] Encode(Col c, object v)
        {
            var ci = CultureInfo.InvariantCulture;
            string s = v is byte[] x ? Encoding.UTF8.GetString(x) : Convert.ToString(v, ci);
            switch (c.T)
            {
                case "tinyint": case "smallint": case "int": case "bigint": case "bit":
                    long l = v is string ? (long)decimal.Parse(s, ci) : Convert.ToInt64(v);
                    return BitConverter.GetBytes(c.T == "bit" ? (l != 0 ? 1 : 0) : l).Take(Col.Types[c.T].Size).ToArray();
                case "float":
                    return BitConverter.GetBytes(Convert.ToDouble(v, ci));
                case "real":
                    return BitConverter.GetBytes((float)Convert.ToDouble(v, ci));
                case "datetime":
                    var d = DateTime.Parse(s, ci);
                    int days = (d.Date - Epoch).Days, ticks = (int)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3);
                    return BitConverter.GetBytes(days).Concat(BitConverter.GetBytes(ticks)).ToArray();
                case "uniqueidentifier":
                    return (v is byte[] g && g.Length == 16 ? new Guid(g) : Guid.Parse(s)).ToByteArray();
            }
            bool pad = c.T == "char" || c.T == "nchar" || c.T == "binary";
            if (c.Chars)
            {
                return (c.Uni ? Encoding.Unicode : Ansi).GetBytes(pad ? s.PadRight(c.Len) : s);
            }
            var bytes = v as byte[] ?? Encoding.UTF8.GetBytes(s);
            return pad && bytes.Length < c.Len ? bytes.Concat(new byte[c.Len - bytes.Length]).ToArray() : bytes;
        }

        public void Done(int status, int cmd, long count)
        {
            lastDone = (int)o.Length;
            B(InProc ? 0xFF : 0xFD);
            U16(status | 1);
            U16(cmd);
            I64(count);
        }

        public void Info(int num, string msg) => Msg(0xAB, num, 10, msg);

        void Error(Exception x)
        {
            var s = x as SqlErr ?? new SqlErr(50000, x.Message);
            if (!(x is SqlErr))
            {
                Console.Error.WriteLine(x);
            }
            Msg(0xAA, s.Num, s.Cls, s.Message);
        }

        void Msg(int token, int num, int cls, string msg)
        {
            string srv = Environment.MachineName;
            B(token);
            U16(4 + 1 + 1 + 2 + msg.Length * 2 + 1 + srv.Length * 2 + 1 + 4);
            I32(num);
            B(1);
            B(cls);
            U16(msg.Length);
            Str(msg);
            BVar(srv);
            B(0);
            I32(1);
        }

        public void Env(int type, string now, string old)
        {
            B(0xE3);
            U16(3 + (now.Length + old.Length) * 2);
            B(type);
            BVar(now);
            BVar(old);
        }

        // Transaction ENVCHANGE: 8 begin, 9 commit, 10 rollback
        public void Tran(int type, long id)
        {
            B(0xE3);
            U16(11);
            B(type);
            if (type != 8)
            {
                B(0);
            }
            B(8);
            I64(id);
            if (type == 8)
            {
                B(0);
            }
        }

        void B(int b) => o.WriteByte((byte)b);
        void U16(int v) => o.Write(BitConverter.GetBytes((ushort)v));
        void I32(int v) => o.Write(BitConverter.GetBytes(v));
        void I64(long v) => o.Write(BitConverter.GetBytes(v));
        void Str(string s) => o.Write(Encoding.Unicode.GetBytes(s));

        void BVar(string s)
        {
            B(s.Length);
            Str(s);
        }

        // Little-endian reader over a request
        sealed class Rd
        {
            public readonly byte[] B;
            public int P;

            public Rd(byte[] b) => B = b;
            public int U8() => B[P++];
            public int U16() => BitConverter.ToUInt16(Bytes(2));
            public int I32() => BitConverter.ToInt32(Bytes(4));
            public long I64() => BitConverter.ToInt64(Bytes(8));
            public string Str(int n) => Encoding.Unicode.GetString(Bytes(n * 2));
            public string BVar() => Str(U8());

            public byte[] Bytes(int n)
            {
                var b = B.AsSpan(P, n).ToArray();
                P += n;
                return b;
            }
        }
    }
}
