// Stands in for Microsoft SQL Server Management Objects (SMO): Server, its collections and instance discovery.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        public Server(string name)
            : this(new ServerConnection(name))
        {
        }

        public Server(ServerConnection serverConnection)
        {
            ConnectionContext = serverConnection;
        }

        public ServerConnection ConnectionContext { get; private set; }

        public string Name
        {
            get { return ConnectionContext.ServerInstance; }
        }

        internal Urn Urn
        {
            get { return new Urn("Server[@Name='" + Urn.EscapeString(Name) + "']"); }
        }

        // Read afresh on every access, like a refreshed SMO collection.
        public SmoCollection<Database> Databases
        {
            get
            {
                return new SmoCollection<Database>(Sql.Rows(ConnectionContext, "SELECT name, database_id FROM sys.databases")
                    .Select(r => new Database(this, (string)r[0]) { IsSystemObject = Convert.ToInt32(r[1]) <= 4 }));
            }
        }

        public void AttachDatabase(string name, StringCollection files)
        {
            var onFiles = string.Join(", ", files.Cast<string>().Select(f => "(FILENAME = " + Sql.Str(f) + ")"));
            ConnectionContext.ExecuteNonQuery("CREATE DATABASE " + Sql.Name(name) + " ON " + onFiles + " FOR ATTACH");
        }

        public void DetachDatabase(string databaseName, bool updateStatistics)
        {
            ConnectionContext.ExecuteNonQuery("EXEC sp_detach_db @dbname = " + Sql.Str(databaseName) + ", @skipchecks = '" + (updateStatistics ? "false" : "true") + "'");
        }

        public void KillAllProcesses(string databaseName)
        {
            // Idle pooled connections of this process are closed rather than killed.
            SqlConnection.ClearAllPools();
            foreach (var row in Sql.Rows(ConnectionContext, "SELECT spid FROM sys.sysprocesses WHERE dbid = DB_ID(" + Sql.Str(databaseName) + ")"))
            {
                try
                {
                    ConnectionContext.ExecuteNonQuery("KILL " + Convert.ToInt32(row[0]));
                }
                catch (SqlException e) when (e.Number == 6106)
                {
                    // The session ended after it was listed.
                }
            }
        }

        // Properties are always read in full here.
        public void SetDefaultInitFields(bool allFields)
        {
        }
    }

    public abstract class NamedSmoObject
    {
        public string Name { get; set; }

        public bool IsSystemObject { get; internal set; }
    }

    public class SmoCollection<T> : IEnumerable<T> where T : NamedSmoObject
    {
        private readonly List<T> items;

        internal SmoCollection(IEnumerable<T> items)
        {
            this.items = items.ToList();
        }

        public T this[string name]
        {
            get { return items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public bool Contains(string name)
        {
            return this[name] != null;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SmoApplication
    {
        // Network discovery: the servers named in SMO_SERVERS (';'-separated) that answer, each with the version it reports.
        public static DataTable EnumAvailableSqlServers(bool localOnly)
        {
            var table = new DataTable("SqlServers");
            table.Columns.Add("Name");
            table.Columns.Add("Version");
            table.Columns.Add("IsLocal", typeof(bool));
            var names = (Environment.GetEnvironmentVariable("SMO_SERVERS") ?? "").Split(';').Select(s => s.Trim()).Where(s => s.Length > 0);
            foreach (var name in names)
            {
                string host = name.Split(',', '\\')[0].Trim();
                bool isLocal = new[] { "127.0.0.1", "localhost", "(local)", ".", Environment.MachineName }.Contains(host, StringComparer.OrdinalIgnoreCase);
                if (localOnly && !isLocal)
                {
                    continue;
                }
                string version;
                try
                {
                    version = ReportedVersion(isLocal ? "127.0.0.1" : host, name);
                }
                catch (Exception)
                {
                    continue;
                }
                table.Rows.Add(name, version, isLocal);
            }
            return table;
        }

        // The version a server reports in its PRELOGIN reply, read without logging in.
        private static string ReportedVersion(string host, string name)
        {
            int comma = name.IndexOf(',');
            int port = comma < 0 ? 1433 : int.Parse(name.Substring(comma + 1).Trim(), CultureInfo.InvariantCulture);
            using (var client = new TcpClient())
            {
                if (!client.ConnectAsync(host, port).Wait(5000))
                {
                    throw new TimeoutException();
                }
                var stream = client.GetStream();
                stream.ReadTimeout = 5000;
                byte[] request = { 0x12, 0x01, 0x00, 0x1A, 0x00, 0x00, 0x01, 0x00,
                                   0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF,
                                   0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02 };
                stream.Write(request, 0, request.Length);
                byte[] header = ReadFully(stream, 8);
                byte[] reply = ReadFully(stream, ((header[2] << 8) | header[3]) - 8);
                for (int i = 0; reply[i] != 0xFF; i += 5)
                {
                    if (reply[i] == 0x00)
                    {
                        int at = (reply[i + 1] << 8) | reply[i + 2];
                        return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}", reply[at], reply[at + 1],
                            (reply[at + 2] << 8) | reply[at + 3], (reply[at + 4] << 8) | reply[at + 5]);
                    }
                }
                throw new InvalidOperationException("No version in the server's reply.");
            }
        }

        private static byte[] ReadFully(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                {
                    throw new InvalidOperationException("The server closed the connection.");
                }
            }
            return buffer;
        }
    }

    internal static class Sql
    {
        internal static string Name(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        internal static string Str(string text)
        {
            return "N'" + text.Replace("'", "''") + "'";
        }

        internal static IEnumerable<DataRow> Rows(ServerConnection connection, string query)
        {
            return connection.ExecuteWithResults(query).Tables[0].Rows.Cast<DataRow>();
        }

        internal static string Literal(object value)
        {
            if (value is DBNull)
            {
                return "NULL";
            }
            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }
            if (value is byte[])
            {
                return "0x" + BitConverter.ToString((byte[])value).Replace("-", "");
            }
            if (value is DateTime)
            {
                return "CAST(N'" + ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "' AS DateTime)";
            }
            if (value is string || value is Guid)
            {
                return Str(value.ToString());
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
