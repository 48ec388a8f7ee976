/*
 * Keeps a configurable, observable list of capture sources, which starts empty, and returns an
 * array snapshot of that list when asked.
 */
using teltetro.Steps;
using Sebarf.Services.Interfaces;
using System.Linq;
using System.Collections.ObjectModel;

namespace teltetro.Services
{
    public class CaptureSourcesLocatorService : Service, ICaptureSourceLocatorService
    {

        [ConfigurableValue]
        public ObservableCollection<ICaptureSource> CaptureSources { get; set; }


        public CaptureSourcesLocatorService()
        {
            this.CaptureSources = new ObservableCollection<ICaptureSource>();
        }

        /// <summary>
        /// ToArray builds a new array, so later changes to CaptureSources do not change an array
        /// that was already returned.
        /// </summary>
        public Services.ICaptureSource[] GetAvailableSources()
        {
 	       return this.CaptureSources.ToArray();
        }

    }
}
