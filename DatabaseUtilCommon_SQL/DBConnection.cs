/*
 * Finds and loads the SQL Server Management Objects assemblies from the folder of the running
 * assembly, so the rest of this class can drive SQL Server through reflection and `dynamic` calls.
 * Each constructor checks seven DLL paths; an empty path is filled from the application folder
 * when the file exists, otherwise the file name is queued as missing. If anything is missing, both
 * constructors record an error and return before loading any assembly; otherwise they load all
 * seven with `Assembly.LoadFile`. The second constructor then builds a connection and server
 * object through `createConnection` and `createServer`, and only when both are non-null does it
 * store the data and log file names. Failures are logged and recorded in `m_errorCode` and
 * `m_errorMessage` instead of being thrown, and `Initialize` clears the code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using ErrorHandling_SQL;

namespace DatabaseUtilCommon_SQL
{
    public partial class DBConnection
    {
        #region properties

        public bool isDatabaseAttached;
        /// <summary>
        /// Holds the latest failure text: either the composed list of missing DLLs or the message
        /// of a caught exception. Neither constructor clears it on success, and `Initialize` leaves
        /// it unchanged.
        /// </summary>
        public string m_errorMessage { get; set; }
        /// <summary>
        /// Set to `ErrorCode.DLL_NOT_FOUND` or `ErrorCode.EMPTY_SQL_SERVER_OBJECT` by the
        /// constructors and reset to 0 by `Initialize`. The empty-folder and null-connection exits
        /// return without touching it, so it stays at its previous value.
        /// </summary>
        private int m_errorCode;
        public const int USE_WINDOWS_AUTHENTICATION = 0;
        /// <summary>
        /// The two export groups reuse the values 1 and 2 (`EXPORTSCHEMA` equals `EXPORTASSQL`, and
        /// `EXPORTASDATA` equals `EXPORTASXLS`), so a number alone does not show which group it
        /// belongs to.
        /// </summary>
        public const int EXPORTSCHEMA = 1;
        public const int EXPORTASDATA = 2;
        public const int EXPORTASSQL = 1;
        public const int EXPORTASXLS = 2;
        public const string TABLE = "Table";
        public const string VIEW = "View";
        public const string STORED_PROCEDURE = "Stored Procedure";
        public const string USER = "User";
        public const string CREATE = "CREATE";
        private static int sheetno;
        public bool databaseDoesNotExist;
        public System.Reflection.PropertyInfo[] SMOProperties { get; set; }
        public System.Reflection.MethodInfo AttachDB { get; set; }
        /// <summary>
        /// The backing fields start as empty strings and nothing assigns them before a constructor
        /// body runs, so each constructor always probes the folder. Setting a path later does not
        /// reload the assembly.
        /// </summary>
        public string MicrosoftSqlServerSmoPath { get => microsoftSqlServerSmoPath; set => microsoftSqlServerSmoPath = value; }

        public string MicrosoftSqlServerSqlClrProviderPath { get => microsoftSqlServerSqlClrProviderPath; set => microsoftSqlServerSqlClrProviderPath = value; }

        public string MicrosoftSqlServerSmoExtendedPath { get => microsoftSqlServerSmoExtendedPath; set => microsoftSqlServerSmoExtendedPath = value; }

        public string MicrosoftSqlServerSqlEnumPath { get => microsoftSqlServerSqlEnumPath; set => microsoftSqlServerSqlEnumPath = value; }

        public string MicrosoftSqlServerConnectionInfoPath { get => microsoftSqlServerConnectionInfoPath; set => microsoftSqlServerConnectionInfoPath = value; }

        public string MicrosoftSqlServerDmfPath { get => microsoftSqlServerDmfPath; set => microsoftSqlServerDmfPath = value; }

        public string MicrosoftSqlServerManagementSdkSfcPath { get => microsoftSqlServerManagementSdkSfcPath; set => microsoftSqlServerManagementSdkSfcPath = value; }

        /// <summary>
        /// These assemblies stay null when any DLL is missing. If one `LoadFile` call throws, the
        /// assemblies loaded before it remain set and the later ones stay null.
        /// </summary>
        protected System.Reflection.Assembly SmoDll { get; set; }
        protected System.Reflection.Assembly SmoExtendedDll { get; set; }
        protected System.Reflection.Assembly SqlEnumDll { get; set; }
        protected System.Reflection.Assembly ServerConnectionInfoDll { get; set; }
        protected System.Reflection.Assembly ServerDmfDll { get; set; }
        protected System.Reflection.Assembly ServerManagementSdkSfcDll { get; set; }
        protected System.Reflection.Assembly SqlClrProviderDll { get; set; }
        protected System.Type ServerType { get; set; }
        /// <summary>
        /// Collects the names of DLLs that were not found during one constructor run. It is cleared
        /// after the error message is built, so it is empty again once reporting finishes.
        /// </summary>
        private List<string> dllNotFoundList = new List<string>();
        /// <summary>
        /// Declared `dynamic` so member access on the server object is resolved at run time against
        /// whatever type `createServer` returns. Only the second constructor assigns it.
        /// </summary>
        protected dynamic oServer;
        protected Dictionary<string, string> filePathWithSharedFolderName = new Dictionary<string, string>();
        protected Dictionary<string, string> filePathWithMappedDrive = new Dictionary<string, string>();
        public List<RenameTable> renameTableList = new List<RenameTable>();
        private List<string> matchingTable = new List<string>();
        private static string ServerInstanceName;
        private string microsoftSqlServerSmoPath = "";
        private string microsoftSqlServerSmoExtendedPath = "";
        private string microsoftSqlServerSqlEnumPath = "";
        private string microsoftSqlServerConnectionInfoPath = "";
        private string microsoftSqlServerDmfPath = "";
        private string microsoftSqlServerManagementSdkSfcPath = "";
        private string microsoftSqlServerSqlClrProviderPath = "";
        /// <summary>
        /// The data and log file names are assigned only after both the connection and server
        /// objects exist, so any earlier failure leaves them as empty strings.
        /// </summary>
        protected string l_mdfFileName = string.Empty;
        protected string l_ldfFileName = string.Empty;
        protected string m_originalMdfFileName = string.Empty;
        protected string m_originalLdfFileName = string.Empty;

        public string l_fileNameAlone = string.Empty;
        public string l_fileName = string.Empty;
        public int dbiVersion = -1;
        public string l_instName = string.Empty;
        public string ServerInstanceDetach = string.Empty;
        public bool isLocalInstance = true;

        /// <summary>
        /// Maps each listed character, stored as a string key, to a numeric string. Lookups match
        /// whole strings, so the slash entry matches only the two-character key "//" and not a
        /// single slash.
        /// </summary>
        protected Dictionary<string, string> Specialchar = new Dictionary<string, string>
        {
            {"\\", "92" },
            {"//", "47" },
            {"*", "42" },
            {":", "58" },
            {"?", "63" },
            {"\"", "34" },
            {"<", "60" },
            {">", "62" },
            {"|", "124" }
        };

        #endregion
        /// <summary>
        /// Prepares only the assemblies and opens no connection. Callers should check `m_errorCode`
        /// and `m_errorMessage` afterwards, because no failure is thrown.
        /// </summary>
        public DBConnection()
        {

            try
            {
                // `Path.GetDirectoryName` returns null for a root path, and `IsNullOrEmpty` covers
                // that case. The early return sets only the message, so `m_errorCode` keeps its
                // default of zero.
                string l_applicationPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(l_applicationPath))
                {
                    m_errorMessage = "Granular Application Path is empty";
                    Logger.Error(m_errorMessage);
                    return;
                }

                // Each of the seven blocks that follow uses the same pattern. For example, if
                // `Microsoft.SqlServer.Dmf.dll` is absent, its name is added to `dllNotFoundList`
                // and `MicrosoftSqlServerDmfPath` stays "".
                if (MicrosoftSqlServerSmoPath == string.Empty)
                {
                    if (File.Exists(Path.Combine(l_applicationPath, "Microsoft.SqlServer.Smo.dll")))
                    {
                        MicrosoftSqlServerSmoPath = Path.Combine(l_applicationPath, "Microsoft.SqlServer.Smo.dll");
                    }
                    else
                    {
                        dllNotFoundList.Add("Microsoft.SqlServer.Smo.dll");
                    }
                }

                if (MicrosoftSqlServerSmoExtendedPath == string.Empty)
                {
                    if (File.Exists(Path.Combine(l_applicationPath, "Microsoft.SqlServer.SmoExtended.dll")))
                    {
                        MicrosoftSqlServerSmoExtendedPath = Path.Combine(l_applicationPath, "Microsoft.SqlServer.SmoExtended.dll");
                    }
                    else
                    {
                        dllNotFoundList.Add("Microsoft.SqlServer.SmoExtended.dll");
                    }
                }

                if (MicrosoftSqlServerSqlEnumPath == string.Empty)
                {
                    if (File.Exists(Path.Combine(l_applicationPath, "Microsoft.SqlServer.SqlEnum.dll")))
                    {
                        MicrosoftSqlServerSqlEnumPath = Path.Combine(l_applicationPath, "Microsoft.SqlServer.SqlEnum.dll");
                    }
                    else
                    {
                        dllNotFoundList.Add("Microsoft.SqlServer.SqlEnum.dll");
                    }
                }

                if (MicrosoftSqlServerConnectionInfoPath == string.Empty)
                {
                    if (File.Exists(Path.Combine(l_applicationPath, "Microsoft.SqlServer.ConnectionInfo.dll")))
                    {
                        MicrosoftSqlServerConnectionInfoPath = Path.Combine(l_applicationPath, "Microsoft.SqlServer.ConnectionInfo.dll");
                    }
                    else
                    {
                        dllNotFoundList.Add("Microsoft.SqlServer.ConnectionInfo.dll");
                    }
                }

                if (MicrosoftSqlServerDmfPath == string.Empty)
                {
                    if (File.Exists(Path.Combine(l_applicationPath, "Microsoft.SqlServer.Dmf.dll")))
                    {
                        MicrosoftSqlServerDmfPath = Path.Combine(l_applicationPath, "Microsoft.SqlServer.Dmf.dll");
                    }
                    else
                    {
                        dllNotFoundList.Add("Microsoft.SqlServer.Dmf.dll");
                    }
                }

                if (MicrosoftSqlServerManagementSdkSfcPath == string.Empty)
                {
                    if (File.Exists(Path.Combine(l_applicationPath, "Microsoft.SqlServer.Management.Sdk.Sfc.dll")))
                    {
                        MicrosoftSqlServerManagementSdkSfcPath = Path.Combine(l_applicationPath, "Microsoft.SqlServer.Management.Sdk.Sfc.dll");
                    }
                    else
                    {
                        dllNotFoundList.Add("Microsoft.SqlServer.Management.Sdk.Sfc.dll");
                    }
                }

                if (MicrosoftSqlServerSqlClrProviderPath == string.Empty)
                {
                    if (File.Exists(Path.Combine(l_applicationPath, "Microsoft.SqlServer.SqlClrProvider.dll")))
                    {
                        MicrosoftSqlServerSqlClrProviderPath = Path.Combine(l_applicationPath, "Microsoft.SqlServer.SqlClrProvider.dll");
                    }
                    else
                    {
                        dllNotFoundList.Add("Microsoft.SqlServer.SqlClrProvider.dll");
                    }
                }

                // Loading is all or nothing: one missing file stops all seven loads. With two
                // files missing, the message is the header, a blank line, then the two names
                // separated by `Environment.NewLine`.
                if (dllNotFoundList.Count != 0)
                {
                    m_errorCode = ErrorCode.DLL_NOT_FOUND;
                    m_errorMessage = "The following dll's are not found in SQL Server Installation Path" + "\n\n"
                                        + string.Join(Environment.NewLine, dllNotFoundList);
                    Logger.Error(m_errorMessage);
                    // The list is cleared once its contents are in the message, so a later run on
                    // the same object does not report stale names.
                    dllNotFoundList.Clear();
                    return;
                }

                Logger.Info("Going to Load Runtime Library for fetching sql instances");
                // `LoadFile` loads the file at that exact path. A bad or unreadable image throws,
                // and the catch below records the failure as `DLL_NOT_FOUND`.
                SmoDll = System.Reflection.Assembly.LoadFile(MicrosoftSqlServerSmoPath);
                SmoExtendedDll = System.Reflection.Assembly.LoadFile(MicrosoftSqlServerSmoExtendedPath);
                SqlEnumDll = System.Reflection.Assembly.LoadFile(MicrosoftSqlServerSqlEnumPath);
                ServerConnectionInfoDll = System.Reflection.Assembly.LoadFile(MicrosoftSqlServerConnectionInfoPath);
                ServerDmfDll = System.Reflection.Assembly.LoadFile(MicrosoftSqlServerDmfPath);
                ServerManagementSdkSfcDll = System.Reflection.Assembly.LoadFile(MicrosoftSqlServerManagementSdkSfcPath);
                SqlClrProviderDll = System.Reflection.Assembly.LoadFile(MicrosoftSqlServerSqlClrProviderPath);
            }
            catch (Exception ex)
            {
                Logger.Error(" ERROR :: Exception occured while creating DB connection " + ex.Message);
                // Every exception in this constructor is reported as `DLL_NOT_FOUND`, including
                // errors raised while reading the application path.
                m_errorCode = ErrorCode.DLL_NOT_FOUND;
                m_errorMessage = ex.Message;
            }

        }
        /// <summary>
        /// Runs the same assembly probe as the first constructor, then connects to `_instanceName`
        /// and keeps the server object. The data and log file names are stored only when the
        /// connection and server objects are created successfully.
        /// </summary>
        public DBConnection(string _mdffileName, string _ldffileName, string _filenamealone, string _instanceName, bool useWindowsAuth, string sqlUname, string sqlPassword)
        {
            try
            {
              
                // This path check and the seven DLL blocks match the first constructor; only the
                // log text before loading differs.
                string l_applicationPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(l_applicationPath))
                {
                    m_errorMessage = "Granular Application Path is empty";
                    Logger.Error(m_errorMessage);
                    return;
                }

                if (MicrosoftSqlServerSmoPath == string.Empty)
                {
                    if (File.Exists(Path.Combine(l_applicationPath, "Microsoft.SqlServer.Smo.dll")))
                    {
                        MicrosoftSqlServerSmoPath = Path.Combine(l_applicationPath, "Microsoft.SqlServer.Smo.dll");
                    }
                    else
                    {
                        dllNotFoundList.Add("Microsoft.SqlServer.Smo.dll");
                    }
                }

                if (MicrosoftSqlServerSmoExtendedPath == string.Empty)
                {
                    if (File.Exists(Path.Combine(l_applicationPath, "Microsoft.SqlServer.SmoExtended.dll")))
                    {
                        MicrosoftSqlServerSmoExtendedPath = Path.Combine(l_applicationPath, "Microsoft.SqlServer.SmoExtended.dll");
                    }
                    else
                    {
                        dllNotFoundList.Add("Microsoft.SqlServer.SmoExtended.dll");
                    }
                }

                if (MicrosoftSqlServerSqlEnumPath == string.Empty)
                {
                    if (File.Exists(Path.Combine(l_applicationPath, "Microsoft.SqlServer.SqlEnum.dll")))
                    {
                        MicrosoftSqlServerSqlEnumPath = Path.Combine(l_applicationPath, "Microsoft.SqlServer.SqlEnum.dll");
                    }
                    else
                    {
                        dllNotFoundList.Add("Microsoft.SqlServer.SqlEnum.dll");
                    }
                }

                if (MicrosoftSqlServerConnectionInfoPath == string.Empty)
                {
                    if (File.Exists(Path.Combine(l_applicationPath, "Microsoft.SqlServer.ConnectionInfo.dll")))
                    {
                        MicrosoftSqlServerConnectionInfoPath = Path.Combine(l_applicationPath, "Microsoft.SqlServer.ConnectionInfo.dll");
                    }
                    else
                    {
                        dllNotFoundList.Add("Microsoft.SqlServer.ConnectionInfo.dll");
                    }
                }

                if (MicrosoftSqlServerDmfPath == string.Empty)
                {
                    if (File.Exists(Path.Combine(l_applicationPath, "Microsoft.SqlServer.Dmf.dll")))
                    {
                        MicrosoftSqlServerDmfPath = Path.Combine(l_applicationPath, "Microsoft.SqlServer.Dmf.dll");
                    }
                    else
                    {
                        dllNotFoundList.Add("Microsoft.SqlServer.Dmf.dll");
                    }
                }

                if (MicrosoftSqlServerManagementSdkSfcPath == string.Empty)
                {
                    if (File.Exists(Path.Combine(l_applicationPath, "Microsoft.SqlServer.Management.Sdk.Sfc.dll")))
                    {
                        MicrosoftSqlServerManagementSdkSfcPath = Path.Combine(l_applicationPath, "Microsoft.SqlServer.Management.Sdk.Sfc.dll");
                    }
                    else
                    {
                        dllNotFoundList.Add("Microsoft.SqlServer.Management.Sdk.Sfc.dll");
                    }
                }

                if (MicrosoftSqlServerSqlClrProviderPath == string.Empty)
                {
                    if (File.Exists(Path.Combine(l_applicationPath, "Microsoft.SqlServer.SqlClrProvider.dll")))
                    {
                        MicrosoftSqlServerSqlClrProviderPath = Path.Combine(l_applicationPath, "Microsoft.SqlServer.SqlClrProvider.dll");
                    }
                    else
                    {
                        dllNotFoundList.Add("Microsoft.SqlServer.SqlClrProvider.dll");
                    }
                }

                // Returns before `createConnection` is called, so with any DLL missing, `oServer`
                // stays null and the file names stay empty.
                if (dllNotFoundList.Count != 0)
                {
                    m_errorCode = ErrorCode.DLL_NOT_FOUND;
                    m_errorMessage = "The following dll's are not found in SQL Server Installation Path" + "\n\n"
                                        + string.Join(Environment.NewLine, dllNotFoundList);
                    Logger.Error(m_errorMessage);
                    dllNotFoundList.Clear();
                    return;
                }

                Logger.Info("Going to Load Runtime Library for Sql recovery");
                SmoDll = System.Reflection.Assembly.LoadFile(MicrosoftSqlServerSmoPath);
                SmoExtendedDll = System.Reflection.Assembly.LoadFile(MicrosoftSqlServerSmoExtendedPath);
                SqlEnumDll = System.Reflection.Assembly.LoadFile(MicrosoftSqlServerSqlEnumPath);
                ServerConnectionInfoDll = System.Reflection.Assembly.LoadFile(MicrosoftSqlServerConnectionInfoPath);
                ServerDmfDll = System.Reflection.Assembly.LoadFile(MicrosoftSqlServerDmfPath);
                ServerManagementSdkSfcDll = System.Reflection.Assembly.LoadFile(MicrosoftSqlServerManagementSdkSfcPath);
                SqlClrProviderDll = System.Reflection.Assembly.LoadFile(MicrosoftSqlServerSqlClrProviderPath);


              // With Windows authentication the supplied user name and password are ignored and
              // empty strings are passed instead; only SQL authentication forwards them.
              dynamic Conn = null;
                if (!useWindowsAuth)
                {
                    Conn = createConnection(_instanceName, useWindowsAuth, sqlUname, sqlPassword);
                }
                else
                {
                    Conn = createConnection(_instanceName, useWindowsAuth, "", "");
                }

                // This exit and the null-server exit below only log. They set no error code or
                // message, so a caller sees whatever `m_errorCode` already held.
                if (Conn == null)
                {
                    Logger.Error("ServerConnection Object is Null/Empty");
                    return;
                }
                // `createServer` receives the connection object just built. The server is kept in
                // `oServer` for the later SMO calls made through `dynamic` dispatch.
                oServer = createServer(Conn);
                
                if (oServer == null)
                {
                    Logger.Error("oServer object is empty/Null");
                    return;
                }

                // These fields are assigned last, so non-empty file names mean the assemblies
                // loaded and both the connection and server objects were created.
                l_mdfFileName = _mdffileName;
                l_ldfFileName = _ldffileName;
                l_fileNameAlone = _filenamealone;
                
            }
            catch (Exception ex)
            {
                Logger.Error(" ERROR :: Exception occured while creating DB connection " + ex.Message);
                // Any exception here is reported as `EMPTY_SQL_SERVER_OBJECT`, even one thrown by
                // `LoadFile`. This differs from the first constructor, which reports
                // `DLL_NOT_FOUND` in the same situation.
                m_errorCode = ErrorCode.EMPTY_SQL_SERVER_OBJECT;
                m_errorMessage = ex.Message;
            }
        }
        /// <summary>
        /// Clears only the error code. The error message, the loaded assemblies, `oServer` and the
        /// stored file names are left unchanged.
        /// </summary>
        public void Initialize()
        {
            m_errorCode = 0;
        }
    }
}
