/*
 * Static entry points for a recovery workflow, each returning a JSON string: list SQL Server
 * instances, check credentials, attach an mdf/ldf pair as a temporary database, page through or
 * search its objects, and export chosen objects to files or restore them to a server. All shared
 * state is static: dbconMap holds the one attached DBConnection under key 1,
 * DBConnection.connectionCount counts extra sessions reusing it, and progressMap key 0 holds the
 * percent done of a running export. AttachDB has to succeed before GetDBDetails, SearchSqlObject,
 * GetDBList, ExportDB or ExportDBToSQLServer can work; otherwise they answer
 * EMPTY_DATABASE_OBJECT. Both export methods end by calling detachDB. Expected failures come back
 * as isError, errorCode and message fields of the returned JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Json;
using System.IO;
using ErrorHandling_SQL;
using DatabaseUtilCommon_SQL;
using Newtonsoft.Json;


namespace SQL_Server_Granular_Level_Recovery
{
    /// <summary>
    /// Stateless apart from the static maps below, so every caller in the process sees the same
    /// attached database and the same progress value.
    /// </summary>
    public class SQLAPI
    {
        /// <summary>
        /// Integer and float constants are paired by name, one integer per build and one float per
        /// release; none of the methods below reads them.
        /// </summary>
        public const int SQL_SERVER_DATABASE_2000 = 539;
        public const float SQL_SERVER_2000 = 8;

        public const int SQL_SERVER_DATABASE_2005 = 611;
        public const int SQL_SERVER_DATABASE_2005_SP2 = 612;
        public const float SQL_SERVER_2005 = 9;

        /// <summary>
        /// Only key 1 is ever used, so at most one attached database exists at a time; the map is a
        /// plain Dictionary, not a concurrent one.
        /// </summary>
        public static Dictionary<int, DBConnection> dbconMap = new Dictionary<int, DBConnection>();
        /// <summary>
        /// Concurrent because SqlProgress may read it from another thread while an export loop
        /// writes it; both exports use key 0.
        /// </summary>
        public static ConcurrentDictionary<int, int> progressMap = new ConcurrentDictionary<int, int>();

        public const int SQL_SERVER_DATABASE_2008 = 655;
        public const float SQL_SERVER_2008 = 10;

        public const int SQL_SERVER_DATABASE_2008_R2 = 661;
        public const int SQL_SERVER_DATABASE_2008_R2_OPT = 660;
        public const float SQL_SERVER_2008_R2 = 10.5f;

        public const int SQL_SERVER_DATABASE_2012 = 706;
        public const int SQL_SERVER_DATABASE_2012_CTP1 = 684;
        public const float SQL_SERVER_2012 = 11;

        public const int SQL_SERVER_DATABASE_2014 = 782;
        public const float SQL_SERVER_2014 = 12;

        public const int SQL_SERVER_DATABASE_2016 = 852;
        public const float SQL_SERVER_2016 = 13;

        public const int SQL_SERVER_DATABASE_2017 = 869;
        public const int SQL_SERVER_DATABASE_2017_OPT = 868;
        public const float SQL_SERVER_2017 = 14;

        public const int SQL_SERVER_DATABASE_2019_CTP_2_0 = 895;
        public const int SQL_SERVER_DATABASE_2019_CTP_2_1_TO_2_2 = 896;
        public const int SQL_SERVER_DATABASE_2019_CTP_2_3_TO_2_5 = 897;
        public const int SQL_SERVER_DATABASE_2019_CTP_3_0_TO_3_1 = 902;
        public const int SQL_SERVER_DATABASE_2019_CTP_3_2_OR_RC = 904;
        public const float SQL_SERVER_2019 = 15;
        

        /// <summary>
        /// Same 0/1 values that AttachDB writes literally into the isExcelInstalled field.
        /// </summary>
        public const int EXCEL_NOT_INSTALLED = 0;
        public const int EXCEL_INSTALLED = 1;

      
        /// <summary>
        /// Builds a DBConnection with no arguments, asks it for every instance it can find, and
        /// turns each into a ServerName/Version/isLocal entry.
        /// </summary>
        public static string GetSqlServerInfo()
        {
            Logger.Open();

            JsonObject result = new JsonObject();

            DBConnection dbCon = new DBConnection();
            // The constructor reports failure through its error code rather than an exception, so
            // it is checked before any use.
            if(dbCon.GetErrorCode() != 0)
            {
                result.Add("isError", 1);
                result.Add("errorCode", dbCon.GetErrorCode());
                result.Add("message", dbCon.m_errorMessage);
                dbCon = null;

                Logger.Close();
                return result.ToString();
            }
            HashSet<SQLServerInfo> hset = dbCon.GetAllInstances();

            // The error code is checked again after enumeration; this branch carries no message
            // field, unlike the empty-set branch below.
            if (dbCon.GetErrorCode() != 0)
            {

                result.Add("isError", 1);
                result.Add("errorCode", dbCon.GetErrorCode());
                Logger.Error("Error Occurred while fetching sql instances from Local/Network Servers");
            }
            else if (hset.Count == 0)
            {
                result.Add("isError", 1);
                result.Add("errorCode", ErrorCode.SQL_SERVER_UNAVAILABLE);
                result.Add("message", "There is no sql server are running in local and remote machine");
                Logger.Error("There is no sql server are running in local and remote machine");
            }
            else
            {
                // One JSON object per instance; the HashSet means duplicate instances are already
                // merged before this point.
                JsonArray serverArray = new JsonArray();
                foreach (SQLServerInfo instance in hset)
                {
                    JsonObject instNameObj = new JsonObject();
                    instNameObj.Add("ServerName", instance.instanceName);
                    instNameObj.Add("Version", instance.version);
                    instNameObj.Add("isLocal", instance.isLocal);
                    serverArray.Add(instNameObj);
                }

                result.Add("isError", 0);
                result.Add("message", "SQL information listed successfully");
                result.Add("SqlServerInfo", serverArray);
            }
            Logger.Close();
            return result.ToString();
        }
        /// <summary>
        /// Runs three checks in a fixed order (database version against the staging server, then
        /// Windows login, then SQL login) and returns at the first one that fails, so a later check
        /// is never reached after an earlier failure.
        /// </summary>
        public static string TestConnection(string serverName, bool useLocalAuthentication, string windowsServerUserName, string windowsServerPassword, bool useWindowsAuthentication, string sqlAuthUserName, string sqlAuthPassword, int stagingSqlVersion, int appVersion)
        {
            Logger.Open();
            JsonObject result = new JsonObject();
            try
            {

                // Shared by both out calls below; each call overwrites it, so the message reported
                // always belongs to the check that failed.
                string errorMessage = string.Empty;

                CheckConnectivity checkConnect = new CheckConnectivity(serverName, useLocalAuthentication,windowsServerUserName, windowsServerPassword,  useWindowsAuthentication, sqlAuthUserName, sqlAuthPassword, stagingSqlVersion, appVersion);
                
                // Only this failure path is not logged; the other two write the same text to the
                // log.
                if (!checkConnect.CheckSqlDbVersionCompatability())
                {
                    result.Add("isError", 1);
                    result.Add("errorCode", ErrorCode.SQL_DB_VERSION_INCOMPATIBLE);
                    result.Add("message", "Db version is not compatible with staging sql server");
                
                    Logger.Close();
                    return result.ToString();
                }

                if (!checkConnect.WindowsServerAuthentication(out errorMessage))
                {
                    result.Add("isError", 1);
                    result.Add("errorCode", ErrorCode.WINDOWS_SERVER_VALIDATION_FAILED);
                    result.Add("message", "Windows Server Validation Failed due to Invalid Username/Password ::" + errorMessage);
                    Logger.Error("Windows Server Validation Failed due to Invalid Username/Password ::" + errorMessage);
                    Logger.Close();
                    return result.ToString();
                }

                if (!checkConnect.SqlServerAuthentication(out errorMessage))
                {
                    result.Add("isError", 1);
                    result.Add("errorCode", ErrorCode.SQL_SERVER_VALIDATION_FAILED);
                    result.Add("message", errorMessage);
                    Logger.Error(errorMessage);
                    Logger.Close();
                    return result.ToString();
                }

                result.Add("isError", 0);
                result.Add("message", "Both Windows Server and SQL Server Authentication Validated Successfully");

            }
            catch (Exception ex)
            {
                result.Add("isError", 1);
                result.Add("errorCode", ErrorCode.UNABLE_TO_VALIDATE_CREDENTIALS);
                result.Add("message", ex.Message);
                Logger.Error(ex.Message);
            }
            Logger.Close();
            return result.ToString();
        }
        /// <summary>
        /// Validates the file paths, builds a unique database name, creates or reuses the shared
        /// connection, attaches the files and reports whether Excel is present for the
        /// export-as-file option.
        /// </summary>
        public static string AttachDB(string serverName, bool useLocalAuthentication, string windowsServerUserName, string windowsServerPassword, bool useWindowsAuthentication, string sqlAuthUserName, string sqlAuthPassword, string mdfFile, string ldfFile)
        {

            Logger.Open();
            JsonObject result = new JsonObject();
            Logger.Info("Going to attach sql database");
            Logger.Info("Mdf filePath --> " + mdfFile);
            Logger.Info("Ldf filePath --> " + ldfFile);

            DBConnection dbCon = null;
            try
            {
                int errCode = 0;

                Logger.Info("Going to verify directory path");
                // A false result stops here before any connection is made; errCode stays 0 only if
                // validation failed without setting a code, in which case errorCode is left out.
                if (!DirectoryValidate(mdfFile, ldfFile, out errCode))
                {
                    result.Add("isError", 1);
                    if (errCode != 0)
                    {
                        result.Add("errorCode", errCode);
                    }
                    result.Add("message", "DB failed to validate. Check logs.");
                    Logger.Close();
                    return result.ToString();
                }


                // DBFileName keeps the bare file name, while the attached database gets a
                // timestamped name, e.g. C:\data\Sales.mdf at 1700000000 seconds becomes
                // V_Sales_1700000000, so repeated attaches of the same file get distinct names.
                string fileNameAlone = Path.GetFileNameWithoutExtension(mdfFile);
                DBConnection.DBFileName = fileNameAlone;
                // Whole seconds since the Unix epoch, truncated to int.
                int unixTimestamp = (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                fileNameAlone = "V_" + fileNameAlone + "_" + unixTimestamp;

                // First attach creates and stores the connection; a later attach while one is
                // stored reuses it and increments connectionCount, which detachDB then decrements
                // instead of detaching.
                if (!dbconMap.ContainsKey(1))
                {
                    // Receives the timestamped name, not the bare one stored in DBFileName.
                    dbCon = new DBConnection(mdfFile, ldfFile, fileNameAlone, serverName, useWindowsAuthentication, sqlAuthUserName, sqlAuthPassword);
                    if (dbCon.GetErrorCode() != 0)
                    {
                        result.Add("isError", 1);
                        result.Add("errorCode", dbCon.GetErrorCode());
                        result.Add("message", dbCon.m_errorMessage);
                        dbCon = null;
                        Logger.Close();
                        return result.ToString();
                    }

                    // Stored only after the constructor reported no error, so a failed constructor
                    // leaves the map empty.
                    dbconMap.Add(1, dbCon);
                }
                else
                {
                    dbCon = dbconMap[1];
                    // The stored connection is re-initialised before Attach is run on it again.
                    dbCon.Initialize();
                    ++DBConnection.connectionCount;
                }
                
                // To show export as file option
                Boolean isExcelInstalled = false;
                Logger.Info("before getting instance");

                // Attach sets isExcelInstalled through ref; its failure shows only in the error
                // code checked next.
                dbCon.Attach(serverName, ref isExcelInstalled, useLocalAuthentication,windowsServerUserName, windowsServerPassword);

                if (dbCon.GetErrorCode() != 0)
                {
                    result.Add("isError", 1);
                    result.Add("errorCode", dbCon.GetErrorCode());
                    result.Add("message", "DB Attachment failed");
                    // detachDB either detaches and clears the map or, if other sessions are
                    // counted, only lowers connectionCount.
                    detachDB();
                }
                else
                {
                    result.Add("isError", 0);
                    result.Add("message", "DB Attached successfully");

                    if (isExcelInstalled == true)
                    {
                        result.Add("isExcelInstalled", 1);
                    }
                    else
                    {
                        result.Add("isExcelInstalled", 0);
                    }
                }
            }
            catch (SQLException se)
            {
                // This path reports no errorCode, only the message.
                result.Add("isError", 1);
                result.Add("message", "Exception occured while attaching database ::" + se.Message);
                Logger.Error("Exception occured while attaching database ::" + se.Message);
                detachDB();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                result.Add("isError", 1);
                result.Add("errorCode", dbCon.GetErrorCode());
                result.Add("message", "Exception occured while attaching database ::" + ex.Message);
                Logger.Error("Exception occured while attaching database ::" + ex.Message);
                detachDB();
            }

            Logger.Close();
            return result.ToString();
        }
        /// <summary>
        /// Returns one page of the attached database's objects; pageNumber is zero-based and
        /// pageLimit is the page size.
        /// </summary>
        public static string GetDBDetails(int pageNumber, int pageLimit)
        {

            Logger.Open();
            JsonObject result = new JsonObject();

            if (!dbconMap.ContainsKey(1))
            {
                result.Add("isError", 1);
                result.Add("errorCode", ErrorCode.EMPTY_DATABASE_OBJECT);
                result.Add("message", "Database object is empty / Database is not attached yet");
                Logger.Info("Database object is empty / Database is not attached yet");
                Logger.Close();
                return result.ToString();
            }

            DBConnection dbCon = dbconMap[1];
            dbCon.Initialize();
            Logger.Info("Going to get Object List");
            List<DBObjects> SQLObjectInDB = null;
            // Listing failure returns only isError and errorCode, with no message.
            if(!dbCon.ShowDatabaseObjectinGrid(out SQLObjectInDB))
            {
                result.Add("isError", 1);
                result.Add("errorCode", dbCon.GetErrorCode());
                Logger.Close();
                return result.ToString();
            }

            // Get total count of database objects
            int objectCount = SQLObjectInDB.Count;

            // Example with 45 objects and pageLimit 20: page 0 gives items 0 to 19, page 1 gives
            // 20 to 39, page 2 starts at 40 and, since 45 is not greater than 60, ends at 45,
            // giving 5 items.
            int startPoint = pageNumber * pageLimit;
            int endPoint = 0;

            if (dbCon.GetErrorCode() != 0)
            {
                // Return with default json object
                result.Add("isError", 1);
                result.Add("errorCode", dbCon.GetErrorCode());
            }
            else
            {
                // If startPoint is past the end, endPoint becomes objectCount, which is then below
                // startPoint, so the loop adds nothing and data is an empty list.
                if(objectCount > (startPoint + pageLimit))
                {
                    endPoint = startPoint + pageLimit;
                }
                else
                {
                    endPoint = objectCount;
                }

                JsonArray dbdetailsArray = new JsonArray();
                List<DBObjects> newListDB = new List<DBObjects>();

                for (int count = startPoint; count < endPoint; count++)
                {
                    newListDB.Add(SQLObjectInDB[count]);
                }

                // The success path sets no isError field; data is a JSON string serialized by
                // Newtonsoft and nested as a string value.
                result.Add("totalObjectCount", objectCount);
                result.Add("data", Newtonsoft.Json.JsonConvert.SerializeObject(newListDB));
            }
            Logger.Close();
            return result.ToString();
        }
        /// <summary>
        /// Writes each selected object to files under a timestamped folder, tracking percent done
        /// in progressMap, then detaches the database.
        /// </summary>
        public static string ExportDB(string dbExpStr, string expLocation, int expMethod, int expOption, Boolean expAsFile)
        {

            Logger.Open();
            int progressId = 0;
            int progressValue = 0;

            // Resets key 0 to 0 whether or not an earlier export left a value there.
            if (!progressMap.ContainsKey(progressId))
            {
                progressMap.TryAdd(progressId, progressValue);
            }
            else
            {
                progressMap[progressId] = progressValue;
            }

            JsonObject result = new JsonObject();
            JsonArray arr = new JsonArray();
            Logger.Info(dbExpStr);

            // dbExpStr is a JSON array of DBObjects; datName and Name of each entry are what the
            // export uses.
            List<DBObjects> exportedObject = Newtonsoft.Json.JsonConvert.DeserializeObject<List<DBObjects>>(dbExpStr);
            Logger.Info("Total items to export ::: " + exportedObject.Count);

            if (!dbconMap.ContainsKey(1))
            {
                result.Add("isError", 1);
                result.Add("errorCode", ErrorCode.EMPTY_DATABASE_OBJECT);
                result.Add("message", "Database object is empty / Database is not attached yet");
                Logger.Info("Database object is empty / Database is not attached yet");
                Logger.Close();
                return result.ToString();
            }

            DBConnection dbCon = dbconMap[1];
            dbCon.Initialize();

            // The target path gets a per-run suffix of seconds since the Unix epoch so repeated
            // exports do not land in the same place.
            int unixTimestamp = (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
            // A trailing slash is joined by plain concatenation using l_fileName; otherwise
            // Path.Combine is used with l_fileNameAlone.
            if (expLocation.EndsWith("/"))
            {
                expLocation = expLocation + dbCon.l_fileName + "_" + unixTimestamp;
            }
            else
            {
                expLocation = Path.Combine(expLocation, dbCon.l_fileNameAlone + "_" + unixTimestamp);
            }

            try
            {
                // Only the expAsFile branch does any work; with false, result holds an empty array
                // and the database is still detached.
                Logger.Info("Going to start the export or restore operation ::: " + expAsFile);
                // To Export as file
                if (expAsFile)
                {
                    int totalItems = exportedObject.Count;
                    Logger.Info("Export as file operation will begin now ::: " + expAsFile);
                    for (int count = 0; count < exportedObject.Count; count++)
                    {
                        JsonObject progress = new JsonObject();
                        // Re-initialised per object so the error code read after each export
                        // belongs to that object alone.
                        dbCon.Initialize();

                        Boolean isExported = dbCon.ExportDBObjects(exportedObject[count].datName, exportedObject[count].Name, expLocation, expMethod, expOption);

                        progress.Add("object_name", exportedObject[count].datName);
                        progress.Add("errorCode", dbCon.GetErrorCode());

                        arr.Add(progress);

                        if (isExported)
                        {
                            // Example with 3 objects: 33, 66, then 100; an object that fails
                            // leaves the value where it was, so the final value may stay below
                            // 100.
                            progressMap[progressId] = (count + 1) * 100 / totalItems;
                        }
                    }
                }
                result.Add("result", arr);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                result.Add("isError", 1);
                result.Add("errorCode", ErrorCode.ERROR_IN_RESTORE_OBJECT);
                result.Add("message", "Error in data restore  " + e.Message);
            }
            // Removed once the loop ends, so SqlProgress then returns 0 for this id.
            progressMap.TryRemove(progressId, out _);
            Logger.Close();
            
            // detach database to reset the states
            detachDB();

            return result.ToString();
        }
        /// <summary>
        /// Restores selected objects into a database on a target server; dbExpStr lists the objects
        /// and newStr lists, by the same index, the name each gets on the target.
        /// </summary>
        public static string ExportDBToSQLServer(string dbExpStr, string newStr, int authentication, string exportInsName, Boolean isStagingInstance, string userName, string password, string database, int exportMethod)
        {

            Logger.Open();

            int progressId = 0;
            // Unlike ExportDB, an existing value is left as is rather than reset to 0.
            if (!progressMap.ContainsKey(progressId))
            {
                progressMap.TryAdd(progressId, 0);
            }

            JsonObject result = new JsonObject();

            JsonArray arr = new JsonArray();
            Logger.Info(dbExpStr);

            if (!dbconMap.ContainsKey(1))
            {
                result.Add("isError", 1);
                result.Add("errorCode", ErrorCode.EMPTY_DATABASE_OBJECT);
                result.Add("message", "Database object is empty / Database is not attached yet");
                Logger.Info("Database object is empty / Database is not attached yet");
                Logger.Close();
                return result.ToString();
            }

            DBConnection dbCon = dbconMap[1];

            // The two lists are matched by index, so newStr needs at least as many entries as
            // dbExpStr.
            List<DBObjects> exportObject = Newtonsoft.Json.JsonConvert.DeserializeObject<List<DBObjects>>(dbExpStr);
            List<string> newExportObject = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(newStr);
            Logger.Info("Total items to export ::: " + exportObject.Count);

            dynamic server = null;
            try
            {

                int totalObject = newExportObject.Count;
                int count = 0;
                int totalItems = exportObject.Count;

                // For a non-staging target this method opens its own connection and server object;
                // for the staging instance server stays null and RestoreDataToServer gets null.
                if (!isStagingInstance)
                {
                    Logger.Info("Is Staging instance --> " + isStagingInstance);
                    dynamic serverConnection = null;
                    // Windows authentication passes empty credentials; any other value uses
                    // userName and password.
                    if (authentication == DBConnection.USE_WINDOWS_AUTHENTICATION)
                    {
                        serverConnection = dbCon.createConnection(exportInsName,true, "", "");
                    }
                    else
                    {
                        serverConnection = dbCon.createConnection(exportInsName,false, userName, password);
                    }

                    // A null connection or server is turned into an exception so the catch below
                    // reports it with an error code.
                    if (serverConnection == null)
                    {
                        Logger.Error("ServerConnection Object is Null/Empty");
                        throw new Exception("ServerConnection Object is Null/Empty");
                    }
                    if (serverConnection != null)
                    {
                        server = dbCon.createServer(serverConnection);
                    }

                    if (server == null)
                    {
                        Logger.Error("Server Object is Null/Empty");
                        throw new Exception("Server Object is Null/Empty");
                    }
                }
                Logger.Info("Export Method -->" + exportMethod + "::[1]-Export Schema , [2]-Export Data & Schema");
                for (int index = 0; index < exportObject.Count; index++)
                {
                    JsonObject progress = new JsonObject();

                    dbCon.Initialize();
                    string tableName = newExportObject[index];
                    Logger.Info("PRINT 1 :: Namechange objects::  " + count + "Count :: " + totalObject);
                    // Both the server object and the raw credentials are passed, so the restore
                    // has what it needs for either staging or non-staging targets.
                    Boolean isRestored = dbCon.RestoreDataToServer(database, exportObject[index].datName, exportObject[index].Name,
                                        exportMethod, tableName, isStagingInstance, server, userName, password, exportInsName, authentication);

                    Logger.Info("PRINT 2 :: Namechange objects ::  " + count + "Count :: " + totalObject);
                    count = count + 1;
                    Logger.Info("PRINT 3 :: Namechange objects ::  " + count + "Count :: " + totalObject);
                    progress.Add("object_name", exportObject[index].datName);
                    progress.Add("errorCode", dbCon.GetErrorCode());

                    arr.Add(progress);

                    if (isRestored)
                    {
                        // Same percent formula as ExportDB, based on the count of entries in
                        // dbExpStr.
                        progressMap[progressId] = (index + 1) * 100 / totalItems;
                    }
                }

                result.Add("result", arr);
            }
            catch (SQLException se)
            {
                Logger.Error(se.Message);
                result.Add("isError", 1);
                // Prefers the connection's own error code and falls back to
                // ERROR_IN_RESTORE_OBJECT only when that is 0.
                result.Add("errorCode", dbCon.GetErrorCode() != 0 ? dbCon.GetErrorCode() : ErrorCode.ERROR_IN_RESTORE_OBJECT);
                result.Add("message", se.Message);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                result.Add("isError", 1);
                if(dbCon.GetErrorCode() != 0)
                {
                    result.Add("errorCode", dbCon.GetErrorCode());
                }
                else
                {
                    result.Add("errorCode", ErrorCode.ERROR_IN_RESTORE_OBJECT);
                }
                result.Add("message", e.Message);
            }
            finally
            {
                // Dispose the object after task is completed
                if (!isStagingInstance && server != null)
                {
                    // Disconnects only a server this method created, and runs even when the loop
                    // throws.
                    server.ConnectionContext.Disconnect();
                }
            }
            progressMap.TryRemove(progressId, out _);
            Logger.Close();

            // detach database to reset the states
            detachDB();

            return result.ToString();
        }
        /// <summary>
        /// Detaches the shared database only when connectionCount is 0; otherwise it lowers the
        /// count by one and reports the database as busy, so each reusing attach needs one extra
        /// detach call.
        /// </summary>
        public static string detachDB()
        {

            Logger.Open();
            Logger.Info("Going to detach database");
            JsonObject result = new JsonObject();
            if (dbconMap.ContainsKey(1))
            {
                DBConnection dbCon = dbconMap[1];
                dbCon.Initialize();

                if (DBConnection.connectionCount == 0)
                {
                    try
                    {
                        dbCon.Detach();

                        // The map entry is removed only after Detach returns; if Detach throws,
                        // the entry stays and a later call can try again.
                        dbconMap.Remove(1);

                        result.Add("isError", 0);
                        result.Add("message", "db detached successfully");
                    }
                    catch (Exception e)
                    {
                        result.Add("isError", 1);
                        result.Add("errorCode", dbCon.GetErrorCode());
                        result.Add("message", e.ToString());
                    }
                }
                else
                {
                    // The entry stays in the map, so the remaining session keeps using the same
                    // attached database.
                    --DBConnection.connectionCount;
                    result.Add("isError", 1);
                    result.Add("message", "Database is used by another session");
                }
            }
            else
            {
                result.Add("isError", 1);
                result.Add("errorCode", ErrorCode.EMPTY_DATABASE_OBJECT);
                result.Add("message", "Database is not attached yet");
            }
            Logger.Close();
            return result.ToString();
        }
        /// <summary>
        /// Returns the objects whose datName starts with objName, ignoring case; e.g. "ord" matches
        /// Orders and ORD_Items but not SalesOrders.
        /// </summary>
        public static string SearchSqlObject(string objName)
        {
            Logger.Open();

            JsonObject result = new JsonObject();
            if (!dbconMap.ContainsKey(1))
            {
                result.Add("isError", 1);
                result.Add("errorCode", ErrorCode.EMPTY_DATABASE_OBJECT);
                result.Add("message", "Database object is empty / Database is not attached yet");
                Logger.Info("Database object is empty / Database is not attached yet");
                Logger.Close();
                return result.ToString();
            }
            
                DBConnection dbCon = dbconMap[1];
                dbCon.Initialize();
                List<DBObjects> SQLObject = null;
            if(!dbCon.ShowDatabaseObjectinGrid(out SQLObject))
            {
                result.Add("isError", 1);
                result.Add("errorCode", dbCon.GetErrorCode());
                Logger.Close();
                return result.ToString();
            }

            List<DBObjects> listSQLObject = new List<DBObjects>();
            foreach (DBObjects obj in SQLObject)
            {
                // Names shorter than objName are skipped so Substring never runs past the end; an
                // empty objName matches every object.
                if (obj.datName.Length >= objName.Length)
                {
                    if (String.Equals(obj.datName.Substring(0, objName.Length), objName, StringComparison.OrdinalIgnoreCase))
                    {
                        listSQLObject.Add(obj);
                    }
                }
            }
            // No match is reported as an error with OBJECT_NOT_FOUND rather than as an empty list.
            if (listSQLObject.Count == 0)
            {
                result.Add("isError", 1);
                result.Add("errorCode", ErrorCode.OBJECT_NOT_FOUND);
                result.Add("message", "SQLObject is not available in attached database");
                Logger.Error("SQLObject is not available in attached database");
            }
            else
            {
                result.Add("isError", 0);
                result.Add("data", Newtonsoft.Json.JsonConvert.SerializeObject(listSQLObject));
                result.Add("message", "SQLObject is available in attached database");
                Logger.Info("SQLObject is available in attached database");
            }
            Logger.Close();
            return result.ToString();
        }
        /// <summary>
        /// On success returns a JSON array of two objects: the first carries isError and the target
        /// instance's database names, the second the system database names; failures return a
        /// single object instead.
        /// </summary>
        public static string GetDBList(Boolean isStagingInstance, string instance, Boolean useWindowsAuthentication, string sqlUserName, string sqlPassword)
        {

            Logger.Open();
            Logger.Info("Instance name -->" + instance);
            JsonArray arr = new JsonArray();
            JsonObject result = new JsonObject();
            if (!dbconMap.ContainsKey(1))
            {
                result.Add("isError", 1);
                result.Add("errorCode", ErrorCode.EMPTY_DATABASE_OBJECT);
                result.Add("message", "Database object is empty / Database is not attached yet");
                Logger.Info("Database object is empty / Database is not attached yet");
                Logger.Close();
                return result.ToString();
            }

                DBConnection dbCon = dbconMap[1];
                dbCon.Initialize();
            List<string> dbList = new List<string>();
            // Fills dbList through ref; a false result is reported with the connection's error
            // code.
            if(!dbCon.GetDatabaseNamefromServer(isStagingInstance, instance, ref dbList, useWindowsAuthentication, sqlUserName, sqlPassword))
            {
                result.Add("isError", 1);
                result.Add("errorCode", dbCon.GetErrorCode());
                result.Add("message", "Unable to list database of selected instance");
                Logger.Error("Unable to list database of selected instance");
                Logger.Close();
                return result.ToString();
            }
            var required_json = Newtonsoft.Json.JsonConvert.SerializeObject(dbList);
            Logger.Info(required_json);
            result.Add("isError", 0);
            // DBList is a Newtonsoft-serialized string nested inside the JSON object, not a JSON
            // array.
            result.Add("DBList", required_json);
            arr.Add(result);

            JsonObject systemDB = new JsonObject();
            // SystemDatabases is a static list on DBConnection read here after the lookup above.
            string required_Sysjson = Newtonsoft.Json.JsonConvert.SerializeObject(DBConnection.SystemDatabases);
            Logger.Info(required_Sysjson);
            systemDB.Add("DBList", required_Sysjson);

            // Cleared after serializing so these names are not returned again by a later call
            // unless refilled.
            DBConnection.SystemDatabases.Clear();
            arr.Add(systemDB);
            Logger.Close();
            return arr.ToString();
        }
        /// <summary>
        /// Checks that both paths are non-empty, that each file exists, and that the extensions are
        /// .mdf and .ldf; the mdf file is checked first and the first failure sets errCode.
        /// </summary>
        public static bool DirectoryValidate(string m_path, string l_path, out int errCode)
        {
            errCode = 0;
            bool result = true;
            Logger.Open();
            try
            {
                Logger.Info("Going to validate directory path");
                // Each failure throws into the catch below, which turns it into a false result
                // while errCode keeps the code set just before the throw.
                if (String.IsNullOrEmpty(m_path) || String.IsNullOrEmpty(l_path))
                {
                    errCode = ErrorCode.SOURCE_DIRECTORY_NULL;
                    throw new Exception("Empty Source Directory");
                }
                else if (m_path.Length > 0 && l_path.Length > 0)
                {
                    if (File.Exists(m_path))
                    {
                        string mdfext = Path.GetExtension(m_path);
                        // Only exactly lower-case or upper-case extensions pass, so a mixed-case
                        // name such as .Mdf is rejected.
                        if (!String.Equals(mdfext, ".mdf") && !String.Equals(mdfext, ".MDF"))
                        {
                            errCode = ErrorCode.INVALID_MDF_FILE;
                            throw new Exception("Invalid Mdf-file name");
                        }
                    }
                    else
                    {
                        errCode = ErrorCode.MDF_FILE_PATH_NOT_EXISTS;
                        throw new Exception("Mdf filepath not exists in given location");
                    }
                    if (File.Exists(l_path))
                    {
                        string ldfext = Path.GetExtension(l_path);
                        // Same exact-case rule for the log file.
                        if (!String.Equals(ldfext, ".ldf") && !String.Equals(ldfext, ".LDF"))
                        {
                            errCode = ErrorCode.INVALID_LDF_FILE;
                            throw new Exception("Invalid Ldf-file name");
                        }
                    }
                    else
                    {
                        errCode = ErrorCode.LDF_FILE_PATH_NOT_EXISTS;
                        throw new Exception("Ldf filepath not exists in given location");
                    }
                }
            }
            catch (Exception se)
            {
                Logger.Error("Exception occured while validating directory --> " + se.ToString());
                result = false;
            }
            return result;
        }
        /// <summary>
        /// TryGetValue leaves 0 in progress when the id is absent, so before an export starts and
        /// after it ends this returns 0.
        /// </summary>
        public static int SqlProgress(int progressId)
        {
            int progress;
            progressMap.TryGetValue(progressId, out progress);
            return progress;
        }
    }
}
