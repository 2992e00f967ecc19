/*
 * Wraps one PowerShell runspace, either local or reached over WinRM, and runs scripts or cmdlet
 * pipelines in it, turning empty, multiple or error results into exceptions. ConnectRemote and
 * ConnectLocal differ only in the runspace factory they hand to the private constructor. The
 * constructor opens the runspace at once through Reconnect, which can be called again later to
 * replace it. Script strings go through a RunspaceInvoke that exists only for local connections,
 * while Command objects go through a pipeline on the runspace, so remote instances accept only
 * Command-based calls. Script and command work both run inside a private Invoke<T>, which
 * serializes access with a lock and wraps any failure in a new exception.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace PSUtils
{
    class CPSInvoker: IDisposable
    {
        /// <summary>
        /// Reconnect replaces _runspace and _invoke together and Dispose releases them; _invoke
        /// stays null for remote instances.
        /// </summary>
        Runspace _runspace;
        RunspaceInvoke _invoke;

        /// <summary>
        /// Builds a fresh, unopened runspace. Reconnect calls it on every reconnect after disposing
        /// the old runspace, so it needs to return a new object each time.
        /// </summary>
        Func<Runspace> _initializeRunspace;
        private bool _isRemote;

        /// <summary>
        /// Event raised before reinvoke.
        /// </summary>
        public event EventHandler<EventArgs> BeforeReconnect;

        /// <summary>
        /// Event raised after reconnect.
        /// </summary>
        public event EventHandler<EventArgs> AfterReconnect;

        /// <summary>
        /// Opens no connection itself. The captured lambda builds an HTTP WinRM connection to port
        /// 5985 with Negotiate authentication, and the constructor runs it. The credentials stay in
        /// the closure, so each Reconnect rebuilds them. When addServerToTrustedHosts is set, the
        /// local TrustedHosts list is updated first, and any failure there is only logged.
        /// </summary>
        public static CPSInvoker ConnectRemote(string serverName, string userName, string password, bool addServerToTrustedHosts)
        {

            if (addServerToTrustedHosts)
            {
                AddServerToTrustedHosts(serverName);
            }

            Func<Runspace> initializeRunspace = () =>
            {
                const int winRMDefaultPort = 5985;
                const string shellUri = @"http://schemas.microsoft.com/powershell/Microsoft.PowerShell";
                const string appName = "/wsman";

                var connection = new WSManConnectionInfo(
                    useSsl: false,
                    computerName: serverName,
                    port: winRMDefaultPort,
                    appName: appName,
                    shellUri: shellUri,
                    credential: SecureCredential(userName, password));

                connection.AuthenticationMechanism =
                    AuthenticationMechanism.Negotiate;
                return RunspaceFactory.CreateRunspace(connection);
            };

            return new CPSInvoker(true, initializeRunspace);
        }

        /// <summary>
        /// The factory should return an unopened runspace. Reconnect opens it and also builds the
        /// RunspaceInvoke that script-string calls need.
        /// </summary>
        public static CPSInvoker ConnectLocal(Func<Runspace> initializeRunspace)
        {
            return new CPSInvoker(false, initializeRunspace);
        }

        /// <summary>
        /// Guards Invoke&lt;T&gt; so that only one action at a time uses the shared runspace.
        /// </summary>
        private readonly object _lock = new object();
        private CPSInvoker(bool isRemote, Func<Runspace> initializeRunspace)
        {
            _isRemote = isRemote;

            _initializeRunspace = initializeRunspace;

            // This runs during construction, before any caller can attach BeforeReconnect or
            // AfterReconnect handlers, so those events fire only on later calls.
            Reconnect();
        }

        /// <summary>
        /// Reinvoke the all invoking objects.
        /// </summary>
        public void Reconnect()
        {
            try
            {
                Console.WriteLine("Reconnecting PS invoker...");
                // Copying the delegate to a local means a handler removed between the null check
                // and the call cannot cause a null invocation.
                var beforeReconnect = BeforeReconnect;

                if (beforeReconnect != null)
                {
                    beforeReconnect(this, new EventArgs());
                }

                // The old runspace is disposed before the factory runs, so if the factory or Open
                // fails, only disposed objects remain until another Reconnect succeeds.
                if (_runspace != null)
                {
                    _runspace.Dispose();
                }

                if (_invoke != null)
                {
                    _invoke.Dispose();
                }

                _runspace = _initializeRunspace();
                _runspace.Open();

                // Remote runspaces get no RunspaceInvoke, which is why InvokeScriptInternal
                // rejects script strings on remote instances.
                if (!_isRemote)
                {
                    _invoke = new RunspaceInvoke(_runspace);
                }

                var afterReconnect = AfterReconnect; 

                if (afterReconnect == null)
                {
                    return;
                }

                afterReconnect(this, new EventArgs());
            }
            catch (Exception)
            {
                // Disposes a runspace that was created but failed to open, or whose AfterReconnect
                // handler threw, before the exception propagates.
                _runspace?.Dispose();
                throw;
            }
        }

        private static PSCredential SecureCredential(string strUserName, string strPassword)
        {
            var secPassword = new SecureString();

            foreach (var t in strPassword)
            {
                secPassword.AppendChar(t);
            }

            return new PSCredential(strUserName, secPassword);
        }

        /// <summary>
        /// Escapes text for a PowerShell double-quoted string. It puts the backtick escape
        /// character in front of backticks, straight double quotes, dollar signs and the
        /// typographic quote characters that PowerShell also treats as double quotes. Backticks are
        /// doubled first so that the escapes added afterward are not doubled again; for example
        /// a"$b becomes a`"`$b. Null becomes an empty string.
        /// </summary>
        private static string EscapeForDoubleQuotes(string value)
        {
            return (value ?? string.Empty)
                .Replace("`", "``").Replace("\"", "`\"").Replace("$", "`$")
                .Replace("\u201C", "`\u201C").Replace("\u201D", "`\u201D").Replace("\u201E", "`\u201E");
        }

        /// <summary>
        /// Reads the TrustedHosts value through a temporary local invoker and appends serverName
        /// with -Concatenate, unless it already appears or the list is the wildcard *. The presence
        /// test is a case-insensitive substring search over the whole value, not a per-entry
        /// comparison. A null value counts as empty. All exceptions are logged and swallowed, so
        /// the caller goes on to connect regardless.
        /// </summary>
        private static void AddServerToTrustedHosts(string serverName)
        {
            try
            {
                using (var invoker = CPSInvoker.ConnectLocal(() => RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault()))) {
                    Console.WriteLine("[PS] Adding server {0} to TrustedHosts", serverName);
                    var trustedHosts = invoker.InvokeScalar("(get-item wsman:\\localhost\\Client\\TrustedHosts).value");
                    var newTrustedHosts = (trustedHosts == null) ? string.Empty : trustedHosts.ToString();

                    if (newTrustedHosts.ToLowerInvariant().Contains(serverName.ToLowerInvariant()) ||
                       newTrustedHosts.Trim().Equals("*"))
                    {
                        Console.WriteLine("[PS] Server {0} is already in TrustedHosts", serverName);
                    }
                    else
                    {
                        invoker.Invoke(string.Format(@"set-item wsman:\localhost\Client\TrustedHosts -value ""{0}"" -force -Concatenate",
                            EscapeForDoubleQuotes(serverName)));
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Exception Caught:: {e}");
            }
        }

        /// <summary>
        /// Script-string entry point. On remote instances it throws NotSupportedException
        /// unwrapped; otherwise it returns the script output produced inside Invoke&lt;T&gt;.
        /// </summary>
        public Collection<PSObject> Invoke(string query)
        {
            try
            {
                Console.WriteLine($"[PS] '{query}'");
                return InvokeScriptInternal(query);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs the commands as one pipeline in array order, with each command's output feeding the
        /// next; Invoke&lt;T&gt; wraps any failure.
        /// </summary>
        public Collection<PSObject> Invoke(Command[] commands)
        {
            return Invoke(() => InvokeCommandInternal(commands));
        }

        /// <summary>
        /// Logs the command and its arguments, with credential values masked, before running it as
        /// a one-command pipeline.
        /// </summary>
        public Collection<PSObject> Invoke(Command command)
        {
            var argumentsString = ComposeArgumentsList4Log(command);

            Console.WriteLine($"[PS] '{command.CommandText}'. Arguments: {argumentsString}.");

            return Invoke(() => InvokeCommandInternal(new Command[] { command }));
        }

        /// <summary>
        /// Same as Invoke(Command), but requires exactly one output object and throws for zero or
        /// several.
        /// </summary>
        public PSObject InvokeScalar(Command command)
        {
            var argumentsString = ComposeArgumentsList4Log(command);

            Console.WriteLine($"[PS] '{command.CommandText}'. Arguments: {argumentsString}.");

            return GetSingleObject(Invoke(() => InvokeCommandInternal(new Command[] { command })));
        }

        /// <summary>
        /// Runs the action under _lock. The loop body executes once, so the action gets a single
        /// attempt. A success returns from inside the lock. A failure is logged, then rethrown as a
        /// new Exception whose message includes the original message and whose InnerException is
        /// the original.
        /// </summary>
        private T Invoke<T>(Func<T> action)
        {
            Exception exc = null;

            lock (_lock)
            {
                for (int i = 0; i < 1; ++i)
                {
                    try
                    {
                        return action();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[PS] First chance exception: {ex}");
                        exc = ex;
                    }
                }
            }

            string excMsg = string.Empty;
            if (exc != null && (!string.IsNullOrEmpty(exc.Message)))
            {
                excMsg = exc.Message;
            }

            throw new Exception($"Failed to execute PowerShell command: {excMsg}", exc);
        }


        /// <summary>
        /// Builds a Command from the name and the given parameters in order, then runs it through
        /// the logging Invoke(Command).
        /// </summary>
        public Collection<PSObject> Invoke(string commandName, params CommandParameter[] Params)
        {
            var Command = new Command(commandName);

            foreach (var cmdparam in Params)
            {
                Command.Parameters.Add(cmdparam);
            }
            return Invoke(Command);
        }

        /// <summary>
        /// Produces name='value' pairs joined by semicolons; for example, a command with Name vm1
        /// and Count 2 gives Name='vm1';Count='2'. PSCredential values print as n/a. Any exception,
        /// such as one from a parameter whose value is null, turns the whole result into n/a.
        /// </summary>
        public static string ComposeArgumentsList4Log(Command command)
        {
            try
            {
                var arguments = new List<string>();

                foreach (var cmdletParameter in command.Parameters)
                {
                    var isCredentialParameter = cmdletParameter.Value is PSCredential;
                    var val = isCredentialParameter ? "n/a" : cmdletParameter.Value.ToString();

                    arguments.Add($"{cmdletParameter.Name}='{val}'");
                }

                return String.Join(";", arguments.ToArray());
            }
            catch (Exception)
            {
                return "n/a";
            }
        }

        /// <summary>
        /// Accepts exactly one object; zero objects and several objects both throw, with different
        /// messages.
        /// </summary>
        private PSObject GetSingleObject(Collection<PSObject> col)
        {
            if (col.Count == 0)
            {
                throw new Exception($"Unable to retrieve object");
            }
            if (col.Count > 1)
            {
                throw new Exception($"Too many objects were retrieved");
            }
            return col[0];
        }

        public PSObject RetrieveObject(string query)
        {
            return GetSingleObject(Invoke(query));
        }

        /// <summary>
        /// Unlike RetrieveObject, an empty result returns null; only more than one result throws,
        /// and the message includes the query.
        /// </summary>
        public PSObject FindObject(string query)
        {
            var col = Invoke(query);
            if (col.Count == 0) return null;
            if (col.Count > 1)
            {
                throw new Exception($"Too many objects were retrieved. Query: [{query}]");
            }
            return col[0];
        }

        /// <summary>
        /// Returns the BaseObject of the single result, so callers get the underlying .NET value
        /// rather than the PSObject wrapper. A null element returns null, while zero or several
        /// results throw.
        /// </summary>
        public object InvokeScalar(string query)
        {
            var col = Invoke(query);

            if (col.Count == 0)
            {
                throw new Exception($"Unable to retrieve result. Query: [{query}]");
            }
            if (col.Count > 1)
            {
                throw new Exception($"Too many results were retrieved. Query: [{query}]");
            }
            if (col[0] == null)
                return null;
            return col[0].BaseObject;
        }

        /// <summary>
        /// Static counterpart of GetSingleObject for collections obtained elsewhere; the message
        /// for several results includes the count.
        /// </summary>
        public static PSObject GetObject(Collection<PSObject> coll)
        {
            if (coll.Count == 0)
                throw new Exception("Object was not found");
            if (coll.Count > 1)
                throw new Exception($"Multiple objects returned. Count: [{coll.Count}]");

            return coll[0];
        }

        /// <summary>
        /// Script strings need the RunspaceInvoke that Reconnect creates, and remote instances
        /// never have one.
        /// </summary>
        private Collection<PSObject> InvokeScriptInternal(string script)
        {
            if (_isRemote)
            {
                throw new NotSupportedException();
            }

            return Invoke(() => _invoke.Invoke(script));
        }

        /// <summary>
        /// Runs the commands in a new pipeline on the current runspace and disposes the pipeline
        /// when done. After Invoke, it drains the error stream. It gathers ErrorRecord entries and
        /// the non-null entries of any Collection&lt;ErrorRecord&gt;, throws at once with the text
        /// of a PSObject entry, and skips other types. A single gathered record rethrows its own
        /// Exception, and several become an AggregateException of their exceptions. Output is
        /// returned only when no record was gathered.
        /// </summary>
        private Collection<PSObject> InvokeCommandInternal(Command[] commands)
        {
            using (var pipeline = _runspace.CreatePipeline())
            {
                foreach (var command in commands)
                {
                    pipeline.Commands.Add(command);
                }
                var result = pipeline.Invoke();

                if (pipeline.Error.Count > 0)
                {
                    var errorList = new List<ErrorRecord>();
                    while (pipeline.Error.Count > 0)
                    {
                        var errorObj = pipeline.Error.Read();

                        if (errorObj != null)
                        {
                            Console.WriteLine($"Error object: {errorObj.ToString()}");

                            if (errorObj is ErrorRecord)
                            {
                                Console.WriteLine("Error object is ErrorRecord");
                                errorList.Add((errorObj as ErrorRecord));
                            }
                            else if (errorObj is Collection<ErrorRecord>)
                            {
                                Console.WriteLine("Error object is Collection<ErrorRecord>");
                                foreach (var errItem in (errorObj as Collection<ErrorRecord>))
                                {
                                    if (errItem != null)
                                    {
                                        errorList.Add(errItem);
                                    }
                                }

                            }
                            else if (errorObj is PSObject)
                            {
                                Console.WriteLine("Error object is PSObject");
                                throw new Exception(errorObj.ToString());
                            }
                        }
                    }
                    if (errorList.Any())
                    {
                        if (errorList.Count == 1)
                        {
                            throw errorList[0].Exception;
                        }
                        throw new AggregateException(errorList.Select(err => err.Exception));
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Releases the runspace and the RunspaceInvoke; exceptions during disposal are logged, not
        /// thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_runspace != null)
                {
                    _runspace.Dispose();
                }
                if (_invoke != null)
                {
                    _invoke.Dispose();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Exception Caught:: {e}");
            }
        }

    }
}
