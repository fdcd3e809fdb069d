// Stand-in for the storage account and credentials of the Windows Azure SDK 1.x storage client
// (Microsoft.WindowsAzure.StorageClient.dll), which no package registry serves. Only the members
// that InstanceController.ConfigurationDAL calls; requests are not signed.
using System;
using System.Linq;
using Microsoft.WindowsAzure.StorageClient;

namespace Microsoft.WindowsAzure
{
    public abstract class StorageCredentials
    {
    }

    public class StorageCredentialsAccountAndKey : StorageCredentials
    {
        // The key would sign requests; the stand-in does not sign, so only the name is kept.
        public StorageCredentialsAccountAndKey(string accountName, string key)
        {
            AccountName = accountName;
        }

        public string AccountName { get; private set; }
    }

    public class CloudStorageAccount
    {
        /// <summary>
        /// The account's public table endpoint, or the address in the environment variable
        /// AZURE_TABLE_ENDPOINT where it is set (a table service on this machine).
        /// </summary>
        public CloudStorageAccount(StorageCredentialsAccountAndKey storageCredentials, bool useHttps)
        {
            Credentials = storageCredentials;
            TableEndpoint = new Uri(Environment.GetEnvironmentVariable("AZURE_TABLE_ENDPOINT") ??
                string.Format("{0}://{1}.table.core.windows.net/", useHttps ? "https" : "http", storageCredentials.AccountName));
        }

        public Uri TableEndpoint { get; private set; }

        public StorageCredentials Credentials { get; private set; }

        /// <summary>
        /// Stands in for the role's configuration settings: the connection string is read from the
        /// environment variable named settingName, e.g. AccountName=a;AccountKey=k;TableEndpoint=http://127.0.0.1:10002/a
        /// </summary>
        public static CloudStorageAccount FromConfigurationSetting(string settingName)
        {
            var setting = Environment.GetEnvironmentVariable(settingName);
            if (string.IsNullOrEmpty(setting))
                throw new InvalidOperationException("The configuration setting " + settingName + " is not set.");

            // Only AccountName, AccountKey and TableEndpoint are read here. The SDK's connection
            // strings also accept DefaultEndpointsProtocol, which this stub ignores, and
            // UseDevelopmentStorage=true, which fails here for lack of AccountName.
            var values = setting.Split(';').Select(part => part.Split(new[] {'='}, 2)).Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
            var account = new CloudStorageAccount(
                new StorageCredentialsAccountAndKey(values["AccountName"], values["AccountKey"]), true);
            string tableEndpoint;
            if (values.TryGetValue("TableEndpoint", out tableEndpoint)) account.TableEndpoint = new Uri(tableEndpoint);
            return account;
        }

        public CloudTableClient CreateCloudTableClient()
        {
            return new CloudTableClient(TableEndpoint, Credentials);
        }
    }
}
