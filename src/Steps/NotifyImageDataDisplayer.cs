using teltetro.Services;
using Sebarf.Services.Interfaces;
using Utils;
using teltetro.CaptureSources;
using System.Windows;
using Emgu.CV;
using Emgu.CV.Structure;
using Pen = System.Drawing.Pen;

namespace teltetro.Steps
{
    public class NotifyImageDataDisplayer : ProcessStepWithMeasurement<object>
    {
        [ServiceRequest(IsOptional = true)]
        public IImageLocatorService ImageLocatorService { get; set; }

        [ServiceRequest(IsOptional = true)]
        public IDispatcherLocatorService DispatcherLocatorService { get; set; }


        protected override object OnProcess(object toProcess)
        {

            // Runs synchronously on the UI dispatcher, because WPF images can only be refreshed on
            // their owning thread.
            // Both services are optional; without either there is nothing to refresh.
            if (DispatcherLocatorService != null && ImageLocatorService != null)
                DispatcherLocatorService.GetDispatcher().Invoke(() => { foreach (var e in ImageLocatorService.Images) { e.Refresh(); }; });
            return toProcess;
        }
    }
}
