// Stands in for Microsoft's Cobalt shredded-storage library (namespace Cobalt): only the types and
// members the SharePoint readers use. A file's content is its data blobs in stream order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cobalt
{
    public enum BlobTag { Metadata, Data, Hash, DataAndHash }

    public enum BlobTagExcludeFilter { None, Blobs, BlobHashes, BlobsAndHashes }

    public enum BlobChangeFrequency { Low, High }

    public enum BlobCommitType { Committed, Uncommitted }

    public class TransactionContext { }

    public class Update { }

    public abstract class StoreBase
    {
        public class StoreUpdateOptions { }
    }

    public static class AllMetrics
    {
        public class HostBlobStoreMetrics { }
    }

    public class Atom
    {
        private readonly byte[] _data;

        protected Atom(byte[] data)
        {
            _data = data ?? new byte[0];
        }

        public static Atom CreateFromArray(byte[] data)
        {
            return new Atom(data);
        }

        public byte[] ToArray()
        {
            return _data;
        }
    }

    public class DisposableAtomFromStream : Atom, IDisposable
    {
        public DisposableAtomFromStream(Stream stream)
            : base(Read(stream))
        {
        }

        private static byte[] Read(Stream stream)
        {
            if (stream == null)
                return null;
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public void Dispose() { }
    }

    public abstract class Query { }

    public class BlobQuery : Query
    {
        public ulong HostBlobId { get; set; }
        public HostBlobStore.Blob QueriedBlob { get; set; }
    }

    public class ChangesQuery : Query
    {
        public BlobTagExcludeFilter ExcludeFilter { get; set; }
        public bool AreChangesIncomplete { get; set; }
        public List<HostBlobStore.Blob> QueriedBlobs { get; set; }
        public ulong WaterlineBsn { get; set; }
        public ulong NewWaterlineBsn { get; set; }
    }

    public abstract class HostBlobStore : StoreBase
    {
        public class Blob
        {
            public Blob(ulong hostBlobId, ulong bsn, Atom atom, BlobChangeFrequency changeFrequency, BlobTag tag, BlobCommitType commitType)
            {
                HostBlobId = hostBlobId;
                Bsn = bsn;
                Atom = atom;
                Tag = tag;
            }

            public ulong HostBlobId { get; private set; }
            public ulong Bsn { get; private set; }
            public Atom Atom { get; private set; }
            public BlobTag Tag { get; private set; }
        }

        public abstract Update CreateUpdate(StoreUpdateOptions options = null);
        public abstract void ExecuteQuery(IEnumerable<Query> queries);
        public abstract ulong GetCurrentStoreBsn(TransactionContext transactionContext);
        public abstract AllMetrics.HostBlobStoreMetrics GetMetrics();
        public abstract void RefreshCoherentView();

        /// <summary>
        /// Reads the file kept in this store: its data blobs in stream order.
        /// </summary>
        public Stream OpenFileStream()
        {
            ChangesQuery changes = new ChangesQuery { ExcludeFilter = BlobTagExcludeFilter.BlobHashes };
            ExecuteQuery(new Query[] { changes });
            MemoryStream content = new MemoryStream();
            foreach (Blob blob in (changes.QueriedBlobs ?? new List<Blob>()).Where(b => b.Tag == BlobTag.Data || b.Tag == BlobTag.DataAndHash).OrderBy(b => b.HostBlobId))
            {
                byte[] data = blob.Atom.ToArray();
                content.Write(data, 0, data.Length);
            }
            content.Position = 0;
            return content;
        }
    }
}
