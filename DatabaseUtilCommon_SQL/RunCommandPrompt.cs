/*
 * Runs a stored command line through cmd.exe in a hidden window, blocks until it ends, and returns
 * the process exit code.
 */
using System;
using System.Diagnostics;

namespace DatabaseUtilCommon_SQL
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
            // Stays -1 when the exit code is not read.
            int ExitCode = -1;
            try
            {
                Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = " /C " + command,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = true
                });
                process.WaitForExit();
                if (process.HasExited)
                {
                    ExitCode = process.ExitCode;
                }
                process.Close();
            }
            catch (Exception e)
            {
                throw e;
            }
            return ExitCode;
        }

        public void Dispose()
        {
            // Dispose only clears the stored command string.
            command = null;
        }
    }
}
