using System;

namespace WelneTec
{
    /// <summary>
    /// Process-wide timing and read counters; being static, every caller shares one set.
    /// </summary>
    public static class CobaltStatistics
    {
        #region Properties

        public static double ReadBlobTime { get; set; }
        public static Int64 ReadsCount { get; set; }
        public static double BlobParseTime { get; set; }

        #endregion
    }
}
