/*
 * Reads the stream rows of one document version from the database over a caller-supplied
 * SqlConnection and turns each row into a Cobalt host blob. The document id and history version
 * come from the SPFile given at construction, partition and level are fixed at 0 and 1, and both
 * query methods filter on these four values. Each query copies its rows into DocsStreamsRow
 * objects and closes the reader, then converts every row through CreateHostBlobStoreBlob, which
 * builds the atom and maps the stored type to a BlobTag. Both methods raise the shared
 * CobaltStatistics read counter and add their elapsed time in seconds.
 */
using Cobalt;
using DatabaseUtilCommon;
using ErrorHandling_Share;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;

namespace WelneTec
{
    /// <summary>
    /// This class is used to read/write blob in Database using FE ADO.net code layer
    /// </summary>
    public class SPCobaltFileStreamStore
    {
        /// <summary>
        /// Neither opened nor closed here; it must already be open when either query method runs,
        /// because ExecuteReader requires an open connection.
        /// </summary>
        private readonly SqlConnection _sqlConnection;
        private readonly int _commandTimeout;
        private Stream _stream;
        private readonly byte _partition;
        private readonly int _level;
        private readonly int _histVersion = -1;
        private readonly string _docId;

        /// <summary>
        /// Copies the document id and history version out of info; the connection and timeout are
        /// used as given for every command this instance issues.
        /// </summary>
        internal SPCobaltFileStreamStore(SPFile info, SqlConnection sqlConnection, int commandTimeout)
        {
            _sqlConnection = sqlConnection;
            _commandTimeout = commandTimeout;

            _partition = 0;
            _docId = info.DocID;
            _histVersion = info.HistVersion;
            _level = 1;
        }

        /// <summary>
        /// Holds one result row detached from the reader, so the reader can be closed before the
        /// rows are turned into blobs.
        /// </summary>
        private class DocsStreamsRow
        {
            private readonly SPCobaltFileStreamType _type;
            private ulong _streamId;
            private ulong _bsn;
            private byte[] _content;
            private byte[] _rbsId;

            /// <summary>
            /// The casts unbox column values. They only succeed when the boxed Type value matches
            /// the enum's underlying type and StreamId and BSN come back as long; otherwise an
            /// InvalidCastException is thrown. Content and RbsId become null for database NULL, and
            /// GetAtomFromRow uses that to decide where the data lives.
            /// </summary>
            public DocsStreamsRow(SqlDataReader reader)
            {
                _type = (SPCobaltFileStreamType)reader["Type"];
                _streamId = (ulong)(long)reader["StreamId"];
                _bsn = (ulong)(long)reader["BSN"];
                _content = reader.IsDBNull(reader.GetOrdinal("Content")) ? null : (byte[])reader["Content"];
                _rbsId = reader.IsDBNull(reader.GetOrdinal("RbsId")) ? null : (byte[])reader["RbsId"];
            }

            public SPCobaltFileStreamType Type
            {
                get { return _type; }
            }

            public ulong StreamId
            {
                get { return _streamId; }
            }

            public ulong BSN
            {
                get { return _bsn; }
            }

            public byte[] Content
            {
                get { return _content; }
            }

            public byte[] RbsId
            {
                get { return _rbsId; }
            }
        }

        /// <summary>
        /// STEP 1: getting content by stream ids from database in HW2K
        /// </summary>
        public List<HostBlobStore.Blob> GetBlobsById(IEnumerable<long> streamIds)
        {
            // Any failure is logged and rethrown. The read counter has already been raised by
            // then, but elapsed time is only added on success.
            try
            {
                Logger.Info("Going to get blobs by id");
                ++CobaltStatistics.ReadsCount;
                Stopwatch timer = new Stopwatch();
                timer.Start();

                List<DocsStreamsRow> docsStreamsList = new List<DocsStreamsRow>();

                // The ids are joined into the IN list, so 4, 7 and 12 give IN (4,7,12), and an
                // empty sequence would give IN () and a failing command. The join ties each
                // DocsToStreams row to the DocStreams row with the same document, site, BSN and
                // partition.
                using (SqlCommand sqlCmd = new SqlCommand(string.Format("SELECT ds.BSN as BSN, dts.StreamId as StreamId, ds.[Type] as Type, ds.Content as Content, ds.RbsId as RbsId FROM DocsToStreams as dts JOIN DocStreams as ds on dts.DocId = ds.DocId AND dts.SiteId = ds.SiteId AND dts.BSN = ds.BSN AND ds.[Partition] = dts.[Partition] WHERE dts.DocId = @DocId AND dts.Level = @Level AND dts.HistVersion = @HistVersion AND dts.[Partition] = @Partition AND dts.StreamId IN ({0})", string.Join(",", streamIds)), _sqlConnection))
                {
                    sqlCmd.CommandTimeout = _commandTimeout;
                    sqlCmd.CommandType = System.Data.CommandType.Text;

                    Logger.Info("Doc id value --> " + _docId);
                    Logger.Info("Hist version --> " + _histVersion.ToString());
                    Logger.Info("Partition --> " + _partition.ToString());
                    Logger.Info("Level --> " + _level.ToString());

                    sqlCmd.Parameters.AddWithValue("DocId", _docId);
                    sqlCmd.Parameters.AddWithValue("HistVersion", _histVersion);
                    sqlCmd.Parameters.AddWithValue("Partition", _partition);
                    sqlCmd.Parameters.AddWithValue("Level", _level);

                    using (SqlDataReader reader = sqlCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            docsStreamsList.Add(new DocsStreamsRow(reader));
                        }
                        reader.Close();
                    }
                }

                timer.Stop();
                // ElapsedTicks divided by Frequency gives seconds: 2,500,000 ticks at a frequency
                // of 10,000,000 adds 0.25.
                CobaltStatistics.ReadBlobTime += (double)timer.ElapsedTicks / Stopwatch.Frequency;

                // Conversion runs after the reader is closed. A row whose content lives only in
                // remote blob storage makes GetAtomFromRow throw, which lands in the catch below
                // and fails the whole call.
                return docsStreamsList.Select(CreateHostBlobStoreBlob).ToList();
            }
            catch (Exception e)
            {
                Logger.Error("Exception occured while getting blobs by id --> ");
                Logger.Error(e);
                throw e;
            }
        }

