/*
 * Drives one PowerShell Direct session into a Hyper-V virtual machine from a local runspace. All
 * state is kept in static fields, so every instance and every caller share the same session.
 * ConnectToGuest has to run first. It opens the local runspace, creates a PSSession named with a
 * fresh GUID for the given VM id and credential, and stores the session object in the local
 * variable $ra. The copy methods pass $ra to Copy-Item, while the other guest operations look the
 * session up by name and wrap their script in Invoke-Command. Each call puts a new PowerShell
 * object in the shared powershell field, and GetPowerShellInvokeStatus reads that field to report
 * success.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Text;

namespace PSLib
{
    public class PSDirectLib : IDisposable
    {
        /// <summary>
        /// Shared by all callers: the session name, the latest PowerShell object that
        /// GetPowerShellInvokeStatus inspects, the New-PSSession output that AssignSessionObject
        /// reads, and the local runspace that every command runs in.
        /// </summary>
        private static string _psSessionGuid;        
        private static PowerShell powershell;
        private static Collection<PSObject> result;
        private static Runspace runspace;

        /// <summary>
        /// Closes the static runspace that all callers share, not a runspace owned by this
        /// instance.
        /// </summary>
        public void Dispose()
        {
            if (runspace != null)
            {
                runspace.Close();
            }
        }

        /// <summary>
        /// Ignores logPath and returns true.
        /// </summary>
        public static bool InitializeLog(string logPath)
        {
            return true;
        }

        /// <summary>
        /// Each call creates a new session name and disposes any earlier runspace before creating
        /// the next one. Success means New-PSSession ran without errors and returned at least one
        /// object. Each returned object triggers AssignSessionObject, which always stores result[0]
        /// as $ra. errorMessage receives the status text from GetPowerShellInvokeStatus.
        /// </summary>
        public static bool ConnectToGuest(string strVMId, string strUserName, string strPassword,ref string errorMessage)
        {
            bool isSessionCreated = false;
            _psSessionGuid = Guid.NewGuid().ToString();
            runspace?.Dispose();
            runspace = RunspaceFactory.CreateRunspace();
            powershell = PowerShell.Create();
            PSCommand cmds = new PSCommand();
            cmds.AddCommand("New-PSSession");
            cmds.AddParameter("Name", _psSessionGuid);
            cmds.AddParameter("VMId", strVMId);        
            cmds.AddParameter("Credential", SecureCredential(strUserName, strPassword));            
            powershell.Commands = cmds;
            runspace.Open();
            powershell.Runspace = runspace;    
            result = powershell.Invoke();
            // The status has to be read before Dispose and before AssignSessionObject replaces the
            // shared powershell field.
            bool isInvoked = GetPowerShellInvokeStatus(ref errorMessage);
            powershell.Dispose();
            if (isInvoked)
            {
                foreach (PSObject v in result)
                {
                    AssignSessionObject(); isSessionCreated = true;
                }
            }

            return isSessionCreated;

        }

        /// <summary>
        /// Copies a host path into the guest through the session stored in $ra, so ConnectToGuest
        /// must have succeeded first. Both paths are escaped for double quotes. Returns false if
        /// Copy-Item reported any error; the error text is discarded.
        /// </summary>
        public static bool Host2GuestFileCopy(string pstrSrc, string pstrDest)
        {
            bool isCopied;
            using (powershell = PowerShell.Create())
            {
                PSCommand cmds = new PSCommand();
                cmds.AddScript("Copy-Item -Path \"" + EscapeForDoubleQuotes(pstrSrc) + "\" -Destination \"" + EscapeForDoubleQuotes(pstrDest) + "\" -ToSession $ra");
                powershell.Commands = cmds;
                powershell.Runspace = runspace;
                powershell.Invoke();
                string ErrMsg = "";
                isCopied = GetPowerShellInvokeStatus(ref ErrMsg); 
            }
            
            return isCopied;         
        }

        /// <summary>
        /// Mirror of Host2GuestFileCopy using -FromSession: pstrSrc is a guest path and pstrDest a
        /// host path.
        /// </summary>
        public static bool Guest2HostFileCopy(string pstrSrc, string pstrDest)
        {            
            bool isCopied;
            using (powershell = PowerShell.Create())
            {
                PSCommand cmds = new PSCommand();
                cmds.AddScript("Copy-Item -Path \"" + EscapeForDoubleQuotes(pstrSrc) + "\" -Destination \"" + EscapeForDoubleQuotes(pstrDest) + "\" -FromSession $ra");
                powershell.Commands = cmds;
                powershell.Runspace = runspace;
                powershell.Invoke();
                string ErrMsg = "";
                isCopied = GetPowerShellInvokeStatus(ref ErrMsg);
            }
            return isCopied;
        }

        /// <summary>
        /// Starts a process inside the guest and waits up to 300 seconds for it. The guest script
        /// keeps the process object and reads .Handle so that ExitCode can be read after exit. It
        /// swallows any Wait-Process error such as a timeout, then returns ExitCode, or -1 if the
        /// process is still running. The first non-null output is parsed as an int: an exit code of
        /// 3 gives 3, a timeout gives -1, and no output also gives -1. strArgs is passed as a
        /// single argument-list element.
        /// </summary>
        public static int StartGuestProcess(string strExeName, string strArgs)        
        { 
            using (powershell = PowerShell.Create())
            {
                string strGuestProcessObj = "$guestProcess";
                StringBuilder sbScriptblock = new StringBuilder(string.Format("{0} = Start-Process -FilePath \"{1}\" -PassThru -NoNewWindow -ArgumentList @(\"{2}\")", 
                                                strGuestProcessObj, EscapeForDoubleQuotes(strExeName), EscapeForDoubleQuotes(strArgs)));
                sbScriptblock.Append(string.Format(";$null = {0}.Handle;try {{ Wait-Process -Id {0}.Id -ErrorAction Stop -Timeout {1} }} catch{{}}; if( {0}.HasExited ) {{ return {0}.ExitCode }} else {{ return -1 }}", 
                                                   strGuestProcessObj, 300));
                PSCommand cmds = new PSCommand();
                // Doubled braces in the format string produce literal braces around the script
                // block; the session name is inserted without quotes.
                string strScript = string.Format("Invoke-Command -Session (Get-PSSession -Name {0}) -ScriptBlock {{{1}}}", _psSessionGuid, sbScriptblock.ToString());               
                cmds.AddScript(strScript);               
                powershell.Commands = cmds;
                powershell.Runspace = runspace;
                Collection<PSObject> results = powershell.Invoke();
                string ErrMsg = "";
                GetPowerShellInvokeStatus(ref ErrMsg);
                foreach (PSObject obj in results)
                {
                    if (obj != null)
                        return int.Parse(obj.ToString());
                }
            }
            return -1;
        }

        /// <summary>
        /// The true or false result comes from InvokeCmd parsing the guest's Exists output.
        /// </summary>
        public static bool GuestFileExists(string pstrFiletoCheck)
        {
            string strFileCheckCmd = "[System.IO.File]::Exists(\"" + EscapeForDoubleQuotes(pstrFiletoCheck) + "\")";
            return InvokeCmd(strFileCheckCmd);
        }

        /// <summary>
        /// Returns the Status of the last object that Get-Service returns in the guest, or an empty
        /// string when none is returned.
        /// </summary>
        private static string GetAgentStatus()
        {
            string strCheckService = "Get-Service -Name \"TorveVex_Guest_Tools\"";
            string servicestatus = "";
            Collection<PSObject> results = InvokeCommand(strCheckService);
            foreach (PSObject obj in results)
            {
                servicestatus = Convert.ToString(obj.Members["Status"].Value);
                Console.WriteLine("Serice Status : {0}", servicestatus);
            }
            return servicestatus;
        }

        /// <summary>
        /// Returns true if the guest service is already running, or if starting it brings it to
        /// running within the polling window. Each poll calls GetAgentStatus and then sleeps 2
        /// seconds. With i running from 0 to 10, that is at most 11 checks over about 22 seconds.
        /// If Get-Service returns nothing, the result is false.
        /// </summary>
        public static bool CheckForGuestAgent()
        {
            string strCheckService = "Get-Service -Name \"TorveVex_Guest_Tools\"";
            string strStartService = "Start-Service -Name \"TorveVex_Guest_Tools\"";
            string servicestatus;
            {
                Collection<PSObject> results = InvokeCommand(strCheckService);
                foreach (PSObject obj in results)
                {
                    servicestatus = Convert.ToString(obj.Members["Status"].Value);
                    Console.WriteLine("Serice Status : {0}", servicestatus);
                    if (servicestatus.ToLower() == "running")
                    {
                        return true;
                    }
                    else
                    {
                        // Start-Service writes no output here, so InvokeCmd falls back to the
                        // invocation status.
                        if (InvokeCmd(strStartService))
                        {
                            int i = 0;
                            while (servicestatus.ToLower() != "running")
                            {
                                if (i > 10) break;
                                servicestatus = GetAgentStatus();
                                System.Threading.Thread.Sleep(2000);
                                ++i;
                            }
                            if (servicestatus.ToLower() == "running")
                            {
                                return true;
                            }
                        }
                    }
                }

            }
            return false;
        }

        public static bool GuestFolderExists(string pstrFolderPath)
        {
            string strFolderCheckCmd = "[System.IO.Directory]::Exists(\"" + EscapeForDoubleQuotes(pstrFolderPath) + "\")";
            return InvokeCmd(strFolderCheckCmd);
        }

        /// <summary>
        /// File.Delete returns nothing, so the result is the invocation status from InvokeCmd, not
        /// whether a file was there.
        /// </summary>
        public static bool DeleteFileinGuest(string pstrFilePath)
        {
            string strDeleteCmd = "[System.IO.File]::Delete(\"" + EscapeForDoubleQuotes(pstrFilePath) + "\")";
            return InvokeCmd(strDeleteCmd);
        }

        private static string EscapeForDoubleQuotes(string value)
        {
            return (value ?? string.Empty)
                .Replace("`", "``").Replace("\"", "`\"").Replace("$", "`$")
                .Replace("\u201C", "`\u201C").Replace("\u201D", "`\u201D").Replace("\u201E", "`\u201E");
        }

        /// <summary>
        /// Runs the script block in the guest session. If the guest writes output, the first
        /// non-null object is parsed as a bool: True or False from a .NET call becomes the result,
        /// and non-boolean output throws FormatException. With no output, the result is whether the
        /// invocation ran without errors.
        /// </summary>
        private static bool InvokeCmd(string strScriptBlock)
        {
            bool isInvoked;
            using (powershell = PowerShell.Create())
            {
                PSCommand cmds = new PSCommand();
                Console.WriteLine("Command to Execute  : {0}", strScriptBlock);
                string strScript = string.Format("Invoke-Command -Session (Get-PSSession -Name {0}) -ScriptBlock {{{1}}}", _psSessionGuid, strScriptBlock);
                cmds.AddScript(strScript);
                powershell.Commands = cmds;
                powershell.Runspace = runspace;
                Collection<PSObject> results = powershell.Invoke();
                string ErrMsg = "";
                isInvoked = GetPowerShellInvokeStatus(ref ErrMsg);
                foreach (PSObject obj in results)
                {
                    if (obj != null)
                        return bool.Parse(obj.ToString());
                }
            }
            return isInvoked;           
        }

        /// <summary>
        /// Returns the guest output even when errors occurred; the status is read and then dropped.
        /// </summary>
        private static Collection<PSObject> InvokeCommand(string strScriptBlock)
        {
            using (powershell = PowerShell.Create())
            {
                PSCommand cmds = new PSCommand();
                string strScript = string.Format("Invoke-Command -Session (Get-PSSession -Name {0}) -ScriptBlock {{{1}}}", _psSessionGuid, strScriptBlock);
                cmds.AddScript(strScript);
                powershell.Commands = cmds;
                powershell.Runspace = runspace;
                Collection<PSObject> results = powershell.Invoke();
                string ErrMsg = "";
                GetPowerShellInvokeStatus(ref ErrMsg);               
                return results;
            }
        }


        /// <summary>
        /// Stores result[0] as $ra again before running the script in the local runspace, so the
        /// script can refer to $ra. Only the error status is returned, not the output.
        /// </summary>
        public bool ExecuteScript(string pstrScript)
        {
            bool isExecuted;
            AssignSessionObject();
            using (powershell = PowerShell.Create())
            {
                PSCommand cmds = new PSCommand();
                cmds.AddScript(pstrScript);
                powershell.Commands = cmds;
                powershell.Runspace = runspace;                                                    
                Collection<PSObject> results = powershell.Invoke();
                foreach (PSObject item in results)
                {
                    var members = item.Members;
                }
                string ErrMsg = "";
                isExecuted = GetPowerShellInvokeStatus(ref ErrMsg);
            }
            return isExecuted;
        }

        /// <summary>
        /// Sets $ra in the local runspace to the first New-PSSession result. Indexing result[0]
        /// requires that ConnectToGuest has produced at least one object.
        /// </summary>
        private static void AssignSessionObject()
        {
            using (powershell = PowerShell.Create())
            {
                PSCommand cmds = new PSCommand();
                cmds.AddCommand("Set-Variable");
                cmds.AddParameter("Name", "ra");
                cmds.AddParameter("Value", result[0]);
                powershell.Commands = cmds;
                powershell.Runspace = runspace;
                powershell.Invoke();
                string ErrMsg = "";
                GetPowerShellInvokeStatus(ref ErrMsg);

            }
              
        }

        /// <summary>
        /// Builds an HTTP WinRM address on port 5985 with the default PowerShell shell URI and the
        /// given credential.
        /// </summary>
        private WSManConnectionInfo GetConnectionInfo(string computerName, string strUserName, string strPassword)
        {
            PSCredential psCred = SecureCredential(strUserName, strPassword);

            return new WSManConnectionInfo(
                        new Uri(string.Format("http://{0}:5985/wsman", computerName)),
                        "http://schemas.microsoft.com/powershell/Microsoft.PowerShell", psCred);
        }
  
        private static PSCredential SecureCredential(string strUserName, string strPassword)
        {
            var secPassword = new SecureString();

            foreach (char t in strPassword)
            {
                secPassword.AppendChar(t);
            }
            return new PSCredential(strUserName, secPassword);
        }


        /// <summary>
        /// Reads the shared powershell field, so it reports on whichever PowerShell object ran
        /// last. On errors, errorMessage gets the message of the last error record, or the
        /// invocation failure reason when the error stream is null; otherwise it gets a fixed
        /// success text. Returns true when HadErrors is false.
        /// </summary>
        private static bool GetPowerShellInvokeStatus(ref string errorMessage)
        {
            bool isInvokeFailed = powershell.HadErrors;
            if (isInvokeFailed)
            {
                PSDataCollection<ErrorRecord> errors = powershell.Streams.Error;
                if (errors == null)
                {
                    Exception error = powershell.InvocationStateInfo.Reason;
                    errorMessage = error.Message;
                }
                else
                {
                    ErrorRecord[] errorRecords = errors.ToArray();
                    foreach (ErrorRecord t in errorRecords)
                    {
                        Exception err = t.Exception;
                        errorMessage = err.Message;
                    }
                }
            }
            else
            {
                errorMessage = "PowerShell Command Execution Success";
            }
            return isInvokeFailed ? false : true;
        }

    }
}
