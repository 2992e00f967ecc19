/*
 * Holds a table name together with a data string, a checked flag and an icon location. Each
 * constructor overload fills one more of these properties and leaves the rest at their defaults.
 */
using System;

namespace DatabaseUtilCommon_SQL
{
    public class DBObjects
    {
        /// <summary>
        /// Leaves every property at its default (null strings and Uri, false flag) and only writes
        /// a log entry.
        /// </summary>
        public DBObjects()
        {
            ErrorHandling_SQL.Logger.Info("This is DBUtils");
        }

        public DBObjects(string tableName, string data)
        {
            this.datName = data;
            this.Name = tableName;
        }

        public DBObjects(string tableName, string data, bool isChecked)
        {
            this.datName = data;
            this.Name = tableName;
            this.chkbox = isChecked;
        }

        public DBObjects(string tableName, string data, bool isChecked, Uri iconLocation)
        {
            this.datName = data;
            this.Name = tableName;
            this.chkbox = isChecked;
            this.imgName = iconLocation;
        }
        public bool chkbox { get; set; }

        public string datName { get; set; }

        public Uri imgName { get; set; }

        public string Name { get; set; }
    }
}
