/*
 * Holds the shared text and codes for an export and restore wizard. It holds header and content
 * string pairs for each wizard screen, and short string codes that Exchandling.GetErrorMessage
 * switches on to build user messages. It also holds two ranges of integer codes. Every member is a
 * public const, so the struct carries no state and the values are compiled into each caller that
 * reads ErrorCode.NAME. The string codes double as case labels in that switch, which is why they
 * must stay const and distinct.
 */
using System;
using System.Linq;

namespace ErrorHandling_Share
{
    /// <summary>
    /// A struct with only const members and no instance fields, so new ErrorCode() or
    /// default(ErrorCode) carries nothing and every value is reached through the type name.
    /// </summary>
    public struct ErrorCode
    {
        // Title and message description for learsqlQdb WIZARD screens
        public const String DSTYPE_HEADER_MSG = "Choose Data Source";
        public const String DSTYPE_CONTENT_MSG = "Select the Data Source from which you want to restore.";
        public const String DBDIRECTORY_HEADER_MSG = "Choose the Data Source Location";
        public const String DBDIRECTORY_CONTENT_MSG = "Choose the location of the backup files to restore from.";
        public const String EXPOPTION_HEADER_MSG = "Choose Restore Type";
        public const String EXPOPTION_CONTENT_MSG = "Choose how you want the data to be restored.";
        public const String EXPTASK_HEADER_MSG = "What to Export";
        public const String EXPTASK_CONTENT_MSG = "Specify if you want to restore just the object schema or include the object data.";
        public const String RESTORETASK_HEADER_MSG = "Specify Object copy method";
        public const String RESTORETASK_CONTENT_MSG = "Determine whether to copy database object schema or data.";
        public const String EXPORTTYPE_HEADER_MSG = "Choose Export Format";
        public const String EXPORTTYPE_CONTENT_MSG = "Specify the format in which you want the Schema/Data to be exported.";
        public const String DESTINATIONSERVER_HEADER_MSG = "Choose the destination database";
        public const String DESTINATIONSERVER_CONTENT_MSG = "Choose the database to which you desire to keep the restore object.";
        public const String EXPORTLOCATION_HEADER_MSG = "Choose the Destination Location";
        public const String EXPORTLOCATION_CONTENT_MSG = "Choose the directory where you want to save the exported data.";
        public const String EXPORTMENU_HEADER_MSG = "Database Object's to export";
        public const String EXPORTMENU_CONTENT_MSG = "Choose the database object's you want to export.";
        public const String RESTOREMENU_HEADER_MSG = "Database Object's to restore";
        public const String RESTOREMENU_CONTENT_MSG = "Choose the database object's you want to restore.";
        /// <summary>
        /// This one review header serves both the export review text and the restore review text
        /// below it, so changing it alters both screens.
        /// </summary>
        public const String REVIEW_HEADER_MSG = "Review";
        public const String EXPREVIEW_CONTENT_MSG = "Review the items selected for export.";
        public const String RESREVIEW_CONTENT_MSG = "Review the items selected for restore.";
        public const String RENAMETBL_HEADER_MSG = "Rename Object's";
        public const String RENAMETBL_CONTENT_MSG = "You can optionally specify a different name to the restored entities.";
        public const String EXPORTPRGS_HEADER_MSG = "Export In Progress";
        public const String EXPORTPRGS_CONTENT_MSG = "Export is currently in progress.Check its status below.";
        public const String RESTOREPRGS_HEADER_MSG = "Restore In Progress";
        public const String RESTOREPRGS_CONTENT_MSG = "Restore is currently in progress.Check its status below.";

