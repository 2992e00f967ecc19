/*
 * Renames each temporary database on the detach server instance to its paired final name, then
 * detaches it under that name, pairing the two lists by position. SQLException errors are rethrown
 * with their message; other errors are logged and replaced by a generic detach error code.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using ErrorHandling_SQL;


namespace DatabaseUtilCommon_SQL
{
    public partial class DBConnection
    {
        public void Detach(List<String> dbTempNamesToDetach, List<String> dbNamesToDetach)
        {
            int index = 0;
            try
            {
                oServer = createServer(ServerInstanceDetach);
                
                if (oServer == null)
                {
                    throw new SQLException("Unable to find instance name");
                }
                else
                {
                    // If the two lists differ in length, the loop never runs and no error is
                    // raised; for example, 2 temporary names and 3 final names detach nothing.
                    while ((index < dbTempNamesToDetach.Count) && (dbTempNamesToDetach.Count == dbNamesToDetach.Count))
                    {
                        dynamic oDatabase = createDatabase();

                        // A temporary name that isn't found on the server leaves oDatabase null,
                        // and that pair is skipped.
                        oDatabase = oServer.Databases[dbTempNamesToDetach.ElementAt(index)];

                        if (oDatabase != null)
                        {
                            oServer.KillAllProcesses(dbTempNamesToDetach.ElementAt(index));

                            // Single quotes are doubled so each name stays intact inside its
                            // N'...' literal, and a null name becomes an empty string.
                            String command = "exec sp_renamedb N'" + (dbTempNamesToDetach.ElementAt(index) ?? "").Replace("'", "''") + "', N'" + (dbNamesToDetach.ElementAt(index) ?? "").Replace("'", "''") + "' ;";
                            oDatabase.ExecuteWithResults(command);
                            oDatabase.Refresh();

                            // The detach uses the final name because the rename has already been
                            // applied.
                            oServer.DetachDatabase(dbNamesToDetach.ElementAt(index), false);
                        }

                        index = index + 1;
                    }
                }
            }
            catch (SQLException ex)
            {

                throw new SQLException(ex.Message);
            }
            catch (Exception ex)
            {
                ErrorHandling_SQL.Logger.Error(ex);
                throw new SQLException(ErrorCode.UNABLE_TO_DETACH);
            }
        }
    }
}
