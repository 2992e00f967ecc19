/*
 * Describes a subscription by name, id and integer state, together with a list of region entries.
 */
using System.Collections.Generic;

namespace AzureInfraLib {
    public class SUBSCRIPTION {

        public SUBSCRIPTION() {}

        public string SubscriptionName {get; set;}
        public string SubscriptionId {get; set;}

        public int State {get; set;}

        /// <summary>
        /// Starts as an empty list, not null.
        /// </summary>
        public List<LOCATION> Region = new List<LOCATION>();
    }
}
