// Stands in for Microsoft SQL Server Management Objects (SMO): ServerConnection over System.Data.SqlClient.
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        public ServerConnection(string serverInstance)
        {
            ServerInstance = serverInstance;
            LoginSecure = true;
        }

        public ServerConnection(string serverInstance, string userName, string password)
        {
            ServerInstance = serverInstance;
            Login = userName;
            Password = password;
        }

        public string ServerInstance { get; set; }

        public bool LoginSecure { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public string DatabaseName { get; set; }

        public string ConnectionString
        {
            get
            {
                var builder = new SqlConnectionStringBuilder { DataSource = ServerInstance ?? "", Pooling = false };
                if (!string.IsNullOrEmpty(DatabaseName))
                {
                    builder.InitialCatalog = DatabaseName;
                }
                // Where Windows logins can't be had, SMO_LOGIN / SMO_PASSWORD name the login that stands for the Windows account
                string standInLogin = System.Environment.GetEnvironmentVariable("SMO_LOGIN");
                if (LoginSecure && string.IsNullOrEmpty(standInLogin))
                {
                    builder.IntegratedSecurity = true;
                }
                else if (LoginSecure)
                {
                    builder.UserID = standInLogin;
                    builder.Password = System.Environment.GetEnvironmentVariable("SMO_PASSWORD") ?? "";
                }
                else
                {
                    builder.UserID = Login ?? "";
                    builder.Password = Password ?? "";
                }
                return builder.ConnectionString;
            }
        }

        // A new connection on every call, so a caller may dispose it without breaking later calls.
        public SqlConnection SqlConnectionObject
        {
            get { return new SqlConnection(ConnectionString); }
        }

        public ServerConnection GetDatabaseConnection(string dbName)
        {
            var copy = (ServerConnection)MemberwiseClone();
            copy.DatabaseName = dbName;
            return copy;
        }

        public DataSet ExecuteWithResults(string sqlCommand)
        {
            var result = new DataSet();
            using (var connection = SqlConnectionObject)
            using (var adapter = new SqlDataAdapter(sqlCommand, connection))
            {
                adapter.Fill(result);
            }
            return result;
        }

        public DataSet[] ExecuteWithResults(StringCollection sqlCommands)
        {
            var results = new DataSet[sqlCommands.Count];
            for (int i = 0; i < results.Length; i++)
            {
                results[i] = ExecuteWithResults(sqlCommands[i]);
            }
            return results;
        }

        public SqlDataReader ExecuteReader(string sqlCommand)
        {
            var connection = SqlConnectionObject;
            try
            {
                connection.Open();
                return new SqlCommand(sqlCommand, connection).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        public int ExecuteNonQuery(string sqlCommand)
        {
            using (var connection = SqlConnectionObject)
            {
                connection.Open();
                return new SqlCommand(sqlCommand, connection).ExecuteNonQuery();
            }
        }

        public object ExecuteScalar(string sqlCommand)
        {
            using (var connection = SqlConnectionObject)
            {
                connection.Open();
                return new SqlCommand(sqlCommand, connection).ExecuteScalar();
            }
        }

        // Nothing stays open between calls.
        public void Disconnect()
        {
        }
    }
}
