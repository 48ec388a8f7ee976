/*
 * Base for pipeline steps whose output type differs from their input: Process times the abstract
 * Convert and passes its result to the typed NextStep, or returns it when there is none.
 */
using Sebarf.Diagnostics.Interfaces;
using System;
using Utils;

namespace teltetro.Steps
{
    public abstract class ProcessStepConverterWithMeasurement<TSource, TTarget> : ProcessStepWithMeasurement<TSource>
    {
        public new ProcessStepWithMeasurement<TTarget> NextStep { get; set; }

        protected abstract TTarget Convert(TSource toProcess);

        public override object Process(TSource toProcess)
        {
            // The inherited untyped next step must stay unset; only the typed NextStep declared
            // here is followed.
            Check.AssertException(base.NextStep == null, "provide the next step as ProcessStepWithMeasurement" + typeof(TTarget) + ">");

            if (IsEnableTimeMeasurement && StatisticValuesProviderService != null)
            {
                PerformanceTimer.Start();
            }
            var converted = this.Convert(toProcess);
            if (IsEnableTimeMeasurement && StatisticValuesProviderService != null)
            {
                PerformanceTimer.Stop();
                // Elapsed time is truncated to whole milliseconds and stored only when measuring
                // is enabled and the statistics service exists.
                double elapsedMiliseconds = PerformanceTimer.ElapsedTimeMilliseconds.Miliseconds;
                StatisticValuesProviderService.SetStatisticValue(this.TimeMeasurementResultId, (int)elapsedMiliseconds);
            }
            if (this.NextStep == null) { return converted; }
            return NextStep.Process(converted);
        }

        public override IProcessStep GetNextStep()
        {
            return NextStep;
        }
        protected sealed override TSource OnProcess(TSource toProcess)
        {
            throw new NotImplementedException();
        }

    }

}
