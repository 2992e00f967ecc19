/*
 * Static helpers restore virtual machines into Azure using the Azure SDK management clients, the
 * blob storage client, MSAL and a set of PowerShell scripts. A caller first connects, which builds
 * one credential and four management clients in static fields, then lists subscriptions, regions,
 * resource groups and VM sizes as JSON for selection. Later steps create or reuse a resource
 * group, storage account, security group, public IP, virtual network, subnet and network
 * interface, caching each model in a static field and raising an isNew flag so
 * RollbackChangesAsync removes only what this run made. Restored VHD blobs are queued in diskList,
 * index 0 being the OS disk: that disk is imported and attached to a proxy VM, snapshotted, and
 * turned into a managed-disk or VHD-based VM, with later entries attached as data disks. Every
 * method is static and many read fields set by earlier ones, so the call order described in each
 * method's comment matters.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using Azure;
using Azure.Core;
using Azure.Storage;
using Azure.Identity;
using Azure.Storage.Sas;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;

using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Storage;
using Azure.ResourceManager.Network;
using Azure.ResourceManager.Resources;
using Azure.ResourceManager.Compute.Models;
using Azure.ResourceManager.Storage.Models;
using Azure.ResourceManager.Network.Models;
using Azure.ResourceManager.Resources.Models;

using Newtonsoft.Json;
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
using CSLogLib;
using DiscUtils;

namespace AzureInfraLib
{
    /// <summary>
    /// Has no instance members; every method works through the shared static clients, cached
    /// resource models and flags declared below.
    /// </summary>
    public class AzureOperations
    {
        /// <summary>
        /// One logger shared by the whole class; creation, deletion and disk steps report here,
        /// while the listing methods write to the console instead.
        /// </summary>
        private static CSLogLib.CSLog logger = new CSLogLib.CSLog("${basedir}/../log/CloudRestore_log/AzureRestore.log");

        // Define storage operations
        public const int STANDARD_SSD = 1;
        /// <summary>
        /// Storage tier codes passed as StorageAccountType to CreateVM and CreateManagedDiskVM;
        /// STANDARD_SSD is 1, and any value other than 1, 2 or 3 falls back to standard HDD there.
        /// </summary>
        public const int STANDARD_HDD = 2;
        public const int PREMIUM_SSD = 3;

        // Define operations for cleaning up
        public const int AZURE_RESOURCE_GROUP = 1;
        /// <summary>
        /// Codes for the resourceType switch in CheckIfResourceExistAsync; a code outside 1 to 8
        /// matches no case and the method reports that the resource does not exist.
        /// </summary>
        public const int AZURE_STORAGE_ACCOUNT = 2;
        public const int AZURE_VIRTUAL_NETWORK = 3;
        public const int AZURE_NETWORK_INTERFACE = 4;
        public const int AZURE_NSG = 5;
        public const int AZURE_SUBNET = 6;
        public const int AZURE_PUBLIC_IP = 7;
        public const int AZURE_VM = 8;

        //AZURE REST Client variables
        private static VirtualNetwork m_VirtualNetwork;
        /// <summary>
        /// Models of resources created or found in the current run. CheckIfResourceExistAsync and
        /// the Create*Async methods overwrite them, and the rollback delete helpers, proxy VM
        /// creation and disk attach steps read them, so each holds the result of the latest call
        /// that set it.
        /// </summary>
        private static PublicIPAddress m_PublicIP;
        private static Disk m_managedDisk;
        private static NetworkInterface m_NetworkInterface;
        private static ResourceGroup m_ResourceGroup;
        private static VirtualMachine m_VirtualMachine;
        private static VirtualMachine m_AzProxyVirtualMachine;
        private static NetworkSecurityGroup m_NetworkSecurityGroup;
        private static StorageAccount m_StorageAccount;
        private static Subnet m_Subnet;

        //CSInfraops.xml string
        public static string m_StorageAccountName = "";
        /// <summary>
        /// Together with m_StorageAccountName this key signs every blob request;
        /// GetAzureStorageKeyAsync fills it with the first key that has full permission on the
        /// account.
        /// </summary>
        public static string m_StorageAccessKey = "";
        /// <summary>
        /// Holds a bare container name when set through SetAzureContainer, but
        /// UploadFileToBlobAsync replaces it with the container's full URI.
        /// </summary>
        public static string m_StorageContainer = "";

        //Mention the target azure resource group to which the VM needs to be restored
        public static string m_TargetResourceGroup = "";

        //CSAzureDriver.xml file string
        private const string ACCOUNTKEY = "";
        private const string LOCALFILE = "";

        //ClientSecretCredential object. Loads the azure application id, tenant id and client secret
        private static ClientSecretCredential m_AzureCredential;

        //StorageManagementClient Object
        private static StorageManagementClient m_StorageClient;

        //ComputeManagementClient Object
        private static ComputeManagementClient m_ComputeClient;

        //ResourcesManagementClient Object
        private static ResourcesManagementClient m_ResourcesClient;

        //NetworkManagementClient Object
        private static NetworkManagementClient m_NetworkClient;
        /// <summary>
        /// Subscription the clients were built for; GetAzureSubscriptionIdByClient also overwrites
        /// it with the last subscription it lists.
        /// </summary>
        private static string m_SubscriptionId;

        //BlobContainerClient object
        public static BlobContainerClient m_BlobContainerClient;

        //SytemexAzureApp variables
        public static string m_ProxyVmName;
        /// <summary>
        /// Proxy VM descriptors filled by SetProxyVmAttributes, GetAzureVMDetails or
        /// CreateAzureProxyVM once the proxy VM is known.
        /// </summary>
        public static string m_ProxyVmId;
        public static string m_ProxyRegion;
        public static string m_ProxySubscriptionId;
        public static string m_ProxyStorageAccount;
        public static string m_ProxyVmSize;
        public static string m_ProxyVirtualNetwork;
        public static string m_ProxyResourceGroup;

        //Other variables
        public static string m_OSDiskId;
        /// <summary>
        /// Name and resource id of the temporary managed disk that AttachOSDisktoEnableRDP imports
        /// from the OS VHD; CopyManagedDiskDataToVHD snapshots the disk with this id, and both VM
        /// creation paths delete the disk with this name when they finish.
        /// </summary>
        public static string m_OSDiskName;
        /// <summary>
        /// Set by CopyManagedDiskDataToVHD; CreateManagedDiskVM copies its OS disk from this
        /// snapshot and then deletes it.
        /// </summary>
        public static string m_snapShotName;
        /// <summary>
        /// The isNew flags turn true only when the matching create method made a new resource
        /// (CreateResourceGroupAsync also sets its flag false when reusing); RollbackChangesAsync
        /// deletes just the flagged resources and then clears all seven.
        /// </summary>
        private static bool isNewResourceGroup = false;
        private static bool isNewStorageAccount = false;
        private static bool isNewNetworkSecurityGroup = false;
        private static bool isNewVirtualNetwork = false;
        private static bool isNewSubnet = false;
        private static bool isNewNetworkInterface = false;
        private static bool isNewPublicIP = false;

        /// <summary>
        /// Used both as the local installer file name under the packages folder and as the blob
        /// name it is uploaded under.
        /// </summary>
        private static readonly string VIS_version = "SytemexIntegrationService_5_0_0_0.exe";
        /// <summary>
        /// Prefix handed to UploadFileToBlobAsync, which derives the actual container name from it.
        /// </summary>
        private static readonly string VIS_containerName = "vembuintegrationservices";

        //CUSTOM SCRIPT EXTENSION ARGS
        private static readonly string windowsCustomScriptExtensionName = "SytemexCustomScriptExtension";
        /// <summary>
        /// Publisher, type and handler version of the Custom Script Extension that
        /// CreateProxyVMAsync installs on the proxy VM to fetch and run the installer.
        /// </summary>
        private static readonly string windowsCustomScriptExtensionPublisherName = "Microsoft.Compute";
        private static readonly string windowsCustomScriptExtensionTypeName = "CustomScriptExtension";
        private static readonly string windowsCustomScriptExtensionVersionName = "1.10";
        /// <summary>
        /// Ordered disk entries of the VM being restored. Index 0 is treated as the OS disk and
        /// every later index as a data disk whose LUN equals its index; SetDiskName appends,
        /// ClearDiskList empties it, and CreateManagedDisk also appends the new disk's resource id.
        /// </summary>
        private static List<string> diskList = new List<string>();

        /// <summary>
        /// One-element list given to the script extension as fileUris. Static initialisers run in
        /// declaration order, so this starts as a slash plus the installer name with an empty
        /// container; element 0 only points at a real blob after UploadFileToBlobAsync rewrites it.
        /// </summary>
        private static List<string> VISWindowsInstallScriptFileUris = new List<string>()
        {
            { $"{m_StorageContainer}/{VIS_version}" }
        };


        /// <summary>
        /// Initiate a azure client for management
        /// </summary>
        /// <param name="_tenantName">MSA tenantId for the azure account</param>
        /// <param name="_subscriptionId">Subscription Id of the azure account</param>
        /// <param name="_clientId">ApplicationId of Azure AD application</param>
        /// <param name="_clientSecret">SecretKey of Azure AD application</param>
        static void SetAzureClient(string _tenantName, string _subscriptionId, string _clientId, string _clientSecret)
        {
            // Builds one ClientSecretCredential and the storage, compute, network and resources
            // clients for the subscription, replacing whatever a previous call left in the static
            // fields. Creating them sends no request, so wrong credentials only show up on the
            // first call to Azure. The TLS line makes ServicePointManager-based connections in
            // this process use TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            m_SubscriptionId = _subscriptionId;
            m_AzureCredential = new ClientSecretCredential(_tenantName, _clientId, _clientSecret);
            m_StorageClient = new StorageManagementClient(_subscriptionId, m_AzureCredential);
            m_ComputeClient = new ComputeManagementClient(_subscriptionId, m_AzureCredential);
            m_NetworkClient = new NetworkManagementClient(_subscriptionId, m_AzureCredential);
            m_ResourcesClient = new ResourcesManagementClient(_subscriptionId, m_AzureCredential);
        }

        #region CLOUD CONNECTIVITY USING AD APPLICATION
        /// <summary>
        /// Returns true only when a token for the management scope can be obtained, because
        /// requesting a token is the first step that actually checks the tenant, client id and
        /// secret; any exception, including AuthenticationFailedException, is printed and becomes
        /// false. The clients stay assigned even when validation fails.
        /// </summary>
        public static bool ConnectAzureUsingClientSecret(string _clientId, string _clientSecret, string _tenantName, string _subscriptionId)
        {
            try
            {
                SetAzureClient(_tenantName, _subscriptionId, _clientId, _clientSecret);
                // Get Access Token to validate the credentials provided.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Resource Manager scope, the same audience the management clients request tokens
                // for.
                TokenRequestContext trc = new TokenRequestContext(new[] { "https://management.azure.com/.default" });
                Console.WriteLine(trc.Scopes);

                // The token is not kept; the clients request their own when they make calls, so
                // this only proves the credentials work.
                AccessToken pRequestToken = m_AzureCredential.GetToken(trc);
                Console.WriteLine(pRequestToken.ExpiresOn.LocalDateTime);
            }
            catch (AuthenticationFailedException authEx)
            {
                Console.WriteLine("Failed to authenticate azure :: " + authEx.Message);
                return false;

            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Failed to authenticate azure :: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Get subscription id of the credentials provided.
        /// </summary>
        /// <param name="clientId">App ID of Azure AD Application</param>
        /// <param name="tenantId">AD Tenant Id where the AD application is created</param>
        /// <param name="clientSecret">Secret Key of Azure AD Application</param>
        /// <returns>return subscription id if execution is success.</returns>
        public static string GetAzureSubscriptionIdByClient(string clientId, string tenantId, string clientSecret)
        {
            // Authenticates with the given application credentials and returns a subscription id,
            // or one of the marker strings NO_SUBSCRIPTION_AVAILABLE or AUTHENTICATION_FAILED. The
            // resources client is given an empty subscription id because listing subscriptions is
            // not scoped to one.
            string subscriptionId = "";
            try
            {
                m_AzureCredential = new ClientSecretCredential(tenantId, clientId, clientSecret);
                m_ResourcesClient = new ResourcesManagementClient("", m_AzureCredential);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                Azure.Pageable<Subscription> subscriptions = m_ResourcesClient.Subscriptions.List();
                // Each iteration overwrites the result, so with several subscriptions the last one
                // listed is returned and also stored in m_SubscriptionId.
                foreach (var subscription in subscriptions)
                {
                    subscriptionId = subscription.SubscriptionId;
                    m_SubscriptionId = subscriptionId;
                }
                // With zero subscriptions the loop never assigns, subscriptionId stays empty, and
                // the marker string is returned instead.
                if ((subscriptions.Count()) == 0)
                {
                    logger.Error("No Subscription found for the azure account.");
                    return "NO_SUBSCRIPTION_AVAILABLE";
                }
            }
            catch (System.Exception ex)
            {
                // Catch any exceptions
                Console.WriteLine(ex);
                // Every failure, network errors included, is reported with the same authentication
                // marker.
                logger.Error("Failed to Authenticate the Azure AD Application credentials.");
                return "AUTHENTICATION_FAILED";
            }
            return subscriptionId;
        }
        #endregion

        #region CLOUD RESOURCE LIST

        /// <summary>
        /// List all virtual networks in azure account in the selected subscription id & region
        /// </summary>
        /// <param name="resourceGroupName">azure resource group name</param>
        /// <param name="location">azure region/location name</param>
        public static async Task<List<VNETWORK>> ListVirtualNetworks(string resourceGroupName, string location)
        {
            // Lists the group's virtual networks, keeps those whose Location equals the given
            // string exactly, and copies id, name and each subnet's name and address prefix into
            // VNETWORK objects. The comparison is case-sensitive against the ARM form such as
            // eastus, which is what CreateJsonForAzureResources passes. Any error returns the
            // networks gathered so far instead of throwing.
            VirtualNetworksOperations virtualNetworksClient = m_NetworkClient.VirtualNetworks;

            List<VNETWORK> vnetList = new List<VNETWORK>();

            // Get all virtual networks in the resource group
            try
            {
                // The pageable fetches lazily; each page is requested as the await foreach loop
                // reaches it.
                AsyncPageable<VirtualNetwork> response = virtualNetworksClient.ListAsync(resourceGroupName);
                await foreach (VirtualNetwork vnet in response)
                {
                    if (vnet.Location == location)
                    {
                        VNETWORK vnetObj = new VNETWORK();
                        Console.WriteLine("VNET :: " + vnet.Name);
                        vnetObj.vNetworkId = vnet.Id;
                        vnetObj.vNetworkName = vnet.Name;
                        foreach (var sn in vnet.Subnets)
                        {
                            SUBNET subNet = new SUBNET();
                            subNet.SubnetName = sn.Name;
                            subNet.Addr = sn.AddressPrefix;
                            vnetObj.SubnetList.Add(subNet);
                        }
                        vnetList.Add(vnetObj);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to list virtual account. Ex - " + ex.Message);
                return vnetList;
            }
            return vnetList;
        }

        /// <summary>
        /// List all azure network security group in the selected azure account in the selected subscription id & region
        /// </summary>
        /// <param name="resourceGroupName">azure resource group name</param>
        /// <param name="location">azure region/location name</param>
        public async static Task<List<NETWORKSECURITYGROUP>> ListNetworkSecurityGroup(string resourceGroupName, string location)
        {
            // Same filter-and-copy pattern as ListVirtualNetworks, keeping only name and id of
            // each security group. Paging here is synchronous and nothing is awaited, so the
            // returned task is already complete when the method returns.
            NetworkSecurityGroupsOperations networkSecurityClient = m_NetworkClient.NetworkSecurityGroups;
            List<NETWORKSECURITYGROUP> nsgList = new List<NETWORKSECURITYGROUP>();
            try
            {
                Azure.Pageable<NetworkSecurityGroup> response = networkSecurityClient.List(resourceGroupName);
                foreach (var group in response)
                {
                    if (group.Location == location)
                    {
                        NETWORKSECURITYGROUP nsgObj = new NETWORKSECURITYGROUP();
                        Console.WriteLine("NSG :: " + group.Name);
                        nsgObj.Name = group.Name;
                        nsgObj.Id = group.Id;
                        nsgList.Add(nsgObj);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to list storage account. Ex - " + ex.Message);
                return nsgList;
            }
            return nsgList;
        }

        /// <summary>
        /// List all azure resource group in the selected azure account in the selected subscription id & region
        /// </summary>
        /// <param name="subscriptionId">subscription id of the azure account</param>
        /// <param name="location">azure region/location name</param>
        public static async Task<List<RESOURCEGROUP>> ListResourceGroups(string subscriptionId, string location)
        {
            // Builds the resource tree for one region: every group in the subscription whose
            // location matches gets its storage accounts, virtual networks and security groups
            // filled in by the three list methods. Those inner calls are blocked on with Wait
            // inside the async loop, so groups are handled one at a time and the thread is held
            // during each inner listing. Errors return the groups collected so far.
            ResourceGroupsOperations resourceGroupClient = m_ResourcesClient.ResourceGroups;

            List<RESOURCEGROUP> resourceListObj = new List<RESOURCEGROUP>();

            // Get all resource group in the subscription
            try
            {
                // Null filter and null top list every group in the subscription.
                AsyncPageable<ResourceGroup> response = resourceGroupClient.ListAsync(null, null);
                await foreach (ResourceGroup resGroup in response)
                {
                    if (resGroup.Location == location)
                    {
                        RESOURCEGROUP resObj = new RESOURCEGROUP();
                        Console.WriteLine("Resourec :: " + resGroup.Name);
                        resObj.ResourceGrpName = resGroup.Name;
                        resObj.Location = resGroup.Location;
                        // Each inner list method catches its own errors and returns a partial
                        // list, so a service failure inside one shows up as a short or empty list
                        // rather than as an exception here.
                        Task<List<STORAGEACCOUNT>> storeObjTask = ListStorageAccount(resGroup.Name, location);
                        storeObjTask.Wait();
                        resObj.storageAccountList = storeObjTask.Result;

                        Task<List<VNETWORK>> vnetObjTask = ListVirtualNetworks(resGroup.Name, location);
                        vnetObjTask.Wait();
                        resObj.virtualNetworkList = vnetObjTask.Result;

                        Task<List<NETWORKSECURITYGROUP>> networkSecurityObjTask = ListNetworkSecurityGroup(resGroup.Name, location);
                        networkSecurityObjTask.Wait();
                        resObj.networkSecurityGroupList = networkSecurityObjTask.Result;

                        resourceListObj.Add(resObj);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to list resource group. Ex - " + ex.Message);
                return resourceListObj;
            }
            return resourceListObj;
        }

        /// <summary>
        /// List all storage account in the selected azure account in the selected subscription id & region
        /// </summary>
        /// <param name="location">azure region/location name</param>
        public static async Task<List<STORAGEACCOUNT>> ListStorageAccount(string resourceGroupName, string location)
        {
            // Lists storage accounts in the group that sit in the given region, copying name,
            // kind, location and SKU name and tier as strings. Errors yield the accounts gathered
            // so far.
            StorageAccountsOperations storageAccountsClient = m_StorageClient.StorageAccounts;

            List<STORAGEACCOUNT> storageAccList = new List<STORAGEACCOUNT>();

            try
            {
                AsyncPageable<StorageAccount> response = storageAccountsClient.ListByResourceGroupAsync(resourceGroupName);
                await foreach (StorageAccount storageAcc in response)
                {
                    if (storageAcc.Location == location)
                    {
                        STORAGEACCOUNT storageAccObj = new STORAGEACCOUNT();
                        Console.WriteLine("Storage :: " + storageAcc.Name);
                        storageAccObj.StorageAccountName = storageAcc.Name;
                        Console.WriteLine("name ::" + storageAcc.Name);
                        // Kind and SKU values are stored through ToString, so the JSON carries
                        // their text forms.
                        storageAccObj.Kind = storageAcc.Kind.ToString();
                        Console.WriteLine("kind ::" + storageAcc.Kind.ToString());
                        storageAccObj.Location = storageAcc.Location;
                        Console.WriteLine("location ::" + storageAcc.Location);
                        STORAGESKU skuVal = new STORAGESKU();
                        skuVal.Name = storageAcc.Sku.Name.ToString();
                        skuVal.Tier = storageAcc.Sku.Tier.ToString();
                        storageAccObj.Sku = skuVal;
                        storageAccList.Add(storageAccObj);
                        
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to list storage account. Ex - " + ex.Message);
                return storageAccList;
            }
            return storageAccList;
        }

        /// <summary>
        /// List all available virtual network sizes in the selected azure account in the selected subscription id & region
        /// </summary>
        /// <param name="location">azure region/location name</param>
        /// <param name="subscriptionId">subscription id of the azure account</param>
        public static async Task<List<VMSIZE>> ListAzureVMSizes(string subscriptionId, string location)
        {
            // Lists the VM sizes offered in the region with memory in MB, core count and maximum
            // data disk count; sizes depend on the region, and the subscription comes from the
            // compute client. Errors return the sizes read so far.
            VirtualMachineSizesOperations virtualMachineSizesClient = m_ComputeClient.VirtualMachineSizes;
            List<VMSIZE> vmSizeList = new List<VMSIZE>();

            try
            {
                Console.WriteLine("List Size in location : " + location);
                AsyncPageable<VirtualMachineSize> response = virtualMachineSizesClient.ListAsync(location);
                await foreach (VirtualMachineSize vmSize in response)
                {
                    VMSIZE vmSizeObj = new VMSIZE();
                    vmSizeObj.VmSizeName = vmSize.Name;
                    // Reading Value throws when the service omits a figure; that ends the listing
                    // in the catch with the sizes collected up to this entry.
                    vmSizeObj.Memory = vmSize.MemoryInMB.Value;
                    vmSizeObj.Cores = vmSize.NumberOfCores.Value;
                    vmSizeObj.MaxDataDiskCount = vmSize.MaxDataDiskCount.Value;
                    vmSizeList.Add(vmSizeObj);
                }
                Console.WriteLine("List Size. ");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to list vm sizes. Ex - " + ex.Message);
                return vmSizeList;
            }
            return vmSizeList;
        }

        /// <summary>
        /// List all subscription and location (list of regions) where the virtual machines sizes are available.
        /// </summary>
        public static async Task<List<SUBSCRIPTION>> ListAzureSubscription()
        {
            // Lists every subscription visible to the credential and, for each, every location by
            // display name, nesting them as SUBSCRIPTION objects with a Region list. Unlike the
            // other list methods it rethrows errors, which CreateJsonForAzureSubscriptionAsync
            // turns into a failure JSON.
            List<SUBSCRIPTION> subObjList = new List<SUBSCRIPTION>();
            try
            {
                SubscriptionsOperations subGroup = m_ResourcesClient.Subscriptions;
                string subId = "";

                Console.WriteLine("List Subscription : ");
                AsyncPageable<Subscription> response = subGroup.ListAsync();
                await foreach (Subscription sub in response)
                {
                    SUBSCRIPTION subObj = new SUBSCRIPTION();
                    subId = sub.SubscriptionId;
                    subObj.SubscriptionName = sub.DisplayName;
                    subObj.SubscriptionId = sub.SubscriptionId;
                    // State.Value throws if the service returns no state; the enum is stored as
                    // its integer value.
                    subObj.State = (int)sub.State.Value;
                    Console.WriteLine("SUBSCRIPTION ID :: -->>> " + subObj.SubscriptionId);
                    // Locations are listed per subscription, so a tenant with several
                    // subscriptions makes one location listing each.
                    var locationList = subGroup.ListLocationsAsync(subId);
                    await foreach (Location loc in locationList)
                    {
                        LOCATION locObj = new LOCATION();
                        locObj.Location = loc.DisplayName;
                        // BaseImageFlag is "1" only for the region whose display name is exactly
                        // East US and "0" for every other region.
                        if (locObj.Location == "East US")
                        {
                            locObj.BaseImageFlag = "1";
                        }
                        else
                        {
                            locObj.BaseImageFlag = "0";
                        }
                        subObj.Region.Add(locObj);
                    }
                    subObjList.Add(subObj);
                }
                Console.WriteLine("List Subscription. ");

            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to list azure subscription. Ex - " + ex.Message);
                throw ex;
            }
            return subObjList;

        }

        #endregion

        #region Set required azure objects
        /// <summary>
        /// Plain setter with no validation that always returns true; the name is read by the key,
        /// blob path, disk and VHD steps.
        /// </summary>
        public static bool SetAzureStorageAccountName(string storageName)
        {
            m_StorageAccountName = storageName;
            return true;
        }

        /// <summary>
        /// Sets the container name read by ConstructOSBlobPath and CopyManagedDiskDataToVHD; a
        /// later UploadFileToBlobAsync replaces it with a full URI.
        /// </summary>
        public static bool SetAzureContainer(string container)
        {
            m_StorageContainer = container;
            return true;
        }

        /// <summary>
        /// Group read by AttachOSDisktoEnableRDP for the storage account lookup, the VHD resize and
        /// the imported OS disk.
        /// </summary>
        public static bool SetTargetResourceGroup(string resourceGroup)
        {
            m_TargetResourceGroup = resourceGroup;
            return true;
        }

        /// <summary>
        /// Loads the proxy VM model into m_AzProxyVirtualMachine, which AttachOSDisktoEnableRDP and
        /// DetachOSDisktoEnableRDP later edit and send back. The Response from Get converts
        /// implicitly to the model. Needs m_ComputeClient from an earlier connect; the SDK's Get
        /// throws for a missing VM rather than returning null, and that exception leaves this
        /// method.
        /// </summary>
        public static bool SetProxyVmAttributes(string proxyVmName, string proxyResourceGroup)
        {
            m_ProxyVmName = proxyVmName;
            m_ProxyResourceGroup = proxyResourceGroup;
            m_AzProxyVirtualMachine = m_ComputeClient.VirtualMachines.Get(m_ProxyResourceGroup, m_ProxyVmName);
            if (m_AzProxyVirtualMachine == null)
            {
                logger.Error("Failed to Set ProxyVM in Azure....");
                return false;
            }
            // Name, resource id and region are copied from the fetched model so the fields hold
            // Azure's values.
            m_ProxyVmName = m_AzProxyVirtualMachine.Name;
            m_ProxyVmId = m_AzProxyVirtualMachine.Id;
            m_ProxyRegion = m_AzProxyVirtualMachine.Location;
            return true;
        }
        #endregion

        #region Azure Storage Access Key and Block Checks

        /// <summary>
        /// Synchronous wrapper over GetAzureStorageKeyAsync: returns the stored access key on
        /// success and an empty string on failure. If the account has no key with full permission,
        /// the async call still reports success and whatever key was stored before is returned.
        /// </summary>
        public static string GetAzureStorageKey(string resourceGroup, string storageName)
        {
            string key = "";
            logger.Info("STORAGE NAME :: " + storageName);
            try
            {
                Task<bool> storageKeyTask = GetAzureStorageKeyAsync(resourceGroup, storageName);
                storageKeyTask.Wait();
                if (storageKeyTask.Result)
                {
                    key = m_StorageAccessKey;
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to connect to azure storage... Ex - " + ex.Message);
                return "";
            }
            return key;
        }

        /// <summary>
        /// Fetch the azure storage account key from selected azure storage account
        /// </summary>
        /// <param name="storageName">azure storage account name</param>
        public static async Task<bool> GetAzureStorageKeyAsync(string resourceGroup, string storageName)
        {
            // Reads the account's keys and stores the first one with Full permission in
            // m_StorageAccessKey, also setting m_StorageAccountName, so later blob, VHD and
            // extension calls use this account. Returns false only when listing the keys throws,
            // for example when the account does not exist in that group.
            try
            {
                m_StorageAccountName = storageName;
                logger.Info("Connecting to Azure Storage Account: " + m_StorageAccountName);
                StorageAccountsOperations storageAccountsClient = m_StorageClient.StorageAccounts;
                logger.Info("Fetching azure storage account access Key. ");

                Response<StorageAccountListKeysResult> keysResponse = await storageAccountsClient.ListKeysAsync(resourceGroup, m_StorageAccountName);
                // Keys are checked in the order returned and the loop stops at the first
                // full-permission key.
                foreach (var data in keysResponse.Value.Keys)
                {
                    if (data.Permissions == KeyPermission.Full)
                    {
                        m_StorageAccessKey = data.Value;
                        logger.Info("azure storage access key assigned.");
                        break;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to connect to azure storage. Ex - " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Upload the file to azure blob
        /// </summary>
        /// <param name="packagePath">file patch which needs to be uploaded to azure block</param>
        /// <param name="_blobName">name of the blob in which the file needs to get uploaded - Optional</param>
        /// <param name="_containerName">Azure storage container name - Optional</param>
        public static async Task<bool> UploadFileToBlobAsync(string packagePath, string _blobName = "", string _containerName = "")
        {
            // Creates a container under a generated name, uploads one local file into it as a
            // blob, and makes that container the current one: m_BlobContainerClient,
            // m_StorageContainer and the installer URI used by the script extension all point at
            // it afterwards. m_StorageAccountName and m_StorageAccessKey must be set first,
            // usually by GetAzureStorageKeyAsync. Any error, such as a missing file or rejected
            // key, returns false.
            if (_containerName.Length > 0)
            {
                // The name always comes from ResourceNamer.RandomResourceName: the caller's name
                // as prefix with length 30, or a fixed prefix with length 15 when none is given.
                _containerName = ResourceNamer.RandomResourceName(_containerName, 30);
            }
            else
            {
                _containerName = ResourceNamer.RandomResourceName("vembufiles", 15);
            }
            logger.Info("Creating Container.... name: " + _containerName);
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                BlobClientOptions blobClientOptions = new BlobClientOptions(BlobClientOptions.ServiceVersion.V2020_08_04);
                // Retries are turned off and the network timeout raised to ten days, so a large
                // upload is neither resent nor cut off by the default timeout.
                blobClientOptions.Retry.MaxRetries = 0;
                blobClientOptions.Retry.NetworkTimeout = TimeSpan.FromDays(10);
                StorageSharedKeyCredential storageSharedKeyCredential = new StorageSharedKeyCredential(m_StorageAccountName, m_StorageAccessKey);
                // The container URI is the account's blob endpoint with the container name as a
                // relative path; the shared key credential signs each request.
                m_BlobContainerClient = new BlobContainerClient(
                        new Uri(
                                new Uri($"https://{m_StorageAccountName}.blob.core.windows.net")
                               , new Uri(_containerName, UriKind.Relative))
                               , storageSharedKeyCredential
                               , blobClientOptions);

                // PublicAccessType.BlobContainer makes the container and its blobs readable
                // without credentials; an existing container is left unchanged.
                await m_BlobContainerClient.CreateIfNotExistsAsync(PublicAccessType.BlobContainer);

                // From here on m_StorageContainer holds a full URI rather than a bare container
                // name.
                m_StorageContainer = m_BlobContainerClient.Uri.ToString();

                // The script extension downloads from this element, so it has to be rewritten
                // before CreateProxyVMAsync builds the extension settings.
                VISWindowsInstallScriptFileUris[0] = m_StorageContainer + "/" + VIS_version;

                //FOR DEBUG PURPOSE 
                await foreach (BlobItem blob in m_BlobContainerClient.GetBlobsAsync())
                {
                    // Lists the container's blobs only so they appear in the log; a freshly
                    // created container lists nothing.
                    logger.Info("BLOB :: " + blob.Name);
                }

                logger.Info("Storage Container - " + m_StorageContainer);
                logger.Info("Uploading file ... " + _blobName + " .... TIME : " + DateTime.Now.ToString());
                // FileMode.Open throws if packagePath does not exist; the catch below reports that
                // as false.
                using (FileStream uploadFileStream = File.Open(packagePath, FileMode.Open))
                {
                    // UploadBlob is the synchronous call, so the upload holds the calling thread
                    // until the whole file is sent; it does not overwrite a blob that already has
                    // this name.
                    BlobContentInfo blob = m_BlobContainerClient.UploadBlob(_blobName, uploadFileStream);
                    logger.Info("SQN :: " + blob.BlobSequenceNumber);
                }
                logger.Info("File Uploaded .... TIME : " + DateTime.Now.ToString());
            }
            catch (Exception ex)
            {
                logger.Error("FAILED TIME : " + DateTime.Now.ToString());
                logger.Error("Error Uploading file to container. -ex:\n" + ex.Message);
                logger.Error("Error Uploading file to container. -ex:\n" + ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Delete the storage container/blob container using blob storage connection client.
        /// </summary>
        public static async Task<bool> DeleteContainer()
        {
            // Deletes the container from the latest UploadFileToBlobAsync; with no prior upload
            // m_BlobContainerClient is null and the resulting exception yields false. A container
            // that is already gone counts as success.
            try
            {
                logger.Info("Deleting Container : " + m_BlobContainerClient.Name);
                await m_BlobContainerClient.DeleteIfExistsAsync();
                logger.Info("Container deleted. ");
            }
            catch (Exception ex)
            {
                logger.Error("Failed to delete storage account. Ex - " + ex.Message);
                return false;
            }
            return true;
        }
        #endregion

        #region AZURE VM DELETION
        /// <summary>
        /// Rebuilds the clients from the given credentials, then deallocates and deletes the VM,
        /// blocking on each long-running operation until Azure reports completion. Deallocation
        /// always finishes before deletion starts, and any failure, including a missing VM, returns
        /// false.
        /// </summary>
        public static bool DeleteAzureVM(string virtualMachineName, string resourceGroupName, string clientId, string clientSecret, string tenantId, string subscriptionId)
        {
            try
            {
                SetAzureClient(tenantId, subscriptionId, clientId, clientSecret);

                // Result and Wait block on the async start and completion; failures arrive wrapped
                // in AggregateException, whose message is what gets logged.
                m_ComputeClient.VirtualMachines.StartDeallocateAsync(resourceGroupName, virtualMachineName).Result.WaitForCompletionAsync().AsTask().Wait();
                m_ComputeClient.VirtualMachines.StartDeleteAsync(resourceGroupName, virtualMachineName).Result.WaitForCompletionAsync().AsTask().Wait();
                logger.Info("Azure VM deleted successfuly. :" + virtualMachineName);
            }
            catch (System.Exception ex)
            {
                logger.Error("DeleteAzureVM :: failed ex :" + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Power OFF azure virtual machine.
        /// </summary>
        /// <param name="_virtualMachine">virtual machine model object</param>
        public static async Task<bool> PowerOFFAzureVM(VirtualMachine _virtualMachine)
        {
            // Deallocates the given VM and waits for completion. The group comes from
            // m_ResourceGroup, so it has to name the VM's group, as it does after
            // CreateResourceGroupAsync in the proxy VM flow; a null field or different group ends
            // in the catch and returns false.
            try
            {
                VirtualMachinesOperations virtualMachineClient = m_ComputeClient.VirtualMachines;
                logger.Info("Powering OFF VM: " + _virtualMachine.Id);
                await (await virtualMachineClient.StartDeallocateAsync(m_ResourceGroup.Name, _virtualMachine.Name)).WaitForCompletionAsync();
                logger.Info("Powered OFF VM: " + _virtualMachine.Id);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to Power OFF VM. EX - " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Power off azure virtual machine by VM name and resource group name.
        /// </summary>
        /// <param name="resourceGroup">resource group name where VM is hosted</param>
        /// <param name="vmName">virtual machine name to power Off</param>
        public static bool PowerOffVM(string resourceGroup, string vmName)
        {
            // Starts deallocation and polls the operation every 10 seconds until it completes, so
            // the call blocks for the whole shutdown. Returns false only when starting or polling
            // throws.
            try
            {
                VirtualMachinesOperations virtualMachineClient = m_ComputeClient.VirtualMachines;
                Console.WriteLine("Deallocating VM: " + vmName);
                VirtualMachinesDeallocateOperation deAllocate = virtualMachineClient.StartDeallocate(resourceGroup, vmName);
                while (!deAllocate.HasCompleted)
                {
                    Console.WriteLine("Waiting ....");
                    Thread.Sleep(10000);
                    deAllocate.UpdateStatus();
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to Power OFF VM. EX - " + ex.Message);
                return false;
            }
            return true;

        }

        /// <summary>
        /// Power on azure virtual machine by VM name and resource group name.
        /// </summary>
        /// <param name="resourceGroup">resource group name where VM is hosted</param>
        /// <param name="vmName">virtual machine name to power On</param>
        public static bool PowerOnVM(string resourceGroup, string vmName)
        {
            // Starts the VM and polls every 10 seconds until the operation completes. isCompleted
            // is set only after the loop, so any exception returns false; errors go to the
            // console, not the log.
            bool isCompleted = false;

            try
            {
                Console.WriteLine("Going to Start VM :: " + vmName);
                VirtualMachinesOperations virtualMachineClient = m_ComputeClient.VirtualMachines;
                VirtualMachinesStartOperation start = virtualMachineClient.StartStart(resourceGroup, vmName);
                while (!start.HasCompleted)
                {
                    Console.WriteLine("WAITING ......");
                    Thread.Sleep(10000);
                    start.UpdateStatus();
                }
                Console.WriteLine("----COMPLETED----");
                isCompleted = true;
                Console.WriteLine(start.Value.Content);
            }
            catch (Exception ex)
            {
                Console.WriteLine("POWER ON :: " + ex);
            }
            return isCompleted;
        }


        /// <summary>
        /// Fetch virtual network public IP address FQDN in azure instance
        /// </summary>
        /// <param name="resourceGroup">resource group name</param>
        /// <param name="vmName">virtual machine name</param>
        public static string GetDNSNameForVM(string resourceGroup, string vmName)
        {

            // Returns the VM's public IP address text, not a DNS name, found by walking from the
            // VM to its network interface, to the interface's IP configuration, to the public IP
            // resource; any error yields an empty string. Only the last NIC and the last IP
            // configuration in each list are used, and both the NIC and the public IP are looked
            // up in the VM's resource group.
            try
            {
                Console.WriteLine("GET DNS :: RESOURCE GROUP " + resourceGroup + " VM NAME " + vmName);

                VirtualMachinesOperations virtualMachineClient = m_ComputeClient.VirtualMachines;
                // Get throws for a missing VM, which ends in the general handler below.
                Response<VirtualMachine> virtualMachine = virtualMachineClient.Get(resourceGroup, vmName);

                string networkInterfaceName = "";
                foreach (NetworkInterfaceReference nicRef in virtualMachine.Value.NetworkProfile.NetworkInterfaces)
                {
                    // Resource ids end with the resource name, so the text after the last slash is
                    // the name: an id ending in /networkInterfaces/nic1 gives nic1. Each iteration
                    // overwrites, leaving the last NIC's name.
                    int index = nicRef.Id.LastIndexOf("/");
                    networkInterfaceName = nicRef.Id.Substring(index + 1, nicRef.Id.Length - index - 1);
                }

                NetworkInterfacesOperations networkInterfaceClient = m_NetworkClient.NetworkInterfaces;
                NetworkInterface networkInterface = networkInterfaceClient.Get(resourceGroup, networkInterfaceName).Value;
                IList<NetworkInterfaceIPConfiguration> ipConfigList = networkInterface.IpConfigurations;

                string publicIPName = "";
                foreach (NetworkInterfaceIPConfiguration ipConfig in ipConfigList)
                {
                    // A configuration without a public IP has a null PublicIPAddress, so this
                    // throws NullReferenceException and the method returns an empty string through
                    // the first handler.
                    string pubIPRefId = ipConfig.PublicIPAddress.Id;
                    int index = pubIPRefId.LastIndexOf("/");
                    publicIPName = pubIPRefId.Substring(index + 1, pubIPRefId.Length - index - 1);
                }

                PublicIPAddressesOperations publicIPClient = m_NetworkClient.PublicIPAddresses;
                PublicIPAddress publicIP = publicIPClient.Get(resourceGroup, publicIPName).Value;
                return publicIP.IpAddress;
            }
            catch (NullReferenceException nex)
            {
                Console.WriteLine("NEX ERROR :: " + nex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR :: " + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Fetch FQDN from azure instance for a virtual machine.
        /// </summary>
        /// <param name="resourceGroup">resource group name</param>
        /// <param name="vmName">virtual machine name</param>
        public static string GetDNSName(string resourceGroup, string vmName)
        {
            // Reads the FQDN from the public IP resource named exactly like the VM in the given
            // group. Returns an empty string when the network client has not been built, no such
            // IP exists, the IP has no DNS settings, or any other lookup fails.
            try
            {
                Console.WriteLine("GET FQDN OF NEW VM :: RESOURCE GROUP " + resourceGroup + " VM NAME " + vmName);
                if (m_NetworkClient != null)
                {
                    PublicIPAddressesOperations publicIPClient = m_NetworkClient.PublicIPAddresses;
                    // Only a public IP resource whose name matches vmName is found; the VM's own
                    // configuration is not consulted here.
                    PublicIPAddress publicIP = publicIPClient.Get(resourceGroup, vmName).Value;
                    return publicIP.DnsSettings.Fqdn;
                }
                return "";
            }
            catch (NullReferenceException nex)
            {
                Console.WriteLine("NEX ERROR :: " + nex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR :: " + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Get access token for the azure app id created to assign permission to restore remote vm
        /// </summary>
        public async static Task<bool> GetAccessTokenForSytemexGalleryApplication(string clientId, string tenantId)
        {
            // Gets a delegated user.read token for the given app through MSAL: first silently for
            // the first cached account, then, when MSAL requires interaction, through an
            // interactive sign-in with account selection. The token is only printed and never
            // stored, so the lasting effect is the sign-in itself. Returns false only when the
            // interactive attempt fails or the silent attempt throws something other than
            // MsalUiRequiredException.
            logger.Info("Inside GetAccessTokenForSytemexGalleryApplication ::");
            logger.Info("ClientID :: " + clientId);
            logger.Info("TenantID :: " + tenantId);
            string authority = "https://login.microsoftonline.com/";
            string[] scopes = new string[] { "user.read" };
            logger.Info("Creating public client application builder..");
            AuthenticationResult authResult = null;
            // The tenant id is appended to the login authority, and the redirect URI has to be one
            // registered on the app for the interactive flow to finish.
            var app = PublicClientApplicationBuilder.Create(clientId)
                                                                     .WithAuthority(authority + tenantId, true)
                                                                     .WithRedirectUri("https://www.microsoft.com/")
                                                                     .Build();
            // A newly built app starts with an empty in-memory token cache, so firstAccount is
            // normally null.
            var accounts = await app.GetAccountsAsync();
            var firstAccount = accounts.FirstOrDefault();

            try
            {
                logger.Info("Trying to fetch token silently. If fails, will interact with user");
                // With no cached account MSAL throws MsalUiRequiredException, which moves on to
                // the interactive branch below.
                authResult = await app.AcquireTokenSilent(scopes, firstAccount).ExecuteAsync();
                Console.WriteLine(authResult.AccessToken);
            }
            catch (MsalUiRequiredException ex)
            {
                logger.Info("Acquire token silent failed. Going to popup login..");
                // A MsalUiRequiredException happened on AcquireTokenSilent. This indicates you need to call AcquireTokenInteractive to acquire a token
                Console.WriteLine($"MsalUiRequiredException: {ex.Message}");
                logger.Warn(ex);
                Console.WriteLine(ex);
                try
                {
                    // Interactive sign-in opens a browser prompt and waits for the user, so this
                    // path needs a desktop session.
                    authResult = await app.AcquireTokenInteractive(scopes)
                        .WithAccount(firstAccount)
                        .WithPrompt(Prompt.SelectAccount)
                        .ExecuteAsync();
                    logger.Info("Token acquired successfully");

                }
                catch (MsalException msalex)
                {
                    logger.Error($"ERROR :: {Environment.NewLine}{msalex}");
                    Console.WriteLine($"Error acquiring Token:{Environment.NewLine}{msalex}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error acquiring token silently:{Environment.NewLine}{ex}");
                return false;
            }
            if (authResult != null)
            {
                logger.Info("Token acquired successfully for client access....");
                return true;
            }
            return true;
        }

        /// <summary>
        /// Quote a single command line argument so that it is passed to the script as one value.
        /// </summary>
        /// <param name="value">argument value</param>
        private static string QuoteArgument(string value)
        {
            // Wraps one value in double quotes using the usual Windows argument parsing rules, so
            // the script receives it as exactly one argument: backslashes stay literal except
            // before a quote or the closing quote, where they are doubled, and each embedded quote
            // gets one escaping backslash. Examples: say "hi" becomes "say \"hi\"", C:\dir\
            // becomes "C:\dir\\", a\" becomes "a\\\"", and null becomes an empty quoted string.
            if (value == null)
            {
                return "\"\"";
            }
            StringBuilder quoted = new StringBuilder("\"");
            // Counts a run of backslashes not yet written, because how many to emit depends on the
            // character after the run.
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                {
                    // A run of n backslashes before a quote becomes 2n+1: 2n stand for the n
                    // literal ones and the last escapes the quote.
                    quoted.Append('\\', backslashes * 2 + 1);
                    quoted.Append('"');
                }
                else
                {
                    // Before any other character the run is literal and copied unchanged.
                    quoted.Append('\\', backslashes);
                    quoted.Append(ch);
                }
                backslashes = 0;
            }
            // A trailing run is doubled so it cannot escape the closing quote.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// Runs a PowerShell script that assigns a role on the resource group to the given
        /// application, then polls for the status file the script writes in the working directory
        /// and returns its key=value lines as JSON of the form {"vmConfig":{...}}. The script
        /// receives the six values quoted by QuoteArgument and the working directory as a seventh
        /// argument. An empty string is returned when the file never appears, is empty, repeats a
        /// key, or any other step throws.
        /// </summary>
        public static string AssignAzRole(string clientId, string tenantId, string appKey, string sytemexApplicationid,
            string resourceGroup, string roleName)
        {
            string jsonResponse = "";
            try
            {
                logger.Info("ApplicationID :: " + clientId);
                logger.Info("TenantId :: " + tenantId);
                logger.Info("Secret Key :: ********");
                logger.Info("SytemexApplicationID :: " + sytemexApplicationid);
                logger.Info("ResourceGroup :: " + resourceGroup);
                logger.Info("RoleName :: " + roleName);
                logger.Info("Going to assign Azure role");

                // Script and status file paths are built from the current directory with
                // backslashes, so they depend on where the process was started.
                string executingFilePath = Directory.GetCurrentDirectory();
                string outputfilepath = executingFilePath;
                outputfilepath += @"\assignRoleStatus.properties";

                // A status file left by an earlier run is removed first, so its presence can
                // signal that this run's script finished.
                if (File.Exists(outputfilepath))
                {
                    File.Delete(outputfilepath);
                }

                string powershellScriptPath = executingFilePath;
                powershellScriptPath += @"\modules\Azure\assignAzRole.ps1";
                logger.Info("Assign Role.... script path :: " + powershellScriptPath);

                /*powershellArgs list
                     1. Application ID
                     2. Tenant ID
                     3. Azure Application SecretKey
                     4. Application ID to which the role is assigned
                     5. Destination resource group
                     6. Role name for the Azure AD application
                 */

                Process process = Process.Start(@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe",
                    $"-File \"{powershellScriptPath}\" {String.Join(" ", new string[] { clientId, tenantId, appKey, sytemexApplicationid, resourceGroup, roleName }.Select(QuoteArgument))} \"{ System.IO.Directory.GetCurrentDirectory()}\""
                    );
                // Polls every 10 seconds; the check comes before retry is incremented, so the loop
                // stops once retry reaches 60, after 61 sleeps or a little over ten minutes. The
                // process is not waited on, so the file appearing is the only completion signal.
                bool isFileCreated = false;
                int retry = 0;
                while (!isFileCreated)
                {
                    logger.Info("Waiting for Azure roles to be assigned... -->> " + retry.ToString());
                    if (File.Exists(outputfilepath) || retry == 60)
                    {
                        isFileCreated = true;
                    }
                    retry++;
                    Thread.Sleep(10 * 1000);
                }
                // A missing file is only logged here; File.ReadAllLines below then throws and the
                // catch returns an empty string.
                if (!File.Exists(outputfilepath))
                {
                    logger.Error("FAILED to assign azure roles vm .");
                }

                logger.Info("Azure ssigne role creation script executed.");
                Dictionary<string, string> jsonDataDict = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(outputfilepath))
                {
                    // Each line is split at its first '=' into key and value, and later '='
                    // characters stay in the value: url=a=b gives key url and value a=b. A line
                    // without '=' gives an empty value, and a repeated key makes Add throw, which
                    // ends in an empty result.
                    jsonDataDict.Add(line.Split('=')[0], string.Join("=", line.Split('=').Skip(1).ToArray()));
                }

                if (jsonDataDict.Count > 0)
                {
                    // Only a non-empty dictionary produces JSON; an empty status file leaves the
                    // result as an empty string.
                    jsonResponse = JsonConvert.SerializeObject(new
                    {
                        vmConfig = jsonDataDict
                    });
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to assign az role -ex: " + ex);
                logger.Error("Failed to create azure proxy vm - SytemexAzureApp. -ex: " + ex.Message);
                jsonResponse = "";
            }
            return jsonResponse;
        }
        #endregion

        #region CLOUD PROXY VM CREATION

        /// <summary>
        /// Creates a VM by running the proxy creation PowerShell script with the 18 arguments
        /// listed below, each quoted by QuoteArgument, plus the working directory. Unlike the role
        /// and application scripts it waits for the process to exit and captures standard output
        /// into a per-VM log, then parses the status file into the same {"vmConfig":{...}} JSON.
        /// Returns an empty string when the status file is missing, empty or has a duplicate key,
        /// or when any step throws.
        /// </summary>
        public static string CreateAzureVMWithScript(string applicationId, string secretKey, string tenantIdClient,
            string targetResourceGroupName, string location, string vmProxyName, string publisherName, string offerName,
            string skuName, string version, string imageName, string productName, string osType, string vmUsername,
            string vmPassword, string vNet, string vmSize, string subscriptionId)

        {

            string jsonResponse = "";
            try
            {
                logger.Info("ApplicationID  :: " + applicationId);
                logger.Info("TenantID 2     :: " + tenantIdClient);
                logger.Info("Resource Group :: " + targetResourceGroupName);
                logger.Info("Location       :: " + location);
                logger.Info("VMProxyName    :: " + vmProxyName);
                logger.Info("PublisherName      :: " + publisherName);
                logger.Info("OfferName          :: " + offerName);
                logger.Info("SkuName            :: " + skuName);
                logger.Info("Version            :: " + version);
                logger.Info("ImageName          :: " + imageName);
                logger.Info("ProductName        :: " + productName);
                logger.Info("OsType             :: " + osType);
                logger.Info("Virtual Network:: " + vNet);
                logger.Info("VM Size        :: " + vmSize);
                logger.Info("SubscriptionId :: " + subscriptionId);
                logger.Info("Going to create Azure Proxy VM");
                string executingFilePath = Directory.GetCurrentDirectory();
                string outputfilepath = executingFilePath;
                outputfilepath += @"\azureProxyVMStatus.properties";
                logger.Info("Status File : " + outputfilepath);
                // Deleting the old status file keeps a previous run's result from being parsed as
                // this one's.
                if (File.Exists(outputfilepath))
                {
                    File.Delete(outputfilepath);
                }

                string powershellScriptPath = executingFilePath;
                powershellScriptPath += @"\modules\Azure\createProxyVM.ps1";
                logger.Info("proxy vm creation script path : " + powershellScriptPath);

                // The output log sits under log\CloudRestore_log in the working directory, with
                // the VM name in the file name.
                string proxyVMOutFilePath = executingFilePath;
                proxyVMOutFilePath += @"\log\CloudRestore_log\AzureProxyScriptOutput_";
                proxyVMOutFilePath += vmProxyName;
                proxyVMOutFilePath += ".log";
                logger.Info("proxy vm creation output file path : " + proxyVMOutFilePath);
                Process p = new Process();
                // Redirect the output stream of the child process.
                p.StartInfo.UseShellExecute = false;
                // RedirectStandardOutput is only allowed when UseShellExecute is false, which the
                // line above sets.
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.FileName = @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe";
                logger.Info("Assigned powershell as the process to start");

                /*powershellArgs list
                     1. Application ID
                     2. Azure Application SecretKey
                     3. Tenant ID
                     4. Resource Group Name
                     5. Location
                     6. VM Name
                     7. Publisher Name
                     8. Offer Name
                     9. Sku Name
                     10. Version
                     11. Image Name
                     12. Product Name
                     13. Os Type (Linux or windows) - windows by default
                     14. VM Username
                     15. VM Password
                     16. Virtual Network
                     17. VM Size
                     18. Subscription Id
                 */
                string scriptArgs = String.Join(" ", new string[] { applicationId, secretKey, tenantIdClient, targetResourceGroupName,
                    location, vmProxyName, publisherName, offerName, skuName, version, imageName,
                    productName, osType, vmUsername, vmPassword, vNet, vmSize, subscriptionId }.Select(QuoteArgument));
                // Values after -File become the script's positional parameters; the working
                // directory is appended as the nineteenth.
                p.StartInfo.Arguments = $"-File \"{powershellScriptPath}\" {scriptArgs} \"{ System.IO.Directory.GetCurrentDirectory()}\"";
                logger.Info("Waiting for Sytemex Azure Proxy VM to be created. Do not close the application. It can take sometime to finish the process");
                // Start the process.
                p.Start();

                // Read the output stream first and then wait.
                string output = p.StandardOutput.ReadToEnd();
                // Reading all output before WaitForExit keeps the script from blocking on a full
                // output pipe while this process waits for it to exit; standard error is not
                // redirected and is not captured.
                p.WaitForExit();

                // The append flag makes reruns for the same VM name add to one log; the log folder
                // has to exist already or the writer throws and the method returns an empty
                // string.
                using (StreamWriter outputFile = new StreamWriter(proxyVMOutFilePath, true))
                {
                    outputFile.Write(output);
                }

                // A missing file is only logged; ReadAllLines then throws and the catch returns an
                // empty string.
                if (!File.Exists(outputfilepath))
                {
                    logger.Error("FAILED to create azure proxy vm. Check \\log\\CloudRestore_log\\AzureProxyScriptOutput.log");
                }
                logger.Info("Azure proxy VM creation script executed.");
                Dictionary<string, string> jsonDataDict = new Dictionary<string, string>();
                // Same parsing as in AssignAzRole: key up to the first '=', the rest as value,
                // with duplicate keys ending in the catch.
                foreach (string line in File.ReadAllLines(outputfilepath))
                {
                    jsonDataDict.Add(line.Split('=')[0], string.Join("=", line.Split('=').Skip(1).ToArray()));
                }

                if (jsonDataDict.Count > 0)
                {
                    jsonResponse = JsonConvert.SerializeObject(new
                    {
                        vmConfig = jsonDataDict
                    });
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to create azure proxy vm - Create Azure VM with Script. -ex: " + ex);
                logger.Error("Failed to create azure proxy vm - Create Azure VM with Script. -ex: " + ex.Message);
                jsonResponse = "";
            }
            return jsonResponse;
        }

        /// <summary>
        /// Reconnects with the given credentials, reads an existing VM and records it as the proxy
        /// in the static proxy fields. m_ProxyVmId gets the VM's VmId here, while
        /// SetProxyVmAttributes and CreateAzureProxyVM store the Azure resource Id. Returns false
        /// if the lookup fails.
        /// </summary>
        public static bool GetAzureVMDetails(string _tenantName, string _subscriptionId, string _clientId, string _clientSecret, string resourceGroup, string vmName)
        {
            try
            {
                SetAzureClient(_tenantName, _subscriptionId, _clientId, _clientSecret);
                Console.WriteLine("VMNAME :: " + vmName);
                // Get throws for a missing VM; the catch returns false before any proxy field is
                // assigned.
                Response<VirtualMachine> vm = m_ComputeClient.VirtualMachines.Get(resourceGroup, vmName);
                Console.WriteLine("VMID :: " + vm.Value.VmId);
                Console.WriteLine("Region :: " + vm.Value.Location);
                Console.WriteLine("Subscription :: " + m_SubscriptionId);
                Console.WriteLine("vmSize :: " + vm.Value.HardwareProfile.VmSize.ToString());
                Console.WriteLine("resourceGroup :: " + resourceGroup);
                Console.WriteLine("VirtualNetwork :: " );
                Console.WriteLine("Proxy VM Creation is successfull.");
                m_ProxyVmName = vmName;
                m_ProxyVmId = vm.Value.VmId;
                m_ProxyRegion = vm.Value.Location;
                m_ProxySubscriptionId = m_SubscriptionId;
                m_ProxyVmSize = vm.Value.HardwareProfile.VmSize.ToString();
                m_ProxyResourceGroup = resourceGroup;
                Console.WriteLine("DATA ASSIGNED");
            }
            catch (Exception ex)
            {
                logger.Error("Failed to fetch vm details. ERR :: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the application creation script with the account user name and password and the
        /// working directory, then waits up to 61 polls of 10 seconds for azureauth.properties and
        /// returns its lines as {"vmConfig":{...}} JSON. Parsing, waiting and empty-string failure
        /// behave as in AssignAzRole.
        /// </summary>
        public static string CreateAzureApplicationWithScript(string _azUsername, string _azPassword)
        {
            string jsonResponse = "";
            try
            {
                logger.Info("Going to create Azure Application - SytemexAzureApp");

                string executingFilePath = Directory.GetCurrentDirectory();
                string outputfilepath = executingFilePath;
                outputfilepath += @"\azureauth.properties";
                // An old credentials file is removed so only this run's output can be read.
                if (File.Exists(outputfilepath))
                {
                    File.Delete(outputfilepath);
                }

                string powershellScriptPath = executingFilePath;
                powershellScriptPath += @"\modules\Azure\CreateAppAzure.ps1";

                Process process = Process.Start(@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe",
                $"-File \"{powershellScriptPath}\" {String.Join(" ", new string[] { _azUsername, _azPassword }.Select(QuoteArgument))} \"{ System.IO.Directory.GetCurrentDirectory()}\""
                );
                bool isFileCreated = false;
                int retry = 0;
                while (!isFileCreated)
                {
                    logger.Info("Waiting for Azure Application creation process to complete. -->> " + retry.ToString());
                    if (File.Exists(outputfilepath) || retry == 60)
                    {
                        isFileCreated = true;
                    }
                    retry++;
                    Thread.Sleep(10 * 1000);
                }
                if (!File.Exists(outputfilepath))
                {
                    logger.Error("FAILED to create azure application .");
                }

                logger.Info("Azure application creation script executed.");
                Dictionary<string, string> jsonDataDict = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(outputfilepath))
                {
                    jsonDataDict.Add(line.Split('=')[0], string.Join("=", line.Split('=').Skip(1).ToArray()));
                }

                if (jsonDataDict.Count > 0)
                {
                    jsonResponse = JsonConvert.SerializeObject(new
                    {
                        vmConfig = jsonDataDict
                    });
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to create azure application - SytemexAzureApp. -ex: " + ex);
                logger.Error("Failed to create azure application - SytemexAzureApp. -ex: " + ex.Message);
                jsonResponse = "";
            }
            return jsonResponse;
        }
        #endregion

        #region AZURE OBJECT CREATION
        /// <summary>
        /// Appends one blob name to diskList and always returns true in practice; the first entry
        /// after a clear is treated as the OS disk and each later one as the data disk at the next
        /// LUN, so calls have to follow disk order. Duplicates are kept.
        /// </summary>
        public static bool SetDiskName(string _wstrnewBlobPath)
        {
            bool status = false;
            try
            {
                logger.Info("Setting Disk Name:" + _wstrnewBlobPath + "in a list");
                diskList.Add(_wstrnewBlobPath);
                logger.Info("Setting Disk Name in a list Completed");
                status = true;
            }
            catch (Exception ex)
            {
                logger.Error("Failed Setting Disk Name -ex:" + ex.Message);
                status = false;
            }
            return status;
        }
        /// <summary>
        /// Empties diskList so entries from a previous restore are not attached to the next VM.
        /// </summary>
        public static bool ClearDiskList()
        {
            bool status = false;
            logger.Info("Clearing DiskList");
            try
            {
                diskList.Clear();
                logger.Info("Cleared DiskList");
                status = true;
            }
            catch (Exception ex)
            {
                logger.Error("Failed Clearing DiskList" + ex.Message);
                status = false;
            }
            return status;
        }

        /// <summary>
        /// Joins the account's blob endpoint, m_StorageContainer and the given name with slashes;
        /// used for every disk entry, not only the OS disk. Returns an empty string when the
        /// account name or container is empty, and a null field throws.
        /// </summary>
        public static string ConstructOSBlobPath(string OSDiskName)
        {
            string url = "";
            if (m_StorageAccountName.Length > 0 && m_StorageContainer.Length > 0)
            {
                url = "https://" + m_StorageAccountName + ".blob.core.windows.net/" + m_StorageContainer + "/" + OSDiskName;
            }
            return url;
        }

        /// <summary>
        /// Create a public IP address for the selected azure account
        /// </summary>
        public static async Task<bool> CreatePublicIPAddressAsync(string ipAddressName, string resourceGroup, string locationRegion)
        {
            // Creates a public IP with a generated DNS label in the region and stores it in
            // m_PublicIP, where CreateNetworkInterfaceAsync takes its id. The existence check
            // covers every public IP in the subscription; on a name clash a new name is requested
            // from ResourceNamer.RandomResourceName with a length three longer. Sets isNewPublicIP
            // so rollback deletes it; returns false on any error.
            try
            {
                //Check if the ip address name exists already
                if (await CheckIfResourceExistAsync(ipAddressName, resourceGroup, AZURE_PUBLIC_IP))
                {
                    logger.Info("Public IP already exists.");
                    ipAddressName = ResourceNamer.RandomResourceName(ipAddressName, ipAddressName.Length + 3);
                }

                logger.Info("Creating Public IP address ... " + ipAddressName);
                PublicIPAddressesOperations publicIPAddressClient = m_NetworkClient.PublicIPAddresses;
                // The DNS label comes from a fixed prefix with four extra characters of length;
                // Azure requires a label to be unique within the region.
                string dnsNameValue = ResourceNamer.RandomResourceName("vemburestoredns", "vemburestoredns".Length + 4);
                logger.Info("This is the dns name : " + dnsNameValue);

                PublicIPAddressDnsSettings dnsName = new PublicIPAddressDnsSettings();
                dnsName.DomainNameLabel = dnsNameValue;
                PublicIPAddress publicIP = new PublicIPAddress() { Location = locationRegion, DnsSettings = dnsName };

                // Settings not given here, such as SKU and allocation method, take the service
                // defaults.
                m_PublicIP = (await publicIPAddressClient.StartCreateOrUpdate(resourceGroup, ipAddressName, publicIP).WaitForCompletionAsync()).Value;
                isNewPublicIP = true;
                logger.Info("Created Public IP address. : " + m_PublicIP.Id);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to create public IP address : " + ex.Message);
                Console.WriteLine(ex);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Create azure netwok elements such as public ip adderss, network securty group, virtual network and network interface. (It can be done all at once, for sake of simplicity, it has been done individually)
        /// </summary>
        /// <param name="mstrVNetName">virutal network needs to be created</param>
        /// <param name="mstrNetworkInterface">network interface needs to be created</param>
        /// <param name="mstrSubnetName">subnet needs to be created - (default: netOpsnSubnet)</param>
        /// <param name="mstrLocationName">selected region where the network objects needs to created</param>
        /// <param name="mstrGroupName">azure resource group needs to be created</param>
        /// <param name="mstrNsg">azure network security group needs to be created</param>
        /// <param name="isPublicIP">if the network object needs to be accessed from outside - true  by default</param>
        public static bool CreateAzNetwork(string mstrVNetName, string mstrNetworkInterface, string mstrSubnetName,
            string mstrLocationName, string mstrGroupName, string mstrNsg, bool isPublicIP)
        {
            // Builds a restored VM's network synchronously: security group, optional public IP,
            // virtual network with subnet, then network interface, stopping at the first failed
            // step. The order matters because the interface attaches the public IP from m_PublicIP
            // and the subnet of the network created or found before it; the same
            // mstrNetworkInterface value names both the public IP and the interface. Resources
            // made before a failing step stay in place, and RollbackChangesAsync can remove them
            // through the isNew flags.
            try
            {
                //Create azure network security group
                Task<bool> nsgTask = CreateNetworkSecurityGroupAsync(mstrNsg, mstrGroupName, mstrLocationName);
                // Each step's task is waited on before the next starts, so the steps never
                // overlap.
                nsgTask.Wait();

                if (!nsgTask.Result)
                {
                    logger.Error("Failed to Create Network Securrity Groups");
                    return false;
                }

                //create publick ip address
                if (isPublicIP)
                {
                    Task<bool> pipTask = CreatePublicIPAddressAsync(mstrNetworkInterface, mstrGroupName, mstrLocationName);
                    pipTask.Wait();
                    if (!pipTask.Result)
                    {
                        logger.Error("Failed to Create Public IP");
                        return false;
                    }
                    // Logs the name actually used, which a clash may have changed.
                    logger.Info("M_PublicIP :: " + m_PublicIP.Name);
                }

                //Create the virtual nwetwork (optional - required if its new vnet)
                Task<bool> vnetTask = CreateVirtualNetworkAsync(mstrVNetName, mstrGroupName, mstrLocationName, mstrSubnetName);
                vnetTask.Wait();
                if (!vnetTask.Result)
                {
                    logger.Error("Failed to Create Virtual Network");
                    return false;
                }

                //Create the network interface
                Task<bool> networkInterfaceTask = CreateNetworkInterfaceAsync(mstrNetworkInterface, mstrLocationName, mstrGroupName, mstrVNetName, mstrSubnetName, isPublicIP);
                networkInterfaceTask.Wait();
                if (!networkInterfaceTask.Result)
                {
                    logger.Error("Failed to Create Network Interface");
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.Error("FAILED TO CREATE AZURE NETWORK :: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Create azure network interface 
        /// </summary>
        /// <param name="networkInterfaceName">Network interface name needs to be created</param>
        /// <param name="locationRegion">Azure Location Region</param>
        /// <param name="resourceGroup">Azure Resource group name</param>
        /// <param name="virtualNetworkName">Azure Virtual network nmae</param>
        /// <param name="subnet">Subnet of the Azure account</param>
        /// <param name="isPublicIP">Access level of the service</param>
        public async static Task<bool> CreateNetworkInterfaceAsync(string networkInterfaceName, string locationRegion, string resourceGroup, string virtualNetworkName, string subnet, bool isPublicIP = true)
        {
            // Creates a NIC with one primary, dynamically addressed IP configuration on the named
            // subnet and, when isPublicIP is true, the public IP in m_PublicIP; polls every second
            // and stores the result in m_NetworkInterface for VM creation. A name already used
            // anywhere in the subscription causes a rename with the length raised by five. Returns
            // false on any error.
            try
            {
                //Check if the network interface exists already
                if (await CheckIfResourceExistAsync(networkInterfaceName, resourceGroup, AZURE_NETWORK_INTERFACE))
                {
                    logger.Info("Network Interface already exists.");
                    networkInterfaceName = ResourceNamer.RandomResourceName(networkInterfaceName, networkInterfaceName.Length + 5);
                }
                logger.Info("Creating Network interface ... " + networkInterfaceName);
                NetworkInterface networkInterface = new NetworkInterface { Location = locationRegion };
                SubnetsOperations subnetClient = m_NetworkClient.Subnets;
                // The subnet id is looked up by group, network and subnet name, so all three must
                // already exist.
                var subnetId = (await subnetClient.GetAsync(resourceGroup, virtualNetworkName, subnet)).Value.Id;
                NetworkInterfaceIPConfiguration ipConfiguration = new NetworkInterfaceIPConfiguration
                {
                    Name = networkInterfaceName,
                    Primary = true,
                    Subnet = new Subnet { Id = subnetId },
                    PrivateIPAllocationMethod = IPAllocationMethod.Dynamic
                };

                if (isPublicIP)
                {
                    // Requires an earlier successful CreatePublicIPAddressAsync; with m_PublicIP
                    // null this throws and the method returns false.
                    ipConfiguration.PublicIPAddress = new PublicIPAddress() { Id = m_PublicIP.Id };
                }
                networkInterface.IpConfigurations.Add(ipConfiguration);
                NetworkInterfacesCreateOrUpdateOperation op = m_NetworkClient.NetworkInterfaces.StartCreateOrUpdate(resourceGroup, networkInterfaceName, networkInterface);
                // Thread.Sleep blocks the calling thread between status checks even though the
                // method is async.
                while (!op.HasCompleted)
                {
                    logger.Info("Waiting to create Network interface ...");
                    Thread.Sleep(1000);
                    op.UpdateStatus();
                }
                // op.Value is the provisioned interface whose Id both VM creation paths and the
                // proxy VM reference.
                m_NetworkInterface = op.Value;
                isNewNetworkInterface = true;
                logger.Info("Created Network interface.");
            }
            catch (Exception ex)
            {
                logger.Error("Failed to create network interface. Ex- " + ex.Message);
                Console.WriteLine(ex);
                return false;
            }
            return true;
        }

        #endregion

        #region Azure Managed Disk Creation Methods
        /// <summary>
        /// Create a managed disk in the azure account
        /// </summary>
        /// <param name="_strDiskName">Managed disk name</param>
        /// <param name="_LocationRegion">azure region where the mananged disk needs to get hosted</param>
        /// <param name="_strGroupName">azure resource group name</param>
        /// <param name="_strStorageURL">azure blob storage URL</param>
        /// <param name="_iDiskSizeGB">azure managed disk in GB's</param>
        /// <param name="_VMGeneration">Hyper-v machine generation</param>
        /// <param name="_DiskTypes">Azure managed disk types</param>
        public static bool CreateManagedDisk(string _strDiskName, string _LocationRegion, string _strGroupName, string _strStorageURL, int _iDiskSizeGB, int _VMGeneration, string _DiskTypes)
        {
            // Creates one managed disk from a blob URL in the account named by
            // m_StorageAccountName, with the given size and a SKU from GetDiskType, polls every 10
            // seconds until done, and appends the disk's resource id to diskList. The OS type is
            // always Windows. Returns false on any error.
            bool IsManagedDiskCreated = false;
            try
            {
                logger.Info("Managed Disk Creation Initiated with => MGDiskName: " + _strDiskName + "| URL:{0}| DiskType:{1}| MGDiskSize:{2}GB| Region:{3}| ResourceGroupName:{4}", _strStorageURL, _DiskTypes, _iDiskSizeGB, _LocationRegion, _strGroupName);
                DiskSku _DiskType = GetDiskType(_DiskTypes);
                Disk managedDiskData = new Disk(_LocationRegion);

                managedDiskData.DiskSizeGB = _iDiskSizeGB;
                managedDiskData.Sku = _DiskType;
                managedDiskData.OsType = OperatingSystemTypes.Windows;
                // The storage account is looked up in _strGroupName, so it must live in the same
                // group as the new disk.
                managedDiskData.CreationData.StorageAccountId = m_StorageClient.StorageAccounts.GetProperties(_strGroupName, m_StorageAccountName).Value.Id;
                managedDiskData.CreationData.SourceUri = _strStorageURL;

                DisksCreateOrUpdateOperation op = m_ComputeClient.Disks.StartCreateOrUpdate(_strGroupName, _strDiskName, managedDiskData);
                while (!op.HasCompleted)
                {
                    logger.Info("Disk creation in progress ... waiting for it to complete.");
                    Thread.Sleep(10000);
                    op.UpdateStatus();
                }
                m_managedDisk = op.Value;
                diskList.Add(m_managedDisk.Id);
                IsManagedDiskCreated = true;
                logger.Info("Managed Disk Creation Completed-status: " + IsManagedDiskCreated);
            }
            catch (Exception ex)
            {
                logger.Error("Failed Creating Managed Disk -ex:" + ex.Message);
                IsManagedDiskCreated = false;
            }
            return IsManagedDiskCreated;
        }

        /// <summary>
        /// Restore the VM to the selected azure region.
        /// </summary>
        /// <param name="_strVMName">Virtual machine name - should be unique in the selected resource group</param>
        /// <param name="_LocationRegion">azure location region</param>
        /// <param name="_strGroupName">resource group name</param>
        /// <param name="_VMSizeType">The size of the virtual machine</param>
        /// <param name="managedDisk">if the vm has managed disk - true</param>
        /// <param name="StorageAccountType">Sataorage account used</param>
        /// <param name="isPublicIP">accesslevel - true</param>
        /// <param name="hypervVMGenerationType">hypre-v vm generation</param>
        public static bool CreateVM(string _strVMName, string _LocationRegion, string _strGroupName, string _VMSizeType, bool managedDisk, int StorageAccountType, bool isPublicIP, int hypervVMGenerationType)
        {
            // Picks the VHD-based or managed creation path, waits 60 seconds, and logs the VM's
            // public IP. Both paths rethrow their errors, so failure surfaces as an exception;
            // reaching the end always returns true, and the looked-up address is only logged.
            logger.Info("VM GenerationType :: " + hypervVMGenerationType.ToString());
            if (!managedDisk)
            {
                // This path uses only name, region, group and size; storage type and Hyper-V
                // generation apply to the managed path.
                CreateUnmanagedDiskVM(_strVMName, _LocationRegion, _strGroupName, _VMSizeType, isPublicIP);
            }
            else
            {
                CreateManagedDiskVM(_strVMName, _LocationRegion, _strGroupName, _VMSizeType, StorageAccountType, hypervVMGenerationType);
            }
            Thread.Sleep(60000);
            // Looks the VM up under the name passed in; a VM renamed because of a clash is not
            // found and an empty address is logged.
            GetRemoteConnectionDetailsOfTheRestoredVM(_strGroupName, _strVMName);
            return true;
        }

        /// <summary>
        /// Restore the VM to the selected azure region.
        /// </summary>
        /// <param name="_strVMName">Virtual machine name - should be unique in the selected resource group</param>
        /// <param name="_LocationRegion">azure location region</param>
        /// <param name="_strGroupName">resource group name</param>
        /// <param name="_VMSizeType">The size of the virtual machine</param>
        /// <param name="StorageAccountType">Sataorage account used</param>
        /// <param name="hypervVMGenerationType">hypre-v vm generation</param>
        public static bool CreateManagedDiskVM(string _strVMName, string _LocationRegion, string _strGroupName, string _VMSizeType, int StorageAccountType, int hypervVMGenerationType)
        {

            // Builds the restored VM from managed disks: snapshots the temporary OS disk, copies
            // the snapshot into a new OS disk with the chosen SKU and Hyper-V generation, imports
            // diskList entries from index 1 on as data disks at LUN equal to their index, creates
            // the VM on m_NetworkInterface, then waits three minutes and deletes the snapshot and
            // the temporary disk named m_OSDiskName. Needs m_OSDiskId, m_OSDiskName,
            // m_NetworkInterface and a non-empty diskList from earlier steps. Errors are logged
            // and rethrown.
            DisksCreateOrUpdateOperation op = null;
            DisksDeleteOperation op2 = null;
            bool windows = true;
            try
            {
                // STANDARD_SSD maps to StandardSSDLRS, STANDARD_HDD to StandardLRS and PREMIUM_SSD
                // to PremiumLRS; any other value, 0 for example, is treated as StandardLRS. The
                // same tier goes on the OS disk's SKU and on the VM's reference to it.
                StorageAccountTypes _StorageType = new StorageAccountTypes();
                DiskSku _DiskSku = new DiskSku();
                if (StorageAccountType == STANDARD_SSD)
                {
                    logger.Info("Standard SSD");
                    _StorageType = StorageAccountTypes.StandardSSDLRS;
                    _DiskSku.Name = DiskStorageAccountTypes.StandardSSDLRS;
                }
                else if (StorageAccountType == STANDARD_HDD)
                {
                    logger.Info("Standard HDD");
                    _DiskSku.Name = DiskStorageAccountTypes.StandardLRS;
                    _StorageType = StorageAccountTypes.StandardLRS;
                }
                else if (StorageAccountType == PREMIUM_SSD)
                {
                    logger.Info("Premium SSD");
                    _DiskSku.Name = DiskStorageAccountTypes.PremiumLRS;
                    _StorageType = StorageAccountTypes.PremiumLRS;
                }
                else
                {
                    logger.Info("Standard HDD defaulted");
                    _DiskSku.Name = DiskStorageAccountTypes.StandardLRS;
                    _StorageType = StorageAccountTypes.StandardLRS;
                }

                // Fetched once for its id, which every imported data disk needs as its source
                // storage account.
                Response<StorageAccount> storageAccount = m_StorageClient.StorageAccounts.GetProperties(_strGroupName, m_StorageAccountName);
                // diskList.First() in this log call throws on an empty list, so an empty disk list
                // fails here before anything is created.
                logger.Info("Managed VM Creation Initiated with => VMname:" + _strVMName + "|VMSizeType:" + _VMSizeType + "|Region:{0}|ResourceGroupName:{1}|URL:{2}", _LocationRegion, _strGroupName, diskList.First());
                Task<bool> vmNameTask = CheckIfResourceExistAsync(_strVMName, _strGroupName, AZURE_VM);
                vmNameTask.Wait();
                // A VM with the same name in the group leads to a new name with length three more,
                // used for the create below.
                if (vmNameTask.Result)
                {
                    _strVMName = ResourceNamer.RandomResourceName(_strVMName, _strVMName.Length + 3);
                }
                logger.Info("Going to restore RDP details to VHD.... It may take little time depending on the size of the OS disk restored.");
                // With isManagedDiskVM true this only snapshots m_OSDiskId and records the
                // snapshot name; a failure is logged as a warning and creation continues with
                // whatever m_snapShotName then holds.
                if (CopyManagedDiskDataToVHD(m_OSDiskName, _LocationRegion, _strGroupName, true))
                {
                    logger.Info("VHD COPY STATUS :: " + true.ToString());
                    logger.Info("Successfully restored network changes and restored to VHD.");
                }
                else
                {
                    logger.Warn("Failed to copy rdp changes to VHD. It might not be able to connect via RDP if the source VM RDP was disabled.");
                }

                logger.Info("Going to create OS disk");
                // Throws if m_snapShotName does not name a snapshot in this group, which ends in
                // the catch and is rethrown.
                Response<Snapshot> snapRes = m_ComputeClient.Snapshots.Get(_strGroupName, m_snapShotName);
                Disk osDiskData;
                osDiskData = new Disk(_LocationRegion);

                // Copy makes the OS disk an independent copy of the snapshot, so the snapshot and
                // the temporary disk can be deleted afterwards.
                osDiskData.CreationData = new CreationData(DiskCreateOption.Copy);
                osDiskData.CreationData.CreateOption = DiskCreateOption.Copy;
                osDiskData.CreationData.SourceResourceId = snapRes.Value.Id;
                osDiskData.Sku = _DiskSku;
                // A source of generation 2 gets a V2 disk; every other value, 0 included, gets V1.
                if (hypervVMGenerationType == 2)
                {
                    osDiskData.HyperVGeneration = HyperVGeneration.V2;
                }
                else
                {
                    osDiskData.HyperVGeneration = HyperVGeneration.V1;
                }

                string osDiskName = _strVMName + "_osDisk_";
                // For a VM named vm1 the prefix vm1_osDisk_ has 11 characters, so the requested
                // length is 14.
                osDiskName = ResourceNamer.RandomResourceName(osDiskName, osDiskName.Length + 3);
                logger.Info("DiskName : " + osDiskName);
                op = m_ComputeClient.Disks.StartCreateOrUpdate(_strGroupName, osDiskName, osDiskData);
                logger.Info("Started creating  OS disks.");

                // Polled every five seconds; the VM can only reference the disk once creation has
                // finished.
                while (!op.HasCompleted)
                {
                    Console.WriteLine("Waiting to create OS disk ....");
                    Thread.Sleep(5000);
                    op.UpdateStatus();
                }
                logger.Info("OS Disk created. Assigning params to create VM.");
                logger.Info("Assgining OS Disk :: " + op.Value.Id);

                // Attach uses the existing managed disk as it is; windows is fixed to true, so the
                // OS type is always Windows.
                OSDisk disk1 = new OSDisk(DiskCreateOptionTypes.Attach);
                if (windows) { disk1.OsType = OperatingSystemTypes.Windows; }
                else { disk1.OsType = OperatingSystemTypes.Linux; }
                disk1.Caching = CachingTypes.ReadWrite;
                disk1.ManagedDisk = new ManagedDiskParameters();
                disk1.ManagedDisk.Id = op.Value.Id;
                disk1.ManagedDisk.StorageAccountType = _StorageType;

                logger.Info("Assgining NetworkInterface :: " + m_NetworkInterface.Id);
                NetworkInterfaceReference nRef = new NetworkInterfaceReference()
                {
                    Id = m_NetworkInterface.Id,
                    Primary = true,


                };

                VirtualMachine vm = new VirtualMachine(_LocationRegion);
                vm.NetworkProfile = new Azure.ResourceManager.Compute.Models.NetworkProfile();
                vm.NetworkProfile.NetworkInterfaces.Add(nRef);

                vm.StorageProfile = new StorageProfile();
                vm.StorageProfile.OsDisk = disk1;

                vm.HardwareProfile = new HardwareProfile();
                logger.Info("Assgining VMSize :: " + _VMSizeType);
                vm.HardwareProfile.VmSize = _VMSizeType;

                logger.Info("Done assigning hardware and network profiles");

                // i is the position in diskList: index 0, the OS disk, was handled above, and each
                // later entry becomes a data disk at LUN i, so data LUNs start at 1.
                int i = 0;
                foreach (string str in diskList)
                {
                    logger.Info("VHD at " + i.ToString() + " :: " + diskList.ElementAt(i));
                    if (i != 0)
                    {
                        // Each data VHD is aligned to whole mebibytes first; a failed resize is
                        // only logged and the import is still attempted.
                        if (!CheckAndResizeVHD(ConstructOSBlobPath(diskList.ElementAt(i)), _strGroupName))
                        {
                            logger.Error("Failed to Check And Resize VHD... " + ConstructOSBlobPath(diskList.ElementAt(i)));
                        }

                        Disk dataDisk = new Disk(_LocationRegion);
                        // Import reads the VHD blob directly from the storage account given by
                        // StorageAccountId.
                        dataDisk.CreationData = new CreationData(DiskCreateOption.Import);
                        dataDisk.CreationData.SourceUri = ConstructOSBlobPath(diskList.ElementAt(i));
                        dataDisk.CreationData.StorageAccountId = storageAccount.Value.Id;
                        logger.Info("Assigned disk :: Source URI - " + ConstructOSBlobPath(diskList.ElementAt(i)));
                        // Data disk names come from a fixed prefix with length 20.
                        string diskName = ResourceNamer.RandomResourceName("vemburestoreddisk", 20);
                        logger.Info("DiskName : " + diskName);
                        DisksCreateOrUpdateOperation managedDisk = m_ComputeClient.Disks.StartCreateOrUpdate(_strGroupName, diskName, dataDisk);
                        logger.Info("Started creating disks.");

                        while (!managedDisk.HasCompleted)
                        {
                            Console.WriteLine("Waiting to create disk ....");
                            Thread.Sleep(5000);
                            managedDisk.UpdateStatus();
                        }
                        logger.Info("Created disk :: " + managedDisk.Value.Name);

                        // LUN follows the list position: the third entry, index 2, attaches at LUN
                        // 2.
                        DataDisk dataDisk2 = new DataDisk(i, DiskCreateOptionTypes.Attach);
                        dataDisk2.ManagedDisk = new ManagedDiskParameters();
                        dataDisk2.ManagedDisk.Id = managedDisk.Value.Id;
                        dataDisk2.Caching = CachingTypes.ReadWrite;
                        vm.StorageProfile.ImageReference = null;
                        vm.StorageProfile.DataDisks.Add(dataDisk2);
                    }
                    i += 1;
                }


                // Polled every second until Azure reports the VM deployment finished.
                VirtualMachinesCreateOrUpdateOperation op1 = m_ComputeClient.VirtualMachines.StartCreateOrUpdate(_strGroupName, _strVMName, vm);
                while (!op1.HasCompleted)
                {
                    Console.WriteLine("Waiting to create VM with restored disk ....");
                    Thread.Sleep(1000);
                    op1.UpdateStatus();
                }

                logger.Info("VM Creation with Managed Disk Compeleted");
                logger.Info("Waiting for 3 minutes until the startup script has run");
                Thread.Sleep(180000);
                logger.Info("Start Deleting Snapshot ....");
                // The snapshot is deleted first and the temporary disk second; the disk named
                // m_OSDiskName is the one AttachOSDisktoEnableRDP imported, not the new OS disk.
                SnapshotsDeleteOperation op3 = m_ComputeClient.Snapshots.StartDelete(_strGroupName, m_snapShotName);
                while (!op3.HasCompleted)
                {
                    logger.Info("Deleting Snap .....");
                    Thread.Sleep(1000);
                    op3.UpdateStatus();
                }
                logger.Info("Start Deleting disk ....");
                op2 = m_ComputeClient.Disks.StartDelete(_strGroupName, m_OSDiskName);
                while (!op2.HasCompleted)
                {
                    logger.Info("Deleting disk ..... ");
                    Thread.Sleep(2000);
                    op2.UpdateStatus();
                }
                logger.Info("Deleted disk...");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                logger.Error("Failed Creating VM with Managed disk -ex: " + ex.Message);
                logger.Error(ex);
                logger.Error(ex.ToString());
                throw ex;
            }
            return true;

        }
        #endregion

        #region AZURE UNMANAGED DISK CREATION METHODS
        /// <summary>
        /// Builds a standard storage connection string for the public cloud endpoint over HTTPS,
        /// with the account key embedded.
        /// </summary>
        public static string GetConnectionString(string storageAccountName, string storageAccessKey)
        {
            return $"DefaultEndpointsProtocol=https;AccountName={storageAccountName};AccountKey={storageAccessKey};EndpointSuffix=core.windows.net";
        }

        /// <summary>
        /// Copy the RDP changes from managed disk to VHD using blob storage and page mechanism for unmanaged disk.
        /// </summary>
        /// <param name="diskName">managed disk name from which the VHD needs to be copied</param>
        /// <param name="location">restored azure location region</param>
        /// <param name="resourceGroup">resource group where the managed disk got restored</param>
        /// <param name="isManagedDiskVM">restore to managed disk</param>
        public static bool CopyManagedDiskDataToVHD(string diskName, string location, string resourceGroup, bool isManagedDiskVM)
        {
            // Snapshots the managed disk whose id is m_OSDiskId (diskName only seeds the snapshot
            // name) and records the name in m_snapShotName. For a managed VM it returns there,
            // leaving the snapshot for CreateManagedDiskVM. Otherwise it grants a one-hour read
            // SAS on the snapshot, copies it over the OS VHD blob diskList[0] in
            // m_StorageContainer, revokes access and deletes the snapshot. The two flags track
            // what exists so the catch can revoke access and remove the snapshot if a later step
            // throws.
            bool status = false;
            

            bool snapShotCreated = false;
            bool snapShotAccessGranted = false;
            logger.Info("Disk Name :: " + diskName);
            string snapShotName = diskName;
            try
            {
                snapShotName = snapShotName + "_snapshot_";
                // The snapshot name is diskName plus _snapshot_, with the length raised by three
                // through ResourceNamer.
                snapShotName = ResourceNamer.RandomResourceName(snapShotName, snapShotName.Length + 3);
                logger.Info("Snap Name :: " + snapShotName);
                Snapshot snapShot = new Snapshot(location);
                snapShot.CreationData = new CreationData(DiskCreateOption.Copy);
                snapShot.OsType = OperatingSystemTypes.Windows;
                // The source is the temporary disk recorded by AttachOSDisktoEnableRDP; diskName
                // plays no part in choosing it.
                snapShot.CreationData.SourceResourceId = m_OSDiskId;
                logger.Info("SNAP START :: " + DateTime.Now.ToString());
                SnapshotsCreateOrUpdateOperation op = m_ComputeClient.Snapshots.StartCreateOrUpdate(resourceGroup, snapShotName, snapShot);
                while (!op.HasCompleted)
                {
                    logger.Info("Taking Snapshot....");
                    Thread.Sleep(1000);
                    op.UpdateStatus();
                }
                logger.Info("SNAP END :: " + DateTime.Now.ToString());
                snapShotCreated = true;
                m_snapShotName = snapShotName;
                if (isManagedDiskVM)
                {
                    return true;
                }
                // Refreshes the account key before building the blob client; the task's result is
                // not checked, so a failed refresh leaves the previously stored key in use.
                Task<bool> keyTask = GetAzureStorageKeyAsync(resourceGroup, m_StorageAccountName);
                keyTask.Wait();
                logger.Info("Storage Access Key :: ********");

                // 3600 is the access duration in seconds, so the copy has one hour to read the
                // snapshot through the SAS URL.
                GrantAccessData data = new GrantAccessData(AccessLevel.Read, 3600);
                SnapshotsGrantAccessOperation snapRes = m_ComputeClient.Snapshots.StartGrantAccess(resourceGroup, snapShotName, data);
                while (!snapRes.HasCompleted)
                {
                    logger.Info("Granting Access....");
                    Thread.Sleep(1000);
                    snapRes.UpdateStatus();

                }
                snapShotAccessGranted = true;
                logger.Info("Access to Snapshot granted.");
                string blobName = diskList.First();
                logger.Info("BLOB NAME :: " + blobName);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Addresses the OS blob by container and name through a connection string with the
                // current key.
                BlobBaseClient blob = new BlobBaseClient(
                  GetConnectionString(m_StorageAccountName, m_StorageAccessKey)
                  , m_StorageContainer, blobName);
                Uri sasUri = new Uri(snapRes.Value.AccessSAS);
                logger.Info("COPY START :: " + DateTime.Now.ToString());
                // Server-side copy: the storage service pulls the snapshot through the SAS URL
                // into the destination blob, replacing its contents, while this process only polls
                // the status every 20 seconds.
                var copyFromUriOperation = blob.StartCopyFromUri(sasUri);

                // Wait for the copy to complete
                while (!copyFromUriOperation.HasCompleted)
                {
                    logger.Info("Copying....");
                    Thread.Sleep(20 * 1000);
                    copyFromUriOperation.UpdateStatus();
                }
                logger.Info("COPY END :: " + DateTime.Now.ToString());
                logger.Info("COMPLETED....");
                status = true;
                // Access is revoked before the snapshot is deleted, since Azure does not delete a
                // snapshot while a SAS on it is active.
                SnapshotsRevokeAccessOperation op3 = m_ComputeClient.Snapshots.StartRevokeAccess(resourceGroup, snapShotName);
                while (!op3.HasCompleted)
                {
                    logger.Info("Revoking Access....");
                    Thread.Sleep(1000);
                    op3.UpdateStatus();
                }
                snapShotAccessGranted = false;
                logger.Info("Snapshot access revoked...");
                SnapshotsDeleteOperation op4 = m_ComputeClient.Snapshots.StartDelete(resourceGroup, snapShotName);
                while (!op4.HasCompleted)
                {
                    logger.Info("Deleting Snap .....");
                    Thread.Sleep(1000);
                    op4.UpdateStatus();
                }
                // Clearing the flag keeps the catch from trying to delete the snapshot a second
                // time if something after this point throws.
                snapShotCreated = false;
                status = true;
                logger.Info("Deleted ....");
            }
            catch (Exception ex)
            {
                // Cleanup repeats the success path's order; if cleanup itself throws, that
                // exception leaves the method.
                if (snapShotAccessGranted)
                {
                    SnapshotsRevokeAccessOperation op3 = m_ComputeClient.Snapshots.StartRevokeAccess(resourceGroup, snapShotName);
                    while (!op3.HasCompleted)
                    {
                        logger.Info("Revoking Access....");
                        Thread.Sleep(1000);
                        op3.UpdateStatus();
                    }
                }
                if (snapShotCreated)
                {
                    SnapshotsDeleteOperation op4 = m_ComputeClient.Snapshots.StartDelete(resourceGroup, snapShotName);
                    while (!op4.HasCompleted)
                    {
                        logger.Info("Deleting Snap .....");
                        Thread.Sleep(1000);
                        op4.UpdateStatus();
                    }
                }
                status = false;
                logger.Error("Failed Creating UnManaged Disk -ex:" + ex.Message);
            }
            return status;
        }

        /// <summary>
        /// Restore the VM to the selected azure region.
        /// </summary>
        /// <param name="_strVMName">Virtual machine name - should be unique in the selected resource group</param>
        /// <param name="_LocationRegion">azure location region</param>
        /// <param name="_strGroupName">resource group name</param>
        /// <param name="_VMSizeType">The size of the virtual machine</param>
        /// <param name="isPublicIP">if it needs public ip - true by default</param>
        public static bool CreateUnmanagedDiskVM(string _strVMName, string _LocationRegion, string _strGroupName, string _VMSizeType, bool isPublicIP)
        {
            // Creates the restored VM directly on VHD blobs: the OS disk is attached from
            // diskList[0], and entries from index 1 on become data disks at LUN equal to their
            // index after each is aligned to whole mebibytes. Before that the temporary managed
            // disk is snapshotted and copied back over the OS VHD; after creation the method waits
            // 300 seconds, five minutes, and deletes the temporary disk named m_OSDiskName. Errors
            // are logged and rethrown.
            VirtualMachinesCreateOrUpdateOperation op = null;
            DisksDeleteOperation op2 = null;
            bool windows = true;
            try
            {
                logger.Info("Managed Disk VM Creation Initiated with => VMname:" + _strVMName + "|VMSizeType:" + _VMSizeType + "|Region:{0}|ResourceGroupName:{1}", _LocationRegion, _strGroupName);
                Task<bool> vmNameTask = CheckIfResourceExistAsync(_strVMName, _strGroupName, AZURE_VM);
                vmNameTask.Wait();
                if (vmNameTask.Result)
                {
                    // A clashing VM name is replaced by one with length three more.
                    _strVMName = ResourceNamer.RandomResourceName(_strVMName, _strVMName.Length + 3);
                }
                logger.Info("Going to restore RDP details to VHD.... It may take little time depending on the size of the OS disk restored.");
                // With isManagedDiskVM false this overwrites the OS VHD blob with the snapshot of
                // the temporary disk; a failure is only a warning and the original VHD is used.
                if (CopyManagedDiskDataToVHD(m_OSDiskName, _LocationRegion, _strGroupName, false))
                {
                    logger.Info("VHD COPY STATUS :: " + true.ToString());
                    logger.Info("Successfully restored network changes and restored to VHD.");
                }
                else
                {
                    logger.Warn("Failed to copy rdp changes to VHD. It might not be able to connect via RDP if the source VM RDP was disabled.");
                }

                NetworkInterfaceReference nRef = new NetworkInterfaceReference()
                {
                    Id = m_NetworkInterface.Id,
                    Primary = true,
                };
                VirtualMachine vm = new VirtualMachine(_LocationRegion);
                vm.HardwareProfile = new HardwareProfile();
                vm.NetworkProfile = new Azure.ResourceManager.Compute.Models.NetworkProfile();
                vm.StorageProfile = new StorageProfile();
                // OS and data disk names come from the VM name with the length raised by three;
                // the OS disk's blob URL is set a few lines below.
                vm.StorageProfile.OsDisk = new OSDisk(DiskCreateOptionTypes.Attach)
                {
                    Name = ResourceNamer.RandomResourceName(_strVMName, _strVMName.Length + 3),
                    Vhd = new VirtualHardDisk()
                };
                vm.NetworkProfile.NetworkInterfaces.Add(nRef);
                if (windows) { vm.StorageProfile.OsDisk.OsType = OperatingSystemTypes.Windows; }
                else { vm.StorageProfile.OsDisk.OsType = OperatingSystemTypes.Linux; }
                // An empty account or container makes this an empty URL, and the create request
                // then fails.
                vm.StorageProfile.OsDisk.Vhd.Uri = ConstructOSBlobPath(diskList.First());
                vm.HardwareProfile.VmSize = _VMSizeType;
                int i = 0;
                foreach (string str in diskList)
                {
                    logger.Info("VHD at " + i.ToString() + " :: " + diskList.ElementAt(i));
                    if (i != 0)
                    {
                        if (!CheckAndResizeVHD(ConstructOSBlobPath(diskList.ElementAt(i)), _strGroupName))
                        {
                            logger.Error("Failed to Check And Resize VHD... " + ConstructOSBlobPath(diskList.ElementAt(i)));
                        }
                        VirtualHardDisk vmDataDisk = new VirtualHardDisk();
                        vmDataDisk.Uri = ConstructOSBlobPath(diskList.ElementAt(i));
                        logger.Info("Attaching the unmanaged data disk : " + diskList.ElementAt(i));
                        // LUN equals the list position, so the second entry, index 1, attaches at
                        // LUN 1.
                        DataDisk dataDisk = new DataDisk(i, DiskCreateOptionTypes.Attach);
                        dataDisk.Vhd = vmDataDisk;
                        dataDisk.Name = ResourceNamer.RandomResourceName(_strVMName, _strVMName.Length + 3);
                        dataDisk.Caching = CachingTypes.ReadWrite;

                        vm.StorageProfile.ImageReference = null;
                        vm.StorageProfile.DataDisks.Add(dataDisk);
                    }
                    i += 1;
                }

                // Polled every ten seconds until the VM deployment finishes.
                op = m_ComputeClient.VirtualMachines.StartCreateOrUpdate(_strGroupName, _strVMName, vm);
                while (!op.HasCompleted)
                {
                    logger.Info("Creating VM ... waiting for completion...");
                    Thread.Sleep(10000);
                    op.UpdateStatus();
                }

                logger.Info("UnManaged Disk VM Creation Completed");
                logger.Info("Waiting for 3 minutes until the startup script has run");
                Thread.Sleep(300000);
                // Deletes the temporary managed disk imported by AttachOSDisktoEnableRDP; the new
                // VM runs on the VHD blobs.
                op2 = m_ComputeClient.Disks.StartDelete(_strGroupName, m_OSDiskName);
                while (!op2.HasCompleted)
                {
                    logger.Info("Deleting disk ..... ");
                    Thread.Sleep(2000);
                    op2.UpdateStatus();
                }
                logger.Info("Deleted disk...");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                logger.Error("Failed Creating VM with the UnManaged Disk -ex:" + ex.Message);
                logger.Error(ex.ToString());
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// Get the FQDN of the restored vm
        /// </summary>
        /// <param name="_resourceGroup">resource group name of the virtual machine</param>
        /// <param name="_vmName">virtual machine name</param>
        private static string GetRemoteConnectionDetailsOfTheRestoredVM(string _resourceGroup, string _vmName)
        {
            // Returns the public IP text from GetDNSNameForVM, which already turns its own errors
            // into an empty string, so an empty result rather than an exception signals failure.
            string connectionDetails = "";
            try
            {
                logger.Info("Going to get restored VM remote connection details for :: VM :: ");

                string dnsVal = GetDNSNameForVM(_resourceGroup, _vmName);
                logger.Info("Restored VM FQDN for RDP :: " + dnsVal);
                connectionDetails = dnsVal;
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to get VM remote connection details -ex:" + ex.Message);
            }
            return connectionDetails;
        }

        /// <summary>
        /// Attach unmanaged vhd disk to VM.
        /// </summary>
        /// <param name="_strGroupName">resource group name</param>
        /// <param name="_strVMName">virtual machine name</param>
        private static bool AttachUnManagedDataDisk(string _strGroupName, string _strVMName)
        {
            // Adds diskList entries from index 1 on to an existing VM as VHD data disks at LUN
            // equal to their index and sends the edited model back, polling every five seconds. No
            // VHD alignment step runs here. Errors are rethrown.
            bool status = false;
            try
            {
                logger.Info("Attaching UnManaged Data Disk to Created VM initiated with => Disk_Count:{0}", diskList.Count());
                int i = 0;
                Response<VirtualMachine> vm = m_ComputeClient.VirtualMachines.Get(_strGroupName, _strVMName);
                foreach (string str in diskList)
                {
                    logger.Info("VHD at " + i.ToString() + " :: " + diskList.ElementAt(i));
                    if (i != 0)
                    {
                        VirtualHardDisk vmDataDisk = new VirtualHardDisk();
                        vmDataDisk.Uri = ConstructOSBlobPath(diskList.ElementAt(i));
                        logger.Info("Attaching the unmanaged data disk : " + diskList.ElementAt(i));
                        DataDisk dataDisk = new DataDisk(i, DiskCreateOptionTypes.Attach);
                        dataDisk.Vhd = vmDataDisk;
                        dataDisk.Name = ResourceNamer.RandomResourceName(_strVMName, _strVMName.Length + 3);
                        vm.Value.StorageProfile.ImageReference = null;
                        vm.Value.StorageProfile.DataDisks.Add(dataDisk);
                    }
                    i += 1;
                }
                logger.Info("Assigned the data disk to Virtual Machine. Going to update it.");
                // vm is a Response<VirtualMachine>; it converts implicitly to the edited model,
                // which is what gets sent.
                VirtualMachinesCreateOrUpdateOperation op = m_ComputeClient.VirtualMachines.StartCreateOrUpdate(_strGroupName, _strVMName, vm);
                logger.Info("Started attaching the disk");
                while (!op.HasCompleted)
                {
                    logger.Info("Waiting to update the vm with restored data disk ....");
                    Thread.Sleep(5000);
                    op.UpdateStatus();
                }
                logger.Info("Attaching UnManaged Data Disk to Created VM Completed");
                status = true;
            }
            catch (Exception ex)
            {
                logger.Error("Failed Attaching Data Disk to the Created VM -ex:" + ex.Message);
                throw ex;
            }
            return status;
        }

        /// <summary>
        /// Attach managed disk to VM, used when VM is restored using managed disk.
        /// </summary>
        /// <param name="resGroupName">resource group name</param>
        /// <param name="vmName">virtual machine name</param>
        private static bool AttachDataDisk(string resGroupName, string vmName)
        {
            // Imports each diskList entry from index 1 on into a new managed disk and attaches it
            // to the existing VM at LUN equal to its index. The disks are created in
            // m_ProxyResourceGroup using the account in m_StorageAccount, so both must be set,
            // while the VM is read and updated in resGroupName. Errors are rethrown.
            bool status = false;
            try
            {
                logger.Info("Attaching Managed Data Disk to Created VM initiated with => Disk_Count:{0}", diskList.Count());
                int i = 0;
                Response<VirtualMachine> vm = m_ComputeClient.VirtualMachines.Get(resGroupName, vmName);
                foreach (string str in diskList)
                {
                    logger.Info("VHD at " + i.ToString() + " :: " + diskList.ElementAt(i));
                    if (i != 0)
                    {
                        // The disk takes the VM's region, since a managed disk can only attach to
                        // a VM in the same region.
                        Disk dataDisk = new Disk(vm.Value.Location);
                        dataDisk.CreationData = new CreationData(DiskCreateOption.Import);
                        dataDisk.CreationData.CreateOption = DiskCreateOption.Import;
                        dataDisk.CreationData.SourceUri = ConstructOSBlobPath(diskList.ElementAt(i));
                        dataDisk.CreationData.StorageAccountId = m_StorageAccount.Id;
                        logger.Info("Assigned disk :: Source URI - " + ConstructOSBlobPath(diskList.ElementAt(i)));
                        string diskName = ResourceNamer.RandomResourceName("vemburestoreddisk", 20);
                        logger.Info("DiskName : " + diskName);
                        DisksCreateOrUpdateOperation op = m_ComputeClient.Disks.StartCreateOrUpdate(m_ProxyResourceGroup, diskName, dataDisk);
                        logger.Info("Started creating disks.");
                        while (!op.HasCompleted)
                        {
                            Console.WriteLine("Waiting to create disk ....");
                            Thread.Sleep(5000);
                            op.UpdateStatus();
                        }
                        logger.Info("Created disk :: " + op.Value.Name);
                        DataDisk dataDisk2 = new DataDisk(i, DiskCreateOptionTypes.Attach);
                        dataDisk2.ManagedDisk = new ManagedDiskParameters();
                        dataDisk2.ManagedDisk.Id = op.Value.Id;
                        dataDisk2.Name = ResourceNamer.RandomResourceName(vmName, vmName.Length + 3);
                        vm.Value.StorageProfile.ImageReference = null;

                        vm.Value.StorageProfile.DataDisks.Add(dataDisk2);
                    }
                    i += 1;
                }
                VirtualMachinesCreateOrUpdateOperation op1 = m_ComputeClient.VirtualMachines.StartCreateOrUpdate(resGroupName, vmName, vm);
                while (!op1.HasCompleted)
                {
                    Console.WriteLine("Waiting to attach restored data disk to created VM....");
                    Thread.Sleep(1000);
                    op1.UpdateStatus();
                }
                status = true;
                logger.Info("Attaching Managed Data Disk to Created VM Completed");
            }
            catch (Exception ex)
            {
                logger.Error("Failed Attaching Managed Data Disk to the Created VM -ex:" + ex.Message);
                throw ex;
            }
            return status;
        }

        #endregion

        #region Azure Terraform Objects Creation Methods

        /// <summary>
        /// Create azure network security group
        /// </summary>
        /// <param name="nsgName">network security group name to be created</param>
        /// <param name="resourceGroup">azure resource group name</param>
        /// <param name="locationRegion">azure location region</param>
        public async static Task<bool> CreateNetworkSecurityGroupAsync(string nsgName, string resourceGroup, string locationRegion)
        {
            // Creates a security group that denies all inbound traffic from the Internet tag and
            // all outbound traffic, unless a group of that name exists anywhere in the
            // subscription; then the existing group, cached in m_NetworkSecurityGroup by the
            // check, is reused unchanged and isNewNetworkSecurityGroup stays false so rollback
            // leaves it alone. The group is not attached to any interface or subnet here. Returns
            // false on any error.
            NetworkSecurityGroupsOperations networkSecurityGroups = m_NetworkClient.NetworkSecurityGroups;

            try
            {
                // Create an inbound security rule to deny internet access incoming.
                var defaultDenyInboundRule = new SecurityRule()
                {
                    Name = "DenyInternetInComing",
                    Priority = 700,
                    Access = SecurityRuleAccess.Deny,
                    Direction = SecurityRuleDirection.Inbound,
                    SourceAddressPrefix = "Internet",
                    SourcePortRange = "*",
                    DestinationAddressPrefix = "*",
                    DestinationPortRange = "*",
                    Protocol = SecurityRuleProtocol.Asterisk
                };

                // Create an outbound security rule to deny outgoing traffic.
                var defaultDenyOutboundRule = new SecurityRule()
                {
                    Name = "DenyInternetOutGoing",
                    Priority = 701,
                    Access = SecurityRuleAccess.Deny,
                    Direction = SecurityRuleDirection.Outbound,
                    SourceAddressPrefix = "*",
                    SourcePortRange = "*",
                    DestinationAddressPrefix = "*",
                    DestinationPortRange = "*",
                    Protocol = SecurityRuleProtocol.Asterisk
                };

                // Now we can create a NSG using the security rules we defined above
                NetworkSecurityGroup networkSecurityGroupParameters = new NetworkSecurityGroup()
                {
                    Location = locationRegion,
                };
                // Lower priority numbers are evaluated first; 700 and 701 come before Azure's
                // default rules at 65000 and above, so traffic is denied unless a rule numbered
                // below 700 allows it.
                networkSecurityGroupParameters.SecurityRules.Add(defaultDenyInboundRule);
                networkSecurityGroupParameters.SecurityRules.Add(defaultDenyOutboundRule);

                logger.Info("Creating network security group .... " + nsgName);
                if (!await CheckIfResourceExistAsync(nsgName, resourceGroup, AZURE_NSG))
                {
                    // The first await waits for the operation to start, the second for
                    // provisioning to finish.
                    m_NetworkSecurityGroup = (await (await networkSecurityGroups.StartCreateOrUpdateAsync(resourceGroup, nsgName, networkSecurityGroupParameters)).WaitForCompletionAsync()).Value;
                    logger.Info("Created network security group");
                    isNewNetworkSecurityGroup = true;
                }
                else
                {
                    logger.Info("Network Security Group already exists.");
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception in Create NSG, Ex - ");
                Console.WriteLine(ex);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Check if the azure resource exists 
        /// </summary>
        /// <param name="_resourceName">azure resource name</param>
        /// <param name="_resourceGroup">resource group name</param>
        /// <param name="resourceType">azure resource type</param>
        /// <param name="_virtualNetwork">virtual network name of the resource</param>
        public static async Task<bool> CheckIfResourceExistAsync(string _resourceName, string _resourceGroup, int resourceType, string _virtualNetwork = "")
        {
            // Tells whether a resource of the given type and name exists, matching names
            // case-insensitively, and as a side effect caches a found storage account, virtual
            // network, interface or security group in the matching m_ field for the caller.
            // Storage accounts and VMs are searched within _resourceGroup; groups, virtual
            // networks, interfaces, security groups and public IPs are searched across the whole
            // subscription. Any error is logged and reported as not existing.
            bool isExist = false;
            try
            {
                switch (resourceType)
                {
                    case AZURE_RESOURCE_GROUP:
                        // All groups are listed and collected before the search.
                        AsyncPageable<ResourceGroup> response = m_ResourcesClient.ResourceGroups.ListAsync(null, null);
                        List<ResourceGroup> resList = new List<ResourceGroup>();
                        await foreach (ResourceGroup resGroup in response)
                        {
                            resList.Add(resGroup);
                        }
                        ResourceGroup resResult = resList.FirstOrDefault(ResourceGroup => ResourceGroup.Name.Equals(_resourceName, StringComparison.OrdinalIgnoreCase));
                        if (resResult != null)
                        {
                            isExist = true;
                        }
                        break;
                    case AZURE_STORAGE_ACCOUNT:
                        AsyncPageable<StorageAccount> responseStorage = m_StorageClient.StorageAccounts.ListByResourceGroupAsync(_resourceGroup);
                        List<StorageAccount> resStorList = new List<StorageAccount>();
                        await foreach (StorageAccount resStorage in responseStorage)
                        {
                            resStorList.Add(resStorage);
                        }
                        StorageAccount resStorResult = resStorList.FirstOrDefault(StorageAccount => StorageAccount.Name.Equals(_resourceName, StringComparison.OrdinalIgnoreCase));
                        if (resStorResult != null)
                        {
                            m_StorageAccount = resStorResult;
                            isExist = true;
                        }
                        break;
                    case AZURE_VIRTUAL_NETWORK:
                        // A network of the same name in another group counts as existing, and that
                        // network is what gets cached.
                        AsyncPageable<VirtualNetwork> responseVNet = m_NetworkClient.VirtualNetworks.ListAllAsync();
                        List<VirtualNetwork> resVNetList = new List<VirtualNetwork>();
                        await foreach (VirtualNetwork resVNet in responseVNet)
                        {
                            resVNetList.Add(resVNet);
                        }
                        VirtualNetwork resVNetResult = resVNetList.FirstOrDefault(VirtualNetwork => VirtualNetwork.Name.Equals(_resourceName, StringComparison.OrdinalIgnoreCase));
                        if (resVNetResult != null)
                        {
                            m_VirtualNetwork = resVNetResult;
                            isExist = true;
                        }
                        break;
                    case AZURE_NETWORK_INTERFACE:
                        AsyncPageable<NetworkInterface> responseNwInter = m_NetworkClient.NetworkInterfaces.ListAllAsync();
                        List<NetworkInterface> resNWInterList = new List<NetworkInterface>();
                        await foreach (NetworkInterface resNwInter in responseNwInter)
                        {
                            resNWInterList.Add(resNwInter);
                        }
                        NetworkInterface resNwInterResult = resNWInterList.FirstOrDefault(NetworkInterface => NetworkInterface.Name.Equals(_resourceName, StringComparison.OrdinalIgnoreCase));
                        if (resNwInterResult != null)
                        {
                            logger.Info("SOURCE :: " + resNwInterResult.Location);
                            logger.Info("CREATE :: " + m_ProxyRegion);
                            m_NetworkInterface = resNwInterResult;
                            isExist = true;
                        }

                        break;
                    case AZURE_SUBNET:
                        // Reads m_VirtualNetwork, so a virtual network check must have found and
                        // cached the network first; with the field null this throws and reports
                        // false.
                        var subnets = m_VirtualNetwork.Subnets.ToList();
                        var subnet = subnets.FirstOrDefault(Subnet => Subnet.Name.Equals(_resourceName, StringComparison.OrdinalIgnoreCase));
                        if (subnet != null)
                        {
                            isExist = true;
                        }
                        break;
                    case AZURE_NSG:
                        AsyncPageable<NetworkSecurityGroup> responseNSG = m_NetworkClient.NetworkSecurityGroups.ListAllAsync();
                        List<NetworkSecurityGroup> resNSGList = new List<NetworkSecurityGroup>();
                        await foreach (NetworkSecurityGroup nsg in responseNSG)
                        {
                            resNSGList.Add(nsg);
                        }
                        NetworkSecurityGroup nsgResult = resNSGList.FirstOrDefault(NetworkSecurityGroup => NetworkSecurityGroup.Name.Equals(_resourceName, StringComparison.OrdinalIgnoreCase));
                        if (nsgResult != null)
                        {
                            m_NetworkSecurityGroup = nsgResult;
                            isExist = true;
                        }
                        break;
                    case AZURE_PUBLIC_IP:
                        AsyncPageable<PublicIPAddress> responsePIP = m_NetworkClient.PublicIPAddresses.ListAllAsync();
                        List<PublicIPAddress> resPIPList = new List<PublicIPAddress>();
                        await foreach (PublicIPAddress pub in responsePIP)
                        {
                            resPIPList.Add(pub);
                        }
                        PublicIPAddress pipResult = resPIPList.FirstOrDefault(PublicIPAddress => PublicIPAddress.Name.Equals(_resourceName, StringComparison.OrdinalIgnoreCase));
                        if (pipResult != null)
                        {
                            isExist = true;
                        }
                        break;
                    case AZURE_VM:
                        // VMs are listed synchronously; FirstOrDefault stops paging at the first
                        // match.
                        var vm = m_ComputeClient.VirtualMachines.List(_resourceGroup).FirstOrDefault(IVirtualMachine => IVirtualMachine.Name.Equals(_resourceName, StringComparison.OrdinalIgnoreCase));
                        if (vm != null)
                        {
                            isExist = true;
                        }
                        break;
                }
                if (isExist)
                {
                    logger.Info("Resource Exist.");
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to check resource in azure cloud. ex- " + ex.Message);
                isExist = false;
            }
            return isExist;
        }

        /// <summary>
        /// Create a azure resource group in the azure clouud
        /// </summary>
        /// <param name="rgName">resource group name</param>
        /// <param name="locationRegion">azure location region</param>
        public async static Task<bool> CreateResourceGroupAsync(string rgName, string locationRegion)
        {
            // Creates the group in the region if no group of that name exists, otherwise loads the
            // existing one; either way m_ResourceGroup is set, which the rollback delete helpers
            // and PowerOFFAzureVM depend on. isNewResourceGroup is true only for a new group, so a
            // reused group survives rollback. An existing group in another region is reused as it
            // is.
            ResourceGroupsOperations resourceGroups = m_ResourcesClient.ResourceGroups;

            try
            {
                logger.Info("Creating a resource group with name: " + rgName);
                // The name goes in both the resource and group positions; the group case only uses
                // the first.
                if (!await CheckIfResourceExistAsync(rgName, rgName, AZURE_RESOURCE_GROUP))
                {
                    ResourceGroup resourceGroupParameters = new ResourceGroup(locationRegion);
                    // The Response returned converts implicitly to the ResourceGroup model.
                    m_ResourceGroup = await resourceGroups.CreateOrUpdateAsync(rgName, resourceGroupParameters);
                    logger.Info("Created a resource group with name: " + rgName);
                    isNewResourceGroup = true;
                }
                else
                {
                    logger.Info("Resource Group already exists.");
                    m_ResourceGroup = await resourceGroups.GetAsync(rgName);
                    isNewResourceGroup = false;
                }

            }
            catch (Exception ex)
            {
                logger.Error("Failed to Create Resource Group. Ex- " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adjust the file size of the VHD.
        /// </summary>
        /// <param name="diskSize">existing disk size</param>
        public static long CheckVhdSize(long diskSize)
        {
            // Rounds a byte count up to the next whole mebibyte: 10,485,761 bytes (10 MiB plus 1)
            // gives 11 MiB, 11,534,336 bytes, while exactly 10,485,760 stays as it is and zero
            // stays zero. Returns 0 if an exception occurs.
            long vhdFileSize = 0;
            try
            {
                //Bytes to Megabytes
                vhdFileSize = diskSize / (1024 * 1024);
                if (diskSize % (1024 * 1024) != 0)
                {
                    vhdFileSize++;
                }
            }
            catch (System.Exception ex)
            {
                logger.Error("Exception occured while checking VHD size :: " + ex.Message);
            }
            return (vhdFileSize * 1024 * 1024);
        }

        /// <summary>
        /// Adjust the size of the vhd as per requirement of the azure instance.
        /// </summary>
        /// <param name="vhdPath">vhd file path</param>
        /// <param name="resourceGroup">resource group name</param>
        public static bool CheckAndResizeVHD(string vhdPath, string resourceGroup)
        {
            // Aligns a fixed-format VHD page blob so the disk size Azure sees is a whole number of
            // mebibytes: the last 512 bytes of the blob are the VHD footer and everything before
            // is disk data. If the data part is already aligned nothing changes; otherwise the
            // blob grows, the old footer area is zeroed, and a footer with the new size, geometry
            // and checksum is written at the new end. Refreshes the storage key first and returns
            // false on any error.
            bool status = false;
            try
            {
                logger.Info("START Resize :: " + DateTime.Now.ToString());
                Task<bool> keyTask = GetAzureStorageKeyAsync(resourceGroup, m_StorageAccountName);
                keyTask.Wait();
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                StorageSharedKeyCredential storageCredentials = new StorageSharedKeyCredential(m_StorageAccountName, m_StorageAccessKey);
                PageBlobClient blob = new PageBlobClient(new Uri(vhdPath), storageCredentials);

                // ContentLength is the page blob's full size, footer included.
                long oldLength = blob.GetProperties().Value.ContentLength;

                logger.Info("Restored VHD size in bytes :: " + oldLength.ToString());

                // Example: a 10,486,784-byte blob has 10,486,272 data bytes (10 MiB plus 512);
                // newLength becomes 11,534,336, the blob grows to 11,534,848, the old footer at
                // offset 10,486,272 is cleared, and the new footer goes to offset 11,534,336.
                long newLength = CheckVhdSize(oldLength - 512);

                // Already aligned data means the blob is left untouched and true is returned.
                if (newLength == (oldLength - 512))
                {
                    logger.Info("VHD size as per azure norms");
                    logger.Info("END Resize :: " + DateTime.Now.ToString());
                    return true;
                }

                logger.Info("VHD size not as per azure norms. Going to add some bytes to make as whole in MB.");
                logger.Info("New Length :: " + newLength.ToString());

                byte[] footer = new byte[512];
                HttpRange sourceRange = new HttpRange(offset: oldLength - 512, length: 512);
                // Only the footer range is downloaded; DiscUtils parses it so fields other than
                // size, geometry and checksum keep their original values.
                Response<BlobDownloadStreamingResult> downloadedVal = blob.DownloadStreaming(sourceRange);
                downloadedVal.Value.Content.Read(footer, 0, 512);
                downloadedVal.Value.Content.Close();
                Footer f = Footer.FromBytes(footer, 0);

                // Page blob sizes must be multiples of 512; newLength is a whole number of
                // mebibytes, so adding 512 keeps the size valid.
                blob.Resize(newLength + 512);

                //Clear the new footer region
                HttpRange totalRange = new HttpRange(offset: oldLength - 512, length: 512);
                // The old footer now lies inside the data area, and zeroing it keeps its bytes out
                // of the enlarged disk.
                blob.ClearPages(totalRange);

                //Adjust the footer
                f.CurrentSize = newLength;
                f.OriginalSize = newLength;
                // Geometry is recomputed from the new capacity so the cylinder, head and sector
                // values in the footer agree with it.
                f.Geometry = Geometry.FromCapacity(newLength);
                // The checksum is recomputed after all fields change, since a VHD reader validates
                // it.
                f.UpdateChecksum();

                footer = new byte[512];
                f.ToBytes(footer, 0);

                //Wrte the new footer
                using (Stream s = new MemoryStream(footer))
                {
                    // Writes the 512-byte footer at offset newLength, the last page of the resized
                    // blob.
                    blob.UploadPages(s, newLength);
                }


                logger.Info("END Resize :: " + DateTime.Now.ToString());
                status = true;
            }
            catch (System.Exception ex)
            {
                status = false;
                logger.Error("Exception occured while resizing VHD :: " + ex.Message);
            }
            return status;
        }

        /// <summary>
        /// Attach OS(OPERATING SYSTEM) disk to the proxy vm
        /// </summary>
        public static int AttachOSDisktoEnableRDP()
        {
            // Imports the restored OS VHD, diskList[0], into a new managed disk in
            // m_TargetResourceGroup and attaches it to the cached proxy VM as a data disk,
            // recording its id and name in m_OSDiskId and m_OSDiskName for the later snapshot and
            // cleanup. Needs m_AzProxyVirtualMachine, m_ProxyResourceGroup, m_TargetResourceGroup
            // and m_StorageAccountName to be set. Returns the LUN used, -1 when the VHD alignment
            // fails, and rethrows any other error.
            int lun = -1;
            try
            {
                logger.Info("Inside AttachOSDisktoEnableRDP. TargetResourceGroup :: " + m_TargetResourceGroup + " :: StorageAccount ::" + m_StorageAccountName);
                Response<StorageAccount> storageAccount = m_StorageClient.StorageAccounts.GetProperties(m_TargetResourceGroup, m_StorageAccountName);
                logger.Info("Fetched Storage account :: " + storageAccount.Value.Name);

                lun = m_AzProxyVirtualMachine.StorageProfile.DataDisks.Count();
                logger.Info("Total available data disk in the proxy VM : " + lun.ToString());
                // The LUN is the current data disk count plus five: a proxy with 2 data disks
                // attaches the restored disk at LUN 7.
                lun = lun + 5;
                logger.Info("LUN Number where the data disk will be attached :: " + lun.ToString());

                if (!CheckAndResizeVHD(ConstructOSBlobPath(diskList.First()), m_TargetResourceGroup))
                {
                    logger.Error("Failed to Check And Resize VHD... " + ConstructOSBlobPath(diskList.First()));
                    return -1;
                }

                // The disk is created in the proxy VM's region because a managed disk can only
                // attach to a VM in the same region.
                Disk osDataDisk = new Disk(m_AzProxyVirtualMachine.Location);
                osDataDisk.CreationData = new CreationData(DiskCreateOption.Import);
                osDataDisk.CreationData.CreateOption = DiskCreateOption.Import;
                osDataDisk.CreationData.SourceUri = ConstructOSBlobPath(diskList.First());
                osDataDisk.CreationData.StorageAccountId = storageAccount.Value.Id;
                logger.Info("Assigned disk :: Source URI - " + ConstructOSBlobPath(diskList.First()));
                string diskName = ResourceNamer.RandomResourceName("vemburestoreddisk", 20);
                logger.Info("DiskName : " + diskName);
                DisksCreateOrUpdateOperation op = m_ComputeClient.Disks.StartCreateOrUpdate(m_TargetResourceGroup, diskName, osDataDisk);
                logger.Info("Started creating disks.");
                while (!op.HasCompleted)
                {
                    Console.WriteLine("Waiting to create disk ....");
                    Thread.Sleep(5000);
                    op.UpdateStatus();
                }

                logger.Info("Done Creating disk.");

                Disk d = op.Value;
                logger.Info("Created disk ID : " + d.Id);
                // These two fields are what CopyManagedDiskDataToVHD snapshots and what both VM
                // creation paths delete at the end.
                m_OSDiskId = d.Id;
                m_OSDiskName = d.Name;
                DataDisk dataDisk = new DataDisk(lun, DiskCreateOptionTypes.Attach);
                dataDisk.Name = m_OSDiskName;
                dataDisk.CreateOption = DiskCreateOptionTypes.Attach;
                dataDisk.ManagedDisk = new ManagedDiskParameters();
                dataDisk.ManagedDisk.Id = d.Id;
                dataDisk.Caching = CachingTypes.ReadWrite;
                logger.Info("Attaching the disk to data disk : " + d.Name);
                // The whole cached model, with the extra data disk, is sent back as the proxy VM's
                // new desired state.
                m_AzProxyVirtualMachine.StorageProfile.ImageReference = null;
                m_AzProxyVirtualMachine.StorageProfile.DataDisks.Add(dataDisk);
                logger.Info("Assigned the data disk to Virtual Machine. Going to update it.");
                VirtualMachinesCreateOrUpdateOperation op1 = m_ComputeClient.VirtualMachines.StartCreateOrUpdate(m_ProxyResourceGroup, m_AzProxyVirtualMachine.Name, m_AzProxyVirtualMachine);
                logger.Info("Started attaching the disk");
                while (!op1.HasCompleted)
                {
                    logger.Info("Waiting to update the proxy vm with restored disk ....");
                    Thread.Sleep(5000);
                    op1.UpdateStatus();
                }
                logger.Info("Restored disk attached successfully");
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed Attaching Os Disk to Azure Proxy VM. -ex:" + ex.Message);
                logger.Error(ex);

                throw ex;
            }
            return lun;
        }

        /// <summary>
        /// Detach OS(OPERATING SYSTEM) disk from the proxy vm
        /// </summary>
        public static bool DetachOSDisktoEnableRDP()
        {
            // Detaches the disk added by AttachOSDisktoEnableRDP by removing the last data disk
            // from the cached proxy VM model and sending the model back, polling every second. It
            // depends on that disk being the last entry; with no data disks Last() throws and the
            // error is rethrown.
            bool status = false;
            try
            {
                logger.Info("Detaching of Os Disk: " + m_AzProxyVirtualMachine.StorageProfile.DataDisks.Last().Name +
                    " from " + m_AzProxyVirtualMachine.Name + " Az ProxyVM: Initiated");

                DataDisk mdSource = new DataDisk(1, DiskCreateOptionTypes.Empty);
                mdSource.ToBeDetached = true;
                mdSource.Name = m_AzProxyVirtualMachine.StorageProfile.DataDisks.Last().Name;
                m_AzProxyVirtualMachine.StorageProfile.ImageReference = null;

                if (m_AzProxyVirtualMachine.StorageProfile.DataDisks.Count() > 0)
                {
                    m_AzProxyVirtualMachine.StorageProfile.DataDisks.RemoveAt(m_AzProxyVirtualMachine.StorageProfile.DataDisks.Count() - 1);
                }

                // Sending the model without the disk is what detaches it; the managed disk itself
                // remains and is deleted later by the VM creation paths.
                VirtualMachinesCreateOrUpdateOperation op1 = m_ComputeClient.VirtualMachines.StartCreateOrUpdate(m_ProxyResourceGroup, m_AzProxyVirtualMachine.Name, m_AzProxyVirtualMachine);

                while (!op1.HasCompleted)
                {
                    Console.WriteLine("Waiting to detach restored disk from proxy VM ....");
                    Thread.Sleep(1000);
                    op1.UpdateStatus();
                }

                status = true;
                logger.Info("Detach status of the OS Disk : " + status.ToString());
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed Detaching Os Disk from Azure Proxy VM. -ex:" + ex.Message);
                status = false;
                throw ex;
            }
            return status;
        }

        /// <summary>
        /// Get azure virtual machine using Virtual Machine IP or FQDN (VM FQDN)
        /// </summary>
        /// <param name="_strAzProxyIP">virtual machine IP or FQDN (VM FQDN)</param>
        public static bool GetAzureProxyVMUsingIP(string _strAzProxyIP, string _vmName, string _resourceGroup)
        {
            // Compares the given string with the public IP text that GetDNSNameForVM returns for
            // the named VM and, on an exact match, loads the VM into m_AzProxyVirtualMachine. A
            // mismatch returns false and leaves the cached VM as it was; an empty input matches
            // when the lookup fails, since that also yields an empty string. Errors from the VM
            // lookup are rethrown.
            bool status = false;
            try
            {
                logger.Info("Checking if IP is associated to the given Azure Proxy VM : " + _strAzProxyIP);
                string dnsNameValue = GetDNSNameForVM(_resourceGroup, _vmName);
                if (_strAzProxyIP == dnsNameValue)
                {
                    status = true;
                    m_AzProxyVirtualMachine = m_ComputeClient.VirtualMachines.Get(_resourceGroup, _vmName);
                    if (m_AzProxyVirtualMachine == null)
                    {
                        logger.Error("Failed to Set ProxyVM in Azure.");
                        status = false;
                        return status;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("The given IP is not associated to Azure Proxy VM. -ex:" + ex.Message);
                status = false;
                throw ex;
            }
            return status;
        }

        /// <summary>
        /// Loads the named VM into m_AzProxyVirtualMachine so later attach and detach steps can
        /// edit it; any lookup error returns false instead of throwing.
        /// </summary>
        public static bool GetAzureProxyVMUsingDBval(string _VMName, string _ResourceGrp)
        {
            bool isSet = false;
            try
            {
                logger.Info("Setting AzProxyVM Name: {0}|ResourceGrp: {1}", _VMName, _ResourceGrp);
                m_AzProxyVirtualMachine = m_ComputeClient.VirtualMachines.Get(_ResourceGrp, _VMName);
                if (m_AzProxyVirtualMachine == null)
                {
                    logger.Error("Failed to Set ProxyVM in Azure.");
                    isSet = false;
                    return isSet;
                }
                isSet = true;
                logger.Info("Setting the ProxyVM in Azure: Success");
            }
            catch (Exception ex)
            {
                logger.Error("Failed to Set ProxyVM in Azure.ex- " + ex.Message);
                isSet = false;
            }
            return isSet;
        }

        /// <summary>
        /// Get the disk type for manged disk creation
        /// </summary>
        /// <param name="_DiskType">disk type - STANDARD_HDD, PREMIUM_SSD, STANDARD_SSD</param>
        private static DiskSku GetDiskType(string _DiskType)
        {
            // Maps the exact strings PremiumLRS and StandardSSDLRS to their SKUs; anything else,
            // including StandardLRS, other casing or null, gives StandardLRS.
            logger.Info("DiskType for ManagedDisk_from XML: {0}", _DiskType);
            DiskSku DiskType = new DiskSku();
            DiskType.Name = DiskStorageAccountTypes.StandardLRS;
            if (_DiskType == "PremiumLRS")
            {
                DiskType.Name = DiskStorageAccountTypes.PremiumLRS;
            }
            else if (_DiskType == "StandardSSDLRS")
            {
                DiskType.Name = DiskStorageAccountTypes.StandardSSDLRS;
            }
            else if (_DiskType == "StandardLRS")
            {
                DiskType.Name = DiskStorageAccountTypes.StandardLRS;
            }
            logger.Info("DiskType for ManagedDisk: {0}", DiskType);
            return DiskType;
        }


        #endregion

        #region BACKUP AGENT INSTALLATION IN THE NEWLY RESTORED VM

        /// <summary>
        /// Upload installer to azure blob/azure file share
        /// </summary>
        public static async Task<bool> UploadVIStoBLobAsync()
        {
            // Uploads the installer from the packages folder under the working directory into a
            // new container, which also points the script extension's file URI at it. The storage
            // key has to be loaded first.
            try
            {
                if (!await UploadFileToBlobAsync(@".\packages\client\" + VIS_version, VIS_version, VIS_containerName))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.Error("CATCH :: " + DateTime.Now.ToString());
                logger.Error("Failed to upload VIS to blob. Ex - " + ex.Message);
                return false;
            }
            return true;
        }
        #endregion

        #region CREATE PROXY VM
        /// <summary>
        /// Create storage account in azure (Portal view vsee - general purpouse account - 2)
        /// </summary>
        /// <param name="storageAccountName">storage account name getting created</param>
        /// <param name="resourceGroup">resource group name</param>
        /// <param name="locationRegion">location region</param>
        public static async Task<bool> CreateStorageAccountAsync(string storageAccountName, string resourceGroup, string locationRegion)
        {
            // Creates a general-purpose v2 Standard LRS account unless one of that name exists in
            // the group, in which case the check caches it in m_StorageAccount for reuse. Storage
            // account names are global across Azure, so a 409 conflict can come from an account
            // elsewhere; the method then retries with a name from ResourceNamer of length 15, and
            // the account that was made is known through m_StorageAccount.
            StorageAccountsOperations storageAccounts = m_StorageClient.StorageAccounts;
            try
            {
                logger.Info("Creating a Storage Account... " + storageAccountName);
                if (!await CheckIfResourceExistAsync(storageAccountName, resourceGroup, AZURE_STORAGE_ACCOUNT))
                {
                    var parameters = new StorageAccountCreateParameters(
                   new Azure.ResourceManager.Storage.Models.Sku(Azure.ResourceManager.Storage.Models.SkuName.StandardLRS),
                   Kind.StorageV2,
                   locationRegion);

                    var accountCreateOp = await storageAccounts.StartCreateAsync(resourceGroup, storageAccountName, parameters);
                    logger.Info("Waiting for completetion...");
                    // The created account model is cached for the key lookup, the proxy fields and
                    // rollback.
                    m_StorageAccount = (await accountCreateOp.WaitForCompletionAsync()).Value;
                    isNewStorageAccount = true;
                    logger.Info("Created Storage Account : " + storageAccountName);
                }
                else
                {
                    logger.Info("Storage account already exists.");
                }

            }
            catch (Azure.RequestFailedException ex)
            {
                logger.Error("RequestFailedException");
                logger.Error(ex.Status);
                // Each retry calls this method again with the new name, so renaming repeats until
                // creation no longer conflicts or a different error occurs.
                if (ex.Status == 409) //Conflict
                {
                    storageAccountName = ResourceNamer.RandomResourceName(storageAccountName, 15);
                    return await CreateStorageAccountAsync(storageAccountName, resourceGroup, locationRegion);
                }
                return false;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to Create storage account.");
                logger.Error(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Create virtual network in the selected azure account
        /// </summary>
        /// <param name="virtualNetworkName">virtual network getting created</param>
        /// <param name="resourceGroupName">azure resource group name</param>
        /// <param name="locationRegion">azure location region</param>
        /// <param name="_subnet">azure subnet, added to the virtual network if that exists already</param>
        public static async Task<bool> CreateVirtualNetworkAsync(string virtualNetworkName, string resourceGroupName, string locationRegion, string _subnet)
        {
            VirtualNetworksOperations virtualNetworks = m_NetworkClient.VirtualNetworks;
            try
            {
                logger.Info("Creating virtual network.. " + virtualNetworkName);

                if (!await CheckIfResourceExistAsync(virtualNetworkName, resourceGroupName, AZURE_VIRTUAL_NETWORK))
                {
                    logger.Info("Creating Virtual Ntwork ....");

                    AddressSpace addressSpace = new AddressSpace();
                    addressSpace.AddressPrefixes.Add("10.0.0.0/16");

                    m_Subnet = new Subnet();
                    m_Subnet.Name = _subnet;
                    m_Subnet.AddressPrefix = "10.0.0.0/24";

                    VirtualNetwork vNet = new VirtualNetwork()
                    {
                        Location = locationRegion,
                        AddressSpace = addressSpace,
                    };
                    vNet.Subnets.Add(m_Subnet);

                    // The first await waits for the operation to start, the second for the network
                    // to finish provisioning.
                    m_VirtualNetwork = (await (await virtualNetworks.StartCreateOrUpdateAsync(resourceGroupName, virtualNetworkName, vNet)).WaitForCompletionAsync()).Value;
                    isNewVirtualNetwork = true;
                    isNewSubnet = true;
                    logger.Info("Created virtual network.");
                }
                else
                {
                    logger.Info("Virtual Network already exists.");
                    // The subnet check searches the network cached by the check above.
                    if (!await CheckIfResourceExistAsync(_subnet, resourceGroupName, AZURE_SUBNET, virtualNetworkName))
                    {
                        Console.WriteLine("Subnet doesn't exist creating new one");
                        if (!CreateSubnet(_subnet, resourceGroupName))
                        {
                            logger.Info("Failed to create subnet for azure virtual network");
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to create virtual network. Ex - " + ex.Message);
                return false;
            }
            return true;
        }

        public static string GetRandomIpAddress(List<Subnet> resList)
        {
            String[] FirstIp = resList.FirstOrDefault().AddressPrefix.Split('.');
            Random r = new Random();
            string NewIp = string.Format("{0}.{1}.{2}.{3}", FirstIp.ElementAt(0), FirstIp.ElementAt(1), r.Next(0, 255), FirstIp.ElementAt(3));
            if (CheckIfAddressPrefixExists(resList, NewIp))
            {
                return NewIp;
            }
            NewIp = GetRandomIpAddress(resList);
            return NewIp;
        }

        /// <summary>
        /// Returns false as soon as any subnet has exactly this prefix string and true otherwise,
        /// so true means the prefix is free; the comparison is plain string equality.
        /// </summary>
        public static bool CheckIfAddressPrefixExists(List<Subnet> resList, string addressPrefix)
        {
            foreach (Subnet subnet in resList)
            {
                if (subnet.AddressPrefix == addressPrefix)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Create subnet with some logic - increment the starting value of the IPv4 by 1 in the range pool.
        /// In one azure account, mostly vm share the same virtual network. - here the address space is just incremented by one and range
        /// so one subnet is reserved for one azure account, one restored vm.
        /// </summary>
        /// <param name="subnetName">unique subnet name</param>
        /// <param name="resourceGroupName">azure resource group name</param>
        public static bool CreateSubnet(string subnetName, string resourceGroupName)
        {
            // Adds a subnet to the cached m_VirtualNetwork, so a virtual network check or creation
            // must have set that field. The prefix comes from GetRandomIpAddress over the existing
            // subnets, the operation is polled every two seconds, and the result goes to m_Subnet
            // with isNewSubnet set for rollback. Returns false on any error.
            try
            {
                foreach (string prefix in m_VirtualNetwork.AddressSpace.AddressPrefixes)
                {
                    Console.WriteLine(prefix);
                }
                // The subnets are copied into a list because GetRandomIpAddress works on
                // List<Subnet>.
                var subnets = m_VirtualNetwork.Subnets.GetEnumerator();
                var resList = new List<Subnet>();
                while (subnets.MoveNext())
                {
                    resList.Add(subnets.Current);
                }

                string addressPrefix = GetRandomIpAddress(resList);
                logger.Info("addressPrefix :: " + addressPrefix);
                logger.Info("Creating subnet :: " + subnetName);
                logger.Info("ResourceGroup :: " + resourceGroupName);
                logger.Info("VirtualNetwork :: " + m_VirtualNetwork.Name);
                m_Subnet = new Subnet();
                m_Subnet.Name = subnetName;
                m_Subnet.AddressPrefix = addressPrefix;
                var op = m_NetworkClient.Subnets.StartCreateOrUpdate(resourceGroupName, m_VirtualNetwork.Name, subnetName,m_Subnet);
                while (!op.HasCompleted)
                {
                    logger.Info("Waiting to create subnet");
                    op.UpdateStatus();
                    Thread.Sleep(2000);
                }
                logger.Info("Created subnet");
                m_Subnet = op.Value;
                isNewSubnet = true;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to create Subnet. Ex - " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes only the resources whose isNew flag is set, dependents before what contains
        /// them: interface, public IP, subnet, security group, virtual network, storage account,
        /// resource group. Each delete helper catches its own errors, so one failed delete does not
        /// stop the rest, and all flags are cleared afterwards whether or not the deletes
        /// succeeded. The helpers take the group from m_ResourceGroup.
        /// </summary>
        public static async Task RollbackChangesAsync()
        {
            try
            {
                logger.Info("Going to rollback the changes.");
                if (isNewNetworkInterface)
                {
                    await DeleteNetworkInterfaceAsync();
                }
                if (isNewPublicIP)
                {
                    await DeletePublicIPAddressAsync();
                }
                if (isNewSubnet)
                {
                    DeleteSubnet();
                }
                if (isNewNetworkSecurityGroup)
                {
                    await DeleteNetworkSecurityGroupAsync();
                }

                if (isNewVirtualNetwork)
                {
                    await DeleteVirtualNetworkAsync();
                }

                if (isNewStorageAccount)
                {
                    await DeleteStorageAccountAsync();
                }
                if (isNewResourceGroup)
                {
                    await DeleteResourceGroupAsync();
                }
                // Clearing every flag means a second rollback in the same run deletes nothing.
                isNewNetworkInterface = isNewPublicIP = isNewSubnet = isNewNetworkSecurityGroup = isNewVirtualNetwork = isNewStorageAccount = isNewResourceGroup = false;
                logger.Info("Finished rollback changes.");
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to rollback changes.");
                logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Delete created public ip address
        /// </summary>
        public static async Task<bool> DeletePublicIPAddressAsync()
        {
            // Deletes the public IP in m_PublicIP from the group in m_ResourceGroup and waits for
            // completion; returns false when either field is unset or the delete fails.
            try
            {
                logger.Info("Deleting Public IP Address ... " + m_PublicIP.Name);
                await (await m_NetworkClient.PublicIPAddresses.StartDeleteAsync(m_ResourceGroup.Name, m_PublicIP.Name)).WaitForCompletionAsync();
                logger.Info("Deleted Public IP Address.");
            }
            catch (Exception ex)
            {
                logger.Error("Failed to delete public ip address. Ex - " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Delete OPeration is used from rollback changes in failure case 
        /// Delete created network interface
        /// </summary>

        public static async Task<bool> DeleteNetworkInterfaceAsync()
        {
            // Deletes the interface in m_NetworkInterface from the group in m_ResourceGroup and
            // waits; it has to go before the public IP and subnet it references.
            try
            {
                logger.Info("Deleting Network Interface ... " + m_NetworkInterface.Name);
                await (await m_NetworkClient.NetworkInterfaces.StartDeleteAsync(m_ResourceGroup.Name, m_NetworkInterface.Name)).WaitForCompletionAsync();
                logger.Info("Deleted Network Interface.");
            }
            catch (Exception ex)
            {
                logger.Error("Failed to delete network interface. Ex - " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Delete OPeration is used from rollback changes in failure case
        /// Delete the virutal network
        /// </summary>
        public static async Task<bool> DeleteVirtualNetworkAsync()
        {
            // Deletes the network in m_VirtualNetwork from the group in m_ResourceGroup and waits;
            // returns false when either field is unset or the delete fails.
            try
            {
                logger.Info("Deleting Virtual Network.. " + m_VirtualNetwork.Name);
                await (await m_NetworkClient.VirtualNetworks.StartDeleteAsync(m_ResourceGroup.Name, m_VirtualNetwork.Name)).WaitForCompletionAsync();
                logger.Info("Virtual Network deleted. ");
            }
            catch (Exception ex)
            {
                logger.Error("Failed to delete virtual network. Ex - " + ex.Message);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Delete OPeration is used from rollback changes in failure case
        /// Delete the subnet
        /// </summary>
        public static bool DeleteSubnet()
        {
            // Deletes m_Subnet from m_VirtualNetwork in the group in m_ResourceGroup, blocking the
            // thread on the long-running operation; returns false when a field is unset or the
            // delete fails.
            try
            {
                logger.Info("Deleting Subnet : " + m_Subnet.Name);
                m_NetworkClient.Subnets.StartDelete(m_ResourceGroup.Name, m_VirtualNetwork.Name, m_Subnet.Name).WaitForCompletionAsync().AsTask().Wait();
                logger.Info("Deleted Subnet");
            }
            catch (Exception ex)
            {
                logger.Error("Failed to delete subnet. Ex - " + ex.Message);
                return false;
            }
            return true;
        }



        /// <summary>
        /// Delete OPeration is used from rollback changes in failure case
        /// Delete the network security group
        /// </summary>
        public static async Task<bool> DeleteNetworkSecurityGroupAsync()
        {
            // Deletes the group in m_NetworkSecurityGroup from the group in m_ResourceGroup and
            // waits; returns false when either field is unset or the delete fails.
            NetworkSecurityGroupsOperations networkSecurityGroups = m_NetworkClient.NetworkSecurityGroups;

            try
            {
                logger.Info("Deleting NetworkSecurityGroup... " + m_NetworkSecurityGroup.Name);
                await (await networkSecurityGroups.StartDeleteAsync(m_ResourceGroup.Name, m_NetworkSecurityGroup.Name)).WaitForCompletionAsync();
                logger.Info("Network Security Group deleted. ");
            }
            catch (Exception ex)
            {
                logger.Error("Failed to delete storage account. Ex - " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Delete OPeration is used from rollback changes in failure case
        /// Delete the resource group if the azure request or restore job fails
        /// </summary>
        public static async Task<bool> DeleteResourceGroupAsync()
        {
            // Deletes the group named in m_ResourceGroup and waits; deleting a group also removes
            // every resource still inside it.
            ResourceGroupsOperations resourceGroups = m_ResourcesClient.ResourceGroups;

            try
            {
                logger.Info("Deleting new Resource Group : " + m_ResourceGroup.Name);
                await (await resourceGroups.StartDeleteAsync(m_ResourceGroup.Name)).WaitForCompletionAsync();
                logger.Info("Resource Group deleted. ");
            }
            catch (Exception ex)
            {
                logger.Error("Failed to delete resource group. Ex - " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Delete OPeration is used from rollback changes in failure case
        /// Delete the storage account 
        /// </summary>
        public static async Task<bool> DeleteStorageAccountAsync()
        {
            // Deletes the account in m_StorageAccount from the group in m_ResourceGroup;
            // DeleteAsync is a single request rather than a long-running operation, so there is
            // nothing to poll.
            StorageAccountsOperations storageAccounts = m_StorageClient.StorageAccounts;
            try
            {
                logger.Info("Deleting new Storage Account : " + m_StorageAccount.Name);
                await storageAccounts.DeleteAsync(m_ResourceGroup.Name, m_StorageAccount.Name);
                logger.Info("Storage account deleted. ");
            }
            catch (Exception ex)
            {
                logger.Error("Failed to delete storage account. Ex - " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Create azure proxy vm where all the the remote storages are mapped. It acts like media server/iscsi target.
        /// </summary>
        /// <param name="_vmName">azure proxy vm name</param>
        /// <param name="_locationRegion">azure proxy vm  location region</param>
        /// <param name="_resourceGroup">azure proxy vm resource group name</param>
        /// <param name="_userName">azure proxy vm  userName</param>
        /// <param name="_passWord">azure proxy vm  password</param>
        /// <param name="_vmSizeType">azure proxy vm size</param>
        /// <param name="_storageAccount">azure storage account where the proxy vm will be running in container</param>
        /// <param name="_virtualNetwork">azure proxy vm virtual network</param>
        /// <param name="_networkInterface">azure proxy vm network interface</param>
        /// <param name="_nsg">azure proxy vm network security group</param>
        /// <param name="_subnet">azure proxy vm subnet - (default)</param>
        /// <param name="_dns">azure proxy vm dns name (FQDN)</param>
        /// <param name="_tenantName">azure account msa tenant id</param>
        /// <param name="_subscriptionId">azure account subscription id</param>
        /// <param name="_clientId">azure active directory application id</param>
        /// <param name="_clientSecret">azure active directory application secretkey</param>
        public static bool CreateAzureProxyVM(string _vmName, string _locationRegion, string _resourceGroup, string _userName, string _passWord, string _vmSizeType, string _storageAccount,
            string _virtualNetwork, string _networkInterface, string _nsg, string _subnet, string _dns, string _tenantName, string _clientId, string _clientSecret, string _subscriptionId)
        {
            // Synchronous entry point: rebuilds the clients from the credentials, runs
            // CreateAzureProxyVMAsync to completion and, on success, records the proxy VM's name,
            // resource id, region, subscription, size, storage account, resource group and virtual
            // network from the models cached during creation. On failure the async flow has
            // already rolled back, false is returned, and the proxy fields keep their earlier
            // values.
            SetAzureClient(_tenantName, _subscriptionId, _clientId, _clientSecret);
            m_ProxyRegion = _locationRegion;
            Task<bool> proxyVMStatusTask = CreateAzureProxyVMAsync(_vmName, _locationRegion, _resourceGroup, _userName, _passWord, _vmSizeType, _storageAccount,
                _virtualNetwork, _networkInterface, _nsg, _subnet, _dns);
            proxyVMStatusTask.Wait();
            if (proxyVMStatusTask.Result)
            {
                Console.WriteLine("Proxy VM Creation is successfull.");
                m_ProxyVmName = m_AzProxyVirtualMachine.Name;
                m_ProxyVmId = m_AzProxyVirtualMachine.Id;

                m_ProxyRegion = m_AzProxyVirtualMachine.Location;
                m_ProxySubscriptionId = m_SubscriptionId;
                m_ProxyVmSize = _vmSizeType;
                // Taken from the cached model, so after a 409 rename this is the account actually
                // created rather than the name passed in.
                m_ProxyStorageAccount = m_StorageAccount.Name;
                m_ProxyResourceGroup = m_ResourceGroup.Name;
                m_ProxyVirtualNetwork = m_VirtualNetwork.Name;
                Console.WriteLine("DATA ASSIGNED");
            }
            
            return proxyVMStatusTask.Result;

        }
        #endregion

        #region OUTPUT_JSON_RESULTS

        /// <summary>
        /// Reconnects with the given credentials and serialises the subscription and region tree as
        /// {subscriptionDetails, responseStatus:1}. No subscriptions, or any error including bad
        /// credentials, produce subscriptionDetails holding a FAILED_STATUS with status 0 and a
        /// message instead; that failure JSON has no responseStatus field.
        /// </summary>
        public async static Task<string> CreateJsonForAzureSubscriptionAsync(string tenantId, string subscriptionId, string clientId, string clientSecret)
        {
            string jsonResponse = "";
            try
            {
                Console.WriteLine("Listing Azure Subscription :: ");
                SetAzureClient(tenantId, subscriptionId, clientId, clientSecret);
                List<SUBSCRIPTION> subObj = await ListAzureSubscription();

                if (subObj.Count > 0)
                {
                    jsonResponse = JsonConvert.SerializeObject(new
                    {
                        subscriptionDetails = subObj,
                        responseStatus = 1,
                    });
                }
                else
                {
                    Console.WriteLine("No subscriptions");
                    jsonResponse = JsonConvert.SerializeObject(new
                    {
                        subscriptionDetails = new FAILED_STATUS
                        {
                            ErrorMessage = "No subscriptions listed",
                            status = 0,
                        }
                    });
                }
            }
            catch (System.Exception ex)
            {
                string error_message = "";
                error_message = ex.Message;
                // The exception message gets a hint about connectivity appended before it is
                // logged and returned.
                error_message += " Kindly Check your internet connection too.";
                logger.Error(error_message);
                jsonResponse = JsonConvert.SerializeObject(new
                {
                    subscriptionDetails = new FAILED_STATUS
                    {
                        ErrorMessage = error_message,
                        status = 0
                    }
                });
            }
            Console.WriteLine(jsonResponse);
            return jsonResponse;
        }


        /// <summary>
        /// Reconnects and serialises the VM sizes and the per-group resource tree for one region as
        /// {resources, responseStatus:1}. The list methods swallow their own errors, so failures
        /// show up as empty or partial lists while responseStatus stays 1.
        /// </summary>
        public static string CreateJsonForAzureResources(string subscriptionId, string location, string clientId, string clientSecret, string tenantId)
        {
            SetAzureClient(tenantId, subscriptionId, clientId, clientSecret);
            // Turns a display name into the ARM form the list filters compare against: " East US "
            // becomes eastus.
            location = location.Trim().ToLower().Replace(" ", "");
            AZURERESOURCES resourceListObj = new AZURERESOURCES();
            
            Task<List<VMSIZE>> vmsizes = ListAzureVMSizes(subscriptionId, location);
            vmsizes.Wait();
            Task<List<RESOURCEGROUP>> resGrps = ListResourceGroups(subscriptionId, location);
            resGrps.Wait();

            resourceListObj.resourceGroupList = resGrps.Result;
            resourceListObj.vmSizeList = vmsizes.Result;

            return JsonConvert.SerializeObject(new
            {
                resources = resourceListObj,
                responseStatus = 1,
            });
        }

        #endregion

        #region CREATE PROXY VM
        /// <summary>
        /// Builds the proxy VM's environment in dependency order: resource group, storage account,
        /// security group, public IP, virtual network with subnet, network interface; then loads
        /// the storage key, uploads the installer, creates the VM with its install script, deletes
        /// the upload container and deallocates the VM. Any failed step, or an exception, triggers
        /// RollbackChangesAsync, which removes only what this run created. Name clashes can rename
        /// the public IP and interface.
        /// </summary>
        public async static Task<bool> CreateAzureProxyVMAsync(string _vmName, string _locationRegion, string _resourceGroup, string _userName, string _passWord, string _vmSizeType, string _storageAccount,
            string _virtualNetwork, string _networkInterface, string _nsg, string _subnet, string _dns)
        {
            bool vmStatus = false;
            try
            {
                logger.Info("Creation of Azure Proxy VM initiated.");

                /*proxy vm creation steps
                 1. resource group
                 2. storge account
                 3. vm */

                if (!await CreateResourceGroupAsync(_resourceGroup, _locationRegion))
                {
                    await RollbackChangesAsync();
                    return false;
                }

                if (!await CreateStorageAccountAsync(_storageAccount, _resourceGroup, _locationRegion))
                {
                    await RollbackChangesAsync();
                    return false;
                }

                if (!await CreateNetworkSecurityGroupAsync(_nsg, _resourceGroup, _locationRegion))
                {
                    await RollbackChangesAsync();
                    return false;
                }
          
                // _dns names the public IP resource; its DNS label is generated separately.
                if (!await CreatePublicIPAddressAsync(_dns, _resourceGroup, _locationRegion))
                {
                    await RollbackChangesAsync();
                    return false;
                }


                if (!await CreateVirtualNetworkAsync(_virtualNetwork, _resourceGroup, _locationRegion, _subnet))
                {
                    await RollbackChangesAsync();
                    return false;
                }

                // The interface is created with the public IP attached, since isPublicIP defaults
                // to true.
                if (!await CreateNetworkInterfaceAsync(_networkInterface, _locationRegion, _resourceGroup, _virtualNetwork, _subnet))
                {
                    await RollbackChangesAsync();
                    return false;
                }

                // The key is read from the account created or found above, so the upload lands in
                // that account.
                if (await GetAzureStorageKeyAsync(m_ResourceGroup.Name, m_StorageAccount.Name))
                {
                    if (!await UploadVIStoBLobAsync())
                    {
                        await RollbackChangesAsync();
                        return false;
                    }
                }
                else
                {
                    await RollbackChangesAsync();
                    return false;
                }

                vmStatus = await CreateProxyVMAsync(_vmName, _locationRegion, _resourceGroup, _vmSizeType, _userName, _passWord);
                // The container is deleted whether or not VM creation succeeded.
                await DeleteContainer();
                if (!vmStatus)
                {
                    await RollbackChangesAsync();
                    return false;
                }

                // A failed power-off is only logged; the VM exists and the method still reports
                // success.
                if (await PowerOFFAzureVM(m_AzProxyVirtualMachine))
                {
                    logger.Info("Successfully powered off the proxy vm");
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to Proxy VM in Azure. ex- " + ex.Message);
                logger.Error(ex);
                await RollbackChangesAsync();
                vmStatus = false;
            }
            return vmStatus;
        }

        /// <summary>
        /// Create a azure proxy virtual macine using resource elelments such as - network interface
        /// </summary>
        /// <param name="_vmName">virtual machine name</param>
        /// <param name="_locationRegion">azure location region</param>
        /// <param name="_resourceGroup">resource group name</param>
        /// <param name="_vmSizeType">azure virtual machine size</param>
        /// <param name="_userName">azure virutal machine username</param>
        /// <param name="_password">azure virutal machine password</param>
        public async static Task<bool> CreateProxyVMAsync(string _vmName, string _locationRegion, string _resourceGroup, string _vmSizeType, string _userName, string _password)
        {
            // Creates the proxy VM from the Windows Server marketplace image in a new availability
            // set on the interface in m_NetworkInterface, then adds a Custom Script Extension that
            // downloads the installer from VISWindowsInstallScriptFileUris with the stored account
            // name and key and runs the install command. Waits for the VM, then the extension,
            // then three more minutes, and stores the VM in m_AzProxyVirtualMachine. Any error
            // returns false.
            try
            {
                logger.Info("VMName : " + _vmName);
                logger.Info("Location : " + _locationRegion);
                logger.Info("ResourceGrp : " + _resourceGroup);
                logger.Info("VMSize : " + _vmSizeType);
                logger.Info("username : " + _userName);
                logger.Info("fileURI : " + VISWindowsInstallScriptFileUris[0]);
                logger.Info("strAccName : " + m_StorageAccountName);

                // The command copies the downloaded installer into a folder on drive C, runs it
                // silently, turns off password expiry for the admin account, and disables
                // automatic Windows Update through the policy registry key.
                string VISscriptWindowsInstallCommand = @"xcopy Sytemex* c:\Sytemex\ && c:\Sytemex\" + VIS_version + @" /s /v""/q SILENTINSTALL=1"" && " +
                                                        @"WMIC USERACCOUNT WHERE ""Name='" + _userName + @"'"" SET PasswordExpires=FALSE && " +
                                                        @"reg add HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU /v NoAutoUpdate /t REG_DWORD /d 1";

                var virtualMachinesClient = m_ComputeClient.VirtualMachines;
                var availabilitySetClient = m_ComputeClient.AvailabilitySets;
                var virtualMachineExtensionsClient = m_ComputeClient.VirtualMachineExtensions;

                logger.Info("--------Start create AvailabilitySet--------");

                // Five update domains and two fault domains; the Aligned SKU is what an
                // availability set needs for VMs on managed disks.
                AvailabilitySet newAvailabilitySet = new AvailabilitySet(_locationRegion)
                {
                    PlatformUpdateDomainCount = 5,
                    PlatformFaultDomainCount = 2,
                    Sku = new Azure.ResourceManager.Compute.Models.Sku
                    {
                        Name = "Aligned"
                    }
                };
                // The set is named after the VM with an _aSet suffix; rerunning with the same name
                // updates the existing set.
                newAvailabilitySet = await availabilitySetClient.CreateOrUpdateAsync(_resourceGroup, _vmName + "_aSet", newAvailabilitySet);

                logger.Info("--------Start create VM--------");

                m_AzProxyVirtualMachine = new VirtualMachine(_locationRegion);
                m_AzProxyVirtualMachine.NetworkProfile = new Azure.ResourceManager.Compute.Models.NetworkProfile();
                NetworkInterfaceReference networkReference = new NetworkInterfaceReference()
                {
                    Id = m_NetworkInterface.Id
                };
                m_AzProxyVirtualMachine.NetworkProfile.NetworkInterfaces.Add(networkReference);
                m_AzProxyVirtualMachine.HardwareProfile = new HardwareProfile()
                {
                    VmSize = _vmSizeType
                };
                m_AzProxyVirtualMachine.OsProfile = new OSProfile()
                {
                    ComputerName = _vmName,
                    AdminUsername = _userName,
                    AdminPassword = _password
                };
                m_AzProxyVirtualMachine.StorageProfile = new StorageProfile()
                {
                    ImageReference = new ImageReference
                    {
                        Offer = "WindowsServer",
                        Publisher = "MicrosoftWindowsServer",
                        Sku = "2016-Datacenter",
                        Version = "latest",
                    }
                };
                // A VM can only join an availability set when it is created, so the set is
                // attached in this first request.
                m_AzProxyVirtualMachine.AvailabilitySet = new Azure.ResourceManager.Compute.Models.SubResource()
                {
                    Id = newAvailabilitySet.Id
                };

                // UpdateStatus runs before each two-second sleep, so the first status check
                // happens immediately.
                VirtualMachinesCreateOrUpdateOperation op = virtualMachinesClient.StartCreateOrUpdate(_resourceGroup, _vmName, m_AzProxyVirtualMachine);
                while (!op.HasCompleted)
                {
                    logger.Info("Waiting to create VM ...");
                    op.UpdateStatus();
                    Thread.Sleep(2000);
                }
                // op.Value carries the provisioned VM with its id, which the extension step and
                // CreateAzureProxyVM read.
                m_AzProxyVirtualMachine = op.Value;
                logger.Info("VM ID: " + m_AzProxyVirtualMachine.Id);
                logger.Info("--------Done create VM--------");

                logger.Info("--------Adding Extension script-------- " + DateTime.Now.ToString());
                // Settings are stored in the clear and carry the file URIs and command; the
                // account name and key go in ProtectedSettings, which Azure keeps encrypted and
                // does not return on reads, and let the extension download from the container.
                var virtualMachineExtension = new VirtualMachineExtension(_locationRegion)
                {
                    Publisher = windowsCustomScriptExtensionPublisherName,
                    TypePropertiesType = windowsCustomScriptExtensionTypeName,
                    TypeHandlerVersion = windowsCustomScriptExtensionVersionName,
                    AutoUpgradeMinorVersion = true,
                    Settings = new Dictionary<string, object>
                            {
                                { "fileUris", VISWindowsInstallScriptFileUris},
                                {
                                  "commandToExecute", VISscriptWindowsInstallCommand
                                }
                            },
                    ProtectedSettings = new Dictionary<string, object>
                            {
                                { "storageAccountName", m_StorageAccountName },
                                { "storageAccountKey", m_StorageAccessKey }
                            }
                };
                // The start call is synchronous and only the completion wait is awaited, so the
                // method resumes once the extension reports that the command finished.
                await virtualMachineExtensionsClient
                    .StartCreateOrUpdate(_resourceGroup, _vmName, windowsCustomScriptExtensionName, virtualMachineExtension).WaitForCompletionAsync();
                Thread.Sleep(180000);
                logger.Info("--------Done with script extension-------- ");
                logger.Info("SUCCESS :: " + DateTime.Now.ToString());
                logger.Info("Creation of ProxyVM in Azure : Success");
            }
            catch (Exception ex)
            {
                logger.Error("CATCH :: " + DateTime.Now.ToString());
                logger.Error("Failed to create azure proxy VM. ex - ");
                Console.WriteLine(ex);
                return false;
            }
            return true;
        }
        #endregion
    }
}
