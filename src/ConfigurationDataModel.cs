/*
 * Holds one configuration row of the Azure table: the keys come from TableServiceEntity, and the
 * other properties describe the hosted service, its slot, and instance limits and step sizes.
 * Serialization uses reflection: GetObjectData writes every public instance property, inherited
 * ones included, under its own name, and the serialization constructor sets each stored name back
 * onto the property with that name.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace InstanceController.ConfigurationDAL
{
    [Serializable]
    public class ConfigurationDataModel : TableServiceEntity, ISerializable
    {
        public const string StagingSlot = "Staging";
        public const string ProductionSlot = "Production";
        private bool _manualMode;
        private bool _isActive;

        public ConfigurationDataModel(string partitionKey, string rowKey) : base(partitionKey, rowKey)
        {
         }

        public ConfigurationDataModel()
        {
        }

        public string SubscriptionID { get; set; }
        public string StorageServiceName { get; set; }
        public string CertificateThumbPrint { get; set; }
        public string HostServiceName { get; set; }
        public string RoleName { get; set; }

 
        /// <summary>
        /// Property initializers run in every constructor, so a new row starts at 30, Staging, 5
        /// and 1 instances, and steps of 1.
        /// </summary>
        public int MainLoopSleepTime { get; set; } = 30;

        public string Slot { get; set; } = StagingSlot;

        public string DeploymentID { get; set; }

        public int MaxInstances { get; set; } = 5;

        public int MinInstances { get; set; } = 1;

        public int IncrementStepValue { get; set; } = 1;

        public int DecrementStepValue { get; set; } = 1;

        public bool ManualMode { get { return _manualMode; } set { _manualMode = value; } }

        public int ManualInstances { get; set; } = 1;

        public bool IsActive { get { return _isActive; } set { _isActive = value; } }


        public ConfigurationDataModel(SerializationInfo info, StreamingContext ctxt)
        {
            var enumerator = info.GetEnumerator();

            while (enumerator.MoveNext())
            {
                var item = enumerator.Current;

                // Each stored entry name must match a public settable property here, and its value
                // replaces the initializer default.
                var property = GetType().GetProperty(item.Name);

                property.SetValue(this, item.Value, null);
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            var properties = typeof (ConfigurationDataModel).GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var item in properties)
            {
                info.AddValue(item.Name, item.GetValue(this, null));
            }
        }
    }
}
