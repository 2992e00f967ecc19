/*
 * Collects the names of the user-defined tables, views, stored procedures and users of the
 * database named by l_fileNameAlone on the shared oServer object into a list for grid binding.
 * Each entry pairs a kind constant (TABLE, VIEW, STORED_PROCEDURE or USER) with the object's name,
 * and the list is grouped in that order. Failures return false and leave the reason in m_errorCode
 * for the caller to read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ErrorHandling_SQL;
using System.Windows.Forms;
using System.Data.SqlClient;

namespace DatabaseUtilCommon_SQL
{
    public partial class DBConnection
    {

        /// <summary>
        /// Shows a listing of all objects found in DB Instance
        /// </summary>
        /// <param name="exportObjects">List of objects for UI binding</param>
        /// <returns>Returns status of operation</returns>
        public bool ShowDatabaseObjectinGrid(out List<DBObjects> exportObjects)
        {
            Logger.Info(" Going to load the available tables in grid.");
            // Assigned before the try so the out parameter is set on every return path; after a
            // failure the caller may get an empty list, or one that already holds the groups read
            // before the error.
            exportObjects = new List<DBObjects>();

            try
            {
                // Without a server object no database can be looked up, so this returns early with
                // its own error code instead of failing inside the loops.
                if (oServer == null)
                {
                    m_errorCode = ErrorCode.EMPTY_SQL_SERVER_OBJECT;
                    Logger.Error("Server Object is Null/Empty");
                    return false;
                }

                // The database and its collections are dynamic, so their members are bound at run
                // time, and a binding failure becomes an exception that the catch below handles.
                dynamic db = oServer.Databases[l_fileNameAlone];

                #region Getting Tables

                Logger.Info("Going to fetch db tables");

                foreach (dynamic tbl in db.Tables)
                {
                    // Only objects not flagged as system objects are listed; the same filter is
                    // repeated for views, procedures and users.
                    if (tbl.IsSystemObject == false)
                    {
                        exportObjects.Add(new DBObjects
                        {
                            Name = TABLE,
                            datName = tbl.Name
                        });
                    }
                }
                #endregion

                #region Getting Views
                Logger.Info("Going to fetch db views");

                foreach (dynamic vw in db.Views)
                {
                    if (vw.IsSystemObject == false)
                    {
                        exportObjects.Add(new DBObjects
                        {
                            Name = VIEW,
                            datName = vw.Name
                        });
                    }
                }
                #endregion

                #region Stored Procedure
                Logger.Info("Going to fetch db stored procedure");

                foreach (dynamic sp in db.StoredProcedures)
                {
                    if (sp.IsSystemObject == false)
                    {
                        exportObjects.Add(new DBObjects
                        {
                            Name = STORED_PROCEDURE,
                            datName = sp.Name
                        });
                    }
                }
                #endregion

                #region User
                Logger.Info("Going to fetch db users");
                foreach (dynamic usr in db.Users)
                {
                    if (usr.IsSystemObject == false)
                    {
                        exportObjects.Add(new DBObjects
                        {
                            Name = USER,
                            datName = usr.Name
                        });
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Any exception from any of the four groups maps to this single code, so the
                // caller cannot tell which group failed.
                m_errorCode = ErrorCode.UNABLE_TO_LIST_DB_OBJECTS;
                Logger.Error("Exception occured while fetching sql object from attached db --> " + ex);
                return false;
            }
            // Success can still mean an empty list when the database has no non-system objects.
            return true;
        }

    }
}
