/*
 * Describes a resource group by name and location, and nests its storage accounts, virtual
 * networks and network security groups.
 */
using System.Collections.Generic;

namespace AzureInfraLib {
    public class RESOURCEGROUP {
        public RESOURCEGROUP() { }
        public string ResourceGrpName { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// All three lists start empty, so callers can add entries without creating them first.
        /// </summary>
        public List<STORAGEACCOUNT> storageAccountList = new List<STORAGEACCOUNT>();
        public List<VNETWORK> virtualNetworkList = new List<VNETWORK>();
        public List<NETWORKSECURITYGROUP> networkSecurityGroupList = new List<NETWORKSECURITYGROUP>();
    }
}