        /// <summary>
        /// STEP 2: while cobalt reads blobs from database in HW2K DB
        /// </summary>
        public List<HostBlobStore.Blob> GetBlobsAfterBSN(out bool areChangesIncomplete)
        {
            Logger.Info("Going to get blobs after bsn value");
            // areChangesIncomplete is always false here, so every ChangesQuery filled from this
            // method is reported as complete.
            areChangesIncomplete = false;
            ++CobaltStatistics.ReadsCount;
            Stopwatch timer = new Stopwatch();
            timer.Start();

            List<DocsStreamsRow> docsStreamsList = new List<DocsStreamsRow>();

            // Takes no BSN from the caller. It returns every stream row of this document version
            // whose DocsToStreams BSN is above zero. The DocStreams columns for each row are
            // supplied by the TVF_DocStreams_CI table-valued function through CROSS APPLY.
            using (SqlCommand sqlCmd = new SqlCommand("SELECT ds.BSN as BSN, dts.StreamId as StreamId, ds.[Type] as Type, ds.Content as Content, ds.RbsId as RbsId FROM [dbo].[DocsToStreams] as DTS CROSS APPLY TVF_DocStreams_CI(DTS.SiteId,DTS.DocId,DTS.Partition,DTS.BSN) AS DS WHERE DTS.DocId = @DocId AND DTS.HistVersion = @HistVersion AND DTS.Level = @Level AND DTS.Partition = @Partition AND DTS.BSN > 0", _sqlConnection))
            {
                sqlCmd.CommandTimeout = _commandTimeout;
                sqlCmd.CommandType = System.Data.CommandType.Text;
                sqlCmd.Parameters.AddWithValue("DocId", _docId);
                sqlCmd.Parameters.AddWithValue("HistVersion", _histVersion);
                sqlCmd.Parameters.AddWithValue("Partition", _partition);
                sqlCmd.Parameters.AddWithValue("Level", _level);

                SqlDataReader reader;
                using (reader = sqlCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        docsStreamsList.Add(new DocsStreamsRow(reader));
                    }
                }
                reader.Close();
            }

            timer.Stop();
            CobaltStatistics.ReadBlobTime += (double)timer.ElapsedTicks / Stopwatch.Frequency;

            // Unlike GetBlobsById there is no catch here, so database and conversion errors reach
            // the caller without being logged.
            return docsStreamsList.Select(CreateHostBlobStoreBlob).ToList();
        }

        /// <summary>
        /// Used to get atom from docs stream table
        /// </summary>
        private Atom GetAtomFromRow(DocsStreamsRow row)
        {
            // Inline content takes precedence: a row that has both Content and RbsId is built from
            // Content.
            if (row.Content != null)
            {
                // we have the content in the row, create the atom directly
                return Atom.CreateFromArray(row.Content);
            }
            else
            {
                if (row.RbsId != null)
                {
                    // the content lives in remote blob storage, which is not read here: fail rather than restore the file without it
                    throw new NotSupportedException("Blob " + row.BSN + " of stream " + row.StreamId + " is kept in remote blob storage, which cannot be read");
                }
                // The try/finally hands ownership of the stream to the atom. The local is cleared
                // once the constructor returns, so the finally only disposes the stream if the
                // constructor throws.
                Stream atomContentStream = null;
                try
                {
                    var result = new DisposableAtomFromStream(atomContentStream);
                    atomContentStream = null;
                    return result;
                }
                finally
                {
                    if (atomContentStream != null)
                    {
                        atomContentStream.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Convert SPCobaltFileStreamType to coresponding blobtag using code mapping method.
        /// </summary>
        private static BlobTag ConvertSpFileStreamTypeToBlobTag(SPCobaltFileStreamType byteTag)
        {
            // Convert from HW2k storage type to Cobalt tag type
            switch (byteTag)
            {
                // Only three stream types map to data or hash tags; every other value,
                // NeedForFullFile2 included, is tagged Metadata.
                case SPCobaltFileStreamType.LeafOrOdbData:
                    return BlobTag.Data;
                case SPCobaltFileStreamType.HashedData:
                    return BlobTag.Hash;
                case SPCobaltFileStreamType.HashedLeafOrOdbData:
                    return BlobTag.DataAndHash;
                default:
                    return BlobTag.Metadata;
            }
        }

        /// <summary>
        /// Create blob used y cobalt internally
        /// </summary>
        private HostBlobStore.Blob CreateHostBlobStoreBlob(DocsStreamsRow row)
        {
            // Every blob is marked committed with high change frequency, whatever its stored type.
            // The row's stream id and BSN are passed to the constructor unchanged.
            Logger.Info("Going to create hostblobstore blob");
            Atom atom = GetAtomFromRow(row);
            BlobTag blobTag = ConvertSpFileStreamTypeToBlobTag(row.Type);
            return new HostBlobStore.Blob(row.StreamId, row.BSN, atom, BlobChangeFrequency.High, blobTag, BlobCommitType.Committed);
        }
    }
}
