/*
 * Carries a server address, credentials and a target site and library as plain settable strings,
 * with no validation.
 */
namespace DatabaseUtilCommon
{
    public class SharepointServerData
    {
        /// <summary>
        /// The empty constructor leaves every property null until the caller sets it.
        /// </summary>
        public SharepointServerData()
        {
        }

        public string TargetType { get; set; }

        public string TargetSiteType { get; set; }

        public string TargetSite { get; set; }

        public string TargetSiteName { get; set; }

        public string TargetSiteTitle { get; set; }

        public string TargetLibrary { get; set; }

        public string TargetLibraryType { get; set; }

        public string ServerUrl { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }
}
