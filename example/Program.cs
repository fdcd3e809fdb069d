/*
 * Runs the configuration data layer end to end: it sets the table defaults, makes the table, then
 * writes one row under "subscription-1" and a new deployment id, overwrites it, and reads it back
 * after each write.
 */
using System;
using InstanceController.ConfigurationDAL;

namespace ConfigurationExample
{
    /// <summary>
    /// Saves a deployment's configuration in the table that the setting DataConnectionString points at,
    /// reads it back, updates it and prints what it read.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // Gives the setting name and the table name that the parameterless calls below rely
            // on, so it has to come first.
            AzureTableInitialization.SetAzureTableContextDefaults("DataConnectionString", "ConfigurationTable");
            if (!AzureTableInitialization.InitializeTables())
            {
                Console.WriteLine("The configuration table could not be initialized: is DataConnectionString set?");
                return;
            }

            // The "N" format gives 32 hex digits with no hyphens, so each run writes a new row
            // instead of meeting an earlier run's key.
            var deploymentId = Guid.NewGuid().ToString("N");
            // The constructor's two strings become PartitionKey and RowKey, which is why ReadRow
            // is given the same pair.
            var configuration = new ConfigurationDataModel("subscription-1", deploymentId)
            {
                SubscriptionID = "subscription-1", HostServiceName = "myservice", RoleName = "WebRole",
                DeploymentID = deploymentId, MaxInstances = 4
            };
            ConfigurationDataMethods.SaveConfiguration(configuration);
            Print("Saved", ConfigurationDataMethods.ReadRow("subscription-1", deploymentId));

            configuration.MaxInstances = 8;
            configuration.Slot = ConfigurationDataModel.ProductionSlot;
            // True is the overwrite form, which the tests show also writes a missing row. Here the
            // row exists, so it is replaced with MaxInstances 8 and the production slot.
            ConfigurationDataMethods.UpdateConfiguration(configuration, true);
            Print("Updated", ConfigurationDataMethods.ReadRow("subscription-1", deploymentId));
        }

        private static void Print(string what, ConfigurationDataModel row)
        {
            // MinInstances is never set, so it prints whatever the model starts with. Timestamp is
            // the time the table service stamped on the write.
            Console.WriteLine("{0}: {1} {2} of {3}, slot {4}, {5} to {6} instances, written {7:u}", what,
                row.RoleName, row.DeploymentID, row.HostServiceName, row.Slot, row.MinInstances, row.MaxInstances,
                row.Timestamp);
        }
    }
}
