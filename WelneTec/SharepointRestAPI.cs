/*
 * Creates or finds SharePoint sites, lists and folders through the SharePoint REST API and uploads
 * files whose bytes or text are read from SQL tables. Request paths and metadata type names come
 * from Config.json beside the executing assembly, and the file is read again on every
 * GetConfiguration call. A typical write first POSTs for a form digest, then builds credentials
 * from the user name and a base64url password, then sends the request with PostRestApiCall or
 * GetRestApiCall and reads an id from the "d" object of the verbose OData JSON reply. Most
 * failures are logged, stored as the first error code and rethrown. GetSite and GetListRestAPI
 * instead return a flag or an empty id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Json;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ErrorHandling_Share;
using DatabaseUtilCommon;
using System.IO.Compression;
using System.Data;
using System.Xml;


namespace WelneTec
{
    /// <summary>
    /// Keeps no connection or HTTP state between calls. Its only mutable instance state is the
    /// recorded error code, which Dispose clears.
    /// </summary>
    class SharepointRestAPI : IDisposable
    {
        /// <summary>
        /// Compared by string equality with SPFile.ServerTemplate in CreateListRestAPI. A list
        /// whose template equals this value is created with AllowContentTypes false; every other
        /// list gets true.
        /// </summary>
        public static string WEB_PART_GALLERY = "113";

        /// <summary>
        /// Holds the first nonzero error code set since construction or the last Dispose.
        /// GetSiteRestAPI also writes 0 here directly.
        /// </summary>
        private int m_errorCode;
        /// <summary>
        /// Only a file name. GetConfigPath joins it to the folder of the executing assembly, so it
        /// does not depend on the process working directory.
        /// </summary>
        private readonly string CONFIG_JSON = "Config.json";

        public SharepointRestAPI()
        {
            m_errorCode = 0;
        }

        /// <summary>
        /// Keeps the first code and ignores later ones. For example, when PostRestApiCall fails it
        /// sets EXCEPTION_OCCURED_IN_POST_CALL_REST_API. The outer catch in CreateSiteRestAPI then
        /// calls this with UNABLE_TO_CREATE_SITE_USING_REST_API, which is dropped, so callers see
        /// the code of the innermost failure.
        /// </summary>
        public void SetErrorCode(int errorCode)
        {
            if (m_errorCode == 0)
            {
                m_errorCode = errorCode;
            }
        }

        /// <summary>
        /// Returns 0 when no failure has been recorded.
        /// </summary>
        public int GetErrorCode()
        {
            return m_errorCode;
        }

        /// <summary>
        /// Supplies the "__metadata.type" values for the create bodies: newSite in
        /// CreateSiteRestAPI, newList in CreateListRestAPI and newFolder in CreateFolderRestAPI.
        /// </summary>
        public class SharepointSiteDataType
        {
            public string newSite { get; set; }
            public string newList { get; set; }
            public string newFolder { get; set; }
        }

        /// <summary>
        /// Supplies relative endpoint paths that are appended as-is to a server or site URL.
        /// contextInfo is used for digests, addWeb for site creation, webProperties for site
        /// lookup, listProperties for list creation, and folderProperties for both folder listing
        /// and folder creation.
        /// </summary>
        public class SharepointSiteRestApi
        {
            public string contextInfo { get; set; }
            public string addWeb { get; set; }
            public string webProperties { get; set; }
            public string listProperties { get; set; }
            public string folderProperties { get; set; }
        }
        /// <summary>
        /// Stays a raw JArray. GetWebTemplateConfigurationValue reads the WebTemplateID,
        /// ProvisionConfig and WebTemplateName properties from each element by name.
        /// </summary>
        public class SharepointSiteTemplateID
        {
            public JArray WebTemplate { get; set; }
        }

        /// <summary>
        /// Root object bound from the "sharepointConfig" property of Config.json, not from the
        /// whole file.
        /// </summary>
        public class SharepointConfig
        {
            public SharepointSiteDataType sharepointSiteDataType { get; set; }
            public SharepointSiteRestApi sharepointSiteRestApi { get; set; }
            public SharepointSiteTemplateID sharepointSiteTemplateID { get; set; }
        }

        /// <summary>
        /// Only resets the error code; the class holds no disposable resources.
        /// </summary>
        public void Dispose()
        {
            m_errorCode = 0;
        }

        private string GetConfigPath()
        {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), CONFIG_JSON);
        }

        /// <summary>
        /// Parses the whole file into a JObject first so that only the "sharepointConfig" subtree
        /// is deserialized. If that property is missing, indexing yields null and ToString throws
        /// NullReferenceException. Any failure, including a missing file, sets
        /// UNABLE_TO_GET_SP_CONFIGURATION and is rethrown.
        /// </summary>
        public SharepointConfig GetConfiguration()
        {
            SharepointConfig sharepointConfig = null;
            try
            {
                string configPath = GetConfigPath();
                Logger.Info("Config path -->" + configPath);
                using (StreamReader streamReader = new StreamReader(configPath))
                {
                    string configurations = streamReader.ReadToEnd();
                    JObject jsonObject = JObject.Parse(configurations);
                    sharepointConfig = JsonConvert.DeserializeObject<SharepointConfig>(jsonObject["sharepointConfig"].ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while getting sharepoint configuration");
                SetErrorCode(ErrorCode.UNABLE_TO_GET_SP_CONFIGURATION);
                throw ex;
            }
            return sharepointConfig;
        }

        /// <summary>
        /// Returns the WebTemplateName of the entry whose WebTemplateID and ProvisionConfig both
        /// match exactly, using case-sensitive string equality. The loop does not stop at a match,
        /// so the last matching entry wins. With no match the result is "". An entry missing one of
        /// the three properties gives a null from GetValue, which throws on ToString.
        /// </summary>
        public string GetWebTemplateConfigurationValue(string webTemplateID, string provisionConfig)
        {
            string webTemplateName = "";
            try
            {
                SharepointConfig sharepointConfig = GetConfiguration();
                JArray webTemplateCollections = sharepointConfig.sharepointSiteTemplateID.WebTemplate;

                // Each array element is cast to JObject, so a non-object element throws
                // InvalidCastException and is reported as FAILED_TO_GET_WEB_TEMPLATE_CONF_VALUE.
                foreach (JObject webTemplateCollection in webTemplateCollections)
                {
                    string webTempID = (webTemplateCollection.GetValue("WebTemplateID")).ToString();
                    string provConfig = (webTemplateCollection.GetValue("ProvisionConfig")).ToString();

                    if (webTemplateID == webTempID && provisionConfig == provConfig)
                    {
                        webTemplateName = (webTemplateCollection.GetValue("WebTemplateName")).ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while getting web template configuration value");
                SetErrorCode(ErrorCode.FAILED_TO_GET_WEB_TEMPLATE_CONF_VALUE);
                throw ex;
            }

            return webTemplateName;
        }
        /// <summary>
        /// Appends requestAction directly to requestURI. For example, a site URL plus
        /// "/_api/web/GetFileByServerRelativeUrl('lib/a.txt')/CheckOut()" becomes one absolute URI.
        /// The body is requestData when it is non-empty, otherwise fileData, otherwise nothing with
        /// ContentLength 0. requestData and formDigestValue must not be null, because their Length
        /// is read. The method returns the raw response text for callers to parse.
        /// </summary>
        public string PostRestApiCall(string requestURI, string requestAction, string requestData, byte[] fileData, string formDigestValue, NetworkCredential cred)
        {
            string json = "";

            try
            {
                requestURI += requestAction;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestURI);
                request.Method = "POST";
                request.Accept = "application/json;odata=verbose";
                // An empty digest leaves out the X-RequestDigest header. GetFormDigestValue relies
                // on this for its own contextinfo POST, which runs before any digest exists.
                if (formDigestValue.Length > 0)
                {
                    request.Headers.Add("X-RequestDigest", formDigestValue);
                }
                request.ContentType = "application/json;odata=verbose";
                request.Credentials = cred;
                request.ContentLength = 0;
                if (requestData.Length > 0)
                {
                    // The declared length is the UTF-8 byte count. The writer below uses
                    // UTF8Encoding(false) so that no 3-byte BOM is written beyond that length.
                    request.ContentLength = Encoding.UTF8.GetByteCount(requestData);
                }
                else if (fileData != null)
                {
                    request.ContentLength = fileData.Length;
                }
                // The request stream is opened even for an empty body, so the ContentLength 0 case
                // still sends a complete POST. Disposing the writer also closes the stream.
                using (Stream stream = request.GetRequestStream())
                {
                    if (requestData.Length > 0)
                    {
                        using (StreamWriter sw = new StreamWriter(stream, new UTF8Encoding(false)))
                        {
                            sw.Write(requestData);
                        }
                    }
                    else if (fileData != null)
                    {
                        stream.Write(fileData, 0, fileData.Length);
                    }
                }

                HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse();
                WebResponse res = request.GetResponse();
                Stream dataStream = res.GetResponseStream();
                StreamReader rdr = new StreamReader(dataStream);
                json = rdr.ReadToEnd();
                rdr.Close();
            }
            catch (WebException webEx)
            {
                LoggingWebException(webEx);
                Logger.Error("Web exception occured while posting rest api call");
                SetErrorCode(ErrorCode.EXCEPTION_OCCURED_IN_POST_CALL_REST_API);
                throw webEx;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while posting rest api call");
                SetErrorCode(ErrorCode.EXCEPTION_OCCURED_IN_POST_CALL_REST_API);
                throw ex;
            }

            return json;
        }

        /// <summary>
        /// Logs a failed response body only when the server declared a positive ContentLength, so a
        /// response of unknown length (-1) is skipped. The body is then parsed for SharePoint's
        /// OData error shape, error.message.value. Only JsonReaderException is handled here, which
        /// covers a body that is not JSON.
        /// </summary>
        public void LoggingWebException(WebException webEx)
        {
            if (webEx.Response != null)
            {
                if (webEx.Response.ContentLength > 0)
                {
                    using (var stream = webEx.Response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        string response = reader.ReadToEnd().Trim();
                        Logger.Error("Response in web exception -->" + response);

                        try
                        {
                            JObject respJson = JObject.Parse(response);
                            string message = (string)respJson["error"]["message"]["value"];
                            Logger.Error("Error message in web exception -->" + message);
                        }
                        catch (JsonReaderException e)
                        {
                            Logger.Error("This is not a valid json");
                            Logger.Error("Json Exception -->" + e);
                        }
                    }
                }
            }
            else
            {
                Logger.Error("Response is empty");
            }
        }

        /// <summary>
        /// Sends a plain GET with only the verbose OData Accept header and the credentials. No form
        /// digest is sent, since reads do not need one.
        /// </summary>
        public string GetRestApiCall(string requestURI, string requestAction, string requestData, NetworkCredential cred)
        {
            string json = "";
            try
            {
                requestURI += requestAction;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestURI);
                request.Method = "GET";
                request.Accept = "application/json;odata=verbose";
                request.Credentials = cred;
                HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse();

                WebResponse res = request.GetResponse();
                Stream dataStream = res.GetResponseStream();
                StreamReader rdr = new StreamReader(dataStream);
                json = rdr.ReadToEnd();
                rdr.Close();
            }
            catch (WebException webEx)
            {
                Logger.Error("Web exception occured while getting rest api call");
                SetErrorCode(ErrorCode.UNABLE_TO_GET_REST_API_CALL);
                throw webEx;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while getting rest api call");
                SetErrorCode(ErrorCode.UNABLE_TO_GET_REST_API_CALL);
                throw ex;
            }
            return json;
        }

        /// <summary>
        /// POSTs an empty body to the configured contextInfo path under requestURI, with no digest,
        /// and reads d.GetContextWebInformation.FormDigestValue from the reply. An empty reply
        /// returns "". Each REST operation in this class calls this again, so every write gets a
        /// freshly issued digest for the URL it targets.
        /// </summary>
        public string GetFormDigestValue(string requestURI, string username, string password)
        {
            string formDigestValue = "";
            try
            {
                NetworkCredential cred = GetNetworkCredentials(username, password);

                SharepointConfig sharepointConfig = GetConfiguration();
                string response = PostRestApiCall(requestURI, sharepointConfig.sharepointSiteRestApi.contextInfo, "", null, "", cred);
                Logger.Info(" POST CALL RESPONSE --> " + response);

                if (response.Length > 0)
                {
                    JObject respJson = JObject.Parse(response);
                    formDigestValue = (string)respJson["d"]["GetContextWebInformation"]["FormDigestValue"];

                    return formDigestValue;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while getting form digestValue");
                SetErrorCode(ErrorCode.FAILED_TO_GET_FORM_DIGEST_VALUE);
                throw ex;
            }
            return formDigestValue;
        }

        public NetworkCredential GetNetworkCredentials(string username, string password)
        {
            try
            {
                string domain = "";

                if (username.Contains("@"))
                {
                    string[] tokens = username.Split('@');
                    domain = tokens[1];
                    username = tokens[0];
                }
                else if (username.Contains("/"))
                {
                    string[] tokens = username.Split('/');
                    domain = tokens[0];
                    username = tokens[1];
                }
                else if (username.Contains("\\"))
                {
                    string[] tokens = username.Split('\\');
                    domain = tokens[0];
                    username = tokens[1];
                }

                // The password is read as base64url. It is padded and decoded, and the bytes are
                // turned into a string as ASCII.
                if (domain.Length > 0)
                {
                    string encodedPassword = password;
                    byte[] base64Decoded = DecodeUrlSafeString(encodedPassword);
                    string originalPassword = Encoding.ASCII.GetString(base64Decoded);

                    NetworkCredential cred = new NetworkCredential(username, originalPassword, domain);
                    return cred;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while getting network credentials");
                SetErrorCode(ErrorCode.FAILED_TO_GET_NETWORK_CREDENTAILS);
                throw ex;
            }

            return null;
        }

        /// <summary>
        /// Sends {"parameters":{Url, Description, Title, Language, WebTemplate,
        /// UseUniquePermissions:false, __metadata}} to ServerUrl plus the addWeb path, and returns
        /// the new web's d.Id. The digest is taken from ServerUrl, the URL the POST is sent to, not
        /// from TargetSite. WebTemplate is "" when no config entry matches the template and
        /// provision pair.
        /// </summary>
        public string CreateSiteRestAPI(SiteDetails dbData, SharepointServerData spData)
        {
            string webId = "";
            try
            {
                SharepointConfig sharepointConfig = GetConfiguration();

                string webTemplate = GetWebTemplateConfigurationValue(dbData.WebTemplate, dbData.ProvisionConfig);

                // Request bodies are built with System.Json's JsonObject, whose ToString gives the
                // JSON text. Responses are parsed with Newtonsoft's JObject.
                JsonObject metadata = new JsonObject();
                metadata.Add("type", sharepointConfig.sharepointSiteDataType.newSite);

                JsonObject creationData = new JsonObject();
                creationData.Add("Url", spData.TargetSiteName);
                creationData.Add("Description", dbData.Description);
                creationData.Add("Title", spData.TargetSiteTitle);
                creationData.Add("Language", dbData.Language);
                creationData.Add("WebTemplate", webTemplate);
                creationData.Add("UseUniquePermissions", false);
                creationData.Add("__metadata", metadata);


                JsonObject requestData = new JsonObject();
                requestData.Add("parameters", creationData);


                string formDigestValue = GetFormDigestValue(spData.ServerUrl, spData.Username, spData.Password);
                NetworkCredential cred = GetNetworkCredentials(spData.Username, spData.Password);
                string response = PostRestApiCall(spData.ServerUrl, sharepointConfig.sharepointSiteRestApi.addWeb, requestData.ToString(), null, formDigestValue, cred);

                JObject respJson = JObject.Parse(response);
                webId = (respJson["d"]["Id"]).ToString();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while creating site using rest api");
                SetErrorCode(ErrorCode.UNABLE_TO_CREATE_SITE_USING_REST_API);
                throw ex;
            }
            return webId;
        }

        /// <summary>
        /// Get-or-create. The site is reported as existing only when GetSite's whole chain
        /// succeeds, and then its d.Id is returned. Otherwise the site is created under ServerUrl.
        /// siteExist is left as GetSite set it, so after a creation it is still false and tells the
        /// caller the site was new.
        /// </summary>
        public string GetSiteRestAPI(SiteDetails siteData, SharepointServerData spData, out bool siteExist)
        {

            Logger.Info("Inside GetSiteRestAPI ");
            string webId = "";
            try
            {        
                string response = GetSite(spData, out siteExist);
                if (!siteExist)
                {
                    // Resetting the error code to '0' because GetSite function will fail & will throw exception because the site doesn't exist
                    m_errorCode = 0;
                    
                    // If the site doesn't exist, then create a site
                    Logger.Info("Going to create a site.");
                    webId = CreateSiteRestAPI(siteData, spData);
                }
                else
                {
                    // The response here is the webProperties GET body; its d.Id is the web id.
                    JObject respJson = JObject.Parse(response);
                    webId = (respJson["d"]["Id"]).ToString();
                }

                Logger.Info("Site WebID - " + webId);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while getting site using rest api");
                SetErrorCode(ErrorCode.UNABLE_TO_GET_SITE);
                throw ex;
            }

            return webId;
        }

        /// <summary>
        /// Never throws. isExist becomes true only when the configuration read, the digest POST
        /// against TargetSite, the credential build and the webProperties GET all succeed. A
        /// failure at any step returns "" with isExist false and records UNABLE_TO_GET_SITE.
        /// Callers therefore cannot tell a missing site from an unreachable server or a bad
        /// password.
        /// </summary>
        public string GetSite(SharepointServerData spData, out bool isExist)
        {
            isExist = false;
            string response = "";
            try
            {
                Logger.Info("Going to get Configuration..");
                SharepointConfig sharepointConfig = GetConfiguration();

                Logger.Info("Going to get Form digest Value..");
                string formDigestValue = GetFormDigestValue(spData.TargetSite, spData.Username, spData.Password);
                Logger.Info("FORM DIGEST VALUE :: "+ formDigestValue);
                
                NetworkCredential cred = GetNetworkCredentials(spData.Username, spData.Password);
              
                response = GetRestApiCall(spData.TargetSite, sharepointConfig.sharepointSiteRestApi.webProperties, "", cred);
                isExist = true;
            }
            catch (WebException webEx)
            {
                Logger.Error("Web Exception -->" + webEx.ToString());
                Logger.Error("Web exception occured while getting site");
                SetErrorCode(ErrorCode.UNABLE_TO_GET_SITE);
                isExist = false;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception -->" + ex);
                Logger.Error("Exception occured while getting site");
                SetErrorCode(ErrorCode.UNABLE_TO_GET_SITE);
                isExist = false;
            }
            return response;
        }

        /// <summary>
        /// Posts {__metadata, AllowContentTypes, BaseTemplate, ContentTypesEnabled:true,
        /// Description, Title} to TargetSite plus the listProperties path and returns d.Id.
        /// BaseTemplate is sent as the ServerTemplate string.
        /// </summary>
        public string CreateListRestAPI(SPFile listData, SharepointServerData spData)
        {
            string listId = "";
            try
            {
                Logger.Info("CreateListRestAPI : "+ listData.Title);
                SharepointConfig sharepointConfig = GetConfiguration();

                JsonObject metadata = new JsonObject();
                metadata.Add("type", sharepointConfig.sharepointSiteDataType.newList);

                JsonObject requestData = new JsonObject();
                requestData.Add("__metadata", metadata);
                // For example, ServerTemplate "113" sends AllowContentTypes false, while "101"
                // sends true.
                if (listData.ServerTemplate == WEB_PART_GALLERY)
                {
                    requestData.Add("AllowContentTypes", false);
                }
                else
                {
                    requestData.Add("AllowContentTypes", true);
                }
                requestData.Add("BaseTemplate", listData.ServerTemplate);
                requestData.Add("ContentTypesEnabled", true);
                requestData.Add("Description", listData.Description);
                requestData.Add("Title", listData.Title);

                string formDigestValue = GetFormDigestValue(spData.TargetSite, spData.Username, spData.Password);
                NetworkCredential cred = GetNetworkCredentials(spData.Username, spData.Password);
                string response = PostRestApiCall(spData.TargetSite, sharepointConfig.sharepointSiteRestApi.listProperties, requestData.ToString(), null, formDigestValue, cred);

                JObject respJson = JObject.Parse(response);
                listId = (respJson["d"]["Id"]).ToString();
            }
            catch(WebException webEx)
            {
                Logger.Error("Web exception occured while creating site list using rest api");
                SetErrorCode(ErrorCode.UNABLE_TO_CREATE_LIST_USING_API);
                throw webEx;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while creating site list using rest api");
                SetErrorCode(ErrorCode.UNABLE_TO_CREATE_LIST_USING_API);
                throw ex;
            }
            return listId;
        }

        /// <summary>
        /// Looks the list up by title and creates it only when the lookup returns "". Exceptions
        /// are logged and swallowed rather than rethrown, so on failure the result is "" or
        /// whatever id was already found. Callers must treat an empty id as failure.
        /// </summary>
        public string GetListRestAPI(SPFile listData, SharepointServerData spData)
        {
            string listId = "";
            try
            {
                Logger.Info("Inside GetListRestAPI");
                listId = CheckIfListExist(listData, spData);

                if (listId.Length == 0)
                {
                    listId = CreateListRestAPI(listData, spData);
                }
            }
            catch (WebException webEx)
            {
                Logger.Error("Web exception occured while getting site list using rest api -->" + webEx);
                using (WebResponse response = webEx.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Logger.Error("Error code: {0}" + httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        Logger.Error("Error Message --> " + text);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while getting site list using rest api -->" + ex);
            }

            return listId;
        }

        /// <summary>
        /// Reads "/_api/lists/getbytitle('&lt;Title&gt;')" under TargetSite and returns its d.Id.
        /// The title is inserted into the path as-is. The GET runs only when a non-empty digest was
        /// obtained; otherwise "" is returned. A 404 also returns "" without setting an error code,
        /// which is how GetListRestAPI detects a missing list. Any other web error sets
        /// UNABLE_TO_CHECK_LIST_EXISTANCE and is rethrown.
        /// </summary>
        public string CheckIfListExist(SPFile listData, SharepointServerData spData)
        {
            string listId = "";
            try
            {
                string getListPathURL = "/_api/lists/getbytitle('"+listData.Title+"')";
                Logger.Info("Inside CheckIfListExist -->> "+getListPathURL);
                Logger.Info("TargetSite : " + spData.TargetSite);
                string formDigestValue = GetFormDigestValue(spData.TargetSite, spData.Username, spData.Password);
                if (formDigestValue.Length > 0)
                {
                    NetworkCredential cred = GetNetworkCredentials(spData.Username, spData.Password);
                    string response = GetRestApiCall(spData.TargetSite, getListPathURL,"", cred);

                    JObject respJson = JObject.Parse(response);
                     listId = (respJson["d"]["Id"]).ToString();
                }
            }
            catch (WebException webEx)
            {
                Logger.Error("Web exception occured while checking list existance");
                using (WebResponse response = webEx.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Logger.Error("Error code -->  " + httpResponse?.StatusCode);
                    // httpResponse is null when the exception carries no response, for example on
                    // a connection failure. The null-conditional then compares null with NotFound,
                    // which is false, so the error is rethrown.
                    if (httpResponse?.StatusCode == HttpStatusCode.NotFound)
                    {
                        // if page not found return empty list collection id
                        return "";
                    }
                }
                SetErrorCode(ErrorCode.UNABLE_TO_CHECK_LIST_EXISTANCE);
                throw webEx;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while checking list existance");
                SetErrorCode(ErrorCode.UNABLE_TO_CHECK_LIST_EXISTANCE);
                throw ex;
            }

            return listId;
        }

        /// <summary>
        /// Returns the UniqueId of an existing folder with this exact ServerRelativeUrl, or creates
        /// one and returns the new UniqueId. No error code is set here; the inner calls set their
        /// own.
        /// </summary>
        public string GetFolderRestAPI(SPFile listData, SharepointServerData spData, string serverRelativeUrl)
        {
            try
            {
                Logger.Info("Going to get folder id using rest api");
                string existingFolderId = GetExistingLiveFolderRestAPI(listData, spData, serverRelativeUrl);
                Logger.Info("Exisiting FolderID : " + existingFolderId);
                string folderId = existingFolderId.Length > 0 ? existingFolderId : CreateFolderRestAPI(listData, spData, serverRelativeUrl);
                Logger.Info("New FolderID : " + folderId);

                return folderId;
            }
            catch (WebException webEx)
            {
                Logger.Error("Web exception occured while getting folder using rest api");
                // With no response there is nothing to log, so the exception is rethrown at once.
                if (webEx.Response == null)
                {
                    throw webEx;
                }
                using (WebResponse response = webEx.Response)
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
                throw webEx;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while getting folder using rest api");
                throw ex;
            }
        }

        /// <summary>
        /// GETs the configured folderProperties collection, expects d.results to be an array, and
        /// compares each entry's ServerRelativeUrl with the argument using exact, case-sensitive
        /// equality. The last match wins, and "" means no match. listData is not read.
        /// </summary>
        public string GetExistingLiveFolderRestAPI(SPFile listData, SharepointServerData spData, string serverRelativeUrl)
        {
            try
            {
                Logger.Info("Inside GetExistingLiveFolderRestAPI ");
                string uniqueId = "";
                SharepointConfig sharepointConfig = GetConfiguration();

                string formDigestValue = GetFormDigestValue(spData.TargetSite, spData.Username, spData.Password);
                NetworkCredential cred = GetNetworkCredentials(spData.Username, spData.Password);
                string response = GetRestApiCall(spData.TargetSite, sharepointConfig.sharepointSiteRestApi.folderProperties, "", cred);

                JObject respJson = JObject.Parse(response);
                JArray results = (JArray)respJson["d"]["results"];

                foreach (JObject resultsItem in results)
                {
                    if ((resultsItem["ServerRelativeUrl"]).ToString() == serverRelativeUrl)
                    {
                        uniqueId = (resultsItem["UniqueId"]).ToString();
                    }
                }

                return uniqueId;
            }
            catch (WebException webEx)
            {
                Logger.Error("Web exception occured while getting existing live folder using rest api");
                SetErrorCode(ErrorCode.UNABLE_TO_GET_EXIST_LIVE_FOLDER);
                throw webEx;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while getting existing live folder using rest api");
                SetErrorCode(ErrorCode.UNABLE_TO_GET_EXIST_LIVE_FOLDER);
                throw ex;
            }
        }

        /// <summary>
        /// POSTs {ServerRelativeUrl, __metadata:{type:newFolder}} to the same folderProperties path
        /// used for lookup, and returns d.UniqueId from the reply.
        /// </summary>
        public string CreateFolderRestAPI(SPFile listData, SharepointServerData spData, string serverRelativeUrl)
        {
            string uniqueId = "";
            try
            {
                SharepointConfig sharepointConfig = GetConfiguration();

                JsonObject metadata = new JsonObject();
                metadata.Add("type", sharepointConfig.sharepointSiteDataType.newFolder);

                JsonObject requestData = new JsonObject();
                requestData.Add("ServerRelativeUrl", serverRelativeUrl);
                requestData.Add("__metadata", metadata);
                Logger.Info("CreateFolderRestAPI : " + requestData.ToString());

                string formDigestValue = GetFormDigestValue(spData.TargetSite, spData.Username, spData.Password);
                NetworkCredential cred = GetNetworkCredentials(spData.Username, spData.Password);
                string response = PostRestApiCall(spData.TargetSite, sharepointConfig.sharepointSiteRestApi.folderProperties, requestData.ToString(), null, formDigestValue, cred);

                JObject respJson = JObject.Parse(response);
                uniqueId = (respJson["d"]["UniqueId"]).ToString();
                Logger.Info("UNIQUE ID -- " + uniqueId);
            }
            catch (WebException webEx)
            {
                Logger.Error("Web exception occured while creating folder using rest api");
                SetErrorCode(ErrorCode.UNABLE_TO_CREATE_FOLDER_USING_API);
                throw webEx;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while creating folder using rest api");
                SetErrorCode(ErrorCode.UNABLE_TO_CREATE_FOLDER_USING_API);
                throw ex;
            }
            return uniqueId;
        }

        /// <summary>
        /// The file URL is folderPath + "/" + fileName inside GetFileByServerRelativeUrl('...').
        /// For example, "/sites/a/Docs" and "x.txt" give '/sites/a/Docs/x.txt'. The method returns
        /// true or throws, never false. The caller supplies a current digest and credentials.
        /// </summary>
        public bool CheckOutFile(string siteUrl, string folderPath, string fileName, string formDigestValue, NetworkCredential cred)
        {
            try
            {
                string actionURL = string.Format("/_api/web/GetFileByServerRelativeUrl('{0}/{1}')/CheckOut()", folderPath, fileName);
                string response = PostRestApiCall(siteUrl, actionURL, "", null, formDigestValue, cred);
                Logger.Info("CHECKOUT :: "+ fileName + " :: " + response);

                return true;
            }
            catch (WebException webEx)
            {
                Logger.Error("Web exception occured while check out response");                
                throw webEx;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while check out response");
                throw ex;
            }
        }

        /// <summary>
        /// Checks the file in with a fixed comment and checkintype=0, using the same folder/name
        /// URL form as CheckOutFile. It returns true or throws.
        /// </summary>
        public bool CheckInFile(string siteUrl, string folderPath, string fileName, string formDigestValue, NetworkCredential cred)
        {
            try
            {
                string actionURL = string.Format("/_api/web/GetFileByServerRelativeUrl('{0}/{1}')/CheckIn(comment='Edited by Sytemex',checkintype=0)", folderPath, fileName);
                string response = PostRestApiCall(siteUrl, actionURL, "", null, formDigestValue, cred);
                Logger.Info("CHECKIN :: " + fileName + " :: " + response);

                return true;
            }
            catch (WebException webEx)
            {
                Logger.Error("Web exception occured while check in response");
                throw webEx;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while check in response");
                throw ex;
            }
        }

        /// <summary>
        /// Uploads one item to GetFolderByServerRelativeUrl(documentlibrary)/Files/add(url=Title,
        /// overwrite=true) and returns that call's JSON. The body comes from SQL. For BaseType "1"
        /// it is the document's bytes. For other base types it is UTF-16 text lines
        /// "FieldDisplayName:plainText", and the item's attachments are then posted separately. An
        /// empty string means no content rows were found and the request was aborted. When
        /// needToCheckOut is true the file is checked out first; no check-in is done here.
        /// </summary>
        public string CreateFileWithRestAPI(DBConnection dbconn, SPFile item, SharepointServerData spData, string documentlibrary, bool needToCheckOut)
        {
            bool isContentDB;
            bool addContent = false;
            List<string> fieldDN = new List<string>();
            List<string> fieldCN = new List<string>();
            List<string> fieldValue = new List<string>();
            List<string> webpartHtm = new List<string>();
            List<string> htmContent = new List<string>();
            string tpFields = string.Empty;
            Dictionary<string, string> attachmentDictionary = new Dictionary<string, string>();
            string json = "";

            try
            {
                Logger.Info("Inside CreateFileWithRestAPI ");
                // ContentDBCheck chooses the storage layout. When true, document bytes come
                // straight from AllDocStreams. When false, they are rebuilt through DocsToStreams
                // and ShreddedCobaltStream.
                isContentDB = dbconn.ContentDBCheck();
                SPFile spFile = item;
                SqlConnection sqlconn = dbconn.ConnectSQLString("");
                string formDigestValue = GetFormDigestValue(spData.TargetSite, spData.Username, spData.Password);
                Logger.Info("Document DIRECTORY ---> " + documentlibrary);
                string actionURL = spData.TargetSite;
                NetworkCredential cred = GetNetworkCredentials(spData.Username, spData.Password);

                if (needToCheckOut)
                {
                    CheckOutFile(spData.TargetSite, documentlibrary, spFile.Title, formDigestValue, cred);
                }

                actionURL += string.Format("/_api/web/GetFolderByServerRelativeUrl('{0}')/Files/add(url='{1}',overwrite=true)", documentlibrary, spFile.Title);
                Logger.Info("REQUEST URI************ --- " + actionURL);

                // The upload request is fully set up before any SQL runs, because its request
                // stream is the destination the database bytes are copied into.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(actionURL);
                request.Method = "POST";
                request.Accept = "application/json;odata=verbose";
                if (formDigestValue.Length > 0)
                {
                    request.Headers.Add("X-RequestDigest", formDigestValue);
                }
                request.ContentType = "application/json;odata=verbose";
                request.Credentials = cred;

                if (spFile.DocID != null)
                {
                    if (spFile.BaseType.Equals("1"))//document
                    {
                        SqlCommand sqlcmd = null;
                        SqlCommand sqlcmd1 = null;
                        // Only an empty result, or a null reader, aborts the upload. Each row
                        // found is streamed in full.
                        if (isContentDB)
                        {
                            sqlcmd = new SqlCommand("select ads.content,ads.Id, ads.Size from AllDocStreams ads where ads.Id = @docId", sqlconn);
                            sqlcmd.Parameters.AddWithValue("@docId", spFile.DocID);
                            sqlcmd.CommandTimeout = 0;
                            if (sqlconn.State == System.Data.ConnectionState.Closed)
                            {
                                sqlconn.Open();
                            }
                            SqlDataReader reader = sqlcmd.ExecuteReader(System.Data.CommandBehavior.SequentialAccess);
                            if (reader != null && reader.HasRows)
                            {
                                // Bytes go straight to sw.BaseStream, so the writer's encoding is
                                // never applied and nothing is added to the file content.
                                using (Stream stream1 = request.GetRequestStream())
                                using (StreamWriter sw = new StreamWriter(stream1, new UnicodeEncoding(false, false)))
                                {
                                    while (reader.Read())
                                    {
                                        addContent = true;
                                        int bufferSize = 1048576;
                                        long outIndex = 0;
                                        long bytesReceived = 0;
                                        byte[] buffer = new byte[bufferSize];
                                        // Reads the content column in 1 MiB (1048576-byte) slices
                                        // and stops after the first short read. A 2.5 MiB blob
                                        // reads 1048576, 1048576 and 524288 bytes and ends there.
                                        // A blob of exactly 2 MiB makes a third read that returns
                                        // 0, which writes nothing and ends the loop.
                                        do
                                        {
                                            Array.Clear(buffer, 0, bufferSize);
                                            bytesReceived = reader.GetBytes(0, outIndex, buffer, 0, bufferSize);
                                            if (bytesReceived > 0)
                                            {
                                                outIndex += bytesReceived;
                                                sw.BaseStream.Write(buffer, 0, (int)bytesReceived);
                                            }
                                        }

                                        while (bytesReceived == bufferSize);
                                        // With SequentialAccess, columns can only be read forward.
                                        // Size is read after content has been consumed, which is
                                        // allowed because Size comes later in the select list.
                                        item.Size = reader["Size"].ToString();
                                    }
                                }
                                reader.Close();

                            }
                            else
                            {
                                if (request != null)
                                {
                                    request.Abort();
                                }
                                return "";
                            }
                        }
                        else
                        {
                            Logger.Info("for sp  2013 n 2016 :::: ");
                            if (sqlconn.State == System.Data.ConnectionState.Closed)
                            {
                                sqlconn.Open();
                            }
                            // Finds the DocsToStreams rows for the document's NextBSN in AllDocs.
                            // Only Histversion is used; it is stored on the item, and with several
                            // rows the last one read wins. No rows means the upload is aborted and
                            // "" returned.
                            sqlcmd1 = new SqlCommand("select Histversion,Level,Partition from DocsToStreams where BSN In(select NextBSN from AllDocs where Id=@docId) and DocId=@docId", sqlconn);
                            sqlcmd1.Parameters.AddWithValue("@docId", spFile.DocID);
                            SqlDataReader reader1 = sqlcmd1.ExecuteReader(System.Data.CommandBehavior.SequentialAccess);
                            if (reader1.HasRows)
                            {
                                while (reader1.Read())
                                {
                                    item.HistVersion = (int)reader1["Histversion"];
                                }
                                reader1.Close();
                            }
                            else
                            {
                                if (request != null)
                                {
                                    request.Abort();
                                }
                                return "";
                            }
                            // CommandTimeout 0 means no time limit in SqlClient. This value is
                            // passed on to ShreddedCobaltStream.Open below.
                            sqlcmd1.CommandTimeout = 0;
                            if (sqlconn.State == System.Data.ConnectionState.Closed)
                            {
                                sqlconn.Open();
                            }
                            ShreddedCobaltStream cobaltStream = new ShreddedCobaltStream();
                            Stream stream = cobaltStream.Open(sqlconn, sqlcmd1.CommandTimeout, spFile);
                            // Whatever stream ShreddedCobaltStream.Open returns for this item is
                            // copied from its current position to the end into the upload body.
                            using (Stream stream1 = request.GetRequestStream())
                            using (StreamWriter sw = new StreamWriter(stream1, new UnicodeEncoding(false, false)))
                            {
                                stream.Flush();
                                stream.CopyTo(sw.BaseStream);
                            }                           
                        }
                    }
                    else
                    {
                        // The list item id is the part of the title before the first underscore.
                        // For example, "42_notes.txt" gives "42". A title with no underscore, or
                        // one that starts with "_", leaves idOnly empty. idOnly selects the
                        // attachments and forms items(...) in the attachment URL.
                        Dictionary<string, string> attachmentList = new Dictionary<string, string>();
                        string arr_split = spFile.Title;
                        string idOnly = string.Empty;
                        int length_position = arr_split.IndexOf("_");
                        if (length_position > 0)
                        {
                            idOnly = arr_split.Substring(0, length_position);
                        }

                        attachmentList = dbconn.GetAttachmentsId(idOnly, spFile.ListID);
                        // Reads the list's field schema from AllLists.tp_Fields.
                        // SPFile.DataTypeName tells how it is stored: "ntext" is read directly as
                        // XML, "varbinary" is decompressed first. Any other value collects no
                        // fields, so the body stays empty.
                        SqlCommand attachmentTypeCmd = new SqlCommand("select tp_Fields from dbo.AllLists where tp_ID=@listId");
                        attachmentTypeCmd.Parameters.AddWithValue("@listId", (object)spFile.ListID ?? DBNull.Value);
                        attachmentTypeCmd.CommandTimeout = 0;
                        if (sqlconn.State == System.Data.ConnectionState.Closed)
                        {
                            sqlconn.Open();
                        }
                        attachmentTypeCmd.Connection = sqlconn;
                        if (spFile.DataTypeName.Equals("ntext"))
                        {
                            Logger.Info("inside ntext");
                            XmlReader reader1 = attachmentTypeCmd.ExecuteXmlReader();
                            if (reader1 != null)
                            {
                                while (reader1.Read())
                                {
                                    if (reader1.IsStartElement())
                                    {
                                        // FieldRef elements give Name and Field elements give
                                        // DisplayName, each paired with ColName. Pairs are added
                                        // to fieldDN and fieldCN together, so index i in both
                                        // lists refers to the same field. Elements missing either
                                        // attribute are skipped.
                                        if (reader1.Name.ToString().Equals("FieldRef") || reader1.Name.ToString().Equals("Field"))
                                        {
                                            switch (reader1.Name.ToString())
                                            {
                                                case "FieldRef":
                                                    string displayName = reader1["Name"];
                                                    string col_name = reader1["ColName"];
                                                    if (displayName != null && col_name != null)
                                                    {
                                                        fieldDN.Add(displayName);
                                                        fieldCN.Add(col_name);
                                                    }
                                                    break;
                                                case "Field":
                                                    if (reader1["DisplayName"] != null && reader1["ColName"] != null)
                                                    {
                                                        string dp_name = reader1["DisplayName"].ToString();
                                                        string colName = reader1["ColName"].ToString();
                                                        if (dp_name != null && colName != null)
                                                        {
                                                            fieldDN.Add(dp_name);
                                                            fieldCN.Add(colName);
                                                        }
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                }
                                reader1.Close();
                            }

                        }
                        else if (spFile.DataTypeName.Equals("varbinary"))
                        {
                            Logger.Info("inside vrbinary");
                            SqlDataReader reader1 = attachmentTypeCmd.ExecuteReader(System.Data.CommandBehavior.SequentialAccess);
                            if (reader1 != null)
                            {
                                while (reader1.Read())
                                {
                                    SqlBytes tpFieldsBytes = reader1.GetSqlBytes(reader1.GetOrdinal("tp_Fields"));
                                    Stream tpFieldsStream = tpFieldsBytes.Stream;
                                    // Skips the first 14 bytes of the stored value and inflates
                                    // the rest as raw deflate data.
                                    for (int i = 0; i < 14; i++)
                                        tpFieldsStream.ReadByte();
                                    DeflateStream df = new DeflateStream(tpFieldsStream, CompressionMode.Decompress, true);
                                    StreamReader sr1 = new StreamReader(df);
                                    // The inflated text is wrapped in <Root> so that a run of
                                    // sibling elements parses as a single XML document.
                                    tpFields = "<Root>" + sr1.ReadToEnd() + "</Root>";

                                    using (XmlReader reader = XmlReader.Create(new StringReader(tpFields)))
                                    {
                                        while (reader.Read())
                                        {
                                            if (reader.IsStartElement())
                                            {
                                                if (reader.Name.ToString().Equals("FieldRef") || reader.Name.ToString().Equals("Field"))
                                                {
                                                    switch (reader.Name.ToString())
                                                    {
                                                        case "FieldRef":
                                                            if (reader["Name"] != null && reader["ColName"] != null)
                                                            {
                                                                string displayName = reader["Name"].ToString();
                                                                string col_name = reader["ColName"].ToString();
                                                                if (displayName != null && col_name != null)
                                                                {
                                                                    fieldDN.Add(displayName);
                                                                    fieldCN.Add(col_name);
                                                                }
                                                            }
                                                            break;
                                                        case "Field":
                                                            if (reader["DisplayName"] != null && reader["ColName"] != null)
                                                            {
                                                                string dp_name = reader["DisplayName"].ToString();
                                                                string colName = reader["ColName"].ToString();
                                                                if (dp_name != null && colName != null)
                                                                {
                                                                    fieldDN.Add(dp_name);
                                                                    fieldCN.Add(colName);
                                                                }
                                                            }
                                                            break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            reader1.Close();
                            // The connection is closed here; the column loop below reopens it
                            // before each query.
                            sqlconn.Close();
                        }

                        // Reads one user-data column per field into htmContent, keeping it aligned
                        // with fieldCN and fieldDN. The column name is put into the SQL text
                        // because an identifier cannot be a parameter. The varbinary layout finds
                        // the row by tp_DocId; the ntext layout finds it by leaf name and list id.
                        foreach (string columnName in fieldCN)
                        {
                            SqlCommand sqlcmd1=null;
                            if (spFile.DataTypeName.Equals("varbinary"))
                            {
                                 sqlcmd1 = new SqlCommand("select " + columnName + "  from dbo.AllUserData where tp_DocId=@docId");
                                 sqlcmd1.Parameters.AddWithValue("@docId", spFile.DocID);
                            }
                            else
                            {
                                 sqlcmd1 = new SqlCommand("select " + columnName + "  from dbo.AllUserData where tp_LeafName=@leafName and tp_ListId=@listId");
                                 sqlcmd1.Parameters.AddWithValue("@leafName", (object)spFile.Title ?? DBNull.Value);
                                 sqlcmd1.Parameters.AddWithValue("@listId", (object)spFile.ListID ?? DBNull.Value);
                            }

                            if (sqlconn.State == System.Data.ConnectionState.Closed)
                            {
                                sqlconn.Open();
                            }
                            sqlcmd1.Connection = sqlconn;

                            SqlDataReader reader2 = sqlcmd1.ExecuteReader();
                            try
                            {
                                // one value per column, from the item's first row, so that the values line up with their fields
                                htmContent.Add(reader2.Read() ? reader2[columnName].ToString() : string.Empty);
                            }
                            catch (Exception er)
                            {
                                htmContent.Add(string.Empty);
                                Logger.Error("ERROR :: RRR :: " + er.Message);
                            }
                            finally
                            {
                                reader2.Close();
                            }
                        }
                        // Pairs display name i with value i and drops fields whose value is empty.
                        // For example, fields [Title, Body] with values ["", "<p>x</p>"] keep only
                        // Body. A repeated display name makes Dictionary.Add throw
                        // ArgumentException, which the outer catch rethrows.
                        for (int index = 0; index < fieldDN.Count; index++)
                        {
                            if (htmContent[index].Length > 0)
                            {
                                attachmentDictionary.Add(fieldDN[index], htmContent[index]);
                            }
                        }

                        // The running total of "Key:plainText" lengths is only logged; it is not
                        // sent with the request.
                        int content_length = 0;

                        foreach (KeyValuePair<string, string> item_data in attachmentDictionary)
                        {
                            RestoreSpData obj = new RestoreSpData();
                            string plainText = obj.GetPlainTextFromHtml(item_data.Value);
                            string item_content = item_data.Key + ":" + plainText;
                            content_length += item_content.Length;
                            Logger.Info("CONTENT LENGTH - " + content_length);
                        }

                        // Writes the main upload body as UTF-16 text, one "DisplayName:plainText"
                        // line per kept field, using Encoding.Unicode. GetPlainTextFromHtml is
                        // called again for each value rather than reusing the logging pass.
                        using (Stream stream1 = request.GetRequestStream())
                        using (StreamWriter sw = new StreamWriter(stream1, Encoding.Unicode))
                        {
                            RestoreSpData obj = new RestoreSpData();
                            foreach (KeyValuePair<string, string> item_data in attachmentDictionary)
                            {
                                string plainText = obj.GetPlainTextFromHtml(item_data.Value);
                                string item_content = item_data.Key + ":" + plainText;
                                Logger.Info("CONTENT - " + item_content);
                                sw.WriteLine(item_content);
                            }
                            sw.Close();
                        }
                        // Each attachment is a separate POST to
                        // lists/getbytitle(TargetLibrary)/items(idOnly)/AttachmentFiles/add. Each
                        // one gets a freshly fetched digest and credentials. The dictionary key is
                        // the stream's document id used in the SQL, and the value is the file
                        // name. These requests complete before the main upload's response is
                        // requested below.
                        if (attachmentList.Count > 0)
                        {
                            int x = 0;
                            Logger.Info("Inside Attached Files....." + attachmentList.Count);
                            foreach (KeyValuePair<string, string> attach_file in attachmentList)
                            {
                                string formDigestValue1 = GetFormDigestValue(spData.TargetSite, spData.Username, spData.Password);
                                string actionURL2 = spData.TargetSite;
                                actionURL2 += string.Format("/_api/web/lists/getbytitle('{0}')/items({1})/AttachmentFiles/add(FileName='{2}')", spData.TargetLibrary, idOnly, attach_file.Value);
                                HttpWebRequest request1 = (HttpWebRequest)WebRequest.Create(actionURL2);
                                request1.Method = "POST";
                                request1.Accept = "application/json;odata=verbose";
                                if (formDigestValue1.Length > 0)
                                {
                                    request1.Headers.Add("X-RequestDigest", formDigestValue1);
                                }
                                request1.ContentType = "application/json;odata=verbose";
                                request1.Credentials = GetNetworkCredentials(spData.Username, spData.Password);
                                SqlCommand sqlcmd1 = null;
                                // Attachment bytes come from AllDocStreams keyed by Id, or from
                                // DocStreams keyed by DocId, depending on the same
                                // content-database check as the main document.
                                if (isContentDB)
                                {
                                    sqlcmd1 = new SqlCommand("select ads.content,ads.Id, ads.Size from AllDocStreams ads where ads.Id = @docId", sqlconn);
                                }
                                else
                                {
                                    sqlcmd1 = new SqlCommand("select ads.content,ads.DocId, ads.Size from DocStreams ads where ads.DocId = @docId", sqlconn);
                                }
                                sqlcmd1.Parameters.AddWithValue("@docId", (object)attach_file.Key ?? DBNull.Value);
                                sqlcmd1.CommandTimeout = 0;
                                if (sqlconn.State == System.Data.ConnectionState.Closed)
                                {
                                    sqlconn.Open();
                                }
                                SqlDataReader reader1 = sqlcmd1.ExecuteReader(System.Data.CommandBehavior.SequentialAccess);
                                if (reader1 != null)
                                {
                                    using (Stream stream1 = request1.GetRequestStream())
                                    using (StreamWriter sw = new StreamWriter(stream1, new UnicodeEncoding(false, false)))
                                    {
                                        while (reader1.Read())
                                        {
                                            addContent = true;
                                            int bufferSize = 1048576;
                                            long outIndex = 0;
                                            long bytesReceived = 0;
                                            byte[] buffer = new byte[bufferSize];
                                            // Uses the same 1 MiB slicing as the document path:
                                            // reading stops after a slice shorter than the buffer.
                                            do
                                            {
                                                Array.Clear(buffer, 0, bufferSize);
                                                bytesReceived = reader1.GetBytes(0, outIndex, buffer, 0, bufferSize);
                                                outIndex += bytesReceived;
                                                sw.BaseStream.Write(buffer, 0, (int)bytesReceived);
                                            }

                                            while (bytesReceived == bufferSize);

                                        }
                                    }
                                    reader1.Close();
                                }
                                x++;

                                HttpWebResponse httpResponse1 = (HttpWebResponse)request1.GetResponse();
                                WebResponse res1 = request1.GetResponse();
                                Stream dataStream1 = res1.GetResponseStream();
                                StreamReader rdr1 = new StreamReader(dataStream1);
                                string json1 = rdr1.ReadToEnd();
                                rdr1.Close();
                            }
                        }
                    }
                }

                // Getting the response sends the main Files/add request. Its JSON body becomes the
                // return value. For a BaseType "1" item with a DocID, this happens only when
                // content rows were found.
                HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse();
                WebResponse res = request.GetResponse();
                Stream dataStream = res.GetResponseStream();
                StreamReader rdr = new StreamReader(dataStream);
                json = rdr.ReadToEnd();
                rdr.Close();
            }
            catch (WebException webEx)
            {
                Logger.Error("Web exception occured while creating file with rest api");
                throw webEx;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while creating file with rest api");
                SetErrorCode(dbconn.GetErrorCode());
                throw ex;
            }
            return json;
        }
        /// <summary>
        /// Uses serverURI as both ServerUrl and TargetSite and reports whether GetSite succeeded.
        /// Any failure in the digest, credentials or GET gives false and leaves UNABLE_TO_GET_SITE
        /// recorded unless an earlier code exists.
        /// </summary>
        public bool TestSharepointServerConnectionStatus(string serverURI, string username, string password)
        {
            SharepointServerData spData = new SharepointServerData();
            spData.Username = username;
            spData.Password = password;
            spData.ServerUrl = serverURI;
            spData.TargetSite = serverURI;
            Logger.Info("Test Connectivity for Sharepoint server");
            string response = GetSite(spData, out bool isExist);
            Logger.Info("SITE EXIST ---> "+ isExist);
            return isExist;
        }

        /// <summary>
        /// Restores the '=' padding that base64url leaves out, based on length mod 4. For example,
        /// "YWI" (length 3) becomes "YWI=" and "YQ" (length 2) becomes "YQ==". A remainder of 1 is
        /// only logged, so Convert.FromBase64String then throws FormatException, which is rethrown.
        /// Only padding is added; the characters are passed on unchanged, so they must belong to
        /// the standard base64 alphabet.
        /// </summary>
        private byte[] DecodeUrlSafeString(string encodedString)
        {
            byte[] decodedString = null;
            try
            {
                switch (encodedString.Length % 4)
                {
                    case 0: // No Action required
                        break;
                    case 2:
                        encodedString += "==";
                        break;
                    case 3:
                        encodedString += "=";
                        break;
                    default:
                        Logger.Error("Illegal base64url string!");
                        break;
                }

                decodedString = Convert.FromBase64String(encodedString);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while decoding base64URL string");
                throw ex;
            }

            return decodedString;
        }
    }
}
