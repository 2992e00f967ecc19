// Stands in for Runspace.CreatePipeline() and System.Management.Automation.Runspaces.Pipeline
// (with its Error reader) of Windows PowerShell 5.1, which the PowerShellStandard.Library
// reference package does not contain. A pipeline is the package's own PowerShell class on the runspace.
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    internal static class RunspacePipelineExtensions
    {
        public static Pipeline CreatePipeline(this Runspace runspace)
        {
            return new Pipeline(runspace);
        }
    }

    internal sealed class Pipeline : IDisposable
    {
        private readonly PowerShell _ps = PowerShell.Create();

        public Pipeline(Runspace runspace)
        {
            _ps.Runspace = runspace;
            Error = new PipelineErrorReader(_ps.Streams.Error);
        }

        public CommandCollection Commands => _ps.Commands.Commands;

        public PipelineErrorReader Error { get; }

        public Collection<PSObject> Invoke()
        {
            return _ps.Invoke();
        }

        public void Dispose()
        {
            _ps.Dispose();
        }
    }

    // Reads the error stream once, oldest first; like Pipeline.Error it hands out the records wrapped in PSObject.
    internal sealed class PipelineErrorReader
    {
        private readonly PSDataCollection<ErrorRecord> _errors;
        private int _read;

        public PipelineErrorReader(PSDataCollection<ErrorRecord> errors)
        {
            _errors = errors;
        }

        public int Count => _errors.Count - _read;

        public object Read()
        {
            return Count > 0 ? PSObject.AsPSObject(_errors[_read++]) : null;
        }
    }
}
