// Runs the SQL Server stand-in (stubs/SqlServer) for a test: a free port on 127.0.0.1, a temporary
// data folder and one SQL login; names it in SMO_SERVERS; stopped and cleaned up on Dispose.
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;

namespace Tests.Shared
{
    public sealed class SqlServerStub : IDisposable
    {
        public const string User = "sa";
        public const string Password = "Str0ng!Pass";

        readonly Process process;

        public string Server { get; }
        public string DataFolder { get; }

        public SqlServerStub()
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "sqlserver-" + Guid.NewGuid().ToString("N"));
            string root = Path.GetDirectoryName(typeof(SqlServerStub).Assembly.Location);
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("stubs not found above the tests");
            }
            string dll = Path.Combine(root, "stubs", "SqlServer", "bin", "Debug", "SqlServerStub.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port 0 --data \"{DataFolder}\" --user {User} --password \"{Password}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("listening"))
            {
            }
            if (line == null)
            {
                throw new InvalidOperationException("The SQL Server stand-in did not start");
            }
            Server = line.Substring(line.LastIndexOf(' ') + 1);
            Environment.SetEnvironmentVariable("SMO_SERVERS", Server);
        }

        public string ConnectionString(string database = "master") =>
            $"Data Source={Server};Initial Catalog={database};User ID={User};Password={Password}";

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
            process.Dispose();
            Environment.SetEnvironmentVariable("SMO_SERVERS", null);
            if (Directory.Exists(DataFolder))
            {
                Directory.Delete(DataFolder, true);
            }
        }
    }
}
