/*
 * Describes a virtual network by name and id, with its subnets kept in a list that starts empty.
 */
using System.Collections.Generic;

namespace AzureInfraLib {
    public class VNETWORK {
        public VNETWORK() { }
        public string vNetworkName { get; set; }
        public string vNetworkId { get; set; }
        public List<SUBNET> SubnetList = new List<SUBNET>();
    }
}
