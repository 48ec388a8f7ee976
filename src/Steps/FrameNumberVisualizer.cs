/*
 * Counts the items passing this step, publishes the count as a statistic value and passes each
 * item on unchanged. A reset from the reset handler sets the count back to 0.
 */
using System;
using Utils;
using teltetro.Services;
using Sebarf.Services.Interfaces;

namespace teltetro.Steps
{
    public class FrameNumberVisualizer : ProcessStepWithMeasurement<object>
    {
        private int m_frameNumber;
        private bool _isEnable;
        private IStatisticValuesLocatorService _statisticValuesLocatorService;
        private string _outputStatisticValue;

        [ConfigurabelBooleanValue(Name = "is enable")]
        public bool IsEnable
        {
            get { return _isEnable; }
            set { _isEnable = value; }
        }

        [ServiceRequest]
        public IStatisticValuesLocatorService StatisticValuesLocatorService
        {
            get { return _statisticValuesLocatorService; }
            set { _statisticValuesLocatorService = value; }
        }

        [ServiceRequest]
        public IResetHandlerService ResetHandlerService
        {
            get { return null; }
            // Each assignment subscribes OnReset to that handler's Reset event.
            set { value.Reset += new EventHandler(OnReset); }
        }

        [ConfigurabelStringValue(Name = "name of the statisticvalue that the framenumber value goes to")]
        public string OutputStatisticValue
        {
            get { return _outputStatisticValue; }
            set { _outputStatisticValue = value; }
        }

        public FrameNumberVisualizer()
        {
            IsEnable = true;
            OutputStatisticValue = "FrameNumber";
        }

        private void OnReset(object sender, EventArgs e)
        {
            m_frameNumber = 0;
        }

        protected override object OnProcess(object toProcess)
        {
            // Items are counted even while the step is disabled, so after re-enabling the value
            // covers every item since the last reset; the first item after a reset gives 1.
            m_frameNumber++;
            if (IsEnable)
            {
                // Published through the provider service inherited from the base step, under the
                // configured name.
                StatisticValuesProviderService.SetStatisticValue(OutputStatisticValue, m_frameNumber);
            }
            return toProcess;
        }
    }
}
