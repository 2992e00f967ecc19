using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using ErrorHandling_SQL;

namespace DatabaseUtilCommon_SQL
{
    public partial class DBConnection
    {
        #region "Common for SQL"
        /// <summary>
        /// Builds an SMO Database through reflection on SmoDll. Returns null and sets m_errorCode
        /// when the type or the instance is unavailable.
        /// </summary>
        public dynamic createDatabase(dynamic server, string databaseName)
        {
            return createDatabase(new object[] { server, databaseName });
        }

        public dynamic createDatabase()
        {
            return createDatabase(new object[0]);
        }

        private dynamic createDatabase(object[] constructorArgs)
        {
            dynamic database = null;
            // SMO is looked up by its full type name at runtime rather than referenced directly.
            var databaseType = SmoDll.GetType("Microsoft.SqlServer.Management.Smo.Database");

            if (databaseType == null)
            {
                Logger.Error("Failed to Get Database Type from Runtime Library");
                m_errorCode = ErrorCode.UNABLE_TO_GET_DB_TYPE;
                return database;
            }

            // constructorArgs must match a Database constructor. An empty array selects the
            // parameterless one, and Activator throws when nothing matches.
            database = Activator.CreateInstance(databaseType, constructorArgs);
            if (database == null)
            {
                Logger.Error("Failed to Create Instance for Database Type");
                m_errorCode = ErrorCode.EMPTY_DB_TYPE_OBJECT;
            }

            return database;
        }

        /// <summary>
        /// Same reflection pattern as createDatabase, giving a Scripter bound to the given server.
        /// </summary>
        public dynamic createScripter(dynamic server)
        {
            dynamic scripter = null;
            var scripterType = SmoDll.GetType("Microsoft.SqlServer.Management.Smo.Scripter");

            if (scripterType == null)
            {
                Logger.Error("Failed to Get Scripter Type from Runtime Library");
                m_errorCode = ErrorCode.UNABLE_TO_GET_SCRIPTER_TYPE;
                return scripter;
            }

            scripter = Activator.CreateInstance(scripterType, server);
            if (scripter == null)
            {
                Logger.Error("Failed to Create Instance for Scripter Type");
                m_errorCode = ErrorCode.EMPTY_SCRIPTER_OBJECT;
            }

            return scripter;
        }
        #endregion

