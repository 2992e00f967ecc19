/*
 * Restores one database object (table, view, stored procedure or user) from a source database on
 * oServer into a destination database on either the same server or a second one. The method finds
 * the source database by l_fileNameAlone, makes sure the destination database exists, and then
 * takes one of two paths. If the object already exists in an existing destination database, it
 * creates a table through CreateNewTable and, for data exports, bulk-copies rows into it.
 * Otherwise it sets up a Transfer object to script the object across. Failures are recorded in the
 * shared m_errorCode field and reported as a false return value.
 */
using System;
using ErrorHandling_SQL;
using System.Data.SqlClient;
using System.Collections.Concurrent;
using Microsoft.Win32;
using System.Management;
using System.IO.Compression;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;

namespace DatabaseUtilCommon_SQL
{
    public partial class DBConnection
    {
        /// <summary>
        /// Returns true when the chosen restore path finishes. isStagingInstance decides whether
        /// the destination is oServer itself or newServer. _instanceName, _auth and the credentials
        /// describe the destination login for both the bulk copy and the Transfer.
        /// </summary>
        public bool RestoreDataToServer(string dest_db, string objName, string parentName, int expmethod, string Newname, bool isStagingInstance, Object newServer, string _userName, string _passWord, string _instanceName,int _auth)
        {
            try
            {
                if (oServer != null)
                {
                    // The source database is looked up by l_fileNameAlone, not by any parameter. A
                    // null result leads to the DB_NOT_AVAILABLE_IN_SERVER branch.
                    dynamic odb = oServer.Databases[l_fileNameAlone];

                    dynamic refObject = null;

                    // With a staging instance, source and destination are the same server object.
                    if (isStagingInstance)
                        refObject = oServer;
                    else
                        refObject = newServer;

                    if (odb != null)
                    {
                        Logger.Info("Destination database to restore --> " + dest_db);

                        dynamic destDb = null;
                        Boolean isNewDatabase = false;
                        // Starts true so the Transfer path runs when the database is new or lacks
                        // the object. Only an existing object in an existing database clears it.
                        Boolean isNewTable = true;

                        // A database that was just created cannot already hold the object, so the
                        // existence check below is skipped for it.
                        this.CheckAndCreateDatabase(refObject, dest_db, out destDb, out isNewDatabase);

                        if (!isNewDatabase)
                        {
                            Boolean isTable = CheckWhetherTheObjectExistInDatabase(destDb, parentName, objName);

                            if (isTable)
                            {
                                isNewTable = false;
                                Logger.Info("Going to create new table for existing table case");
                                string newTableName;
                                CreateNewTable(parentName, objName, odb, destDb, out newTableName);
                                // For schema-only exports in this branch, only the new table is
                                // created and no rows are copied. The Transfer step is also
                                // skipped, because isNewTable is now false.
                                if (expmethod == EXPORTASDATA)
                                {
                                    Logger.Info("Going to restore data by SqlBulkCopy");
                                    // Reads from oServer and writes into newTableName in dest_db,
                                    // logging in with the credentials passed in.
                                    RestoreDataBySqlBulkCopyTransaction(oServer, objName, _auth, _instanceName, _userName, _passWord, dest_db, newTableName);
                                    Logger.Info("Data Restored Successfully by SqlBulkCopy");
                                }
                                
                            }

                            
                        }

                        if (isNewTable)
                        {
                            // Create a Transfer object
                            dynamic transfer = createTransfer(odb);
                            if (transfer != null)
                            {

                                // With every CopyAll flag off, only the objects added to
                                // ObjectList below are transferred.
                                transfer.CopyAllObjects = false;
                                transfer.CopyAllTables = false;
                                transfer.CopyAllViews = false;
                                transfer.CopyAllStoredProcedures = false;
                                transfer.Options.IncludeIfNotExists = true;

                                transfer.Options.EnforceScriptingOptions = true;
                                transfer.DestinationDatabase = destDb.Name;

                                // The target is the named instance, not refObject, so
                                // _instanceName must name the same server that
                                // CheckAndCreateDatabase used.
                                transfer.DestinationServer = _instanceName;

                                transfer.Options.Permissions = true; //include database object level permissions
                                transfer.Options.ScriptOwner = true; //include database object level permission owner

                                if (_auth == USE_WINDOWS_AUTHENTICATION)
                                {
                                    transfer.DestinationLoginSecure = true;//uses windows authentication credentials for login
                                    Logger.Info("configured with windows Authentication.");
                                }
                                else
                                {
                                    transfer.DestinationLoginSecure = false;//use SQL server authentication credentials for login

                                    transfer.DestinationLogin = _userName;
                                    transfer.DestinationPassword = _passWord;
                                    Logger.Info("configured with SQL Server Authentication.");
                                }

                                transfer.CopySchema = true;

                                // An expmethod that matches neither constant leaves CopyData at
                                // whatever value it already had.
                                if (expmethod == EXPORTSCHEMA)
                                    transfer.CopyData = false;

                                if (expmethod == EXPORTASDATA)
                                    transfer.CopyData = true;

                                transfer.Options.ContinueScriptingOnError = true; //any errors that are encountered during scripting will write their exception but will not stop the rest of the script

                                transfer.ObjectList.Clear();
                                
                                Logger.Info("Object Name to restore : " + objName);

                                // Each kind check is independent. A parentName that matches none
                                // of them leaves ObjectList empty.
                                if (parentName.CompareTo(TABLE) == 0)
                                {
                                    transfer.ObjectList.Add(odb.Tables[objName]);
                                }

                                if (parentName.CompareTo(VIEW) == 0)
                                    transfer.ObjectList.Add(odb.Views[objName]);

                                if (parentName.CompareTo(STORED_PROCEDURE) == 0)
                                {
                                    // Stored procedures carry no rows, so data copying is forced
                                    // off even for EXPORTASDATA.
                                    transfer.CopyData = false;
                                    transfer.ObjectList.Add(odb.StoredProcedures[objName]);
                                }

                                if (parentName.CompareTo(USER) == 0)
                                {
                                    // Users carry no rows, so data copying is forced off here too.
                                    transfer.CopyData = false;
                                    transfer.ObjectList.Add(odb.Users[objName]);
                                }

                                try
                                {
                                        Logger.Info("Going to restore data by Transfer Method");
                                        transfer.TransferData();
                                        Logger.Info("Data Restored Successfully by Transfer Method");
                                }
                                catch (Exception e)
                                {
                                    // Works out why the transfer failed. If the destination now
                                    // contains the object, m_errorCode becomes
                                    // OBJECT_ALREADY_EXISTS; the exception is then rethrown so the
                                    // outer handler returns false while keeping this more specific
                                    // code.
                                    Logger.Error(e.ToString());

                                    dynamic refDbs = null;

                                    if (isStagingInstance)
                                        refDbs = oServer;
                                    else
                                        refDbs = newServer;

                                    if (refDbs == null)
                                        m_errorCode = ErrorCode.EMPTY_SQL_SERVER_OBJECT;

                                    // Re-reads the destination database by name from the chosen
                                    // server, so the check below sees its current contents.
                                    dynamic restoreDB = refDbs.Databases[destDb.Name];

                                    if (parentName.CompareTo(TABLE) == 0)
                                    {
                                        if (restoreDB.Tables.Contains(objName))
                                            m_errorCode = ErrorCode.OBJECT_ALREADY_EXISTS;
                                    }
                                    else if (parentName.CompareTo(VIEW) == 0)
                                    {
                                        if (restoreDB.Views.Contains(objName))
                                            m_errorCode = ErrorCode.OBJECT_ALREADY_EXISTS;
                                    }

                                    else if (parentName.CompareTo(STORED_PROCEDURE) == 0)
                                    {
                                        if (restoreDB.StoredProcedures.Contains(objName))
                                            m_errorCode = ErrorCode.OBJECT_ALREADY_EXISTS;
                                    }

                                    else if (parentName.CompareTo(USER) == 0)
                                    {
                                        bool isUserName = restoreDB.UserName.Contains(objName);
                                        if (restoreDB.Users.Contains(objName))
                                            m_errorCode = ErrorCode.OBJECT_ALREADY_EXISTS;
                                    }

                                    // A bare throw keeps the original stack trace for the outer
                                    // log entry.
                                    throw;
                                }
                            }
                            else
                            {
                                Logger.Error("Transfer object is Null/Empty");
                                // This exception reaches the outer catch, which sets
                                // ERROR_IN_RESTORE_OBJECT unless a code is already set.
                                throw new Exception("Transfer object is Null/Empty");
                            }
                        }
                    }
                    else
                    {
                        Logger.Error("Database is not available in server");
                        // Unlike the exception paths, this returns directly with its own code and
                        // skips the outer catch.
                        m_errorCode = ErrorCode.DB_NOT_AVAILABLE_IN_SERVER;
                        return false;
                    }
                    

                }
                else
                {
                    Logger.Error("Server object is Null/Empty");
                    m_errorCode = ErrorCode.EMPTY_SQL_SERVER_OBJECT;
                    return false;
                }
            }

            catch (Exception ex)
            {
                // Zero means no code has been set yet. For example, OBJECT_ALREADY_EXISTS from the
                // inner catch survives here and is not replaced by the generic restore error.
                if (m_errorCode == 0)
                    m_errorCode = ErrorCode.ERROR_IN_RESTORE_OBJECT;

                Logger.Error("Exception occured in RestoreData to Server --> " + ex);
                return false;
            }

            // Reached only after the bulk-copy branch, or the transfer, completes without
            // throwing.
            return true;
        }
    }
}
