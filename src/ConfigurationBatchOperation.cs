using System.Data.Services.Client;
using System.Net;
using Microsoft.WindowsAzure;

namespace InstanceController.ConfigurationDAL
{
    /// <summary>
    /// Methods for using the ADO.Net Batch Transaction functionality
    /// 
    /// you can add multiple operations to a batch and commit all of those
    /// operations with a single call to the server. 
    /// 
    /// </summary>
    public static class ConfigurationBatchOperation
    {
        //Specifies the limit on the number of operations added to a Configuration Table entity group transaction.
        private const int MaxEntityCount = 100;

        /// <summary>
        /// Add an entity to the ADO.Net Services layer upload entitygroup batch for insertion.
        /// 
        /// certain restrictions exist when uploading entitygroups or batches in a single Call to ADO.Net Services
        /// 
        /// the total number of rows uploaded in one Entity Group Batch cannot exceed 100
        /// entities in an entity group batch cannot have the same Primary Key combination
        /// uploading an existing entity will throw an exception
        /// uploading a changed entity will change the data for that entity in the batch upload
        /// uploading a deletion of an entity will delete the entity with the primary key combination in the batch upload
        /// </summary>
        /// <param name="newItem"></param>
        /// <param name="ctx"></param>
        /// <returns>returns the new count of entities within the entity group batch</returns>
        public static int AddBatchInsertEntityItem(object newItem, ConfigurationDataServiceContext ctx)
        {
            // GetEntityDescriptor gives null for an object the context does not track, so this is
            // true only for an already tracked object. Then -1 is returned and nothing is queued.
            if (ctx.Entities.Contains(ctx.GetEntityDescriptor(newItem))) return -1;

            // Entities counts everything the context tracks, not only this batch, so objects
            // attached by other operations on the same context count toward the 100.
            var count = ctx.Entities.Count;
            // At the limit the item is not queued and the count comes back unchanged. For example,
            // 99 tracked returns 100 after adding, and 100 tracked returns 100 without adding. A
            // caller cannot tell these apart by the number alone.
            if (count < MaxEntityCount)
            {
                ctx.AddObject(AzureTableInitialization.ConfigurationTableName, newItem);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Add an entity to the ADO.Net Services layer upload entitygroup batch for update.
        /// 
        /// certain restrictions exist when uploading entitygroups or batches in a single Call to ADO.Net Services
        /// 
        /// the total number of rows uploaded in one Entity Group Batch cannot exceed 100
        /// entities in an entity group batch cannot have the same Primary Key combination
        /// uploading an existing entity will throw an exception
        /// uploading a changed entity will change the data for that entity in the batch upload
        /// uploading a deletion of an entity will delete the entity with the primary key combination in the batch upload
        /// </summary>
        /// <param name="itemToUpdate"></param>
        /// <param name="ctx"></param>
        /// <returns>returns the new count of entities within the entity group batch</returns>
        public static int AddBatchUpdateEntityItem(object itemToUpdate, ConfigurationDataServiceContext ctx)
        {
            if (ctx.Entities.Contains(ctx.GetEntityDescriptor(itemToUpdate))) return -1;

            var count = ctx.Entities.Count;
            if (count < MaxEntityCount)
            {
                // The "*" ETag makes the update apply to whatever version of the row is stored.
                ctx.AttachTo(AzureTableInitialization.ConfigurationTableName, itemToUpdate, "*");
                ctx.UpdateObject(itemToUpdate);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Add an entity to the ADO.Net Services layer upload entitygroup batch for deletion.
        /// 
        /// certain restrictions exist when uploading entitygroups or batches in a single Call to ADO.Net Services
        /// 
        /// the total number of rows uploaded in one Entity Group Batch cannot exceed 100
        /// entities in an entity group batch cannot have the same Primary Key combination
        /// uploading an existing entity will throw an exception
        /// uploading a changed entity will change the data for that entity in the batch upload
        /// uploading a deletion of an entity will delete the entity with the primary key combination in the batch upload
        /// </summary>
        /// <param name="itemToDelete"></param>
        /// <param name="ctx"></param>
        /// <returns>returns the new count of entities within the entity group batch</returns>
        public static int AddBatchDeleteEntityItem(object itemToDelete, ConfigurationDataServiceContext ctx)
        {
            if (ctx.Entities.Contains(ctx.GetEntityDescriptor(itemToDelete))) return -1;

            var count = ctx.Entities.Count;
            if (count < MaxEntityCount)
            {
                // The "*" ETag makes the delete apply to whatever version of the row is stored.
                ctx.AttachTo(AzureTableInitialization.ConfigurationTableName, itemToDelete, "*");
                ctx.DeleteObject(itemToDelete);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Used to commit a batch to the table service.
        /// Certain operations will cause the added entities to be removed from
        /// the batch operation, which will fail if no valid entities are 
        /// contained in the operation.
        /// 
        /// certain restrictions exist when uploading entitygroups or batches in a single Call to ADO.Net Services
        /// 
        /// the total number of rows uploaded in one Entity Group Batch cannot exceed 100
        /// entities in an entity group batch cannot have the same Primary Key combination
        /// uploading an existing entity will throw an exception
        /// uploading a changed entity will change the data for that entity in the batch upload
        /// uploading a deletion of an entity will delete the entity with the primary key combination in the batch upload
        /// 
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns>Whether or not the batch commit succeeded</returns>
        public static bool SaveBatch(ConfigurationDataServiceContext ctx)
        {
            var success = true;
            // An empty batch is reported as failure without a request to the service.
            if (ctx.Entities.Count == 0) return false;

            try
            {
                var response = ctx.SaveChanges(SaveChangesOptions.Batch);
                // Any overall status other than 202 Accepted counts as failure. Exceptions thrown
                // by SaveChanges are not caught here and reach the caller.
                if (response.BatchStatusCode != (int) HttpStatusCode.Accepted)
                {
                    success = false;
                }
            }
            finally
            {
                // Detaching in finally empties the context whether the commit succeeded, failed or
                // threw. The next batch then starts from a count of zero, and the duplicate check
                // no longer sees these objects.
                foreach (var descriptor in ctx.Entities) ctx.Detach(descriptor.Entity);
            }
            return success;
        }
    }
}
