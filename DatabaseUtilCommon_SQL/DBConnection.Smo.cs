using System;
using ErrorHandling_SQL;

namespace DatabaseUtilCommon_SQL
{
    public partial class DBConnection
    {
        #region "Common for SQL"
        public dynamic createConnection(string instanceName, bool useWindowsAuth, string username = "", string password = "")
        {
            dynamic serverConnection = null;

            try
            {
                var serverConnType = ServerConnectionInfoDll.GetType("Microsoft.SqlServer.Management.Common.ServerConnection");
                if (serverConnType == null)
                {
                    Logger.Error("Failed to Get ServerConnection Type from Runtime Library");
                    m_errorCode = 125034;
                    return serverConnection;
                }

                if (useWindowsAuth != true)
                {
                    Logger.Info("Is Windows Authentication --> " + useWindowsAuth);
                    serverConnection = Activator.CreateInstance(serverConnType, instanceName, username, password);
                    if (serverConnection == null)
                    {
                        Logger.Error("Failed to Create Instance for ServerConnection Type");
                        m_errorCode = 125035;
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
                        m_errorCode = 125035;
                    }
                }

            }
            catch(Exception ex)
            {
                Logger.Error("Error occured while creating server Object" + ex);
                m_errorCode = 125035;

            }

            return serverConnection;
        }

        public dynamic createServer(dynamic serverConnection) 
        {
            dynamic server = null;

            try
            {
                var serverType = SmoDll.GetType("Microsoft.SqlServer.Management.Smo.Server");

                if (serverType == null)
                {
                    Logger.Error("Failed to Get Server Type from Runtime Library");
                    m_errorCode = 125036;
                    return server;
                }

                server = Activator.CreateInstance(serverType, serverConnection);
                if (server == null)
                {
                    Logger.Error("Failed to Create Instance for Server Type");
                    m_errorCode = 125005;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while creating server Object" + ex);
                m_errorCode = 125005;

            }

            return server;
        }

        public dynamic createUrn()
        {
            return Activator.CreateInstance(SqlEnumDll.GetType("Microsoft.SqlServer.Management.Smo.Urn"));
        }
        public dynamic getUrnType()
        {
            
            return SqlEnumDll.GetType("Microsoft.SqlServer.Management.Smo.Urn");
        }

        public dynamic createUrnCollection()
        {
            dynamic  sqlUrnCollection = null;
            var urnCollectionType = SmoDll.GetType("Microsoft.SqlServer.Management.Smo.UrnCollection");

            if (urnCollectionType == null)
            {
                Logger.Error("Failed to Get UrnCollection Type from Runtime Library");
                m_errorCode = 125041;
                return sqlUrnCollection;
            }

            sqlUrnCollection = Activator.CreateInstance(urnCollectionType);
            if (sqlUrnCollection == null)
            {
                Logger.Error("Failed to Create Instance for UrnCollection Type");
                m_errorCode = 125042;
            }

            return sqlUrnCollection;
        }
        public dynamic createTransfer(dynamic database)
        {
            dynamic transfer = null;
            var transferType = SmoExtendedDll.GetType("Microsoft.SqlServer.Management.Smo.Transfer");

            if (transferType == null)
            {
                Logger.Error("Failed to Get UrnCollection Type from Runtime Library");
                m_errorCode = 125046;
                return transfer;
            }

            transfer = Activator.CreateInstance(transferType, database);
            if (transfer == null)
            {
                Logger.Error("Failed to Create Instance for UrnCollection Type");
                m_errorCode = 125047;
            }

            return transfer;
        }
       public dynamic createScriptingOptions()
        {
            dynamic scriptOptions = null;
            var scriptingOptionsType = SmoDll.GetType("Microsoft.SqlServer.Management.Smo.ScriptingOptions");

            if (scriptingOptionsType == null)
            {
                Logger.Error("Failed to Get ScriptingOptions Type from Runtime Library");
                m_errorCode = 125039;
                return scriptOptions;
            }

            scriptOptions = Activator.CreateInstance(scriptingOptionsType);
            if (scriptOptions == null)
            {
                Logger.Error("Failed to Create Instance for ScriptingOptions Type");
                m_errorCode = 125040;
            }

            return scriptOptions;
        }
        public dynamic createView()
        {
            return Activator.CreateInstance(SmoDll.GetType("Microsoft.SqlServer.Management.Smo.View"));
        }
        #endregion
    }
}
