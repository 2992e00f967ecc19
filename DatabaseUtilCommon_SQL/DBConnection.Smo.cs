/*
 * Creates SQL Server management objects by reflection: each method looks up a type by its full
 * name in one of the class's loaded assemblies (ServerConnectionInfoDll, SmoDll, SqlEnumDll,
 * SmoExtendedDll) and builds it with Activator.CreateInstance, returning it as dynamic so callers
 * need no compile-time reference. A typical chain passes createConnection's result to
 * createServer, and a database object from that server to createTransfer. On failure most methods
 * log, set the shared m_errorCode and return null, so callers should check both. createUrn,
 * getUrnType and createView skip these checks.
 */
using System;
using ErrorHandling_SQL;

namespace DatabaseUtilCommon_SQL
{
    public partial class DBConnection
    {
        #region "Common for SQL"
        /// <summary>
        /// The constructor used depends on authentication: SQL authentication passes instance name,
        /// username and password, while Windows authentication passes only the instance name, so
        /// username and password are ignored there. Any exception from lookup or construction is
        /// caught, mapped to EMPTY_SERVER_CONN_OBJECT, and null is returned.
        /// </summary>
        public dynamic createConnection(string instanceName, bool useWindowsAuth, string username = "", string password = "")
        {
            dynamic serverConnection = null;

            try
            {
                var serverConnType = ServerConnectionInfoDll.GetType("Microsoft.SqlServer.Management.Common.ServerConnection");
                if (serverConnType == null)
                {
                    Logger.Error("Failed to Get ServerConnection Type from Runtime Library");
                    m_errorCode = ErrorCode.UNABLE_TO_GET_SERVER_CONN_TYPE;
                    return serverConnection;
                }

                // The false branch comes first, so it handles SQL logins; the else branch handles
                // Windows authentication.
                if (useWindowsAuth != true)
                {
                    Logger.Info("Is Windows Authentication --> " + useWindowsAuth);
                    // Activator matches a constructor taking three strings; the default empty
                    // username and password are passed through unchanged.
                    serverConnection = Activator.CreateInstance(serverConnType, instanceName, username, password);
                    if (serverConnection == null)
                    {
                        Logger.Error("Failed to Create Instance for ServerConnection Type");
                        m_errorCode = ErrorCode.EMPTY_SERVER_CONN_OBJECT;
                    }
                }
                //Windows authetication
                else
                {
                    Logger.Info("Is Windows Authentication --> " + useWindowsAuth);
                    serverConnection = Activator.CreateInstance(serverConnType, instanceName);
                    if (serverConnection == null)
                    {
                        Logger.Error("Failed to Create Instance for ServerConnection Type");
                        m_errorCode = ErrorCode.EMPTY_SERVER_CONN_OBJECT;
                    }
                }

            }
            catch(Exception ex)
            {
                Logger.Error("Error occured while creating server Object" + ex);
                m_errorCode = ErrorCode.EMPTY_SERVER_CONN_OBJECT;

            }

            return serverConnection;
        }

        /// <summary>
        /// Wraps the given connection object in a server object through its one-argument
        /// constructor. Construction errors are caught and reported as EMPTY_SQL_SERVER_OBJECT, so
        /// a null return means either a missing type or a failed build.
        /// </summary>
        public dynamic createServer(dynamic serverConnection) 
        {
            dynamic server = null;

            try
            {
                var serverType = SmoDll.GetType("Microsoft.SqlServer.Management.Smo.Server");

                if (serverType == null)
                {
                    Logger.Error("Failed to Get Server Type from Runtime Library");
                    m_errorCode = ErrorCode.UNABLE_TO_GET_SERVER_TYPE;
                    return server;
                }

                server = Activator.CreateInstance(serverType, serverConnection);
                if (server == null)
                {
                    Logger.Error("Failed to Create Instance for Server Type");
                    m_errorCode = ErrorCode.EMPTY_SQL_SERVER_OBJECT;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while creating server Object" + ex);
                m_errorCode = ErrorCode.EMPTY_SQL_SERVER_OBJECT;

            }

            return server;
        }

        public dynamic createUrn()
        {
            // No null check on the looked-up type; if it is null, Activator.CreateInstance throws
            // ArgumentNullException, which reaches the caller because nothing here catches it.
            return Activator.CreateInstance(SqlEnumDll.GetType("Microsoft.SqlServer.Management.Smo.Urn"));
        }
        public dynamic getUrnType()
        {
            
            // Returns the Type object itself, not an instance, and may return null if the type is
            // absent.
            return SqlEnumDll.GetType("Microsoft.SqlServer.Management.Smo.Urn");
        }

        /// <summary>
        /// Unlike createConnection and createServer, this has no try/catch, so an exception thrown
        /// by the constructor reaches the caller and m_errorCode is left unchanged.
        /// </summary>
        public dynamic createUrnCollection()
        {
            dynamic  sqlUrnCollection = null;
            var urnCollectionType = SmoDll.GetType("Microsoft.SqlServer.Management.Smo.UrnCollection");

            if (urnCollectionType == null)
            {
                Logger.Error("Failed to Get UrnCollection Type from Runtime Library");
                m_errorCode = ErrorCode.UNABLE_TO_GET_URN_COLLECTION_TYPE;
                return sqlUrnCollection;
            }

            sqlUrnCollection = Activator.CreateInstance(urnCollectionType);
            if (sqlUrnCollection == null)
            {
                Logger.Error("Failed to Create Instance for UrnCollection Type");
                m_errorCode = ErrorCode.EMPTY_URN_COLLECTION_OBJECT;
            }

            return sqlUrnCollection;
        }
        public dynamic createTransfer(dynamic database)
        {
            dynamic transfer = null;
            // The Transfer type is taken from the extended assembly rather than SmoDll.
            var transferType = SmoExtendedDll.GetType("Microsoft.SqlServer.Management.Smo.Transfer");

            if (transferType == null)
            {
                Logger.Error("Failed to Get UrnCollection Type from Runtime Library");
                m_errorCode = ErrorCode.UNABLE_TO_GET_TRANSFER_TYPE;
                return transfer;
            }

            // The database object is passed to the Transfer constructor; any exception here
            // reaches the caller.
            transfer = Activator.CreateInstance(transferType, database);
            if (transfer == null)
            {
                Logger.Error("Failed to Create Instance for UrnCollection Type");
                m_errorCode = ErrorCode.EMPTY_TRANSFER_TYPE_OBJECT;
            }

            return transfer;
        }
       public dynamic createScriptingOptions()
        {
            dynamic scriptOptions = null;
            // Uses the parameterless constructor; callers set the option properties on the
            // returned object afterwards.
            var scriptingOptionsType = SmoDll.GetType("Microsoft.SqlServer.Management.Smo.ScriptingOptions");

            if (scriptingOptionsType == null)
            {
                Logger.Error("Failed to Get ScriptingOptions Type from Runtime Library");
                m_errorCode = ErrorCode.UNABLE_TO_GET_SCRPTING_OPT_TYPE;
                return scriptOptions;
            }

            scriptOptions = Activator.CreateInstance(scriptingOptionsType);
            if (scriptOptions == null)
            {
                Logger.Error("Failed to Create Instance for ScriptingOptions Type");
                m_errorCode = ErrorCode.EMPTY_SCRIPT_OPT_OBJECT;
            }

            return scriptOptions;
        }
        public dynamic createView()
        {
            // Parameterless constructor, with no type or result check and no error code set.
            return Activator.CreateInstance(SmoDll.GetType("Microsoft.SqlServer.Management.Smo.View"));
        }
        #endregion
    }
}
