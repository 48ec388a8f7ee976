/*
 * Sets a statistic value of any type under a string id.
 */
namespace teltetro.Services
{
    public interface IStatisticValuesProviderService
    {
        void SetStatisticValue(string id, object value);
    }
}
