/*
 * Checks whether a SQL Server instance can be reached with the given credentials, and whether the
 * staging version is at least the application version. The constructor stores the settings,
 * keeping Windows credentials only when local authentication is off and SQL credentials only when
 * Windows authentication is off. WindowsServerAuthentication opens a WMI scope on the host part of
 * the server name, while SqlServerAuthentication opens a connection to master built by
 * GetConnectionString. Both log a failure and hand its message back through the out parameter
 * while returning false. The checks share only the constructor's fields, so they can be called in
 * any order.
 */
using ErrorHandling_Share;
using System;
using System.Text;
using System.Data.SqlClient;
using System.Data.Sql;
using System.Management;

namespace DatabaseUtilCommon
{
    #region Class CheckConnectivity
    public class CheckConnectivity
    {
        #region Variable Declaration
        private string serverName = string.Empty;
        private bool useLocalAuth;
        private string windowsUserName = string.Empty;
        private string windowsPassword = string.Empty;
        private bool useWindowsAuthentication;
        private string sqlUserName = string.Empty;
        private string sqlPassword = string.Empty;
        private int stagingSqlVersion;
        private int appVersion;
        /// <summary>
        /// Every SQL connection uses this database as its initial catalog.
        /// </summary>
        private readonly string USE_MASTER = "master";
        #endregion

        #region Constructor
        public CheckConnectivity(string insName, bool useLocalAuthentication, string winUserName, string winPassword, bool useWindowsAuth,
                                 string sqlAuthUserName, string sqlAuthPassword, int stagingVersion,int appVersion)
        {
            serverName = insName;
            useLocalAuth = useLocalAuthentication;
            // When local authentication is on, the Windows credentials stay empty strings.
            if (!useLocalAuth)
            {
                windowsUserName = winUserName;
                windowsPassword = winPassword;
            }
            useWindowsAuthentication = useWindowsAuth;
            // When Windows authentication is on, the SQL credentials stay empty, and
            // GetConnectionString uses integrated security instead.
            if (!useWindowsAuthentication)
            {
                sqlUserName = sqlAuthUserName;
                sqlPassword = sqlAuthPassword;
            }
            this.stagingSqlVersion = stagingVersion;
            this.appVersion = appVersion;
        }
        #endregion

        #region Function to Check Sql & DB Version
        /// <summary>
        /// Function to check Sql & DB version compatibility.
        /// </summary>
        /// <returns>Flag</returns>
        public bool CheckSqlDbVersionCompatability()
        {
            // Equal versions count as compatible: staging 4 with app 4 gives true, staging 3 with
            // app 4 gives false.
            if (stagingSqlVersion >= appVersion)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region Function to Windows Authentication
        /// <summary>
        /// Function to Windows Authentication.
        /// </summary>
        /// <returns>A flag that indicates whether login successful or not</returns>
        public bool WindowsServerAuthentication(out string result)
        {
            result = string.Empty;

            // With local authentication no remote check is made, and the method returns true with
            // an empty result.
            if (!useLocalAuth)
            {
                try
                {
                    // Only the host is needed for WMI, so an instance name such as
                    // "HOST\SQLEXPRESS" is reduced to "HOST".
                    string getserverNameAlone = GetServerNameAlone(serverName.Trim());

                    ConnectionOptions connectionOptions = new ConnectionOptions();
                    connectionOptions.Username = windowsUserName;
                    connectionOptions.Password = windowsPassword;
                    StringBuilder managementPath = new StringBuilder();
                    managementPath.AppendFormat(@"\\{0}\root\cimv2", getserverNameAlone);
                    ManagementScope managementScope = new ManagementScope(managementPath.ToString(), connectionOptions);
                    // Connect throws if the host is unreachable or the credentials are rejected,
                    // and the catch turns that into false with the message.
                    managementScope.Connect();
                    Logger.Info("Login successfully");
                    Logger.Info("Machine is connected");
                    return true;
                }
                catch (Exception errorMessage)
                {
                    result = errorMessage.Message;
                    Logger.Error(errorMessage.Message);
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region Function of SQL Authentication
        /// <summary>
        /// Function of SQL Authentication.
        /// </summary>
        /// <returns>A flag that indicates whether login successful or not</returns>
        public bool SqlServerAuthentication(out string result)
        {
            result=string.Empty;           
            try
            {
                // The using block disposes the connection even on the early return, because a
                // successful Open is enough to prove the login.
                using (SqlConnection conn = new SqlConnection(this.GetConnectionString()))
                {
                    conn.Open();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ERROR :: CHECKCONNECTIVITY :: " + ex.Message);
                result = ex.Message;
                return false;
            }
        }
        #endregion

        #region Function to Get Connection String For Single|| Windows
        /// <summary>
        /// Function to Get Connection String For Single|| Windows.
        /// </summary>
        /// <returns>Connection String</returns>
        private string GetConnectionString()
        {
            SqlConnectionStringBuilder connectionString = new SqlConnectionStringBuilder();
            connectionString.DataSource = this.serverName ?? string.Empty;
            connectionString.InitialCatalog = USE_MASTER;

            // Integrated security uses the Windows identity of the running process, not the
            // windowsUserName and windowsPassword fields.
            if (useWindowsAuthentication)
            {
                connectionString.IntegratedSecurity = true;
            }
            else
            {
                // The fallback to an empty string keeps null from reaching the builder if the
                // constructor was given null credentials.
                connectionString.UserID = this.sqlUserName ?? string.Empty;
                connectionString.Password = this.sqlPassword ?? string.Empty;
            }

            return connectionString.ToString();
        }
        #endregion

        #region Function to Get Server Name 
        /// <summary>
        /// Function to Get Server Name Alone.
        /// </summary>
        /// <returns>Server Name</returns>
        private string GetServerNameAlone(string instanceName)
        {
            int slashIndex = instanceName.IndexOf(@"\");
            // A backslash at index 0 is not treated as a separator, so "\INST" is returned whole,
            // while "SRV" with no backslash also comes back unchanged.
            if (slashIndex > 0)
            {
                return instanceName.Substring(0, slashIndex);
            }
            return instanceName;
        }
        #endregion
    }
    #endregion
}
