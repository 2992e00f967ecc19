// Stands in for Microsoft SQL Server Management Objects (SMO): Transfer, copying objects and their data between databases.
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Transfer
    {
        public Transfer(Database database)
        {
            Database = database;
        }

        public Database Database { get; set; }

        public ArrayList ObjectList { get; } = new ArrayList();

        public ScriptingOptions Options { get; set; } = new ScriptingOptions();

        public bool CopyAllObjects { get; set; } = true;

        public bool CopyAllTables { get; set; }

        public bool CopyAllViews { get; set; }

        public bool CopyAllStoredProcedures { get; set; }

        public bool CopySchema { get; set; } = true;

        public bool CopyData { get; set; } = true;

        public string DestinationServer { get; set; }

        public string DestinationDatabase { get; set; }

        public bool DestinationLoginSecure { get; set; } = true;

        public string DestinationLogin { get; set; }

        public string DestinationPassword { get; set; }

        public void TransferData()
        {
            var connection = DestinationLoginSecure ? new ServerConnection(DestinationServer) : new ServerConnection(DestinationServer, DestinationLogin, DestinationPassword);
            var target = new Server(connection).Databases[DestinationDatabase];
            if (target == null)
            {
                throw new InvalidOperationException("Database '" + DestinationDatabase + "' does not exist on " + DestinationServer + ".");
            }
            var objects = ObjectList.Cast<ScriptSchemaObject>().Select(o => o ?? throw new ArgumentException("ObjectList holds an object that does not exist.")).ToList();
            if (CopyAllObjects || CopyAllTables)
            {
                objects.AddRange(Database.Tables.Where(o => !o.IsSystemObject));
            }
            if (CopyAllObjects || CopyAllViews)
            {
                objects.AddRange(Database.Views.Where(o => !o.IsSystemObject));
            }
            if (CopyAllObjects || CopyAllStoredProcedures)
            {
                objects.AddRange(Database.StoredProcedures.Where(o => !o.IsSystemObject));
            }
            if (CopyAllObjects)
            {
                objects.AddRange(Database.Users.Where(o => !o.IsSystemObject));
            }
            foreach (var obj in objects.GroupBy(o => o.GetType().Name + "." + o.Name).Select(g => g.First()))
            {
                if (CopySchema && !(Options.IncludeIfNotExists && Exists(target, obj)))
                {
                    foreach (var script in obj.Script())
                    {
                        target.ExecuteWithResults(script);
                    }
                }
                if (CopyData && obj is Table)
                {
                    string table = "[dbo].[" + obj.Name.Replace("]", "]]") + "]";
                    using (var reader = Database.Parent.ConnectionContext.GetDatabaseConnection(Database.Name).ExecuteReader("SELECT * FROM " + table))
                    using (var bulkCopy = new SqlBulkCopy(connection.GetDatabaseConnection(DestinationDatabase).ConnectionString))
                    {
                        bulkCopy.DestinationTableName = table;
                        bulkCopy.WriteToServer(reader);
                    }
                }
            }
        }

        private static bool Exists(Database target, ScriptSchemaObject obj)
        {
            return obj is Table ? target.Tables.Contains(obj.Name)
                : obj is View ? target.Views.Contains(obj.Name)
                : obj is StoredProcedure ? target.StoredProcedures.Contains(obj.Name)
                : target.Users.Contains(obj.Name);
        }
    }
}
