/*
 * Holds an error message string alongside an integer status value.
 */
namespace AzureInfraLib {
    public class FAILED_STATUS {
        public FAILED_STATUS() { }

        public string ErrorMessage { get; set; }
        public int status { get; set; }
    }
}
