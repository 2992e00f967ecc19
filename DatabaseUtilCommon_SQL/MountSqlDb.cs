using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using ErrorHandling_SQL;

namespace DatabaseUtilCommon_SQL
{
    /// <summary>
    /// Shares the folders holding the mdf/ldf files with the local guest account. It then maps them
    /// as drives on a SQL Server through xp_cmdshell. Each step reports failure by writing
    /// m_errorCode and rethrowing, and the public methods copy that into their errorCode out
    /// parameter.
    /// </summary>
    public class MountSqlDb : IDisposable
    {
        /// <summary>
        /// This Win32_Share.Create return code is treated as "already shared" rather than as a
        /// failure.
        /// </summary>
        private const int DUPLICATE_SHARE = 22;
        private const int diskDrive = 0;
        private int m_errorCode;
        public Dictionary<string, string> filePathWithSharedFolderName = new Dictionary<string, string>();
        public Dictionary<string, string> filePathWithMappedDrive = new Dictionary<string, string>();
        public MountSqlDb()
        {
            Logger.Info("Remote object is executed");
        }

        /// <summary>
        /// Enables the guest account first, because the share and file permissions granted next
        /// name that account.
        /// </summary>
        public void MakeShareFolder(string mdfFilePath, string ldfFilePath, out int errorCode)
        {
            errorCode = 0;
            try
            {
                #region ENABLE GUEST
                Logger.Info("Going to enable Guest");
                using (var runCommandPrompt = new RunCommandPrompt(GetEnableGuestCommand()))
                {
                    int ret;
                    try
                    {
                        ret = runCommandPrompt.Run();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Exception occured while enabling guest using cmd --> " + ex);
                        m_errorCode = (int)CommonConstants.Error.ENABLE_GUEST_OP_FAILED;
                        throw ex;
                    }
                    // A non-zero exit code from the command becomes a Win32Exception. The outer
                    // catch reports that as ENABLE_GUEST_OP_FAILED.
                    if (ret != 0)
                    {
                        throw new Win32Exception(ret);
                    }
                }
                #endregion

                #region Folder Sharing and Permission
                // Fills filePathWithSharedFolderName, which MountUNCPath reads, so MakeShareFolder
                // must run first on the same instance.
                Logger.Info("Going to Share Folders and Files with Guest Permission");
                SharingFolderAndFilesWithGuestPermission(mdfFilePath, ldfFilePath);
                #endregion
            }
            catch (Win32Exception wex)
            {
                // The Win32Exception is rethrown as a plain Exception carrying only its message,
                // with errorCode already set.
                Logger.Error("Exception throwed as Win32Exception --> " + wex.ErrorCode);
                errorCode = (int)CommonConstants.Error.ENABLE_GUEST_OP_FAILED;
                throw new Exception(wex.Message);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while adding user permission and sharing folder/file -->" + ex);
                errorCode = m_errorCode;
                throw ex;
            }
        }

