// Stands in for Azure.ResourceManager.Compute (preview): ComputeManagementClient with the called operation
// groups and models, kept by the in-memory Resource Manager in Arm.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Azure.Core;
using Azure.ResourceManager.Compute.Models;
using Newtonsoft.Json.Linq;

namespace Azure.ResourceManager.Compute
{
    public class ComputeManagementClient
    {
        public ComputeManagementClient(string subscriptionId, TokenCredential tokenCredential)
        {
            VirtualMachines = new VirtualMachinesOperations(subscriptionId);
            VirtualMachineSizes = new VirtualMachineSizesOperations();
            Disks = new DisksOperations(subscriptionId);
            Snapshots = new SnapshotsOperations(subscriptionId);
            AvailabilitySets = new AvailabilitySetsOperations(subscriptionId);
            VirtualMachineExtensions = new VirtualMachineExtensionsOperations(subscriptionId);
        }

        public virtual VirtualMachinesOperations VirtualMachines { get; }
        public virtual VirtualMachineSizesOperations VirtualMachineSizes { get; }
        public virtual DisksOperations Disks { get; }
        public virtual SnapshotsOperations Snapshots { get; }
        public virtual AvailabilitySetsOperations AvailabilitySets { get; }
        public virtual VirtualMachineExtensionsOperations VirtualMachineExtensions { get; }
    }

    public class VirtualMachinesCreateOrUpdateOperation : ArmOperation<VirtualMachine> { }
    public class VirtualMachinesDeallocateOperation : ArmOperation<Response> { }
    public class VirtualMachinesStartOperation : ArmOperation<Response> { }
    public class DisksCreateOrUpdateOperation : ArmOperation<Disk> { }
    public class DisksDeleteOperation : ArmOperation<Response> { }
    public class SnapshotsCreateOrUpdateOperation : ArmOperation<Snapshot> { }
    public class SnapshotsGrantAccessOperation : ArmOperation<AccessUri> { }
    public class SnapshotsRevokeAccessOperation : ArmOperation<Response> { }
    public class SnapshotsDeleteOperation : ArmOperation<Response> { }

    public class VirtualMachinesOperations : ResourceOperations
    {
        internal VirtualMachinesOperations(string subscriptionId) : base(subscriptionId, "Microsoft.Compute/virtualMachines") { }

        public virtual Response<VirtualMachine> Get(string resourceGroupName, string vmName) => Arm.Value(Get<VirtualMachine>(resourceGroupName, vmName));

        public virtual Pageable<VirtualMachine> List(string resourceGroupName) => Arm.Pages(List<VirtualMachine>(resourceGroupName));

        public virtual VirtualMachinesCreateOrUpdateOperation StartCreateOrUpdate(string resourceGroupName, string vmName, VirtualMachine parameters)
        {
            if (!Arm.Settings["vmSizes"].Any(s => (string)s["Name"] == parameters.HardwareProfile?.VmSize))
            {
                throw Arm.Fail(400, "InvalidParameter", "The requested VM size '" + parameters.HardwareProfile?.VmSize + "' is not available.");
            }
            // Network interfaces and managed disks must exist.
            foreach (string id in parameters.NetworkProfile.NetworkInterfaces.Select(n => n.Id)
                .Concat(parameters.StorageProfile.DataDisks.Where(d => d.ManagedDisk != null).Select(d => d.ManagedDisk.Id))
                .Concat(new[] { parameters.StorageProfile.OsDisk?.ManagedDisk?.Id }.Where(i => i != null)))
            {
                Arm.Raw(id);
            }
            parameters.VmId = parameters.VmId ?? Guid.NewGuid().ToString();
            return Arm.Done<VirtualMachinesCreateOrUpdateOperation, VirtualMachine>(Put(resourceGroupName, vmName, parameters));
        }

        public virtual VirtualMachinesDeallocateOperation StartDeallocate(string resourceGroupName, string vmName)
        {
            Get<VirtualMachine>(resourceGroupName, vmName);
            return Arm.Done<VirtualMachinesDeallocateOperation, Response>(Arm.Ok);
        }

        public virtual Task<VirtualMachinesDeallocateOperation> StartDeallocateAsync(string resourceGroupName, string vmName) => Task.FromResult(StartDeallocate(resourceGroupName, vmName));

        public virtual VirtualMachinesStartOperation StartStart(string resourceGroupName, string vmName)
        {
            Get<VirtualMachine>(resourceGroupName, vmName);
            return Arm.Done<VirtualMachinesStartOperation, Response>(Arm.Ok);
        }

        public virtual Task<ArmOperation<Response>> StartDeleteAsync(string resourceGroupName, string vmName) => Task.FromResult(Arm.Done(Delete(resourceGroupName, vmName)));
    }

    public class VirtualMachineSizesOperations
    {
        public virtual AsyncPageable<VirtualMachineSize> ListAsync(string location)
        {
            Arm.CheckLocation(location);
            return Arm.AsyncPages(Arm.Settings["vmSizes"].ToObject<List<VirtualMachineSize>>());
        }
    }

