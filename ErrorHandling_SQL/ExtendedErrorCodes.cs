namespace ErrorHandling_SQL
{
    /// <summary>
    /// This struct holds only constants and has no fields, so an instance carries no data. C#
    /// copies const values into calling assemblies at compile time, so changing a value here needs
    /// those callers rebuilt. There are two code schemes. String codes are a GE, EX or RE prefix
    /// plus three digits. Int codes are 125000 plus a sequence number, e.g. DB_ATTACH_FAILED is
    /// 125007. The int codes run without gaps from 125001 to 125048, so the next free int is
    /// 125049.
    /// </summary>
    public struct ErrorCode
    {
        /// <summary>
        /// Tells UI layer to show the message which is coming after while displaying Data Source
        /// </summary>
        public const string DSTYPE_HEADER_MSG = "Choose Data Source";
        /// <summary>
        /// Each *_HEADER_MSG pairs with the *_CONTENT_MSG of the same prefix to give the header and
        /// body text of one wizard step. Keep both in step when renaming or rewording a step.
        /// </summary>
        public const string DSTYPE_CONTENT_MSG = "Select the Data Source from which you want to restore.";
        /// <summary>
        /// This directory step has no summary, but it follows the same header and content pairing.
        /// </summary>
        public const string DBDIRECTORY_HEADER_MSG = "Choose the Data Source Location";
        public const string DBDIRECTORY_CONTENT_MSG = "Choose the location of the backup files to restore from.";

        /// <summary>
        /// Tells UI layer to show the message which is coming after while displaying Options
        /// </summary>
        public const string EXPOPTION_HEADER_MSG = "Choose Restore Type";
        public const string EXPOPTION_CONTENT_MSG = "Choose how you want the data to be restored.";

        /// <summary>
        /// Tells UI layer to show the message which is coming after while displaying Export Task
        /// </summary>
        public const string EXPTASK_HEADER_MSG = "What to Export";
        public const string EXPTASK_CONTENT_MSG = "Specify if you want to restore just the object schema or include the object data.";

        /// <summary>
        /// Tells UI layer to show the message which is coming after while displaying Restore Task
        /// </summary>
        public const string RESTORETASK_HEADER_MSG = "Specify Object copy method";
        public const string RESTORETASK_CONTENT_MSG = "Determine whether to copy database object schema or data.";

        /// <summary>
        /// Tells UI layer to show the message which is coming after while displaying Export Type
        /// </summary>
        public const string EXPORTTYPE_HEADER_MSG = "Choose Export Format";
        public const string EXPORTTYPE_CONTENT_MSG = "Specify the format in which you want the Schema/Data to be exported.";

        /// <summary>
        /// Tells UI layer to show the message which is coming after while displaying Destination Serevr
        /// </summary>
        public const string DESTINATIONSERVER_HEADER_MSG = "Choose the destination database";
        public const string DESTINATIONSERVER_CONTENT_MSG = "Choose the database to which you desire to keep the restore object.";

        /// <summary>
        /// Tells UI layer to show the message which is coming after while displaying Export Location
        /// </summary>
        public const string EXPORTLOCATION_HEADER_MSG = "Choose the Destination Location";
        public const string EXPORTLOCATION_CONTENT_MSG = "Choose the directory where you want to save the exported data.";
        /// <summary>
        /// The export and restore menu steps each have their own header and content pair.
        /// </summary>
        public const string EXPORTMENU_HEADER_MSG = "Database Object's to export";
        public const string EXPORTMENU_CONTENT_MSG = "Choose the database object's you want to export.";

        /// <summary>
        /// This is the restore counterpart of the export menu pair above. The two differ only in
        /// the verb.
        /// </summary>
        public const string RESTOREMENU_HEADER_MSG = "Database Object's to restore";
        public const string RESTOREMENU_CONTENT_MSG = "Choose the database object's you want to restore.";
        
        /// <summary>
        /// Tells UI layer to show the message which is coming after while displaying Export Review Details
        /// </summary>
        public const string REVIEW_HEADER_MSG = "Review";
        /// <summary>
        /// REVIEW_HEADER_MSG serves both the export and the restore review steps. Only the content
        /// line differs, so editing that header changes both steps.
        /// </summary>
        public const string EXPREVIEW_CONTENT_MSG = "Review the items selected for export.";
        public const string RESREVIEW_CONTENT_MSG = "Review the items selected for restore.";

        /// <summary>
        /// Tells UI layer to show the message which is coming after while displaying Rename Tbl
        /// </summary>
        public const string RENAMETBL_HEADER_MSG = "Rename Object's";
        public const string RENAMETBL_CONTENT_MSG = "You can optionally specify a different name to the restored entities.";

        /// <summary>
        /// Tells UI layer to show the message which is coming after while displaying Export Progress
        /// </summary>
        public const string EXPORTPRGS_HEADER_MSG = "Export In Progress";
        public const string EXPORTPRGS_CONTENT_MSG = "Export is currently in progress.Check its status below.";

        /// <summary>
        /// Tells UI layer to show the message which is coming after while displaying Restore Progress
        /// </summary>
        public const string RESTOREPRGS_HEADER_MSG = "Restore In Progress";
        public const string RESTOREPRGS_CONTENT_MSG = "Restore is currently in progress.Check its status below.";

        /// <summary>
        /// Some error codes which is used only after catching the exceptions
        /// </summary>
        public const string NO_VALID_MDF_LDF_FILE = "GE004";
        /// <summary>
        /// String codes are grouped by prefix: GE, EX and RE. Numbers within a prefix are not
        /// contiguous, so give a new code a value not already listed here. Two constants with one
        /// value could not be told apart. Exchandling.GetErrorMessage returns its argument
        /// unchanged, so passing one of these yields the code text itself, e.g. GE004.
        /// </summary>
        public const string UNABLE_TO_LOCATE_FILE = "GE006";
        public const string UNABLE_TO_LOAD_INSTANCE = "GE007";
        public const string LOAD_EXPORT_LOCATION_FAILED = "GE009";
        /// <summary>
        /// The EX codes are EX001, EX002, EX003 and EX005. LOAD_EXPORT_LOCATION_FAILED above uses
        /// GE, so the prefix alone does not identify the step a code belongs to.
        /// </summary>
        public const string EMPTY_EXPORT_LOCATION = "EX001";
        public const string EXPORT_DIRECTORY_NOT_EXISTS = "EX002";
        public const string EXIT_WIZARD = "GE011";
        public const string SIMILAR_DB_AVAILABLE = "GE013";
        public const string UNABLE_TO_CONSTRUCT_GRID = "GE014";
        public const string PROGRESS = "GE015";
        public const string UNABLE_TO_DETACH = "GE016";
        public const string EXPORT_FAILED = "EX003";
        public const string EXCEPTION_IN_RELEASE = "EX005";
        /// <summary>
        /// RE001 is the only code with the RE prefix.
        /// </summary>
        public const string RESTORE_FAILED = "RE001";
        public const string CANNOT_ATTACHDB = "GE017";
        public const string EXCEL_APPLICATION = "GE018";
        /// <summary>
        /// GE019 and GE020 are strings and are unrelated to the int codes INVALID_MDF_FILE (125016)
        /// and INVALID_LDF_FILE (125017). A comparison across the two types never matches, so
        /// callers must test against the set they were handed.
        /// </summary>
        public const string INVALID_MDFFILE = "GE019";
        public const string INVALID_LDFFILE = "GE020";
        /// <summary>
        /// This string code is separate from the int SQL_DB_VERSION_INCOMPATIBLE (125025). The two
        /// share neither type nor value.
        /// </summary>
        public const string HIGHER_DB_VERSION = "GE021";
        public const string INVALID_USERNAME_PASSWORD = "GE022";

        /// <summary>
        /// Signifies that DLL's are not working proper.
        /// Tells to download the set of DLL's and copy it to the location where we are executing the code
        /// </summary>
        public const int DLL_NOT_FOUND = 125001;

        /// <summary>
        /// Signifies that the connectivity with SQL Server is not there, so unable to proceed with any process 
        /// </summary>
        public const int SQL_SERVER_UNAVAILABLE = 125002;

        /// <summary>
        /// Signifies that provided credentials to connect to SQL Server machine are incorrect to proceed with any process 
        /// </summary>
        public const int WINDOWS_SERVER_VALIDATION_FAILED = 125003;

        /// <summary>
        /// Signifies that provided credentials to connect to SQL Server are incorrect to proceed with any process 
        /// </summary>
        public const int SQL_SERVER_VALIDATION_FAILED = 125004;

        /// <summary>
        /// Serious error which has to be reported to the development team -> In some case, object may not get initialized, due to this exceptiona arises
        /// </summary>
        public const int EMPTY_SQL_SERVER_OBJECT = 125005;

        /// <summary>
        /// In case if the selected MDF/LDF is already attached to SQL Server, so unable to restore. It is suggested to detach the DB's if its already attached to the SQL Server
        /// </summary>
        public const int DB_ALREADY_ATTACHED_IN_SQL_SERVER = 125006;

        /// <summary>
        /// OOPS there are chances of Attach Failed !!! Probably this stage should not exist :(, As I have constructed all the object's successfully, I believe first steep where we attach the DB should also work fabulous.
        /// But yes, it is the only scenario where an improper error message is used, sorry Guys !!!! We should improve this place.
        /// </summary>
        public const int DB_ATTACH_FAILED = 125007;

        /// <summary>
        /// OOPS, overwhelming reason e_code is not used by Client coders which indiactes that there is an issue with Guest User
        /// </summary>
        public const int UNABLE_TO_RUN_GUEST_COMMAND = 125008;

        /// <summary>
        /// OOPS, overwhelming reason e_code is not used by Client coders which indiactes that connection with Windows Server alone was not good to verify
        /// </summary>
        public const int UNABLE_TO_RUN_CMDSHELL_CONFIG_CMD = 125009;

        /// <summary>
        /// OOPS, overwhelming reason e_code is not used by Client coders which indiactes that connection with Windows Server alone was not good to verify
        /// </summary>
        public const int UNABLE_TO_GET_DRIVELETTERS_FROM_REMOTE_MACHINE = 125010;

        /// <summary>
        /// OOPS, overwhelming reason e_code is not used by Client coders which indiactes that connection with the Windows Server to Mount the particilar volumn to virtual machine failed
        /// </summary>
        public const int UNABLE_TO_RUN_MOUNT_COMMAND = 125011;

        /// <summary>
        /// OOPS, overwhelming reason e_code is not used by Client coders which indiactes that there is a PowerShell Command to got permission to Mount Volume before execute the mount command which in turns failed
        /// </summary>
        public const int UNABLE_TO_ADD_GUEST_PERMISSION = 125012;

        /// <summary>
        /// OOPS, overwhelming reason e_code is not used by Client coders which indiactes that there is a PowerShell Command to share the directory in Windows Server before execute the mount command which in turns failed
        /// </summary>
        public const int UNABLE_TO_SHARE_DIRECTORY = 125013;

        /// <summary>
        /// OOPS, overwhelming reason e_code is not used by Client coders which indiactes that base connectivity with Windows Server failed :'(
        /// </summary>
        public const int UNABLE_TO_VALIDATE_CREDENTIALS = 125014;

        /// <summary>
        /// OOPS, overwhelming reason e_code is not used by Client coders which indiactes that MDF Path is empty :'(
        /// </summary>
        public const int SOURCE_DIRECTORY_NULL = 125015;

        /// <summary>
        /// OOPS, overwhelming reason e_code is not used by Client coders which indiactes that MDF File is not valid
        /// </summary>
        public const int INVALID_MDF_FILE = 125016;

        /// <summary>
        /// OOPS, overwhelming reason e_code is not used by Client coders which indiactes that LDF File is not valid
        /// </summary>
        public const int INVALID_LDF_FILE = 125017;

        /// <summary>
        /// OOPS, overwhelming reason e_code is not used by Client coders which indiactes that its unable to list out the database objects
        /// </summary>
        public const int UNABLE_TO_LIST_DB_OBJECTS = 125018;

        /// <summary>
        /// OOPS, overwhelming reason e_code is not used by Client coders which indiactes that there is a PowerShell Command to unmount the LDF/MDF before executing the mount command which in turns failed and only after unmounting we can detach the DB 
        /// </summary>
        public const int UNABLE_TO_RUN_UNMOUNTING_CMD = 125019;

        /// <summary>
        /// OOPS, overwhelming reason e_code is not used by Client coders which indiactes that detach DB command which in turns failed
        /// </summary>
        public const int UNABLE_TO_DETACH_DB = 125020;

        /// <summary>
        /// Error message to show that logically client learnt that its not a good choice to proceed from here, as there is a no object availble in selected S.O. Navigate back and Choose the apt object and proceed further 
        /// </summary>
        public const int OBJECT_NOT_FOUND = 125021;

        /// <summary>
        /// OOPS, overwhelming reason e_code is not used by Client coders which indiactes that fetching the database object failed
        /// </summary>
        public const int UNABLE_TO_LIST_DB_LIST = 125022;

        /// <summary>
        /// The scenario we deal here is tricky, Say there are three objects to restore of which 1 or 2 objects already exists in destination. Now we cannot revert back reasons stated in DB_OBJECT_RESTORE_FAILED . 
        /// So we have taken an initiative to revert back the status and not an exception. 
        /// This will be acheived only through seperate method which should only be called in case of above scenario.
        /// UI layer should provide Finish button instead of Next button for Export Progress even though its an exception block as we are not restoring rest of the objects.
        /// UI Layer should inform user to browse the backup again or to notify to newly added object always inorder to update the changes in the application
        /// </summary>
        public const int OBJECT_ALREADY_EXISTS = 125023;

        /// <summary>
        /// Database not restored properly, occurs when the SMO interface has missed few object of selected DB. Error message needs to be crafted in better way
        /// </summary>
        public const int ERROR_IN_RESTORE_OBJECT = 125024;

        /// <summary>
        /// If the version of the MDF/LDF is higher than the version of the installed SQL Version, then its not possible to perform Attach DB
        /// </summary>
        public const int SQL_DB_VERSION_INCOMPATIBLE = 125025;

        /// <summary>
        /// Unable to unshare folder in windows server where we shared the DB location
        /// </summary>
        public const int UNABLE_TO_UNSHARE_FOLDER = 125026;

        /// <summary>
        /// Unable to remove user permission in mount volume
        /// </summary>
        public const int UNABLE_TO_REMOVE_USER_PERMISSION = 125027;

        /// <summary>
        /// Empty DB is selected for restore, set them correctly
        /// </summary>
        public const int EMPTY_DATABASE_OBJECT = 125028;

        /// <summary>
        /// Unable to get SMO.Application type to fetch the remote sql instance
        /// </summary>
        public const int UNABLE_TO_GET_SMO_APP_INTERFACE_TO_FETCH_REMOTE_SQL_INSTANCE = 125029;

        /// <summary>
        /// Unable to create the instance for SMO.Appplication type to fetch the remote sql instance
        /// </summary>
        public const int UNABLE_TO_CREATE_INSTANCE_FOR_SMO_APP_TYPE = 125030;

        /// <summary>
        /// Unable to fetch the available sql server in the network
        /// </summary>
        public const int UNABLE_TO_FETCH_AVAILABLE_SQL_SERVER_IN_NETWORK = 125031;

        /// <summary>
        /// Since MDF Path not available in the windows server shared drive
        /// </summary>
        public const int MDF_FILE_PATH_NOT_EXISTS = 125032;

        /// <summary>
        /// Since LDF Path not available in the windows server shared drive
        /// </summary>
        public const int LDF_FILE_PATH_NOT_EXISTS = 125033;

        /// <summary>
        /// Unable to get SMO SqlConnectionInfo type
        /// </summary>
        public const int UNABLE_TO_GET_SERVER_CONN_TYPE = 125034;

        /// <summary>
        /// Empty Server connection object, check them
        /// </summary>
        public const int EMPTY_SERVER_CONN_OBJECT = 125035;

        /// <summary>
        /// Unable to get SMO Server type
        /// </summary>
        public const int UNABLE_TO_GET_SERVER_TYPE = 125036;

        /// <summary>
        /// Unable to get SMO Scripter interface type
        /// </summary>
        public const int UNABLE_TO_GET_SCRIPTER_TYPE = 125037;

        /// <summary>
        /// Empty Scripter Obj interface
        /// </summary>
        public const int EMPTY_SCRIPTER_OBJECT = 125038;

        /// <summary>
        /// Unable to get SMOScriptingOptions interface type
        /// </summary>
        public const int UNABLE_TO_GET_SCRPTING_OPT_TYPE = 125039;

        /// <summary>
        /// Empty ScriptingOptions Obj
        /// </summary>
        public const int EMPTY_SCRIPT_OPT_OBJECT = 125040;

        /// <summary>
        /// Unable to get SMO UrnCollection type
        /// </summary>
        public const int UNABLE_TO_GET_URN_COLLECTION_TYPE = 125041;

        /// <summary>
        /// Empty Urn Collection Obj
        /// </summary>
        public const int EMPTY_URN_COLLECTION_OBJECT = 125042;

        /// <summary>
        /// Selected DB not available in the available server instance
        /// </summary>
        public const int DB_NOT_AVAILABLE_IN_SERVER = 125043;

        /// <summary>
        /// Unable to get SMO Database type
        /// </summary>
        public const int UNABLE_TO_GET_DB_TYPE = 125044;

        /// <summary>
        /// Empty Database Obj
        /// </summary>
        public const int EMPTY_DB_TYPE_OBJECT = 125045;

        /// <summary>
        /// Unable to get SMO Transfer type
        /// </summary>
        public const int UNABLE_TO_GET_TRANSFER_TYPE = 125046;

        /// <summary>
        /// Empty Transfer Obj
        /// </summary>
        public const int EMPTY_TRANSFER_TYPE_OBJECT = 125047;

        /// <summary>
        /// OOPS, overwhelming reason e_code is not used by Client coders which indiactes that there is an issue in addding user permission to MDF
        /// </summary>
        public const int UNABLE_TO_ADD_USER_PERMISSION_TO_FILE = 125048;
    }
}
