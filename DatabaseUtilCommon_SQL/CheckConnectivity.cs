/*
 * Checks whether a SQL Server instance can be reached with the credentials passed to the
 * constructor. The constructor stores the server name and two version numbers. It keeps a Windows
 * login for the host machine only when local authentication is off, and a SQL login only when
 * Windows authentication is off. WindowsServerAuthentication connects a WMI scope on the host part
 * of the server name. SqlServerAuthentication opens and closes a connection to master, built by
 * GetConnectionString. Both checks report failure through their return value and an out message
 * instead of throwing.
 */
using System;
using System.Data.SqlClient;
using System.Management;
using System.Text;

namespace DatabaseUtilCommon_SQL
{
    public class CheckConnectivity
    {
        private readonly string USE_MASTER = "master";
        private bool useLocalAuth = false;
        private bool useWindowsAuthentication = false;
        private string serverName = string.Empty;
        private string windowsUserName = string.Empty;
        private string windowsPassword = string.Empty;
        private string sqlUserName = string.Empty;
        private string sqlPassword = string.Empty;
        private int stagingSqlVersion;
        private int appVersion;

        public CheckConnectivity(string insName, bool useLocalAuthentication, string winUserName, string winPassword, bool useWindowsAuth, string sqlAuthUserName, string sqlAuthPassword, int stagingVersion, int appVersion)
        {
            serverName = insName;
            useLocalAuth = useLocalAuthentication;

            // Windows credentials are kept only for remote login; otherwise the fields stay empty
            // and WindowsServerAuthentication skips the remote check.
            if (!useLocalAuth)
            {
                windowsUserName = winUserName;
                windowsPassword = winPassword;
            }

            useWindowsAuthentication = useWindowsAuth;

            // The SQL login is kept only for SQL authentication; with Windows authentication,
            // GetConnectionString uses integrated security instead.
            if (!useWindowsAuthentication)
            {
                sqlUserName = sqlAuthUserName;
                sqlPassword = sqlAuthPassword;
            }
            this.stagingSqlVersion = stagingVersion;
            this.appVersion = appVersion;
        }


        /// <summary>
        /// True when the staging version is at least the app version, e.g. staging 5 and app 5
        /// gives true, staging 4 and app 5 gives false.
        /// </summary>
        public bool CheckSqlDbVersionCompatability()
        {
            if (this.stagingSqlVersion >= this.appVersion)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// check for windows authentication
        /// </summary>
        /// <param name="result"> result message</param>
        /// <returns>bool which indicate whether login to machine is successful</returns>
        public bool WindowsServerAuthentication(out string result)
        {
            result = string.Empty;
            // With local authentication no remote login is tried, and the check reports success
            // with an empty result.
            if (!this.useLocalAuth)
            {
                try
                {
                    // WMI connects to a machine rather than a SQL instance, so the instance part
                    // is dropped, e.g. "HOST\SQLEXPRESS" becomes "HOST".
                    string instanceName = this.GetServerNameAlone(this.serverName.Trim());
                    var connectionOptions = new ConnectionOptions();
                    connectionOptions.Username = this.windowsUserName;
                    connectionOptions.Password = this.windowsPassword;
                    StringBuilder scopePath = new StringBuilder();
                    scopePath.AppendFormat(@"\\{0}\root\cimv2", instanceName);
                    System.Management.ManagementScope objScope = new ManagementScope(scopePath.ToString(), connectionOptions);
                    
                    // Connect throws when the machine cannot be reached or the login is rejected;
                    // the catch turns that into false plus the exception message.
                    objScope.Connect();
                    ErrorHandling_SQL.Logger.Info("Login successfully");
                    ErrorHandling_SQL.Logger.Info("Machine is connected");
                    return true;
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                    ErrorHandling_SQL.Logger.Error(ex.Message);
                    return false;
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// check database connectivity windows authentication or SQL authentication used
        /// </summary>
        /// <param name="result">result message</param>
        /// <returns>whether connection is successful or not</returns>
        public bool SqlServerAuthentication(out string result)
        {
            result = string.Empty;
            try
            {
                // Opening is the actual test, and any failure while building or opening lands in
                // the catch. The using block disposes the connection on every path.
                using (var conn = new SqlConnection(this.GetConnectionString()))
                {
                    conn.Open();
                    conn.Close();
                    return true;
                }
            }
            catch (Exception ex)
            {
                ErrorHandling_SQL.Logger.Error("ERROR :: CHECKCONNECTIVITY :: " + ex.Message);
                result = ex.Message;
                return false;
            }
        }

        private string GetConnectionString()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = this.serverName ?? string.Empty;
            // master exists on every SQL Server instance, so the result depends only on the server
            // and the login, not on any application database.
            builder.InitialCatalog = this.USE_MASTER;
            if (this.useWindowsAuthentication)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = this.sqlUserName ?? string.Empty;
                builder.Password = this.sqlPassword ?? string.Empty;
            }

            return builder.ConnectionString;
        }

        private string GetServerNameAlone(string instanceName)
        {
            // The name is cut only when the backslash follows at least one character, e.g.
            // "HOST\SQLEXPRESS" gives index 4 and "HOST". Names without a backslash, or starting
            // with one, come back unchanged.
            int index = instanceName.IndexOf(@"\");
            return index > 0 ? instanceName.Substring(0, index) : instanceName;
        }
    }
}