    public class DisksOperations : ResourceOperations
    {
        internal DisksOperations(string subscriptionId) : base(subscriptionId, "Microsoft.Compute/disks") { }

        public virtual DisksCreateOrUpdateOperation StartCreateOrUpdate(string resourceGroupName, string diskName, Disk disk)
        {
            disk.CreationData.CheckSource();
            return Arm.Done<DisksCreateOrUpdateOperation, Disk>(Put(resourceGroupName, diskName, disk));
        }

        public virtual DisksDeleteOperation StartDelete(string resourceGroupName, string diskName) => Arm.Done<DisksDeleteOperation, Response>(Delete(resourceGroupName, diskName));
    }

    public class SnapshotsOperations : ResourceOperations
    {
        internal SnapshotsOperations(string subscriptionId) : base(subscriptionId, "Microsoft.Compute/snapshots") { }

        public virtual Response<Snapshot> Get(string resourceGroupName, string snapshotName) => Arm.Value(Get<Snapshot>(resourceGroupName, snapshotName));

        public virtual SnapshotsCreateOrUpdateOperation StartCreateOrUpdate(string resourceGroupName, string snapshotName, Snapshot snapshot)
        {
            snapshot.CreationData.CheckSource();
            return Arm.Done<SnapshotsCreateOrUpdateOperation, Snapshot>(Put(resourceGroupName, snapshotName, snapshot));
        }

        // The read access is a SAS address of the snapshot's blob, which only Blob Storage serves.
        public virtual SnapshotsGrantAccessOperation StartGrantAccess(string resourceGroupName, string snapshotName, GrantAccessData grantAccessData)
        {
            Get<Snapshot>(resourceGroupName, snapshotName);
            string sas = "https://" + snapshotName.ToLowerInvariant() + ".snapshot.invalid/abcd?sp=r&sig=" + Guid.NewGuid().ToString("N");
            return Arm.Done<SnapshotsGrantAccessOperation, AccessUri>(new AccessUri { AccessSAS = sas });
        }

        public virtual SnapshotsRevokeAccessOperation StartRevokeAccess(string resourceGroupName, string snapshotName)
        {
            Get<Snapshot>(resourceGroupName, snapshotName);
            return Arm.Done<SnapshotsRevokeAccessOperation, Response>(Arm.Ok);
        }

        public virtual SnapshotsDeleteOperation StartDelete(string resourceGroupName, string snapshotName) => Arm.Done<SnapshotsDeleteOperation, Response>(Delete(resourceGroupName, snapshotName));
    }

    public class AvailabilitySetsOperations : ResourceOperations
    {
        internal AvailabilitySetsOperations(string subscriptionId) : base(subscriptionId, "Microsoft.Compute/availabilitySets") { }

        public virtual Task<Response<AvailabilitySet>> CreateOrUpdateAsync(string resourceGroupName, string availabilitySetName, AvailabilitySet parameters)
            => Task.FromResult(Arm.Value(Put(resourceGroupName, availabilitySetName, parameters)));
    }

    public class VirtualMachineExtensionsOperations : ResourceOperations
    {
        internal VirtualMachineExtensionsOperations(string subscriptionId) : base(subscriptionId, "Microsoft.Compute/virtualMachines") { }

        public virtual ArmOperation<VirtualMachineExtension> StartCreateOrUpdate(string resourceGroupName, string vmName, string vmExtensionName, VirtualMachineExtension extensionParameters)
        {
            string vm = Id(resourceGroupName, vmName);
            Arm.Raw(vm);
            ArmOperation<VirtualMachineExtension> op = Arm.Done(Arm.Put(vm + "/extensions/" + vmExtensionName, extensionParameters));
            // The script handler downloads its files: one not given by an absolute address fails the deployment.
            JToken files = extensionParameters.Settings == null ? null : JObject.FromObject(extensionParameters.Settings)["fileUris"];
            if (files != null && files.Any(f => !Uri.IsWellFormedUriString((string)f, UriKind.Absolute)))
            {
                op.Failure = Arm.Fail(400, "VMExtensionProvisioningError", "Failed to download all specified files: " + string.Join(", ", files));
            }
            return op;
        }
    }
}

namespace Azure.ResourceManager.Compute.Models
{
    public enum DiskCreateOptionTypes { FromImage, Empty, Attach }
    public enum DiskCreateOption { Empty, Attach, FromImage, Import, Copy }
    public enum OperatingSystemTypes { Windows, Linux }
    public enum CachingTypes { None, ReadOnly, ReadWrite }
    public enum StorageAccountTypes { StandardLRS, PremiumLRS, StandardSSDLRS }
    public enum DiskStorageAccountTypes { StandardLRS, PremiumLRS, StandardSSDLRS }
    public enum HyperVGeneration { V1, V2 }
    public enum AccessLevel { None, Read, Write }

    public class VirtualMachine : TrackedResource
    {
        public VirtualMachine(string location)
        {
            Location = location;
        }

