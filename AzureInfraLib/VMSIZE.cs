/*
 * Describes a VM size by name, with its memory, core count and maximum data disk count as
 * integers.
 */
using System;

namespace AzureInfraLib {
    public class VMSIZE {
        public VMSIZE() { }

        public string VmSizeName { get; set; }
        public int Memory { get; set; }
        public int Cores { get; set; }
        public int MaxDataDiskCount { get; set; }
    }
}
