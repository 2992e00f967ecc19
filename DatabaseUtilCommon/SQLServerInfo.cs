/*
 * Groups an instance's name, version text and a locality flag.
 */
namespace DatabaseUtilCommon
{
    public struct SQLServerInfo
    {
        public string instanceName;
        public string version;
        public bool isLocal;
    }
}