        public string VmId { get; set; }
        public HardwareProfile HardwareProfile { get; set; }
        public NetworkProfile NetworkProfile { get; set; }
        public StorageProfile StorageProfile { get; set; }
        public OSProfile OsProfile { get; set; }
        public SubResource AvailabilitySet { get; set; }
    }

    public class HardwareProfile
    {
        public string VmSize { get; set; }
    }

    public class NetworkProfile
    {
        public IList<NetworkInterfaceReference> NetworkInterfaces { get; } = new List<NetworkInterfaceReference>();
    }

    public class NetworkInterfaceReference
    {
        public string Id { get; set; }
        public bool? Primary { get; set; }
    }

    public class StorageProfile
    {
        public ImageReference ImageReference { get; set; }
        public OSDisk OsDisk { get; set; }
        public IList<DataDisk> DataDisks { get; } = new List<DataDisk>();
    }

    public class OSDisk
    {
        public OSDisk(DiskCreateOptionTypes createOption)
        {
            CreateOption = createOption;
        }

        public DiskCreateOptionTypes CreateOption { get; set; }
        public string Name { get; set; }
        public OperatingSystemTypes? OsType { get; set; }
        public VirtualHardDisk Vhd { get; set; }
        public CachingTypes? Caching { get; set; }
        public ManagedDiskParameters ManagedDisk { get; set; }
    }

    public class DataDisk
    {
        public DataDisk(int lun, DiskCreateOptionTypes createOption)
        {
            Lun = lun;
            CreateOption = createOption;
        }

        public int Lun { get; set; }
        public DiskCreateOptionTypes CreateOption { get; set; }
        public string Name { get; set; }
        public VirtualHardDisk Vhd { get; set; }
        public CachingTypes? Caching { get; set; }
        public ManagedDiskParameters ManagedDisk { get; set; }
        public bool? ToBeDetached { get; set; }
    }

    public class VirtualHardDisk
    {
        public string Uri { get; set; }
    }

    public class ManagedDiskParameters
    {
        public string Id { get; set; }
        public StorageAccountTypes? StorageAccountType { get; set; }
    }

    public class OSProfile
    {
        public string ComputerName { get; set; }
        public string AdminUsername { get; set; }
        public string AdminPassword { get; set; }
    }

    public class ImageReference
    {
        public string Publisher { get; set; }
        public string Offer { get; set; }
        public string Sku { get; set; }
        public string Version { get; set; }
    }

    public class SubResource
    {
        public string Id { get; set; }
    }

    public class Sku
    {
        public string Name { get; set; }
    }

    public class AvailabilitySet : TrackedResource
    {
        public AvailabilitySet(string location)
        {
            Location = location;
        }

        public Sku Sku { get; set; }
        public int? PlatformUpdateDomainCount { get; set; }
        public int? PlatformFaultDomainCount { get; set; }
    }

    public class VirtualMachineExtension : TrackedResource
    {
        public VirtualMachineExtension(string location)
        {
            Location = location;
        }

        public string Publisher { get; set; }
        public string TypePropertiesType { get; set; }
        public string TypeHandlerVersion { get; set; }
        public bool? AutoUpgradeMinorVersion { get; set; }
        public object Settings { get; set; }
        public object ProtectedSettings { get; set; }
    }

    public class VirtualMachineSize
    {
        public string Name { get; set; }
        public int? NumberOfCores { get; set; }
        public int? MemoryInMB { get; set; }
        public int? MaxDataDiskCount { get; set; }
    }

    public class Disk : TrackedResource
    {
        public Disk(string location)
        {
            Location = location;
        }

        public DiskSku Sku { get; set; }
        public OperatingSystemTypes? OsType { get; set; }
        public HyperVGeneration? HyperVGeneration { get; set; }
        public CreationData CreationData { get; set; } = new CreationData(DiskCreateOption.Empty);
        public int? DiskSizeGB { get; set; }
    }

    public class Snapshot : TrackedResource
    {
        public Snapshot(string location)
        {
            Location = location;
        }

        public OperatingSystemTypes? OsType { get; set; }
        public CreationData CreationData { get; set; } = new CreationData(DiskCreateOption.Empty);
    }

    public class DiskSku
    {
        public DiskStorageAccountTypes? Name { get; set; }
    }

    public class CreationData
    {
        public CreationData(DiskCreateOption createOption)
        {
            CreateOption = createOption;
        }

        public DiskCreateOption CreateOption { get; set; }
        public string StorageAccountId { get; set; }
        public string SourceUri { get; set; }
        public string SourceResourceId { get; set; }

        // A copy is made from a disk or snapshot that must exist, named by its resource id; a storage
        // account, where one is named, is named by its resource id too.
        internal void CheckSource()
        {
            if (CreateOption == DiskCreateOption.Copy)
            {
                Arm.Raw(SourceResourceId);
            }
            if (!string.IsNullOrEmpty(StorageAccountId))
            {
                Arm.Raw(StorageAccountId);
            }
        }
    }

    public class GrantAccessData
    {
        public GrantAccessData(AccessLevel access, int durationInSeconds) { }
    }

    public class AccessUri
    {
        public string AccessSAS { get; set; }
    }
}
