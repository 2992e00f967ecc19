/*
 * Runs Hyper-V host queries through a CPSInvoker and adds connection and operation retries. The
 * constructor checks the installed PowerShell version and stores a connect action, then connects
 * at once. That action picks a local runspace when the host name is empty or resolves to this
 * machine, and a WinRM connection otherwise. Operations go through doInvoke, which serializes them
 * on _locker. doInvokeImpl retries a failed action after disposing, waiting and reconnecting.
 * Connects and operations each allow up to MAX_OP_COUNT attempts, spaced OP_ATTEMPTS_DELAY_MS
 * apart.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Net;

namespace PSUtils
{
    public class PSExecute : IDisposable
    {
        /// <summary>
        /// Shared attempt limit for connecting and for each operation. With 7 attempts and 3000 ms
        /// between them, one connect sequence sleeps at most 18 seconds.
        /// </summary>
        private const int MAX_OP_COUNT = 7;

        private const int OP_ATTEMPTS_DELAY_MS = 3000;

        /// <summary>
        /// Rebuilds _psInvoker from the constructor's host arguments; every reconnect reuses it.
        /// </summary>
        private Action _connectAction;

        private CPSInvoker _psInvoker;

        private object _locker = new object();

        public PSExecute(string hostName = null, string hostUser = null, string hostPass = null)
        {
            createConnection(hostName, hostUser, hostPass);
        }

        private void createConnection(string hostName, string hostUser, string hostPass)
        {
            if (!isPowerShellOfValidVersion())
            {
                throw new Exception("PowerShell 2.0 or later is required.");
            }

            _connectAction = () =>
            {
                try
                {
                    // Local hosts skip WinRM; remote hosts connect with addServerToTrustedHosts
                    // set to false, so the TrustedHosts list is left unchanged.
                    if (IsLocalIpAddress(hostName))
                    {
                        _psInvoker =
                            CPSInvoker.ConnectLocal(
                                () => RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault()));
                    }
                    else
                    {
                        _psInvoker = CPSInvoker.ConnectRemote(hostName, hostUser, hostPass, addServerToTrustedHosts: false);
                    }
                }
                catch (Exception)
                {
                    _psInvoker?.Dispose();
                    throw;
                }
            };

            ConnectWithRetries();
        }

        /// <summary>
        /// A null or empty host means local. Otherwise it resolves the host and this machine
        /// through DNS, and returns true if any host address is loopback or equals a local address.
        /// Any resolution error yields false, so the host is treated as remote.
        /// </summary>
        private static bool IsLocalIpAddress(string host)
        {
            if (String.IsNullOrEmpty(host)) return true;

            try
            {
                // get host IP addresses
                IPAddress[] hostIPs = Dns.GetHostAddresses(host);
                // get local IP addresses
                IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());

                // test if any host IP equals to any local IP or to localhost
                foreach (IPAddress hostIP in hostIPs)
                {
                    // is localhost
                    if (IPAddress.IsLoopback(hostIP)) return true;
                    // is local address
                    foreach (IPAddress localIP in localIPs)
                    {
                        if (hostIP.Equals(localIP)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The finalizer releases the invoker if Dispose was never called.
        /// </summary>
        ~PSExecute()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (_psInvoker != null)
            {
                _psInvoker.Dispose();
            }
        }

        private void doInvoke(Action action)
        {
            doInvoke(() =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// Runs the action under _locker, so only one operation and its reconnects proceed at a
        /// time; any exception is logged and rethrown.
        /// </summary>
        private T doInvoke<T>(Func<T> action)
        {
            T result = default(T);
            Exception exc = null;

            try
            {
                lock (_locker)
                {
                    result = doInvokeImpl(action);
                }
            }
            catch (Exception ex)
            {
                exc = ex;
            }

            if (exc != null)
            {
                Console.WriteLine(exc.ToString() + "Failed to invoke action");
                throw exc;
            }

            return result;
        }

        /// <summary>
        /// Connects first if no invoker exists yet. On each failure it records the first exception,
        /// and unless this was the seventh attempt, it disposes the invoker, sleeps 3 seconds and
        /// reconnects. If reconnecting fails, that first exception is thrown. After seven failures
        /// the first exception is thrown, not the latest one.
        /// </summary>
        private T doInvokeImpl<T>(Func<T> action)
        {
            /* Check to see if we connected */
            if (_psInvoker == null)
            {
                Dispose();
                ConnectWithRetries();
            }

            int opRetryCount = 0;
            Exception originalException = null;
            while (opRetryCount++ < MAX_OP_COUNT)
            {
                try
                {
                    T result = action();
                    Console.WriteLine("Invoke res: {0}", result);
                    return result;
                }
                catch (Exception e)
                {
                    if (originalException == null)
                    {
                        originalException = e;
                    }
                    Console.WriteLine(e.ToString() + "Failed to perform action");
                    Console.WriteLine("Failed to perform action: {0}. Attempt {1} of {2}", e.Message, opRetryCount, MAX_OP_COUNT);

                    if (opRetryCount >= MAX_OP_COUNT)
                    {
                        break;
                    }

                    Dispose();
                    Thread.Sleep(OP_ATTEMPTS_DELAY_MS);

                    if (!SafelyConnectWithRetries())
                    {
                        throw originalException;
                    }
                }
            }

            if (originalException != null)
            {
                throw originalException;
            }
            throw new Exception("Unable to perform VM guest action");
        }

        /// <summary>
        /// Looks for the engine key under 1, then under 3, and reads PowerShellVersion. Only the
        /// first character is parsed: 5.1 gives 5 and passes, while 1.0 gives 1 and fails. A
        /// missing key, a missing value or a non-digit first character also fails.
        /// </summary>
        private static bool isPowerShellOfValidVersion()
        {
            using (var local = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default))
            {
                var powerShell =
                    local.OpenSubKey(
                        @"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine") ??
                    local.OpenSubKey(
                        @"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine");
                if (powerShell == null)
                {
                    return false;
                }
                var psVer =
                    (String)powerShell.GetValue(
                        "PowerShellVersion", String.Empty);
                var psVerInt =
                    0;
                if (!String.IsNullOrEmpty(psVer))
                {
                    if (Int32.TryParse(psVer[0].ToString(), out psVerInt))
                    {
                        return psVerInt > 1;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Makes attempts 1 to 7. After each failed attempt except the last, it disposes the
        /// partial invoker and waits 3 seconds. The seventh failure rethrows its exception.
        /// </summary>
        private void ConnectWithRetries()
        {
            int opRetryCount = 0;
            while (opRetryCount++ < MAX_OP_COUNT)
            {
                try
                {
                    _connectAction();
                    break;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to connect: {0}. Attempt {1} of {2}", e.Message, opRetryCount, MAX_OP_COUNT);

                    if (opRetryCount >= MAX_OP_COUNT)
                    {
                        throw;
                    }

                    Dispose();
                    Thread.Sleep(OP_ATTEMPTS_DELAY_MS);
                }
            }
        }

        /// <summary>
        /// Turns a reconnect failure into false instead of an exception, so doInvokeImpl can throw
        /// the operation's first error instead.
        /// </summary>
        private bool SafelyConnectWithRetries()
        {
            try
            {
                ConnectWithRetries();
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString() + "Failed to safely connect");
            }
            return false;
        }

        /// <summary>
        /// Runs Get-VMHostSupportedVersion as a Command, so it works with local and remote
        /// invokers, and returns each result's Version property as text.
        /// </summary>
        public string[] GetSupportedVMConfigurationVersionsOfHost()
        {
            var configurationVersions = new List<string>();

            doInvoke(() => {
                foreach (var result in _psInvoker.Invoke(new Command("Get-VMHostSupportedVersion")))
                {
                    Console.WriteLine("Configuration Version::" + result.Properties["Version"].Value.ToString());
                    configurationVersions.Add(result.Properties["Version"].Value.ToString());
                }
            });
            return configurationVersions.ToArray();
        }
    }
}
