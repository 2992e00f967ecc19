using System;
using System.Diagnostics;

namespace DatabaseUtilCommon
{
    public class RunCommandPrompt : IDisposable
    {
        private string command;

        public RunCommandPrompt(string commandString)
        {
            command = commandString;
        }

        public int Run()
        {
            int exitCode = -1;
            try
            {
                // The /C switch makes cmd.exe exit once the command finishes, so the wait below
                // can return and the exit code comes from that command.
                Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = " /C " + command,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = true
                });
                // Blocks with no timeout until cmd.exe exits.
                process.WaitForExit();
                if (process.HasExited)
                {
                    exitCode = process.ExitCode;
                }
                process.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return exitCode;
        }

        public void Dispose()
        {
            command = null;
        }
    }
}
