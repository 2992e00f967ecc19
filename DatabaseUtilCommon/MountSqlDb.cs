using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace DatabaseUtilCommon
{
    /// <summary>
    /// Shares the local folders holding a database's mdf and ldf files with the Guest account, then
    /// maps them as drives on a remote SQL Server. Both dictionaries are keyed by file path.
    /// MakeShareFolder must run before MountUNCPath, because the mapping reads
    /// filePathWithSharedFolderName.
    /// </summary>
    public class MountSqlDb : IDisposable
    {
        /// <summary>
        /// Win32_Share.Create returns 22 when the share name already exists; that result is treated
        /// as success instead of an error.
        /// </summary>
        private const int DUPLICATE_SHARE = 22;
        /// <summary>
        /// Win32_Share type 0 is a disk drive share.
        /// </summary>
        private const int diskDrive = 0;
        /// <summary>
        /// Inner steps set this before rethrowing; the public methods copy it into their errorCode
        /// out parameter. Dispose resets it to 0.
        /// </summary>
        private int m_errorCode;

        public Dictionary<string, string> filePathWithSharedFolderName = new Dictionary<string, string>();

        public Dictionary<string, string> filePathWithMappedDrive = new Dictionary<string, string>();

        public MountSqlDb()
        {
        }

        /// <summary>
        /// Enables the Guest account, then shares the folders. errorCode stays 0 on success. A
        /// nonzero exit from the enable command is reported as UNABLE_TO_RUN_GUEST_COMMAND, and the
        /// caller receives a plain Exception carrying the Win32 message.
        /// </summary>
        public void MakeShareFolder(string mdfFilePath, string ldfFilePath, out int errorCode)
        {
            errorCode = 0;
            try
            {
                ErrorHandling_Share.Logger.Info("Going to enable Guest");
                using (RunCommandPrompt runCommandPrompt = new RunCommandPrompt(GetEnableGuestCommand()))
                {
                    int errorLevel;
                    try
                    {
                        errorLevel = runCommandPrompt.Run();
                    }
                    catch (Exception ex)
                    {
                        ErrorHandling_Share.Logger.Error("Exception occured while enabling guest using cmd --> " + ex);
                        m_errorCode = ErrorHandling_Share.ErrorCode.UNABLE_TO_RUN_GUEST_COMMAND;
                        throw ex;
                    }
                    // A nonzero exit code of the net user command becomes a Win32Exception,
                    // handled by the outer catch.
                    if (errorLevel != 0)
                    {
                        throw new Win32Exception(errorLevel);
                    }
                }
                ErrorHandling_Share.Logger.Info("Going to Share Folders and Files with Guest Permission");
                SharingFolderAndFilesWithGuestPermission(mdfFilePath, ldfFilePath);
            }
            catch (Win32Exception win32Ex)
            {
                ErrorHandling_Share.Logger.Error("Exception throwed as Win32Exception --> " + win32Ex.ErrorCode);
                errorCode = ErrorHandling_Share.ErrorCode.UNABLE_TO_RUN_GUEST_COMMAND;
                throw new Exception(win32Ex.Message);
            }
            catch (Exception ex)
            {
                ErrorHandling_Share.Logger.Error("Exception occured while adding user permission and sharing folder/file -->" + ex);
                errorCode = m_errorCode;
                throw ex;
            }
        }

        /// <summary>
        /// Requires filePathWithSharedFolderName to be filled already. The login used by server
        /// needs rights to run sp_configure and xp_cmdshell. Mapped drives are added to
        /// filePathWithMappedDrive.
        /// </summary>
        public void MountUNCPath(dynamic server, string serverName, string windowsServerUserName, string windowsServerPassword, out int errorCode)
        {
            errorCode = 0;
            try
            {
                // xp_cmdshell is an advanced option, so 'show advanced options' must be on and
                // RECONFIGURE must run before xp_cmdshell can be enabled; every later step in this
                // method runs through xp_cmdshell.
                string cmdConfig = "EXEC sp_configure 'show advanced options', 1;\r\n RECONFIGURE;\r\n EXEC sp_configure 'xp_cmdshell',1;\r\n RECONFIGURE;";
                try
                {
                    server.ConnectionContext.ExecuteWithResults(cmdConfig);
                }
                catch (Exception ex)
                {
                    ErrorHandling_Share.Logger.Error("Exception occured while configuring cmdshell --> " + ex);
                    m_errorCode = ErrorHandling_Share.ErrorCode.UNABLE_TO_RUN_CMDSHELL_CONFIG_CMD;
                    throw ex;
                }
                ErrorHandling_Share.Logger.Info("Going to fetch logical disk letter");
                string previousFilePath = string.Empty;
                string driveName = string.Empty;
                foreach (KeyValuePair<string, string> item in filePathWithSharedFolderName)
                {
                    // If this entry is in the same directory as the previous one (mdf and ldf
                    // sharing one share), it reuses the drive already mapped for it rather than
                    // mapping a second one.
                    if (!string.IsNullOrEmpty(previousFilePath) && Path.GetDirectoryName(previousFilePath).Equals(Path.GetDirectoryName(item.Key)))
                    {
                        filePathWithMappedDrive.Add(item.Key, driveName);
                        break;
                    }
                    previousFilePath = item.Key;
                    string cmd = "EXEC xp_cmdshell 'wmic logicaldisk get name'";
                    List<string> usedDriveLetters = new List<string>();
                    dynamic reader = null;
                    try
                    {
                        reader = server.ConnectionContext.ExecuteReader(cmd);
                        while (reader.Read())
                        {
                            string output = reader["output"].ToString();
                            if (output != null || output != "")
                            {
                                // After trimming, drive entries from wmic look like "C:" and are
                                // two characters long; the "Name" header and blank lines are
                                // dropped by this length check.
                                if (output.Trim().Length == 2)
                                {
                                    usedDriveLetters.Add(output.Trim());
                                    ErrorHandling_Share.Logger.Info("DriveLetter Available --> " + output);
                                }
                            }
                        }
                        reader.Close();
                    }
                    catch (Exception ex)
                    {
                        ErrorHandling_Share.Logger.Error("Exception occured while fetching logical disk letter --> " + ex);
                        if (reader != null)
                        {
                            reader.Close();
                        }
                        m_errorCode = ErrorHandling_Share.ErrorCode.UNABLE_TO_GET_DRIVELETTERS_FROM_REMOTE_MACHINE;
                        throw ex;
                    }
                    ErrorHandling_Share.Logger.Info("Going to check drive letter to map drive in remote server");
                    // The search runs downward from Z to the first letter the remote machine is
                    // not using. For example, with Z: and Y: taken, X: is mapped.
                    char driveLetter = 'Z';
                    while (usedDriveLetters.Contains(string.Concat(driveLetter, ":")))
                    {
                        driveLetter--;
                    }
                    driveName = string.Concat(driveLetter, ":");
                    ErrorHandling_Share.Logger.Info("Final mapped drive --> " + driveName);
                    StringBuilder stringBuilder = new StringBuilder();
                    // The UNC path points back to this machine's share, connecting as the Guest
                    // account with an empty password. Single quotes are doubled because the whole
                    // command sits inside a T-SQL string literal.
                    stringBuilder.AppendFormat("EXEC XP_CMDSHELL 'net use {0} \"\\\\{1}\\{2}\" /user:\"{3}\" \"\"'", driveName, Environment.MachineName, item.Value.Replace("'", "''"), GetGuestName().Replace("'", "''"));
                    try
                    {
                        server.ConnectionContext.ExecuteWithResults(stringBuilder.ToString());
                    }
                    catch (Exception ex)
                    {
                        ErrorHandling_Share.Logger.Error("Exception occured while mapping drive in remote server -->  " + ex);
                        m_errorCode = ErrorHandling_Share.ErrorCode.UNABLE_TO_RUN_MOUNT_COMMAND;
                        throw ex;
                    }
                    filePathWithMappedDrive.Add(previousFilePath, driveName);
                }

            }
            catch (Exception ex)
            {
                errorCode = m_errorCode;
                throw ex;
            }

        }

        /// <summary>
        /// Creates one share per distinct directory. When the mdf and ldf files share a directory,
        /// one share is created and both paths map to its name.
        /// </summary>
        private void SharingFolderAndFilesWithGuestPermission(string mdfFilePath, string ldfFilePath)
        {
            try
            {
                List<string> filePaths = new List<string>();
                if (Path.GetDirectoryName(mdfFilePath).Equals(Path.GetDirectoryName(ldfFilePath)))
                {
                    filePaths.Add(mdfFilePath);
                }
                else
                {
                    filePaths.Add(mdfFilePath);
                    filePaths.Add(ldfFilePath);
                }
                foreach (string filePath in filePaths)
                {
                    string directoryName = Path.GetDirectoryName(filePath);
                    // The share name is the last segment of the directory. For a file at a drive
                    // root, GetDirectoryName gives "C:\", the last segment is empty, and the text
                    // before the colon is used instead, giving "C".
                    string folderName = directoryName.Substring(directoryName.LastIndexOf('\\') + 1);
                    if (string.IsNullOrEmpty(folderName))
                    {
                        folderName = directoryName.Substring(0, directoryName.LastIndexOf(':'));
                    }
                    ErrorHandling_Share.Logger.Info("FolderName -->" + folderName);
                    ErrorHandling_Share.Logger.Info("FolderPath -->" + directoryName);
                    if (CheckSharedNameExistance(folderName))
                    {
                        // A name already in use gets a seconds-since-1970 suffix, so "Data"
                        // becomes "Data_<seconds>".
                        int secondsSinceEpoch = (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                        folderName = folderName + "_" + secondsSinceEpoch;
                    }
                    AddGuestPermission(directoryName);
                    filePathWithSharedFolderName.Add(filePath, folderName);
                    ManagementClass managementClass = new ManagementClass("Win32_Share");
                    ManagementBaseObject methodParameters = managementClass.GetMethodParameters("Create");
                    methodParameters["Description"] = "This folder is shared by Sytemex Technologies";
                    methodParameters["Name"] = folderName;
                    methodParameters["Path"] = directoryName;
                    methodParameters["Type"] = diskDrive;
                    methodParameters["MaximumAllowed"] = null;
                    methodParameters["Password"] = null;
                    methodParameters["Access"] = null;
                    ManagementBaseObject outParameters = managementClass.InvokeMethod("Create", methodParameters, null);
                    // Any result other than 0 or the duplicate code stops sharing with
                    // UNABLE_TO_SHARE_DIRECTORY.
                    if ((uint)outParameters.Properties["ReturnValue"].Value != 0u)
                    {
                        ErrorHandling_Share.Logger.Info("outParameter for sharing directory --> " + outParameters.Properties["ReturnValue"].Value);
                        if (Convert.ToInt32(outParameters.Properties["ReturnValue"].Value) == DUPLICATE_SHARE)
                        {
                            ErrorHandling_Share.Logger.Info("Folder is already shared...");
                        }
                        else
                        {
                            m_errorCode = ErrorHandling_Share.ErrorCode.UNABLE_TO_SHARE_DIRECTORY;
                            throw new Exception("Unable to share directory.");
                        }
                    }
                    string guestName = GetGuestName();
                    // Win32_Trustee needs the SID in binary form, resolved here from the account
                    // name.
                    SecurityIdentifier securityIdentifier = (SecurityIdentifier)new NTAccount(guestName).Translate(typeof(SecurityIdentifier));
                    byte[] binaryForm = new byte[securityIdentifier.BinaryLength];
                    securityIdentifier.GetBinaryForm(binaryForm, 0);
                    ManagementClass trustee = new ManagementClass(new ManagementPath("Win32_Trustee"), null);
                    trustee["Name"] = guestName;
                    trustee["SID"] = binaryForm;
                    ManagementClass ace = new ManagementClass(new ManagementPath("Win32_Ace"), null);
                    // The mask 2032127 (0x1F01FF) is full access for the Guest trustee on the
                    // share.
                    ace["AccessMask"] = 2032127;
                    ace["AceFlags"] = (AceFlags.ObjectInherit | AceFlags.ContainerInherit);
                    ace["AceType"] = AceType.AccessAllowed;
                    ace["Trustee"] = trustee;
                    ManagementClass securityDescriptor = new ManagementClass(new ManagementPath("Win32_SecurityDescriptor"), null);
                    // ControlFlags 4 marks the DACL as present, so the DACL supplied here is
                    // applied to the share.
                    securityDescriptor["ControlFlags"] = 4;
                    securityDescriptor["DACL"] = new object[] { ace };
                    ManagementObject managementObject = new ManagementObject("Win32_Share.Name=\"" + folderName + "\"");
                    // Passing int.MaxValue as MaximumAllowed places no practical limit on
                    // concurrent connections.
                    managementObject.InvokeMethod("SetShareInfo", new object[] { int.MaxValue, "This folder is shared by Sytemex Technologies", securityDescriptor });
                    // With a single shared directory, both files get Guest rights and the ldf path
                    // is also recorded under the same share name. This lets MountUNCPath and
                    // UnShareFolder see both files.
                    if (filePaths.Count == 1)
                    {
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
        /// Entries are read in order, and the loop stops when a share name repeats the previous
        /// one, as happens when mdf and ldf share a directory. A Delete result other than 0 throws.
        /// </summary>
        public void UnShareFolder(Dictionary<string, string> filePathWithSharedFolderName, out int errorCode)
        {
            errorCode = 0;
            ErrorHandling_Share.Logger.Info("Going to unshare folder");
            string sharedName = string.Empty;
            foreach (KeyValuePair<string, string> item in filePathWithSharedFolderName)
            {
                if (!string.IsNullOrEmpty(sharedName) && sharedName.Equals(item.Value))
                {
                    break;
                }
                sharedName = item.Value;
                ErrorHandling_Share.Logger.Info("SharedPath ::" + sharedName);
                try
                {
                    ManagementClass managementClass = new ManagementClass("Win32_Share");
                    foreach (ManagementObject instance in managementClass.GetInstances())
                    {
                        if (instance["Name"].ToString().Equals(sharedName))
                        {
                            if (Convert.ToInt32(instance.InvokeMethod("Delete", new object[0])) == 0)
                            {
                                ErrorHandling_Share.Logger.Info("Unshare successful");
                                break;
                            }
                            throw new Exception("Failed to unshare sharedPath");
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorHandling_Share.Logger.Error("Exception occured while unsharing sharedPath --> " + ex);
                    errorCode = ErrorHandling_Share.ErrorCode.UNABLE_TO_UNSHARE_FOLDER;
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Removes a Guest FullControl allow rule from the file's ACL. Only a rule matching it is
        /// removed.
        /// </summary>
        public void RemoveUserPermission(string path, out int errorCode)
        {
            ErrorHandling_Share.Logger.Info("Going to Remove User Permission");
            ErrorHandling_Share.Logger.Info("Path for removing user --> " + path);
            errorCode = 0;
            try
            {
                FileSecurity accessControl = File.GetAccessControl(path);
                accessControl.RemoveAccessRule(new FileSystemAccessRule(GetGuestName(), FileSystemRights.FullControl, AccessControlType.Allow));
                File.SetAccessControl(path, accessControl);
            }
            catch (Exception ex)
            {
                ErrorHandling_Share.Logger.Error("Exception occured while removing user permission --> " + ex);
                errorCode = ErrorHandling_Share.ErrorCode.UNABLE_TO_REMOVE_USER_PERMISSION;
                throw ex;
            }
        }

        /// <summary>
        /// Grants Guest full control inherited by child folders and files. NoPropagateInherit stops
        /// that inheritance below the immediate children.
        /// </summary>
        private void AddGuestPermission(string path)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(path);
                if (directoryInfo == null)
                {
                    throw new Exception("Directory is invalid");
                }
                DirectorySecurity accessControl = directoryInfo.GetAccessControl();
                accessControl.AddAccessRule(new FileSystemAccessRule(GetGuestName(), FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                directoryInfo.SetAccessControl(accessControl);
            }
            catch (Exception ex)
            {
                ErrorHandling_Share.Logger.Error("Exception occured while adding Guest permission to folder/files --> " + ex);
                m_errorCode = ErrorHandling_Share.ErrorCode.UNABLE_TO_ADD_GUEST_PERMISSION;
                throw ex;
            }
        }

        private string GetEnableGuestCommand()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("net user \"{0}\" /active:yes", GetGuestName());
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Finds the Guest account by its well-known SID, since the account can be renamed or
        /// localized. Single throws unless exactly one account matches.
        /// </summary>
        protected string GetGuestName()
        {
            using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
            using (PrincipalSearcher principal = new PrincipalSearcher(new UserPrincipal(context)))
            using (PrincipalSearchResult<Principal> accounts = principal.FindAll())
            {
                return accounts.Single((Principal account) => account.Sid.IsWellKnown(WellKnownSidType.AccountGuestSid)).Name;
            }
        }

        /// <summary>
        /// Counterpart to GetEnableGuestCommand, so a caller can deactivate Guest again afterwards.
        /// </summary>
        public string GetDisableGuestCommand()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("net user \"{0}\" /active:no", GetGuestName());
            return stringBuilder.ToString();
        }

        private bool CheckSharedNameExistance(string sharedName)
        {
            bool result = false;
            foreach (ManagementObject instance in new ManagementClass("Win32_Share").GetInstances())
            {
                if (instance["Name"].ToString().Equals(sharedName))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Only clears the stored error code; no handles are held between calls.
        /// </summary>
        public void Dispose()
        {
            m_errorCode = 0;
        }
    }
}
