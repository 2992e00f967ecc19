using System.Collections.Generic;
using System.Linq;
using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Network;
using Azure.ResourceManager.Network.Models;
using Azure.ResourceManager.Storage;
using Azure.ResourceManager.Storage.Models;
using AzureInfraLib;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Azure.Tests
{
    // AzureOperations over the Azure Resource Manager stand-in and its settings beside the dll.
    public class AzureTests
    {
        private const string Sub = "6f1d3a52-0c4e-4b8e-9a57-3f0d2c1b7e41", Tenant = "7a0c9d2e-1b3f-4e5a-8c6d-2f1e0b9a8c7d", Client = "app", Secret = "secret";

        public AzureTests()
        {
            AzureOperations.CreateJsonForAzureSubscriptionAsync(Tenant, Sub, Client, Secret).Wait();
        }

        private static bool Exists(string name, string group, int kind) => AzureOperations.CheckIfResourceExistAsync(name, group, kind).Result;

        [Fact]
        public void A1_SubscriptionOfTheApplication()
        {
            Assert.Equal(Sub, AzureOperations.GetAzureSubscriptionIdByClient(Client, Tenant, Secret));
        }

        [Fact]
        public void A2_SubscriptionsAndResourcesOfARegionAsJson()
        {
            Assert.True(AzureOperations.CreateResourceGroupAsync("a2-rg", "West Europe").Result);
            Assert.True(AzureOperations.CreateStorageAccountAsync("a2store", "a2-rg", "West Europe").Result);
            Assert.True(AzureOperations.CreateVirtualNetworkAsync("a2-vnet", "a2-rg", "West Europe", "a2-subnet").Result);
            Assert.True(AzureOperations.CreateNetworkSecurityGroupAsync("a2-nsg", "a2-rg", "West Europe").Result);

            JToken subscription = JObject.Parse(AzureOperations.CreateJsonForAzureSubscriptionAsync(Tenant, Sub, Client, Secret).Result)["subscriptionDetails"].Single();
            Assert.Equal("Cloud Restore", subscription["SubscriptionName"]);
            Assert.Equal(new[] { "1", "0", "0" }, subscription["Region"].Select(r => (string)r["BaseImageFlag"]));

            JToken resources = JObject.Parse(AzureOperations.CreateJsonForAzureResources(Sub, "West Europe", Client, Secret, Tenant))["resources"];
            JToken group = resources["resourceGroupList"].Single();
            Assert.Equal("a2-rg", group["ResourceGrpName"]);
            Assert.Equal("a2store", group["storageAccountList"].Single()["StorageAccountName"]);
            Assert.Equal("a2-subnet", group["virtualNetworkList"].Single()["SubnetList"].Single()["SubnetName"]);
            Assert.Equal("a2-nsg", group["networkSecurityGroupList"].Single()["Name"]);
            Assert.Equal(3, resources["vmSizeList"].Count());
        }

        [Fact]
        public void A3_RestoreNetworkIsCreatedFoundAndRolledBack()
        {
            // Made before the run: a storage account in another group, and a network with one subnet.
            new StorageManagementClient(Sub, null).StorageAccounts.StartCreateAsync("proxy-rg", "a3taken", new StorageAccountCreateParameters(new Sku(SkuName.StandardLRS), Kind.StorageV2, "East US")).Wait();
            var network = new VirtualNetwork { Location = "East US", AddressSpace = new AddressSpace() };
            network.Subnets.Add(new Subnet { Name = "old", AddressPrefix = "10.0.0.0/24" });
            new NetworkManagementClient(Sub, null).VirtualNetworks.StartCreateOrUpdateAsync("proxy-rg", "a3-old-vnet", network).Wait();

            Assert.True(AzureOperations.CreateResourceGroupAsync("a3-rg", "East US").Result);
            Assert.True(AzureOperations.CreateAzNetwork("a3-vnet", "a3-nic", "a3-subnet", "East US", "a3-rg", "a3-nsg", true));
            Assert.False(AzureOperations.CreateNetworkInterfaceAsync("a3-nic2", "East US", "a3-rg", "a3-vnet", "nosubnet", false).Result);
            // A taken name is created under a new one; a failing create, also as the retry, answers false.
            Assert.True(AzureOperations.CreateStorageAccountAsync("a3taken", "a3-rg", "East US").Result);
            Assert.Matches("^a3taken[0-9a-f]{8}$", AzureOperations.ListStorageAccount("a3-rg", "eastus").Result.Single().StorageAccountName);
            Assert.False(AzureOperations.CreateStorageAccountAsync("a3store", "a3-rg", "Nowhere").Result);
            Assert.False(AzureOperations.CreateStorageAccountAsync("a3taken", "a3-rg", "Nowhere").Result);
            // An existing network gets the caller's subnet, with a free address range, and the network interface goes in it.
            Assert.True(AzureOperations.CreateAzNetwork("a3-vnet", "a3-nic3", "other", "East US", "a3-rg", "a3-nsg", false));
            Assert.Equal(2, AzureOperations.ListVirtualNetworks("a3-rg", "eastus").Result.Single().SubnetList.Select(s => s.Addr).Distinct().Count());
            var created = new[] { ("a3-rg", AzureOperations.AZURE_RESOURCE_GROUP), ("a3-vnet", AzureOperations.AZURE_VIRTUAL_NETWORK),
                ("a3-nic", AzureOperations.AZURE_NETWORK_INTERFACE), ("a3-nsg", AzureOperations.AZURE_NSG), ("a3-nic", AzureOperations.AZURE_PUBLIC_IP) };
            Assert.All(created, c => Assert.True(Exists(c.Item1, "a3-rg", c.Item2)));
            Assert.True(Exists("proxy-rg", "", AzureOperations.AZURE_RESOURCE_GROUP));

            AzureOperations.RollbackChangesAsync().Wait();
            Assert.All(created, c => Assert.False(Exists(c.Item1, "a3-rg", c.Item2)));
            Assert.True(Exists("proxy-rg", "", AzureOperations.AZURE_RESOURCE_GROUP));

            // A run in the existing group adds a subnet to the existing network; its rollback removes that subnet alone.
            Assert.True(AzureOperations.CreateResourceGroupAsync("proxy-rg", "East US").Result);
            Assert.True(AzureOperations.CreateStorageAccountAsync("a3taken", "proxy-rg", "East US").Result);
            Assert.True(AzureOperations.CreateVirtualNetworkAsync("a3-old-vnet", "proxy-rg", "East US", "other").Result);
            AzureOperations.RollbackChangesAsync().Wait();
            Assert.Equal("old", AzureOperations.ListVirtualNetworks("proxy-rg", "eastus").Result.Single().SubnetList.Single().SubnetName);
            Assert.Equal("a3taken", AzureOperations.ListStorageAccount("proxy-rg", "eastus").Result.Single().StorageAccountName);
        }

        [Fact]
        public void A4_VmFromManagedDisksAndProxyDataDiskDetached()
        {
            Assert.True(AzureOperations.CreateResourceGroupAsync("a4-rg", "East US").Result);
            Assert.True(AzureOperations.CreateStorageAccountAsync("a4store", "a4-rg", "East US").Result);
            Assert.True(AzureOperations.CreateAzNetwork("a4-vnet", "a4-nic", "a4-subnet", "East US", "a4-rg", "a4-nsg", true));
            AzureOperations.SetAzureStorageAccountName("a4store");
            AzureOperations.SetTargetResourceGroup("a4-rg");
            // The proxy VM's startup script fetches the installer from where the upload put it; with no upload
            // (Blob Storage is followed, not run) the script extension fails, and so does the proxy VM.
            var proxy = System.Threading.Tasks.Task.Run(() => AzureOperations.CreateProxyVMAsync("a4-proxy", "East US", "a4-rg", "Standard_B2s", "admin", "Pa55word!"));
            AzureOperations.ClearDiskList();
            Assert.True(AzureOperations.CreateManagedDisk("a4-os", "East US", "a4-rg", "https://a4store.blob.core.windows.net/vhds/a4-os.vhd", 127, 2, "StandardSSDLRS"));
            Assert.False(AzureOperations.CreateManagedDisk("a4-bad", "Nowhere", "a4-rg", "", 127, 2, "StandardSSDLRS"));
            // The OS disk as AttachOSDisktoEnableRDP leaves it, and one data disk to import from its VHD.
            AzureOperations.m_OSDiskName = "a4-os";
            AzureOperations.m_OSDiskId = "/subscriptions/" + Sub + "/resourceGroups/a4-rg/providers/Microsoft.Compute/disks/a4-os";
            AzureOperations.SetDiskName("data1.vhd");

            Assert.True(AzureOperations.CreateManagedDiskVM("a4-vm", "East US", "a4-rg", "Standard_D2s_v3", AzureOperations.STANDARD_SSD, 2));
            var machines = new ComputeManagementClient(Sub, null).VirtualMachines;
            var vm = machines.Get("a4-rg", "a4-vm").Value;
            Assert.Contains("/disks/a4-vm_osdisk_", vm.StorageProfile.OsDisk.ManagedDisk.Id);
            Assert.Single(vm.StorageProfile.DataDisks);
            Assert.False(proxy.Result);
            Assert.Equal("Standard_B2s", machines.Get("a4-rg", "a4-proxy").Value.HardwareProfile.VmSize);

            Assert.True(AzureOperations.SetProxyVmAttributes("a4-vm", "a4-rg"));
            // The VHD size check before attaching reads the blob from Blob Storage, which is followed, not run.
            Assert.Equal(-1, AzureOperations.AttachOSDisktoEnableRDP());
            Assert.True(AzureOperations.DetachOSDisktoEnableRDP());
            Assert.Empty(machines.Get("a4-rg", "a4-vm").Value.StorageProfile.DataDisks);
        }

        [Fact]
        public void A5_ProxyVmPoweredOffAndOnFoundByAddressAndDeleted()
        {
            Assert.True(AzureOperations.PowerOffVM("proxy-rg", "proxyvm"));
            Assert.True(AzureOperations.PowerOnVM("proxy-rg", "proxyvm"));
            Assert.Equal("198.51.100.200", AzureOperations.GetDNSNameForVM("proxy-rg", "proxyvm"));
            Assert.Equal("proxyvm.eastus.cloudapp.azure.com", AzureOperations.GetDNSName("proxy-rg", "proxyvm-ip"));
            Assert.True(AzureOperations.GetAzureProxyVMUsingIP("198.51.100.200", "proxyvm", "proxy-rg"));
            Assert.True(AzureOperations.DeleteAzureVM("proxyvm", "proxy-rg", Client, Secret, Tenant, Sub));
            Assert.False(AzureOperations.PowerOnVM("proxy-rg", "proxyvm"));
            Assert.False(AzureOperations.GetAzureProxyVMUsingDBval("proxyvm", "proxy-rg"));
        }

        [Fact]
        public void A6_StorageKeyIsTheAccountsFullKey()
        {
            Assert.True(AzureOperations.CreateResourceGroupAsync("a6-rg", "East US").Result);
            Assert.True(AzureOperations.CreateStorageAccountAsync("a6store", "a6-rg", "East US").Result);
            string key = AzureOperations.GetAzureStorageKey("a6-rg", "a6store");
            Assert.Equal(key, AzureOperations.GetAzureStorageKey("a6-rg", "a6store"));
            Assert.Equal("", AzureOperations.GetAzureStorageKey("a6-rg", "nostore"));
            // Blob Storage is not reached from here, nor is the installer beside the program: the upload fails.
            Assert.False(AzureOperations.UploadVIStoBLobAsync().Result);
        }

        [Fact]
        public void A8_VhdSizeSubnetRangeAndConnectionString()
        {
            Assert.Equal(1048576, AzureOperations.CheckVhdSize(1));
            Assert.Equal(2097152, AzureOperations.CheckVhdSize(2097152));
            var subnets = new List<Subnet> { new Subnet { AddressPrefix = "10.0.0.0/24" }, new Subnet { AddressPrefix = "10.0.1.0/24" } };
            Assert.False(AzureOperations.CheckIfAddressPrefixExists(subnets, "10.0.1.0/24"));
            string range = AzureOperations.GetRandomIpAddress(subnets);
            Assert.Matches(@"^10\.0\.\d+\.0/24$", range);
            Assert.True(AzureOperations.CheckIfAddressPrefixExists(subnets, range));
            Assert.Equal("DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=key;EndpointSuffix=core.windows.net", AzureOperations.GetConnectionString("acct", "key"));
        }
    }
}
