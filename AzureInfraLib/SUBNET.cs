/*
 * Holds a subnet's name and its address as plain strings.
 */
namespace AzureInfraLib {
    public class SUBNET {
        public SUBNET() { }

        public string SubnetName { get; set; }
        public string Addr { get; set; }
    }
}
