/*
 * Pipeline step that advances TimeService once per processed item and returns the item unchanged.
 * TimeService must be set before OnProcess runs.
 */
using teltetro.Services;
using Sebarf.Services.Interfaces;

namespace teltetro.Steps
{
    public class IncreaseApplicationTime : ProcessStepWithMeasurement<object>
    {
        [ServiceRequest]
        public ITimeService TimeService { get; set; }
        protected override object OnProcess(object toProcess)
        {
            TimeService.IncreaseTime();
            return toProcess;
        }
    }
}
