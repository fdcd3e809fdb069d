/*
 * Enum names match the model's Staging and Production slot strings.
 */
namespace InstanceController.ConfigurationDAL
{
    public enum ServiceDeploymentSlot {

        Staging,
        Production
    }
}
