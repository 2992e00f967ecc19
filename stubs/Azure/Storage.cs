// Stands in for Azure.ResourceManager.Storage (preview): StorageManagementClient with the called operations
// and models, kept by the in-memory Resource Manager in Arm.cs. Account names are unique across all
// subscriptions; an account's two keys are made when they are first listed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Azure.Core;
using Azure.ResourceManager.Storage.Models;
using Newtonsoft.Json.Linq;

namespace Azure.ResourceManager.Storage
{
    public class StorageManagementClient
    {
        public StorageManagementClient(string subscriptionId, TokenCredential tokenCredential)
        {
            StorageAccounts = new StorageAccountsOperations(subscriptionId);
        }

        public virtual StorageAccountsOperations StorageAccounts { get; }
    }

    public class StorageAccountsOperations : ResourceOperations
    {
        private static readonly Random s_Random = new Random();

        internal StorageAccountsOperations(string subscriptionId) : base(subscriptionId, "Microsoft.Storage/storageAccounts") { }

        public virtual AsyncPageable<StorageAccount> ListByResourceGroupAsync(string resourceGroupName) => Arm.AsyncPages(List<StorageAccount>(resourceGroupName));

        public virtual Response<StorageAccount> GetProperties(string resourceGroupName, string accountName) => Arm.Value(Get<StorageAccount>(resourceGroupName, accountName));

        public virtual Task<ArmOperation<StorageAccount>> StartCreateAsync(string resourceGroupName, string accountName, StorageAccountCreateParameters parameters)
        {
            if (!Regex.IsMatch(accountName, "^[a-z0-9]{3,24}$"))
            {
                throw Arm.Fail(400, "AccountNameInvalid", accountName + " is not a valid storage account name.");
            }
            string id = Id(resourceGroupName, accountName);
            lock (Arm.Store)
            {
                if (Arm.Store.Keys.Any(k => k.EndsWith("/" + Type + "/" + accountName, StringComparison.OrdinalIgnoreCase) && !k.Equals(id, StringComparison.OrdinalIgnoreCase)))
                {
                    throw Arm.Fail(409, "StorageAccountAlreadyTaken", "The storage account named " + accountName + " is already taken.");
                }
                StorageAccount account = new StorageAccount { Location = parameters.Location, Kind = parameters.Kind, Sku = parameters.Sku };
                return Task.FromResult(Arm.Done(Put(resourceGroupName, accountName, account)));
            }
        }

        public virtual Task<Response<StorageAccountListKeysResult>> ListKeysAsync(string resourceGroupName, string accountName)
        {
            JObject account = Arm.Raw(Id(resourceGroupName, accountName));
            lock (s_Random)
            {
                if (account["Keys"] == null)
                {
                    account["Keys"] = JArray.FromObject(Enumerable.Range(0, 2).Select(i =>
                    {
                        byte[] key = new byte[64];
                        s_Random.NextBytes(key);
                        return new StorageAccountKey { Value = Convert.ToBase64String(key), Permissions = KeyPermission.Full };
                    }));
                }
            }
            return Task.FromResult(Arm.Value(new StorageAccountListKeysResult { Keys = account["Keys"].ToObject<List<StorageAccountKey>>() }));
        }

        public virtual Task<Response> DeleteAsync(string resourceGroupName, string accountName) => Task.FromResult(Delete(resourceGroupName, accountName));
    }
}

namespace Azure.ResourceManager.Storage.Models
{
    public enum SkuName { StandardLRS, StandardGRS, StandardRagrs, StandardZRS, PremiumLRS }
    public enum SkuTier { Standard, Premium }
    public enum Kind { Storage, StorageV2, BlobStorage, FileStorage, BlockBlobStorage }
    public enum KeyPermission { Read, Full }

    public class Sku
    {
        public Sku(SkuName name)
        {
            Name = name;
        }

        public SkuName Name { get; set; }
        public SkuTier? Tier => Name == SkuName.PremiumLRS ? SkuTier.Premium : SkuTier.Standard;
    }

    public class StorageAccountCreateParameters
    {
        public StorageAccountCreateParameters(Sku sku, Kind kind, string location)
        {
            Sku = sku;
            Kind = kind;
            Location = location;
        }

        public Sku Sku { get; set; }
        public Kind Kind { get; set; }
        public string Location { get; set; }
    }

    public class StorageAccount : TrackedResource
    {
        public Kind? Kind { get; set; }
        public Sku Sku { get; set; }
    }

    public class StorageAccountKey
    {
        public string Value { get; set; }
        public KeyPermission? Permissions { get; set; }
    }

    public class StorageAccountListKeysResult
    {
        public IReadOnlyList<StorageAccountKey> Keys { get; set; }
    }
}
