// Stands in for System.Management.Automation.RunspaceInvoke (Windows PowerShell 5.1), which the
// PowerShellStandard.Library reference package does not contain. Runs the script through the
// package's own PowerShell class on the given runspace.
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    internal sealed class RunspaceInvoke : IDisposable
    {
        private readonly Runspace _runspace;

        public RunspaceInvoke(Runspace runspace)
        {
            _runspace = runspace ?? throw new ArgumentNullException(nameof(runspace));
        }

        public Collection<PSObject> Invoke(string script)
        {
            using (var ps = PowerShell.Create())
            {
                ps.Runspace = _runspace;
                return ps.AddScript(script).Invoke();
            }
        }

        // The runspace belongs to the caller, which closes it.
        public void Dispose()
        {
        }
    }
}
