// Stands in for Microsoft SQL Server Management Objects (SMO): Urn, the path that names a server object.
namespace Microsoft.SqlServer.Management.Smo
{
    public class Urn
    {
        public Urn()
        {
        }

        public Urn(string value)
        {
            Value = value;
        }

        public string Value { get; set; }

        public override string ToString()
        {
            return Value;
        }

        public static string EscapeString(string value)
        {
            return value.Replace("'", "''");
        }
    }
}
