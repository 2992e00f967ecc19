// Stands in for Azure.ResourceManager.Network (preview): NetworkManagementClient with the called operation
// groups and models, kept by the in-memory Resource Manager in Arm.cs. Subnets live inside their network.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Azure.ResourceManager.Network.Models;

namespace Azure.ResourceManager.Network
{
    public class NetworkManagementClient
    {
        public NetworkManagementClient(string subscriptionId, TokenCredential tokenCredential)
        {
            VirtualNetworks = new VirtualNetworksOperations(subscriptionId);
            Subnets = new SubnetsOperations(subscriptionId);
            NetworkSecurityGroups = new NetworkSecurityGroupsOperations(subscriptionId);
            NetworkInterfaces = new NetworkInterfacesOperations(subscriptionId);
            PublicIPAddresses = new PublicIPAddressesOperations(subscriptionId);
        }

        public virtual VirtualNetworksOperations VirtualNetworks { get; }
        public virtual SubnetsOperations Subnets { get; }
        public virtual NetworkSecurityGroupsOperations NetworkSecurityGroups { get; }
        public virtual NetworkInterfacesOperations NetworkInterfaces { get; }
        public virtual PublicIPAddressesOperations PublicIPAddresses { get; }
    }

    public class NetworkInterfacesCreateOrUpdateOperation : ArmOperation<NetworkInterface> { }

    public class VirtualNetworksOperations : ResourceOperations
    {
        internal VirtualNetworksOperations(string subscriptionId) : base(subscriptionId, "Microsoft.Network/virtualNetworks") { }

        public virtual AsyncPageable<VirtualNetwork> ListAsync(string resourceGroupName) => Arm.AsyncPages(List<VirtualNetwork>(resourceGroupName));

        public virtual AsyncPageable<VirtualNetwork> ListAllAsync() => Arm.AsyncPages(List<VirtualNetwork>(null));

        public virtual Task<ArmOperation<VirtualNetwork>> StartCreateOrUpdateAsync(string resourceGroupName, string virtualNetworkName, VirtualNetwork parameters)
            => Task.FromResult(Arm.Done(Save(resourceGroupName, virtualNetworkName, parameters)));

        public virtual Task<ArmOperation<Response>> StartDeleteAsync(string resourceGroupName, string virtualNetworkName) => Task.FromResult(Arm.Done(Delete(resourceGroupName, virtualNetworkName)));

        internal VirtualNetwork Save(string resourceGroupName, string virtualNetworkName, VirtualNetwork network)
        {
            if (network.Subnets.GroupBy(s => s.AddressPrefix).Any(g => g.Count() > 1))
            {
                throw Arm.Fail(400, "NetcfgSubnetRangesOverlap", "Subnets of virtual network '" + virtualNetworkName + "' overlap.");
            }
            foreach (Subnet subnet in network.Subnets)
            {
                subnet.Id = Id(resourceGroupName, virtualNetworkName) + "/subnets/" + subnet.Name;
            }
            return Put(resourceGroupName, virtualNetworkName, network);
        }
    }

    public class SubnetsOperations
    {
        private readonly VirtualNetworksOperations m_Networks;

        internal SubnetsOperations(string subscriptionId)
        {
            m_Networks = new VirtualNetworksOperations(subscriptionId);
        }

        public virtual Task<Response<Subnet>> GetAsync(string resourceGroupName, string virtualNetworkName, string subnetName)
        {
            Subnet subnet = m_Networks.Get<VirtualNetwork>(resourceGroupName, virtualNetworkName).Subnets.FirstOrDefault(s => s.Name == subnetName);
            if (subnet == null)
            {
                throw Arm.Fail(404, "NotFound", "Subnet '" + subnetName + "' of virtual network '" + virtualNetworkName + "' was not found.");
            }
            return Task.FromResult(Arm.Value(subnet));
        }

        public virtual ArmOperation<Subnet> StartCreateOrUpdate(string resourceGroupName, string virtualNetworkName, string subnetName, Subnet subnetParameters)
        {
            VirtualNetwork network = m_Networks.Get<VirtualNetwork>(resourceGroupName, virtualNetworkName);
            subnetParameters.Name = subnetName;
            network.Subnets.Remove(network.Subnets.FirstOrDefault(s => s.Name == subnetName));
            network.Subnets.Add(subnetParameters);
            return Arm.Done(m_Networks.Save(resourceGroupName, virtualNetworkName, network).Subnets.Last());
        }

        public virtual ArmOperation<Response> StartDelete(string resourceGroupName, string virtualNetworkName, string subnetName)
        {
            VirtualNetwork network = m_Networks.Get<VirtualNetwork>(resourceGroupName, virtualNetworkName);
            network.Subnets.Remove(network.Subnets.FirstOrDefault(s => s.Name == subnetName));
            m_Networks.Save(resourceGroupName, virtualNetworkName, network);
            return Arm.Done(Arm.Ok);
        }
    }

    public class NetworkSecurityGroupsOperations : ResourceOperations
    {
        internal NetworkSecurityGroupsOperations(string subscriptionId) : base(subscriptionId, "Microsoft.Network/networkSecurityGroups") { }

        public virtual Pageable<NetworkSecurityGroup> List(string resourceGroupName) => Arm.Pages(List<NetworkSecurityGroup>(resourceGroupName));

        public virtual AsyncPageable<NetworkSecurityGroup> ListAllAsync() => Arm.AsyncPages(List<NetworkSecurityGroup>(null));

