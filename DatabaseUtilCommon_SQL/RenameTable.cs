/*
 * Defines a plain class that pairs two settable string names and has no behavior.
 */
namespace DatabaseUtilCommon_SQL
{
    public partial class DBConnection
    {
    }
        public class RenameTable
        {
            public string Org_Name { get; set; }
            public string New_Name { get; set; }
        }

    }
