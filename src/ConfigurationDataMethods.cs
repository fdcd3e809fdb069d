namespace InstanceController.ConfigurationDAL
{
    public static class ConfigurationDataMethods
    {
        /// <summary>
        /// One data source, and so one context, is shared by every caller of these methods. The
        /// true flag skips table creation, so the table must already exist, for example through
        /// InitializeTables.
        /// </summary>
        private static readonly ConfigurationDataSource ConfigurationDataSource = new ConfigurationDataSource(true);

        /// <summary>
        /// Writes a new row in Azure table storage; assumes that the row doesn't exist already.
        /// </summary>
        /// <param name="theDataModel"></param>
        /// <returns></returns>
        public static bool SaveConfiguration(ConfigurationDataModel theDataModel)
        {
            return ConfigurationDataSource.Create(theDataModel);
        }

        /// <summary>
        /// Updates an existing row in the table
        /// </summary>
        /// <param name="theDataModel"></param>
        /// <param name="overWrite">If the passed theDataModel is going to overwite form an empty read</param>
        /// <returns></returns>
        public static bool UpdateConfiguration(ConfigurationDataModel theDataModel, bool overWrite)
        {
            if (theDataModel == null) return false;

            if (overWrite)
            {
                // If the unconditional write fails for any reason, the model is inserted, and the
                // result is then Create's.
                if (!ConfigurationDataSource.UpdateUnconditional(theDataModel))
                    return ConfigurationDataSource.Create(theDataModel);
            }
            else
            {
                // Any failure of Update also falls back to an insert.
                if (!ConfigurationDataSource.Update(theDataModel))
                    return ConfigurationDataSource.Create(theDataModel);
            }

            return true;
        }

        /// <summary>
        /// Deletes an existing row in the table
        /// </summary>
        /// <param name="theDataModel"></param>
        /// <param name="unConditional"></param>
        /// <returns></returns>
        public static bool DeleteConfiguration(ConfigurationDataModel theDataModel, bool unConditional)
        {
            // Both paths return false for a null model.
            return unConditional ? ConfigurationDataSource.DeleteUnconditional(theDataModel) : ConfigurationDataSource.Delete(theDataModel);
         }

        /// <summary>
        /// Reads a single row from the table
        /// </summary>
        /// <param name="partitionKey"></param>
        /// <param name="rowKey"></param>
        /// <returns></returns>
        public static ConfigurationDataModel ReadRow(string partitionKey, string rowKey)
        {

            return ConfigurationDataSource.Read(partitionKey, rowKey);
        }


    }
}
