/*
 * Carries a network security group's name and identifier as two strings.
 */
namespace AzureInfraLib {
    public class NETWORKSECURITYGROUP {

        public NETWORKSECURITYGROUP() { }

        public string Name { get; set; }
        public string Id { get; set; }
    }
}