        /// <summary>
        /// String codes are a letter prefix (GE, EX, RE) plus three digits; GetErrorMessage uses
        /// these constants as switch case labels, so two with equal values there would not compile,
        /// and changing a value keeps the match because both sides name the constant.
        /// </summary>
        public const String UNABLE_START_WIZARD = "GE001";
        public const String UNABLE_TO_LOAD_MENU = "GE002";
        public const String NO_VALID_MDF_LDF_FILE = "GE004";
        public const String INVALID_DIRECTORY = "GE005";
        public const String UNABLE_TO_LOCATE_FILE = "GE006";
        public const String UNABLE_TO_LOAD_INSTANCE = "GE007";
        /// <summary>
        /// GetErrorMessage gives GE001 to GE007 and GE019 to GE021 plain text, while the other
        /// codes it handles, starting here, get the form "CODE : text", e.g. EX001 yields "EX001 :
        /// The export location looking empty...".
        /// </summary>
        public const String LOAD_EXPORT_LOCATION_FAILED = "GE009";
        public const String EMPTY_EXPORT_LOCATION = "EX001";
        public const String EXPORT_DIRECTORY_NOT_EXISTS = "EX002";
        /// <summary>
        /// GetErrorMessage has no case for this code, so it hands back the bare string "GE011"
        /// unchanged.
        /// </summary>
        public const String EXIT_WIZARD = "GE011";
        public const String UNABLE_TO_FIND_SQL_SERVER = "GE012";
        public const String SIMILAR_DB_AVAILABLE = "GE013";
        public const String UNABLE_TO_CONSTRUCT_GRID = "GE014";
        public const String PROGRESS = "GE015";
        public const String UNABLE_TO_DETACH = "GE016";
        public const String EXPORT_FAILED = "EX003";
        public const String EXCEPTION_IN_RELEASE = "EX005";
        public const String RESTORE_FAILED = "RE001";
        public const String CANNOT_ATTACHDB = "GE017";
        public const String EXCEL_APPLICATION = "GE018";
        /// <summary>
        /// INVALID_MDFFILE and INVALID_LDFFILE are string codes resolved by GetErrorMessage,
        /// distinct from the integer INVALID_MDF_FILE and INVALID_LDF_FILE further down; the names
        /// differ only by an underscore.
        /// </summary>
        public const String INVALID_MDFFILE = "GE019";
        public const String INVALID_LDFFILE = "GE020";
        public const String HIGHER_DB_VERSION = "GE021";

        //ErrorCode's for lerasp & restoreSp exceptions
        public const int DLL_NOT_FOUND = 125001;
        /// <summary>
        /// Integer codes in this group step by one from 125001 through 125036, then come 125043 and
        /// 125048; GetErrorMessage takes only strings, so these go through no lookup in this
        /// document.
        /// </summary>
        public const int SQL_SERVER_UNAVAILABLE = 125002;
        public const int WINDOWS_SERVER_VALIDATION_FAILED = 125003;
        public const int SQL_SERVER_VALIDATION_FAILED = 125004;
        public const int EMPTY_SQL_SERVER_OBJECT = 125005;
        public const int DB_ALREADY_ATTACHED_IN_SQL_SERVER = 125006;
        public const int DB_ATTACH_FAILED = 125007;
        public const int UNABLE_TO_RUN_GUEST_COMMAND = 125008;
        public const int UNABLE_TO_RUN_CMDSHELL_CONFIG_CMD = 125009;
        public const int UNABLE_TO_GET_DRIVELETTERS_FROM_REMOTE_MACHINE = 125010;
        public const int UNABLE_TO_RUN_MOUNT_COMMAND = 125011;
        public const int UNABLE_TO_ADD_GUEST_PERMISSION = 125012;
        public const int UNABLE_TO_SHARE_DIRECTORY = 125013;
        public const int UNABLE_TO_VALIDATE_CREDENTIALS = 125014;
        public const int SOURCE_DIRECTORY_NULL = 125015;
        public const int INVALID_MDF_FILE = 125016;
        public const int INVALID_LDF_FILE = 125017;
        public const int UNABLE_TO_LIST_DB_OBJECTS = 125018;
        public const int UNABLE_TO_RUN_UNMOUNTING_CMD = 125019;
        public const int UNABLE_TO_DETACH_DB = 125020;
        public const int OBJECT_NOT_FOUND = 125021;
        public const int UNABLE_TO_LIST_DB_LIST = 125022;
        public const int OBJECT_ALREADY_EXISTS = 125023;
        public const int ERROR_IN_RESTORE_OBJECT = 125024;
        public const int SQL_DB_VERSION_INCOMPATIBLE = 125025;
        public const int UNABLE_TO_UNSHARE_FOLDER = 125026;
        public const int UNABLE_TO_REMOVE_USER_PERMISSION = 125027;
        public const int EMPTY_DATABASE_OBJECT = 125028;
        public const int UNABLE_TO_GET_SMO_APP_INTERFACE_TO_FETCH_REMOTE_SQL_INSTANCE = 125029;
        public const int UNABLE_TO_CREATE_INSTANCE_FOR_SMO_APP_TYPE = 125030;
        public const int UNABLE_TO_FETCH_AVAILABLE_SQL_SERVER_IN_NETWORK = 125031;
        public const int MDF_FILE_PATH_NOT_EXISTS = 125032;
        public const int LDF_FILE_PATH_NOT_EXISTS = 125033;
        public const int UNABLE_TO_GET_SERVER_CONN_TYPE = 125034;
        public const int EMPTY_SERVER_CONN_OBJECT = 125035;
        public const int UNABLE_TO_GET_SERVER_TYPE = 125036;
        public const int DB_NOT_AVAILABLE_IN_SERVER = 125043;
        public const int UNABLE_TO_ADD_USER_PERMISSION_TO_FILE = 125048;

