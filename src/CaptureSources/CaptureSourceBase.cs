/*
 * Base for capture sources that holds the frame size in pixels; width and height are both marked
 * as configurable numbers.
 */
using Sebarf.Services.Interfaces;
using teltetro.Steps;

namespace teltetro.CaptureSources
{
    public abstract class CaptureSourceBase
    {
        [ConfigurableNumericValue]
        public int VideoHeight { get; set; }

        [ConfigurableNumericValue]
        public int VideoWidth { get; set; }

        protected CaptureSourceBase()
        {
        }
    }
}
