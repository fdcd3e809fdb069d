/*
 * Tests the configuration data layer against the table service that TableServiceFixture provides.
 * Every class in the "table service" collection shares that service, and xUnit does not run those
 * classes in parallel. Because the service is shared, each test writes under partition keys of its
 * own and reads only those. Where a write is expected to fail with InvalidOperationException, a
 * write follows that must still succeed.
 */
using System;
using System.Linq;
using Xunit;

namespace InstanceController.ConfigurationDAL.Tests
{
    [Collection("table service")]
    public class ConfigurationDataTests
    {
        private readonly TableServiceFixture _fixture;

        public ConfigurationDataTests(TableServiceFixture fixture)
        {
            _fixture = fixture;
            // xUnit builds a new instance for every test, so this runs before each one. That
            // includes the tests that run after others have deleted the table or changed
            // AzureTableInitialization's static settings.
            fixture.UseDefaults();
        }

        private static ConfigurationDataModel Row(string partitionKey, string rowKey, string roleName)
        {
            // Slot is left unset, and SavedConfigurationReadsBack expects it to come back as
            // StagingSlot. MaxInstances 7 is the value the reads check.
            return new ConfigurationDataModel(partitionKey, rowKey) {RoleName = roleName, MaxInstances = 7};
        }

        [Fact]
        public void TableIsCreatedListedAndDeleted()
        {
            Assert.Contains("ConfigurationTable", AzureTableInitialization.GetListOfAzureTables());
            // DeleteAzureTable gives true when a table went away and false when there was none. An
            // empty setting name makes InitializeTables give false.
            Assert.True(AzureTableInitialization.DeleteAzureTable("ConfigurationTable"));
            Assert.DoesNotContain("ConfigurationTable", AzureTableInitialization.GetListOfAzureTables());
            Assert.False(AzureTableInitialization.DeleteAzureTable("ConfigurationTable"));
            Assert.True(AzureTableInitialization.InitializeTables(TableServiceFixture.Setting, "ConfigurationTable"));
            Assert.Contains("ConfigurationTable", AzureTableInitialization.GetListOfAzureTables());
            Assert.False(AzureTableInitialization.InitializeTables("", "ConfigurationTable"));
        }

        [Fact]
        public void AccountFromNameAndKeyReachesTheTableEndpoint()
        {
            AzureTableInitialization.DeleteAzureTable("ConfigurationTable");
            Environment.SetEnvironmentVariable("AZURE_TABLE_ENDPOINT", _fixture.Endpoint);
            AzureTableInitialization.IsCloudApplication = false;
            AzureTableInitialization.AccountName = "devstoreaccount1";
            AzureTableInitialization.AccountKey = "a2V5";

            Assert.True(AzureTableInitialization.InitializeTables());
            Assert.Contains("ConfigurationTable", AzureTableInitialization.GetListOfAzureTables());
        }

        [Fact]
        public void SavedConfigurationReadsBack()
        {
            Assert.True(ConfigurationDataMethods.SaveConfiguration(Row("save", "role", "WebRole")));

            var read = ConfigurationDataMethods.ReadRow("save", "role");

            Assert.Equal("WebRole", read.RoleName);
            Assert.Equal(7, read.MaxInstances);
            Assert.Equal(ConfigurationDataModel.StagingSlot, read.Slot);
            // The service stamps Timestamp on every write. Converting to UTC first keeps the
            // comparison right whatever kind the parsed DateTime has.
            Assert.True(DateTime.UtcNow - read.Timestamp.ToUniversalTime() < TimeSpan.FromMinutes(1));
            Assert.False(ConfigurationDataMethods.SaveConfiguration(null));

            // A save that fails leaves nothing behind for the next one.
            Assert.ThrowsAny<InvalidOperationException>(() => ConfigurationDataMethods.SaveConfiguration(Row("save", "role", "again")));
            Assert.True(ConfigurationDataMethods.SaveConfiguration(Row("save", "other", "WorkerRole")));
        }

        [Fact]
        public void DataSourceReadsAllRowsAPartitionAndOneRow()
        {
            var source = new ConfigurationDataSource();
            source.Create(Row("read-a", "1", "first"));
            source.Create(Row("read-a", "2", "second"));
            source.Create(Row("read-b", "1", "other"));

            var all = source.Read().Select(r => r.PartitionKey + "/" + r.RowKey).ToList();
            Assert.Contains("read-a/1", all);
            Assert.Contains("read-b/1", all);
            // A partition's rows come back in RowKey order, as the service keeps them, so "first"
            // comes before "second". A missing row or a null key gives null rather than an error.
            Assert.Equal(new[] {"first", "second"}, source.Read("read-a").Select(r => r.RoleName));
            Assert.Equal("second", source.Read("read-a", "2").RoleName);
            Assert.Null(source.Read("read-a", "9"));
            Assert.Null(source.Read(null, "1"));
            Assert.Null(source.Read(null));
        }

