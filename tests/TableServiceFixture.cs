using System;
using System.Net;
using System.Net.Sockets;
using StandIns;
using Xunit;

namespace InstanceController.ConfigurationDAL.Tests
{
    /// <summary>
    /// Starts the table service stand-in on a free port and points the setting DataConnectionString at it.
    /// </summary>
    public sealed class TableServiceFixture : IDisposable
    {
        public const string Setting = "DataConnectionString";
        public readonly string Endpoint;
        private readonly TableService _service;

        public TableServiceFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            _service = new TableService("http://127.0.0.1:" + port + "/");
            // Unlike the service root, this includes the account name as a path segment.
            Endpoint = "http://127.0.0.1:" + port + "/devstoreaccount1/";
            Environment.SetEnvironmentVariable(Setting, "AccountName=devstoreaccount1;AccountKey=a2V5;TableEndpoint=" + Endpoint);
        }

        /// <summary>
        /// The defaults a program sets at start-up, with the configuration table created.
        /// </summary>
        public void UseDefaults()
        {
            Environment.SetEnvironmentVariable("AZURE_TABLE_ENDPOINT", null);
            AzureTableInitialization.IsCloudApplication = true;
            AzureTableInitialization.SetAzureTableContextDefaults(Setting, "ConfigurationTable");
            Assert.True(AzureTableInitialization.InitializeTables());
        }

        public void Dispose()
        {
            _service.Dispose();
        }
    }

    /// <summary>
    /// xUnit shares one fixture across this collection and runs its tests one after another.
    /// </summary>
    [CollectionDefinition("table service")]
    public class TableServiceCollection : ICollectionFixture<TableServiceFixture>
    {
    }
}
