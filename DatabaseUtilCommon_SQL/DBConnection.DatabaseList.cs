/*
 * Lists the databases on a SQL Server instance into a caller-supplied list and records system
 * database names in SystemDatabases, skipping any database whose name matches l_fileNameAlone. For
 * a staging instance it reuses the shared oServer. Otherwise it opens its own connection with
 * createConnection and createServer and disconnects once the listing finishes. Failures are
 * logged, usually recorded in m_errorCode, and reported by returning false. releaseObject
 * separately frees a COM object and forces a garbage collection.
 */
using ErrorHandling_SQL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DatabaseUtilCommon_SQL
{
    public partial class DBConnection
    {
        /// <summary>
        /// Frees the COM reference; any failure is logged and rethrown as SQLException with
        /// EXCEPTION_IN_RELEASE.
        /// </summary>
        private void releaseObject(dynamic obj)
        {

            try
            {
                Marshal.ReleaseComObject(obj);
                obj = null;
            }
            catch (Exception ex)
            {
                obj = null;
                Logger.Error(ex);
                throw new SQLException(ErrorCode.EXCEPTION_IN_RELEASE);

            }
            finally
            {
                // Runs whether the release succeeded or threw, so a collection happens on every
                // call.
                GC.Collect();
            }

        }
        /// <summary>
        /// this method is used to get the database list from the instance
        /// this method will also check the database names--whether they are system
        /// databases  
        /// </summary>
        /// <param name="isStagingInstance"></param>
        /// <param name="instanceName"></param>
        /// <param name="dbList"></param>
        /// <param name="useWindowsAuth"></param>
        /// <param name="sqlUserName"></param>
        /// <param name="sqlPassword"></param>
        /// <returns></returns>
        public bool GetDatabaseNamefromServer(bool isStagingInstance, string instanceName, ref List<string> dbList, bool useWindowsAuth, string sqlUserName, string sqlPassword)
        {
            // Returns true only once every database has been enumerated; dbList is appended to and
            // never cleared here.
            dynamic server = null;
            bool isdisconnect = false;
            try
            {
                // The staging path borrows the shared oServer, so isdisconnect stays false and
                // that connection is left open for later use.
                if (isStagingInstance)
                {
                    Logger.Info("Is Staging Instance --> " + isStagingInstance);

                    //137009
                    server = oServer;
                }
                else
                {
                  
                    Logger.Info("Is Staging Instance --> " + isStagingInstance);
                    // Marks the server as owned by this call so it is disconnected after listing
                    // or after an exception.
                    isdisconnect = true;

                    dynamic conobject = null;
                    if (!useWindowsAuth)
                    {
                       conobject = createConnection(instanceName, useWindowsAuth, sqlUserName, sqlPassword);
                    }
                    else
                    {
                        // Windows authentication ignores the supplied SQL credentials and passes
                        // empty strings instead.
                        conobject = createConnection(instanceName, useWindowsAuth, "", "");
                    }
                    if (conobject==null)
                    {
                        Logger.Error("ServerConnection Object is Null/Empty");
                        // Returns false without setting m_errorCode, unlike the other failure
                        // paths.
                        return false;
                    }
                    server = createServer(conobject);
                }

                //159297: STIG RED HAT::Null check added -- start
                if (server != null)
                {
                    
                    Logger.Info("Going to fetch database list from server");
                    foreach (dynamic database in server.Databases)
                    {
                        //159297: STIG RED HAT::database matching 'l_fileNameAlone' is skipped -- start
                        if (!(l_fileNameAlone != string.Empty && l_fileNameAlone.CompareTo(database.Name) == 0))
                        {
                            // System databases go to SystemDatabases instead, which is appended to
                            // across calls and not cleared here.
                            if (database.IsSystemObject == false)
                                dbList.Add(database.Name);
                            else
                            {
                                //161285: STIG SQL : Changes for WHERE clause getting changed in code -- start
                                SystemDatabases.Add(database.Name);
                                //161285: STIG SQL : Changes for WHERE clause getting changed in code -- end
                            }
                        }

                        //159297: end
                    }
                    // Only a connection this call opened is closed.
                    if (isdisconnect)
                        server.ConnectionContext.Disconnect();
                }
                else
                {
                    m_errorCode = ErrorCode.EMPTY_SQL_SERVER_OBJECT;
                    Logger.Error("Server Object is Null/Empty");
                    return false;
                }
                //159297: STIG RED HAT::Null check added -- end
            }
            catch (Exception er)
            {
                Logger.Error("Exception occured while fetching database list from server --> " + er);
                m_errorCode = ErrorCode.UNABLE_TO_LIST_DB_LIST;
                // server can still be null here if the exception came from createConnection or
                // createServer.
                if (isdisconnect && server != null)
                    server.ConnectionContext.Disconnect();
                return false;
            }
            return true;
        }

    }
}
