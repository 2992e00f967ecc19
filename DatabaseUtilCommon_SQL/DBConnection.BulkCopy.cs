/*
 * Copies one database object from a source database into a renamed object in a destination
 * database. CreateNewTable picks the source object and the target collection by kind (table, view,
 * stored procedure or user), finds a free "_restore" name through GetTargetObjectName, and hands
 * the source object's script to RestoreSchemaAlone. RestoreDataBySqlBulkCopyTransaction streams
 * every row of a source table into a named destination table inside one transaction. Identifiers
 * placed inside square brackets go through QuoteBracketIdentifier first.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using ErrorHandling_SQL;

namespace DatabaseUtilCommon_SQL
{
    public partial class DBConnection
    {
        /// <summary>
        /// Reads all rows of dbo.objName from the database named by l_fileNameAlone over the
        /// server's own connection. It bulk-writes them to dbo.newTableName in destDb over a second
        /// connection built from the auth and login arguments, so either all rows land or none do.
        /// </summary>
        private void RestoreDataBySqlBulkCopyTransaction(dynamic oServer, string objName, int authType, string instanceName, string userName, string password, string destDb, string newTableName)
        {
            try
            {
                Logger.Info("FileName alone::" + l_fileNameAlone);

                // Both names are escaped before going inside brackets. For example, objName
                // "Sales]X" becomes [Sales]]X], so a "]" in a name cannot end the identifier
                // early.
                string cmdText = string.Format("select * from [{0}].[dbo].[{1}]", QuoteBracketIdentifier(l_fileNameAlone), QuoteBracketIdentifier(objName));
                Logger.Info("Get connection for source");
                // The connection is taken from the dynamic server object and is only opened if it
                // is closed. The using block disposes it when the copy ends.
                using (SqlConnection sourceConnection = oServer.ConnectionContext.SqlConnectionObject)
                {
                    Logger.Info("Going to open connection for source");
                    if (sourceConnection.State == ConnectionState.Closed)
                    {
                        sourceConnection.Open();
                    }
                    Logger.Info("create command for fetching data from source table");
                    SqlCommand cmd = new SqlCommand(cmdText, sourceConnection);
                    cmd.CommandType = CommandType.Text;
                    Logger.Info("execute command for source");

                    using (SqlDataReader sdrReader = cmd.ExecuteReader())
                    {
                        Logger.Info("executed command successfully from source");
                        using (SqlConnection destinationConnection = new SqlConnection(GetConnectionString(authType, instanceName, userName, password, destDb)))
                        {
                            Logger.Info("Going to open connection for destination");
                            if (destinationConnection.State == ConnectionState.Closed)
                            {
                                destinationConnection.Open();
                            }
                            // The bulk copy joins this transaction, so rows written by
                            // WriteToServer stay uncommitted until Commit. A failure part way
                            // through can then be rolled back completely.
                            using (SqlTransaction transaction = destinationConnection.BeginTransaction())
                            {
                                Logger.Info("Sql Transaction Started");
                                // KeepIdentity writes the source identity values instead of
                                // generating new ones. CheckConstraints and FireTriggers make the
                                // destination enforce its constraints and run its insert triggers
                                // during the copy.
                                SqlBulkCopyOptions bulkCopyOptions = SqlBulkCopyOptions.KeepIdentity
                                    | SqlBulkCopyOptions.CheckConstraints
                                    | SqlBulkCopyOptions.FireTriggers;

                                using (SqlBulkCopy sbc = new SqlBulkCopy(destinationConnection, bulkCopyOptions, transaction))
                                {
                                    Logger.Info("Going to start bulkCopy from source to destination");
                                    // Only the table part is bracket-quoted here; the schema is
                                    // fixed to dbo.
                                    sbc.DestinationTableName = "[dbo].[" + QuoteBracketIdentifier(newTableName) + "]";
                                    try
                                    {
                                        if (sdrReader != null)
                                        {
                                            Logger.Info("Going to writer data to destination server");
                                            // The reader is streamed straight to the server, so
                                            // the source rows are never held in memory all at
                                            // once.
                                            sbc.WriteToServer(sdrReader);
                                            Logger.Info("Writing data to destination server completed");
                                            transaction.Commit();
                                            Logger.Info("Successfully committed data transaction");
                                        }
                                        else
                                        {
                                            Logger.Error("SqlDataReader is null. Cannot able to restore data");
                                            throw new Exception("SqlDataReader is null. Cannot able to restore data");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Info("Data Transaction completion failed. Going to roll back transaction");
                                        // The rollback undoes any rows already sent, and the
                                        // exception is then thrown again to the caller.
                                        transaction.Rollback();
                                        Logger.Info("Rollback transaction completed successfully");
                                        throw ex;
                                    }
                                    finally
                                    {
                                        // This runs on both success and failure, closing the
                                        // reader before the connections it depends on.
                                        sdrReader.Close();
                                        if (destinationConnection.State != ConnectionState.Closed)
                                            destinationConnection.Close();
                                        if (sourceConnection.State == ConnectionState.Closed)
                                            sourceConnection.Close();
                                    }
                                }
                                Logger.Info("Data Transaction completed successfully");
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Doubles each closing bracket so that the result can sit between "[" and "]". For
        /// example, "a]b" becomes "a]]b". A null name is returned as null.
        /// </summary>
        private static string QuoteBracketIdentifier(string name)
        {
            return name == null ? null : name.Replace("]", "]]");
        }

        private void CreateNewTable(string parentName, string objName, dynamic sourceDbObj, dynamic targetDbObj, out string targetObjectName)
        {
            dynamic sourceObj = null;
            dynamic targetObj = null;
            targetObjectName = String.Empty;
            // parentName is compared with the class's kind constants. An unknown kind only logs an
            // error, and sourceObj and targetObj stay null.
            switch (parentName)
            {
                case TABLE:
                    {
                        sourceObj = sourceDbObj.Tables[objName];
                        targetObj = targetDbObj.Tables;
                        break;
                    }
                case VIEW:
                    {
                        sourceObj = sourceDbObj.Views[objName];
                        targetObj = targetDbObj.Views;
                        break;
                    }
                case STORED_PROCEDURE:
                    {
                        sourceObj = sourceDbObj.StoredProcedures[objName];
                        targetObj = targetDbObj.StoredProcedures;
                        break;
                    }
                case USER:
                    {
                        sourceObj = sourceDbObj.Users[objName];
                        targetObj = targetDbObj.Users;
                        break;
                    }
                default:
                    {
                        Logger.Error("Parent Name not Exists");
                        break;
                    }
            }

            // The chosen name goes back through the out parameter so the caller knows which object
            // was created. RestoreSchemaAlone gets the source script, the target database, and
            // both the new and the original names.
            targetObjectName = GetTargetObjectName(objName, targetObj);
            bool bIsCreated = RestoreSchemaAlone(sourceObj.Script(), targetDbObj, targetObjectName, objName);

            Logger.Info("Table Creation Status ::" + bIsCreated.ToString());
        }


        /// <summary>
        /// Appends "_restore" and then counts upward until the target collection no longer contains
        /// the name. For example, with "Orders_restore" and "Orders_restore_1" already taken,
        /// "Orders" yields "Orders_restore_2".
        /// </summary>
        private string GetTargetObjectName(string objName, dynamic targetObj)
        {
            String targetObjectName = objName + "_restore";
            String baseName = targetObjectName;
            int i = 0;
            while (targetObj.Contains(targetObjectName))
            {
                targetObjectName = baseName + "_" + (++i).ToString();
            }
            return targetObjectName;
        }
    }
}
