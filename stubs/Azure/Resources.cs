// Stands in for Azure.ResourceManager.Resources (preview): ResourcesManagementClient with the called
// operations and models. Subscriptions and their regions are the account's, from the settings file;
// deleting a resource group deletes what it holds.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Azure.Core;
using Azure.ResourceManager.Resources.Models;

namespace Azure.ResourceManager.Resources
{
    public class ResourcesManagementClient
    {
        public ResourcesManagementClient(string subscriptionId, TokenCredential tokenCredential)
        {
            Subscriptions = new SubscriptionsOperations();
            ResourceGroups = new ResourceGroupsOperations(subscriptionId);
        }

        public virtual SubscriptionsOperations Subscriptions { get; }
        public virtual ResourceGroupsOperations ResourceGroups { get; }
    }

    public class SubscriptionsOperations
    {
        private static List<Subscription> All => Arm.Settings["subscriptions"].ToObject<List<Subscription>>();

        public virtual Pageable<Subscription> List() => Arm.Pages(All);

        public virtual AsyncPageable<Subscription> ListAsync() => Arm.AsyncPages(All);

        public virtual AsyncPageable<Location> ListLocationsAsync(string subscriptionId)
        {
            if (!All.Any(s => s.SubscriptionId == subscriptionId))
            {
                throw Arm.Fail(404, "SubscriptionNotFound", "The subscription '" + subscriptionId + "' could not be found.");
            }
            return Arm.AsyncPages(Arm.Settings["regions"].Select(r => new Location { DisplayName = (string)r }).ToList());
        }
    }

    public class ResourceGroupsOperations : ResourceOperations
    {
        internal ResourceGroupsOperations(string subscriptionId) : base(subscriptionId, "resourceGroups") { }

        public virtual AsyncPageable<ResourceGroup> ListAsync(string filter = null, int? top = null) => Arm.AsyncPages(Arm.List<ResourceGroup>("/subscriptions/" + Sub, Type));

        public virtual Task<Response<ResourceGroup>> GetAsync(string resourceGroupName) => Task.FromResult(Arm.Value(Arm.Get<ResourceGroup>(Arm.Group(Sub, resourceGroupName))));

        public virtual Task<Response<ResourceGroup>> CreateOrUpdateAsync(string resourceGroupName, ResourceGroup parameters)
            => Task.FromResult(Arm.Value(Arm.Put(Arm.Group(Sub, resourceGroupName), parameters)));

        public virtual Task<ArmOperation<Response>> StartDeleteAsync(string resourceGroupName)
        {
            string id = Arm.Group(Sub, resourceGroupName);
            Arm.Raw(id);
            Arm.Delete(id);
            return Task.FromResult(Arm.Done(Arm.Ok));
        }
    }
}

namespace Azure.ResourceManager.Resources.Models
{
    public enum SubscriptionState { Enabled, Warned, PastDue, Disabled, Deleted }

    public class Subscription
    {
        public string SubscriptionId { get; set; }
        public string DisplayName { get; set; }
        public SubscriptionState? State { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    public class ResourceGroup : TrackedResource
    {
        public ResourceGroup(string location)
        {
            Location = location;
        }
    }
}
