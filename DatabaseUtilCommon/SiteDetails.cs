namespace DatabaseUtilCommon
{
    /// <summary>
    /// Plain data holder for one site. Every property is a string and stays null until it is set.
    /// </summary>
    public class SiteDetails
    {
        #region "Properties"

        public string SiteID { get; set; }

        public string FullUrl { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string WebTemplate { get; set; }

        public string Language { get; set; }

        public string ProvisionConfig { get; set; }

        #endregion
    }
}
