/*
 * Serializes a ConfigurationDataModel with BinaryFormatter and reads it back. The copy must keep
 * PartitionKey and RowKey, which come from the constructor, as well as the settings set after it.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace InstanceController.ConfigurationDAL.Tests
{
    public class ConfigurationDataModelTests
    {
        [Fact]
        public void SerializationRoundTripKeepsKeysAndSettings()
        {
            // The constructor's first string must come back as PartitionKey and the second as
            // RowKey.
            var model = new ConfigurationDataModel("subscription", "role")
            {
                SubscriptionID = "sub-1", RoleName = "WebRole", MaxInstances = 9, ManualMode = true,
                Slot = ConfigurationDataModel.ProductionSlot
            };
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            formatter.Serialize(stream, model);
            // Deserialize reads from the current position, and after Serialize that is the end of
            // the stream.
            stream.Position = 0;

            var copy = (ConfigurationDataModel) formatter.Deserialize(stream);

            Assert.Equal("subscription", copy.PartitionKey);
            Assert.Equal("role", copy.RowKey);
            Assert.Equal("sub-1", copy.SubscriptionID);
            Assert.Equal("WebRole", copy.RoleName);
            Assert.Equal(9, copy.MaxInstances);
            Assert.True(copy.ManualMode);
            Assert.Equal(ConfigurationDataModel.ProductionSlot, copy.Slot);
        }
    }
}
