/*
 * Holds the SKU name and tier that a storage account refers to.
 */
namespace AzureInfraLib {
    public class STORAGESKU {
        public STORAGESKU() { }

        public string Name { get; set; }
        public string Tier { get; set; }
    }
}
