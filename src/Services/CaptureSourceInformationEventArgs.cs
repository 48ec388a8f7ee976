/*
 * Event data carrying the capture source being replaced and the one replacing it.
 */
using System;
using Emgu.CV;
using Emgu.CV.Structure;

namespace teltetro.Services
{
    public class CaptureSourceInformationEventArgs : EventArgs
    {
        public ICaptureSource OldCaptureSource { get; set; }
        public ICaptureSource NewCaptureSource { get; set; }
    }
}
