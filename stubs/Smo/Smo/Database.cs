// Stands in for Microsoft SQL Server Management Objects (SMO): Database and the objects it holds.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Database : NamedSmoObject
    {
        public Database()
        {
        }

        public Database(Server server, string name)
        {
            Parent = server;
            Name = name;
        }

        public Server Parent { get; set; }

        public SmoCollection<Table> Tables
        {
            get { return Objects<Table>("U"); }
        }

        public SmoCollection<View> Views
        {
            get { return Objects<View>("V"); }
        }

        public SmoCollection<StoredProcedure> StoredProcedures
        {
            get { return Objects<StoredProcedure>("P"); }
        }

        public SmoCollection<User> Users
        {
            get
            {
                return new SmoCollection<User>(Sql.Rows(Parent.ConnectionContext, "SELECT name, principal_id FROM " + Prefix + "sys.database_principals WHERE type IN ('S','U')")
                    .Select(r => new User { Parent = this, Name = (string)r[0], IsSystemObject = Convert.ToInt32(r[1]) <= 4 }));
            }
        }

        public string UserName
        {
            get { return Convert.ToString(Connection.ExecuteScalar("SELECT USER_NAME()")); }
        }

        internal ServerConnection Connection
        {
            get { return Parent.ConnectionContext.GetDatabaseConnection(Name); }
        }

        internal string Prefix
        {
            get { return Sql.Name(Name) + "."; }
        }

        internal Urn Urn
        {
            get { return new Urn(Parent.Urn + "/Database[@Name='" + Urn.EscapeString(Name) + "']"); }
        }

        public void Create()
        {
            Parent.ConnectionContext.ExecuteNonQuery("CREATE DATABASE " + Sql.Name(Name));
        }

        public DataSet ExecuteWithResults(string sqlCommand)
        {
            return Connection.ExecuteWithResults(sqlCommand);
        }

        // Collections are read afresh on every access.
        public void Refresh()
        {
        }

        private SmoCollection<T> Objects<T>(string type) where T : ScriptSchemaObject, new()
        {
            return new SmoCollection<T>(Sql.Rows(Parent.ConnectionContext, "SELECT name, type, is_ms_shipped FROM " + Prefix + "sys.objects WHERE type IN ('U','V','P')")
                .Where(r => ((string)r[1]).Trim() == type)
                .Select(r => new T { Parent = this, Name = (string)r[0], IsSystemObject = Convert.ToBoolean(r[2]) }));
        }
    }

    public abstract class ScriptSchemaObject : NamedSmoObject
    {
        public Database Parent { get; set; }

        public Urn Urn
        {
            get { return new Urn(Parent.Urn + "/" + GetType().Name + "[@Name='" + Urn.EscapeString(Name) + "'" + (this is User ? "]" : " and @Schema='dbo']")); }
        }

        public StringCollection Script()
        {
            return new StringCollection { CreateScript() };
        }

        internal abstract string CreateScript();
    }

    public class Table : ScriptSchemaObject
    {
        private static readonly string[] SizedTypes = { "char", "varchar", "nchar", "nvarchar", "binary", "varbinary" };

        internal override string CreateScript()
        {
            var columns = Sql.Rows(Parent.Parent.ConnectionContext, "SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, IS_NULLABLE FROM " + Parent.Prefix
                    + "INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = " + Sql.Str(Name) + " ORDER BY ORDINAL_POSITION")
                .Select(c => "\t" + Sql.Name((string)c[0]) + " " + Sql.Name((string)c[1])
                    + (c[2] is DBNull || !SizedTypes.Contains((string)c[1]) ? "" : "(" + (Convert.ToInt32(c[2]) == -1 ? "max" : c[2].ToString()) + ")")
                    + ((string)c[3] == "YES" ? " NULL" : " NOT NULL"));
            return "CREATE TABLE [dbo]." + Sql.Name(Name) + "(\r\n" + string.Join(",\r\n", columns) + "\r\n)";
        }

        internal IEnumerable<string> InsertScripts()
        {
            var data = Parent.Parent.ConnectionContext.ExecuteWithResults("SELECT * FROM " + Parent.Prefix + "[dbo]." + Sql.Name(Name)).Tables[0];
            var columns = string.Join(", ", data.Columns.Cast<DataColumn>().Select(c => Sql.Name(c.ColumnName)));
            return data.Rows.Cast<DataRow>().Select(r => "INSERT [dbo]." + Sql.Name(Name) + " (" + columns + ") VALUES (" + string.Join(", ", r.ItemArray.Select(Sql.Literal)) + ")");
        }
    }

    public class View : ScriptSchemaObject
    {
        internal override string CreateScript()
        {
            return Definition(this, "VIEW");
        }

        // The text as created, its head naming the object [dbo].[name].
        internal static string Definition(ScriptSchemaObject obj, string kind)
        {
            string text = Convert.ToString(obj.Parent.Connection.ExecuteScalar("SELECT OBJECT_DEFINITION(OBJECT_ID(" + Sql.Str("[dbo]." + Sql.Name(obj.Name)) + "))")).Trim();
            const string Part = @"(\[([^\]]|\]\])*\]|[^\s.\[(]+)";
            var head = new Regex(@"^CREATE\s+" + kind.Substring(0, 4) + @"\w*\s+" + Part + @"(\s*\.\s*" + Part + ")?", RegexOptions.IgnoreCase);
            if (!head.IsMatch(text))
            {
                throw new InvalidOperationException("No definition found for " + kind.ToLowerInvariant() + " [dbo]." + Sql.Name(obj.Name) + ".");
            }
            return head.Replace(text, "CREATE " + kind + " [dbo]." + Sql.Name(obj.Name).Replace("$", "$$"), 1);
        }
    }

    public class StoredProcedure : ScriptSchemaObject
    {
        internal override string CreateScript()
        {
            return View.Definition(this, "PROCEDURE");
        }
    }

    public class User : ScriptSchemaObject
    {
        internal override string CreateScript()
        {
            return "CREATE USER " + Sql.Name(Name) + " WITHOUT LOGIN";
        }
    }
}
