namespace DatabaseUtilCommon_SQL
{
    public partial class DBConnection
    {
    }
        public class Renametabl
        {
            public string Org_Name { get; set; }
            public string New_Name { get; set; }
        }

    }
