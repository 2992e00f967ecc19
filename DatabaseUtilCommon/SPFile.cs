/*
 * Holds one file or folder record as plain settable values with no validation, plus a read-only
 * label built from two of them.
 */
using System;

namespace DatabaseUtilCommon
{
    public class SPFile
    {
        #region "Constructor"

        public SPFile()
        {
        }

        #endregion

        #region "Properties"

        public string ID { get; set; }

        public string WebID { get; set; }

        public string SiteID { get; set; }

        public string ListID { get; set; }

        public string DocID { get; set; }

        public string FullUrl { get; set; }

        public string Title { get; set; }

        public string DirectoryName { get; set; }

        public string Size { get; set; }

        public string Description { get; set; }

        public string Directory { get; set; }

        public string FileName { get; set; }

        public string Count { get; set; }

        public DateTime TimeLastModified { get; set; }

        public string RestoreType { get; set; }

        public string RootFolder { get; set; }

        public string ParentId { get; set; }

        public string DataTypeName { get; set; }

        public string ServerTemplate { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// These four are public fields rather than properties, and they start as empty strings,
        /// while the string properties above start as null.
        /// </summary>
        public string ParentWebId = string.Empty;

        public string FolderItemCount = string.Empty;

        public string BaseType = string.Empty;

        public string HasStream = string.Empty;

        public string DisplayMember
        {
            // The label is the file name followed by the modification time in parentheses, written
            // as two-digit day, abbreviated month name, four-digit year and 24-hour time; the
            // month name follows the current culture, and a null FileName gives an empty name
            // before the parentheses.
            get { return string.Format("{0} ({1})", FileName, TimeLastModified.ToString("dd MMM yyyy HH:mm:ss")); }
        }

        public int HistVersion { get; set; }

        #endregion
    }
}
