/*
 * Detaches a database from the SQL Server held in oServer. For a non-local instance it then undoes
 * the network setup: it deletes mapped drives with xp_cmdshell, turns xp_cmdshell off and
 * disconnects. It then removes the file and folder permissions and the share through MountSqlDb,
 * and runs a command that disables the guest account. Failures set m_errorCode before the
 * exception is rethrown, so callers can read a specific code. RunCMDWithCommand runs one hidden
 * cmd.exe command and returns its exit code, or -1 when the process cannot be started.
 */
using System;
using System.Data;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using ErrorHandling_SQL;
using System.IO;

/// <summary>
/// Class to detach a database.
/// </summary>

namespace DatabaseUtilCommon_SQL
{
    public partial class DBConnection
    {
        public void Detach()
        {
            try
            {
                // A connected server object is a precondition; without it nothing is detached or
                // cleaned up.
                if (oServer == null)
                {
                    Logger.Error("Server object is Null/Empty");

                    m_errorCode = ErrorCode.EMPTY_SQL_SERVER_OBJECT;
                    throw new Exception("Server object is Null/Empty");
                }

                Logger.Info("Server Instance Name --> " + ServerInstanceDetach);

                // The indexer looks the database up by name and yields null when the server has no
                // such database.
                dynamic database = oServer.Databases[l_fileNameAlone];

                if (database != null)
                {
                    Logger.Info("Databasefile --> " + l_fileNameAlone);

                    // Sessions on the database are ended first so that open connections do not
                    // block the detach.
                    oServer.KillAllProcesses(l_fileNameAlone);
                    oServer.DetachDatabase(l_fileNameAlone, false);
                    Logger.Info("DB detached");
                }
                else
                {
                    // A missing database sets the error code but does not throw, so the remote
                    // cleanup below still runs.
                    Logger.Error("Database is not available in server");

                    m_errorCode = ErrorCode.DB_NOT_AVAILABLE_IN_SERVER;
                }

                if (!isLocalInstance)
                {
                    #region unshare the folder using cmd promt

                    try
                    {
                        string networkUsedDrive = string.Empty;

                        // Each entry's Value is a mapped drive; the loop stops when an entry
                        // repeats the drive it just handled.
                        foreach (var item in filePathWithMappedDrive)
                        {
                            if (!string.IsNullOrEmpty(networkUsedDrive) && networkUsedDrive.Equals(item.Value))
                            {
                                break;
                            }

                            networkUsedDrive = item.Value;

                            StringBuilder remUNC = new StringBuilder();

                            Logger.Info("Network drive used ::" + networkUsedDrive);

                            // Single quotes are doubled because the command sits inside a T-SQL
                            // string literal; for drive "Z:" this gives EXEC xp_cmdShell 'net use
                            // Z: /delete'.
                            remUNC.AppendFormat("EXEC xp_cmdShell 'net use {0} /delete'", networkUsedDrive == null ? null : networkUsedDrive.Replace("'", "''"));

                            DataSet sqlUnShareResults = oServer.ConnectionContext.ExecuteWithResults(remUNC.ToString());

                            Logger.Info("Execution Result -------------------------------" + remUNC.ToString());

                            // Every cell that the shell command returns is logged, because the cmd
                            // output comes back as result rows.
                            foreach (DataTable dataTable in sqlUnShareResults.Tables)
                            {
                                foreach (DataRow dataRow in dataTable.Rows)
                                {
                                    foreach (DataColumn column in dataTable.Columns)
                                    {
                                        Logger.Info(dataRow[column]);
                                    }
                                }
                            }
                        }

                        // Setting the option to 0 only takes effect once RECONFIGURE runs, so
                        // these two statements stay in this order.
                        oServer.ConnectionContext.ExecuteWithResults("EXEC sp_configure 'xp_cmdshell',0 ;");
                        oServer.ConnectionContext.ExecuteWithResults("RECONFIGURE;");

                        oServer.ConnectionContext.Disconnect();
                    }
                    catch (Exception ex)
                    {
                        m_errorCode = ErrorCode.UNABLE_TO_RUN_UNMOUNTING_CMD;
                        Logger.Error("Exception in running unmount command --> " + ex);
                        throw ex;
                    }

                    using (MountSqlDb mountObject = new MountSqlDb())
                    {
                        // Each call writes m_errorCode through its out parameter, so after this
                        // block it holds the code from the last call.
                        mountObject.RemoveUserPermission(m_originalMdfFileName, out m_errorCode);
                        mountObject.RemoveUserPermission(m_originalLdfFileName, out m_errorCode);
                        mountObject.UnShareFolder(filePathWithSharedFolderName, out m_errorCode);

                        // Cuts the path at the last backslash to get the containing folder, so
                        // "C:\Data\db.mdf" gives "C:\Data".
                        mountObject.RemoveUserPermission(m_originalMdfFileName.Substring(0, m_originalMdfFileName.LastIndexOf("\\")), out m_errorCode);

                        // The log file's folder is handled separately only when it differs from
                        // the data file's folder.
                        if (!Path.GetDirectoryName(m_originalMdfFileName).Equals(Path.GetDirectoryName(m_originalLdfFileName)))
                        {
                            mountObject.RemoveUserPermission(m_originalLdfFileName.Substring(0, m_originalLdfFileName.LastIndexOf("\\")), out m_errorCode);
                        }
                    }

                    using (RunCommandPrompt cmdDisableGuest = new RunCommandPrompt(new MountSqlDb().GetDisableGuestCommand()))
                    {
                        int cmdDisableGuestReturn;

                        try
                        {
                            cmdDisableGuestReturn = cmdDisableGuest.Run();
                        }
                        catch (Exception e)
                        {
                            Logger.Error("Exception occured while disabling guest using cmd --> " + e);

                            m_errorCode = ErrorCode.UNABLE_TO_RUN_GUEST_COMMAND;
                            throw e;
                        }

                        // A non-zero exit code becomes a Win32Exception, which the outer handler
                        // maps to UNABLE_TO_RUN_GUEST_COMMAND.
                        if (cmdDisableGuestReturn != 0)
                        {
                            throw new Win32Exception(cmdDisableGuestReturn);
                        }
                    }

                    #endregion
                }
            }
            catch(Win32Exception wex)
            {
                Logger.Error("Exception throwed as Win32Exception --> " + wex.ErrorCode.ToString());

                m_errorCode = ErrorCode.UNABLE_TO_RUN_GUEST_COMMAND;
                throw new Exception(wex.Message);
            }
            catch (Exception ex)
            {
                // A code set by an earlier step is kept; the generic detach code is used only when
                // it is still zero.
                if (m_errorCode == 0)
                {
                    m_errorCode = ErrorCode.UNABLE_TO_DETACH_DB;
                }

                Logger.Error("Exception in detaching database --> " + ex);
                throw ex;
            }
        }

        /// <summary>
        /// Runs the command through cmd.exe /C in a hidden window and waits for it to end. A start
        /// failure is logged and swallowed, and the method then returns -1.
        /// </summary>
        private int RunCMDWithCommand(string command)
        {
            int returnValue = -1;

            try
            {
                Process commandPromt = Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = " /C " + command,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = true
                });

                commandPromt.WaitForExit();

                if (commandPromt.HasExited)
                {
                    returnValue = commandPromt.ExitCode;
                }

                // Releases the process handle once the exit code has been read.
                commandPromt.Close();
            }
            catch (Exception e)
            {
                Logger.Error("Exception Thrown :: " + e.Message);
            }

            return returnValue;
        }
    }
}
