/*
 * Checks whether the new names in a rename list clash with existing objects in a database, then
 * adds a suffix to the names that clash. RenameObjectCheck must run first, since it fills
 * matchingTable and sets databaseDoesNotExist, which RenameTableNameAuto and callers rely on.
 */
#region

using System;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Management;
using System.Data.OleDb;
using ErrorHandling_SQL;

#endregion

namespace DatabaseUtilCommon_SQL
{
	public partial class DBConnection
	{
		/// <summary>
		/// These static fields are shared by every DBConnection instance, so a value set through
		/// one is seen by all.
		/// </summary>
		public static string DBFileName = "";
        public static int connectionCount = 0;
        public static List<string> SystemDatabases = new List<string>();
        public static Dictionary<int, string> sqlVersionMap = new Dictionary<int, string>();
        public static string authType = "";
        public static string authUserName = "";
        public static string authPassword = "";

        public bool RenameObjectCheck(String Instance, String DatabaseName, List<RenameTable> oldTableName)
        {
            renameTableList = oldTableName;
            oServer = createServer(Instance);
            if (oServer == null) {
                throw new SQLException("Unable to find instanceName");
            }
            dynamic database = createDatabase();
            database = oServer.Databases[DatabaseName];
            bool retVal = false;
            // When the database is missing, the flag is set and false is returned without checking
            // any names, so callers must read databaseDoesNotExist to tell that case apart from no
            // clash.
            if (oServer.Databases.Contains(DatabaseName)) {
                databaseDoesNotExist = false;
                foreach (RenameTable table in renameTableList) {
                    // A name counts as taken if a table, view, stored procedure or user already
                    // has it, and retVal stays true once any entry matches.
                    if (database.Tables.Contains(table.New_Name) 
                        || database.Views.Contains(table.New_Name) 
                        || database.StoredProcedures.Contains(table.New_Name) 
                        || database.Users.Contains(table.New_Name)) {
                        retVal = true;
                        matchingTable.Add(table.New_Name);
                    }
                }
            } else {
                databaseDoesNotExist = true;
            }
            return retVal;
        }

        public void RenameTableNameAuto(List<RenameTable> tableName) {
            foreach (RenameTable table in tableName)
            {
                if (matchingTable.Contains(table.New_Name))
                {
                    // For example Orders becomes Orders_restore, and the new name is not checked
                    // again for a clash.
                    table.New_Name += "_restore";
                }
            }
        }

        public int GetErrorCode()
		{
			return m_errorCode;
		}
	}
}
