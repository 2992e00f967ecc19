namespace DatabaseUtilCommon_SQL
{
    public static class CommonConstants
    {
        /// <summary>
        /// Error codes set while mounting a database on a remote instance
        /// </summary>
        public enum Error
        {
            /// <summary>
            /// The codes start at 125008 and are not contiguous. Code that stores or compares them
            /// relies on these exact numbers, so do not renumber them.
            /// </summary>
            ENABLE_GUEST_OP_FAILED = 125008,
            CMD_SHELL_CONFIGURE_FAIL_EXCEPTION = 125009,
            LOGICAL_DISK_LETTER_FETCH_FAIL_EXCEPTION = 125010,
            DRIVE_MAPPING_EXCEPTION = 125011,
            PERMISSION_RESTRICTION_OP_FAIL_EXCEPTION = 125012,
            PROBLEM_SHARING_DIRECTORY = 125013,
            FAILED_TO_UNSHARE_DISK_OP_FAIL_EXCEPTION = 125026,
            FAILED_TO_RETRIEVE_FILE = 125027
        }
    }
}