        /// <summary>
        /// A separate 126000 series stepping by one from 126001 to 126024; because these are const,
        /// a changed value reaches another assembly only after that assembly is rebuilt.
        /// </summary>
        public const int FAILED_TO_CONSTRUCT_CONN_STRING = 126001;
        public const int FAILED_TO_GET_WEB_LIST = 126002;
        public const int FAILED_TO_GET_AVAILABLE_LIBRARIES = 126003;
        public const int FAILED_TO_GET_AVAILABLE_DOC_LIST = 126004;
        public const int FAILED_TO_GET_FULL_SITE_URL = 126005;
        public const int UNABLE_TO_CONNECT_TO_GIVEN_SITE = 126006;
        public const int UNABLE_TO_GET_SP_CONFIGURATION = 126007;
        public const int FAILED_TO_GET_NETWORK_CREDENTAILS = 126008;
        public const int FAILED_TO_GET_FORM_DIGEST_VALUE = 126009;
        public const int EXCEPTION_OCCURED_IN_POST_CALL_REST_API = 126010;
        public const int FAILED_TO_GET_WEB_TEMPLATE_CONF_VALUE = 126011;
        public const int UNABLE_TO_GET_REST_API_CALL = 126012;
        public const int UNABLE_TO_CREATE_SITE_USING_REST_API = 126013;
        public const int UNABLE_TO_GET_SITE = 126014;
        public const int UNABLE_TO_CREATE_LIST_USING_API = 126015;
        public const int UNABLE_TO_CHECK_LIST_EXISTANCE = 126016;
        public const int UNABLE_TO_GET_EXIST_LIVE_FOLDER = 126017;
        public const int UNABLE_TO_CREATE_FOLDER_USING_API = 126018;
        public const int UNABLE_TO_GET_SITE_DETAILS_FROM_DB = 126019;
        public const int UNABLE_TO_GET_ALL_DOCS_LIST_FROM_DB = 126020;
        public const int UNABLE_TO_GET_ALL_LISTS_FROM_DB = 126021;
        public const int UNABLE_TO_GET_SUB_DOCUMENT_LIST_FROM_DB = 126022;
        public const int UNABLE_TO_GET_ATTACHMENT_ID = 126023;
        public const int UNABLE_TO_GET_ATTACHMENTS = 126024;

    }
}
