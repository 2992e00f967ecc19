/*
 * Restores backed-up SharePoint content held in a SQL content database, either to a live server
 * through the REST wrapper or to local folders as files. Server restores go from
 * RestoreSiteToSharepoint or RestoreListToSharepoint into collectionRestoreFromAPI. That method
 * walks the folder tree recursively and hands each file to RestoreFileWithAPI. Local restores go
 * from RestoreSiteData, RestoreLibraryData or RestoreFileData through collectingfunction into
 * copyfiletolocal, which streams bytes or field text out of the database tables. A DBConnection
 * must be supplied through SetDBConnectionObject first, and each top-level server method creates
 * its own REST wrapper and disposes it before returning; failures surface as a false result plus a
 * sticky code read through GetErrorCode, while SharePointAPI.progressMap[0] receives a percentage
 * as work advances.
 */
using DatabaseUtilCommon;
using ErrorHandling_Share;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace WelneTec
{
    /// <summary>
    /// Holds one error code, one database connection and one REST wrapper per instance, so every
    /// call on the same instance reads and replaces the same three fields.
    /// </summary>
    public class RestoreSpData
    {
        /// <summary>
        /// First non-zero error code recorded since construction or Dispose; later codes are
        /// ignored until it is reset.
        /// </summary>
        int m_errorCode;
        /// <summary>
        /// Source of the backup data, set through SetDBConnectionObject and dereferenced without a
        /// null check by the restore and copy methods, so it has to be set before those run.
        /// </summary>
        DBConnection dbConn;
        /// <summary>
        /// REST wrapper for the live server, replaced at the start of each top-level server call
        /// and disposed at its end; collectionRestoreFromAPI and RestoreFileWithAPI use whichever
        /// instance is current at the time.
        /// </summary>
        SharepointRestAPI spRestApi;

        /*********************************
        #       Constructor & SetDBConnectionObject
        **********************************/
        public RestoreSpData()
        {
            // Zero means no error has been recorded yet; SetErrorCode relies on this to accept the
            // first real code.
            m_errorCode = 0;
            dbConn = null;
            spRestApi = null;
        }

        /// <summary>
        /// Must be called before any method that reads backup data; Dispose drops this reference
        /// again, so it has to be set anew after a Dispose.
        /// </summary>
        public void SetDBConnectionObject(DBConnection dbcon)
        {
            dbConn = dbcon;
        }

        /// <summary>
        /// Drops the reference to any previous wrapper without disposing it and creates a new one,
        /// so each top-level call works on its own instance.
        /// </summary>
        private void InitializeSPRestAPIObject()
        {
            if (spRestApi != null)
            {
                spRestApi = null;
            }

            spRestApi = new SharepointRestAPI();
        }

        /*********************************
        #       ErrorCode Methods
        **********************************/
        void SetErrorCode(int errorCode)
        {
            // Only the first failure is kept: after SetErrorCode(0) the code stays 0 and a
            // following SetErrorCode(7) stores 7, but a later SetErrorCode(9) leaves 7. This lets
            // the catch blocks report the database code and then the wrapper code in a fixed order
            // without the second overwriting the first.
            if (m_errorCode == 0)
            {
                m_errorCode = errorCode;
            }
        }

        /// <summary>
        /// Returns the sticky code; only Dispose clears it.
        /// </summary>
        public int GetErrorCode()
        {
            return m_errorCode;
        }

        /*********************************
        #       Sharepoint Methods
        **********************************/

        public bool TestConnectivityForSp(string serverURI, string username, string password)
        {
            bool retVal = false;

            Logger.Info("Test Connectivity for Sharepoint server");

            // Each test gets a fresh wrapper, which is disposed before returning whether the test
            // passed or failed; exceptions thrown by the test itself are not caught here and go to
            // the caller.
            InitializeSPRestAPIObject();

            retVal = spRestApi.TestSharepointServerConnectionStatus(serverURI, username, password);
            // On failure the wrapper's own code is copied into this object before the wrapper is
            // disposed.
            if (retVal == false)
            {
                SetErrorCode(spRestApi.GetErrorCode());
            }

            spRestApi.Dispose();

            return retVal;
        }


        /// <summary>
        /// Builds the site's absolute URL from the server URL plus the backup item's FullUrl or its
        /// WebID lookup, then tests connectivity against it. Exceptions are logged and rethrown,
        /// including the one GetFullSiteUrl raises after setting FAILED_TO_GET_FULL_SITE_URL.
        /// </summary>
        public bool CheckSelectedSite(SPFile inputData, string serverUrl, string username, string password)
        {
            bool flag = false;
            try
            {
                Logger.Info("Going to get full site URL");
                string fullUrl = GetFullSiteUrl(serverUrl, inputData.FullUrl, inputData.WebID);

                // server url is the full url
                Logger.Info("Going to Check connection status for sharepoint site");
                flag = TestConnectivityForSp(fullUrl, username, password);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while checking site information");
                throw ex;
            }
            return flag;
        }

        /// <summary>
        /// Returns true only when the wrapper reports a non-empty list id for the item on
        /// serverUrl. A WebException is logged with its HTTP status and response body, and other
        /// exceptions are logged too. Both are swallowed, no error code is set, and the result
        /// stays false.
        /// </summary>
        public bool CheckSelectedLibrary(SPFile inputData, string serverUrl, string username, string password)
        {
            bool flag = false;
            try
            {
                Logger.Info("ServerURL --> " + serverUrl);
                Logger.Info("LibraryName --> " + inputData.Title);

                InitializeSPRestAPIObject();

                string listId = "";
                // Only the target site and the credentials are filled in; the library itself
                // reaches CheckIfListExist through inputData.
                SharepointServerData data = new SharepointServerData();
                data.TargetSite = serverUrl;
                data.Username = username;
                data.Password = password;
                listId = spRestApi.CheckIfListExist(inputData, data);
                if (listId.Length != 0)
                {
                    flag = true;
                }
            }catch(WebException e)
            {
                Logger.Error(e);
                using (WebResponse response = e.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Logger.Error("Error code: {0}" + httpResponse.StatusCode);

                    using (Stream data = response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        Logger.Error(text);
                    }
                }
            }catch(Exception ex)
            {
                Logger.Error(ex);
            }

            // Reached on success and after either caught failure, so the wrapper created above is
            // disposed on those paths.
            spRestApi.Dispose();

            return flag;
        }

        public string GetFullSiteUrl(string serverUrl, string fullUrl,string webID,string subsiteName = "")
        {
            try
            {
                string retVal = "";
                string serverName = "", server_Protocol = "";
                serverUrl = serverUrl.Replace("\\\\", "//"); serverUrl = serverUrl.Replace("\\", "/");
                if (serverUrl.IndexOf("//") >= 0)
                {
                    string serverUrlSPlit = serverUrl.Replace("//", "/");
                    string[] serverSplit = serverUrlSPlit.Split('/');
                    server_Protocol = serverSplit[0] + "//"; serverName = serverSplit[1];
                }
                else
                {
                    string[] serverSplit = serverUrl.Split('/');
                    serverName = serverSplit[0];
                }

                // A non-empty fullUrl wins, and only when it is empty is the site's FullUrl looked
                // up by webID, which needs dbConn to be set. If both are empty, retVal stays
                // empty.
                if (fullUrl.Length > 0)
                {
                    retVal = server_Protocol + serverName + "/" + fullUrl;
                }
                else
                {
                    if (webID.Length > 0)
                    {
                        SiteDetails sDetails = dbConn.GetSiteDetails(webID);
                        retVal = server_Protocol + serverName + "/" + sDetails.FullUrl;
                    }
                }

                if (subsiteName.Length > 0)
                {
                    retVal = retVal + "/";
                    retVal = retVal + subsiteName;
                }

                return retVal;
            }
            catch (Exception ex)
            {
                // Any failure, such as a null argument or a failed site lookup, records
                // FAILED_TO_GET_FULL_SITE_URL before rethrowing.
                Logger.Error("Exception occured while getting full site url path");
                SetErrorCode(ErrorCode.FAILED_TO_GET_FULL_SITE_URL);
                throw ex;
            }
        }

        // get the last index sitename form fullUrl
        string GetTargetSiteNameFromUrl(string fullUrl)
        {
            // Text after the last slash, so sites/team gives team; with no slash LastIndexOf
            // returns -1, and the whole string is returned.
            return fullUrl.Substring(fullUrl.LastIndexOf('/') + 1);
        }

        // get the target site url with lastindex location of created site url
        string GetNewlyCreatedSiteUrlFromServerUrl(string serverUrl, string fullUrl)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(serverUrl);
            sb.Append("/");
            sb.Append(GetTargetSiteNameFromUrl(fullUrl));
            return sb.ToString();
        }

        // get site string from server url - machien name\site name 
        public string TrimMachineNameFromFullUrl(string serverUrl)
        {
            string retVal = "";
            try
            {
                string siteName = "";
                // Same normalisation as GetFullSiteUrl, but here only the host name is kept: the
                // second split element, or the first when there is no //.
                serverUrl = serverUrl.Replace("\\\\", "//"); serverUrl = serverUrl.Replace("\\", "/");
                if (serverUrl.IndexOf("//") >= 0)
                {
                    string serverUrlSPlit = serverUrl.Replace("//", "/");
                    string[] serverSplit = serverUrlSPlit.Split('/');
                    siteName = serverSplit[1];
                }
                else
                {
                    string[] serverSplit = serverUrl.Split('/');
                    siteName = serverSplit[0];
                }

                int machineValueindex = serverUrl.IndexOf(siteName);
                retVal = serverUrl.Substring(machineValueindex + siteName.Length + 1, serverUrl.Length - (machineValueindex + siteName.Length + 1));
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while trimming machine name from full site url path");
                throw ex;
            }
            return retVal;
        }

        /// <summary>
        /// Restores every list of a backed-up site to the live server. The site is found or created
        /// through the wrapper. For each list, the library is resolved, its root folder is
        /// recreated at a remapped server-relative URL, and collectionRestoreFromAPI rebuilds the
        /// tree beneath it. spData is changed along the way (TargetSiteName, TargetSite,
        /// TargetSiteType, TargetLibrary), so the caller sees the final values.
        /// </summary>
        public bool RestoreSiteToSharepoint(SPFile inputData, SharepointServerData spData)
        {
            Logger.Info("RestoreSite to sharepoint server");
            bool flag = false;

            InitializeSPRestAPIObject();

            try
            {

                // Details of the backed-up site; its FullUrl supplies the target name below and is
                // the prefix later swapped for the target's path.
                SiteDetails DBsData = dbConn.GetSiteDetails(inputData.WebID);

                // For an original-site restore, the target name is the last segment of the
                // backed-up FullUrl, so sites/team gives team; a FullUrl without any slash falls
                // back to the site title.
                if (spData.TargetSiteType == SharePointAPI.ORIGINAL_SITE)
                {
                    if (DBsData.FullUrl.LastIndexOf("/") >= 0)
                    {
                        spData.TargetSiteName = GetTargetSiteNameFromUrl(DBsData.FullUrl);
                        Logger.Info("Changed TargetSiteName -->" + spData.TargetSiteName);
                    }
                    else
                    {
                        spData.TargetSiteName = DBsData.Title;
                    }
                }

                string siteId;
                bool siteExists;
                // The wrapper reports through siteExists whether the site was already present, and
                // that flag decides the branch below.
                siteId = spRestApi.GetSiteRestAPI(DBsData, spData, out siteExists);

                // When the original site is missing, the target becomes ServerUrl plus the site's
                // last segment and the type switches to NEW_SITE, so every later call treats it as
                // a newly created site.
                if (!siteExists && spData.TargetSiteType == SharePointAPI.ORIGINAL_SITE)
                {
                    spData.TargetSite = GetNewlyCreatedSiteUrlFromServerUrl(spData.ServerUrl, DBsData.FullUrl);
                    Logger.Info("Changed TargetSite URL -->" + spData.TargetSite);
                    spData.TargetSiteType = SharePointAPI.NEW_SITE;
                }

                Dictionary<int, SPFile> webLists = dbConn.GetAllLists(inputData.WebID);

                Logger.Info("Total Lists count --> " + webLists.Count.ToString());


                // Each list writes its title into the shared spData.TargetLibrary before
                // GetListRestAPI, so the wrapper sees the current list. A list that yields an
                // empty id is skipped but still counts towards progress.
                foreach (var itemDoc in webLists)
                {
                    spData.TargetLibrary = itemDoc.Value.Title;
                    string listId = spRestApi.GetListRestAPI(itemDoc.Value, spData);
                    if (listId.Length > 0)
                    {
                        // The list's own WebID, ListID, base type, server template and data type
                        // select its documents.
                        Dictionary<int, SPFile> documents = dbConn.GetAllDocs(itemDoc.Value.WebID, itemDoc.Value.ListID, itemDoc.Value.BaseType, itemDoc.Value.ServerTemplate, itemDoc.Value.DataTypeName);

                        // Looked up with the same WebID as DBsData, once per list; its FullUrl is
                        // the backed-up prefix replaced below.
                        SiteDetails actualSiteDetails = dbConn.GetSiteDetails(inputData.WebID);

                        foreach (var itemDoc1 in documents)
                        {
                            // Only the list's root folder document starts the walk; its
                            // descendants are reached through collectionRestoreFromAPI, not
                            // through this loop.
                            if (itemDoc1.Value.DocID.Equals(itemDoc.Value.RootFolder))
                            {
                                // Builds /DirectoryName/Title, or /Title when the directory is
                                // empty: DirectoryName sites/old with Title Shared Documents gives
                                // /sites/old/Shared Documents.
                                string serverRelativeUrl = "/";
                                if (itemDoc1.Value.DirectoryName.Length > 0)
                                {
                                    serverRelativeUrl += itemDoc1.Value.DirectoryName;
                                    serverRelativeUrl += "/";
                                }
                                serverRelativeUrl += itemDoc1.Value.Title;

                                // split from fullurl
                                string libStr = "";
                                if ((spData.TargetSiteType == SharePointAPI.NEW_SITE) || (spData.TargetSiteType == SharePointAPI.ORIGINAL_SITE))
                                {
                                    libStr = TrimMachineNameFromFullUrl(spData.TargetSite);
                                    Logger.Info("FullUrl : " + actualSiteDetails.FullUrl);
                                    Logger.Info("Site String : " + libStr);
                                    Logger.Info("ServerRelativeUrl Initial :: " + serverRelativeUrl);
                                    if (actualSiteDetails.FullUrl.Length > 0)
                                        serverRelativeUrl = serverRelativeUrl.Replace(actualSiteDetails.FullUrl, libStr);
                                }
                                Logger.Info("ServerRelativeUrl final --> " + serverRelativeUrl);
                                // The root folder is ensured on the server before any of its
                                // contents are sent.
                                string folderId = spRestApi.GetFolderRestAPI(itemDoc1.Value, spData, serverRelativeUrl);
                                Logger.Info("LIVE FOLDER ID -> " + folderId);

                                // call recursive function from backup site url
                                // in the sense arrange the folder , subfolder, and files   

                                collectionRestoreFromAPI(itemDoc1.Value, spData, serverRelativeUrl, actualSiteDetails.FullUrl, libStr);

                            }
                        }
                    }
                    // Progress is (key + 1) * 100 / list count with integer division, so with 4
                    // lists key 1 gives 50. An empty dictionary never enters the loop, so the
                    // division never has a zero count.
                    SharePointAPI.progressMap[0] = (itemDoc.Key + 1) * 100 / webLists.Count;
                }

                // Reached only if every list finished without an exception; the first failure
                // skips the remaining lists.
                flag = true;
                Logger.Info("Site restored to server successfully");
            }
            catch (WebException e)
            {
                Logger.Error("Web exception occured while restoring site to sharepoint server --> " + e);
                // Web failures take the wrapper's code. Other failures offer the database code
                // first and then the wrapper's, and SetErrorCode keeps whichever non-zero code
                // comes first.
                SetErrorCode(spRestApi.GetErrorCode());
            }
            catch (Exception e)
            {
                Logger.Error("Exception occured while restoring site to sharepoint server --> " + e);
                SetErrorCode(dbConn.GetErrorCode());
                SetErrorCode(spRestApi.GetErrorCode());
            }


            // The two catch blocks cover every exception, so this Dispose runs on every path out
            // of the try.
            spRestApi.Dispose();

            return flag;
        }

        /// <summary>
        /// Restores one list or library to the live server. Its documents are loaded and the root
        /// folder is located. The backed-up library path is then remapped to the target library
        /// before the root folder is ensured and collectionRestoreFromAPI rebuilds the tree.
        /// </summary>
        public bool RestoreListToSharepoint(SPFile inputData, SharepointServerData spData)
        {
            Logger.Open();
            bool flag = false;

            try
            {
                Logger.Info("Inside RestoreListToSharepoint --------");
                Logger.Info("Server URL --> " + spData.ServerUrl);
                Logger.Info("TargetLibrary --> " + spData.TargetLibrary);
                InitializeSPRestAPIObject();

                string listId = "";
                listId = spRestApi.GetListRestAPI(inputData, spData);
                Logger.Info(" LIVE LIST ID -> " + listId);
                // An empty list id skips the whole restore, yet the method still returns true.
                if (listId.Length > 0)
                {
                    Dictionary<int, SPFile> documents = dbConn.GetAllDocs(inputData.WebID, inputData.ListID, inputData.BaseType, inputData.ServerTemplate, inputData.DataTypeName);

                    SiteDetails actualSiteDetails = dbConn.GetSiteDetails(inputData.WebID);
                    // First throws InvalidOperationException when no document matches the root
                    // folder id, and the general catch below turns that into a false result.
                    SPFile rootFolder = documents.Values.First(d => d.DocID == inputData.RootFolder);
                    // Backed-up library path with no leading slash: sites/old plus / plus Docs
                    // gives sites/old/Docs. It is the prefix replaced in every folder and file URL
                    // below this library.
                    string dbLibraryUrl = rootFolder.DirectoryName + "/" + rootFolder.Title;

                    // iterate over the docs in subfolders
                    // calling recursive function:: recursive folder creation and file creation using restore API
                    foreach (var item in documents)
                    {
                        Logger.Info("Inside AllDocs");
                        Logger.Info("DirectoryName : " + item.Value.DirectoryName);
                        // Only the root folder document starts the walk; everything under it is
                        // handled recursively.
                        if (item.Value.DocID.Equals(inputData.RootFolder))
                        {

                            string serverRelativeUrl = "/";
                            if (item.Value.DirectoryName.Length > 0)
                            {
                                serverRelativeUrl += item.Value.DirectoryName;
                                serverRelativeUrl += "/";
                            }
                            serverRelativeUrl += item.Value.Title;

                            // split from fullurl
                            string libStr = "";
                            if (spData.TargetLibraryType.Equals(SharePointAPI.NEW_LIBRARY) || spData.TargetLibraryType.Equals(SharePointAPI.EXISTING_LIBRARY) || spData.TargetLibraryType.Equals(SharePointAPI.ORIGINAL_LIBRARY))
                            {
                                libStr = TrimMachineNameFromFullUrl(spData.ServerUrl) + "/" + (spData.TargetLibraryType.Equals(SharePointAPI.ORIGINAL_LIBRARY) ? rootFolder.Title : spData.TargetLibrary);
                                Logger.Info("FullUrl : " + actualSiteDetails.FullUrl);
                                Logger.Info("Site String : " + libStr);
                                Logger.Info("ServerRelativeUrl Initial :: " + serverRelativeUrl);
                                serverRelativeUrl = serverRelativeUrl.Replace(dbLibraryUrl, libStr);
                            }
                            Logger.Info("ServerRelativeUrl final --> " + serverRelativeUrl);
                            string folderId = spRestApi.GetFolderRestAPI(item.Value, spData, serverRelativeUrl);
                            Logger.Info("LIVE FOLDER ID -> " + folderId);

                            // call recursive function from backup site url
                            // in the sense arrange the folder , subfolder, and files
                            collectionRestoreFromAPI(item.Value, spData, serverRelativeUrl, dbLibraryUrl, libStr);



                        }
                    }
                }

                // Also true when the list id was empty and nothing was restored.
                flag = true;
                Logger.Info("Library restored to server successfully");
            }
            catch (WebException e)
            {
                Logger.Error("Web exception occured while restoring site to sharepoint server --> ");
                Logger.Error(e);
                // Only the wrapper's code is recorded for web failures.
                SetErrorCode(spRestApi.GetErrorCode());
            }
            catch (Exception e)
            {
                Logger.Error("Exception occured while restoring site to sharepoint server --> " + e);
                // Database code first, then the wrapper's; only the first non-zero one is kept.
                SetErrorCode(dbConn.GetErrorCode());
                SetErrorCode(spRestApi.GetErrorCode());
            }


            // Runs after every outcome, because the two catches between them swallow all
            // exceptions.
            spRestApi.Dispose();
            return flag;
        }

        /// <summary>
        /// Recursively restores the children of one backed-up folder. Folders are created on the
        /// server and descended into at once, depth first, and files are sent to their parent
        /// folder. Every path has dbFullUrl replaced by newSiteUrl, so the caller's remapping
        /// applies at every depth. It uses the current spRestApi, so it must run inside a call that
        /// created one, and every exception goes on to that caller.
        /// </summary>
        public void collectionRestoreFromAPI(SPFile listData, SharepointServerData spData, string inputFullUrl, string dbFullUrl, string newSiteUrl)
        {
            Logger.Info("Inside collectionRestoreFromAPI API ::: restore data");
            try
            {
                // Children are selected by the parent's list id and document id, with the parent's
                // base type and data type.
                Dictionary<int, SPFile> dbChildData = dbConn.GetSubDocumentsList(listData.ListID, listData.DocID, listData.BaseType, listData.DataTypeName);
                foreach (var item in dbChildData)
                {
                    if (item.Value.RestoreType.Equals(SharePointAPI.FOLDER_RESTORE_TYPE))
                    {
                        // Folder URL is /DirectoryName/Title. DirectoryName sites/old/Docs and
                        // Title Reports give /sites/old/Docs/Reports. With dbFullUrl
                        // sites/old/Docs and newSiteUrl sites/new/Archive, that becomes
                        // /sites/new/Archive/Reports.
                        string serverRelativeUrl = "/" + item.Value.DirectoryName + "/" + item.Value.Title;

                        // An empty prefix is not used for replacement, because String.Replace
                        // throws ArgumentException on an empty search string.
                        if (dbFullUrl.Length > 0)
                        {
                            serverRelativeUrl = serverRelativeUrl.Replace(dbFullUrl, newSiteUrl);
                        }

                        Logger.Info("ServerRelativeUrl :: ------>>> " + serverRelativeUrl);
                        // The folder is ensured before the recursive call, so its children already
                        // have a parent on the server.
                        string folderId = spRestApi.GetFolderRestAPI(item.Value, spData, serverRelativeUrl);



                        // recursive call to get files and subfolders whose folder are created
                        collectionRestoreFromAPI(item.Value, spData, inputFullUrl, dbFullUrl, newSiteUrl);
                    }
                    else if (item.Value.RestoreType.Equals(SharePointAPI.FILE_RESTORE_TYPE))
                    {

                        // Files receive only their parent directory path, such as
                        // /sites/new/Archive/Reports; the item itself is passed along separately.
                        string documentlibrary = "/" + item.Value.DirectoryName;

                        if (dbFullUrl.Length > 0)
                        {
                            documentlibrary = documentlibrary.Replace(dbFullUrl, newSiteUrl);
                        }

                        // Restore the file
                        RestoreFileWithAPI(item.Value, spData, documentlibrary);
                    }
                }
            }
            catch (WebException e)
            {
                // Both handlers rethrow, so failures reach the restore method that began the walk.
                throw e;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Uploads one file through the current wrapper, and a null item is silently skipped. On an
        /// HTTP 423 (Locked) response the upload is retried once with needToCheckOut set. A second
        /// 423, any other status, or a WebException without a response is rethrown to the caller.
        /// </summary>
        public void RestoreFileWithAPI(SPFile item, SharepointServerData spData, string documentlibrary, bool needToCheckOut = false)
        {
            Logger.Info("Inside RestoreFileWithAPI function :: restore api");
            if (item == null)
            {
            }
            else
            {
                try
                {
                    string fileId = spRestApi.CreateFileWithRestAPI(dbConn, item, spData, documentlibrary, needToCheckOut);
                }
                catch (WebException e)
                {
                    // Without a response there is no status to inspect, so the exception goes
                    // straight up.
                    if (e.Response == null)
                    {
                        throw e;
                    }
                    // The response is disposed when this block ends, after its status and body
                    // have been logged and the retry decision made.
                    using (WebResponse response = e.Response)
                    {
                        HttpWebResponse httpResponse = (HttpWebResponse)response;
                        Logger.Error("Error code -->  " + httpResponse.StatusCode);

                        using (Stream data = response.GetResponseStream())
                        using (var reader = new StreamReader(data))
                        {
                            string text = reader.ReadToEnd();
                            Logger.Error(text);
                        }
                        // The flag limits the retry to one level: the retried call passes true, so
                        // a second 423 falls to the else branch and is rethrown.
                        if ((int)httpResponse.StatusCode == 423 && !needToCheckOut)
                        {
                            // need to check out file, once
                            Logger.Error("LOCKED FILE :: GOING TO UNLOCK");
                            RestoreFileWithAPI(item, spData, documentlibrary, true);
                        }
                        else
                        {
                            throw e;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Other failures are rethrown to collectionRestoreFromAPI and on to the
                    // top-level restore.
                    throw e;
                }
            }
        }

        /// <summary>
        /// Restores a whole site to local folders. For each list, its root folder document is
        /// found, and collectingfunction writes that folder's contents under gPath plus the root's
        /// title. Failures are caught here, the database error code is recorded, and false is
        /// returned. attachedDB and expandText are only passed along.
        /// </summary>
        public bool RestoreSiteData(string attachedDB, string expandText, SPFile inputData, string gPath)
        {
            bool retVal = false;

            Logger.Info("Going to restore site data");

            try
            {
                // Lists come from the backup only; no server is contacted on this path.
                Dictionary<int, SPFile> webLists = dbConn.GetAllLists(inputData.WebID);
                foreach (var itemDoc in webLists)
                {

                    Dictionary<int, SPFile> documents = dbConn.GetAllDocs(itemDoc.Value.WebID, itemDoc.Value.ListID, itemDoc.Value.BaseType, itemDoc.Value.ServerTemplate, itemDoc.Value.DataTypeName);
                    foreach (var itemDoc1 in documents)
                    {
                        Logger.Info("--------------------------------------------------------------------------------");
                        Logger.Info("Document LeafName :: ->>> " + itemDoc1.Value.Title);

                        // Only each list's root folder document starts the walk, and
                        // CombineWithinFolder throws if its title would resolve outside gPath.
                        if (itemDoc1.Value.DocID.Equals(itemDoc.Value.RootFolder))
                        {
                            collectingfunction(attachedDB, itemDoc1.Value.ListID, itemDoc1.Value.DocID, CombineWithinFolder(gPath, itemDoc1.Value.Title), itemDoc1.Value.BaseType, expandText, itemDoc1.Value.DataTypeName);
                        }
                    }
                    // Same progress formula as the server restore: (key + 1) * 100 / list count.
                    SharePointAPI.progressMap[0] = (itemDoc.Key + 1) * 100 / webLists.Count;
                }

                retVal = true;
                Logger.Info("Site Restored Successfully.");
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while restoring site --> " + ex.Message);
                SetErrorCode(dbConn.GetErrorCode());
            }

            return retVal;
        }

        /// <summary>
        /// Restores one library or folder locally. Only documents whose parent is the input's root
        /// folder are handled here: files are written straight into gPath, and folders are expanded
        /// recursively into gPath plus their title.
        /// </summary>
        public bool RestoreLibraryData(string attachedDB, string expandText, SPFile inputData, string gPath)
        {
            bool retVal = false;

            try
            {
                Dictionary<int, SPFile> documents = dbConn.GetAllDocs(inputData.WebID, inputData.ListID, inputData.BaseType, inputData.ServerTemplate, inputData.DataTypeName);
                foreach (var itemDoc in documents)
                {
                    if (itemDoc.Value.ParentId.Equals(inputData.RootFolder))
                    {

                        Logger.Info("--------------------------------------------------------------------------------");
                        Logger.Info("Document LeafName :: ->>> " + itemDoc.Value.Title);

                        if (itemDoc.Value.RestoreType.Equals(SharePointAPI.FILE_RESTORE_TYPE))
                        {
                            Logger.Info("Inside sharepoint API ::: restore data");
                            // Direct child files land in gPath itself, not in a subfolder.
                            copyfiletolocal(attachedDB, itemDoc.Value, gPath, expandText);
                        }
                        else if (itemDoc.Value.RestoreType.Equals(SharePointAPI.FOLDER_RESTORE_TYPE))
                        {
                            collectingfunction(attachedDB, itemDoc.Value.ListID, itemDoc.Value.DocID, CombineWithinFolder(gPath, itemDoc.Value.Title), itemDoc.Value.BaseType, expandText, itemDoc.Value.DataTypeName);
                        }
                    }
                    // Progress counts every document returned, not only the direct children
                    // handled above, so with 10 documents key 4 gives (4 + 1) * 100 / 10 = 50.
                    SharePointAPI.progressMap[0] = (itemDoc.Key + 1) * 100 / documents.Count;
                }

                Logger.Info(" LIBRARY / FOLDER RESTORED ");
                retVal = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while restoring library/folder --> " + ex.Message);
                // Any exception from the walk ends here, and only the database error code is
                // recorded.
                SetErrorCode(dbConn.GetErrorCode());
            }

            return retVal;
        }

        /// <summary>
        /// Restores a single document located by DocID. Entries that are not of the file restore
        /// type are ignored, and files go directly into gPath.
        /// </summary>
        public bool RestoreFileData(string attachedDB, string expandText, SPFile inputData, string gPath)
        {
            bool retVal = false;

            try
            {
                // Although one document is requested, the result is a dictionary, and every file
                // entry in it is written.
                Dictionary<int, SPFile> documents = dbConn.GetDoc(inputData.DocID, inputData.BaseType, inputData.ServerTemplate, inputData.DataTypeName);

                Logger.Info(" FILE COUNT --> " + documents.Count().ToString());

                foreach (var itemDoc in documents)
                {

                    Logger.Info("--------------------------------------------------------------------------------");
                    Logger.Info("Document LeafName :: ->>> " + itemDoc.Value.Title);

                    if (itemDoc.Value.RestoreType.Equals(SharePointAPI.FILE_RESTORE_TYPE))
                    {
                        Logger.Info("Inside sharepoint API ::: restore data");
                        copyfiletolocal(attachedDB, itemDoc.Value, gPath, expandText);
                    }
                }

                Logger.Info(" File RESTORED ");
                retVal = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while restoring file --> " + ex.Message);
                SetErrorCode(dbConn.GetErrorCode());
            }

            return retVal;
        }

        /// <summary>
        /// Recursive local walk under one folder: folders map to subdirectories of globalpath, and
        /// files are written into globalpath itself. The parameter named Title carries the callers'
        /// expand text down unchanged. TypeName also stays the same at every depth, while the list
        /// id, document id and base type come from each child.
        /// </summary>
        public void collectingfunction(string attachedDB, string listid, string documentid, string globalpath, string BaseTypes, string Title, string TypeName)
        {
            Logger.Info("Inside sharepoint API ::: restore data");
            try
            {
                Dictionary<int, SPFile> Files = dbConn.GetSubDocumentsList(listid, documentid, BaseTypes, TypeName);

                string path = globalpath;
                foreach (var item in Files)
                {
                    if (item.Value.RestoreType.Equals(SharePointAPI.FOLDER_RESTORE_TYPE))
                    {
                        // path is reassigned for every item, so a folder's subdirectory never
                        // carries over to the next sibling file.
                        path = CombineWithinFolder(globalpath, item.Value.Title);
                        collectingfunction(attachedDB, item.Value.ListID, item.Value.DocID, path, item.Value.BaseType, Title, TypeName);
                    }
                    else if (item.Value.RestoreType.Equals(SharePointAPI.FILE_RESTORE_TYPE))
                    {
                        // Files always go to globalpath, the folder this call was given.
                        path = globalpath;
                        copyfiletolocal(attachedDB, item.Value, path, Title);
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while doing restore --> " + ex.Message);
                // Rethrown so the top-level method's catch records the error and returns false.
                throw ex;
            }
        }

        /// <summary>
        /// Writes one backed-up item to disk under path. Document-library items, with BaseType 1,
        /// become their binary content, read either from AllDocStreams in 1 MiB chunks or through
        /// ShreddedCobaltStream, depending on ContentDBCheck. Other items become a text file of
        /// Field:value lines, built from the list's field schema in AllLists and the item's row in
        /// AllUserData. Any attachments go to an Attachments subfolder. A null item does nothing;
        /// failures record the database code and are rethrown.
        /// </summary>
        public void copyfiletolocal(string attachedDB, SPFile item, string path, string title)
        {
            Logger.Info("Going to restore sp data");
            List<string> lFields = new List<string>();
            List<string> lColumns = new List<string>();
            List<string> lValues = new List<string>();
            string tp_fields = string.Empty;
            bool contentDbCheck = false;
            // Maps a field's display name to the item's non-empty value; filled only for list
            // items.
            Dictionary<string, string> allUserdatavales = new Dictionary<string, string>();
            if (item == null)
            {
            }
            else
            {
                try
                {
                    // Chooses the storage layout: true reads whole content from AllDocStreams,
                    // false goes through DocsToStreams and ShreddedCobaltStream. The same flag
                    // later picks the attachment table.
                    contentDbCheck = dbConn.ContentDBCheck();
                    SPFile Doc = item;
                    // One connection is opened on demand before each command and reused for every
                    // query in this method.
                    SqlConnection sqlconn = dbConn.ConnectSQLString("");

                    // An item without a DocID produces no output.
                    if (Doc.DocID != null)
                    {
                        // path is used as a folder here; Directory.CreateDirectory also succeeds
                        // when the folder already exists.
                        if (!File.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        if (Doc.BaseType.Equals("1"))
                        {
                            SqlCommand sqlcomm = null; SqlCommand sqlcomm_1 = null;
                            if (contentDbCheck)
                            {
                                Logger.Info("Going to restore under 2013 Sharepoint db data");
                                // SequentialAccess streams the large content column instead of
                                // buffering the whole row, which is why it is read only through
                                // GetBytes on column 0.
                                sqlcomm = new SqlCommand("select ads.content,ads.Id from AllDocStreams ads where ads.Id = @docId", sqlconn);
                                sqlcomm.Parameters.AddWithValue("@docId", Doc.DocID);
                                // A CommandTimeout of 0 removes the time limit, so large content
                                // is not cut off by a timeout.
                                sqlcomm.CommandTimeout = 0;
                                if (sqlconn.State == ConnectionState.Closed)
                                {
                                    sqlconn.Open();
                                }
                                SqlDataReader reader = sqlcomm.ExecuteReader(CommandBehavior.SequentialAccess);
                                if (reader != null)
                                {
                                    while (reader.Read())
                                    {
                                        // FileMode.Create truncates an existing file of the same
                                        // name, so a rerun overwrites earlier output.
                                        FileStream fs = new FileStream(CombineWithinFolder(path, Doc.Title), FileMode.Create, FileAccess.Write);
                                        BinaryWriter bw = new BinaryWriter(fs);
                                        int chunk = 1048576;
                                        long index = 0;
                                        long count = 0;
                                        byte[] bChunk = new byte[chunk];
                                        // Copies in 1 MiB chunks until a read returns less than a
                                        // full chunk. For 2.5 MiB of content, the reads return
                                        // 1048576, 1048576 and 524288 bytes. When the size is an
                                        // exact multiple of the chunk, one extra read returns 0
                                        // and writes nothing.
                                        do
                                        {
                                            Array.Clear(bChunk, 0, chunk);
                                            count = reader.GetBytes(0, index, bChunk, 0, chunk);
                                            index += count;
                                            bw.Write(bChunk, 0, (int)count);
                                            bw.Flush();

                                        } while (count == chunk);

                                        bw.Close();
                                        fs.Close();
                                    }
                                    reader.Close();
                                }
                            }
                            else
                            {
                                Logger.Info("Going to restore Sharepoint 2013/2016/2019 db data");
                                if (sqlconn.State == ConnectionState.Closed)
                                {
                                    sqlconn.Open();
                                }
                                // Looks up the history version of the stream row that matches the
                                // document's NextBSN; the same docId parameter fills both places.
                                sqlcomm_1 = new SqlCommand("select Histversion,Level,Partition from DocsToStreams where BSN In(select NextBSN from AllDocs where Id=@docId) and DocId=@docId", sqlconn);
                                sqlcomm_1.Parameters.AddWithValue("@docId", Doc.DocID);
                                SqlDataReader reader = sqlcomm_1.ExecuteReader(CommandBehavior.SequentialAccess);
                                // With several rows, the last HistVersion read wins. With none,
                                // item keeps whatever HistVersion it already had. Doc and item are
                                // the same object, so ShreddedCobaltStream sees this value.
                                if (reader.HasRows)
                                {
                                    while (reader.Read())
                                    {
                                        item.HistVersion = (int)reader["Histversion"];
                                    }
                                }
                                else
                                {
                                    Logger.Info("No rows found while reading hist version column. ");
                                }
                                reader.Close();

                                // Set after the command has already run, so it serves only as the
                                // timeout value handed to ShreddedCobaltStream, where 0 means no
                                // limit.
                                sqlcomm_1.CommandTimeout = 0;
                                if (sqlconn.State == ConnectionState.Closed)
                                {
                                    sqlconn.Open();
                                }

                                Logger.Info("Going to restore file");
                                // The returned path is discarded, but the call still throws
                                // IOException if the title resolves outside path, so nothing is
                                // written for such a name.
                                CombineWithinFolder(path, Doc.Title);
                                ShreddedCobaltStream SCS = new ShreddedCobaltStream();
                                // Receives the open connection, the timeout, the document and the
                                // target folder and title; the file contents are assembled inside
                                // ShreddedCobaltStream.
                                SCS.Open(sqlconn, sqlcomm_1.CommandTimeout, Doc, path, Doc.Title);

                                Logger.Info("Restore completed successfully for this file --> " + Doc.Title);
                            }
                        }
                        else
                        {
                            // Restoring list data
                            Dictionary<string, string> listdocAttachments = new Dictionary<string, string>();

                            // The part of the item title before the first underscore is used to
                            // look up attachments, so 7_x gives 7. With no underscore, or one at
                            // position 0, Result stays empty.
                            string Str = Doc.Title;
                            string Result = string.Empty;
                            int firstIndex = Str.IndexOf("_");
                            if (firstIndex > 0)
                            {
                                Result = Str.Substring(0, firstIndex);
                            }

                            // The returned pairs map an attachment id, used as the @id parameter
                            // below, to the file name it is written under.
                            listdocAttachments = dbConn.GetAttachmentsId(Result, Doc.ListID);

                            // Created without a connection, which is attached once sqlconn is
                            // open.
                            SqlCommand sqlcomm = new SqlCommand("select tp_Fields from dbo.AllLists where tp_ID=@listId");
                            sqlcomm.Parameters.AddWithValue("@listId", Doc.ListID);
                            sqlcomm.CommandTimeout = 0;
                            if (sqlconn.State == ConnectionState.Closed)
                            {
                                sqlconn.Open();
                            }
                            sqlcomm.Connection = sqlconn;

                            // The schema column is read as XML for ntext and as compressed bytes
                            // for varbinary. Any other DataTypeName collects no fields and
                            // produces an empty text file.
                            if (Doc.DataTypeName.Equals("ntext"))
                            {
                                Logger.Info("inside ntext");
                                // ExecuteXmlReader parses the single tp_Fields value as XML.
                                XmlReader xm = sqlcomm.ExecuteXmlReader();
                                if (xm != null)
                                {
                                    while (xm.Read())
                                    {
                                        if (xm.IsStartElement())
                                        {
                                            // Both element kinds feed the same parallel lists:
                                            // FieldRef contributes Name and ColName, while Field
                                            // contributes DisplayName and ColName. Each pair is
                                            // added together or not at all, keeping lFields[i] and
                                            // lColumns[i] aligned.
                                            if (xm.Name.ToString().Equals("FieldRef") || xm.Name.ToString().Equals("Field"))
                                            {
                                                switch (xm.Name.ToString())
                                                {
                                                    case "FieldRef":
                                                        string name = xm["Name"];
                                                        string Column = xm["ColName"];

                                                        if (name != null && Column != null)
                                                        {
                                                            lFields.Add(name); lColumns.Add(Column);
                                                        }
                                                        break;
                                                    case "Field":
                                                        if (xm["DisplayName"] != null && xm["ColName"] != null)
                                                        {
                                                            string DisplayName = xm["DisplayName"].ToString();
                                                            string ColName = xm["ColName"].ToString();

                                                            if (DisplayName != null && ColName != null)
                                                            {
                                                                lFields.Add(DisplayName);
                                                                lColumns.Add(ColName);
                                                            }
                                                        };
                                                        break;
                                                }

                                            }
                                        }
                                    }
                                    xm.Close();

                                }
                            }
                            else if (Doc.DataTypeName.Equals("varbinary"))
                            {
                                Logger.Info("inside vrbinary");
                                // SequentialAccess lets the compressed column be consumed through
                                // the stream from GetSqlBytes.
                                SqlDataReader sqldr = sqlcomm.ExecuteReader(CommandBehavior.SequentialAccess);
                                if (sqldr != null)
                                {
                                    while (sqldr.Read())
                                    {
                                        SqlBytes tp_doc = sqldr.GetSqlBytes(sqldr.GetOrdinal("tp_Fields"));
                                        Stream stream1 = tp_doc.Stream;

                                        //read the extra 14 bytes for zlib format
                                        for (int i = 0; i < 14; i++) stream1.ReadByte();
                                        // Decompresses the raw deflate data that follows the
                                        // skipped header; leaveOpen true leaves stream1 open after
                                        // ds is done.
                                        DeflateStream ds = new DeflateStream(stream1, CompressionMode.Decompress, true);

                                        StreamReader reader = new StreamReader(ds);
                                        // The decompressed text may hold several top-level
                                        // elements, so it is wrapped in one Root element to give
                                        // XmlReader a single well-formed document.
                                        tp_fields = "<Root>" + reader.ReadToEnd() + "</Root>";
                                        //this is the document xml splitted into lines

                                        using (XmlReader xmlreader = XmlReader.Create(new StringReader(tp_fields)))
                                        {
                                            while (xmlreader.Read())
                                            {
                                                if (xmlreader.IsStartElement())
                                                {
                                                    // Same extraction rules as the ntext branch above.
                                                    if (xmlreader.Name.ToString().Equals("FieldRef") || xmlreader.Name.ToString().Equals("Field"))
                                                    {
                                                        switch (xmlreader.Name.ToString())
                                                        {
                                                            case "FieldRef":
                                                                if (xmlreader["Name"] != null && xmlreader["ColName"] != null)
                                                                {
                                                                    string name = xmlreader["Name"].ToString();
                                                                    string Column = xmlreader["ColName"].ToString();

                                                                    if (name != null && Column != null)
                                                                    {
                                                                        lFields.Add(name); lColumns.Add(Column);

                                                                    }
                                                                }
                                                                break;
                                                            case "Field":
                                                                if (xmlreader["DisplayName"] != null && xmlreader["ColName"] != null)
                                                                {
                                                                    string DisplayName = xmlreader["DisplayName"].ToString();
                                                                    string ColName = xmlreader["ColName"].ToString();

                                                                    if (DisplayName != null && ColName != null)
                                                                    {
                                                                        lFields.Add(DisplayName);
                                                                        lColumns.Add(ColName);
                                                                    }
                                                                };
                                                                break;
                                                        }

                                                    }
                                                }
                                            }
                                        }
                                    }

                                }
                                sqldr.Close();
                                // The connection is closed only on this path, and the column loop
                                // below reopens it.
                                sqlconn.Close();
                            }


                            // One query runs per collected column, in lColumns order. A ColName of
                            // nvarchar1 is quoted as [nvarchar1] by QuoteIdentifier before being
                            // placed in the SQL text.
                            foreach (var Item1 in lColumns)
                            {
                                string columnName = new SqlCommandBuilder().QuoteIdentifier(Item1);
                                // varbinary lists find the row by document id, while ntext lists
                                // find it by leaf name and list id.
                                if (Doc.DataTypeName.Equals("varbinary"))
                                {
                                    sqlcomm = new SqlCommand("select " + columnName + "  from dbo.AllUserData where tp_DocId=@docId");
                                    sqlcomm.Parameters.AddWithValue("@docId", Doc.DocID);
                                }
                                else
                                {
                                    sqlcomm = new SqlCommand("select " + columnName + "  from dbo.AllUserData where tp_LeafName=@leafName and tp_ListId=@listId");
                                    sqlcomm.Parameters.AddWithValue("@leafName", Doc.Title);
                                    sqlcomm.Parameters.AddWithValue("@listId", Doc.ListID);
                                }
                                if (sqlconn.State == ConnectionState.Closed)
                                {
                                    sqlconn.Open();
                                }
                                sqlcomm.Connection = sqlconn;
                                SqlDataReader sqldr = sqlcomm.ExecuteReader();
                                try
                                {
                                    // one value per column, from the item's first row, so that the values line up with their fields
                                    lValues.Add(sqldr.Read() ? sqldr[Item1].ToString() : string.Empty);
                                }
                                catch (Exception ex)
                                {
                                    // A failed read still adds an empty value, so later indexes
                                    // keep matching lFields.
                                    lValues.Add(string.Empty);
                                    Logger.Error("Exception occured while reading data of user from AllUserData table --> " + ex.Message);
                                }
                                finally
                                {
                                    sqldr.Close();
                                }
                            }

                            // Pairs field i with value i and keeps only non-empty values.
                            // Dictionary.Add throws on a repeated field name, and that exception
                            // leaves through the outer catch.
                            for (var Count = 0; Count < lFields.Count; Count++)
                            {
                                if (lValues[Count].Length > 0)
                                {
                                    allUserdatavales.Add(lFields[Count], lValues[Count]);
                                }
                            }

                            //Create the Directory.
                            FileStream fs = null;
                            //Copy data to the File.

                            if (listdocAttachments.Count > 0)
                            {
                                // With attachments, the item becomes a folder path/Title holding
                                // the text file path/Title/Title, so the Attachments subfolder
                                // sits beside it. Without attachments, the text file is
                                // path/Title.
                                string DirectoryPath = CombineWithinFolder(path, Doc.Title);
                                if (!File.Exists(DirectoryPath))
                                {
                                    Directory.CreateDirectory(DirectoryPath);
                                }
                                fs = new FileStream(CombineWithinFolder(DirectoryPath, Doc.Title), FileMode.Create, FileAccess.Write);
                            }
                            if (listdocAttachments.Count == 0)
                            {
                                fs = new FileStream(CombineWithinFolder(path, Doc.Title), FileMode.Create, FileAccess.Write);
                            }
                            // Each line is Field:text, with HTML stripped from the value by
                            // GetPlainTextFromHtml.
                            StreamWriter sw = new StreamWriter(fs);
                            foreach (KeyValuePair<string, string> item1 in allUserdatavales)
                            {
                                string con = GetPlainTextFromHtml(item1.Value);
                                string ColvalPaar = item1.Key + ":" + con;
                                sw.WriteLine(ColvalPaar);
                            }
                            sw.Close();
                            fs.Close();

                            if (listdocAttachments.Count > 0)
                            {
                                foreach (KeyValuePair<string, string> item2 in listdocAttachments)
                                {
                                    SqlCommand sqlcomm_1 = null;
                                    // The same layout flag as above picks the table and key column
                                    // for attachment content.
                                    if (contentDbCheck)
                                    {
                                        sqlcomm_1 = new SqlCommand("select ads.content,ads.Id from AllDocStreams ads where ads.Id = @id", sqlconn);
                                    }
                                    else
                                    {
                                        sqlcomm_1 = new SqlCommand("select ads.content,ads.DocId from DocStreams ads where ads.DocId = @id", sqlconn);
                                    }
                                    sqlcomm_1.Parameters.AddWithValue("@id", item2.Key);
                                    sqlcomm_1.CommandTimeout = 0;
                                    if (sqlconn.State == ConnectionState.Closed)
                                    {
                                        sqlconn.Open();
                                    }
                                    SqlDataReader reader = sqlcomm_1.ExecuteReader(CommandBehavior.SequentialAccess);
                                    if (reader != null)
                                    {
                                        // Attachment bytes go to path/Title/Attachments/name,
                                        // using the same 1 MiB chunk loop as document content.
                                        while (reader.Read())
                                        {
                                            FileStream fs_doc = null;
                                            // Path.Combine joins the fixed Attachments part, and
                                            // the attachment name itself goes through
                                            // CombineWithinFolder, which throws if it resolves
                                            // outside that folder.
                                            string DirectoryPath_1 = Path.Combine(CombineWithinFolder(path, Doc.Title), "Attachments");
                                            if (!File.Exists(DirectoryPath_1))
                                            {
                                                Directory.CreateDirectory(DirectoryPath_1);
                                            }

                                            fs_doc = new FileStream(CombineWithinFolder(DirectoryPath_1, item2.Value), FileMode.Create, FileAccess.Write);

                                            BinaryWriter bw = new BinaryWriter(fs_doc);
                                            int chunk = 1048576;
                                            long index = 0;
                                            long count = 0;
                                            byte[] bChunk = new byte[chunk];
                                            do
                                            {
                                                Array.Clear(bChunk, 0, chunk);
                                                count = reader.GetBytes(0, index, bChunk, 0, chunk);
                                                index += count;
                                                bw.Write(bChunk, 0, (int)count);
                                                bw.Flush();

                                            } while (count == chunk);

                                            bw.Close();
                                            fs_doc.Close();
                                        }
                                        reader.Close();
                                    }
                                }
                            }

                        }
                    }


                }
                catch (Exception ex)
                {
                    // The database code is recorded before rethrowing, so the outer callers' catch
                    // blocks find a code already set.
                    Logger.Error("Error occured while restoring file to destination --> " + ex.Message);
                    SetErrorCode(dbConn.GetErrorCode());
                    throw ex;
                }

            }
        }

        /// <summary>
        /// Reduces HTML to text in four passes. Script and style blocks are removed with their
        /// contents, then every tag, then whitespace-only lines, then &amp;nbsp;, which is removed
        /// rather than turned into a space. For example,
        /// &lt;p&gt;a&amp;nbsp;b&lt;/p&gt;&lt;script&gt;x&lt;/script&gt; gives ab. The tag pattern
        /// does not match across line breaks, and other entities such as &amp;amp; are left as they
        /// are.
        /// </summary>
        public string GetPlainTextFromHtml(string htmlString)
        {
            string htmlTagPattern = "<.*?>";
            var regexCss = new Regex("(\\<script(.+?)\\</script\\>)|(\\<style(.+?)\\</style\\>)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            htmlString = regexCss.Replace(htmlString, string.Empty);
            htmlString = Regex.Replace(htmlString, htmlTagPattern, string.Empty);
            htmlString = Regex.Replace(htmlString, @"^\s+$[\r\n]*", "", RegexOptions.Multiline);
            htmlString = htmlString.Replace("&nbsp;", string.Empty);

            return htmlString;
        }

        /// <summary>
        /// Joins folder and name and checks that the result stays inside folder, comparing the
        /// resolved paths without regard to case. With folder C:\r, the name ..\x resolves to C:\x,
        /// which does not start with C:\r\, so IOException is thrown. The unresolved combined
        /// string is what gets returned.
        /// </summary>
        private static string CombineWithinFolder(string folder, string name)
        {
            string combined = folder + Path.DirectorySeparatorChar + name;
            string baseFull = Path.GetFullPath(folder + Path.DirectorySeparatorChar);
            // The base must end in a separator so the prefix test stops at a folder boundary;
            // otherwise C:\out would also accept C:\outside\x.
            if (baseFull[baseFull.Length - 1] != Path.DirectorySeparatorChar)
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(combined);
            if (!fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Name resolves outside the restore folder: " + name);
            }
            return combined;
        }

        /// <summary>
        /// Resets the error code and drops both references without disposing the wrapper;
        /// SetDBConnectionObject must be called again before the next restore.
        /// </summary>
        public void Dispose()
        {
            m_errorCode = 0;
            dbConn = null;
            spRestApi = null;
        }
    }

}
