/*
 * Holds a location name together with a base image flag kept as text.
 */
namespace AzureInfraLib {
    public class LOCATION {
        public LOCATION() { }
        public string Location { get; set; }
        public string BaseImageFlag { get; set; }
    }
}
