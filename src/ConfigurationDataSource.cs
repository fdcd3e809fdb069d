using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace InstanceController.ConfigurationDAL
{
    /// <summary>
    /// Configuration Table Storage Access Object class
    /// </summary>
    public class ConfigurationDataSource
    {
        /// <summary>
        /// Batch and single-row operations share this context. SaveChanges in the single-row
        /// methods sends every change pending here, including items queued for a batch and not yet
        /// committed.
        /// </summary>
        private readonly ConfigurationDataServiceContext _configurationDataServiceContext;

        /// <summary>
        /// Constructor to indidcate whether to create a Table.
        /// 
        /// Certain methods of this constructor pattern can be used if the Table is already created because
        /// The entire table creation process via Add/Modify/Delete is too bulky with certain operations that do not...
        /// depend on that anyways
        /// </summary>
        /// <param name="azureTableExistsFlag"></param>
        public ConfigurationDataSource(bool azureTableExistsFlag)
        {
            // GetAccount returns null when no connection string is set, so
            // AzureTableInitialization must be configured before either constructor runs.
            CloudStorageAccount account = AzureTableInitialization.GetAccount();
                _configurationDataServiceContext =
                    new ConfigurationDataServiceContext(account.TableEndpoint.ToString(), account.Credentials);

            // False means the table may be missing and is created here. True skips that request.
            if (!azureTableExistsFlag)
            {
                CloudTableClient tableAdapter = account.CreateCloudTableClient();
                tableAdapter.CreateTableIfNotExist(AzureTableInitialization.ConfigurationTableName);
            }
        }

        /// <summary>
        /// Standard Constructor for Configuration Table Upload.
        /// 
        /// This constructor pattern creates the configuration table in Azure table storage if its not already created.
        /// </summary>
        public ConfigurationDataSource()
        {
            CloudStorageAccount account = AzureTableInitialization.GetAccount();
            _configurationDataServiceContext =
                new ConfigurationDataServiceContext(account.TableEndpoint.ToString(), account.Credentials);

            CloudTableClient tableAdapter = account.CreateCloudTableClient();
            tableAdapter.CreateTableIfNotExist(AzureTableInitialization.ConfigurationTableName);
        }

        #region BATCH OPERATIONS SECTION

        /// <summary>
        /// Add a new entity in the batch entity group maximum of 100
        /// 
        /// certain restrictions exist when uploading entitygroups or batches in a single Call to ADO.Net Services
        /// 
        /// the total number of rows uploaded in one Entity Group Batch cannot exceed 100
        /// entities in an entity group batch cannot have the same Primary Key combination
        /// uploading an existing entity will throw an exception
        /// uploading a changed entity will change the data for that entity in the batch upload
        /// uploading a deletion of an entity will delete the entity with the primary key combination in the batch upload
        ///
        /// After adding all the items to the batch, CommitBatch will upload the batch to the Azure table storage with the above
        /// restrictions in mind as part of the ADO.Net Services layer
        /// </summary>
        /// <param name="newItems"></param>
        /// <returns>Current count of Entity Batch group to see how many batch items you already have. It will not add past
        /// 100
        /// </returns>
        public int AddInsertToBatch(object newItems)
        {
            return ConfigurationBatchOperation.AddBatchInsertEntityItem(newItems, _configurationDataServiceContext);
        }

        /// <summary>
        /// Add to a batch for update.
        /// 
        /// certain restrictions exist when uploading entitygroups or batches in a single Call to ADO.Net Services
        /// 
        /// the total number of rows uploaded in one Entity Group Batch cannot exceed 100
        /// entities in an entity group batch cannot have the same Primary Key combination
        /// uploading an existing entity will throw an exception
        /// uploading a changed entity will change the data for that entity in the batch upload
        /// uploading a deletion of an entity will delete the entity with the primary key combination in the batch upload
        /// 
        /// After adding all the items to the batch, CommitBatch will upload the batch to the Azure table storage with the above
        /// restrictions in mind as part of the ADO.Net Services layer
        /// </summary>
        /// <param name="itemToUpdate"></param>
        /// <returns>Current count of Entity Batch group to see how many batch items you already have. It will not add past
        /// 100
        /// </returns>
        public int AddUpdateToBatch(object itemToUpdate)
        {
            return ConfigurationBatchOperation.AddBatchUpdateEntityItem(itemToUpdate, _configurationDataServiceContext);
        }

        /// <summary>
        ///Add to a batch for deletion.
        /// certain restrictions exist when uploading entitygroups or batches in a single Call to ADO.Net Services
        /// 
        /// the total number of rows uploaded in one Entity Group Batch cannot exceed 100
        /// entities in an entity group batch cannot have the same Primary Key combination
        /// uploading an existing entity will throw an exception
        /// uploading a changed entity will change the data for that entity in the batch upload
        /// uploading a deletion of an entity will delete the entity with the primary key combination in the batch upload
        /// 
        /// After adding all the items to the batch, CommitBatch will upload the batch to the Azure table storage with the above
        /// restrictions in mind as part of the ADO.Net Services layer
        /// </summary>
        /// <param name="itemToDelete"></param>
        /// <returns>Current count of Entity Batch group to see how many batch items you already have. It will not add past
        /// 100
        /// </returns>
        public int AddDeleteToBatch(object itemToDelete)
        {
            return ConfigurationBatchOperation.AddBatchDeleteEntityItem(itemToDelete, _configurationDataServiceContext);
        }

        /// <summary>
        /// After you've added all of your batch entities:
        /// 
        /// certain restrictions exist when uploading entitygroups or batches in a single Call to ADO.Net Services
        /// 
        /// the total number of rows uploaded in one Entity Group Batch cannot exceed 100
        /// entities in an entity group batch cannot have the same Primary Key combination
        /// uploading an existing entity will throw an exception
        /// uploading a changed entity will change the data for that entity in the batch upload
        /// uploading a deletion of an entity will delete the entity with the primary key combination in the batch upload
        /// 
        /// CommitBatch will upload the batch to the Azure table storage with the above
        /// restrictions in mind as part of the ADO.Net Services layer
        /// </summary>
        /// <returns>true or false if the batch group commit was successful</returns>
        public bool CommitBatch()
        {
            return ConfigurationBatchOperation.SaveBatch(_configurationDataServiceContext);
        }

        #endregion BATCH OPERATIONS SECTION

        #region STANDARD OPERATIONS SECTION

        /// <summary>
        /// Uploads a new row to the Azure table
        /// </summary>
        /// <param name="newItem">The new record to upload</param>
        /// <returns>Whether or not the upload succeeded</returns>
        public bool Create(ConfigurationDataModel newItem)
        {
            // A null item is the only case that returns false. A failed insert, such as one for a
            // row that already exists, throws to the caller.
            if (newItem == null) return false;

            _configurationDataServiceContext.AddObject(AzureTableInitialization.ConfigurationTableName, newItem);
            try
            {
                _configurationDataServiceContext.SaveChanges();
            }
            finally
            {
                // The item is detached even when SaveChanges throws, so a failed insert is not
                // sent again by the next SaveChanges on this shared context.
                _configurationDataServiceContext.Detach(newItem);
            }
            return true;
        }

        /// <summary>
        /// Return all the objects in the table not stream or queue data, all rows
        /// </summary>
        /// <returns>A List<t> containing all of the transport objects in the Table or null</t></returns>
        public IEnumerable<ConfigurationDataModel> Read()
        {
            // NoTracking keeps the rows read out of the context. They then neither count toward a
            // batch nor make a later AttachTo of the same object throw. The option stays set until
            // Update or Delete change it.
            _configurationDataServiceContext.MergeOption = MergeOption.NoTracking;
            try
            {
               var query =
                    (from c in _configurationDataServiceContext.ConfigurationTable select c).AsTableServiceQuery();

                // Execute follows continuation tokens, so all rows are returned even when the
                // service pages them. Rows are fetched while the result is enumerated, after this
                // method returns, so errors at that point are not caught here.
                return query.Execute();
            }
            catch (Exception exp)
            {
                return null;
            }
        }

        /// <summary>
        /// Read all the rows for a Partition Key
        /// </summary>
        /// <param name="partitionKey"></param>
        /// <returns>an IEnumerable of type null if there are no rows or the PartitionKey is null</returns>
        public IEnumerable<ConfigurationDataModel> Read(string partitionKey)
        {
            // A null or empty key returns null without querying, the same value a failed query
            // gives.
            if (string.IsNullOrEmpty(partitionKey)) return null;

            _configurationDataServiceContext.MergeOption = MergeOption.NoTracking;
            try
            {
                var query =
                    (from c in _configurationDataServiceContext.ConfigurationTable
                     where c.PartitionKey == partitionKey
                     select c).AsTableServiceQuery();

                return query.Execute();
            }
            catch (Exception exp)
            {
                return null;
            }
        }

        /// <summary>
        /// Find the first row that matches the partition key and row key
        /// </summary>
        /// <param name="partitionKey"></param>
        /// <param name="rowKey"></param>
        /// <returns>null if the row was not found or the row if it was found</returns>
        public ConfigurationDataModel Read(string partitionKey, string rowKey)
        {
            // Both keys are required. A null or empty one returns null, the same as a row that
            // does not exist.
            if (string.IsNullOrEmpty(partitionKey) || string.IsNullOrEmpty(rowKey))
                return null;

            _configurationDataServiceContext.MergeOption = MergeOption.NoTracking;
            ConfigurationDataModel dataModel;
            try
            {
                // Naming both keys makes a point lookup. The storage service answers a missing row
                // with not found, which surfaces here as an exception rather than as null.
                dataModel =
                    (from c in _configurationDataServiceContext.ConfigurationTable
                     where c.PartitionKey == partitionKey && c.RowKey == rowKey
                     select c).FirstOrDefault();
            }
            catch (Exception exp)
            {
                // The fallback reads the whole partition and matches the row key on the client, so
                // a missing row yields null. A partition of 500 rows transfers all 500 to find
                // one. An exception from this query reaches the caller.
                dataModel =
                    (from c in _configurationDataServiceContext.ConfigurationTable where c.PartitionKey == partitionKey select c)
                        .AsEnumerable().FirstOrDefault(c => c.RowKey == rowKey);
            }
            return dataModel;
        }

        /// <summary>
        /// Will attempt a conditional update - only if the timestamps match, otherwise the update request will fail because the row
        /// has already been updated by someone else since it was read.
        /// </summary>
        /// <param name="itemToUpdate"></param>
        /// <returns>if the row doesn't exist or doesn't  match the timestamp it will fail</returns>
        public bool Update(ConfigurationDataModel itemToUpdate)
        {
            if (itemToUpdate == null) return false;

            try
            {
                _configurationDataServiceContext.MergeOption = MergeOption.PreserveChanges;
                // No ETag is passed here, unlike UpdateUnconditional. If the object is already
                // tracked by this context, AttachTo throws and the method returns false.
                _configurationDataServiceContext.AttachTo(AzureTableInitialization.ConfigurationTableName, itemToUpdate);
                _configurationDataServiceContext.UpdateObject(itemToUpdate);
                _configurationDataServiceContext.SaveChanges();
                _configurationDataServiceContext.Detach(itemToUpdate);
            }
            catch (Exception exp)
            {
                // Detach also runs when AttachTo itself threw, so the shared context never keeps a
                // failed update to resend later.
                _configurationDataServiceContext.Detach(itemToUpdate);
                return false;
            }
            return true;
        }

        /// <summary>
        ///     Unconditional Update will write to the row - regardless of timestamp.  If another update happens to the row while 
        ///     you are writing to to it - then it's possible that the attempted update will fail - so you should consider the possibility
        ///     that a row may sometimes not be updated
        /// </summary>
        /// <param name="itemToUpdate"></param>
        /// <returns>if you already getr unconditionally then there is a chance itll fail</returns>
        public bool UpdateUnconditional(ConfigurationDataModel itemToUpdate)
        {
            if (itemToUpdate == null) return false;

            try
            {
                // The "*" ETag makes the write apply whatever version of the row is stored.
                _configurationDataServiceContext.AttachTo(AzureTableInitialization.ConfigurationTableName, itemToUpdate, "*");
                _configurationDataServiceContext.UpdateObject(itemToUpdate);
                _configurationDataServiceContext.SaveChanges();
                _configurationDataServiceContext.Detach(itemToUpdate);
            }
            catch (Exception exp)
            {
                _configurationDataServiceContext.Detach(itemToUpdate);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Delete - preserves pending changes in the context and deletes the row; the deletion may fail if the row was removed elsewhere
        /// </summary>
        /// <param name="itemToDelete">ConfigurationDataModel the item to delete from the table</param>
        /// <returns>false if the delete fails</returns>
        public bool Delete(ConfigurationDataModel itemToDelete)
        {
            if (itemToDelete == null) return false;

            try
            {
                _configurationDataServiceContext.MergeOption = MergeOption.PreserveChanges;
                // This also passes "*", so it deletes whatever version is stored. It differs from
                // DeleteUnconditional in setting PreserveChanges and in turning a failing AttachTo
                // into false.
                _configurationDataServiceContext.AttachTo(AzureTableInitialization.ConfigurationTableName, itemToDelete, "*");
                _configurationDataServiceContext.DeleteObject(itemToDelete);
                _configurationDataServiceContext.SaveChanges();
                _configurationDataServiceContext.Detach(itemToDelete);
            }
            catch (Exception exp)
            {
                _configurationDataServiceContext.Detach(itemToDelete);
                return false;
            }
            return true;
        }

        /// <summary>
        /// UnConditional Delete - If another update or deletion happens to the row while
        /// you are trying to delete then it's possible that the attempted deletion will fail - so you should consider the possibility
        /// that a row delete haven't succeeded
        /// </summary>
        /// <param name="itemToDelete">ConfigurationDataModel the item to delete from the table</param>
        /// <returns>bool if the delete didnt work</returns>
        public bool DeleteUnconditional(ConfigurationDataModel itemToDelete)
        {
            if (itemToDelete == null) return false;

            // AttachTo is outside the try. If the object is already tracked, that exception
            // reaches the caller instead of returning false.
            _configurationDataServiceContext.AttachTo(AzureTableInitialization.ConfigurationTableName, itemToDelete, "*");
            try
            {
                _configurationDataServiceContext.DeleteObject(itemToDelete);
                _configurationDataServiceContext.SaveChanges();
                _configurationDataServiceContext.Detach(itemToDelete);
            }
            catch (Exception exp)
            {
                // The item is detached so a delete that failed on the service is not sent again by
                // the next SaveChanges on this context.
                _configurationDataServiceContext.Detach(itemToDelete);
                return false;
            }
            return true;
        }

        #endregion STANDARD OPERATIONS SECTION
    }
}
