/*
 * Attaches a SharePoint database from .mdf/.ldf files to a SQL Server instance. Clients can then
 * browse it as a tree and restore sites, libraries, folders or files, either to a SharePoint
 * server or to a local folder. Most public methods return a JSON string, usually an object with
 * isError, errorCode and message; expandTree returns a bare array of nodes when it succeeds. The
 * attached connection is kept in the static objectMap under key 1. objectToRestore has to succeed
 * before expandTree, CheckSelectedSiteAndLibrary or RestoreData can read anything. RemoveDB
 * releases the connection, honouring the shared DBConnection.connectionCount that repeated
 * attaches raise.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Json;
using ErrorHandling_Share;
using DatabaseUtilCommon;
using Newtonsoft.Json;

namespace WelneTec
{
    /// <summary>
    /// Every member except dbcon is static. State shared across calls lives in objectMap,
    /// progressMap and DBConnection.connectionCount.
    /// </summary>
    public class SharePointAPI
    {
        #region Constants

        /// <summary>
        /// Node type codes written to the isType field of tree nodes. Webs get the site code,
        /// libraries the content code, the placeholder that precedes a document listing the folder
        /// code, and documents the file code.
        /// </summary>
        public const int SP_SITE = 1;
        public const int SP_CONTENT = 2;
        public const int SP_FOLDER = 3;
        public const int SP_FILE = 4;
        /// <summary>
        /// Compared with SharepointServerData.TargetType in RestoreData. This value selects a
        /// SharePoint server as the target; any other value makes RestoreData write under a local
        /// path.
        /// </summary>
        public const string EXPORT_TO_SHAREPOINT_SERVER = "2";
        /// <summary>
        /// Values of TargetSiteType. RestoreData handles ORIGINAL_SITE and NEW_SITE explicitly; for
        /// any other value it leaves TargetSite and TargetSiteName as the caller supplied them.
        /// </summary>
        public const string ORIGINAL_SITE = "1";
        public const string EXISTING_SITE = "2";
        public const string NEW_SITE = "3";
        /// <summary>
        /// Values of TargetLibraryType. ORIGINAL_LIBRARY names the target after the source library;
        /// the other two copy the chosen target library name into the source's Title.
        /// </summary>
        public const string ORIGINAL_LIBRARY = "1";
        public const string EXISTING_LIBRARY = "2";
        public const string NEW_LIBRARY = "3";
        /// <summary>
        /// Values of SPFile.RestoreType, compared by string equality in CheckSelectedSiteAndLibrary
        /// and RestoreData. expandTree also writes the value "LibraryExpand" into this same field.
        /// </summary>
        public const string DB_LEVEL_RESTORE = "0";
        public const string SITE_LEVEL_RESTORE = "1";
        public const string LIBRARY_LEVEL_RESTORE = "2";
        public const string FOLDER_LEVEL_RESTORE = "3";
        public const string FILE_LEVEL_RESTORE = "4";
        public const string FILE_RESTORE_TYPE = "0";
        public const string FOLDER_RESTORE_TYPE = "1";
        #endregion

        #region Get InstanceName
        /// <summary>
        /// Builds a JSON object listing the SQL Server instances that DBConnection.GetAllInstances
        /// finds. It returns an error object instead when the connection object reports an error
        /// code or when no instance is found.
        /// </summary>
        public static String GetSqlServerInfo()
        {
            Logger.Open();

            JsonObject jsonRespObj = new JsonObject();

            // Failure of the parameterless constructor is read from GetErrorCode, so the code is
            // checked before the object is used.
            DBConnection dbObj = new DBConnection();

            if (dbObj.GetErrorCode() != 0)
            {
                jsonRespObj.Add("isError", 1);
                jsonRespObj.Add("errorCode", dbObj.GetErrorCode());
                jsonRespObj.Add("message", dbObj.m_errorMessage);
                dbObj = null;
                Logger.Close();
                return jsonRespObj.ToString();
            }
            HashSet<DatabaseUtilCommon.SQLServerInfo> instanceList = dbObj.GetAllInstances();
            // GetAllInstances signals failure through the same error code. This branch adds no
            // message key, unlike the other error branches.
            if (dbObj.GetErrorCode() != 0)
            {
                jsonRespObj.Add("isError", 1);
                jsonRespObj.Add("errorCode", dbObj.GetErrorCode());
                Logger.Error("Error Occurred while fetching sql instances from Local/Network Servers");

            }
            else if (instanceList.Count == 0)
            {
                // An empty set is reported as an error, so the client gets isError 1 whenever
                // there is no instance to choose from.
                jsonRespObj.Add("isError", 1);
                jsonRespObj.Add("errorCode", ErrorCode.SQL_SERVER_UNAVAILABLE);
                jsonRespObj.Add("message", "There is no sql server are running in local and remote machine");
                Logger.Error("There is no sql server are running in local and remote machine");
            }
            else
            {
                // Each instance becomes one object with ServerName, Version and isLocal. The array
                // order follows HashSet enumeration, which is not sorted.
                JsonArray jsonArr = new JsonArray();
                foreach (DatabaseUtilCommon.SQLServerInfo i in instanceList)
                {
                    JsonObject jsonObj = new JsonObject();
                    jsonObj.Add("ServerName", i.instanceName);
                    jsonObj.Add("Version", i.version);
                    jsonObj.Add("isLocal", i.isLocal);
                    jsonArr.Add(jsonObj);
                }
                jsonRespObj.Add("isError", 0);
                jsonRespObj.Add("message", "SQL information listed successfully");
                jsonRespObj.Add("SqlServerInfo", jsonArr);
            }
            Logger.Close();
            return jsonRespObj.ToString();
        }
        #endregion

        #region Authentication
        /// <summary>
        /// Runs three checks in a fixed order and stops at the first failure: database version
        /// compatibility with the staging server, then Windows server credentials, then SQL Server
        /// credentials. Each failure has its own error code. Any exception from these checks maps
        /// to UNABLE_TO_VALIDATE_CREDENTIALS, with the exception text as the message.
        /// </summary>
        public static string TestConnection(string serverName, bool useLocalAuthentication, string windowsServerUserName, string windowsServerPassword, bool useWindowsAuthentication, string sqlAuthUserName, string sqlAuthPassword, int stagingSqlVersion, int appVersion)
        {
            Logger.Open();
            JsonObject jsonRespObj = new JsonObject();
            try
            {
                string errorMesage = String.Empty;
                CheckConnectivity objCheckConnectivity = new CheckConnectivity(serverName, useLocalAuthentication, windowsServerUserName, windowsServerPassword, useWindowsAuthentication, sqlAuthUserName, sqlAuthPassword, stagingSqlVersion, appVersion);

                bool isValid = objCheckConnectivity.CheckSqlDbVersionCompatability();
                if (!isValid)
                {
                    jsonRespObj.Add("isError", 1);
                    jsonRespObj.Add("errorCode", ErrorCode.SQL_DB_VERSION_INCOMPATIBLE);
                    jsonRespObj.Add("message", "Db version is not compatible with staging sql server");
                    Logger.Close();
                    return jsonRespObj.ToString();
                }

                // errorMesage is the out target of both authentication checks. Since an out
                // argument is always assigned, each failure message comes from the check that just
                // ran.
                isValid = objCheckConnectivity.WindowsServerAuthentication(out errorMesage);
                if (!isValid)
                {
                    jsonRespObj.Add("isError", 1);
                    jsonRespObj.Add("errorCode", ErrorCode.WINDOWS_SERVER_VALIDATION_FAILED);
                    jsonRespObj.Add("message", "Windows Server Validation Failed due to Invalid Username/Password ::" + errorMesage);
                    Logger.Error("Windows Server Validation Failed due to Invalid Username/Password ::" + errorMesage);
                    Logger.Close();
                    return jsonRespObj.ToString();
                }

                isValid = objCheckConnectivity.SqlServerAuthentication(out errorMesage);

                if (!isValid)
                {
                    jsonRespObj.Add("isError", 1);
                    jsonRespObj.Add("errorCode", ErrorCode.SQL_SERVER_VALIDATION_FAILED);
                    // The SQL failure message is passed through unchanged, without the prefix used
                    // in the Windows case.
                    jsonRespObj.Add("message", errorMesage);
                    Logger.Error(errorMesage);
                    Logger.Close();
                    return jsonRespObj.ToString();
                }

                jsonRespObj.Add("isError", 0);
                jsonRespObj.Add("message", "Both Windows Server and SQL Server Authentication Validated Successfully");

            }
            catch (Exception ex)
            {
                jsonRespObj.Add("isError", 1);
                jsonRespObj.Add("errorCode", ErrorCode.UNABLE_TO_VALIDATE_CREDENTIALS);
                jsonRespObj.Add("message", ex.Message);
                Logger.Error(ex.Message);
            }
            Logger.Close();
            return jsonRespObj.ToString();
        }

        #endregion

        #region attachDB
        /// <summary>
        /// Validates the .mdf/.ldf paths, then attaches them under a new database name and stores
        /// the connection in objectMap[1]. On success it returns a tree root whose children are the
        /// webs read from the attached database. If validation, connection setup or attach fails,
        /// it returns an error object instead. The success shape carries text, value, children,
        /// isError and message.
        /// </summary>
        public static String objectToRestore(string serverName, bool useLocalAuthentication, string windowsServerUserName, string windowsServerPassword, bool useWindowsAuthentication, string sqlAuthUserName, string sqlAuthPassword, string l_mdffileName, string l_ldffilename)
        {
            Logger.Open();
            JsonObject jsonRespObj = new JsonObject();
            DatabaseUtilCommon.DBConnection dbObj = null;
            bool isAttached = false;
            string newDBName = "";
            try
            {
                Logger.Info("Going to attach Sharepoint database");
                Logger.Info("Mdf filePath --> "+l_mdffileName);
                Logger.Info("Ldf filePath --> "+l_ldffilename);
                int errCode=0;
                //Validation logic begin
                bool status = SharePointAPI.DirectoryValidate(l_mdffileName, l_ldffilename, out errCode);
                // errCode is added only when DirectoryValidate set one. It stays 0 when the
                // exception came from something other than that method's explicit checks.
                if (!status)
                {
                    Logger.Error("Failed to validate directory");
                    jsonRespObj.Add("isError", 1);
                    if (errCode != 0)
                    {
                        jsonRespObj.Add("errorCode", errCode);
                    }
                    jsonRespObj.Add("message", "DB failed to validate. Check logs.");
                    Logger.Close();
                    return jsonRespObj.ToString();
                }
                //validation logic ends here
                newDBName = System.IO.Path.GetFileNameWithoutExtension(l_mdffileName);

                // Stored in a static on DBConnection before the timestamp suffix is added, so it
                // holds the bare file name. For example, a path ending in Content.mdf stores
                // Content.
                DatabaseUtilCommon.DBConnection.DBFileName = newDBName;

                // Whole UTC seconds since the Unix epoch, truncated to int. With Content.mdf the
                // attached name becomes V_Content_ followed by that number, so attaches of the
                // same file at least a second apart get different names.
                int timeSpan = (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                newDBName = "V_" + newDBName + "_" + timeSpan;
                // A new connection is built only when none is stored yet. Otherwise the stored one
                // is reused and connectionCount is raised, and RemoveDB lowers that count before
                // it will detach.
                if (SharePointAPI.objectMap == null || !SharePointAPI.objectMap.ContainsKey(1))
                {
                    Logger.Info("***********");
                    // Constructor failures surface through GetErrorCode and end the call before
                    // Initialize and Attach run.
                    dbObj = new DatabaseUtilCommon.DBConnection(l_mdffileName, l_ldffilename, newDBName, serverName, useWindowsAuthentication, sqlAuthUserName, sqlAuthPassword);
                    if (dbObj.GetErrorCode() != 0)
                    {
                        jsonRespObj.Add("isError", 1);
                        jsonRespObj.Add("errorCode", dbObj.GetErrorCode());
                        jsonRespObj.Add("message", dbObj.m_errorMessage);
                        dbObj = null;
                        Logger.Close();
                        return jsonRespObj.ToString();
                    }
                    dbObj.Initialize(windowsServerUserName, windowsServerPassword, sqlAuthUserName, sqlAuthPassword, useLocalAuthentication);
                    Logger.Info("***********");
                }
                else
                {
                    dbObj = SharePointAPI.objectMap[1];
                    DatabaseUtilCommon.DBConnection.connectionCount++;
                }
                // Attach runs for both new and reused connections. The connection is stored in
                // objectMap only after Attach returns, so a failed Attach on a new connection
                // leaves objectMap without key 1.
                dbObj.Attach(serverName, useLocalAuthentication, windowsServerUserName, windowsServerPassword);
                SharePointAPI.objectMap[1] = dbObj;
                isAttached = true;
                Logger.Info(" DB IS ATTACHED SUCCESSFULLY");
                jsonRespObj.Add("isError", 0);
                jsonRespObj.Add("message", "DB Attached successfully");
            }
            catch (SQLException err)
            {
                jsonRespObj.Add("isError", 1);
                jsonRespObj.Add("message", "Exception occured while attaching database ::" + err.Message);
                Logger.Error("ERROR :: 111 :: " + err.Message);
                // Depending on the state when the attach failed, RemoveDB here decrements
                // connectionCount, detaches the stored connection, or reports that nothing is
                // attached. Its own JSON result is discarded.
                RemoveDB();
            }
            catch (Exception ex)
            {
                Logger.Error("ERROR :: 222 :: " + ex.Message);
                jsonRespObj.Add("isError", 1);
                if (dbObj != null)
                {
                    jsonRespObj.Add("errorCode", dbObj.GetErrorCode());
                }
                jsonRespObj.Add("message", "Exception occured while attaching database ::" + ex.Message);
                RemoveDB();
            }
            // Past this point dbObj is the attached connection held in objectMap[1].
            if (!isAttached)
            {
                Logger.Close();
                return jsonRespObj.ToString();
            }
            JsonObject jsonRespFormat = new JsonObject();
            try
            {
                // The root node uses the generated database name as both text and value.
                // expandTree compares expandedTreeText with attachedDB to recognise an expansion
                // of this root.
                jsonRespFormat.Add("text", newDBName);
                jsonRespFormat.Add("value", newDBName);
                Dictionary<int, SPFile> dict_webList = dbObj.GetWebList();
                JsonArray childJsonArray = new JsonArray();
                // Every web is added here as an SP_SITE node, root webs and subsites alike.
                // isSubsite is 0 when ParentWebId is empty and 1 otherwise. The value is the whole
                // SPFile, serialized with Json.NET and reparsed into System.Json, which matches
                // the SPFile shape expandTree takes as input.
                foreach (KeyValuePair<int, SPFile> kvp in dict_webList)
                {
                    string serializedData = JsonConvert.SerializeObject(kvp.Value);
                    JsonObject tempJson = new JsonObject();
                    tempJson.Add("text", kvp.Value.Title);
                    tempJson.Add("value", JsonValue.Parse(serializedData));
                    tempJson.Add("children", new JsonArray());
                    tempJson.Add("isType", SP_SITE);
                    if (kvp.Value.ParentWebId.Length == 0)
                    {
                        tempJson.Add("isSubsite", 0);
                    }
                    else
                    {
                        tempJson.Add("isSubsite", 1);
                    }
                    childJsonArray.Add(tempJson);
                }
                jsonRespFormat.Add("children", childJsonArray);
                jsonRespFormat.Add("isError", 0);
                jsonRespFormat.Add("message", "DB attached successfully");
            }
            catch (Exception err)
            {
                // A failure while building the tree also calls RemoveDB. Keys already added to
                // jsonRespFormat, such as text and value, stay in the response alongside isError
                // 1.
                Logger.Error("Exception occured while expanding items -->" + err);
                jsonRespFormat.Add("isError", 1);
                jsonRespFormat.Add("errorCode", dbObj.GetErrorCode());
                jsonRespFormat.Add("message", err.Message);
                RemoveDB();
            }
            Logger.Close();
            return jsonRespFormat.ToString();
        }
        #endregion

        #region expandDBContents
        /// <summary>
        /// Returns the children of one tree node as a JSON array, choosing a branch by what input
        /// carries. The database root yields root webs, and a web without ListID yields its
        /// libraries. A library with ListID and RootFolder yields one placeholder node; that
        /// placeholder sent back with RestoreType LibraryExpand yields the documents directly under
        /// RootFolder. Errors come back as a JSON object rather than an array, and input matching
        /// no branch gives an empty array.
        /// </summary>
        public static string expandTree(string attachedDB, string expandedTreeText, SPFile input)
        {
            Logger.Open();

            string sp_log = string.Empty;
            string logTitle = string.Empty;

            JsonObject jsonRespObj = new JsonObject();
            if (!objectMap.ContainsKey(1))
            {
                jsonRespObj.Add("isError", 1);
                jsonRespObj.Add("errorCode", ErrorCode.EMPTY_DATABASE_OBJECT);
                jsonRespObj.Add("message", "Database object is empty / Database is not attached yet");
                Logger.Info("Database object is empty / Database is not attached yet");
                Logger.Close();
                return jsonRespObj.ToString();
            }

            DBConnection dbObj;
            dbObj = objectMap[1];

            JsonArray childJsonArrayCode = new JsonArray();
            try
            {
                // hashTreeList is read only by the log line in the root branch. The response
                // itself is built from childJsonArrayCode.
                List<SPFile> hashTreeList = new List<SPFile>();
                // The web list is fetched on every call, though only the root branch uses it.
                Dictionary<int, SPFile> dict_webList = dbObj.GetWebList();
                //A site comes back from the tree without a list id
                if (input.ListID == null)
                {
                    // Normalised to an empty string so the Length checks below treat sites and
                    // libraries alike. WebID, ParentWebId and RootFolder get no such guard, so a
                    // null in them throws inside the try and is reported through the catch.
                    input.ListID = "";
                }

                Logger.Info("Attached db --> "+attachedDB);
                Logger.Info("Expand webid --> "+input.WebID.Length);
                Logger.Info("Expanded Tree --> "+expandedTreeText);
                Logger.Info("Parent webid length --> "+input.ParentWebId.Length);
                Logger.Info("Parent webid  --> "+input.ParentWebId);
                Logger.Info("Listid --> "+input.ListID.Length);

                //Take all sites from webs table
                if(expandedTreeText.Equals(attachedDB))
                {
                // Only root webs, those with an empty ParentWebId, are listed at this level; the
                // attach response lists subsites too. sp_log is re-serialized from the growing
                // list on each match, so each log line shows all root webs found so far.
                foreach (KeyValuePair<int, SPFile> kvp in dict_webList)
                {
                    //If parent webid length is 0, then it is a root web (Sharepoint site)
                    if (kvp.Value.ParentWebId.Length == 0)
                    {
                        Logger.Info(kvp.Value.Title);
                        logTitle = kvp.Value.Title;
                        hashTreeList.Add(kvp.Value);
                        sp_log = JsonConvert.SerializeObject(hashTreeList);
                        Logger.Info(sp_log);
                        JsonObject tempJson = new JsonObject();
                        tempJson.Add("isType", SP_SITE);
                        tempJson.Add("text", kvp.Value.Title);
                        tempJson.Add("value", JsonValue.Parse(JsonConvert.SerializeObject(kvp.Value)));
                        tempJson.Add("children", new JsonArray());
                        childJsonArrayCode.Add(tempJson);
                    }
                }
                }
                //For sites other than attached db, take all libraries of the site
                else if (!(input.WebID.Equals("")) && !(expandedTreeText.Equals(attachedDB)) && (input.ListID.Length == 0))
                {
                    Logger.Info("webID  --> "+input.WebID);
                    // Libraries are looked up by the web's id. A null ParentWebId on a library is
                    // replaced by an empty string before serialization, so a node sent back later
                    // passes the ParentWebId.Length log line above.
                    Dictionary<int, SPFile> dictLibraries = dbObj.GetAllLibraries(input.WebID);
                    Logger.Info("Library size --> "+dictLibraries.Count.ToString());
                    //Serialize 'SPFile' object and send (contains all attributes) to client
                    foreach (KeyValuePair<int, SPFile> kvp in dictLibraries)
                    {
                        if (kvp.Value.ParentWebId == null)
                        {
                            kvp.Value.ParentWebId = "";
                        }
                        hashTreeList.Add(kvp.Value);
                        JsonObject tempJson = new JsonObject();
                        tempJson.Add("isType", SP_CONTENT);
                        tempJson.Add("text", kvp.Value.Title);
                        sp_log = JsonConvert.SerializeObject(kvp.Value);
                        tempJson.Add("value", JsonValue.Parse(sp_log));
                        tempJson.Add("children", new JsonArray());
                        childJsonArrayCode.Add(tempJson);
                    }
                }
                
                //For libraries other than attached db, take all items from Documents table
                else if (!(input.ListID.Length == 0)  && !(input.RootFolder.Length == 0) && input.RestoreType == "LibraryExpand")
                {
                    // Documents are fetched for the whole list and then filtered to those whose
                    // ParentId equals RootFolder. Only the top level of the library appears in
                    // this response.
                    Dictionary<int, SPFile> dict_docList = dbObj.GetAllDocumentList(input.WebID, input.SiteID, input.ListID, input.BaseType, input.DataTypeName, input.ServerTemplate);
                    foreach (KeyValuePair<int, SPFile> kvp in dict_docList)
                    {       
                        if (kvp.Value.ParentId.Equals(input.RootFolder))
                        {
                            hashTreeList.Add(kvp.Value);
                            JsonObject tempJson = new JsonObject();
                            tempJson.Add("isType", SP_FILE);
                            tempJson.Add("text", kvp.Value.Title);
                            sp_log = JsonConvert.SerializeObject(kvp.Value);
                            tempJson.Add("value", JsonValue.Parse(sp_log));
                            tempJson.Add("children", new JsonArray());
                            childJsonArrayCode.Add(tempJson);
                        }

                    }
                }
                //Add default knockout element expand pointer to all items. Without pointer expand button not displayed in UI
                else if (!(input.ListID.Length == 0)  && !(input.RootFolder.Length == 0))
                {
                    // Marks the echoed node so that expanding it again takes the document branch
                    // above. This condition equals that branch's condition minus the RestoreType
                    // test, so the order of the two branches decides which one runs.
                    input.RestoreType = "LibraryExpand";

                    // The placeholder carries the library's own Title and the SP_FOLDER type. Its
                    // children array is empty, as with every node built in this method.
                    JsonObject tempJson = new JsonObject();
                    tempJson.Add("text", input.Title);
                    sp_log = JsonConvert.SerializeObject(input);
                    tempJson.Add("value", JsonValue.Parse(sp_log));
                    tempJson.Add("children", new JsonArray());
                    tempJson.Add("isType", SP_FOLDER);
                    childJsonArrayCode.Add(tempJson);
                    hashTreeList.Add(input);
                }
            }
            catch (Exception err)
            {
                // dbObj is always set here, because the method returns earlier when objectMap
                // lacks key 1.
                Logger.Error("Exception occured while expanding items -->" + err);
                jsonRespObj.Add("isError", 1);
                jsonRespObj.Add("errorCode", dbObj.GetErrorCode());
                jsonRespObj.Add("message", err.Message);
                Logger.Close();
                return jsonRespObj.ToString();
            }
            Logger.Close();
            // Success returns the bare array, so callers tell success from failure by the
            // top-level JSON type.
            return childJsonArrayCode.ToString();
        }
    #endregion

        #region directory_validation
        /// <summary>
        /// Checks that both paths are non-empty, exist as files, and end in .mdf/.MDF and .ldf/.LDF
        /// respectively, checking the mdf first. Each failure sets errCode and throws into the
        /// local catch, which logs it and returns false. Callers therefore get a bool and a code
        /// rather than an exception. The extension test accepts only those two exact spellings, so
        /// data.Mdf fails with INVALID_MDF_FILE.
        /// </summary>
        public static bool DirectoryValidate(string m_path, string l_path, out int errCode)
        {
            errCode = 0;
            bool status = true;
            try
            {
                if (( String.IsNullOrEmpty(m_path) || String.IsNullOrEmpty(l_path)))
                {
                    errCode = ErrorCode.SOURCE_DIRECTORY_NULL;
                    throw new Exception("Empty Source Directory");
                }

                if (m_path.Length > 0 && l_path.Length > 0)//Validating source Directory
                {
                    //MDF Validation
                    if (File.Exists(m_path))
                    {
                        string ext = Path.GetExtension(m_path);
                        if (ext != ".mdf" && ext != ".MDF")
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
                    //LDF Validation
                    if (File.Exists(l_path))
                    {
                        string ext = Path.GetExtension(l_path);
                        if (ext != ".ldf" && ext != ".LDF")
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
            catch (Exception ex)
            {
                Logger.Error("Exception occured while validating directory --> " + ex.ToString());
                status = false;
            }
            return status;
        }
        #endregion

        #region RemoveDB
        /// <summary>
        /// Detaches the stored connection only when DBConnection.connectionCount is 0. Otherwise it
        /// lowers the count by one and reports the database as in use, leaving objectMap untouched.
        /// With a count of 1, the first call drops it to 0 and returns isError 1; the second call
        /// detaches and removes key 1.
        /// </summary>
        public static String RemoveDB()
        {
            Logger.Open();
            Logger.Info("Going to detach sharepoint db");
            JsonObject jsonRespObj = new JsonObject();
            if (objectMap.ContainsKey(1))
            {
                DBConnection dbObj = SharePointAPI.objectMap[1];
                if (DBConnection.connectionCount == 0)
                {
                    try
                    {
                        dbObj.Detach();
                        // The entry is removed only after Detach returns, so a failing Detach
                        // leaves the connection in objectMap[1].
                        SharePointAPI.objectMap.Remove(1);
                        jsonRespObj.Add("isError", 0);
                        jsonRespObj.Add("message", "db Removed successfully");
                    }
                    catch (Exception e)
                    {
                        jsonRespObj.Add("isError", 1);
                        jsonRespObj.Add("errorCode", dbObj.GetErrorCode());
                        jsonRespObj.Add("message", e.ToString());
                    }
                }
                else
                {
                    // This path reports isError 1 without an errorCode.
                    DBConnection.connectionCount--;
                    jsonRespObj.Add("isError", 1);
                    jsonRespObj.Add("message", "Database is used by another session");
                }
            }
            else
            {
                jsonRespObj.Add("isError", 1);
                jsonRespObj.Add("errorCode", ErrorCode.EMPTY_DATABASE_OBJECT);
                jsonRespObj.Add("message", "Database is not attached yet");
            }
            Logger.Close();
            return jsonRespObj.ToString();

        }
        #endregion

        #region checkselectedsite_library

        /// <summary>
        /// Tests whether the SharePoint server at serverUrl can be reached with the given
        /// credentials. For a site or library level restore, it also asks RestoreSpData to check
        /// the selected item against that server. The normal path reports valid, oriSite and
        /// oriList flags rather than isError. At most one of oriSite and oriList can be 1, since at
        /// most one check runs for a given RestoreType.
        /// </summary>
        public static string CheckSelectedSiteAndLibrary(SPFile input,string serverUrl,string username, string password)
        {
            Logger.Open();
            JsonObject jsonRespObj = new JsonObject();
            bool isValidOriginalSite = false;
            bool isValidOriginalList = false;
            bool connStatus = false;
            if (!objectMap.ContainsKey(1))
            {
                jsonRespObj.Add("isError", 1);
                jsonRespObj.Add("errorCode", ErrorCode.EMPTY_DATABASE_OBJECT);
                jsonRespObj.Add("message", "Database object is empty / Database is not attached yet");
                Logger.Info("Database object is empty / Database is not attached yet");
                Logger.Close();
                return jsonRespObj.ToString();
            }
            RestoreSpData obj = new RestoreSpData();
            // RestoreSpData reads the source data through the connection stored by
            // objectToRestore.
            obj.SetDBConnectionObject(SharePointAPI.objectMap[1]);
            try
            {
                Logger.Info("Going to Check connection status for sharepoint site");
                // TrimEnd with no arguments strips trailing whitespace only; a trailing slash is
                // kept.
                serverUrl = serverUrl.TrimEnd();
                connStatus = obj.TestConnectivityForSp(serverUrl, username, password);
                Logger.Info("Connectivity Status --> "+connStatus);
                if (connStatus)
                {
                    jsonRespObj.Add("valid", 1);
                    // Any other RestoreType, such as folder or file level, leaves both flags at 0.
                    if (input.RestoreType.Length != 0)
                    {
                        if (input.RestoreType.Equals(SITE_LEVEL_RESTORE))
                        {
                            isValidOriginalSite = obj.CheckSelectedSite(input, serverUrl, username, password);
                        }
                        else if (input.RestoreType.Equals(LIBRARY_LEVEL_RESTORE))
                        {
                            isValidOriginalList = obj.CheckSelectedLibrary(input, serverUrl, username, password);
                        }
                    }
                    if (isValidOriginalSite)
                    {
                        jsonRespObj.Add("oriSite", 1);
                    }
                    else
                    {
                        jsonRespObj.Add("oriSite", 0);
                    }
                    if (isValidOriginalList)
                    {
                        jsonRespObj.Add("oriList", 1);
                    }
                    else
                    {
                        jsonRespObj.Add("oriList", 0);
                    }
                }
                else
                {
                    // An unreachable server yields valid 0 with an error code but no isError key.
                    jsonRespObj.Add("valid", 0);
                    jsonRespObj.Add("errorCode", ErrorCode.UNABLE_TO_CONNECT_TO_GIVEN_SITE);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception occured while checking site/library/folder/file --> " + e);
                jsonRespObj.Add("isError", 1);
                jsonRespObj.Add("errorCode", obj.GetErrorCode());
                jsonRespObj.Add("message", e.Message);
            }
            // Reached on both the normal and the exception path, because the catch handles every
            // Exception.
            obj.Dispose();
            Logger.Close();
            return jsonRespObj.ToString();
        }
        #endregion

        #region restoreData

        /// <summary>
        /// Restores the selected input, dispatching on input.RestoreType. The target is a
        /// SharePoint server when spServerData.TargetType is EXPORT_TO_SHAREPOINT_SERVER, and
        /// otherwise a folder under path. Progress is recorded in progressMap under id 0: it is set
        /// to 0 at the start and to 100 only on success.
        /// </summary>
        public static string RestoreData(string attachedDB, String text, SPFile input,string path,string restoreTimestamp, SharepointServerData spServerData)
        {
            Logger.Open();

            JsonObject jsonRespObj = new JsonObject();
            if (!objectMap.ContainsKey(1))
            {
                jsonRespObj.Add("isError", 1);
                jsonRespObj.Add("errorCode", ErrorCode.EMPTY_DATABASE_OBJECT);
                jsonRespObj.Add("message", "Database object is empty / Database is not attached yet");
                Logger.Info("Database object is empty / Database is not attached yet");
                Logger.Close();
                return jsonRespObj.ToString();
            }
            RestoreSpData obj = new RestoreSpData();
            obj.SetDBConnectionObject(SharePointAPI.objectMap[1]);
            try
            {
                Logger.Info("Going to restore sharepoint data.");
                bool isRestoreSuccess = true;
                int progressId = 0;
                // The progress id is fixed at 0, so every restore shares the one entry that
                // GetProgress reads.
                progressMap[progressId] = 0;
                //Target type: sharepoint server or local destination
                if (spServerData.TargetType.Equals(EXPORT_TO_SHAREPOINT_SERVER))
                {
                    //Case Import to sharepoint server
                    spServerData.ServerUrl = spServerData.ServerUrl.TrimEnd();
                    // An empty RestoreType, or a level other than site or library, performs no
                    // restore on this path. isRestoreSuccess then stays true, so the response
                    // reports success.
                    if (input.RestoreType.Length != 0)
                    {
                        if (input.RestoreType.Equals(SITE_LEVEL_RESTORE))
                        {
                            Logger.Info("Going to Restore site to remote sharepoint server.");
                            if (spServerData.TargetSiteType.Equals(ORIGINAL_SITE))
                            {
                                Logger.Info("Restore site to original site.");
                                spServerData.TargetSiteTitle = input.Title;
                                // Restoring to the original site reuses the source title. It
                                // derives the target URL from the server URL, the source FullUrl
                                // and WebID, and an empty final argument.
                                spServerData.TargetSite = obj.GetFullSiteUrl(spServerData.ServerUrl, input.FullUrl, input.WebID, "");
                            }
                            else if (spServerData.TargetSiteType.Equals(NEW_SITE))
                            {
                                Logger.Info("Restore site to existing/new site.");
                                // For a new site, TargetSite arrives holding the site name and is
                                // rewritten into a URL. For example, ServerUrl S with TargetSite
                                // Docs becomes TargetSite S/Docs, and Docs is also used as the
                                // title and name.
                                spServerData.TargetSiteTitle = spServerData.TargetSite;
                                spServerData.TargetSiteName = spServerData.TargetSite;
                                spServerData.TargetSite = spServerData.ServerUrl + "/" + spServerData.TargetSiteName;
                            }
                            Logger.Info("TargetSiteName -->" + spServerData.TargetSiteName);
                            Logger.Info("TargetSite --> " + spServerData.TargetSite);
                            isRestoreSuccess = obj.RestoreSiteToSharepoint(input, spServerData);
                        }
                        else if (input.RestoreType.Equals(LIBRARY_LEVEL_RESTORE))
                        {
                            Logger.Info("Going to Restore library to remote sharepoint server.");
                            // Library restores use the server URL itself as the target site.
                            spServerData.TargetSite = spServerData.ServerUrl;
                            if (spServerData.TargetLibraryType.Equals(ORIGINAL_LIBRARY))
                            {
                                spServerData.TargetLibrary = input.Title;
                            }
                            else if (spServerData.TargetLibraryType.Equals(EXISTING_LIBRARY) || spServerData.TargetLibraryType.Equals(NEW_LIBRARY))
                            {
                                // For existing or new libraries, the source Title is overwritten
                                // with the target name, so the restore call sees the destination
                                // name in input.Title. This changes the caller's SPFile object.
                                input.Title = spServerData.TargetLibrary;
                            }

                            isRestoreSuccess = obj.RestoreListToSharepoint(input, spServerData);
                            if (isRestoreSuccess)
                            {
                                Logger.Info("List / Library created.");
                            }
                        }
                    }
                }
                else //Local destination dest_path can be passed from script
                {
                    string dest_path = string.Empty;

                    for (int i = 0; i < 1; i++)
                    {
                        // Each level is tested by a separate if, but the level values are distinct
                        // strings, so at most one restore runs per call.
                        if (input.RestoreType.Length != 0)
                        {
                            //db level restore
                            if (input.RestoreType.Equals(DB_LEVEL_RESTORE))
                            {
                                string sp_JSON = JsonConvert.SerializeObject(input);

                                Logger.Info("input file " + sp_JSON);

                                // DB level output goes to path/attachedDB_restoreTimestamp. The
                                // result of copyfiletolocal is not checked, so this level does not
                                // set isRestoreSuccess to false.
                                string top = Path.Combine(path, attachedDB + "_" + restoreTimestamp);
                                dest_path = top;

                                obj.copyfiletolocal(attachedDB, input, top, text);
                            }

                            if (input.RestoreType.Equals(SITE_LEVEL_RESTORE))
                            {
                                Logger.Info("Restore Site --> " + text);

                                // The site, library/folder and file levels add text as a further
                                // subfolder. For example, path P, database D, timestamp T and text
                                // Site1 give P/D_T/Site1, using the platform separator.
                                string top1 = Path.Combine(path, attachedDB + "_" + restoreTimestamp, text);
                                isRestoreSuccess = obj.RestoreSiteData(attachedDB, text, input, top1);
                            }

                            // Folder level restores go through the same library routine as
                            // libraries.
                            if (input.RestoreType.Equals(LIBRARY_LEVEL_RESTORE) || input.RestoreType.Equals(FOLDER_LEVEL_RESTORE))
                            {
                                Logger.Info("Restore Library --> " + text);

                                string top2 = Path.Combine(path, attachedDB + "_" + restoreTimestamp, text);
                                isRestoreSuccess = obj.RestoreLibraryData(attachedDB, text, input, top2);
                            }

                            if (input.RestoreType.Equals(FILE_LEVEL_RESTORE))
                            {
                                Logger.Info("Restore file/folder --> " + text);

                                string top3 = Path.Combine(path, attachedDB + "_" + restoreTimestamp, text);
                                isRestoreSuccess = obj.RestoreFileData(attachedDB, text, input, top3);
                            }
                        }
                    }
                }

                if (isRestoreSuccess)
                {
                    progressMap[progressId] = 100;
                    jsonRespObj.Add("isError", 0);
                    // restorePath echoes the path argument, not the subfolder built above.
                    jsonRespObj.Add("restorePath", path.ToString());
                    jsonRespObj.Add("message", "restore Success.");
                }
                else
                {
                    jsonRespObj.Add("isError", 1);
                    jsonRespObj.Add("restorePath", path.ToString());
                    jsonRespObj.Add("errorCode", obj.GetErrorCode());
                    jsonRespObj.Add("message", "restore failed.");
                }
            }
             catch (WebException we)
            {
                // WebException is logged and reported the same way as any other exception, both
                // using obj's error code.
                Logger.Error(we);
                jsonRespObj.Add("isError", 1);
                jsonRespObj.Add("errorCode", obj.GetErrorCode());
                jsonRespObj.Add("message", we.Message);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                jsonRespObj.Add("isError", 1);
                jsonRespObj.Add("errorCode", obj.GetErrorCode());
                jsonRespObj.Add("message", ex.Message);
            }
            obj.Dispose();
            Logger.Close();
            return jsonRespObj.ToString();
        }

        #endregion
        /// <summary>
        /// Returns the value stored for progressId. For an id never written, which is any id other
        /// than 0, or 0 before the first restore, the Dictionary indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public static int GetProgress(int progressId)
        {
            return progressMap[progressId];
        }

        #region declaration
        protected DBConnection dbcon = null;
        /// <summary>
        /// Shared by every caller of the class; RestoreData writes 0 and then 100 under id 0.
        /// </summary>
        public static Dictionary<int, int> progressMap = new Dictionary<int, int>();
        /// <summary>
        /// Holds the single attached connection under the fixed key 1. Every method that reads the
        /// database looks it up here, so only one attached database is available at a time.
        /// </summary>
        private static IDictionary<int, DatabaseUtilCommon.DBConnection> objectMap = new Dictionary<int, DBConnection>();
        #endregion
    }
}
