/*
 * Runs as a console process that first checks SQL Server availability and then serves method calls
 * read line by line from standard input, writing one JSON answer per call to standard output. Main
 * keeps the real output writer and sends all other console writes to the error stream, so only
 * answers reach the caller. startSharePoint reads on a background thread and queues calls for the
 * main thread, except progress calls, which the reader answers itself. Answer turns each call into
 * a JSON line through Invoke, which finds a public static method by reflection, converts its JSON
 * arguments and packs results with ref and out values.
 */
using ErrorHandling_Share;
using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Json;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Sockets;
using Microsoft.Win32;

namespace WelneTec
{
    public class Program
    {
       
        /// <summary>
        /// Returns 0 once standard input ends and every queued call has been answered, so the
        /// caller must close its input to end the loop.
        /// </summary>
        [STAThread]
        [DebuggerNonUserCode]

        public static int startSharePoint()
        {
            // Progress is answered at once, also while a call runs; every other call is served in turn, in input order
            BlockingCollection<string> calls = new BlockingCollection<string>();
            // The reader is a background thread, so it cannot keep the process alive; progress
            // calls run here on the reader, which lets them be answered while the main thread is
            // busy with a longer call.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string call = line.Trim();
                    if (call.Length == 0)
                        continue;
                    // The method name is the text before the first space, e.g. "Ns.Cls.GetProgress
                    // []" gives "Ns.Cls.GetProgress", which matches by suffix and so skips the
                    // queue.
                    string name = call.Split(' ')[0];
                    if (name.EndsWith(".SqlProgress") || name.EndsWith(".GetProgress"))
                        Answer(call);
                    else
                        calls.Add(call);
                }
                // Marking the queue complete at end of input lets the consuming loop below finish
                // after draining what is left, instead of blocking forever.
                calls.CompleteAdding();
            }) { IsBackground = true }.Start();
            // Runs on the calling thread one call at a time, so queued calls never overlap each
            // other, though they can overlap a progress call.
            foreach (string call in calls.GetConsumingEnumerable())
                Answer(call);
            return 0;
        }

        /// <summary>
        /// Does not throw for a failed call: any exception from Invoke becomes
        /// {"isError":1,"message":...}, so the caller gets one line per call.
        /// </summary>
        private static void Answer(string call)
        {
            object result;
            try
            {
                result = Invoke(call);
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions thrown by the target in TargetInvocationException;
                // unwrapping reports the method's own message rather than the wrapper's.
                ex = ex is TargetInvocationException ? ex.InnerException : ex;
                Logger.Open();
                Logger.Error("Call failed --> " + call, ex);
                JsonObject error = new JsonObject();
                error.Add("isError", 1);
                error.Add("message", ex.Message);
                result = error.ToString();
            }
            string text = result as string;
            // Both the reader thread and the main thread write here, so the lock keeps two answers
            // from mixing within a line.
            lock (output)
            {
                // A string that already starts like JSON is passed through as is; anything else,
                // including plain strings and null, is serialized, so "ok" is written quoted and
                // null as null.
                output.WriteLine(text != null && (text.StartsWith("{") || text.StartsWith("[")) ? text : JsonConvert.SerializeObject(result));
                output.Flush();
            }
        }

        // A call is Namespace.Class.Method followed by a JSON array of its arguments
        private static object Invoke(string call)
        {
            // For "Ns.Cls.Add [1,2]" the name is "Ns.Cls.Add", the type "Ns.Cls", the method
            // "Add", with two arguments; a call without a space has no arguments.
            int space = call.IndexOf(' ');
            string name = space < 0 ? call : call.Substring(0, space);
            JArray args = space < 0 ? new JArray() : JArray.Parse(call.Substring(space + 1));
            // A name with no dot makes LastIndexOf return -1 and Substring throw, which Answer
            // reports as an error.
            string typeName = name.Substring(0, name.LastIndexOf('.'));
            // Types already loaded are searched first; only if none matches is every dll in the
            // program's folder loaded, and those assemblies stay loaded for later calls.
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                ?? Directory.GetFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "*.dll").Select(f =>
                {
                    // a native dll beside the program is no assembly
                    try { return Assembly.LoadFrom(f).GetType(typeName); } catch (BadImageFormatException) { return null; }
                }).FirstOrDefault(t => t != null);
            // Overloads are told apart only by argument count; with two public static overloads of
            // the same count, the first one reflection returns is used.
            MethodInfo method = type?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == name.Substring(typeName.Length + 1) && m.GetParameters().Length == args.Count);
            if (method == null)
                throw new MissingMethodException("No public static method " + name + " taking " + args.Count + " arguments");
            ParameterInfo[] parameters = method.GetParameters();
            // Out parameters get null; ref parameters are converted to their element type, since
            // ToObject cannot target a by-ref type. A JSON value that does not fit the parameter
            // type throws here.
            object[] values = parameters.Select((p, i) => p.IsOut ? null : args[i].ToObject(p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType)).ToArray();
            object result = method.Invoke(null, values);
            // Async methods are waited on synchronously, so a queued call blocks the main loop
            // until its task ends; Task<T> yields its Result, a plain Task yields null.
            if (result is Task)
            {
                ((Task)result).GetAwaiter().GetResult();
                result = method.ReturnType.IsGenericType ? result.GetType().GetProperty("Result").GetValue(result) : null;
            }
            // After the call, reflection has written ref and out values back into the values
            // array, which is read below.
            if (!parameters.Any(p => p.ParameterType.IsByRef))
                return result;
            // With any ref or out parameter the answer becomes an object such as
            // {"result":5,"count":2}, keyed by parameter name; the compact string starts with a
            // brace, so Answer writes it unchanged.
            JObject withOut = new JObject(new JProperty("result", result == null ? null : JToken.FromObject(result)));
            foreach (ParameterInfo p in parameters.Where(p => p.ParameterType.IsByRef))
                withOut[p.Name] = values[p.Position] == null ? null : JToken.FromObject(values[p.Position]);
            return withOut.ToString(Formatting.None);
        }

        // Results go to the output; log lines written to the console go to the error stream
        private static TextWriter output;

        public static void Main(string[] args)
        {
            // Saving the real output before redirecting keeps answers apart from Logger or other
            // console writes, which go to standard error from here on.
            output = Console.Out;
            Console.SetOut(Console.Error);
            try
            {
                // If the check throws, serving never starts and the process ends after logging the
                // error.
                SQLServercheck();
                startSharePoint();
            }
            catch (Exception exceptionObj)
            {
                Program pgmObj = new Program();
                pgmObj.ShowErrorMessage(exceptionObj.Message);
                ErrorHandling_Share.Logger.Error("<Sytemex Explorer for SharePoint> :: Program couldn't run. Exception occurred :: " + exceptionObj);
            }
        }

        private void ShowErrorMessage(String strMessageText)
        {

        }

        /// <summary>
        /// Expects JSON with an isError number and, on success, a SqlServerInfo value. The
        /// management studio check runs and is logged before isError is tested, so its result
        /// appears even when this method then throws.
        /// </summary>
        public static void SQLServercheck()
        {
            JsonValue sqlInfo = JsonValue.Parse(SharePointAPI.GetSqlServerInfo());
            Logger.Open();
            Logger.Info("Management studio check returned " + managementstudiochk());
            // A nonzero isError throws with the given message, or with the text Exchandling maps
            // from errorCode when no message is present.
            if ((int)sqlInfo["isError"] != 0)
                throw new Exception(sqlInfo.ContainsKey("message") ? (string)sqlInfo["message"] : Exchandling.GetErrorMessage(sqlInfo["errorCode"].ToString()));
            Logger.Info("SQL Server instances found --> " + sqlInfo["SqlServerInfo"].ToString());
        }

        /// <summary>
        /// Returns 0 when no management studio executable is found, 1 when found at one of the
        /// fixed paths or through the 11.0, 12.0 or 13.0 config keys, and 2 when found only through
        /// the 14.0 key.
        /// </summary>
        public static int managementstudiochk()
        {
            Logger.Info("Inside managementstudiocheck() function");
            int man_stu_ext = 0;
            Logger.Info("Going to check if management studio exists at the default locations for SQL versions 2012-2017");
            if ((System.IO.File.Exists(@"C:\Program Files (x86)\Microsoft SQL Server Management Studio 18\Common7\IDE\Ssms.exe")) || (System.IO.File.Exists(@"C:\Program Files (x86)\Microsoft SQL Server\130\Tools\Binn\ManagementStudio\Ssms.exe")) || (System.IO.File.Exists(@"C:\Program Files (x86)\Microsoft SQL Server\120\Tools\Binn\ManagementStudio\Ssms.exe")) || (System.IO.File.Exists(@"C:\Program Files (x86)\Microsoft SQL Server\110\Tools\Binn\ManagementStudio\Ssms.exe")) || (System.IO.File.Exists(@"C:\Program Files (x86)\Microsoft SQL Server\100\Tools\Binn\VSShell\Common7\IDE\Ssms.exe")))
                man_stu_ext = 1;
            else
            {
                Logger.Info("Management studio was not found in the default location for SQL servers 2012-2017. Going to check registry");
                // Picks the registry view by the operating system's bitness rather than by this
                // process's own bitness.
                var registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (RegistryKey regkey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, registryView))
                {
                    string common_path = @"Software\Microsoft\SQL Server Management Studio\";
                    string reg_path = "";
                    string ssms_path = "";
                    RegistryKey regkey1 = regkey.OpenSubKey(common_path);
                    // The versioned keys are probed only when the parent key exists under the
                    // current user; otherwise the result stays 0.
                    if (regkey1 != null)
                    {
                        reg_path = common_path + @"11.0_config";
                        Logger.Info("Checking for management studio installation location in SQL 2012 registry path");
                        RegistryKey regkey2 = regkey.OpenSubKey(reg_path);
                        if (regkey2 != null)
                            ssms_path = (string)regkey2.GetValue("InstallDir");

                        // InstallDir holds a folder, so the executable name is appended. If a
                        // later versioned key is absent, ssms_path keeps the previous value, which
                        // already failed, so that test fails too.
                        if (File.Exists(ssms_path + @"\ssms.exe"))
                        {
                            man_stu_ext = 1;
                            Logger.Info("Management studio has been found");
                        }
                        else
                        {
                            Logger.Info("Management studio not found.");

                            reg_path = common_path + @"12.0_config";
                            regkey2 = regkey.OpenSubKey(reg_path);
                            Logger.Info("Checking for management studio in SQL 2014 registry path");
                            if (regkey2 != null)
                                ssms_path = (string)regkey2.GetValue("InstallDir");


                            if (File.Exists(ssms_path + @"\ssms.exe"))
                            {
                                man_stu_ext = 1;
                                Logger.Info("Management studio was found.");
                            }
                            else
                            {
                                Logger.Info("Management studio was not found.");

                                reg_path = common_path + @"13.0_config";
                                regkey2 = regkey.OpenSubKey(reg_path);
                                Logger.Info("Checking for management studio in SQL 2016 registry path.");
                                if (regkey2 != null)
                                    ssms_path = (string)regkey2.GetValue("InstallDir");

                                if (File.Exists(ssms_path + @"\ssms.exe"))
                                {
                                    man_stu_ext = 1;
                                    Logger.Info("Management studio was found");
                                }
                                else
                                {
                                    Logger.Info("Management studio was not found");

                                    reg_path = common_path + @"14.0_config";
                                    regkey2 = regkey.OpenSubKey(reg_path);
                                    Logger.Info("Going to check management studio in SQL 2017 registry path");
                                    if (regkey2 != null)
                                        ssms_path = (string)regkey2.GetValue("InstallDir");

                                    if (File.Exists(ssms_path + @"\ssms.exe"))
                                    {
                                        man_stu_ext = 2;
                                        Logger.Info("Management studio was found");
                                    }

                                }

                            }

                        }

                    }
                }
            }
            Logger.Info("Value of variable man_stu_ext = " + man_stu_ext);
            return man_stu_ext;
        }
    }

}
