/*
 * Part of DBConnection that runs administrative scripts and shell commands through the server's
 * connection. ChangeNetworkDrivePreferences sends one batch that turns on advanced options and
 * xp_cmdshell. SetRemoteDrive builds a drive name, screens every value with
 * HasUnsafeCommandCharacters, and runs net use through xp_cmdshell, so it depends on xp_cmdshell
 * being enabled. RestoreSchemaAlone replays CREATE scripts against a target under a new table
 * name. Both public methods catch every exception, log it, show a message box and return false.
 */
using System;
using System.Collections.Specialized;
using System.Windows.Forms;

using ErrorHandling_SQL;



namespace DatabaseUtilCommon_SQL
{
    public partial class DBConnection        
    {        
        /// <summary>
        /// Quotes, shell operators, percent signs and whitespace could break out of or split the
        /// single-quoted net use command built in SetRemoteDrive.
        /// </summary>
        private static readonly char[] UnsafeCommandCharacters = { '\'', '"', '&', '|', '<', '>', '^', '%', '\r', '\n', ' ', '\t', '\f', '\v' };

        /// <summary>
        /// Null is not flagged. A leading '/' or '-' is flagged because it could be read as a
        /// switch, so "Z:" passes while "my share" fails on its space.
        /// </summary>
        private static bool HasUnsafeCommandCharacters(string value)
        {
            if (value == null)
            {
                return false;
            }
            if (value.StartsWith("/", StringComparison.Ordinal) || value.StartsWith("-", StringComparison.Ordinal))
            {
                return true;
            }
            foreach (char c in value)
            {
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    return true;
                }
            }
            return value.IndexOfAny(UnsafeCommandCharacters) >= 0;
        }

        /// <summary>
        /// Only scripts whose first six characters match CREATE, ignoring case, are run; all others
        /// are skipped. "[dbo].[Orders]" with target "Orders_Copy" becomes "[dbo].[Orders_Copy]".
        /// Returns true once any script has run.
        /// </summary>
        private bool RestoreSchemaAlone(dynamic sc, dynamic targetDbObj, string targetObjName, string objName)
        {
            bool isCreate = false;
            string tableNameWithSchema = $"[dbo].[{targetObjName}]";
            string tableObjNameWithSchema = $"[dbo].[{objName}]";
                               
            foreach (var script in sc)
            {
                string textOfScript = (string)script;
                if (string.Equals(textOfScript.Substring(0, 6), CREATE, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("Inside Create Table using query");
                    
                    string CreateScript = textOfScript.Replace(tableObjNameWithSchema, tableNameWithSchema);
                    
                    targetDbObj.ExecuteWithResults(CreateScript);
                    isCreate = true;
                    // Refreshing after each execution keeps the target's object list current for
                    // later scripts.
                    targetDbObj.Refresh();
                }
            }
            return isCreate;
        }
        /// <summary>
        /// databaseName is only used for a lookup; the batch runs on the server connection. Show
        /// advanced options is set and reconfigured first, because xp_cmdshell is an advanced
        /// option.
        /// </summary>
        public bool ChangeNetworkDrivePreferences(string databaseName )
        {            
            dynamic server = createServer(ServerInstanceName);            
            dynamic database = server.Databases[databaseName];
            var scripts = new System.Collections.Specialized.StringCollection();
            Logger.Info("Inside DBConnection::ChangeNetworkPreferences() function");
            bool change = false;
            try
            {
                scripts.Add("EXEC sp_configure 'show advanced options', 1;");
                scripts.Add("RECONFIGURE;");
                scripts.Add("EXEC sp_configure 'xp_cmdshell',1;");
                scripts.Add("RECONFIGURE;");
                foreach (string s in scripts)
                {
                    Logger.Info("SCRIPT :: " + s);
                }
                // The whole collection goes in one call, preserving the order above.
                var result = server.ConnectionContext.ExecuteWithResults(scripts);
                Logger.Info("RESULT :: " + result.ToString());
                if (result != null)
                {
                    change = true;
                }                
            }
            catch (Exception ex)
            {
                Logger.Error("Error Occurred while trying to change network drive preferences: " + ex.Message);
                 MessageBox.Show("Error Occurred while trying to change network drive preferences: " + ex.Message);
            }
            return change;
        }                

        public bool SetRemoteDrive(string DriveName, string IPAddress, string Username, string Password)
        {
            bool Success=false;
            dynamic server = createServer(ServerInstanceName);
            string tmpDriveName = string.Empty;
            try
            {

                // Mount to Driver  based on User Drive Name
                if (DriveName.Length == 1 && char.ToUpperInvariant(DriveName[0]) is >= 'A' and <= 'Z')
                {
                    // check if the form "A"
                    tmpDriveName = DriveName + ":";
                }
                else if (DriveName.Length > 2 && DriveName[2] == '\\')
                {
                    //check if the form--> "A:\"
                    tmpDriveName = DriveName.Substring(0, 2);
                }
                else
                {
                    tmpDriveName = DriveName;
                }
                Logger.Info($"DriveName : {DriveName}\r\n \t\t\t tmpDriveName : {tmpDriveName}");

                // The normalized name is the value checked, so it matches what reaches the
                // command.
                if (HasUnsafeCommandCharacters(tmpDriveName) || HasUnsafeCommandCharacters(IPAddress) ||
                    HasUnsafeCommandCharacters(Username) || HasUnsafeCommandCharacters(Password))
                {
                    throw new ArgumentException("Drive settings contain characters that are not allowed.");
                }

                // "\\\\" in this string yields the two backslashes of a UNC prefix, e.g.
                // \\10.0.0.5. The logged copy replaces the password with ****.
                string mySQLAdminString = $"EXEC XP_CMDSHELL 'net use {tmpDriveName} \\\\{IPAddress} {Password} /user:{Username}'";
                string loggedSQLAdminString = $"EXEC XP_CMDSHELL 'net use {tmpDriveName} \\\\{IPAddress} **** /user:{Username}'";
                Logger.Info($"SQL QUERY USED :: {loggedSQLAdminString}");
                dynamic result = server.ConnectionContext.ExecuteWithResults(mySQLAdminString);
                // Success means only a non-null result; the command's output is not examined.
                if (result != null)
                {
                    Success = true;
                }

            }
            catch(Exception ex)
            {                
                Logger.Error("Error Occurred while setting network drive: " + ex);
                MessageBox.Show("Error Occurred while setting network drive: " + ex.Message);                
            }
            return Success;
        }        
    }
}
