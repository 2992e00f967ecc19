/*
 * Attaches a SharePoint-style content database from MDF and LDF files to a local or remote SQL
 * Server instance, reads webs, lists, documents and attachments from it with ADO.NET, and detaches
 * it again. The SQL Server Management Objects (SMO) assemblies are loaded at run time by
 * reflection from the executing assembly's directory. The seven-argument constructor builds a
 * ServerConnection and an SMO Server, which it keeps in the dynamic field oServer. Attach stores
 * the instance in ServerInstanceDetach, and every query uses it with the database name
 * l_fileNameAlone as data source and initial catalog, using the login stored by Initialize if one
 * was given. Detach reverses the attach and, for a remote instance, the drive mappings, shares and
 * permissions that MountSqlDb set up. Errors go to m_errorCode, where SetErrorCode keeps the first
 * nonzero code but several paths assign it directly.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Drawing;
using System.Reflection;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Management;
using ErrorHandling_Share;

namespace DatabaseUtilCommon
{
    /// <summary>
    /// An instance is tied to one database. The file paths and name come from the seven-argument
    /// constructor, and Attach, the query methods and Detach all read them from fields. The usual
    /// call order is constructor, then Initialize when a SQL login is wanted, then Attach, then
    /// queries, then Detach.
    /// </summary>
    public class DBConnection
    {
        public static int connectionCount = 0;

        /// <summary>
        /// Zero means no error is recorded. SetErrorCode writes only while the value is zero, but
        /// Attach, Detach, GetSqlInstances and the out arguments of MountSqlDb calls assign it
        /// directly and can replace an earlier code.
        /// </summary>
        private int m_errorCode;

        #region MS_SQL Dll Path declaration, Loading Dla, objects

        #region DllPath
        /// <summary>
        /// All six path fields start empty, and both constructors fill a path only while it is
        /// empty. At construction each therefore becomes the DLL name joined to the executing
        /// assembly's directory, for example C:\App gives C:\App\Microsoft.SqlServer.Smo.dll.
        /// </summary>
        private string Microsoft_SqlServer_Smo_Path = "";
        private string Microsoft_SqlServer_SmoExtended_Path = "";
        private string Microsoft_SqlServer_SqlEnum_Path = "";
        private string Microsoft_SqlServer_ConnectionInfo_Path = "";
        private string Microsoft_SqlServer_Dmf_Path = "";
        private string Microsoft_SqlServer_Management_Sdk_Sfc_Path = "";

        /// <summary>
        /// Collects the DLL names the constructor could not find. The names are turned into
        /// m_errorMessage and the list is then cleared, so it is empty again once construction
        /// ends.
        /// </summary>
        private List<string> dllNotFound = new List<string>();

        /// <summary>
        /// Highest SqlServer DLL Version Path could be resolved by GAT
        /// Default is Microsoft.SqlServer.Smo.dll Path
        /// Which will be used to determine the actual Path of All Required SqlServer SDK Dll's
        /// </summary>
        public string SmoDLLPath
        {
            get
            {
                return Microsoft_SqlServer_Smo_Path;
            }

            // Setting a path after construction only changes the stored string. The assemblies
            // were already loaded by the constructor from the value it computed, and nothing here
            // loads them again.
            set
            {
                Microsoft_SqlServer_Smo_Path = value;
            }
        }

        /// <summary>
        /// Highest SqlServer DLL Version Path could be resolved by GAT
        /// Default is Microsoft.SqlServer.SmoExtended.dll Path
        /// Which will be used to determine the actual Path of All Required SqlServer SDK Dll's
        /// </summary>
        public string SmoExtDLLPath
        {
            get
            {
                return Microsoft_SqlServer_SmoExtended_Path;
            }

            set
            {
                Microsoft_SqlServer_SmoExtended_Path = value;
            }
        }

        /// <summary>
        /// Highest SqlServer DLL Version Path could be resolved by GAT
        /// Default is Microsoft.SqlServer.SqlEnum.dll Path
        /// Which will be used to determine the actual Path of All Required SqlServer SDK Dll's
        /// </summary>
        public string SqlEnumDLLPath
        {
            get
            {
                return Microsoft_SqlServer_SqlEnum_Path;
            }

            set
            {
                Microsoft_SqlServer_SqlEnum_Path = value;
            }
        }

        /// <summary>
        /// Highest SqlServer DLL Version Path could be resolved by GAT
        /// Default is Microsoft.SqlServer.ConnectionInfo.dll Path
        /// Which will be used to determine the actual Path of All Required SqlServer SDK Dll's
        /// </summary>
        public string ConnInfoDLLPath
        {
            get
            {
                return Microsoft_SqlServer_ConnectionInfo_Path;
            }

            set
            {
                Microsoft_SqlServer_ConnectionInfo_Path = value;
            }
        }

        /// <summary>
        /// Highest SqlServer DLL Version Path could be resolved by GAT
        /// Default is Microsoft.SqlServer.Dmf.dll Path
        /// Which will be used to determine the actual Path of All Required SqlServer SDK Dll's
        /// </summary>
        public string DmfDLLPath
        {
            get
            {
                return Microsoft_SqlServer_Dmf_Path;
            }

            set
            {
                Microsoft_SqlServer_Dmf_Path = value;
            }
        }

        /// <summary>
        /// Highest SqlServer DLL Version Path could be resolved by GAT
        /// Default is Microsoft.SqlServer.Management.Sdk.Sfc.dll Path
        /// Which will be used to determine the actual Path of All Required SqlServer SDK Dll's
        /// </summary>
        public string SdkSfcDLLPath
        {
            get
            {
                return Microsoft_SqlServer_Management_Sdk_Sfc_Path;
            }

            set
            {
                Microsoft_SqlServer_Management_Sdk_Sfc_Path = value;
            }
        }
        #endregion

        #region Loaded Assemblies Variables Declaration
        /// <summary>
        /// Holds Loaded Runtime Assembly for Microsoft.SqlServer.Smo.dll
        /// </summary>
        protected Assembly SmoDll { get; set; }

        /// <summary>
        /// Holds Loaded Runtime Assembly for Microsoft.SqlServer.SmoExtended.dll
        /// </summary>
        protected Assembly SmoExtendedDll { get; set; }

        /// <summary>
        /// Holds Loaded Runtime Assembly for Microsoft.SqlServer.SqlEnum.dll
        /// </summary>
        protected Assembly SqlEnumDll { get; set; }

        /// <summary>
        /// Holds Loaded Runtime Assembly for Microsoft.SqlServer.ConnectionInfo.dll
        /// </summary>
        protected Assembly ServerConnectionInfoDll { get; set; }

        /// <summary>
        /// Holds Loaded Runtime Assembly for Microsoft.SqlServer.Dmf.dll
        /// </summary>
        protected Assembly ServerDmfDll { get; set; }

        /// <summary>
        /// Holds Loaded Runtime Assembly for Microsoft.SqlServer.Management.Sdk.Sfc.dll
        /// </summary>
        protected Assembly ServerManagementSdkSfcDll { get; set; }

        /// <summary>
        /// Holds Server Type Information
        /// </summary>
        protected Type ServerType { get; set; }

        /// <summary>
        /// Hold Microsoft_SqlServer_Management_Smo_Server object instance, This is the core object through which
        /// DLL interactions are performed.
        /// </summary>
        protected dynamic oServer;

        /// <summary>
        /// Exposes the late-bound SMO Server built by the seven-argument constructor. It is null
        /// after the parameterless constructor and after any failure to build the connection or the
        /// server.
        /// </summary>
        public object Server
        {
            get { return oServer; }
        }

        #endregion Loaded Assemblies Variables Declaration

        #endregion

        #region Variable Declaration

        /// <summary>
        /// Filled by Attach from MountSqlDb for a remote instance. It is read again by Attach's
        /// failure cleanup and by Detach to remove the shares.
        /// </summary>
        protected Dictionary<string, string> filePathWithSharedFolderName = new Dictionary<string, string>();
        /// <summary>
        /// Maps each original MDF or LDF path to the drive prefix that Attach joins with the file
        /// name. Detach walks its values to delete those drive mappings.
        /// </summary>
        protected Dictionary<string, string> filePathWithMappedDrive = new Dictionary<string, string>();

        /// <summary>
        /// Copies of the file paths as first given, taken at the start of Attach before the remote
        /// branch rewrites the working paths. Failure cleanup and Detach use them to reach the
        /// source files and their folders.
        /// </summary>
        protected string m_originalMdfFileName = string.Empty, m_originalLdfFileName = string.Empty;

        protected string mappedNetWorkDrive = string.Empty;

        /// <summary>
        /// Shared by GetAttachmentsId and GetAttachments, and each assigns it a new connection.
        /// GetAttachmentsId closes its own connection before calling GetAttachments, which then
        /// replaces the field.
        /// </summary>
        SqlConnection conn;

        private List<string> Versionslist;

        public static Dictionary<int, string> sqlVersionMap = new Dictionary<int, string>();

        /// <summary>
        /// These start as the paths passed to the seven-argument constructor. For a remote instance
        /// Attach replaces them with mapped-drive paths, and AttachDatabase receives whatever these
        /// hold at that point.
        /// </summary>
        protected string l_mdfFileName = string.Empty;
        protected string l_ldfFileName = string.Empty;

        /// <summary>
        /// The database name. Attach attaches under it, ConnectSQLString uses it as the initial
        /// catalog, and Detach and ContentDBCheck look the database up by it.
        /// </summary>
        public string l_fileNameAlone = string.Empty;

        protected string m_BaseDirectory = string.Empty;
        /// <summary>
        /// Set by Attach to the MDF file name without folder or extension and returned by
        /// GetDatabaseName. It stays empty until Attach has run.
        /// </summary>
        protected string l_fileName = string.Empty;

        public int dbiVersion = -1;

        public Dictionary<string, string> versioninstance = new Dictionary<string, string>();

        public string ServerVersion = string.Empty;
        /// <summary>
        /// Set by Attach to the instance name. Every query method connects to it through
        /// ConnectSQLString, so it has to be set by Attach before any query method is called.
        /// </summary>
        public string ServerInstanceDetach = string.Empty;
        public string Servicename = string.Empty;

        /// <summary>
        /// Defaults to true and is overwritten by each Attach. When it is false, Detach also
        /// deletes drive mappings, shares and the permissions added for the mount.
        /// </summary>
        public bool isLocalInstance = true;
        public string l_instName = string.Empty;

        private bool isLocalStage = true;
        public static string DBFileName = string.Empty;

        public string m_errorMessage { get; set; }
        /// <summary>
        /// Returns the current working path. After a remote Attach this is the mapped-drive path
        /// rather than the one passed to the constructor.
        /// </summary>
        public string LoadedmdfFile
        {
            get { return l_mdfFileName; }
            set { l_mdfFileName = value; }
        }

        public string LoadedldfFile
        {
            get { return l_ldfFileName; }
            set { l_ldfFileName = value; }
        }
        /// <summary>
        /// These System.ComponentModel attributes only affect designers such as a property grid.
        /// Code can still assign the property through its setter.
        /// </summary>
        [Browsable(true), ReadOnly(true), Category("File System")]
        [Description("The output directory for all created scripts."), DefaultValue(false)]
        public string BaseDirectory
        {
            get { return m_BaseDirectory; }
            set { m_BaseDirectory = value; }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Set only by Initialize. ConnectSQLString uses SQL authentication only when both the user
        /// name and the password held here are non-empty.
        /// </summary>
        private string sqlUsername = string.Empty;
        private string sqlPassword = string.Empty;
        private string winUsername = string.Empty;
        private string winPassword = string.Empty;

        /// <summary>
        /// Parameterless Library Loader Constructor
        /// </summary>
        public DBConnection()
        {
            try
            {
                // The SMO DLLs are looked for in the same directory as the running assembly.
                string assemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                // If no directory can be derived, the constructor returns with nothing loaded and
                // no error code set. SmoDll and the other assembly properties then stay null.
                if (string.IsNullOrEmpty(assemblyPath))
                {
                    m_errorMessage = "Granular Application Path is empty";
                    Logger.Error(m_errorMessage);
                    return;
                }


                // The paths are always empty here because the field initializers run first, so
                // each branch always runs. A missing file is recorded rather than thrown, so all
                // missing DLLs are reported together in one message.
                if (SmoDLLPath == string.Empty)
                {
                    SmoDLLPath = Path.Combine(assemblyPath, "Microsoft.SqlServer.Smo.dll");

                    if (!File.Exists(SmoDLLPath))
                    {
                        dllNotFound.Add("Microsoft.SqlServer.Smo.dll");
                    }

                    Logger.Info("<DBConnection> DBConnection :: Loading DLL :: " + SmoDLLPath);
                }

                if (SmoExtDLLPath == string.Empty)
                {
                    SmoExtDLLPath = Path.Combine(assemblyPath, "Microsoft.SqlServer.SmoExtended.dll");

                    if (!File.Exists(SmoExtDLLPath))
                    {
                        dllNotFound.Add("Microsoft.SqlServer.SmoExtended.dll");
                    }
                    Logger.Info("<DBConnection> DBConnection :: Loading DLL :: " + SmoExtDLLPath);
                }

                if (SqlEnumDLLPath == string.Empty)
                {
                    SqlEnumDLLPath = Path.Combine(assemblyPath, "Microsoft.SqlServer.SqlEnum.dll");

                    if (!File.Exists(SqlEnumDLLPath))
                    {
                        dllNotFound.Add("Microsoft.SqlServer.SqlEnum.dll");
                    }
                    Logger.Info("<DBConnection> DBConnection :: Loading DLL :: " + SqlEnumDLLPath);
                }

                if (ConnInfoDLLPath == string.Empty)
                {
                    ConnInfoDLLPath = Path.Combine(assemblyPath, "Microsoft.SqlServer.ConnectionInfo.dll");

                    if (!File.Exists(ConnInfoDLLPath))
                    {
                        dllNotFound.Add("Microsoft.SqlServer.ConnectionInfo.dll");
                    }
                    Logger.Info("<DBConnection> DBConnection :: Loading DLL :: " + ConnInfoDLLPath);
                }

                if (DmfDLLPath == string.Empty)
                {
                    DmfDLLPath = Path.Combine(assemblyPath, "Microsoft.SqlServer.Dmf.dll");

                    if (!File.Exists(DmfDLLPath))
                    {
                        dllNotFound.Add("Microsoft.SqlServer.Dmf.dll");
                    }
                    Logger.Info("<DBConnection> DBConnection :: Loading DLL :: " + DmfDLLPath);
                }

                if (SdkSfcDLLPath == string.Empty)
                {
                    SdkSfcDLLPath = Path.Combine(assemblyPath, "Microsoft.SqlServer.Management.Sdk.Sfc.dll");

                    if (!File.Exists(SdkSfcDLLPath))
                    {
                        dllNotFound.Add("Microsoft.SqlServer.Management.Sdk.Sfc.dll");
                    }
                    Logger.Info("<DBConnection> DBConnection :: Loading DLL :: " + SdkSfcDLLPath);
                }

                // Loading happens only when all six files exist; if one is missing, none are
                // loaded. Later calls that use ServerConnectionInfoDll or SmoDll then fail inside
                // their own catch blocks, and GetSqlInstances returns early through its null
                // check.
                if (dllNotFound.Count != 0)
                {
                    SetErrorCode(ErrorCode.DLL_NOT_FOUND);
                    // For example, if the Dmf and Sfc DLLs are missing, the message lists those
                    // two file names on separate lines under the heading.
                    m_errorMessage = "The following dll's are not found in SQL Server Installation Path\n\n" +
                                     string.Format(string.Join(Environment.NewLine, dllNotFound));
                    Logger.Error(m_errorMessage);
                    dllNotFound.Clear();
                }
                else
                {
                    Logger.Info("Going to Load Runtime Library for fetching sql instances");
                    // Assembly.LoadFile loads each file from its exact path. If any load fails,
                    // the assemblies before it stay loaded and control goes to the catch below,
                    // which sets no error code.
                    SmoDll = Assembly.LoadFile(SmoDLLPath);
                    SmoExtendedDll = Assembly.LoadFile(SmoExtDLLPath);
                    SqlEnumDll = Assembly.LoadFile(SqlEnumDLLPath);
                    ServerConnectionInfoDll = Assembly.LoadFile(ConnInfoDLLPath);
                    ServerDmfDll = Assembly.LoadFile(DmfDLLPath);
                    ServerManagementSdkSfcDll = Assembly.LoadFile(SdkSfcDLLPath);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends construction with only a log entry. Callers see the failure
                // only as null assembly properties and a null Server.
                Logger.Error("Exception occured while loading runtime library -->" + ex);
            }
        }

        /// <summary>
        /// Constructor that loads the runtime library and connects to the given instance
        /// </summary>
        /// <param name="_mdffileName"></param>
        /// <param name="_ldffileName"></param>
        /// <param name="_filenamealone"></param>
        /// <param name="_instanceName"></param>
        /// <param name="useWindowsAuth"></param>
        /// <param name="sqlUname"></param>
        /// <param name="sqlPassword"></param>
        public DBConnection(string _mdffileName, string _ldffileName, string _filenamealone, string _instanceName,
            bool useWindowsAuth, string sqlUname, string sqlPassword)
        {
            try
            {
                string assemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                if (string.IsNullOrEmpty(assemblyPath))
                {
                    m_errorMessage = "Granular Application Path is empty";
                    Logger.Error(m_errorMessage);
                    return;
                }


                // The discovery of paths and the rules for missing files are the same as in the
                // parameterless constructor.
                if (SmoDLLPath == string.Empty)
                {
                    SmoDLLPath = Path.Combine(assemblyPath, "Microsoft.SqlServer.Smo.dll");

                    if (!File.Exists(SmoDLLPath))
                    {
                        dllNotFound.Add("Microsoft.SqlServer.Smo.dll");
                    }

                    Logger.Info("<DBConnection> DBConnection :: Loading DLL :: " + SmoDLLPath);
                }

                if (SmoExtDLLPath == string.Empty)
                {
                    SmoExtDLLPath = Path.Combine(assemblyPath, "Microsoft.SqlServer.SmoExtended.dll");

                    if (!File.Exists(SmoExtDLLPath))
                    {
                        dllNotFound.Add("Microsoft.SqlServer.SmoExtended.dll");
                    }
                    Logger.Info("<DBConnection> DBConnection :: Loading DLL :: " + SmoExtDLLPath);
                }

                if (SqlEnumDLLPath == string.Empty)
                {
                    SqlEnumDLLPath = Path.Combine(assemblyPath, "Microsoft.SqlServer.SqlEnum.dll");

                    if (!File.Exists(SqlEnumDLLPath))
                    {
                        dllNotFound.Add("Microsoft.SqlServer.SqlEnum.dll");
                    }
                    Logger.Info("<DBConnection> DBConnection :: Loading DLL :: " + SqlEnumDLLPath);
                }

                if (ConnInfoDLLPath == string.Empty)
                {
                    ConnInfoDLLPath = Path.Combine(assemblyPath, "Microsoft.SqlServer.ConnectionInfo.dll");

                    if (!File.Exists(ConnInfoDLLPath))
                    {
                        dllNotFound.Add("Microsoft.SqlServer.ConnectionInfo.dll");
                    }
                    Logger.Info("<DBConnection> DBConnection :: Loading DLL :: " + ConnInfoDLLPath);
                }

                if (DmfDLLPath == string.Empty)
                {
                    DmfDLLPath = Path.Combine(assemblyPath, "Microsoft.SqlServer.Dmf.dll");

                    if (!File.Exists(DmfDLLPath))
                    {
                        dllNotFound.Add("Microsoft.SqlServer.Dmf.dll");
                    }
                    Logger.Info("<DBConnection> DBConnection :: Loading DLL :: " + DmfDLLPath);
                }

                if (SdkSfcDLLPath == string.Empty)
                {
                    SdkSfcDLLPath = Path.Combine(assemblyPath, "Microsoft.SqlServer.Management.Sdk.Sfc.dll");

                    if (!File.Exists(SdkSfcDLLPath))
                    {
                        dllNotFound.Add("Microsoft.SqlServer.Management.Sdk.Sfc.dll");
                    }
                    Logger.Info("<DBConnection> DBConnection :: Loading DLL :: " + SdkSfcDLLPath);
                }

                if (dllNotFound.Count != 0)
                {
                    SetErrorCode(ErrorCode.DLL_NOT_FOUND);
                    m_errorMessage = "The following dll's are not found in SQL Server Installation Path\n\n" +
                                     string.Format(string.Join(Environment.NewLine, dllNotFound));
                    Logger.Error(m_errorMessage);
                    dllNotFound.Clear();
                }
                else
                {
                    Logger.Info("Going to Load Runtime Library for attaching database");
                    SmoDll = Assembly.LoadFile(SmoDLLPath);
                    SmoExtendedDll = Assembly.LoadFile(SmoExtDLLPath);
                    SqlEnumDll = Assembly.LoadFile(SqlEnumDLLPath);
                    ServerConnectionInfoDll = Assembly.LoadFile(ConnInfoDLLPath);
                    ServerDmfDll = Assembly.LoadFile(DmfDLLPath);
                    ServerManagementSdkSfcDll = Assembly.LoadFile(SdkSfcDLLPath);

                    // The ServerConnection is built first because the SMO Server constructor used
                    // by createServer takes it as its only argument.
                    object sqlConnection = null;

                    // With SQL authentication the given login and password are passed on. With
                    // Windows authentication empty strings are passed, and createConnection then
                    // uses only the instance name.
                    if (!useWindowsAuth)
                    {
                        sqlConnection = this.createConnection(_instanceName, useWindowsAuth, sqlUname, sqlPassword);
                    }
                    else
                    {
                        sqlConnection = this.createConnection(_instanceName, useWindowsAuth, "", "");
                    }

                    // On failure oServer stays null and the file paths are not stored, so a later
                    // Attach stops at its null check. createConnection has already recorded the
                    // cause in the error code.
                    if (sqlConnection == null)
                    {
                        Logger.Error("ServerConnection Object is Null/Empty");
                        return;
                    }

                    oServer = this.createServer(sqlConnection);

                    if (oServer == null)
                    {
                        Logger.Error("oServer object is empty/Null");
                        return;
                    }

                    // The paths and the database name are stored only once a Server object exists.
                    // Attach copies the paths into the m_original fields before it uses them.
                    l_mdfFileName = _mdffileName;
                    l_ldfFileName = _ldffileName;

                    l_fileNameAlone = _filenamealone;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while loading runtime library -->" + ex);
            }
        }
        #endregion

        #region Initialize DB connection
        /// <summary>
        /// Resets the error code to zero and stores the credentials. ConnectSQLString reads only
        /// the SQL user name and password. Call this before the query methods when a SQL login
        /// should be used; otherwise they connect with integrated security.
        /// </summary>
        public void Initialize(string winUname, string winPass, string sqlUname, string sqlPass, bool useLocalAuthentication)
        {
            m_errorCode = 0;

            sqlUsername = sqlUname;
            sqlPassword = sqlPass;
            winUsername = winUname;
            winPassword = winPass;
            isLocalStage = useLocalAuthentication;
        }

        /// <summary>
        /// Create Mircrosoft_SqlServer_Management_Common_ServerConnection Object using Runtime Assembly Loaded
        /// </summary>
        /// <returns></returns>
        public object createConnection(string instanceName, bool useWindowsAuth, string username = "",
            string password = "")
        {
            // Stays null on every failure path, so callers test the result for null and find the
            // cause in the error code.
            object sqlConnection = null;

            try
            {
                //Get Microsoft_SqlServer_Management_Common_ServerConnection Type
                Type Microsoft_SqlServer_Management_Common_ServerConnection =
                    ServerConnectionInfoDll.GetType(
                        "Microsoft.SqlServer.Management.Common.ServerConnection");

                // Assembly.GetType returns null rather than throwing when the type name is not
                // found, which is why the result is checked here.
                if (Microsoft_SqlServer_Management_Common_ServerConnection == null)
                {
                    Logger.Error("Failed to Get ServerConnection Type from Runtime Library");
                    SetErrorCode(ErrorCode.UNABLE_TO_GET_SERVER_CONN_TYPE);
                    return sqlConnection;
                }

                // To handle windows authntication
                if (!useWindowsAuth)
                {
                    Logger.Info("Is Windows Authentication --> " + useWindowsAuth.ToString());
                    // Activator chooses the ServerConnection constructor that takes three strings:
                    // the instance, the login and the password.
                    sqlConnection = Activator.CreateInstance(Microsoft_SqlServer_Management_Common_ServerConnection,
                        new object[] {instanceName, username, password});
                }
                else
                {
                    Logger.Info("Is Windows Authentication --> " + useWindowsAuth.ToString());
                    // The constructor with one string takes only the instance name, and the
                    // connection then uses the Windows identity of the running process.
                    sqlConnection = Activator.CreateInstance(Microsoft_SqlServer_Management_Common_ServerConnection,
                        new object[] {instanceName});
                }

                if (sqlConnection == null)
                {
                    Logger.Error("Failed to Create Instance for ServerConnection Type");
                    SetErrorCode(ErrorCode.EMPTY_SERVER_CONN_OBJECT);
                }
            }
            catch (Exception ex)
            {
                // Exceptions end up here and yield null. This includes the NullReferenceException
                // raised when ServerConnectionInfoDll was never loaded.
                Logger.Error("Error occured while creating server Object" + ex);
                SetErrorCode(ErrorCode.EMPTY_SERVER_CONN_OBJECT);
            }

            return sqlConnection;
        }

        /// <summary>
        /// Create Microsoft_SqlServer_Management_Smo_Server Object using Runtime Assembly Loaded.
        /// </summary>
        /// <param name="serverConnection"></param>
        /// <returns></returns>
        public object createServer(object serverConnection)
        {
            // Null on every failure path. Otherwise the SMO Server wraps the given
            // ServerConnection and sends all later commands through it.
            object server = null;

            try
            {
                // get Microsoft_SqlServer_Management_Smo_Server type
                Type Microsoft_SqlServer_Management_Smo_Server = SmoDll.GetType(
                    "Microsoft.SqlServer.Management.Smo.Server");

                if (Microsoft_SqlServer_Management_Smo_Server == null)
                {
                    Logger.Error("Failed to Get Server Type from Runtime Library");
                    SetErrorCode(ErrorCode.UNABLE_TO_GET_SERVER_TYPE);
                    return server;
                }

                // create an return instance for Microsoft_SqlServer_Management_Smo_Server
                server = Activator.CreateInstance(Microsoft_SqlServer_Management_Smo_Server,
                    new object[] {serverConnection});

                if (server == null)
                {
                    Logger.Error("Failed to Create Instance for Server Type");
                    SetErrorCode(ErrorCode.EMPTY_SQL_SERVER_OBJECT);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while creating server Object" + ex);
                SetErrorCode(ErrorCode.EMPTY_SQL_SERVER_OBJECT);
            }

            return server;
        }

        /// <summary>
        /// Create Database Object
        /// </summary>
        /// <param name="server"></param>
        /// <param name="databaseName"></param>
        /// <returns></returns>
        public object createDatabase(object server, string databaseName)
        {
            try
            {
                // get Microsoft_SqlServer_Management_Smo_DataBase type
                Type Microsoft_SqlServer_Management_Smo_DataBase = SmoDll.GetType(
                    "Microsoft.SqlServer.Management.Smo.Database");

                // create an return instance for Microsoft_SqlServer_Management_Smo_Database
                object database = Activator.CreateInstance(Microsoft_SqlServer_Management_Smo_DataBase,
                    new object[] {server, databaseName});
                // The Database object is only constructed in memory with its parent server and
                // name. Nothing is sent to the server by this method.
                Logger.Info("<DBConnection> createDatabase :: Created Instance of :: " +
                            Microsoft_SqlServer_Management_Smo_DataBase.ToString());

                return database;
            }
            catch (Exception ex)
            {
                Logger.Error("<DBConnection> createDatabase :: Database creation failed :: Error :: \r\n" + ex);
            }

            // Failure returns the boxed value false, not null. A caller therefore has to check
            // whether the result is a Database object, because a null test alone does not reveal
            // the failure.
            return false;
        }

        /// <summary>
        /// Builds an SMO Database through its parameterless constructor, so it has no parent server
        /// or name. Like the two-argument overload, it returns false on failure.
        /// </summary>
        public object createDatabase()
        {
            try
            {
                // get Microsoft_SqlServer_Management_Smo_DataBase type
                Type Microsoft_SqlServer_Management_Smo_DataBase = SmoDll.GetType(
                    "Microsoft.SqlServer.Management.Smo.Database");

                // create an return instance for Microsoft_SqlServer_Management_Smo_Database
                object database = Activator.CreateInstance(Microsoft_SqlServer_Management_Smo_DataBase);
                Logger.Info("<DBConnection> createDatabase :: Created Instance of :: " +
                            Microsoft_SqlServer_Management_Smo_DataBase.ToString());

                return database;
            }
            catch (Exception ex)
            {
                Logger.Error("<DBConnection> createDatabase :: Database creation failed :: Error :: \r\n" + ex);
            }

            return false;
        }

        /// <summary>
        /// Builds an SMO Table in memory through its parameterless constructor, with no parent and
        /// no name. It also returns false rather than null when it fails.
        /// </summary>
        public object createTable()
        {
            try
            {
                Type Microsoft_SqlServer_Management_Smo_Table = SmoDll.GetType(
                    "Microsoft.SqlServer.Management.Smo.Table");

                object table = Activator.CreateInstance(Microsoft_SqlServer_Management_Smo_Table);
                Logger.Info("<DBConnection> createTable :: Object created of type :: " +
                            Microsoft_SqlServer_Management_Smo_Table.ToString());
                return table;
            }
            catch (Exception ex)
            {
                Logger.Error("<DBConnection> createTable :: Table creation failed :: \r\n" + ex);
            }

            // False is returned after any exception, including the one raised when SmoDll was
            // never loaded.
            return false;
        }
        #endregion Loading DB Configuration

        #region private Methods
        /// <summary>
        /// Returns the root of the system directory with a trailing backslash. For a system
        /// directory under C:\Windows, Path.GetPathRoot gives C:\, whose character at index 2 is
        /// already a backslash, so the value is returned as it is.
        /// </summary>
        private string GetRootDir()
        {
            string rootDrive = Path.GetPathRoot(Environment.SystemDirectory);
            if (rootDrive.Length <= 1 || rootDrive[2] != '\\')
                rootDrive = rootDrive + "\\";

            return rootDrive;
        }

        /// <summary>
        /// Parameterless overload; returns no connection.
        /// </summary>
        /// <returns></returns>
        public SqlConnection ConnectSQLString()
        {
            return null;
        }

        /// <summary>
        /// This function constructs the connection string to the
        /// MS SQL database and returns SqlConnection object.
        /// </summary>
        /// <returns>connection object</returns>
        public SqlConnection ConnectSQLString(string ins_name)
        {
            // The argument is replaced, so the data source is always the instance that Attach
            // stored, whatever the caller passes.
            ins_name = ServerInstanceDetach;
            SqlConnection conn = null;

            try
            {
                SqlConnectionStringBuilder conn_str = new SqlConnectionStringBuilder();
                conn_str.DataSource = ins_name;
                // The initial catalog is the attached database's name, so every query below runs
                // against that database without naming it.
                conn_str.InitialCatalog = l_fileNameAlone;
                // Multiple Active Result Sets (MARS) let more than one command or reader be active
                // on the same connection at a time.
                conn_str.MultipleActiveResultSets = true;

                // SQL authentication needs both a user name and a password from Initialize. If
                // either is empty, for example when Initialize was never called, integrated
                // Windows security is used instead.
                if (sqlUsername.Length > 0 && sqlPassword.Length > 0)
                {
                    conn_str.UserID = sqlUsername;
                    conn_str.Password = sqlPassword;
                }
                else
                {
                    conn_str.IntegratedSecurity = true;
                }

                // The connection is returned unopened, and each caller opens and closes its own.
                conn = new SqlConnection(conn_str.ToString());
            }
            catch (Exception e)
            {
                Logger.Error("Exception occured While constructing connection string");
                SetErrorCode(ErrorCode.FAILED_TO_CONSTRUCT_CONN_STRING);
                throw e;
            }

            return conn;
        }

        #region Full Frontend

        /// <summary>
        /// Lists every web that has a title. Entries are keyed 0, 1, 2 and so on in reader order,
        /// so a key is a position, not an identifier. A failure records FAILED_TO_GET_WEB_LIST if
        /// no code is set yet and is rethrown.
        /// </summary>
        public Dictionary<int, SPFile> GetWebList()
        {
            Dictionary<int, SPFile> lst_sites = new Dictionary<int, SPFile>();

            try
            {
                SqlConnection con = ConnectSQLString(ServerInstanceDetach);
                // Each column is converted with ToString, so a NULL Description or ParentWebId
                // becomes an empty string rather than null.
                SqlCommand cmd = new SqlCommand("select web.Id,web.SiteId,web.FullUrl,web.Title,web.Description,web.ParentwebId from Webs web where web.Title IS NOT NULL", con);
                con.Open();
                SqlDataReader rd = cmd.ExecuteReader();
                int i = 0;
                while (rd.Read())
                {
                    SPFile obj = new SPFile();
                    obj.WebID = rd["Id"].ToString();
                    obj.SiteID = rd["SiteId"].ToString();
                    obj.FullUrl = rd["FullUrl"].ToString();
                    obj.Title = rd["Title"].ToString();
                    obj.Description = rd["Description"].ToString();
                    obj.ParentWebId = rd["ParentWebId"].ToString();

                    lst_sites.Add(i, obj);
                    i = i + 1;
                }
                rd.Close();
                con.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while getting web list from db");
                SetErrorCode(ErrorCode.FAILED_TO_GET_WEB_LIST);
                throw ex;
            }

            return lst_sites;
        }

        /// <summary>
        /// Returns the AllDocs rows whose ParentId equals the given id, mapped into ID, Directory
        /// and FileName. It has no catch block, so errors reach the caller without an error code.
        /// </summary>
        public Dictionary<int, SPFile> GetSubFileList(string siteID)
        {
            Dictionary<int, SPFile> lst_subfiles = new Dictionary<int, SPFile>();

            SqlConnection con = ConnectSQLString(ServerInstanceDetach);
            SqlCommand cmd = new SqlCommand("select docs.Id,docs.DirName,docs.LeafName from AllDocs docs where (docs.ParentId = @parentId) ", con);
            // A null id is sent as an empty string, because a SqlParameter whose value is null
            // counts as not supplied and the command would fail.
            cmd.Parameters.AddWithValue("@parentId", siteID ?? string.Empty);
            con.Open();
            SqlDataReader rd = cmd.ExecuteReader();
            int i = 0;
            while (rd.Read())
            {
                SPFile obj = new SPFile();
                obj.ID = rd["Id"].ToString();
                obj.Directory = rd["DirName"].ToString();
                obj.FileName = rd["LeafName"].ToString();

                lst_subfiles.Add(i, obj);
                i = i + 1;
            }
            rd.Close();
            con.Close();

            return lst_subfiles;
        }

        /// <summary>
        /// Works like GetSubFileList but copies more columns. Errors are logged with a code and not
        /// rethrown, so the caller gets the rows read before the failure, possibly none.
        /// </summary>
        public Dictionary<int, SPFile> GetFileList(string docID)
        {
            Dictionary<int, SPFile> lst_files = new Dictionary<int, SPFile>();
            try
            {
                SqlConnection con = ConnectSQLString(ServerInstanceDetach);
                SqlCommand cmd = new SqlCommand("select docs.Id,docs.SiteId,docs.DirName,docs.LeafName,docs.WebId,docs.ListId,docs.Size,docs.ItemChildCount from AllDocs docs where (docs.ParentId = @parentId)", con);
                cmd.Parameters.AddWithValue("@parentId", docID ?? string.Empty);
                con.Open();
                SqlDataReader rd = cmd.ExecuteReader();
                int i = 0;
                while (rd.Read())
                {
                    SPFile obj = new SPFile();
                    obj.DocID = rd["Id"].ToString();
                    obj.SiteID = rd["SiteId"].ToString();
                    obj.DirectoryName = rd["DirName"].ToString();
                    obj.Title = rd["LeafName"].ToString();
                    obj.WebID = rd["WebId"].ToString();
                    obj.ListID = rd["ListId"].ToString();
                    obj.Size = rd["Size"].ToString();
                    obj.Count = rd["ItemChildCount"].ToString();

                    lst_files.Add(i, obj);
                    i = i + 1;
                }
                rd.Close();
                con.Close();
            }
            catch (Exception e)
            {
                // The exception is not rethrown; callers detect the failure only through
                // GetErrorCode.
                Logger.Error("<DBConnection> GetFileList :: Exception thrown :: " + e);
                SetErrorCode(ErrorCode.FAILED_TO_GET_AVAILABLE_DOC_LIST);
            }

            return lst_files;
        }

        /// <summary>
        /// Returns the rows of one list within one web that have both DocFlags and DoclibRowId set.
        /// The last three arguments are not read from the database; they are copied into every
        /// entry as given.
        /// </summary>
        public Dictionary<int, SPFile> GetAllDocumentList(string webID, string siteID, string listID, string Base_Type, string TypeName, string servertemplate)
        {
            Dictionary<int, SPFile> lst_files = new Dictionary<int, SPFile>();

            try
            {
                SqlConnection con = ConnectSQLString(ServerInstanceDetach);
                SqlCommand cmd =
                    new SqlCommand(
                        "select docs.Id,docs.SiteId,docs.DirName,docs.LeafName,docs.WebId,docs.ListId,docs.Size,docs.DocFlags,docs.ItemChildCount,docs.Type,docs.ParentId,docs.FolderChildCount,docs.HasStream from AllDocs docs where (docs.WebId = @webId)  and (docs.ListId = @listId) and (docs.DocFlags IS NOT NULL) and (DoclibRowId IS NOT NULL)", con);
                cmd.Parameters.AddWithValue("@webId", webID ?? string.Empty);
                cmd.Parameters.AddWithValue("@listId", listID ?? string.Empty);

                con.Open();
                SqlDataReader rd = cmd.ExecuteReader();
                int i = 0;

                while (rd.Read())
                {
                    // Rows whose Id text equals listID are skipped. The comparison is a
                    // culture-aware comparison of the two strings, so it matches only identical
                    // text.
                    if (rd["Id"].ToString().CompareTo(listID) != 0)
                    {
                        SPFile obj = new SPFile();
                        obj.DocID = rd["Id"].ToString();
                        obj.SiteID = rd["SiteId"].ToString();
                        obj.DirectoryName = rd["DirName"].ToString();
                        obj.Title = rd["LeafName"].ToString();
                        obj.WebID = rd["WebId"].ToString();
                        obj.ListID = rd["ListId"].ToString();
                        obj.Size = rd["Size"].ToString();
                        obj.Count = rd["ItemChildCount"].ToString();
                        obj.RestoreType = rd["Type"].ToString();
                        obj.ParentId = rd["ParentId"].ToString();
                        obj.FolderItemCount = rd["FolderChildCount"].ToString();
                        obj.BaseType = Base_Type;
                        obj.HasStream = rd["HasStream"].ToString();
                        obj.DataTypeName = TypeName;
                        obj.ServerTemplate = servertemplate;

                        // i advances only for rows that are kept, so skipped rows leave no gaps in
                        // the keys.
                        lst_files.Add(i, obj);
                        i = i + 1;
                    }
                }

                rd.Close();
                con.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while getting available document list from library");
                SetErrorCode(ErrorCode.FAILED_TO_GET_AVAILABLE_DOC_LIST);
                throw ex;
            }

            return lst_files;
        }

        /// <summary>
        /// Returns the children of one parent within one list, ordered by DirName. Rows with a null
        /// DocFlags or DoclibRowId are excluded, and so are rows whose DocFlags equals the number
        /// written in the query. Base_Type and TypeName are copied into every entry.
        /// </summary>
        public Dictionary<int, SPFile> GetSubDocumentsList(string listid, string docsid, string Base_Type, string TypeName)
        {
            Dictionary<int, SPFile> lst_files = new Dictionary<int, SPFile>();

            try
            {
                SqlConnection con = ConnectSQLString(ServerInstanceDetach);
                SqlCommand cmd =
                    new SqlCommand(
                        "select docs.Id,docs.SiteId,docs.DirName,docs.LeafName,docs.WebId,docs.ListId,docs.Size,docs.DocFlags,docs.ItemChildCount,docs.Type,docs.ParentId,docs.HasStream from AllDocs docs where (docs.ParentId = @parentId)  and (docs.ListId = @listId) and (docs.DocFlags IS NOT NULL) and (docs.DocFlags != 268) and (DoclibRowId IS NOT NULL) order by docs.DirName ASC", con);
                cmd.Parameters.AddWithValue("@parentId", docsid ?? string.Empty);
                cmd.Parameters.AddWithValue("@listId", listid ?? string.Empty);

                con.Open();
                SqlDataReader rd = cmd.ExecuteReader();
                int i = 0;
                while (rd.Read())
                {
                    SPFile obj = new SPFile();
                    obj.DocID = rd["Id"].ToString();
                    obj.SiteID = rd["SiteId"].ToString();
                    obj.DirectoryName = rd["DirName"].ToString();
                    obj.Title = rd["LeafName"].ToString();
                    obj.WebID = rd["WebId"].ToString();
                    obj.ListID = rd["ListId"].ToString();
                    obj.Size = rd["Size"].ToString();
                    obj.Count = rd["ItemChildCount"].ToString();
                    obj.RestoreType = rd["Type"].ToString();
                    obj.ParentId = rd["ParentId"].ToString();
                    obj.BaseType = Base_Type;
                    obj.HasStream = rd["HasStream"].ToString();
                    obj.DataTypeName = TypeName;

                    lst_files.Add(i, obj);
                    i = i + 1;
                }

                rd.Close();
                con.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while getting sub document list " + ex.Message);
                SetErrorCode(ErrorCode.UNABLE_TO_GET_SUB_DOCUMENT_LIST_FROM_DB);
                throw ex;
            }

            return lst_files;
        }

        /// <summary>
        /// Returns the lists of a web whose tp_BaseType is 1 and whose tp_DeleteTransactionId
        /// equals the empty literal in the query. The title, root folder and type name of each list
        /// are logged.
        /// </summary>
        public Dictionary<int, SPFile> GetAllLibraries(string webID)
        {
            Dictionary<int, SPFile> lst_libraries = new Dictionary<int, SPFile>();

            try
            {
                SqlConnection con = ConnectSQLString(ServerInstanceDetach);
                SqlCommand cmd =
                    new SqlCommand(
                        "select a_lis.tp_ID,a_lis.tp_WebId,a_lis.tp_Title,a_lis.tp_description,a_lis.tp_BaseType,a_lis.tp_RootFolder,a_lis.tp_Fields,tp_ServerTemplate from AllLists a_lis where a_lis.tp_WebId = @webId and a_lis.tp_BaseType =1 and a_lis.tp_DeleteTransactionId=''", con);
                cmd.Parameters.AddWithValue("@webId", webID ?? string.Empty);

                con.Open();
                SqlDataReader rd = cmd.ExecuteReader();
                int i = 0;
                while (rd.Read())
                {
                    SPFile obj = new SPFile();
                    obj.ListID = rd["tp_ID"].ToString();
                    obj.WebID = rd["tp_WebId"].ToString();
                    obj.Title = rd["tp_Title"].ToString();
                    obj.Description = rd["tp_description"].ToString();
                    obj.BaseType = rd["tp_BaseType"].ToString();
                    obj.RootFolder = rd["tp_RootFolder"].ToString();
                    // DataTypeName receives the database type name of the tp_Fields column from
                    // the result metadata, not the column's value, so it is the same for every
                    // row.
                    obj.DataTypeName = rd.GetDataTypeName(rd.GetOrdinal("tp_Fields"));
                    obj.ServerTemplate = rd["tp_ServerTemplate"].ToString();
                    Logger.Info(" Title :: " + obj.Title);
                    Logger.Info(" RootFolder :: " + obj.RootFolder);
                    Logger.Info(" DataTypeName :: " + obj.DataTypeName);
                    Logger.Info(" ------------------------------------------------------------------------------------ ");
                    lst_libraries.Add(i, obj);
                    i = i + 1;
                }
                rd.Close();
                con.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured While getting all libraries from site");
                SetErrorCode(ErrorCode.FAILED_TO_GET_AVAILABLE_LIBRARIES);
                throw ex;
            }

            return lst_libraries;
        }

        /// <summary>
        /// Runs the same query as GetAllLibraries without the base-type filter, so lists of every
        /// base type in the web are returned. Failures set a code and are rethrown.
        /// </summary>
        public Dictionary<int, SPFile> GetAllLists(string webID)
        {
            Logger.Info("Going to get all site lists");

            Dictionary<int, SPFile> lst_lists = new Dictionary<int, SPFile>();

            try
            {
                SqlConnection con = ConnectSQLString(ServerInstanceDetach);
                SqlCommand cmd =
                    new SqlCommand(
                        "select a_lis.tp_ID,a_lis.tp_WebId,a_lis.tp_Title,a_lis.tp_description,a_lis.tp_BaseType,a_lis.tp_RootFolder,a_lis.tp_Fields,tp_ServerTemplate from AllLists a_lis where a_lis.tp_WebId = @webId and a_lis.tp_DeleteTransactionId=''", con);
                cmd.Parameters.AddWithValue("@webId", webID ?? string.Empty);

                con.Open();
                SqlDataReader rd = cmd.ExecuteReader();

                int i = 0;
                while (rd.Read())
                {
                    SPFile obj = new SPFile();
                    obj.ListID = rd["tp_ID"].ToString();
                    obj.WebID = rd["tp_WebId"].ToString();
                    obj.Title = rd["tp_Title"].ToString();
                    obj.Description = rd["tp_description"].ToString();
                    obj.BaseType = rd["tp_BaseType"].ToString();
                    obj.RootFolder = rd["tp_RootFolder"].ToString();
                    obj.DataTypeName = rd.GetDataTypeName(rd.GetOrdinal("tp_Fields"));
                    obj.ServerTemplate = rd["tp_ServerTemplate"].ToString();
                    lst_lists.Add(i, obj);
                    i = i + 1;
                }

                rd.Close();
                con.Close();
            }
            catch (Exception e)
            {
                Logger.Error("Exception occured while getting all lists --> " + e);
                SetErrorCode(ErrorCode.UNABLE_TO_GET_ALL_LISTS_FROM_DB);
                throw e;
            }

            return lst_lists;
        }

        /// <summary>
        /// Returns every AllDocs row of one list in one web, ordered by DirName, with no DocFlags
        /// or DoclibRowId filter. Rows whose Id text equals listID are skipped, as in
        /// GetAllDocumentList.
        /// </summary>
        public Dictionary<int, SPFile> GetAllDocs(string webID, string listID, string baseType, string serverTemplate, string dataTypeName)
        {
            Logger.Info("Going to get all document list");

            Dictionary<int, SPFile> lst_docs = new Dictionary<int, SPFile>();

            try
            {
                SqlConnection con = ConnectSQLString(ServerInstanceDetach);
                SqlCommand cmd =
                    new SqlCommand(
                        "select docs.Id,docs.SiteId,docs.DirName,docs.LeafName,docs.WebId,docs.ListId,docs.Size,docs.DocFlags,docs.ItemChildCount,docs.Type,docs.ParentId,docs.FolderChildCount,docs.HasStream from AllDocs docs where (docs.WebId = @webId)  and (docs.ListId = @listId) order by docs.DirName ASC", con);
                cmd.Parameters.AddWithValue("@webId", webID ?? string.Empty);
                cmd.Parameters.AddWithValue("@listId", listID ?? string.Empty);

                con.Open();
                SqlDataReader rd = cmd.ExecuteReader();

                int i = 0;
                while (rd.Read())
                {
                    if (rd["Id"].ToString().CompareTo(listID) != 0)
                    {
                        SPFile obj = new SPFile();
                        obj.DocID = rd["Id"].ToString();
                        obj.SiteID = rd["SiteId"].ToString();
                        obj.DirectoryName = rd["DirName"].ToString();
                        obj.Title = rd["LeafName"].ToString();
                        obj.WebID = rd["WebId"].ToString();
                        obj.ListID = rd["ListId"].ToString();
                        obj.Size = rd["Size"].ToString();
                        obj.Count = rd["ItemChildCount"].ToString();
                        obj.RestoreType = rd["Type"].ToString();
                        obj.ParentId = rd["ParentId"].ToString();
                        obj.FolderItemCount = rd["FolderChildCount"].ToString();
                        obj.BaseType = baseType;
                        obj.HasStream = rd["HasStream"].ToString();
                        obj.DataTypeName = dataTypeName;
                        obj.ServerTemplate = serverTemplate;
                        lst_docs.Add(i, obj);
                        i = i + 1;
                    }
                }

                rd.Close();
                con.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred while getting all document list --> " + ex);
                SetErrorCode(ErrorCode.UNABLE_TO_GET_ALL_DOCS_LIST_FROM_DB);
                throw ex;
            }

            return lst_docs;
        }

        /// <summary>
        /// Reads at most one row from AllWebs for the given web id. The result is null when no row
        /// matches, so callers must test for null.
        /// </summary>
        public SiteDetails GetSiteDetails(string webID)
        {
            Logger.Info("Going to get site details");

            SiteDetails siteDetails = null;

            try
            {
                SqlConnection con = ConnectSQLString(ServerInstanceDetach);
                SqlCommand cmd = new SqlCommand(
                    "select webs.Id, webs.SiteId, webs.FullUrl, webs.Title, webs.Description, webs.WebTemplate, webs.Language, webs.ProvisionConfig from AllWebs webs where webs.Id = @webId", con);
                cmd.Parameters.AddWithValue("@webId", webID ?? string.Empty);

                con.Open();
                SqlDataReader rd = cmd.ExecuteReader();

                if (rd.Read())
                {
                    // The web's own Id is only logged. SiteID in the result holds the SiteId
                    // column, not the web id.
                    Logger.Info("CREATING SPFILE --> " + rd["Id"].ToString());
                    siteDetails = new SiteDetails
                    {
                        SiteID = rd["SiteId"].ToString(),
                        FullUrl = rd["FullUrl"].ToString(),
                        Title = rd["Title"].ToString(),
                        Description = rd["Description"].ToString(),
                        WebTemplate = rd["WebTemplate"].ToString(),
                        Language = rd["Language"].ToString(),
                        ProvisionConfig = rd["ProvisionConfig"].ToString()
                    };
                }

                rd.Close();
                con.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred while getting SiteDetails -->  " + ex);
                SetErrorCode(ErrorCode.UNABLE_TO_GET_SITE_DETAILS_FROM_DB);
                throw ex;
            }

            return siteDetails;
        }

        /// <summary>
        /// Returns a dictionary with at most one entry, under key 0, for the AllDocs row with the
        /// given id. The dictionary is empty when no row matches.
        /// </summary>
        public Dictionary<int, SPFile> GetDoc(string docID, string baseType, string serverTemplate, string dataTypeName)
        {
            Logger.Info(" Getting document detail from database.");

            Dictionary<int, SPFile> lst_doc = new Dictionary<int, SPFile>();

            try
            {
                SqlConnection con = ConnectSQLString(ServerInstanceDetach);
                SqlCommand cmd =
                    new SqlCommand(
                        "select docs.Id,docs.SiteId,docs.DirName,docs.LeafName,docs.WebId,docs.ListId,docs.Size,docs.DocFlags,docs.ItemChildCount,docs.Type,docs.ParentId,docs.FolderChildCount,docs.HasStream from AllDocs docs where docs.Id = @docId", con);
                cmd.Parameters.AddWithValue("@docId", docID ?? string.Empty);

                con.Open();
                // The logged text is the query with its @docId placeholder, not the id value.
                Logger.Info("SQL STRING :: " + cmd.CommandText);
                SqlDataReader rd = cmd.ExecuteReader();
                int i = 0;
                // FieldCount is the number of columns in the select list, not the number of rows
                // found.
                Logger.Info("SQL RESULT :: " + rd.FieldCount.ToString());
                if (rd.Read())
                {
                    SPFile obj = new SPFile();
                    obj.DocID = rd["Id"].ToString();
                    obj.SiteID = rd["SiteId"].ToString();
                    obj.DirectoryName = rd["DirName"].ToString();
                    obj.Title = rd["LeafName"].ToString();
                    obj.WebID = rd["WebId"].ToString();
                    obj.ListID = rd["ListId"].ToString();
                    obj.Size = rd["Size"].ToString();
                    obj.Count = rd["ItemChildCount"].ToString();
                    obj.RestoreType = rd["Type"].ToString();
                    obj.ParentId = rd["ParentId"].ToString();
                    obj.FolderItemCount = rd["FolderChildCount"].ToString();
                    obj.BaseType = baseType;
                    obj.HasStream = rd["HasStream"].ToString();
                    obj.DataTypeName = dataTypeName;
                    obj.ServerTemplate = serverTemplate;

                    lst_doc.Add(i, obj);
                    i = i + 1;
                }

                rd.Close();
                con.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred while getting all document list --> " + ex);
                SetErrorCode(ErrorCode.UNABLE_TO_GET_ALL_DOCS_LIST_FROM_DB);
                throw ex;
            }

            return lst_doc;
        }

        /// <summary>
        /// Returns the lists of a web, excluding those whose tp_ServerTemplate or tp_Flags equals
        /// one of the values written in the query and the list titled Reporting Templates.
        /// </summary>
        public Dictionary<int, SPFile> GetWebcontentList(string webID)
        {
            Dictionary<int, SPFile> lst_libraries = new Dictionary<int, SPFile>();

            try
            {
                SqlConnection con = ConnectSQLString(ServerInstanceDetach);
                SqlCommand cmd =
                    new SqlCommand(
                        "select a_lis.tp_ID,a_lis.tp_WebId,a_lis.tp_Title,a_lis.tp_description,a_lis.tp_BaseType,a_lis.tp_RootFolder,a_lis.tp_Fields,tp_ServerTemplate from AllLists a_lis where a_lis.tp_WebId = @webId" +
                        " and tp_ServerTemplate<>116 and tp_ServerTemplate<>122 and tp_ServerTemplate<>112 and tp_ServerTemplate<>123 and tp_ServerTemplate<>113 and tp_ServerTemplate<>121 and tp_ServerTemplate<>600 and tp_ServerTemplate<>110 and tp_ServerTemplate<>119 and tp_Title<>'Reporting Templates' and tp_ServerTemplate<>114 and tp_Flags<>'545263876' and tp_Flags<>'9302987012'", con);
                cmd.Parameters.AddWithValue("@webId", webID ?? string.Empty);

                con.Open();
                SqlDataReader rd = cmd.ExecuteReader();

                int i = 0;
                while (rd.Read())
                {
                    SPFile obj = new SPFile();
                    obj.ListID = rd["tp_ID"].ToString();
                    obj.WebID = rd["tp_WebId"].ToString();
                    obj.Title = rd["tp_Title"].ToString();
                    obj.Description = rd["tp_description"].ToString();
                    obj.BaseType = rd["tp_BaseType"].ToString();
                    obj.RootFolder = rd["tp_RootFolder"].ToString();
                    obj.DataTypeName = rd.GetDataTypeName(rd.GetOrdinal("tp_Fields"));
                    obj.ServerTemplate = rd["tp_ServerTemplate"].ToString();
                    lst_libraries.Add(i, obj);
                    i = i + 1;
                }

                rd.Close();
                con.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception thrown while getting web content list from db --> " + ex.Message);
                // This failure reuses the list error code and is not rethrown, so an empty or
                // partial dictionary is returned.
                SetErrorCode(ErrorCode.UNABLE_TO_GET_ALL_LISTS_FROM_DB);
            }

            return lst_libraries;
        }
        #endregion Full Frontend

        #region SPForms

        /// <summary>
        /// Returns the webs with a non-null ParentWebId under the given SiteId. Each web's id goes
        /// into ID, its URL into Directory and its title into FileName. Errors only set a code.
        /// </summary>
        public Dictionary<int, SPFile> GetSubSiteList(string siteID)
        {
            Dictionary<int, SPFile> lst_subfiles = new Dictionary<int, SPFile>();

            try
            {
                SqlConnection con = ConnectSQLString(ServerInstanceDetach);
                SqlCommand cmd = new SqlCommand("select web.Id,web.FullUrl,web.Title from Webs web where ParentWebId IS NOT NULL and (web.SiteId = @siteId) ", con);
                cmd.Parameters.AddWithValue("@siteId", siteID ?? string.Empty);
                con.Open();
                SqlDataReader rd = cmd.ExecuteReader();
                int i = 0;
                while (rd.Read())
                {
                    SPFile obj = new SPFile();
                    obj.ID = rd["Id"].ToString();
                    obj.Directory = rd["FullUrl"].ToString();
                    obj.FileName = rd["Title"].ToString();

                    lst_subfiles.Add(i, obj);
                    i = i + 1;
                }
                rd.Close();
                con.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while getting SubSiteList --> " + ex.Message);
                SetErrorCode(ErrorCode.FAILED_TO_GET_WEB_LIST);
            }

            return lst_subfiles;
        }

        /// <summary>
        /// Finds the AllDocs row whose LeafName equals Id within the list, then returns that row's
        /// children through GetAttachments. With no matching row the result is empty.
        /// </summary>
        public Dictionary<string, string> GetAttachmentsId(string Id, string ListId)
        {
            Dictionary<string, string> lst_attachments = new Dictionary<string, string>();
            string attachmentid = string.Empty;
            try
            {
                conn = ConnectSQLString(ServerInstanceDetach);
                SqlCommand cmd =
                    new SqlCommand(
                        "select Id from dbo.AllDocs where LeafName=@leafName and ListId=@listId",
                        conn);
                cmd.Parameters.AddWithValue("@leafName", Id ?? string.Empty);
                cmd.Parameters.AddWithValue("@listId", ListId ?? string.Empty);
                conn.Open();
                SqlDataReader dr = cmd.ExecuteReader();

                if (dr != null)
                {
                    // When several rows match, each one overwrites attachmentid, so the last row
                    // read wins.
                    while (dr.Read())
                    {
                        attachmentid = dr["Id"].ToString();
                    }


                    // The reader and the connection are closed before GetAttachments runs, because
                    // that call assigns a new connection to the shared conn field.
                    dr.Close();
                    conn.Close();

                    if (!attachmentid.Equals(""))
                    {
                        lst_attachments = GetAttachments(attachmentid);
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception thrown in getting attachment id --> " + ex.Message);
                SetErrorCode(ErrorCode.UNABLE_TO_GET_ATTACHMENT_ID);
            }

            return lst_attachments;
        }

        /// <summary>
        /// Maps each child row's Id to its LeafName. A repeated Id would make Add throw; the catch
        /// then returns the rows read so far and sets an error code.
        /// </summary>
        public Dictionary<string, string> GetAttachments(string Id)
        {
            Dictionary<string, string> lst_attachments = new Dictionary<string, string>();

            try
            {
                conn = ConnectSQLString(ServerInstanceDetach);
                SqlCommand cmd =
                    new SqlCommand(
                        "select Id,LeafName from dbo.AllDocs where ParentId=@parentId",
                        conn);
                cmd.Parameters.AddWithValue("@parentId", Id ?? string.Empty);
                conn.Open();
                SqlDataReader dr = cmd.ExecuteReader();

                if (dr != null)
                {
                    while (dr.Read())
                    {
                        lst_attachments.Add(dr["Id"].ToString(), dr["LeafName"].ToString());
                    }

                    dr.Close();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception thrown in getting attachments --> " + ex.Message);
                SetErrorCode(ErrorCode.UNABLE_TO_GET_ATTACHMENTS);
            }

            return lst_attachments;
        }


        public void GetSiteList()
        {
            try
            {
                SqlConnection con = ConnectSQLString(ServerInstanceDetach);
                SqlCommand cmd = new SqlCommand("select docs.DirName from AllDocs docs where (dirname <> '') and HasStream=1 and LeafName not like '%.aspx' group by dirname", con);
                con.Open();
                SqlDataReader rd = cmd.ExecuteReader();
                Logger.Info("<DBConnection> GetSiteList :: Reading Site Lists.");
                while (rd.Read())
                { }
                rd.Close();
                con.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("<DBConnection> GetSiteList :: " + ex.Message);
            }
        }
        #endregion SPForms

        /// <summary>
        /// Attachment of MDF/LDF file into relevant instance.
        /// </summary>
        /// <param name="_instanceName"></param>
        /// <param name="isLocalIns"></param>
        /// <param name="windowsServerUserName"></param>
        /// <param name="windowsServerPassword"></param>
        public void Attach(string _instanceName, bool isLocalIns, string windowsServerUserName, string windowsServerPassword)
        {
            try
            {
                // Both values are stored before anything else, because Detach and every query
                // method rely on them even when the attach below fails.
                isLocalInstance = isLocalIns;
                ServerInstanceDetach = _instanceName;

                // These copies are kept before the remote branch can rewrite the working paths, so
                // failure cleanup and Detach can still reach the source files and their folders.
                m_originalMdfFileName = l_mdfFileName;
                m_originalLdfFileName = l_ldfFileName;

                // Without a Server nothing can be attached. The method returns without throwing
                // and leaves only the error code as a sign of failure.
                if (oServer == null)
                {
                    Logger.Error("Server object is Null/Empty");
                    m_errorCode = ErrorCode.EMPTY_SQL_SERVER_OBJECT;
                    return;
                }

                if (isLocalInstance)
                {
                    string serviceAccount = string.Empty;
                    Logger.Info("ServerInstance Name --> " + ServerInstanceDetach);
                    // The service account is derived from the instance name. MACHINE\SQLEXPRESS
                    // has a backslash at index 7, giving NT Service\MSSQL$SQLEXPRESS. A bare
                    // MACHINE has no backslash and gives NT Service\MSSQLSERVER; a backslash at
                    // index 0 is treated the same way.
                    int iBackslash = ServerInstanceDetach.IndexOf("\\");

                    if (iBackslash > 0)
                    {
                        serviceAccount = "NT Service\\MSSQL$" + ServerInstanceDetach.Substring(iBackslash + 1);
                    }
                    else
                    {
                        serviceAccount = "NT Service\\MSSQLSERVER";
                    }

                    Logger.Info("UserforNT --> " + serviceAccount);

                    // NTFS ACLs exist only on Windows
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        // The service account gets full control on the MDF and LDF paths.
                        // AddUsersAndPermissions rethrows on failure, which ends Attach through
                        // the outer catch before any attach is tried.
                        AddUsersAndPermissions(l_mdfFileName, serviceAccount, FileSystemRights.FullControl, AccessControlType.Allow);
                        AddUsersAndPermissions(l_ldfFileName, serviceAccount, FileSystemRights.FullControl, AccessControlType.Allow);
                    }
                }
                else
                {
                    try
                    {
                        // MountSqlDb is disposed when the block ends. Each of its two calls
                        // overwrites m_errorCode through the out argument, so the code left
                        // afterwards is the second call's.
                        using (MountSqlDb msd = new MountSqlDb())
                        {
                            msd.MakeShareFolder(l_mdfFileName, l_ldfFileName, out m_errorCode);                            
                            msd.MountUNCPath(oServer, _instanceName, windowsServerUserName, windowsServerPassword, out m_errorCode);                             
                            // The dictionaries are copied only after both calls return. If either
                            // call throws, the cleanup below sees the values this instance already
                            // held, which are empty on a first Attach.
                            filePathWithMappedDrive = msd.filePathWithMappedDrive;
                            filePathWithSharedFolderName = msd.filePathWithSharedFolderName;

                            // Keys are the original full paths. The stored value is joined with
                            // the bare file name, so a value of Z: turns D:\data\site.mdf into
                            // Z:\site.mdf. A path with no entry is attached unchanged.
                            if (filePathWithMappedDrive.ContainsKey(l_mdfFileName))
                            {
                                l_mdfFileName = filePathWithMappedDrive[l_mdfFileName] + @"\" + Path.GetFileName(l_mdfFileName);
                            }

                            Logger.Info("Final mdf path -->" + l_mdfFileName);

                            if (filePathWithMappedDrive.ContainsKey(l_ldfFileName))
                            {
                                l_ldfFileName = filePathWithMappedDrive[l_ldfFileName] + @"\" + Path.GetFileName(l_ldfFileName);
                            }

                            Logger.Info("Final ldf path -->" + l_ldfFileName);
                        }

                    }
                    catch (Exception e)
                    {
                        using (MountSqlDb msd = new MountSqlDb())
                        {
                            // Cleanup runs only when a shared folder was recorded. It first
                            // removes the permission on the MDF's folder, and on the LDF's folder
                            // only when that is a different directory.
                            if (filePathWithSharedFolderName.Count != 0)
                            {
                                // The folder is the text before the last backslash, so
                                // D:\data\site.mdf gives D:\data.
                                msd.RemoveUserPermission(m_originalMdfFileName.Substring(0, m_originalMdfFileName.LastIndexOf(@"\")), out m_errorCode);

                                if (!Path.GetDirectoryName(m_originalMdfFileName).Equals(Path.GetDirectoryName(m_originalLdfFileName)))
                                {
                                    msd.RemoveUserPermission(m_originalLdfFileName.Substring(0, m_originalLdfFileName.LastIndexOf(@"\")), out m_errorCode);
                                }

                                // At this point m_errorCode holds what the last
                                // RemoveUserPermission call returned through its out argument.
                                // Unless that code is UNABLE_TO_SHARE_DIRECTORY, the shares are
                                // removed and the permissions on both files are taken back.
                                if (m_errorCode != ErrorCode.UNABLE_TO_SHARE_DIRECTORY)
                                {
                                    msd.UnShareFolder(filePathWithSharedFolderName, out m_errorCode);

                                    msd.RemoveUserPermission(m_originalMdfFileName, out m_errorCode);
                                    msd.RemoveUserPermission(m_originalLdfFileName, out m_errorCode);
                                }
                            }
                        }

                        Logger.Error("Exception occured while mounting db in remote server --> " + e);
                        // The exception is rethrown after cleanup, so the attach below never runs
                        // after a failed mount.
                        throw e;
                    }

                }

                // SMO's AttachDatabase takes the files as a StringCollection; the MDF is added
                // first, then the LDF.
                StringCollection strFile = new StringCollection();
                strFile.Add(l_mdfFileName);
                strFile.Add(l_ldfFileName);

                // This is the MDF name without folder or extension, so Z:\site.mdf gives site.
                l_fileName = System.IO.Path.GetFileNameWithoutExtension(l_mdfFileName);
                
                try
                {
                    // The database is attached under l_fileNameAlone, not under the MDF file name,
                    // so the two names may differ.
                    oServer.AttachDatabase(l_fileNameAlone, strFile);                    
                    StringBuilder altertempdb = new StringBuilder();
                    // A closing bracket in the name is doubled so the bracketed identifier stays
                    // intact; for example a]b becomes [a]]b]. With AUTO_CLOSE off, the database is
                    // not shut down each time its last connection, such as a query method's
                    // short-lived one, is closed.
                    altertempdb.AppendFormat("ALter Database[{0}] SET AUTO_CLOSE  OFF", l_fileNameAlone.Replace("]", "]]"));
                    oServer.ConnectionContext.ExecuteWithResults(altertempdb.ToString());
                }
                catch (Exception e)
                {
                    Logger.Error("Exception occured while attaching database --> " + e);
                    // DB_ATTACH_FAILED is recorded only when no code is set yet, so a code left by
                    // the remote mounting calls takes precedence.
                    if (m_errorCode == 0)
                    {
                        m_errorCode = ErrorCode.DB_ATTACH_FAILED;
                    }
                    throw e;
                }
            }
            catch (Exception e)
            {
                // Every failure is logged again here and rethrown. This catch does not change the
                // error code.
                Logger.Error(e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Method to Detach the Microsoft SQL Database
        /// </summary>          
        public void Detach()
        {
            try
            {
                // Detach starts from a cleared error code, so any code read afterwards comes from
                // this call.
                m_errorCode = 0;
                Logger.Info("<Detach> :: Going to detach SharePoint database");

                // Unlike Attach, a missing Server here throws after the code is set.
                if (oServer == null)
                {
                    Logger.Error("Server object is Null/Empty");
                    m_errorCode = ErrorCode.EMPTY_SQL_SERVER_OBJECT;
                    throw new Exception("Server object is Null/Empty");
                }

                Logger.Info("Server Instance Name --> " + ServerInstanceDetach);
                // The SMO Databases collection, indexed by name, yields null when no database has
                // that name. That case is logged as an error rather than thrown.
                object database = oServer.Databases[l_fileNameAlone];

                if (database != null)
                {
                    // Other sessions are ended first because SQL Server cannot detach a database
                    // that is in use. The false argument skips updating statistics before the
                    // detach.
                    oServer.KillAllProcesses(l_fileNameAlone);
                    oServer.DetachDatabase(l_fileNameAlone, false);
                    Logger.Info("<Detach> :: Database detached successfully.");
                }
                else
                {
                    Logger.Error("Database is not available in server");
                    // The remote cleanup below still runs when the database was not found, and
                    // later out arguments can replace the code set here.
                    m_errorCode = ErrorCode.DB_NOT_AVAILABLE_IN_SERVER;
                }

                if (!isLocalInstance)
                {
                    try
                    {
                        string network = string.Empty;

                        // Each mapped drive is deleted by running net use through xp_cmdshell on
                        // the server. The loop stops at the first value equal to the one before
                        // it: with the MDF and LDF both on Z:, one delete is issued, while two
                        // different drives get one delete each.
                        foreach(KeyValuePair<string, string> pair in filePathWithMappedDrive)
                        {
                            if(!string.IsNullOrEmpty(network) && network.Equals(pair.Value))
                            {
                                break;
                            }

                            network = pair.Value;

                            StringBuilder unmountc = new StringBuilder();

                            Logger.Info("Network drive used ::" + network);

                            unmountc.AppendFormat("EXEC xp_cmdShell 'net use {0} /delete'", network);
                            // Every cell of every returned table, which holds the command's output
                            // lines, is written to the log.
                            DataSet ds = oServer.ConnectionContext.ExecuteWithResults(unmountc.ToString());

                            Logger.Info("Execution Result -------------------------------" + unmountc.ToString());

                            foreach (DataTable table in ds.Tables)
                            {
                                foreach (DataRow row in table.Rows)
                                {
                                    foreach (DataColumn column in table.Columns)
                                    {
                                        Logger.Info(row[column]);
                                    }
                                }
                            }
                        }

                        // After the drives are deleted, xp_cmdshell is switched off again and the
                        // configuration is applied, then the SMO connection is closed. A failure
                        // anywhere in this block sets UNABLE_TO_RUN_UNMOUNTING_CMD and skips the
                        // share and permission cleanup.
                        oServer.ConnectionContext.ExecuteWithResults("EXEC sp_configure 'xp_cmdshell',0 ;");
                        oServer.ConnectionContext.ExecuteWithResults("RECONFIGURE;");
                        oServer.ConnectionContext.Disconnect();
                    }
                    catch (Exception e)
                    {
                        m_errorCode = ErrorCode.UNABLE_TO_RUN_UNMOUNTING_CMD;
                        Logger.Error("Exception in running unmount command --> " + e);
                        throw e;
                    }

                    // The permissions on the original files are removed first, then the shares,
                    // then the folder permissions; the LDF folder is handled only when it differs
                    // from the MDF folder. Each out argument overwrites m_errorCode, and none of
                    // those codes stops the sequence.
                    using (MountSqlDb msd = new MountSqlDb())
                    {
                        msd.RemoveUserPermission(m_originalMdfFileName, out m_errorCode);
                        msd.RemoveUserPermission(m_originalLdfFileName, out m_errorCode);

                        msd.UnShareFolder(filePathWithSharedFolderName, out m_errorCode);

                        msd.RemoveUserPermission(m_originalMdfFileName.Substring(0, m_originalMdfFileName.LastIndexOf(@"\")), out m_errorCode);
                        
                        if (!Path.GetDirectoryName(m_originalMdfFileName).Equals(Path.GetDirectoryName(m_originalLdfFileName)))
                        {
                            msd.RemoveUserPermission(m_originalLdfFileName.Substring(0, m_originalLdfFileName.LastIndexOf(@"\")), out m_errorCode);
                        }
                    }

                    // The guest-disabling command comes from MountSqlDb and is run by
                    // RunCommandPrompt. A nonzero exit code is raised as a Win32Exception carrying
                    // that code, which the handler below converts.
                    using (RunCommandPrompt rc = new RunCommandPrompt(new MountSqlDb().GetDisableGuestCommand()))
                    {
                        int errorXp = 0;

                        try
                        {
                            errorXp = rc.Run();
                        }
                        catch (Exception e)
                        {
                            Logger.Error("Exception occured while disabling guest using cmd --> " + e);
                            m_errorCode = ErrorCode.UNABLE_TO_RUN_GUEST_COMMAND;
                            throw e;
                        }

                        if (errorXp != 0)
                        {
                            throw new System.ComponentModel.Win32Exception(errorXp);
                        }
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                // Any Win32Exception from the try block, not only the one from the guest command,
                // is recorded as UNABLE_TO_RUN_GUEST_COMMAND, replacing an earlier code. It is
                // then rethrown as a plain Exception with the same message.
                Logger.Error("Exception throwed as Win32Exception --> " + e.ErrorCode);
                m_errorCode = ErrorCode.UNABLE_TO_RUN_GUEST_COMMAND;
                throw new Exception(e.Message);
            }
            catch (Exception e)
            {
                // Other failures get UNABLE_TO_DETACH_DB only when no more specific code was set
                // earlier in this call.
                if (m_errorCode == 0)
                {
                    m_errorCode = ErrorCode.UNABLE_TO_DETACH_DB;
                }

                Logger.Error("Exception in detaching database --> " + e);

                throw e;
            }
        }
        #region GAT

        /// <summary>
        /// Local and Network Sql Server Instance Enumerator
        /// </summary>
        public HashSet<SQLServerInfo> GetAllInstances()
        {
            // Local instances are read from the registry first, then SMO's network enumeration
            // adds more. The HashSet drops an entry only when SQLServerInfo considers it equal to
            // one already added.
            HashSet<SQLServerInfo> sqlInstanceInfo = new HashSet<SQLServerInfo>();
            GetSqlInstancesLocal(ref sqlInstanceInfo);
            // Passing false tells SMO not to limit the enumeration to the local machine.
            GetSqlInstances(false, ref sqlInstanceInfo);

            return sqlInstanceInfo;
        }

        /// <summary>
        /// Local Sql Server Instance Enumerator
        /// </summary>
        /// <param name="sqlInfo"></param>
        private void GetSqlInstancesLocal(ref HashSet<SQLServerInfo> sqlInfo)
        {
            // The registry view follows the operating system's bitness, so a 32-bit process on
            // 64-bit Windows reads the 64-bit view instead of being redirected to the 32-bit one.
            RegistryView reView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, reView))
            {
                string path = @"SOFTWARE\Microsoft\Microsoft SQL Server\";
                // Each value name under Instance Names\SQL is an instance name, and its data is
                // the instance id used to find that instance's own key.
                RegistryKey instanceNames = hklm.OpenSubKey(path + @"Instance Names\SQL", false);

                if (instanceNames != null)
                {
                    foreach (string i in instanceNames.GetValueNames())
                    {
                        string version = string.Empty;
                        string serverName = string.Empty;

                        // The default instance MSSQLSERVER is addressed by the machine name alone.
                        // A named instance such as SQLEXPRESS becomes MACHINE\SQLEXPRESS.
                        if (i.Equals("MSSQLSERVER"))
                        {
                            serverName = Environment.MachineName;
                        }
                        else
                        {
                            serverName = Environment.MachineName + @"\" + i;
                        }

                        // Like MSSQL16.SQLEXPRESS
                        string sqlServer = instanceNames.GetValue(i).ToString();

                        // The version comes from the CurrentVersion value of the key <instance
                        // id>\MSSQLServer\CurrentVersion. An instance without that key is logged
                        // and skipped.
                        RegistryKey instanceId = hklm.OpenSubKey(path + sqlServer + @"\MSSQLServer\CurrentVersion",
                            false);

                        if (instanceId != null)
                        {
                            version = instanceId.GetValue("CurrentVersion").ToString();
                        }
                        else
                        {
                            Logger.Error("Failed to fetch SqlServer Version from Registry for this instance -->  " +
                                         serverName);
                            continue;
                        }

                        sqlInfo.Add(new SQLServerInfo
                        {
                            instanceName = serverName,
                            version = version,
                            isLocal = true
                        });
                    }
                }
                else
                {
                    // A missing Instance Names key is not treated as an error. Only the message is
                    // set, and GetAllInstances still runs the network enumeration.
                    m_errorMessage =
                        "There is no local sqlserver is present in production machine because instancename registry key is empty";
                    Logger.Info(m_errorMessage);
                }
            }
        }

        /// <summary>
        /// Asks SMO's SmoApplication by reflection for the available servers, passing isLocal
        /// straight to EnumAvailableSqlServers. Failures set m_errorCode directly and return
        /// without adding anything.
        /// </summary>
        private void GetSqlInstances(bool isLocal, ref HashSet<SQLServerInfo> sqlInfo)
        {
            // Get Microsoft_SqlServer_Management_Smo_SmoApplication type
            Type Microsoft_SqlServer_Management_Smo_SmoApplication = SmoDll?.GetType(
                   "Microsoft.SqlServer.Management.Smo.SmoApplication");

            // Because of the null-conditional call above, an unloaded Smo assembly also ends here
            // instead of throwing.
            if (Microsoft_SqlServer_Management_Smo_SmoApplication == null)
            {
                Logger.Error("Failed to Get SmoApplication Type from Runtime Library");
                m_errorCode = ErrorCode.UNABLE_TO_GET_SMO_APP_INTERFACE_TO_FETCH_REMOTE_SQL_INSTANCE;
                return;
            }

            Logger.Info("Going to fetch available SqlServers in Network");

            // create an return instance for Microsoft_SqlServer_Management_Smo_SmoApplication
            object Smo_SmoApplication = Activator.CreateInstance(
                Microsoft_SqlServer_Management_Smo_SmoApplication);

            // The instance serves only as the target of the reflective call. The member is bound
            // as static, so the call below does not use it.
            if (Smo_SmoApplication == null)
            {
                Logger.Error("Failed to Create Instance for SmoApplication Type");
                m_errorCode = ErrorCode.UNABLE_TO_CREATE_INSTANCE_FOR_SMO_APP_TYPE;
                return;
            }

            // Get Network SqlServer Instances
            DataTable instances = (DataTable)Microsoft_SqlServer_Management_Smo_SmoApplication.InvokeMember(
                "EnumAvailableSqlServers",
                BindingFlags.Public |
                BindingFlags.Static |
                BindingFlags.InvokeMethod, null,
                Smo_SmoApplication, new object[] { isLocal });

            if (instances == null)
            {
                Logger.Error("Empty Network SqlServer Datatable");
                m_errorCode = ErrorCode.UNABLE_TO_FETCH_AVAILABLE_SQL_SERVER_IN_NETWORK;
                return;
            }

            // The Name, Version and IsLocal columns are copied into each entry. Convert.ToBoolean
            // throws on a DBNull IsLocal value.
            foreach (DataRow sqlServer in instances.Rows)
            {
                sqlInfo.Add(new SQLServerInfo()
                {
                    instanceName = sqlServer["Name"].ToString(),
                    version = sqlServer["Version"].ToString(),
                    isLocal = Convert.ToBoolean(sqlServer["IsLocal"])
                });
            }
        }
        #endregion GAT
        #region Public Method
        /// <summary>
        /// This function returns the list of all
        /// the databases in the MS SQL Server.
        /// </summary>
        /// <returns>List of database names</returns>
        public List<string> GetDatabaseName()
        {
            List<string> _databaseList = new List<string>();

            try
            {
                // The list always holds exactly one entry, l_fileName, which is empty if Attach
                // has not run. Nothing is queried from the server.
                _databaseList.Add(l_fileName);
            }
            catch (Exception ex)
            {
                Logger.Error("<DBConnection> GetDatabaseName :: Exception Thrown :: " + ex);
                throw new Exception(ex.Message);
            }
            return _databaseList;
        }

        /// <summary>
        /// To clear the COM objects after
        /// their use by calling releaseObject function.
        /// </summary>
        private void releaseObject(object obj)
        {
            try
            {
                // Decrements the reference count of the COM object's runtime-callable wrapper. An
                // argument that is not a COM object throws, and that is only logged.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
                obj = null;
            }
            catch (Exception ex)
            {
                Logger.Error("<DBConnection> releaseObject :: Exception has occurred :: " + ex);
                obj = null;
            }
            finally
            {
                // A full garbage collection is forced whether or not the release succeeded.
                GC.Collect();
            }
        }

        /// <summary>
        /// Builds a modal OK/Cancel prompt entirely in code. value supplies the initial text and
        /// receives the box's text after the dialog closes.
        /// </summary>
        public static DialogResult InputBox(string title, string promptText, ref string value)
        {
            Form form = new Form();
            Label label = new Label();
            TextBox textBox = new TextBox();
            Button buttonOk = new Button();
            Button buttonCancel = new Button();

            form.Text = title;
            label.Text = promptText;
            textBox.Text = value;

            buttonOk.Text = "OK";
            buttonCancel.Text = "Cancel";
            buttonOk.DialogResult = DialogResult.OK;
            buttonCancel.DialogResult = DialogResult.Cancel;

            label.SetBounds(9, 20, 372, 13);
            textBox.SetBounds(12, 36, 372, 20);

            buttonOk.SetBounds(228, 72, 75, 23);
            buttonCancel.SetBounds(309, 72, 75, 23);

            label.AutoSize = true;
            textBox.Anchor = textBox.Anchor | AnchorStyles.Right;
            buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            // Layout is first done at 396 pixels wide. The resize below then moves the
            // right-anchored buttons and stretches the text box by the difference.
            form.ClientSize = new Size(396, 107);
            form.Controls.AddRange(new Control[] { label, textBox, buttonOk, buttonCancel });
            // The width becomes the larger of 300 and the label's right edge plus 10. With a short
            // label it shrinks from 396 to 300, which moves both buttons 96 pixels left and
            // narrows the text box from 372 to 276.
            form.ClientSize = new Size(Math.Max(300, label.Right + 10), form.ClientSize.Height);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            // With these assignments, Enter presses OK and Escape presses Cancel.
            form.AcceptButton = buttonOk;
            form.CancelButton = buttonCancel;

            DialogResult dialogResult = form.ShowDialog();
            // value is overwritten even when the user cancels, so callers must check the returned
            // DialogResult before using it.
            value = textBox.Text;
            return dialogResult;
        }

        /// <summary>
        /// This function checks if the loaded MS SQL db
        /// is a valid SharePoint database or not.
        /// </summary>
        public bool ContentDBCheck()
        {
            bool isValid = false;
            object databaseObj = null;
            object tableObj = null;

            // A missing server or database is an error that throws. A database that only lacks the
            // table returns false.
            if (oServer == null)
            {
                Logger.Error("Server Object is Null/Empty");
                SetErrorCode(ErrorCode.EMPTY_SQL_SERVER_OBJECT);
                throw new Exception("Server Object is Null/Empty");
            }

            databaseObj = oServer.Databases[l_fileNameAlone];
            Logger.Info("database name::" + l_fileNameAlone);
            if (databaseObj != null)
            {
                // The result is true only when a table named AllDocStreams exists in the database
                // found under l_fileNameAlone; the table's contents are not read.
                tableObj = ((dynamic)databaseObj).Tables["AllDocStreams"];

                if (tableObj != null)
                {
                    isValid = true;
                    Logger.Info("<DBConnection> ContentDBCheck :: Valid SharePoint Database is loaded. 2010.");
                }
                else
                {
                    Logger.Info("<DBConnection> ContentDBCheck :: Loaded Database is 2013/2016/2019 SharePoint database");
                }
            }
            else
            {
                Logger.Error("Database is not available in server");
                SetErrorCode(ErrorCode.DB_NOT_AVAILABLE_IN_SERVER);
                throw new Exception("Database is not available in server");
            }

            return isValid;
        }

        /// <summary>
        /// Function to add Full permissions to a Directory and its sub-directories.
        /// </summary>
        /// <param name="DirectoryName"></param>
        /// <param name="UserAccount"></param>
        /// <param name="UserRights"></param>
        /// <param name="AccessType"></param>
        public void AddUsersAndPermissions(string DirectoryName, String UserAccount,
            FileSystemRights UserRights, AccessControlType AccessType)
        {
            try
            {
                // Gets current ACL
                DirectoryInfo dInfo = new DirectoryInfo(DirectoryName);
                // The path is opened as a directory, and the rule for UserAccount is added with
                // container and object inheritance and no propagation limit, then written back.
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                // Add new permissions
                dSecurity.AddAccessRule(new FileSystemAccessRule(UserAccount, UserRights,
                                InheritanceFlags.ContainerInherit |
                                InheritanceFlags.ObjectInherit, PropagationFlags.None,
                                AccessType));

                // Sets back ACL with new permissions
                dInfo.SetAccessControl(dSecurity);

                // The rules are then read back, explicit and inherited ones, as account names so
                // they can be compared with the current Windows user.
                AuthorizationRuleCollection rules = System.IO.Directory.GetAccessControl(DirectoryName).GetAccessRules(true, true,
                                typeof(System.Security.Principal.NTAccount));

                string winIdentityCurrent = WindowsIdentity.GetCurrent().Name;

                foreach (FileSystemAccessRule rule in rules)
                {
                    // Only a rule that names the current user and is not an Allow rule with
                    // FullControl triggers the extra grant; if no rule names the user, nothing is
                    // added. For example, an Allow Read rule for the user leads to an added Allow
                    // FullControl rule.
                    if (rule.IdentityReference.Value.Equals(winIdentityCurrent))
                    {
                        if (rule.AccessControlType != AccessControlType.Allow ||
                            !rule.FileSystemRights.HasFlag(FileSystemRights.FullControl))
                        {
                            DirectoryInfo spDinfo = new DirectoryInfo(DirectoryName);
                            DirectorySecurity spDirSecurity = spDinfo.GetAccessControl();
                            spDirSecurity.AddAccessRule(new FileSystemAccessRule(winIdentityCurrent, FileSystemRights.FullControl,
                                            InheritanceFlags.ContainerInherit |
                                            InheritanceFlags.ObjectInherit, PropagationFlags.None,
                                            AccessControlType.Allow));

                            spDinfo.SetAccessControl(spDirSecurity);
                            Logger.Info("AddUsersAndPermissions :: Setting User permissions");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged with the path, recorded if no code is set yet, and
                // rethrown to the caller.
                Logger.Error("Unable to add user permssion to this file --> " + DirectoryName);
                Logger.Error("Exception occured while adding user and permission for local instance --> " + ex);
                SetErrorCode(ErrorCode.UNABLE_TO_ADD_USER_PERMISSION_TO_FILE);
                throw ex;
            }
        }

        /// <summary>
        /// Function to check permissions to a file.
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="UserAccount"></param>
        public static void CheckFilePermissions(string FileName, string UserAccount)
        {
            // Both the current Windows user and UserAccount need an Allow rule with FullControl
            // among the file's explicit and inherited rules.
            bool isIdentityPresent = false, isUserAccountPresent = false;
            FileInfo fInfo = new FileInfo(FileName);
            try
            {
                AuthorizationRuleCollection rules = fInfo.GetAccessControl(
                    System.Security.AccessControl.AccessControlSections.All).GetAccessRules(true, true,
                    typeof(System.Security.Principal.NTAccount));
                string winIdentityCurrent = WindowsIdentity.GetCurrent().Name;

                foreach (FileSystemAccessRule rule in rules)
                {
                    // The branches are exclusive. When UserAccount is the current user's name, its
                    // rules count only for the current user, so isUserAccountPresent stays false
                    // and the check throws.
                    if (rule.IdentityReference.Value.Equals(winIdentityCurrent))
                    {
                        if (rule.AccessControlType == AccessControlType.Allow &&
                            rule.FileSystemRights.HasFlag(FileSystemRights.FullControl))
                        {
                            isIdentityPresent = true;
                        }
                    }
                    else if (rule.IdentityReference.Value.Equals(UserAccount))
                    {
                        if (rule.AccessControlType == AccessControlType.Allow &&
                            rule.FileSystemRights.HasFlag(FileSystemRights.FullControl))
                        {
                            isUserAccountPresent = true;
                        }
                    }
                }

                // Missing either grant throws, with a message naming the file and both accounts.
                if (!isIdentityPresent || !isUserAccountPresent)
                {
                    string Message = "Permission Denied for file " + FileName +
                                     ". Please add/provide full permission for the accounts ::" + winIdentityCurrent +
                                     ", " + UserAccount;
                    Logger.Error("CheckFilePermissions :: User does not have sufficient permissions for opening file -->  " +
                                 FileName);
                    throw new Exception(Message);
                }
                else
                {
                    Logger.Info("CheckFilePermissions :: User has sufficient permissions");
                }
            }
            catch (PrivilegeNotHeldException)
            {
                // Requesting all sections, audit rules included, needs a privilege the process may
                // lack. That PrivilegeNotHeldException is only logged, and the method returns
                // without throwing.
                Logger.Error("CheckFilePermissions :: PrivilegeNotHeldException has been thrown");
            }
        }

        /// <summary>
        /// Method to get the Error code.
        /// </summary>        
        public int GetErrorCode()
        {
            // Zero means no error. Otherwise this is the first code recorded since Initialize or
            // Detach, unless a method assigned its code directly.
            return m_errorCode;
        }

        /// <summary>
        /// Method to set the Error code.
        /// </summary>        
        public void SetErrorCode(int errorCode)
        {
            /* check whether any error code is there, 
            * if not then only critical error code should be set */
            if (m_errorCode == 0)
            {
                m_errorCode = errorCode;
            }
        }
        #endregion
        #endregion Private Methods
    }
}
