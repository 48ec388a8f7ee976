/*
 * Reads a frame count from one named statistic and turns it into elapsed time at FramesPerSeconds.
 * The time is written to another named statistic as an "HH:MM:SS:mmm" string. The processed object
 * passes through unchanged, and nothing happens when the step is disabled.
 */
using teltetro.Services;
using Sebarf.Diagnostics.Interfaces;
using Sebarf.Services.Interfaces;
using System;

namespace teltetro.Steps
{
    public class FrameNumberToTimeConverter : ProcessStepWithMeasurement<Object>
    {
        [ConfigurabelBooleanValue(Name="is enable")]
        public Boolean IsEnable { get; set; }

        [ServiceRequest]
        public IStatisticValuesLocatorService StatisticValuesLocatorService { get; set; }

        [ConfigurabelStringValue(Name="name of the statisticvalue that contains the framenumber value")]
        public String InputFrameNumberStatisticValue { get; set; }

        [ConfigurabelStringValue(Name="name of the statisticvalue that the elapsed time value goes to")]
        public String OutputStatisticValue { get; set; }

        [ConfigurableNumericValue(Name="frames per seconds", RangeFrom=1, RangeTo=60)]
        public int FramesPerSeconds { get; set; }

        public FrameNumberToTimeConverter() 
        {
            FramesPerSeconds = 10;
            this.InputFrameNumberStatisticValue = "FrameNumber";
            this.OutputStatisticValue = "ElapsedTime";
            this.IsEnable = true;
        }

        protected override Object OnProcess(Object toProcess)
        {
            
            if (IsEnable)
            {
                StatisticValueEntry entry = StatisticValuesLocatorService[InputFrameNumberStatisticValue];

                // A missing entry, or a value that is not a boxed int, leaves the output statistic
                // unchanged.
                if (entry != null && entry.Value is int)
                {
                    int frames = (int)entry.Value;
                    
                    // Whole seconds come from dividing frames by FramesPerSeconds, and the
                    // leftover frames become milliseconds. Example at 10 fps with 25 frames: secs
                    // = 2 and ms = 100 * 5 = 500, giving 00:00:02:500. At 3 fps with 5 frames, ms
                    // = 333.33 * 2, which is cut down to 666.
                    int secs = (int)((double)frames / FramesPerSeconds);
                    int ms = (int) ((1000d / FramesPerSeconds) * (frames % FramesPerSeconds));
                    

                    // TimeSpan carries seconds past 59 into minutes and hours. For example, 36000
                    // frames at 10 fps gives 3600 seconds, shown as 01:00:00:000. Days are not
                    // part of the string, so the hours shown are only the remainder below 24.
                    TimeSpan timeSpan = new TimeSpan(0, 0, 0, secs, ms);

                    StatisticValuesProviderService.SetStatisticValue(OutputStatisticValue, string.Format("{0}:{1}:{2}:{3}", 
                        timeSpan.Hours.ToString("00"), timeSpan.Minutes.ToString("00"), timeSpan.Seconds.ToString("00"), timeSpan.Milliseconds.ToString("000")));
                }
            }


            return toProcess;
        }

        
    }
}
