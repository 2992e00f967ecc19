/*
 * Describes a storage account by name, location and kind, with its SKU as a nested object.
 */
namespace AzureInfraLib {
    public class STORAGEACCOUNT {
        public STORAGEACCOUNT() { }

        public string StorageAccountName { get; set; }
        public string Location { get; set; }
        public string Kind { get; set; }
        /// <summary>
        /// Unlike the list fields elsewhere, this starts null until assigned.
        /// </summary>
        public STORAGESKU Sku { get; set; }
    }
}
