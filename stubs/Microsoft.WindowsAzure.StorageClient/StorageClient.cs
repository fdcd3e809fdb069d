// Stand-in for the table classes of the Windows Azure SDK 1.x storage client
// (Microsoft.WindowsAzure.StorageClient.dll), which no package registry serves. Only the members
// that InstanceController.ConfigurationDAL calls; they speak to the table service through the
// real System.Data.Services.Client.
using System;
using System.Collections.Generic;
using System.Data.Services.Common;
using System.Data.Services.Client;
using System.Linq;
using System.Net;

namespace Microsoft.WindowsAzure.StorageClient
{
    [DataServiceKey("PartitionKey", "RowKey")]
    public abstract class TableServiceEntity
    {
        protected TableServiceEntity(string partitionKey, string rowKey)
        {
            PartitionKey = partitionKey;
            RowKey = rowKey;
        }

        protected TableServiceEntity()
        {
        }

        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class TableServiceContext : DataServiceContext
    {
        /// <summary>
        /// The credentials are ignored, so no request is signed. The SDK's context signs every
        /// request with the account key.
        /// </summary>
        public TableServiceContext(string baseAddress, StorageCredentials credentials) : base(new Uri(baseAddress))
        {
            IgnoreMissingProperties = true;
        }
    }

    public class CloudTableQuery<TElement>
    {
        private readonly DataServiceQuery<TElement> _query;

        internal CloudTableQuery(DataServiceQuery<TElement> query)
        {
            _query = query;
        }

        public IEnumerable<TElement> Execute()
        {
            return _query.Execute();
        }
    }

    public static class TableServiceExtensionMethods
    {
        public static CloudTableQuery<TElement> AsTableServiceQuery<TElement>(this IQueryable<TElement> query)
        {
            return new CloudTableQuery<TElement>((DataServiceQuery<TElement>) query);
        }
    }

    /// <summary>
    /// A row of the table service's Tables set.
    /// </summary>
    [DataServiceKey("TableName")]
    public class TableServiceTable
    {
        public string TableName { get; set; }
    }

    public class CloudTableClient
    {
        private const string TablesSet = "Tables";
        private readonly Uri _baseAddress;
        private readonly StorageCredentials _credentials;

        public CloudTableClient(Uri baseAddress, StorageCredentials credentials)
        {
            _baseAddress = baseAddress;
            _credentials = credentials;
        }

        /// <returns>true when the table was created, false when it was there already</returns>
        public bool CreateTableIfNotExist(string tableName)
        {
            return SaveUnless(HttpStatusCode.Conflict, context => context.AddObject(TablesSet, new TableServiceTable {TableName = tableName}));
        }

        /// <returns>true when the table was deleted, false when there was none</returns>
        public bool DeleteTableIfExist(string tableName)
        {
            return SaveUnless(HttpStatusCode.NotFound, context =>
            {
                var table = new TableServiceTable {TableName = tableName};
                context.AttachTo(TablesSet, table);
                context.DeleteObject(table);
            });
        }

        public IEnumerable<string> ListTables()
        {
            // Only one response is read. The SDK's ListTables follows continuation tokens through
            // further pages.
            return NewContext().CreateQuery<TableServiceTable>(TablesSet).Execute().Select(table => table.TableName);
        }

        private TableServiceContext NewContext()
        {
            return new TableServiceContext(_baseAddress.ToString(), _credentials);
        }

        // Saves the change; false when the service answers with the status that means nothing was to be done.
        private bool SaveUnless(HttpStatusCode nothingToDoStatus, Action<TableServiceContext> change)
        {
            var context = NewContext();
            change(context);
            try
            {
                context.SaveChanges();
                return true;
            }
            catch (DataServiceRequestException e)
                when ((e.InnerException as DataServiceClientException)?.StatusCode == (int) nothingToDoStatus)
            {
                return false;
            }
        }
    }
}
