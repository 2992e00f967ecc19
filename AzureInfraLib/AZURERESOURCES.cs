/*
 * Groups a list of VM sizes and a list of resource groups with an integer status; both lists start
 * empty rather than null.
 */
using System.Collections.Generic;

namespace AzureInfraLib {
    public class AZURERESOURCES {        

        #region  Global Declaration of Variable(s)
        public AZURERESOURCES() {}

        public int Status {get; set;}
        public List<VMSIZE> vmSizeList = new List<VMSIZE>();
        public List<RESOURCEGROUP> resourceGroupList = new List<RESOURCEGROUP>();
    }   
    #endregion
}
