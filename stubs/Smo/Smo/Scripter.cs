// Stands in for Microsoft SQL Server Management Objects (SMO): Scripter, ScriptingOptions and UrnCollection.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Scripter
    {
        public Scripter(Server svr)
        {
            Server = svr;
        }

        public Server Server { get; set; }

        public ScriptingOptions Options { get; set; } = new ScriptingOptions();

        // The schema and/or the rows (as INSERT statements) of each object, as the options say.
        public IEnumerable<string> EnumScript(UrnCollection list)
        {
            foreach (var urn in list)
            {
                var obj = Find(urn);
                if (Options.ScriptSchema)
                {
                    yield return obj.CreateScript();
                }
                if (Options.ScriptData && obj is Table)
                {
                    foreach (var insert in ((Table)obj).InsertScripts())
                    {
                        yield return insert;
                    }
                }
            }
        }

        private ScriptSchemaObject Find(Urn urn)
        {
            const string Quoted = "'((?:[^']|'')*)'";
            var m = Regex.Match(urn.Value ?? "", @"/Database\[@Name=" + Quoted + @"\]/(\w+)\[@Name=" + Quoted);
            var db = m.Success ? Server.Databases[m.Groups[1].Value.Replace("''", "'")] : null;
            string name = m.Groups[3].Value.Replace("''", "'");
            ScriptSchemaObject obj = db == null ? null
                : m.Groups[2].Value == "Table" ? db.Tables[name]
                : m.Groups[2].Value == "View" ? db.Views[name]
                : m.Groups[2].Value == "StoredProcedure" ? db.StoredProcedures[name]
                : (ScriptSchemaObject)db.Users[name];
            if (obj == null)
            {
                throw new ArgumentException("No object for " + urn + ".");
            }
            return obj;
        }
    }

    public class ScriptingOptions
    {
        public bool ScriptSchema { get; set; } = true;

        public bool ScriptData { get; set; }

        public bool IncludeIfNotExists { get; set; }

        public bool DriAll { get; set; }

        public bool ClusteredIndexes { get; set; }

        public bool Default { get; set; }

        public bool Indexes { get; set; }

        public bool IncludeHeaders { get; set; }

        public bool AppendToFile { get; set; }

        public bool ToFileOnly { get; set; }

        public bool WithDependencies { get; set; }

        public bool EnforceScriptingOptions { get; set; }

        public bool Permissions { get; set; }

        public bool ScriptOwner { get; set; }

        public bool ContinueScriptingOnError { get; set; }
    }

    public class UrnCollection : List<Urn>
    {
    }
}
