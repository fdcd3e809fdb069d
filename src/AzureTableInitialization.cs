using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace InstanceController.ConfigurationDAL
{


    /// <summary>
    /// Class used to initialize the Azure Table Storage and get account information
    /// </summary>
    public class AzureTableInitialization
    {
        /// <summary>
        /// This is non-empty, so every table name passed to SetAzureTableContextDefaults or
        /// InitializeTables(string, string) is replaced by this value.
        /// </summary>
        internal const string HardCodeTableName = "ConfigurationTable";

        /// <summary>
        /// The DataConnectionString used to get the storage account; when running as a cloud application
        /// this is the name of the configuration setting that holds the connection string.
        /// </summary>
        internal static string AzureTableDataConnectionString;

        /// <summary>
        /// This is the TableName only in the TableService
        /// </summary>
        internal static string ConfigurationTableName;

        /// <summary>
        /// This defaults to true. In that case GetAccount reads the connection string from the
        /// configuration setting named by AzureTableDataConnectionString. When false, AccountName
        /// and AccountKey are used instead.
        /// </summary>
        private static bool _isCloudApplication = true;

        private static string _accountName;
        private static string _accountKey;

        /// <summary>
        /// environment variable - Determines whether the account is taken from the configuration setting or built from AccountName and AccountKey
        /// </summary>
        public static bool IsCloudApplication
        {
            get { return _isCloudApplication;}
            set { _isCloudApplication = value; }
        }

        /// <summary>
        /// environment variable - Gets/Sets the Account Name to use with the dataaccess methods
        /// </summary>
        public static string AccountName { get { return _accountName; } set { _accountName = value; } }

        /// <summary>
        /// environment variable - Gets/Sets the Access Key/Private Key for the account
        /// </summary>

        public static string AccountKey { get { return _accountKey; } set { _accountKey = value; } }

        // Call this function at application startup to set defaults like the connection string and table name
        public static void SetAzureTableContextDefaults(string azureDataConnectionString, string azureTableName)
        {
            try
            {
                AzureTableDataConnectionString = azureDataConnectionString;
                ConfigurationTableName = azureTableName;

                // HardCodeTableName is a non-empty constant, so ConfigurationTableName always ends
                // up equal to it. The table-name half of the check below can only fail if the
                // constant is emptied.
                if (!string.IsNullOrEmpty(HardCodeTableName)) ConfigurationTableName = HardCodeTableName;
            
                if (string.IsNullOrEmpty(AzureTableDataConnectionString) ||
                    string.IsNullOrEmpty(ConfigurationTableName))
                {
                    // This is caught at the end of this method, so callers never see it. A missing
                    // connection string shows up later as false from InitializeTables.
                    throw new NullReferenceException(
                        "The azure DataConnectionString is missing or there is no table name given. Additionally the DataConnectionString must match your service configuration.");
                }
            }
            catch (NullReferenceException)
            {
            }
        }

        /// <summary>
        /// Initializes the external table by creating it if it doesn't exist yet.
        /// 
        /// Make sure to call this function before using and/or performing CRUD operations on the Configuration Methods or other data methods
        /// </summary>
        public static bool InitializeTables()
        {
            // Every failure is reported as false and nothing is thrown. That includes missing
            // settings, a configuration setting that cannot be read and rejected credentials.
            try
            {

                // Checking here makes the method return false instead of going on with the null
                // account GetAccount gives for an empty connection string.
                if (string.IsNullOrEmpty(AzureTableDataConnectionString) || string.IsNullOrEmpty(ConfigurationTableName))
                {
                    throw new NullReferenceException(
                        "The azure DataConnectionString is missing or there is no table name given. Additionally the DataConnectionString must match your service configuration.");
                }

                CloudStorageAccount account = GetAccount();

                // Create a new Table Entity Adapter using the Cloud settings from above
                CloudTableClient tableAdapter = account.CreateCloudTableClient();

                // This does nothing when the table already exists, so calling InitializeTables
                // more than once is harmless.
                tableAdapter.CreateTableIfNotExist(ConfigurationTableName);
                return true;
            }
            catch(NullReferenceException ex)
            {
                return false;
            }
            catch (Exception exp)
            {
                return false;
            }
        }

        /// <summary>
        /// Initializes the external tables by accepting a new connectionstring and a new tablename or the default...
        /// You are able to specify either way, however if the HardcodeTableName variable is not empty, you will not be able to specify differently.
        /// 
        /// Make sure to call this function before using and/or performing CRUD operations on the Configuration Methods
        /// </summary>
        /// <param name="azureDataConnectionString"></param>
        /// <param name="azureTableName"></param>
        /// <returns></returns>
        public static bool InitializeTables(string azureDataConnectionString, string azureTableName)
        {
            // These are static fields, so the values set here replace those from
            // SetAzureTableContextDefaults for every later GetAccount call and every data source
            // built afterwards.
            AzureTableDataConnectionString = azureDataConnectionString;
            ConfigurationTableName = azureTableName;
            if (!string.IsNullOrEmpty(HardCodeTableName)) ConfigurationTableName = HardCodeTableName;
            try
            {

                if (string.IsNullOrEmpty(AzureTableDataConnectionString) || string.IsNullOrEmpty(ConfigurationTableName))
                {
                    throw new NullReferenceException(
                        "The azure DataConnectionString is missing or there is no table name given. Additionally the DataConnectionString must match your service configuration.");
                }

                CloudStorageAccount account = GetAccount();

                // Create a new Table Entity Adapter using the Cloud settings from above
                CloudTableClient tableAdapter = account.CreateCloudTableClient();

                tableAdapter.CreateTableIfNotExist(ConfigurationTableName);
                return true;
            }
            catch (NullReferenceException ex)
            {
                return false;
            }
            catch (Exception exp)
            {
                return false;
            }
        }

        /// <summary>
        /// Get a cloud storage account depending on whether cloud or local....
        /// </summary>
        /// <returns></returns>
        public static CloudStorageAccount GetAccount()
        {
            // A null account makes DeleteAzureTable return false and GetListOfAzureTables return
            // null.
            if (string.IsNullOrEmpty(AzureTableDataConnectionString)) return null;

            if (_isCloudApplication)
                return CloudStorageAccount.FromConfigurationSetting(AzureTableDataConnectionString);

            // The second argument asks for HTTPS endpoints.
            var storageCredentials = new StorageCredentialsAccountAndKey(AccountName, AccountKey);
            return new CloudStorageAccount(storageCredentials, true);
        }

        /// <summary>
        /// Deletes the Azure Table completly
        /// </summary>
        /// <param name="azureTableName"></param>
        public static bool DeleteAzureTable(string azureTableName)
        {
            CloudStorageAccount account = GetAccount();

            if (account == null) return false;
            CloudTableClient tableAdapter = account.CreateCloudTableClient();
            // This returns false when the table is absent. It deletes the table named by the
            // argument, which need not be ConfigurationTableName.
            return tableAdapter.DeleteTableIfExist(azureTableName);
        }

        /// <summary>
        /// Gets a List of Tables from the Azure Account for display or reflection purposes
        /// </summary>
        /// <returns></returns>
        public static List<string> GetListOfAzureTables()
        {
            CloudStorageAccount account = GetAccount();

            return account == null ? null : account.CreateCloudTableClient().ListTables().ToList();
        }

    }
}
