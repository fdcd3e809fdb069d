using System.Linq;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace InstanceController.ConfigurationDAL
{

    /// <summary>
    /// Both values live in AzureTableInitialization, not in the implementing instance.
    /// </summary>
    internal interface IAzureSettings
    {

        string AzureTableDataConnectionString { get; set; }

        string ConfigurationTableName { get; set; }

    }

    /// <summary>
    /// Main Azure Table Data Operations Class
    /// </summary>
    public class ConfigurationDataServiceContext : TableServiceContext, IAzureSettings
    {

        /// <summary>
        /// Constructor calls the parent TableServiceContext and sets the BaseAddress and StorageCredentials
        /// </summary>
        /// <param name="baseAddress"></param>
        /// <param name="credentials"></param>
        public ConfigurationDataServiceContext(string baseAddress, StorageCredentials credentials)
            : base(baseAddress, credentials) { }

        /// <summary>
        /// Gets/Sets the Azure connection string used for this instance of Azure Tale Access Object
        /// </summary>
        public string AzureTableDataConnectionString
        {
            // Reads and writes go through to AzureTableInitialization, so a set here is seen by
            // any other code that reads it there.
            get { return AzureTableInitialization.AzureTableDataConnectionString; }
            set { AzureTableInitialization.AzureTableDataConnectionString = value; }
        }

        /// <summary>
        /// Gets/Sets the Azure Table Name used for this instance of Azure Tale Access Object
        /// </summary>
        public string ConfigurationTableName
        {
            get { return AzureTableInitialization.ConfigurationTableName; }
            set { AzureTableInitialization.ConfigurationTableName = value; }
        }


        /// <summary>
        /// Returns a Configuration Table Queryable object.
        /// </summary>
        public IQueryable<ConfigurationDataModel> ConfigurationTable
        {
            // The table name is read on each access, so a later change to ConfigurationTableName
            // affects only queries created afterwards.
            get { return CreateQuery<ConfigurationDataModel>(AzureTableInitialization.ConfigurationTableName); }
        }
    }
}