        /// <summary>
        /// Attachment of MDF/LDF file into relevant instance.
        /// </summary>
        public void Attach(string _instanceName, ref bool isExcelInstalled, bool isLocalIns, string windowsServerUserName, string windowsServerPassword)
        {
            // Order of steps: detect Excel, skip if a session already attached, grant file access
            // (local) or share and map the files (remote), then attach and turn AUTO_CLOSE off.
            try
            {
                // Runs before the early return, so the caller learns whether Excel is installed
                // even when nothing is attached.
                using (RegistryKey excelKey = Registry.ClassesRoot.OpenSubKey("Excel.Application"))
                {
                    isExcelInstalled = excelKey != null;
                }

                // a shared session (counted by the caller) works on the database the first session attached
                if (connectionCount > 0)
                {
                    Logger.Info("Database already attached --> " + l_fileNameAlone);
                    return;
                }

                isLocalInstance = isLocalIns;
                ServerInstanceDetach = _instanceName;
                ServerInstanceName = _instanceName;

                // The original paths are saved before the remote branch rewrites l_mdfFileName and
                // l_ldfFileName. The cleanup in the catch needs the originals.
                m_originalMdfFileName = l_mdfFileName;
                m_originalLdfFileName = l_ldfFileName;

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
                    // The service account comes from the instance name. "HOST\SQL01" gives "NT
                    // Service\MSSQL$SQL01", and a name without a backslash gives "NT
                    // Service\MSSQLSERVER".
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

                    // NTFS permissions for the SQL Server service account exist on Windows only
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        // SQL Server opens the files under its service account, so that account is
                        // given full control of both.
                        AddUsersAndPermissions(l_mdfFileName, serviceAccount, FileSystemRights.FullControl, AccessControlType.Allow);
                        AddUsersAndPermissions(l_ldfFileName, serviceAccount, FileSystemRights.FullControl, AccessControlType.Allow);
                    }
                }
                else
                {
                    try
                    {
                        using (MountSqlDb msd = new MountSqlDb())
                        {
                            // Both calls write m_errorCode, so afterwards it holds only the mount
                            // result.
                            msd.MakeShareFolder(l_mdfFileName, l_ldfFileName, out m_errorCode);
                            msd.MountUNCPath(oServer, _instanceName, windowsServerUserName, windowsServerPassword, out m_errorCode);
                            filePathWithMappedDrive = msd.filePathWithMappedDrive;
                            filePathWithSharedFolderName = msd.filePathWithSharedFolderName;

                            // the mapped drive is a path on the remote Windows server
                            if (filePathWithMappedDrive.ContainsKey(l_mdfFileName))
                            {
                                // A mapped file becomes the map value plus its file name. For
                                // example, a map value of "Z:" turns "C:\Data\db.mdf" into
                                // "Z:\db.mdf". Unmapped files keep their path.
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
                            // Cleanup runs only when a folder was shared. The log file's folder is
                            // handled separately only when it differs from the data file's folder.
                            if (filePathWithSharedFolderName.Count != 0)
                            {
                                msd.RemoveUserPermission(m_originalMdfFileName.Substring(0, m_originalMdfFileName.LastIndexOf(@"\")), out m_errorCode);

                                if (!Path.GetDirectoryName(m_originalMdfFileName).Equals(Path.GetDirectoryName(m_originalLdfFileName)))
                                {
                                    msd.RemoveUserPermission(m_originalLdfFileName.Substring(0, m_originalLdfFileName.LastIndexOf(@"\")), out m_errorCode);
                                }

                                // Unsharing and removing file-level permissions are skipped when
                                // the last m_errorCode is UNABLE_TO_SHARE_DIRECTORY.
                                if (m_errorCode != ErrorCode.UNABLE_TO_SHARE_DIRECTORY)
                                {
                                    msd.UnShareFolder(filePathWithSharedFolderName, out m_errorCode);

                                    msd.RemoveUserPermission(m_originalMdfFileName, out m_errorCode);
                                    msd.RemoveUserPermission(m_originalLdfFileName, out m_errorCode);
                                }
                            }
                        }

                        Logger.Error("Exception occured while mounting db in remote server --> " + e);
                        throw e;
                    }
                }

                StringCollection strFile = new StringCollection();
                strFile.Add(l_mdfFileName);
                strFile.Add(l_ldfFileName);

                l_fileName = Path.GetFileNameWithoutExtension(l_mdfFileName);

                try
                {
                    oServer.AttachDatabase(l_fileNameAlone, strFile);
                    StringBuilder altertempdb = new StringBuilder();
                    // Doubling "]" keeps the name inside the brackets, so "a]b" becomes "[a]]b]".
                    // AUTO_CLOSE OFF keeps the database open when no connection is using it.
                    altertempdb.AppendFormat("ALter Database[{0}] SET AUTO_CLOSE  OFF", l_fileNameAlone.Replace("]", "]]"));
                    oServer.ConnectionContext.ExecuteWithResults(altertempdb.ToString());
                }
                catch (Exception e)
                {
                    Logger.Error("Exception occured while attaching database --> " + e);
                    // A specific code already set by an earlier step is kept. DB_ATTACH_FAILED is
                    // used only when no code was set.
                    if (m_errorCode == 0)
                    {
                        m_errorCode = ErrorCode.DB_ATTACH_FAILED;
                    }
                    throw e;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Function to add Full permissions to a Directory and its sub-directories.
        /// </summary>
        public void AddUsersAndPermissions(string DirectoryName, String UserAccount, FileSystemRights UserRights, AccessControlType AccessType)
        {
            // The rule is inherited by subfolders and files through ContainerInherit and
            // ObjectInherit.
            try
            {
                DirectoryInfo dInfo = new DirectoryInfo(DirectoryName);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                dSecurity.AddAccessRule(new FileSystemAccessRule(UserAccount, UserRights,
                                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessType));
                dInfo.SetAccessControl(dSecurity);

                // The ACL is re-read, including inherited rules. Full control is added for the
                // current Windows user only if one of that user's rules is not an Allow with
                // FullControl. If the user has no rule at all, nothing is added.
                AuthorizationRuleCollection rules = Directory.GetAccessControl(DirectoryName).GetAccessRules(true, true, typeof(NTAccount));
                string winIdentityCurrent = WindowsIdentity.GetCurrent().Name;

                foreach (FileSystemAccessRule rule in rules)
                {
                    if (rule.IdentityReference.Value.Equals(winIdentityCurrent))
                    {
                        if (rule.AccessControlType != AccessControlType.Allow || !rule.FileSystemRights.HasFlag(FileSystemRights.FullControl))
                        {
                            DirectoryInfo spDinfo = new DirectoryInfo(DirectoryName);
                            DirectorySecurity spDirSecurity = spDinfo.GetAccessControl();
                            spDirSecurity.AddAccessRule(new FileSystemAccessRule(winIdentityCurrent, FileSystemRights.FullControl,
                                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                            spDinfo.SetAccessControl(spDirSecurity);
                            Logger.Info("AddUsersAndPermissions :: Setting User permissions");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to add user permssion to this file --> " + DirectoryName);
                Logger.Error("Exception occured while adding user and permission for local instance --> " + ex);
                // The error code is set before the rethrow, so callers see both the code and the
                // exception.
                m_errorCode = ErrorCode.UNABLE_TO_ADD_USER_PERMISSION_TO_FILE;
                throw ex;
            }
        }

        /// <summary>
        /// Local and Network Sql Server Instance Enumerator
        /// </summary>
        public HashSet<SQLServerInfo> GetAllInstances()
        {
            // Registry entries for local instances are added first, then instances found on the
            // network.
            HashSet<SQLServerInfo> sqlInstanceInfo = new HashSet<SQLServerInfo>();
            GetSqlInstancesLocal(ref sqlInstanceInfo);
            GetSqlInstances(false, ref sqlInstanceInfo);

            return sqlInstanceInfo;
        }

        private void GetSqlInstancesLocal(ref HashSet<SQLServerInfo> sqlInfo)
        {
            // The view matches the OS bitness, so a 32-bit process on 64-bit Windows still reads
            // the 64-bit SQL Server keys.
            RegistryView reView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, reView))
            {
                string path = @"SOFTWARE\Microsoft\Microsoft SQL Server\";
                RegistryKey instanceNames = hklm.OpenSubKey(path + @"Instance Names\SQL", false);

                if (instanceNames != null)
                {
                    foreach (string i in instanceNames.GetValueNames())
                    {
                        string version = string.Empty;
                        string serverName = string.Empty;

                        // The default instance is addressed by the machine name alone, and a named
                        // instance by MACHINE\name.
                        if (i.Equals("MSSQLSERVER"))
                        {
                            serverName = Environment.MachineName;
                        }
                        else
                        {
                            serverName = Environment.MachineName + @"\" + i;
                        }

                        // The value stored under Instance Names\SQL is the key name under which
                        // that instance's CurrentVersion is found.
                        string sqlServer = instanceNames.GetValue(i).ToString();
                        RegistryKey instanceId = hklm.OpenSubKey(path + sqlServer + @"\MSSQLServer\CurrentVersion", false);

                        if (instanceId != null)
                        {
                            version = instanceId.GetValue("CurrentVersion").ToString();
                            instanceId.Close();
                        }
                        else
                        {
                            Logger.Error("Failed to fetch SqlServer Version from Registry for this instance -->  " + serverName);
                            // Instances without a version key are left out rather than added with
                            // an empty version.
                            continue;
                        }

                        sqlInfo.Add(new SQLServerInfo
                        {
                            instanceName = serverName,
                            version = version,
                            isLocal = true
                        });
                    }
                    instanceNames.Close();
                }
                else
                {
                    // Only a message is set here, not an error code, so having no local instance
                    // is not treated as a failure.
                    m_errorMessage = "There is no local sqlserver is present in production machine because instancename registry key is empty";
                    Logger.Info(m_errorMessage);
                }
            }
        }

        private void GetSqlInstances(bool isLocal, ref HashSet<SQLServerInfo> sqlInfo)
        {
            Type smoApplicationType = SmoDll.GetType("Microsoft.SqlServer.Management.Smo.SmoApplication");

            if (smoApplicationType == null)
            {
                Logger.Error("Failed to Get SmoApplication Type from Runtime Library");
                m_errorCode = ErrorCode.UNABLE_TO_GET_SMO_APP_INTERFACE_TO_FETCH_REMOTE_SQL_INSTANCE;
                return;
            }

            Logger.Info("Going to fetch available SqlServers in Network");

            object smoApplication = Activator.CreateInstance(smoApplicationType);

            if (smoApplication == null)
            {
                Logger.Error("Failed to Create Instance for SmoApplication Type");
                m_errorCode = ErrorCode.UNABLE_TO_CREATE_INSTANCE_FOR_SMO_APP_TYPE;
                return;
            }

            // EnumAvailableSqlServers is static. Passing false asks for servers across the
            // network, not just this machine.
            DataTable instances = (DataTable)smoApplicationType.InvokeMember("EnumAvailableSqlServers",
                BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, smoApplication, new object[] { isLocal });

            if (instances == null)
            {
                Logger.Error("Empty Network SqlServer Datatable");
                m_errorCode = ErrorCode.UNABLE_TO_FETCH_AVAILABLE_SQL_SERVER_IN_NETWORK;
                return;
            }

            foreach (DataRow sqlServer in instances.Rows)
            {
                // Convert.ToBoolean throws if IsLocal is DBNull.
                sqlInfo.Add(new SQLServerInfo()
                {
                    instanceName = sqlServer["Name"].ToString(),
                    version = sqlServer["Version"].ToString(),
                    isLocal = Convert.ToBoolean(sqlServer["IsLocal"])
                });
            }
        }

        /// <summary>
        /// Writes the rows of a table or view into one sheet of an .xls workbook
        /// </summary>
        private void ExportasXLS(string fileName, string objName, string objType)
        {
            // Each call creates a new one-sheet workbook and its own file. sheetno keeps counting
            // across calls.
            HSSFWorkbook workbook = new HSSFWorkbook();
            // NPOI strips characters that are invalid in sheet names and truncates the name to
            // Excel's 31-character limit.
            ISheet sheet = workbook.CreateSheet(WorkbookUtil.CreateSafeSheetName(objName));
            sheetno++;

            // procedures and users have no rows: their sheet stays empty
            if (objType == TABLE || objType == VIEW)
            {
                // Both names are bracket-quoted, and the object is always read from the dbo
                // schema.
                string query = string.Format("SELECT * FROM [{0}].[dbo].[{1}]", QuoteBracketIdentifier(l_fileNameAlone), QuoteBracketIdentifier(objName));
                DataTable table = oServer.ConnectionContext.ExecuteWithResults(query).Tables[0];

                // Row 0 holds the column names, so data row n is written to sheet row n+1.
                IRow header = sheet.CreateRow(0);
                for (int col = 0; col < table.Columns.Count; col++)
                {
                    header.CreateCell(col).SetCellValue(table.Columns[col].ColumnName);
                }

                for (int row = 0; row < table.Rows.Count; row++)
                {
                    IRow sheetRow = sheet.CreateRow(row + 1);
                    for (int col = 0; col < table.Columns.Count; col++)
                    {
                        object value = table.Rows[row][col];
                        if (value == DBNull.Value)
                        {
                            // A NULL value leaves no cell at all, rather than an empty string.
                            continue;
                        }

                        // Numeric types are stored as doubles, and everything else (dates, bools,
                        // GUIDs) as text. A long above 2^53 loses precision, for example
                        // 9007199254740993 becomes 9007199254740992.
                        if (value is byte || value is short || value is int || value is long || value is decimal || value is float || value is double)
                        {
                            sheetRow.CreateCell(col).SetCellValue(Convert.ToDouble(value));
                        }
                        else
                        {
                            sheetRow.CreateCell(col).SetCellValue(Convert.ToString(value));
                        }
                    }
                }
            }

            // FileMode.Create overwrites any existing file of the same name.
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(stream);
            }

            Logger.Info("Sheet " + sheetno + " written for " + objType + " " + objName + " --> " + fileName);
        }
    }
}