        public virtual Task<ArmOperation<NetworkSecurityGroup>> StartCreateOrUpdateAsync(string resourceGroupName, string networkSecurityGroupName, NetworkSecurityGroup parameters)
            => Task.FromResult(Arm.Done(Put(resourceGroupName, networkSecurityGroupName, parameters)));

        public virtual Task<ArmOperation<Response>> StartDeleteAsync(string resourceGroupName, string networkSecurityGroupName) => Task.FromResult(Arm.Done(Delete(resourceGroupName, networkSecurityGroupName)));
    }

    public class NetworkInterfacesOperations : ResourceOperations
    {
        internal NetworkInterfacesOperations(string subscriptionId) : base(subscriptionId, "Microsoft.Network/networkInterfaces") { }

        public virtual Response<NetworkInterface> Get(string resourceGroupName, string networkInterfaceName) => Arm.Value(Get<NetworkInterface>(resourceGroupName, networkInterfaceName));

        public virtual AsyncPageable<NetworkInterface> ListAllAsync() => Arm.AsyncPages(List<NetworkInterface>(null));

        public virtual NetworkInterfacesCreateOrUpdateOperation StartCreateOrUpdate(string resourceGroupName, string networkInterfaceName, NetworkInterface parameters)
            => Arm.Done<NetworkInterfacesCreateOrUpdateOperation, NetworkInterface>(Put(resourceGroupName, networkInterfaceName, parameters));

        public virtual Task<ArmOperation<Response>> StartDeleteAsync(string resourceGroupName, string networkInterfaceName) => Task.FromResult(Arm.Done(Delete(resourceGroupName, networkInterfaceName)));
    }

    public class PublicIPAddressesOperations : ResourceOperations
    {
        private static int s_Allocated;

        internal PublicIPAddressesOperations(string subscriptionId) : base(subscriptionId, "Microsoft.Network/publicIPAddresses") { }

        public virtual Response<PublicIPAddress> Get(string resourceGroupName, string publicIpAddressName) => Arm.Value(Get<PublicIPAddress>(resourceGroupName, publicIpAddressName));

        public virtual AsyncPageable<PublicIPAddress> ListAllAsync() => Arm.AsyncPages(List<PublicIPAddress>(null));

        // A new address comes from the configured range; a DNS label gets its name in the region's zone.
        public virtual ArmOperation<PublicIPAddress> StartCreateOrUpdate(string resourceGroupName, string publicIpAddressName, PublicIPAddress parameters)
        {
            parameters.IpAddress = parameters.IpAddress ?? (string)Arm.Settings["publicIpPrefix"] + Interlocked.Increment(ref s_Allocated);
            if (parameters.DnsSettings?.DomainNameLabel != null)
            {
                parameters.DnsSettings.Fqdn = parameters.DnsSettings.DomainNameLabel + "." + Arm.Norm(parameters.Location) + "." + Arm.Settings["fqdnSuffix"];
            }
            return Arm.Done(Put(resourceGroupName, publicIpAddressName, parameters));
        }

        public virtual Task<ArmOperation<Response>> StartDeleteAsync(string resourceGroupName, string publicIpAddressName) => Task.FromResult(Arm.Done(Delete(resourceGroupName, publicIpAddressName)));
    }
}

namespace Azure.ResourceManager.Network.Models
{
    public enum IPAllocationMethod { Static, Dynamic }
    public enum SecurityRuleAccess { Allow, Deny }
    public enum SecurityRuleDirection { Inbound, Outbound }
    public enum SecurityRuleProtocol { Tcp, Udp, Icmp, Asterisk }

    public class VirtualNetwork : TrackedResource
    {
        public AddressSpace AddressSpace { get; set; }
        public IList<Subnet> Subnets { get; } = new List<Subnet>();
    }

    public class AddressSpace
    {
        public IList<string> AddressPrefixes { get; } = new List<string>();
    }

    public class Subnet
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string AddressPrefix { get; set; }
    }

    public class NetworkSecurityGroup : TrackedResource
    {
        public IList<SecurityRule> SecurityRules { get; } = new List<SecurityRule>();
    }

    public class SecurityRule
    {
        public string Name { get; set; }
        public int? Priority { get; set; }
        public SecurityRuleAccess? Access { get; set; }
        public SecurityRuleDirection? Direction { get; set; }
        public SecurityRuleProtocol? Protocol { get; set; }
        public string SourceAddressPrefix { get; set; }
        public string SourcePortRange { get; set; }
        public string DestinationAddressPrefix { get; set; }
        public string DestinationPortRange { get; set; }
    }

    public class NetworkInterface : TrackedResource
    {
        public IList<NetworkInterfaceIPConfiguration> IpConfigurations { get; } = new List<NetworkInterfaceIPConfiguration>();
    }

    public class NetworkInterfaceIPConfiguration
    {
        public string Name { get; set; }
        public bool? Primary { get; set; }
        public Subnet Subnet { get; set; }
        public IPAllocationMethod? PrivateIPAllocationMethod { get; set; }
        public PublicIPAddress PublicIPAddress { get; set; }
    }

    public class PublicIPAddress : TrackedResource
    {
        public string IpAddress { get; set; }
        public PublicIPAddressDnsSettings DnsSettings { get; set; }
    }

    public class PublicIPAddressDnsSettings
    {
        public string DomainNameLabel { get; set; }
        public string Fqdn { get; set; }
    }
}
