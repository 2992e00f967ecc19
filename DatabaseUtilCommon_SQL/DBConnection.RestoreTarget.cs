/*
 * Prepares the target of a database restore. It makes sure the destination database exists,
 * creating it if needed and reporting whether it did. It checks whether a named table, view,
 * stored procedure or user is present, and builds SQL Server connection strings for Windows or SQL
 * login.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.IO.Pipes;
using System.Management;
using ErrorHandling_SQL;
using System.Windows.Forms;

namespace DatabaseUtilCommon_SQL
{
    public partial class DBConnection
    {
        #region Methods

        /// <summary>
        /// On success newDatabase always refers to the destination database, and isDbCreated is
        /// true only when it was created here rather than found on the server.
        /// </summary>
        private void CheckAndCreateDatabase(dynamic server, string destDb, out dynamic newDatabase, out bool isDbCreated)
        {
            newDatabase = null;
            isDbCreated = false;
            try
            {
                if (!server.Databases.Contains(destDb))
                {
                    newDatabase = createDatabase(server, destDb);
                    // If createDatabase returns null, the exception propagates with newDatabase
                    // still null and isDbCreated still false.
                    if (newDatabase == null)
                    {
                        Logger.Error("Database object is Null/Empty");
                        throw new Exception("Database object is Null/Empty");
                    }
                    newDatabase.Create();
                    isDbCreated = true;
                    Logger.Info("Created the new database to restore.");
                }
                else
                {
                    newDatabase = server.Databases[destDb];
                    Logger.Info("Restore the already existing database.");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

     
        
        private bool CheckWhetherTheObjectExistInDatabase(dynamic dbObj,String parentName,string objName)
        {
            bool result = false;
            // An unrecognised parentName is only logged, so the result is false, the same as an
            // object that is absent.
            switch (parentName)
            {
                case TABLE:
                    result = dbObj.Tables.Contains(objName);
                    break;
                case VIEW:
                    result = dbObj.Views.Contains(objName);
                    break;
                case STORED_PROCEDURE:
                    result = dbObj.StoredProcedures.Contains(objName);
                    break;
                case USER:
                    result = dbObj.Users.Contains(objName); 
                    break;
                default:
                    Logger.Error("Parent Name not Exists");
                    break;
            }
            return result;
        }


        private String GetConnectionString(int auth, String instanceName, String userName, String password, String dbName)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = instanceName ?? String.Empty;
            builder.InitialCatalog = dbName ?? String.Empty;
            // Any auth value other than USE_WINDOWS_AUTHENTICATION means SQL login with the given
            // credentials. Null arguments become empty strings, so the builder never receives
            // null.
            if (auth != USE_WINDOWS_AUTHENTICATION)
            {
                builder.UserID = userName ?? String.Empty;
                builder.Password = password ?? String.Empty;
            }
            else
            {
                builder.IntegratedSecurity = true;
            }
            return builder.ConnectionString;
        }
        #endregion
    }
}