        [Fact]
        public void UpdateChangesTheRowAndOverwriteCreatesAMissingOne()
        {
            ConfigurationDataMethods.SaveConfiguration(Row("update", "role", "before"));

            // The model passed is a new object, not the saved one, so neither form needs the row
            // to be read first. Only the true form is shown to create a missing row.
            Assert.True(ConfigurationDataMethods.UpdateConfiguration(Row("update", "role", "conditional"), false));
            Assert.Equal("conditional", ConfigurationDataMethods.ReadRow("update", "role").RoleName);
            Assert.True(ConfigurationDataMethods.UpdateConfiguration(Row("update", "role", "overwritten"), true));
            Assert.Equal("overwritten", ConfigurationDataMethods.ReadRow("update", "role").RoleName);
            Assert.True(ConfigurationDataMethods.UpdateConfiguration(Row("update", "new", "created"), true));
            Assert.Equal("created", ConfigurationDataMethods.ReadRow("update", "new").RoleName);
            Assert.False(ConfigurationDataMethods.UpdateConfiguration(null, true));
        }

        [Fact]
        public void DeleteRemovesTheRowOnce()
        {
            ConfigurationDataMethods.SaveConfiguration(Row("delete", "conditional", "a"));
            ConfigurationDataMethods.SaveConfiguration(Row("delete", "unconditional", "b"));

            Assert.True(ConfigurationDataMethods.DeleteConfiguration(Row("delete", "conditional", "a"), false));
            Assert.True(ConfigurationDataMethods.DeleteConfiguration(Row("delete", "unconditional", "b"), true));
            // The partition is empty, so both deletes took effect. A second delete of either form
            // then gives false rather than throwing.
            Assert.Null(new ConfigurationDataSource().Read("delete").FirstOrDefault());
            Assert.False(ConfigurationDataMethods.DeleteConfiguration(Row("delete", "conditional", "a"), false));
            Assert.False(ConfigurationDataMethods.DeleteConfiguration(Row("delete", "unconditional", "b"), true));
        }

        [Fact]
        public void BatchInsertCommitsAllRowsInOneCall()
        {
            var source = new ConfigurationDataSource(true);
            var first = Row("batch-insert", "1", "first");

            // Each add gives the batch's size. The same object added a second time gives -1 and is
            // not counted, and committing an empty batch gives false.
            Assert.Equal(1, source.AddInsertToBatch(first));
            Assert.Equal(2, source.AddInsertToBatch(Row("batch-insert", "2", "second")));
            Assert.Equal(-1, source.AddInsertToBatch(first));
            Assert.True(source.CommitBatch());

            Assert.Equal(new[] {"first", "second"}, source.Read("batch-insert").Select(r => r.RoleName));
            Assert.False(new ConfigurationDataSource(true).CommitBatch());

            // A batch that fails leaves nothing behind for the next one.
            Assert.Equal(1, source.AddInsertToBatch(Row("batch-insert", "1", "again")));
            Assert.ThrowsAny<InvalidOperationException>(() => source.CommitBatch());
            // Key 1 already exists, so the commit above fails. This add giving 1 shows that the
            // failed batch was emptied.
            Assert.Equal(1, source.AddInsertToBatch(Row("batch-insert", "3", "third")));
            Assert.True(source.CommitBatch());

            // A batch holds at most 100 rows.
            var full = new ConfigurationDataSource(true);
            for (var i = 1; i <= 100; i++) full.AddInsertToBatch(Row("batch-full", i.ToString(), "row"));
            // The 101st add leaves the count at 100, so the row is not taken.
            Assert.Equal(100, full.AddInsertToBatch(Row("batch-full", "101", "row")));
        }

        [Fact]
        public void BatchUpdatesAndDeletesInOneCommit()
        {
            ConfigurationDataMethods.SaveConfiguration(Row("batch-change", "update", "before"));
            ConfigurationDataMethods.SaveConfiguration(Row("batch-change", "delete", "doomed"));
            var source = new ConfigurationDataSource(true);

            var updated = Row("batch-change", "update", "after");
            // An update and a delete go in one batch, and afterwards only the updated row is left
            // in the partition.
            Assert.Equal(1, source.AddUpdateToBatch(updated));
            Assert.Equal(2, source.AddDeleteToBatch(Row("batch-change", "delete", "doomed")));
            Assert.True(source.CommitBatch());

            Assert.Equal(new[] {"update/after"}, source.Read("batch-change").Select(r => r.RowKey + "/" + r.RoleName));

            // A row that a commit wrote can go in the next batch.
            updated.RoleName = "again";
            Assert.Equal(1, source.AddUpdateToBatch(updated));
            Assert.True(source.CommitBatch());
            Assert.Equal("again", source.Read("batch-change", "update").RoleName);
            Assert.Equal(1, source.AddDeleteToBatch(updated));
            Assert.True(source.CommitBatch());
            Assert.Empty(source.Read("batch-change"));
        }
    }
}
