// Makes a SharePoint content database (.mdf and .ldf) for a test through the SQL Server stand-in: creates it in a
// folder, runs the T-SQL scripts beside this file (ContentDb.sql, then ContentDb2010.sql or ContentDb2013.sql)
// in it and detaches it again.
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;

namespace Tests.Shared
{
    public static class ContentDatabase
    {
        // form: "2010" (AllDocStreams, tp_Fields ntext) or "2013" (shredded storage, tp_Fields compressed); returns the .mdf path
        public static string Create(SqlServerStub server, string form, string folder)
        {
            string name = "WSS_Content_" + form, mdf = Path.Combine(folder, name + ".mdf");
            Directory.CreateDirectory(folder);
            Execute(server.ConnectionString(), "CREATE DATABASE [" + name + "] ON (NAME = N'" + name + "', FILENAME = N'" + mdf + "') LOG ON (NAME = N'" + name
                + "_log', FILENAME = N'" + Path.ChangeExtension(mdf, ".ldf") + "')");
            string scripts = Path.GetDirectoryName(typeof(ContentDatabase).Assembly.Location);
            while (!File.Exists(Path.Combine(scripts, "Shared", "ContentDb.sql")))
            {
                scripts = Path.GetDirectoryName(scripts) ?? throw new FileNotFoundException("tests/Shared not found above the tests");
            }
            scripts = Path.Combine(scripts, "Shared");
            foreach (string script in new[] { "ContentDb.sql", "ContentDb" + form + ".sql" })
            {
                foreach (string batch in Regex.Split(File.ReadAllText(Path.Combine(scripts, script)), @"^\s*GO\s*$", RegexOptions.Multiline))
                {
                    if (batch.Trim().Length > 0)
                    {
                        Execute(server.ConnectionString(name), batch);
                    }
                }
            }
            Execute(server.ConnectionString(), "EXEC sp_detach_db N'" + name + "'");
            return mdf;
        }

        static void Execute(string connectionString, string sql)
        {
            using (var connection = new SqlConnection(connectionString + ";Pooling=false"))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
