using DatabaseUtilCommon;
using ErrorHandling_Share;
using System.Data.SqlClient;
using System.IO;

namespace WelneTec
{
    /// <summary>
    /// Reads a document kept in shredded storage (SharePoint 2013 and later) through Cobalt
    /// </summary>
    public class ShreddedCobaltStream
    {
        /// <summary>
        /// The caller disposes the returned stream.
        /// </summary>
        public Stream Open(SqlConnection sqlConnection, int commandTimeout, SPFile file)
        {
            Logger.Info("Going to read shredded content of document --> " + file.DocID);
            SPCobaltFileStreamStore store = new SPCobaltFileStreamStore(file, sqlConnection, commandTimeout);
            return new SPCobaltFileStreamHostBlobStore(store).OpenFileStream();
        }

        /// <summary>
        /// Copies the document to folder/fileName, overwriting any existing file; the folder must
        /// exist. Both streams are closed even if the copy fails.
        /// </summary>
        public void Open(SqlConnection sqlConnection, int commandTimeout, SPFile file, string folder, string fileName)
        {
            using (Stream content = Open(sqlConnection, commandTimeout, file))
            using (FileStream output = File.Create(Path.Combine(folder, fileName)))
            {
                content.CopyTo(output);
            }
        }
    }
}
