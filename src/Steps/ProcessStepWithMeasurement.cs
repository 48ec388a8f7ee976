/*
 * Base for a chain of processing steps that all handle the same item type. Process checks
 * CanProcess, runs the subclass's OnProcess, optionally publishes how long that took as a
 * statistic value, then hands the result to NextStep. The value returned by the last step of the
 * chain comes back to the caller. The ContentProperty attribute lets NextStep be given as nested
 * XAML content.
 */
using System.Diagnostics;
using System.Windows.Markup;
using System.ComponentModel;
using Utils;
using Sebarf.Diagnostics.Interfaces;
using Sebarf.Services.Interfaces;
using teltetro.Services;

namespace teltetro.Steps
{
    [ContentProperty("NextStep")]
    [DefaultProperty("NextStep")]
    public abstract class ProcessStepWithMeasurement<TSource> : IProcessStep
    {
        private IStatisticValuesProviderService _statisticValuesProviderService;
        private string _timeMeasurementResultId;
        private bool _isEnableTimeMeasurement;

        [ServiceRequest]
        public IStatisticValuesProviderService StatisticValuesProviderService
        {
            get { return _statisticValuesProviderService; }
            set { _statisticValuesProviderService = value; }
        }

        [ConfigurabelStringValue(Name = "id for the IStatisticValuesProviderService service ")]
        public string TimeMeasurementResultId
        {
            get { return _timeMeasurementResultId; }
            set { _timeMeasurementResultId = value; }
        }

        [ConfigurabelBooleanValue(Name = "enable time measurement")]
        public bool IsEnableTimeMeasurement
        {
            get { return _isEnableTimeMeasurement; }
            set { _isEnableTimeMeasurement = value; }
        }

        private ProcessStepWithMeasurement<TSource> _nextStep;

        protected abstract TSource OnProcess(TSource toProcess);

        public ProcessStepWithMeasurement<TSource> NextStep
        {
            get { return _nextStep; }
            set { _nextStep = value; }
        }

        public ProcessStepWithMeasurement()
        {
            // Sets a default statistic id per concrete type, e.g.
            // FrameNumberVisualizer_ProcessTime_Ms.
            TimeMeasurementResultId = GetType().Name + "_ProcessTime_Ms";
            PerformanceTimer = new PerformanceTimer();
            IsEnableTimeMeasurement = true;
        }

        /// <summary>
        /// when inherited this class determines if the IProcessStep can process the object that
        /// was processed
        /// </summary>
        /// <param name="toProcess"></param>
        /// <returns></returns>
        public virtual bool CanProcess(TSource toProcess)
        {
            return true;
        }

        public virtual object Process(TSource toProcess)
        {
            // Throws when a subclass rejects the item, before any timing starts.
            Check.AssertException(CanProcess(toProcess), "cannot process the given object");

            // Timing runs only with measurement enabled and a provider service set; the same
            // checks are repeated after OnProcess so that Start and Stop pair up.
            if (IsEnableTimeMeasurement && StatisticValuesProviderService != null)
            {
                PerformanceTimer.Start();
            }

            TSource result = default(TSource);
            try
            {
                result = OnProcess(toProcess);
            }
            catch
            {
                // An exception from OnProcess propagates unchanged and skips the stop and the
                // publishing below.
                throw;
            }
                
            if (IsEnableTimeMeasurement && StatisticValuesProviderService != null)
            {
                PerformanceTimer.Stop();
                double msElapsed = PerformanceTimer.ElapsedTimeMilliseconds.Miliseconds;
                // The time covers OnProcess alone, not later steps; the cast truncates, e.g. 12.9
                // ms is published as 12.
                StatisticValuesProviderService.SetStatisticValue(TimeMeasurementResultId, (int)msElapsed);
            }

            if (NextStep != null)
            {
                try
                {
                    // Returns the chain's final result rather than this step's own result.
                    return NextStep.Process(result);
                }
                catch
                {
                    throw;
                }
            }
            else
            {
                return result;
            }
        }

        public override string ToString()
        {
            return GetType().ToString();
        }
        

        protected PerformanceTimer PerformanceTimer { get; set; }

        #region IProcessStep Members

        public bool CanProcessItem(object o)
        {
            // A null or wrongly typed object is rejected here without calling CanProcess.
            if (o is TSource)
            {
                return CanProcess((TSource)o);
            }
            else
            {
                return false;
            }
        }

        public void ProcessItem(object o)
        {
            // Unlike CanProcessItem, this does not check the type, so an object of another type
            // throws InvalidCastException; the result is discarded.
            Process((TSource)o);
        }

        public virtual IProcessStep GetNextStep()
        {
            return NextStep;
        }

        #endregion
    }
}
