/*
 * Plain value holder for a SQL Server instance's name, version and locality.
 */
using DatabaseUtilCommon_SQL;

namespace DatabaseUtilCommon_SQL
{
    public struct SQLServerInfo
    {
        public string instanceName;
        public string version;
        public bool isLocal;
    }
}