        /// <summary>
        /// Maps each shared folder as a drive letter on the SQL Server machine and records file
        /// path to drive in filePathWithMappedDrive.
        /// </summary>
        public void MountUNCPath(dynamic server, string serverName, string windowsServerUserName, string windowsServerPassword, out int errorCode)
        {
            errorCode = 0;
            try
            {
                #region MAP DRIVE

                #region CONFIGURE CMDSHELL

                // xp_cmdshell must be enabled server-wide before the wmic and net use calls below
                // can run. 'show advanced options' has to be on before xp_cmdshell can be
                // configured.
                string configureCmdShell = "EXEC sp_configure 'show advanced options', 1;\r\n RECONFIGURE;\r\n EXEC sp_configure 'xp_cmdshell',1 \r\n RECONFIGURE";
                try
                {
                    DataSet dbResults = server.ConnectionContext.ExecuteWithResults(configureCmdShell);
                    Logger.Info("Execution Result -------------------------------" + configureCmdShell);
                    foreach (DataTable table in dbResults.Tables)
                    {
                        foreach (DataRow row in table.Rows)
                        {
                            foreach (DataColumn col in table.Columns)
                            {
                                Logger.Info(row[col]);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Exception occured while configuring cmdshell --> " + ex);
                    m_errorCode = (int)CommonConstants.Error.CMD_SHELL_CONFIGURE_FAIL_EXCEPTION;
                    throw ex;
                }
                #endregion

                Logger.Info("Going to fetch logical disk letter");
                #region DRIVE FAILED VALUES
                string prevFilePath = string.Empty;
                string driveName = string.Empty;
                foreach(KeyValuePair<string,string> dict in filePathWithSharedFolderName)
                {
                    // An entry in the same directory as the previous one reuses its drive letter
                    // instead of mapping again.
                    if (!string.IsNullOrEmpty(prevFilePath) && (Path.GetDirectoryName(prevFilePath)).Equals(Path.GetDirectoryName(dict.Key)))
                    {
                        //Same folder map same drive
                        filePathWithMappedDrive.Add(dict.Key, driveName);
                        break;
                    }
                    else
                    {
                        #region Map Drive for new folder
                        prevFilePath = dict.Key;
                        string XpCmdShell = "EXEC xp_cmdshell 'wmic logicaldisk get name'";
                        List<string> takenDriverList = new List<string>();
                        try
                        {
                            var dbResult = server.ConnectionContext.ExecuteReader(XpCmdShell);

                            while (dbResult.Read())
                            {
                                string available = dbResult["output"].ToString();
                                #region driveLetter
                                if (available != null || available != "")
                                {
                                    // Only two-character rows such as "C:" count as drive letters.
                                    // The "Name" header and blank lines are skipped.
                                    if (available.Trim().Length == 2)
                                    {
                                        takenDriverList.Add(available.Trim());
                                        Logger.Info("DriveLetter Available --> " + available);

                                    }
                                }
                                #endregion
                            }
                            dbResult.Close();
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Exception occured while fetching logical disk letter --> " + ex);
                            m_errorCode = (int)CommonConstants.Error.LOGICAL_DISK_LETTER_FETCH_FAIL_EXCEPTION;
                            throw ex;
                        }
                        #region CHOOSING DRIVE LETTER
                        Logger.Info("Going to check drive letter to map drive in remote server");

                        // Letters are tried downward from Z until one is free. For example, with
                        // Z: and Y: taken, X: is mapped.
                        char driveToBeMapped = 'Z';
                        while (takenDriverList.Contains(driveToBeMapped + ":"))
                        {

                            driveToBeMapped--;
                        }
                        driveName = driveToBeMapped + ":";
                        Logger.Info("Final mapped drive :::" + driveName);
                        #endregion

                        StringBuilder mappedCmd = new StringBuilder();
                        // Single quotes are doubled because the command sits inside a T-SQL string
                        // literal. The empty "" is the guest password. For example: EXEC
                        // XP_CMDSHELL 'net use X: "\\HOST\Data" /user:Guest ""'.
                        mappedCmd.AppendFormat(@"EXEC XP_CMDSHELL 'net use {0} ""\\{1}\{2}"" /user:{3} """"'", driveName, Environment.MachineName, dict.Value.Replace("'", "''"), GetGuestName().Replace("'", "''"));
                        Logger.Info("net use string  :::" + mappedCmd.ToString());
                        try
                        {
                            DataSet dbResult = server.ConnectionContext.ExecuteWithResults(mappedCmd.ToString());

                            Logger.Info("Execution Result -------------------------------");
                            foreach (DataTable table in dbResult.Tables)
                            {
                                foreach (DataRow row in table.Rows)
                                {
                                    foreach (DataColumn col in table.Columns)
                                    {
                                        Logger.Info(row[col]);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Exception occured while mapping drive in remote server -->  " + ex);
                            m_errorCode = (int)CommonConstants.Error.DRIVE_MAPPING_EXCEPTION;
                            throw ex;
                        }
                        // Records the drive under the first file path of this folder.
                        filePathWithMappedDrive.Add(prevFilePath, driveName);
                        #endregion
                    }                    
                }
                #endregion

                #endregion
            }
            catch ( Exception ex  )
            {
              
                // Copies the code set by whichever step failed, so the caller sees the specific
                // cause.
                errorCode = m_errorCode;
                throw ex;
            }
        }

        /// <summary>
        /// Shares each distinct directory of the mdf/ldf pair and records file path to share name
        /// in filePathWithSharedFolderName.
        /// </summary>
        private void SharingFolderAndFilesWithGuestPermission(string mdfFilePath, string ldfFilePath)
        {
            try
            {
                List<string> filePathList = new List<string>();

                #region filePath
                // When both files are in one directory, only that directory is shared. The ldf is
                // recorded later against the same share name.
                if ((Path.GetDirectoryName(mdfFilePath)).Equals(Path.GetDirectoryName(ldfFilePath)))
                {
                    filePathList.Add(mdfFilePath);
                }
                else
                {
                    filePathList.Add(mdfFilePath);
                    filePathList.Add(ldfFilePath);
                }
                #endregion

                foreach (var filePath in filePathList)
                {
                    #region Get FileName (shareName)
                    string folderPath = Path.GetDirectoryName(filePath);
                    // The share name is the last path segment. For a drive root such as "D:\",
                    // that segment is empty and the text before ':' is used, giving "D".
                    string folderName = folderPath.Substring(folderPath.LastIndexOf('\\') + 1);
                    if (string.IsNullOrEmpty(folderName))
                    {
                        folderName = folderPath.Substring(0, folderPath.LastIndexOf(':'));
                    }
                    #endregion
                    Logger.Info("FolderName -->" + folderName);
                    Logger.Info("FolderPath -->" + folderPath);


                    #region existing sharedName check
                    // An existing share name gets "_" plus the current Unix time in seconds
                    // appended, e.g. "Data_" followed by the seconds count.
                    if (CheckSharedNameExistance(folderName))
                    {
                        var increment = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                        folderName = folderName + "_" + increment.ToString();
                    }
                    #endregion

                    #region Add Guest Permission to folder / file
                    AddGuestPermission(folderPath);
                    #endregion

                    #region Guest can access over the network
                    // Dictionary.Add throws if this file path is already recorded, so one instance
                    // handles one mdf/ldf pair.
                    filePathWithSharedFolderName.Add(filePath, folderName);
                    #endregion

                    #region Share Folder
                    ManagementClass win32Share = new ManagementClass("Win32_Share");
                    ManagementBaseObject inShareParams = win32Share.GetMethodParameters("Create");
                    inShareParams["Description"] = "This folder is shared by Sytemex Technologies";
                    inShareParams["Name"] = folderName;
                    inShareParams["Path"] = folderPath;
                    inShareParams["Type"] = diskDrive;
                    inShareParams["MaximumAllowed"] = null;
                    inShareParams["Password"] = null;
                    inShareParams["Access"] = null;
                    var outParams = win32Share.InvokeMethod("Create", inShareParams, null);
                    // 0 means the share was created. DUPLICATE_SHARE is logged and accepted. Any
                    // other code fails with PROBLEM_SHARING_DIRECTORY.
                    if ((uint)outParams.Properties["ReturnValue"].Value != 0u)
                    {
                        Logger.Info("outParameter for sharing directory --> " + outParams.Properties["ReturnValue"].Value);
                        if (Convert.ToInt32(outParams.Properties["ReturnValue"].Value) == DUPLICATE_SHARE)
                        {
                            Logger.Info("Folder is already shared...");
                        }
                        else
                        {
                            m_errorCode = (int)CommonConstants.Error.PROBLEM_SHARING_DIRECTORY;
                            throw new Exception("Unable to share directory.");
                        }
                    }
                    #endregion

                    #region Access given to Guest
                    // The share's DACL is replaced by a descriptor whose single ACE allows the
                    // guest account.
                    string guestName = GetGuestName();
                    SecurityIdentifier sid = (SecurityIdentifier)new NTAccount(guestName).Translate(typeof(SecurityIdentifier));
                    byte[] sidArray = new byte[sid.BinaryLength];

                    sid.GetBinaryForm(sidArray, 0);

                    var trusteeEveryone = new ManagementClass(new ManagementPath("Win32_Trustee"), null);
                    trusteeEveryone["Name"] = guestName;
                    trusteeEveryone["SID"] = sidArray;

                    var aceEveryone = new ManagementClass(new ManagementPath("Win32_Ace"), null);
                    aceEveryone["AccessMask"] = 0x1F01FF;
                    aceEveryone["AceFlags"] = AceFlags.ContainerInherit | AceFlags.ObjectInherit;
                    aceEveryone["AceType"] = AceType.AccessAllowed;
                    aceEveryone["Trustee"] = trusteeEveryone;

                    var sd = new ManagementClass(new ManagementPath("Win32_SecurityDescriptor"), null);
                    sd["ControlFlags"] = 4;
                    sd["DACL"] = new object[] { aceEveryone };

                    var share = new ManagementObject("Win32_Share.Name=\"" + folderName + "\"");
                    share.InvokeMethod("SetShareInfo", new object[] { Int32.MaxValue, "This folder is shared by Sytemex Technologies", sd });
                    #endregion


                    // In the shared-directory case, both files get guest permission and the ldf is
                    // mapped to the same share name. filePathWithSharedFolderName therefore always
                    // holds both paths.
                    if (filePathList.Count == 1)
                    {
                        // both are same folder so pass 2 times

                        AddGuestPermission(mdfFilePath);
                        AddGuestPermission(ldfFilePath);
                        filePathWithSharedFolderName.Add(ldfFilePath, folderName);
                    }
                    else
                    {
                        AddGuestPermission(filePath);
                    }

                }


            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Deletes each share named in the dictionary by matching Win32_Share instances by name.
        /// </summary>
        public void UnShareFolder(Dictionary<string,string> filePathWithSharedFolderName, out int errorCode)
        {
            errorCode = 0;
            Logger.Info("Going to unshare folder");
            string prevFolder = string.Empty;
            foreach(KeyValuePair<string,string> dictionary in filePathWithSharedFolderName)
            {
                // Returns at the first entry whose share name repeats the previous one, which is
                // the mdf/ldf-in-one-folder case.
                if (!string.IsNullOrEmpty(prevFolder) && prevFolder.Equals(dictionary.Value))
                {
                    return;
                }
                else
                {
                    prevFolder = dictionary.Value;
                    Logger.Info("SharedPath ::" + prevFolder);

                    try
                    {
                        ManagementClass win32Share = new ManagementClass("Win32_Share");
                        foreach (ManagementObject shareObj in win32Share.GetInstances())
                        {
                            if (shareObj["Name"].ToString().Equals(prevFolder))
                            {
                                // A non-zero Delete result is turned into an exception and
                                // reported as FAILED_TO_UNSHARE_DISK_OP_FAIL_EXCEPTION.
                                var d2Ret = Convert.ToInt32(shareObj.InvokeMethod("Delete", new Object[] { }));

                                if (d2Ret == 0)
                                {
                                    Logger.Info("Unshare successful");
                                    break;
                                }
                                else
                                {
                                    throw new Exception("Failed to unshare sharedPath");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Exception occured while unsharing sharedPath --> " + ex);
                        errorCode = (int)CommonConstants.Error.FAILED_TO_UNSHARE_DISK_OP_FAIL_EXCEPTION;
                        throw ex;
                    }
                }
                
            }

           
        }

        /// <summary>
        /// Removes the Allow/FullControl rule for the guest account from the file at path. Any
        /// failure is reported as FAILED_TO_RETRIEVE_FILE.
        /// </summary>
        public void RemoveUserPermission(string path, out int errorCode)
        {
            Logger.Info("Going to Remove User Permission");
            Logger.Info("Path for removing user::" + path);

            errorCode = 0;
            try
            {
                // Get a FileSecurity object that represents the current security settings.
                FileSecurity fileSecurity = File.GetAccessControl(path);

                // Remove the FileSystemAccessRule from the security settings.
                fileSecurity.RemoveAccessRule(new FileSystemAccessRule(GetGuestName(),
                    FileSystemRights.FullControl, AccessControlType.Allow));

                // Set the new access settings.
                File.SetAccessControl(path, fileSecurity);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while removing user permission --> " + ex);
                errorCode = (int)CommonConstants.Error.FAILED_TO_RETRIEVE_FILE;
                throw ex;
            }
        }
        /// <summary>
        /// Grants the guest account FullControl on path, inherited by child folders and files.
        /// Failures set PERMISSION_RESTRICTION_OP_FAIL_EXCEPTION and rethrow.
        /// </summary>
        private void AddGuestPermission(string path)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(path);
                if (di == null)
                {
                    throw new Exception("Directory is invalid");
                }
                var acessControl = di.GetAccessControl();
                acessControl.AddAccessRule(new FileSystemAccessRule(GetGuestName(),
                    FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                di.SetAccessControl(acessControl);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while adding Guest permission to folder/files --> " + ex);
                m_errorCode = (int)CommonConstants.Error.PERMISSION_RESTRICTION_OP_FAIL_EXCEPTION;
                throw ex;
            }
        }
        private string GetEnableGuestCommand()
        {
            StringBuilder cmd = new StringBuilder();
            cmd.AppendFormat("net user {0} /active:yes", GetGuestName());
            return cmd.ToString();
        }
        /// <summary>
        /// Finds the local account by its well-known guest SID, not by name, so a renamed or
        /// localized guest account is still found. Single() throws if no account, or more than one,
        /// matches.
        /// </summary>
        protected string GetGuestName()
        {
            using (var context = new PrincipalContext(ContextType.Machine))
            using (var searcher = new PrincipalSearcher(new UserPrincipal(context)))
            using (var principals = searcher.FindAll())
            {
                return (from principal in principals where principal.Sid.IsWellKnown(WellKnownSidType.AccountGuestSid) select principal).Single().Name;
            }
        }
        /// <summary>
        /// Only builds the command text; running it is left to the caller.
        /// </summary>
        public string GetDisableGuestCommand()
        {
            StringBuilder cmd = new StringBuilder();
            cmd.AppendFormat("net user {0} /active:no", GetGuestName());
            return cmd.ToString();
        }
        /// <summary>
        /// Compares share names case-sensitively with string.Equals.
        /// </summary>
        private bool CheckSharedNameExistance(string sharedName)
        {
            bool isExisted = false;
            ManagementClass win32Share = new ManagementClass("Win32_Share");
            foreach (ManagementBaseObject shareObj in win32Share.GetInstances())
            {
                if (shareObj["Name"].ToString().Equals(sharedName))
                {
                    isExisted = true;
                    break;
                }
            }
            return isExisted;
        }

        /// <summary>
        /// Resets only the error code. Shares, mapped drives, permissions and the guest account
        /// state are not undone here.
        /// </summary>
        public void Dispose()
        {
            m_errorCode = 0;
        }
    }
}
