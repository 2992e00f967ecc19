/*
 * Answers Cobalt queries for one document by handing every database read to a
 * SPCobaltFileStreamStore. ExecuteQuery first runs the queries through GetQueries, which fills
 * each ChangesQuery in place with the document's blobs and a new waterline. It then collects the
 * host blob ids of every BlobQuery, fetches those rows in a single call and attaches the matching
 * blob to each query. Creating updates, asking for the current store BSN and refreshing the
 * coherent view are rejected with NotSupportedException.
 */
using Cobalt;
using DatabaseUtilCommon;
using ErrorHandling_Share;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Security;

namespace WelneTec
{
    /// <summary>
    /// Simple implementation of HostBlobStore.  This is implemented above StoreBase
    /// </summary>
    public class SPCobaltFileStreamHostBlobStore : HostBlobStore
    {
        /// <summary>
        /// Used by both query paths: it is read for every ChangesQuery and whenever at least one
        /// BlobQuery is present.
        /// </summary>
        private readonly SPCobaltFileStreamStore _spCobaltFileStreamStore;

        /// <summary>
        /// Leaves the store field null, so ExecuteQuery can only run on such an instance when the
        /// query list holds neither a ChangesQuery nor a BlobQuery.
        /// </summary>
        public SPCobaltFileStreamHostBlobStore()
        { }

        public SPCobaltFileStreamHostBlobStore(SPCobaltFileStreamStore spCobaltFileStreamStore)
        {
            _spCobaltFileStreamStore = spCobaltFileStreamStore;
        }

        public override Update CreateUpdate(StoreBase.StoreUpdateOptions options = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Query function
        /// </summary>
        public override void ExecuteQuery(IEnumerable<Query> queries)
        {         
            Logger.Info("Going to xecute queries");

            // A null query list is treated as nothing to do rather than as an error.
            if (queries == null)
            {
                return;
            }
            // GetQueries returns the same sequence object after filling its ChangesQuery entries,
            // and that sequence is then enumerated twice more. A sequence must therefore yield the
            // same query instances on every pass for the results to reach the caller.
            IEnumerable<Query> queriesToList = GetQueries(queries);
            List<long> streamIds = GetStreamsIds(queriesToList);
            // GetBlobsById builds an SQL IN list from these ids, so it is only called with at
            // least one id; an empty list would produce IN ().
            if (streamIds.Count > 0)
            {
                // Gather DocStreamss from HW2k which used for Cobalt in this db
                List<Blob> blobList = _spCobaltFileStreamStore.GetBlobsById(streamIds);
                // When the fetch returns no rows, this loop is skipped and every BlobQuery keeps
                // whatever QueriedBlob it already had.
                if (blobList.Count > 0)
                {
                    foreach (Query q in queriesToList)
                    {
                        // Find returns the first blob whose host blob id equals the query's, or
                        // the default value when none matches. A BlobQuery without a matching row
                        // therefore still has its QueriedBlob overwritten.
                        if (q is BlobQuery)
                        {
                            (q as BlobQuery).QueriedBlob = blobList.Find(x => x.HostBlobId == (q as BlobQuery).HostBlobId);
                            streamIds.Remove((long)(q as BlobQuery).HostBlobId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the HostBlobId of each BlobQuery in query order, converted to long. Other query
        /// types are ignored and duplicates are kept, so two queries for id 7 give the list [7, 7].
        /// </summary>
        private static List<long> GetStreamsIds(IEnumerable<Query> queriesToList)
        {     
            Logger.Info("Going to get Get stream ids");

            List<long> streamIds = new List<long>();
            foreach (Query q in queriesToList)
            {
                if (q is BlobQuery)
                {
                    streamIds.Add((long)(q as BlobQuery).HostBlobId);
                }
            }

            return streamIds;
        }

        /// <summary>
        /// Fills each ChangesQuery in place with every blob from GetBlobsAfterBSN, the store's
        /// incomplete flag, and a new waterline. The new waterline is the largest BSN among the old
        /// waterline and the returned blobs. For example, a waterline of 5 with blobs at BSN 3, 9
        /// and 7 ends at 9, and with no blobs it stays at 5.
        /// </summary>
        private IEnumerable<Query> GetQueries(IEnumerable<Query> queries)
        {
            foreach (var query in queries)
            {
                // Make look up changes for Cobalt
                if (query is ChangesQuery)
                {
                    ChangesQuery ChangesQ = (query as ChangesQuery);

                    SPCobaltFileStreamType typeGEQFilter;
                    SPCobaltFileStreamType typeLEQFilter;
                    ConvertBlobExclusionToByteTagRange(ChangesQ.ExcludeFilter, out typeGEQFilter, out typeLEQFilter);

                    // Gather DocStreamss from HW2k which used for Cobalt in this db
                    bool areChangesIncomplete;
                    List<Blob> blobList = _spCobaltFileStreamStore.GetBlobsAfterBSN(out areChangesIncomplete);

                    ChangesQ.AreChangesIncomplete = areChangesIncomplete;
                    ChangesQ.QueriedBlobs = blobList;
                    ChangesQ.NewWaterlineBsn = ChangesQ.WaterlineBsn;
                    foreach (var blob in ChangesQ.QueriedBlobs)
                    {
                        if (ChangesQ.NewWaterlineBsn < blob.Bsn)
                            ChangesQ.NewWaterlineBsn = blob.Bsn;
                    }
                }
            }
            return queries;
        }

        /// <summary>
        /// Maps an exclusion filter to a lower and an upper stream type. Blobs gives LeafOrOdbData
        /// to NeedForFullFile2, BlobHashes gives NeedForFullFile2 to HashedData, and BlobsAndHashes
        /// gives NeedForFullFile2 for both. Any other value gives LeafOrOdbData to
        /// HashedLeafOrOdbData.
        /// </summary>
        private static void ConvertBlobExclusionToByteTagRange(BlobTagExcludeFilter excludeFilter, out SPCobaltFileStreamType typeGEQFilter, out SPCobaltFileStreamType typeLEQFilter)
        {
            switch (excludeFilter)
            {
                case BlobTagExcludeFilter.Blobs:
                    typeGEQFilter = SPCobaltFileStreamType.LeafOrOdbData;
                    typeLEQFilter = SPCobaltFileStreamType.NeedForFullFile2;
                    break;
                case BlobTagExcludeFilter.BlobHashes:
                    typeGEQFilter = SPCobaltFileStreamType.NeedForFullFile2;
                    typeLEQFilter = SPCobaltFileStreamType.HashedData;
                    break;
                case BlobTagExcludeFilter.BlobsAndHashes:
                    typeGEQFilter = SPCobaltFileStreamType.NeedForFullFile2;
                    typeLEQFilter = SPCobaltFileStreamType.NeedForFullFile2;
                    break;
                default:
                    typeGEQFilter = SPCobaltFileStreamType.LeafOrOdbData;
                    typeLEQFilter = SPCobaltFileStreamType.HashedLeafOrOdbData;
                    break;
            }
        }

        public override ulong GetCurrentStoreBsn(TransactionContext transactionContext)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// No metrics are kept, so callers get null instead of a metrics object.
        /// </summary>
        public override Cobalt.AllMetrics.HostBlobStoreMetrics GetMetrics()
        {
            return null;
        }

        public override void RefreshCoherentView()
        {
            throw new NotSupportedException();
        }
    }
}
