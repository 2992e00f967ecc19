// Stands in for Microsoft SQL Server: the T-SQL of one session, run on the SQLite file of its database.
// Statements are translated only as far as the callers need (names, literals, TOP, CAST, catalog views).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStub
{
    public sealed class Res
    {
        public string[] Names, Decl;
        public List<object[]> Rows = new List<object[]>();
        public int Changes;
    }

    // A T-SQL token: K = i(dentifier) q(uoted name) s(tring) n(umber) h(ex) p(@param) o(perator)
    public struct Tok
    {
        public char K;
        public string T;
        public int P, E;
        public string U => K == 'i' ? T.ToUpperInvariant() : K == 'o' ? T : null;
        public bool Name => K == 'i' || K == 'q';
    }

    public sealed class Engine : IDisposable
    {
        const string Own = "sqlstub_objects";
        static readonly Regex Lx = new Regex(@"(\s+|--[^\n]*|/\*[\s\S]*?\*/)|([Nn]?'(?:[^']|'')*')|(\[(?:[^\]]|\]\])*\]|""(?:[^""]|"""")*"")|(0[xX][0-9a-fA-F]*)|(\d+\.?\d*(?:[eE][-+]?\d+)?|\.\d+)|(@@?[\w#$@]+)|([\p{L}_#][\w#$@]*)|(<>|!=|<=|>=|\|\||\S)", RegexOptions.Compiled);
        static readonly HashSet<string> Starts = new HashSet<string> { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "EXEC", "EXECUTE", "USE", "SET", "RECONFIGURE", "DECLARE", "PRINT", "GO", "IF", "KILL" };
        static readonly HashSet<string> TypeNames = new HashSet<string>(Col.Types.Keys.Concat(new[] { "sysname", "datetime2", "smalldatetime", "date", "money", "smallmoney", "xml", "numeric" }));

        readonly Session s;
        readonly Db login;
        readonly HashSet<string> attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public Db Db;
        SqliteConnection c;
        int tran;
        long tranId, changes;
        bool nocount, fmtonly;
        string text, bulk;
        IDictionary<string, object> pars;

        public Engine(Session s, Db db)
        {
            this.s = s;
            login = db;
            Use(db, false);
        }

        public void Dispose() => c?.Dispose();

        public void Reset()
        {
            if (tran > 0)
            {
                tran = 0;
                Run(c.Handle, "rollback");
            }
            nocount = fmtonly = false;
            if (Db != login)
            {
                Use(login, false);
            }
        }

        void Use(Db d, bool announce)
        {
            if (tran > 0)
            {
                throw new SqlErr(3902, "USE is not supported inside a transaction by this server.");
            }
            if (d.Id > 4 && !File.Exists(d.File))
            {
                throw new SqlErr(945, $"Database '{d.Name}' cannot be opened due to inaccessible files or insufficient memory or disk space.  See the SQL Server errorlog for details.");
            }
            var old = Db;
            c?.Dispose();
            c = Server.Open(d.File);
            attached.Clear();
            Db = d;
            Functions();
            if (announce)
            {
                s.Env(1, d.Name, old.Name);
                s.Info(5701, $"Changed database context to '{d.Name}'.");
            }
        }

        // T-SQL functions and @@ variables the callers use
        void Functions()
        {
            c.CreateFunction("at_trancount", () => (long)tran);
            c.CreateFunction("db_id", (string n) => (long?)Server.Find(n)?.Id);
            c.CreateFunction("user_name", () => "dbo");
            c.CreateFunction("object_id", (string n) => ObjectId(n));
            c.CreateFunction("object_definition", (long? id) => Definition(id));
        }

        public static string Stamp(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

        long? ObjectId(string n)
        {
            var parts = Parts(Lex(n ?? ""), 0, out _);
            string name = parts.LastOrDefault();
            var r = Run(c.Handle, "select rowid from sqlite_master where type in ('table', 'view') and name = @n collate nocase", new Dictionary<string, object> { ["@n"] = name });
            return r.Rows.Count > 0 ? (long)r.Rows[0][0] : (long?)Objects(c.Handle, "P", name).FirstOrDefault()?[1];
        }

        string Definition(long? id)
        {
            if (id >= 1000000)
            {
                return Run(c.Handle, $"select definition from {Own} where rowid = {id - 1000000}").Rows.FirstOrDefault()?[0] as string;
            }
            var r = Run(c.Handle, $"select name from sqlite_master where type = 'view' and rowid = {id ?? 0}");
            return r.Rows.Count == 0 ? null : Objects(c.Handle, "V", (string)r.Rows[0][0]).FirstOrDefault()?[2] as string;
        }

        // The stand-in's own table of procedures, views' T-SQL and users: rows of name, id, definition
        static List<object[]> Objects(sqlite3 h, string type, string name = null)
        {
            if ((long)Run(h, $"select count(*) from sqlite_master where name = '{Own}'").Rows[0][0] == 0)
            {
                return new List<object[]>();
            }
            return Run(h, $"select name, 1000000 + rowid, definition from {Own} where type = @t and (@n is null or name = @n) order by rowid", new Dictionary<string, object> { ["@t"] = type, ["@n"] = name }).Rows;
        }

        void Save(string name, string type, string definition)
        {
            if (Objects(c.Handle, type, name).Count > 0 || type == "P" && ObjectId(name) != null)
            {
                throw type == "S" ? new SqlErr(15023, $"User, group, or role '{name}' already exists in the current database.") : new SqlErr(2714, $"There is already an object named '{name}' in the database.");
            }
            Run(c.Handle, $"create table if not exists {Own}(name text collate nocase, type text, definition text)");
            Run(c.Handle, $"insert into {Own} values(@n, @t, @d)", new Dictionary<string, object> { ["@n"] = name, ["@t"] = type, ["@d"] = definition });
        }

        // ---- requests ----

        public void Batch(string sql, IDictionary<string, object> p)
        {
            var (t0, p0) = (text, pars);
            (text, pars) = (sql, p ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
            try
            {
                foreach (var st in Split(Lex(sql)))
                {
                    Stmt(st);
                }
            }
            finally
            {
                (text, pars) = (t0, p0);
            }
        }

        public void Call(string proc, List<(string Name, object Value)> args)
        {
            if (proc == "sp_executesql")
            {
                Batch((string)args[0].Value, args.Skip(2).ToDictionary(a => a.Name, a => a.Value, StringComparer.OrdinalIgnoreCase));
                return;
            }
            var parts = Parts(Lex(proc), 0, out _);
            Proc(parts.Last(), parts.Count > 2 ? parts[parts.Count - 3] : null, args);
        }

        public void Begin()
        {
            if (tran++ == 0)
            {
                Run(c.Handle, "begin");
                s.Tran(8, ++tranId);
            }
        }

        public void Commit()
        {
            if (tran == 0)
            {
                throw new SqlErr(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            }
            if (--tran == 0)
            {
                Run(c.Handle, "commit");
                s.Tran(9, tranId);
            }
        }

        public void Rollback()
        {
            if (tran == 0)
            {
                throw new SqlErr(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            }
            tran = 0;
            if (raw.sqlite3_get_autocommit(c.Handle) == 0)
            {
                Run(c.Handle, "rollback");
            }
            s.Tran(10, tranId);
        }

        public long BulkInsert(List<Col> cols, List<object[]> rows)
        {
            if (bulk == null)
            {
                throw new SqlErr(4804, "While reading current row from host, a premature end-of-message was encountered--an incoming data stream was interrupted when the server expected to see more data.");
            }
            string sql = $"insert into {bulk} ({string.Join(", ", cols.Select(x => Q(x.Name)))}) values ({string.Join(", ", cols.Select((x, i) => "@p" + i))})";
            bulk = null;
            Run(c.Handle, "savepoint bulk");
            try
            {
                foreach (var row in rows)
                {
                    Run(c.Handle, sql, Enumerable.Range(0, cols.Count).ToDictionary(i => "@p" + i, i => row[i]));
                }
                Run(c.Handle, "release bulk");
            }
            catch
            {
                Run(c.Handle, "rollback to bulk; release bulk");
                throw;
            }
            return rows.Count;
        }

        // ---- statements ----

        void Stmt(List<Tok> t)
        {
            string u1 = t.Count > 1 ? t[1].U : null;
            switch (t[0].U)
            {
                case "SELECT":
                    Sql(t, 0xC1);
                    return;
                case "INSERT":
                    if (u1 == "BULK")
                    {
                        bulk = Tr(t.Skip(2).TakeWhile(k => k.T != "(").ToList());
                        s.Done(0, 0, 0);
                        return;
                    }
                    Sql(t, 0xC3);
                    return;
                case "UPDATE":
                    Sql(t, 0xC5);
                    return;
                case "DELETE":
                    Sql(t, 0xC4);
                    return;
                case "USE":
                    Use(Need(t[1].T), true);
                    break;
                case "SET":
                    if (u1 == "NOCOUNT" || u1 == "FMTONLY")
                    {
                        bool on = t.Count > 2 && t[2].U == "ON";
                        _ = u1 == "NOCOUNT" ? nocount = on : fmtonly = on;
                    }
                    break;
                case "RECONFIGURE":
                    lock (Server.Config)
                    {
                        foreach (var v in Server.Config.Values)
                        {
                            v[1] = v[0];
                        }
                    }
                    break;
                case "EXEC":
                case "EXECUTE":
                    Exec(t);
                    return;
                case "CREATE":
                    Create(t, u1);
                    return;
                case "ALTER":
                    if (u1 == "TABLE")
                    {
                        Sql(t, 0);
                        return;
                    }
                    if (u1 == "DATABASE")
                    {
                        _ = Server.Find(t[2].T) ?? throw new SqlErr(5011, $"User does not have permission to alter database '{t[2].T}', the database does not exist, or the database is not in a state that allows access checks.");
                    }
                    break;
                case "KILL":
                    int spid = int.Parse(t[1].T);
                    Session k;
                    lock (Server.Sessions)
                    {
                        k = Server.Sessions.FirstOrDefault(x => x.Spid == spid && x.Db != null);
                    }
                    if (k == null || k == s)
                    {
                        throw k == null ? new SqlErr(6106, $"Process ID {spid} is not an active process ID.") : new SqlErr(6104, "Cannot use KILL to kill your own process.");
                    }
                    k.Kill();
                    break;
                default:
                    Sql(t, 0);
                    return;
            }
            s.Done(0, 0, 0);
        }

        // A statement SQLite runs after translation: a result set or a count of changed rows
        void Sql(List<Tok> t, int cmd)
        {
            if (fmtonly && cmd != 0xC1)
            {
                s.Done(0, 0, 0);
                return;
            }
            var r = Run(c.Handle, Tr(t), pars, !fmtonly);
            if (r.Names != null)
            {
                var cols = r.Names.Select((n, i) =>
                {
                    var col = Type(r.Decl[i]) ?? Infer(r.Rows, i);
                    col.Name = Regex.IsMatch(n, @"^[\p{L}_#@$][\w#@$ ]*$") ? n : "";
                    return col;
                }).ToList();
                s.Result(cols, r.Rows);
                s.Done(nocount ? 0 : 0x10, 0xC1, r.Rows.Count);
                return;
            }
            changes = cmd == 0 ? 0 : r.Changes;
            s.Done(nocount || cmd == 0 ? 0 : 0x10, cmd, changes);
        }

        void Create(List<Tok> t, string what)
        {
            string name = t.Count > 2 ? Parts(t, 2, out _).Last() : null;
            switch (what)
            {
                case "DATABASE":
                    var files = t.Select((k, i) => (k, i)).Where(x => x.k.U == "FILENAME").Select(x => t[x.i + 2].T).ToList();
                    if (t.Any(k => k.U == "ATTACH"))
                    {
                        Attach(name, files);
                        break;
                    }
                    if (Server.Find(name) != null)
                    {
                        throw new SqlErr(1801, $"Database '{name}' already exists. Choose a different database name.");
                    }
                    string mdf = files.Count > 0 ? Path.GetFullPath(files[0]) : Path.Combine(Server.Data, name + ".mdf");
                    string ldf = files.Count > 1 ? Path.GetFullPath(files[1]) : Path.Combine(Path.GetDirectoryName(mdf), name + "_log.ldf");
                    if (File.Exists(mdf))
                    {
                        throw new SqlErr(5170, $"Cannot create file '{mdf}' because it already exists. Change the file path or the file name, and retry the operation.");
                    }
                    using (var x = Server.Open(mdf))
                    {
                        Run(x.Handle, $"create table {Own}(name text collate nocase, type text, definition text)");
                    }
                    File.WriteAllBytes(ldf, new byte[0]);
                    Server.Add(name, mdf, ldf);
                    break;
                case "VIEW":
                    Sql(t, 0);
                    Save(name, "V", Original(t));
                    return;
                case "PROC":
                case "PROCEDURE":
                    Save(name, "P", Original(t));
                    break;
                case "USER":
                    int i = t.FindIndex(k => k.U == "LOGIN");
                    Save(name, "S", i > 0 && i + 1 < t.Count ? t[i + 1].T : "");
                    break;
                default:
                    Sql(t, 0);
                    return;
            }
            s.Done(0, 0, 0);
        }

        void Attach(string name, List<string> files)
        {
            if (Server.Find(name) != null)
            {
                throw new SqlErr(1801, $"Database '{name}' already exists. Choose a different database name.");
            }
            if (files.Count == 0)
            {
                throw new SqlErr(1828, "The logical database file name is not specified for attach.");
            }
            files = files.Select(Path.GetFullPath).ToList();
            for (int i = 0; i < files.Count; i++)
            {
                if (!File.Exists(files[i]))
                {
                    throw new SqlErr(5120, $"Unable to open the physical file \"{files[i]}\". Operating system error 2: \"2(The system cannot find the file specified.)\".");
                }
            }
            var head = new byte[16];
            using (var f = File.OpenRead(files[0]))
            {
                if (f.Length > 0 && (f.Read(head, 0, 16) < 16 || Encoding.ASCII.GetString(head) != "SQLite format 3\0"))
                {
                    throw new SqlErr(5172, $"The header for file '{files[0]}' is not a valid database file header. The FILE SIZE property is incorrect.");
                }
            }
            Server.Add(name, files[0], files.Count > 1 ? files[1] : null);
        }

        string Original(List<Tok> t) => text.Substring(t[0].P, t[t.Count - 1].E - t[0].P);

        // EXEC [@rc =] name arg, @name = arg, ...
        void Exec(List<Tok> t)
        {
            int at = t.Count > 2 && t[1].K == 'p' && t[2].T == "=" ? 3 : 1;
            var parts = Parts(t, at, out at);
            var args = new List<(string, object)>();
            for (int i = at; i < t.Count; i++)
            {
                string n = null;
                if (t[i].K == 'p' && i + 1 < t.Count && t[i + 1].T == "=")
                {
                    n = t[i].T;
                    i += 2;
                }
                int e = i;
                while (e < t.Count && t[e].T != ",")
                {
                    e++;
                }
                args.Add((n, Literal(t.GetRange(i, e - i))));
                i = e;
            }
            Proc(parts.Last(), parts.Count > 2 ? parts[parts.Count - 3] : null, args);
        }

        object Literal(List<Tok> t)
        {
            var k = t.LastOrDefault();
            bool neg = t.Count > 1 && t[0].T == "-";
            switch (k.K)
            {
                case 'n':
                    return k.T.Contains('.') || k.T.Contains('e') || k.T.Contains('E') ? (object)(double.Parse(k.T, CultureInfo.InvariantCulture) * (neg ? -1 : 1)) : long.Parse(k.T) * (neg ? -1 : 1);
                case 'p':
                    return pars.TryGetValue(k.T, out var v) ? v : throw new SqlErr(137, $"Must declare the scalar variable \"{k.T}\".");
                default:
                    return k.U == "NULL" ? null : k.T;
            }
        }

        void Proc(string name, string db, List<(string Name, object Value)> args)
        {
            string Arg(int i, string n)
            {
                var a = args.FirstOrDefault(x => string.Equals(x.Name, n, StringComparison.OrdinalIgnoreCase));
                return Convert.ToString(a.Name != null ? a.Value : args.Where(x => x.Name == null).Select(x => x.Value).ElementAtOrDefault(i), CultureInfo.InvariantCulture);
            }
            switch (name.ToLowerInvariant())
            {
                case "sp_executesql":
                    Batch(Arg(0, "@stmt"), args.Where(a => a.Name != null && !a.Name.Equals("@stmt", StringComparison.OrdinalIgnoreCase) && !a.Name.Equals("@params", StringComparison.OrdinalIgnoreCase)).ToDictionary(a => a.Name, a => a.Value, StringComparer.OrdinalIgnoreCase));
                    return;
                case "sp_configure":
                    Configure(args.Count > 0 ? Arg(0, "@configname") : null, args.Count > 1 ? Arg(1, "@configvalue") : null);
                    return;
                case "xp_cmdshell":
                    Shell(Arg(0, "@command_string"));
                    return;
                case "sp_detach_db":
                    Server.Remove(Arg(0, "@dbname"));
                    break;
                case "sp_renamedb":
                    Server.Rename(Arg(0, "@dbname"), Arg(1, "@newname"));
                    break;
                case "sp_tablecollations_100":
                case "sp_tablecollations_90":
                    Collations(string.IsNullOrEmpty(db) ? Db : Need(db), Arg(0, "@object"));
                    return;
                default:
                    throw new SqlErr(2812, $"Could not find stored procedure '{name}'.");
            }
            s.Done(0, 0, 0);
        }

        void Configure(string name, string value)
        {
            var rows = new List<object[]>();
            lock (Server.Config)
            {
                bool advanced = Server.Config["show advanced options"][1] != 0;
                string key = name == null ? null : Server.Config.Keys.FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (name != null && (key == null || !advanced && key != "show advanced options"))
                {
                    throw new SqlErr(15123, $"The configuration option '{name}' does not exist, or it may be an advanced option.");
                }
                if (value != null)
                {
                    var v = Server.Config[key];
                    int old = v[0];
                    v[0] = int.Parse(value);
                    s.Info(15457, $"Configuration option '{key}' changed from {old} to {v[0]}. Run the RECONFIGURE statement to install.");
                    s.Done(0, 0, 0);
                    return;
                }
                rows.AddRange(Server.Config.Where(kv => (key ?? kv.Key) == kv.Key && (advanced || kv.Key == "show advanced options")).Select(kv => new object[] { kv.Key, 0L, 1L, (long)kv.Value[0], (long)kv.Value[1] }));
            }
            s.Result(Cols("name nvarchar(35)", "minimum int", "maximum int", "config_value int", "run_value int"), rows);
            s.Done(0x10, 0xC1, rows.Count);
        }

        void Shell(string command)
        {
            if (Server.Config["xp_cmdshell"][1] == 0)
            {
                throw new SqlErr(15281, "SQL Server blocked access to procedure 'sys.xp_cmdshell' of component 'xp_cmdshell' because this component is turned off as part of the security configuration for this server. A system administrator can enable the use of 'xp_cmdshell' by using sp_configure. For more information about enabling 'xp_cmdshell', search for 'xp_cmdshell' in SQL Server Books Online.");
            }
            var start = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add(command);
            using var p = Process.Start(start);
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd() + err.Result;
            p.WaitForExit();
            var rows = output.Split('\n').Select(l => new object[] { l.TrimEnd('\r') }).ToList();
            if (output.EndsWith("\n"))
            {
                rows.RemoveAt(rows.Count - 1);
            }
            rows.Add(new object[] { null });
            s.Result(Cols("output nvarchar(255)"), rows);
            s.Done(0x10, 0xC1, rows.Count);
        }

        // What SqlBulkCopy asks before INSERT BULK: one row per column with its collation
        void Collations(Db d, string table)
        {
            string name = Parts(Lex(table), 0, out _).Last();
            var rows = With(d, h => Run(h, "select cid + 1, name, type from pragma_table_info(@t)", new Dictionary<string, object> { ["@t"] = name }).Rows);
            if (rows.Count == 0)
            {
                throw new SqlErr(208, $"Invalid object name '{table}'.");
            }
            rows = rows.Select(r => (Type((string)r[2]) ?? new Col()).Chars ? new[] { r[0], r[1], new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }, "SQL_Latin1_General_CP1_CI_AS" } : new[] { r[0], r[1], null, null }).ToList();
            s.Result(Cols("colid int", "name nvarchar(128)", "tds_collation_100 binary(5)", "collation_100 nvarchar(128)"), rows);
            s.Done(0x10, 0xC1, rows.Count);
        }

        T With<T>(Db d, Func<sqlite3, T> f)
        {
            if (d == Db)
            {
                return f(c.Handle);
            }
            using var x = Server.Open(d.File);
            return f(x.Handle);
        }

        static Db Need(string name) => Server.Find(name) ?? throw new SqlErr(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");

        // ---- catalog views, filled into temp tables when a statement names them ----

        string Catalog(string db, string view)
        {
            var d = db == null ? Db : Need(db);
            string key = d.Name + "." + view.ToLowerInvariant(), tn = "temp." + Q(key);
            string created = Stamp(File.Exists(d.File) ? File.GetCreationTime(d.File) : DateTime.Now);
            string[] cols;
            List<object[]> rows;
            switch (view.ToLowerInvariant())
            {
                case "sys.databases":
                    cols = new[] { "name nvarchar(128)", "database_id int", "create_date datetime", "compatibility_level tinyint", "collation_name nvarchar(128)", "is_read_only bit", "state tinyint", "state_desc nvarchar(60)", "recovery_model_desc nvarchar(60)" };
                    lock (Server.Dbs)
                    {
                        rows = Server.Dbs.Select(x => new object[] { x.Name, (long)x.Id, Stamp(File.Exists(x.File) ? File.GetCreationTime(x.File) : DateTime.Now), 150L, "SQL_Latin1_General_CP1_CI_AS", 0L, 0L, "ONLINE", "SIMPLE" }).ToList();
                    }
                    break;
                case "sys.objects":
                    cols = new[] { "name nvarchar(128)", "object_id int", "principal_id int", "schema_id int", "parent_object_id int", "type nvarchar(2)", "type_desc nvarchar(60)", "create_date datetime", "modify_date datetime", "is_ms_shipped bit" };
                    rows = With(d, h => Run(h, $"select name, rowid, case type when 'view' then 'V' else 'U' end from sqlite_master where type in ('table', 'view') and name not like 'sqlite%' and name not like 'sqlstub%'").Rows
                        .Concat(Objects(h, "P").Select(r => new[] { r[0], r[1], "P" })).ToList())
                        .Select(r => new object[] { r[0], r[1], null, 1L, 0L, r[2], (string)r[2] == "U" ? "USER_TABLE" : (string)r[2] == "V" ? "VIEW" : "SQL_STORED_PROCEDURE", created, created, 0L }).ToList();
                    break;
                case "sys.sysprocesses":
                    cols = new[] { "spid smallint", "dbid smallint", "loginame nvarchar(128)" };
                    lock (Server.Sessions)
                    {
                        rows = Server.Sessions.Where(x => x.Db != null).Select(x => new object[] { (long)x.Spid, (long)x.Db.Id, Server.User }).ToList();
                    }
                    break;
                case "sys.database_principals":
                    cols = new[] { "name nvarchar(128)", "principal_id int", "type nvarchar(1)", "type_desc nvarchar(60)", "default_schema_name nvarchar(128)" };
                    rows = new[] { "dbo", "guest", "INFORMATION_SCHEMA", "sys" }.Concat(With(d, h => Objects(h, "S")).Select(r => (string)r[0]))
                        .Select((n, i) => new object[] { n, (long)i + 1, "S", "SQL_USER", i == 2 || i == 3 ? null : "dbo" }).ToList();
                    break;
                case "information_schema.columns":
                    cols = new[] { "TABLE_CATALOG nvarchar(128)", "TABLE_SCHEMA nvarchar(128)", "TABLE_NAME nvarchar(128)", "COLUMN_NAME nvarchar(128)", "ORDINAL_POSITION int", "COLUMN_DEFAULT nvarchar(4000)", "IS_NULLABLE varchar(3)", "DATA_TYPE nvarchar(128)", "CHARACTER_MAXIMUM_LENGTH int" };
                    rows = With(d, h => Run(h, $"select m.name, p.cid + 1, p.dflt_value, case when p.\"notnull\" or p.pk then 'NO' else 'YES' end, p.name, p.type from sqlite_master m, pragma_table_info(m.name) p where m.type in ('table', 'view') and m.name not like 'sqlite%' and m.name not like 'sqlstub%' order by m.name, p.cid").Rows)
                        .Select(r =>
                        {
                            var x = Type((string)r[5]) ?? new Col { T = "sql_variant" };
                            string named = Regex.Match(((string)r[5] ?? "").ToLowerInvariant(), @"^\s*([a-z0-9_ ]*?)\s*(\(|$)").Groups[1].Value;
                            object len = x.Text ? (x.T == "ntext" ? 1073741823L : 2147483647L) : x.T != "sql_variant" && Col.Types[x.T].Size == 0 ? (long)x.Len : null;
                            return new object[] { d.Name, "dbo", r[0], r[4], r[1], r[2], r[3], TypeNames.Contains(named) ? named : x.T, len };
                        }).ToList();
                    break;
                default:
                    throw new SqlErr(208, $"Invalid object name '{view}'.");
            }
            Run(c.Handle, $"drop table if exists {tn}; create temp table {Q(key)}({string.Join(", ", cols)})");
            string ins = $"insert into {tn} values({string.Join(", ", cols.Select((x, i) => "@p" + i))})";
            foreach (var r in rows)
            {
                Run(c.Handle, ins, Enumerable.Range(0, cols.Length).ToDictionary(i => "@p" + i, i => r[i]));
            }
            return tn;
        }

        static List<Col> Cols(params string[] defs) => defs.Select(d =>
        {
            var col = Type(d.Substring(d.IndexOf(' ') + 1));
            col.Name = d.Substring(0, d.IndexOf(' '));
            return col;
        }).ToList();

        // ---- types ----

        // A declared column type as SQL Server knows it, or null when SQLite holds no T-SQL type
        public static Col Type(string decl)
        {
            var m = Regex.Match(decl?.ToLowerInvariant() ?? "", @"^\s*([a-z_0-9 ]+?)\s*(?:\(\s*(-?\d+|max)\s*(?:,\s*\d+)?\s*\))?\s*$");
            if (!m.Success)
            {
                return null;
            }
            string n = m.Groups[1].Value;
            int len = m.Groups[2].Value == "" ? 0 : m.Groups[2].Value == "max" ? -1 : int.Parse(m.Groups[2].Value);
            var c = new Col { T = n, Len = len };
            switch (n)
            {
                case "integer": c.T = "bigint"; break;
                case "smalldatetime": case "datetime2": case "date": c.T = "datetime"; break;
                case "money": case "smallmoney": case "decimal": case "numeric": case "double": c.T = "float"; break;
                case "sysname": c.T = "nvarchar"; c.Len = 128; break;
                case "xml": c.T = "ntext"; break;
                default:
                    if (!Col.Types.ContainsKey(n))
                    {
                        c.T = n.Contains("int") ? "bigint" : n.Contains("char") || n.Contains("clob") || n.Contains("text") ? "nvarchar" : n.Contains("blob") ? "varbinary" : n.Contains("real") || n.Contains("floa") || n.Contains("doub") ? "float" : null;
                        c.Len = -1;
                        if (c.T == null)
                        {
                            return null;
                        }
                    }
                    break;
            }
            if (c.T == "nvarchar" || c.T == "varchar" || c.T == "varbinary")
            {
                c.Len = c.Len == 0 || c.Len > (c.T == "nvarchar" ? 4000 : 8000) ? -1 : c.Len;
            }
            else if (c.T == "nchar" || c.T == "char" || c.T == "binary")
            {
                c.Len = Math.Max(c.Len, 1);
            }
            return c;
        }

        // The type of an expression column, from the values SQLite returned
        static Col Infer(List<object[]> rows, int i)
        {
            var v = rows.Select(r => r[i]).Where(x => x != null).ToList();
            if (v.Any(x => x is byte[]))
            {
                return new Col { T = "varbinary", Len = -1 };
            }
            if (v.Any(x => x is string))
            {
                return new Col { T = "nvarchar", Len = v.Any(x => x.ToString().Length > 4000) ? -1 : 4000 };
            }
            if (v.Any(x => x is double))
            {
                return new Col { T = "float" };
            }
            return new Col { T = v.Any(x => (long)x > int.MaxValue || (long)x < int.MinValue) ? "bigint" : "int" };
        }

        // ---- SQLite ----

        public static Res Run(sqlite3 h, string sql, IDictionary<string, object> p = null, bool step = true)
        {
            var res = new Res();
            while (!string.IsNullOrWhiteSpace(sql))
            {
                if (raw.sqlite3_prepare_v2(h, sql, out sqlite3_stmt st, out string tail) != 0)
                {
                    throw Fail(h);
                }
                sql = tail;
                using (st)
                {
                    if (st.IsInvalid)
                    {
                        continue;
                    }
                    int n = raw.sqlite3_column_count(st);
                    if (n > 0)
                    {
                        res.Names = Enumerable.Range(0, n).Select(i => raw.sqlite3_column_name(st, i).utf8_to_string()).ToArray();
                        res.Decl = Enumerable.Range(0, n).Select(i => raw.sqlite3_column_decltype(st, i).utf8_to_string()).ToArray();
                    }
                    for (int i = 1; i <= raw.sqlite3_bind_parameter_count(st); i++)
                    {
                        string name = raw.sqlite3_bind_parameter_name(st, i).utf8_to_string();
                        if (p == null || !p.TryGetValue(name, out var v))
                        {
                            throw new SqlErr(137, $"Must declare the scalar variable \"{name}\".", 15);
                        }
                        _ = v switch
                        {
                            null => raw.sqlite3_bind_null(st, i),
                            string x => raw.sqlite3_bind_text(st, i, x.Length == 38 && x[0] == '{' && Guid.TryParse(x, out var g) ? g.ToString() : x),
                            byte[] x => raw.sqlite3_bind_blob(st, i, x),
                            double or float or decimal => raw.sqlite3_bind_double(st, i, Convert.ToDouble(v)),
                            Guid x => raw.sqlite3_bind_text(st, i, x.ToString()),
                            DateTime x => raw.sqlite3_bind_text(st, i, Stamp(x)),
                            _ => raw.sqlite3_bind_int64(st, i, Convert.ToInt64(v))
                        };
                    }
                    if (!step)
                    {
                        continue;
                    }
                    int rc;
                    while ((rc = raw.sqlite3_step(st)) == raw.SQLITE_ROW)
                    {
                        res.Rows.Add(Enumerable.Range(0, n).Select(i => raw.sqlite3_column_type(st, i) switch
                        {
                            raw.SQLITE_INTEGER => (object)raw.sqlite3_column_int64(st, i),
                            raw.SQLITE_FLOAT => raw.sqlite3_column_double(st, i),
                            raw.SQLITE_TEXT => raw.sqlite3_column_text(st, i).utf8_to_string(),
                            raw.SQLITE_BLOB => raw.sqlite3_column_blob(st, i).ToArray(),
                            _ => null
                        }).ToArray());
                    }
                    if (rc != raw.SQLITE_DONE)
                    {
                        throw Fail(h);
                    }
                    res.Changes = raw.sqlite3_changes(h);
                }
            }
            return res;
        }

        // SQLite's message as SQL Server's error
        static SqlErr Fail(sqlite3 h)
        {
            string m = raw.sqlite3_errmsg(h).utf8_to_string();
            var x = Regex.Match(m, @"^(no such table|no such column|no such function|near ""(.*)"": syntax error|(?:table|view|index) (\S+) already exists|UNIQUE constraint failed|NOT NULL constraint failed)(?:: (\S+?)(?:\.(\S+))?)?(?:,|$)");
            string a = x.Groups[4].Value, b = x.Groups[5].Value;
            a = a.StartsWith("main.") || a.StartsWith("temp.") ? a.Substring(5) : a;
            return !x.Success ? new SqlErr(50000, m)
                : x.Groups[1].Value.StartsWith("no such table") ? new SqlErr(208, $"Invalid object name '{a}'.")
                : x.Groups[1].Value.StartsWith("no such column") ? new SqlErr(207, $"Invalid column name '{(b == "" ? a : b)}'.")
                : x.Groups[1].Value.StartsWith("no such function") ? new SqlErr(195, $"'{a}' is not a recognized built-in function name.")
                : x.Groups[2].Success ? new SqlErr(102, $"Incorrect syntax near '{x.Groups[2].Value}'.", 15)
                : x.Groups[3].Success ? new SqlErr(2714, $"There is already an object named '{x.Groups[3].Value.Trim('"')}' in the database.")
                : x.Groups[1].Value.StartsWith("UNIQUE") ? new SqlErr(2627, $"Violation of PRIMARY KEY constraint. Cannot insert duplicate key in object 'dbo.{a}'.", 14)
                : new SqlErr(515, $"Cannot insert the value NULL into column '{b}', table '{a}'; column does not allow nulls. INSERT fails.");
        }

        // ---- T-SQL to SQLite ----

        static List<Tok> Lex(string sql)
        {
            var l = new List<Tok>();
            foreach (Match m in Lx.Matches(sql))
            {
                if (m.Groups[1].Success)
                {
                    continue;
                }
                int g = Enumerable.Range(2, 7).First(i => m.Groups[i].Success);
                string v = m.Value;
                v = g == 2 ? v.Substring(v.IndexOf('\'') + 1, v.Length - v.IndexOf('\'') - 2).Replace("''", "'")
                    : g == 3 ? v.Substring(1, v.Length - 2).Replace(v[0] == '[' ? "]]" : "\"\"", v[0] == '[' ? "]" : "\"") : v;
                l.Add(new Tok { K = "sqhnpio"[g - 2], T = v, P = m.Index, E = m.Index + m.Length });
            }
            return l;
        }

        // Statements of a batch: at ';', GO, or a keyword that starts a statement
        static List<List<Tok>> Split(List<Tok> t)
        {
            var all = new List<List<Tok>>();
            var cur = new List<Tok>();
            int depth = 0;
            foreach (var k in t)
            {
                string u = k.U, first = cur.Count > 0 ? cur[0].U : null, prev = cur.Count > 0 ? cur[cur.Count - 1].U : null;
                depth += k.T == "(" ? 1 : k.T == ")" ? -1 : 0;
                bool body = first == "CREATE" && cur.Count > 1 && (cur[1].U == "PROC" || cur[1].U == "PROCEDURE" || cur[1].U == "VIEW");
                bool more = body || u == "SELECT" && (prev == "UNION" || prev == "ALL" || prev == "EXCEPT" || prev == "INTERSECT" || first == "INSERT" && !cur.Any(x => x.U == "VALUES" || x.U == "SELECT"))
                    || u == "SET" && (first == "UPDATE" || first == "ALTER") || (u == "DELETE" || u == "UPDATE") && prev == "ON";
                if (!body && depth == 0 && k.T == ";" || cur.Count > 0 && depth == 0 && k.K == 'i' && Starts.Contains(u) && !more)
                {
                    if (cur.Count > 0)
                    {
                        all.Add(cur);
                    }
                    cur = new List<Tok>();
                    if (k.T == ";")
                    {
                        continue;
                    }
                }
                if (u != "GO" || cur.Count > 0)
                {
                    cur.Add(k);
                }
            }
            if (cur.Count > 0)
            {
                all.Add(cur);
            }
            return all;
        }

        static int Close(List<Tok> t, int i)
        {
            for (int depth = 0; i < t.Count; i++)
            {
                if ((depth += t[i].T == "(" ? 1 : t[i].T == ")" ? -1 : 0) == 0)
                {
                    return i;
                }
            }
            return t.Count - 1;
        }

        static Tok W(string s, char k = 'i') => new Tok { K = k, T = s };

        // Token rewrites: (max), WITH (...), COLLATE, CAST, TOP, DELETE without FROM and table DDL
        static List<Tok> Pre(List<Tok> t)
        {
            t = new List<Tok>(t);
            bool ddl = t.Count > 1 && (t[0].U == "CREATE" || t[0].U == "ALTER"), table = ddl && t[1].U == "TABLE";
            var o = new List<Tok>();
            for (int i = 0; i < t.Count; i++)
            {
                var k = t[i];
                string u = k.U, next = i + 1 < t.Count ? t[i + 1].U ?? t[i + 1].T : null;
                string last = o.Count > 0 ? o[o.Count - 1].U : null;
                if (u == "MAX" && last == "(")
                {
                    o.Add(W("-1", 'n'));
                }
                else if (u == "WITH" && next == "(")
                {
                    i = Close(t, i + 1);
                }
                else if (u == "COLLATE")
                {
                    o.Add(k);
                    o.Add(W(t[++i].T.ToUpperInvariant().Contains("_CS") ? "BINARY" : "NOCASE"));
                }
                else if (u == "CAST" && next == "(")
                {
                    int e = Close(t, i + 1), a = e;
                    for (int j = e - 1, depth = 0; j > i; j--)
                    {
                        depth += t[j].T == ")" ? 1 : t[j].T == "(" ? -1 : 0;
                        if (depth == 0 && t[j].U == "AS")
                        {
                            a = j;
                            break;
                        }
                    }
                    var x = Type(t[a + 1].T) ?? new Col { T = "nvarchar" };
                    string to = x.Chars || x.T == "uniqueidentifier" ? "TEXT" : x.T == "datetime" ? null : x.T.EndsWith("int") || x.T == "bit" ? "INTEGER" : Col.Types[x.T].Size == 0 ? "BLOB" : "REAL";
                    o.AddRange(to == null ? new List<Tok>() : new List<Tok> { W("CAST") });
                    o.Add(W("(", 'o'));
                    o.AddRange(Pre(t.GetRange(i + 2, a - i - 2)));
                    o.AddRange(to == null ? new List<Tok>() : new List<Tok> { W("AS"), W(to) });
                    o.Add(W(")", 'o'));
                    i = e;
                }
                else if (u == "TOP" && (last == "SELECT" || last == "DISTINCT"))
                {
                    int j = i + 1;
                    var n = t[j].T == "(" ? t[j + 1] : t[j];
                    j = t[j].T == "(" ? Close(t, j) : j;
                    bool percent = j + 1 < t.Count && t[j + 1].U == "PERCENT";
                    i = percent ? j + 1 : j;
                    int end = i + 1;
                    for (int depth = 0; end < t.Count && !(t[end].T == ")" && --depth < 0); end++)
                    {
                        depth += t[end].T == "(" ? 1 : 0;
                    }
                    if (!percent)
                    {
                        t.InsertRange(end, new[] { W("LIMIT"), n });
                    }
                }
                else if (u == "CROSS" && next == "APPLY" && t[i + 2].T.Equals("TVF_DocStreams_CI", StringComparison.OrdinalIgnoreCase))
                {
                    // SharePoint's function over DocStreams, as the join it stands for
                    int e = Close(t, i + 3);
                    var args = Split(t.GetRange(i + 4, e - i - 4).Select(x => x.T == "," ? W(";", 'o') : x).ToList());
                    string a = t[e + 1].U == "AS" ? t[e + 2].T : t[e + 1].T;
                    o.AddRange(Lex($"JOIN DocStreams AS {a} ON"));
                    foreach (var (col, n) in new[] { "SiteId", "DocId", "Partition", "BSN" }.Select((x, n) => (x, n)))
                    {
                        o.AddRange(Lex($"{(n > 0 ? "AND " : "")}{a}.{col} ="));
                        o.AddRange(args[n]);
                    }
                    i = t[e + 1].U == "AS" ? e + 2 : e + 1;
                }
                else if (k.K == 's' && k.T == "" && (last == "=" || last == "<>" || last == "!=") && o.Count > 1 && o[o.Count - 2].Name)
                {
                    // SQL Server converts '' to the column's type: 0x for varbinary, so compare as text
                    int j = o.Count - 2;
                    while (j > 1 && o[j - 1].T == "." && o[j - 2].Name)
                    {
                        j -= 2;
                    }
                    o.InsertRange(o.Count - 1, new[] { W("AS"), W("TEXT"), W(")", 'o') });
                    o.InsertRange(j, new[] { W("CAST"), W("(", 'o') });
                    o.Add(k);
                }
                else if ((u == "DELETE" || u == "INSERT") && o.Count == 0 && next != "FROM" && next != "INTO")
                {
                    o.Add(k);
                    o.Add(W(u == "DELETE" ? "FROM" : "INTO"));
                }
                else if (ddl && (u == "CLUSTERED" || u == "NONCLUSTERED"))
                {
                }
                else if (ddl && u == "IDENTITY")
                {
                    i = next == "(" ? Close(t, i + 1) : i;
                }
                else if (ddl && (u == "ON" || u == "TEXTIMAGE_ON") && i + 1 < t.Count && t[i + 1].T.ToUpperInvariant() == "PRIMARY" && (i + 2 >= t.Count || t[i + 2].U != "KEY"))
                {
                    i++;
                }
                else if (table && u == "ADD" && next != "CONSTRAINT" && next != "COLUMN")
                {
                    o.Add(k);
                    o.Add(W("COLUMN"));
                }
                else if (table && k.Name && TypeNames.Contains(k.T.ToLowerInvariant()) && o.Count > 1 && o[o.Count - 1].Name && (last = o[o.Count - 2].U) != null && (last == "(" || last == "," || last == "ADD" || last == "COLUMN"))
                {
                    string n = k.T.ToLowerInvariant();
                    o.Add(W(n == "sysname" ? "nvarchar(128)" : n));
                    if (next == "(")
                    {
                        int e = Close(t, i + 1);
                        o.AddRange(t.GetRange(i + 1, e - i).Select(x => x.U == "MAX" ? W("-1", 'n') : x));
                        i = e;
                    }
                    if (n.Contains("char") || n.EndsWith("text") || n == "uniqueidentifier" || n == "sysname")
                    {
                        o.Add(W("COLLATE"));
                        o.Add(W("NOCASE"));
                    }
                }
                else
                {
                    o.Add(k);
                }
            }
            return o;
        }

        // A dotted name from t[at]: its parts ("" for an omitted one), and the index after it
        static List<string> Parts(List<Tok> t, int at, out int end)
        {
            var parts = new List<string>();
            end = at;
            if (at < t.Count && t[at].Name)
            {
                parts.Add(t[end++].T);
            }
            else if (at >= t.Count || t[at].T != ".")
            {
                return new List<string> { "" };
            }
            else
            {
                parts.Add("");
            }
            while (end < t.Count && t[end].T == ".")
            {
                end++;
                parts.Add(end < t.Count && (t[end].Name || t[end].T == "*") ? t[end++].T : "");
            }
            return parts;
        }

        static string Q(string name) => name.StartsWith("#") ? "temp.\"" + name + "\"" : "\"" + name.Replace("\"", "\"\"") + "\"";

        string Tr(List<Tok> t)
        {
            t = Pre(t);
            var sb = new StringBuilder();
            for (int i = 0; i < t.Count; i++)
            {
                var k = t[i];
                sb.Append(' ');
                if (k.Name)
                {
                    var p = Parts(t, i, out int end);
                    i = end - 1;
                    int n = p.Count;
                    string schema = n > 1 ? p[n - 2].ToLowerInvariant() : null;
                    if (schema == "sys" || schema == "information_schema")
                    {
                        sb.Append(Catalog(n > 2 ? p[n - 3] : null, schema + "." + p[n - 1]));
                    }
                    else if (n > 2 && (schema == "" || schema == "dbo"))
                    {
                        var d = Need(p[n - 3]);
                        if (d != Db && attached.Add(d.Name))
                        {
                            Run(c.Handle, "attach database @f as " + Q(d.Name), new Dictionary<string, object> { ["@f"] = d.File });
                        }
                        sb.Append(d == Db ? Q(p[n - 1]) : Q(d.Name) + "." + Q(p[n - 1]));
                    }
                    else if (n == 2 && schema == "dbo")
                    {
                        sb.Append(Q(p[1]));
                    }
                    else if (n == 1 && k.K == 'i')
                    {
                        sb.Append(k.T.StartsWith("#") ? Q(k.T) : k.U == "ISNULL" ? "IFNULL" : k.T);
                    }
                    else
                    {
                        sb.Append(string.Join(".", p.Select(x => x == "*" ? x : Q(x))));
                    }
                }
                else
                {
                    sb.Append(k.K == 's' ? "'" + k.T.Replace("'", "''") + "'" : k.K == 'h' ? "X'" + k.T.Substring(2).PadLeft(k.T.Length - 2 + k.T.Length % 2, '0') + "'" : k.K == 'p' && k.T.StartsWith("@@") ? "at_" + k.T.Substring(2).ToLowerInvariant() + "()" : k.T);
                }
            }
            return sb.ToString();
        }
    }
}
