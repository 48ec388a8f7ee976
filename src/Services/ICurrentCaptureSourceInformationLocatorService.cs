/*
 * Gives read access to the current capture source and raises an event carrying capture source
 * information when it changes.
 */
using System;

namespace teltetro.Services
{
    public interface ICurrentCaptureSourceInformationLocatorService
    {
        event EventHandler<CaptureSourceInformationEventArgs> CurrentCaputreSourceChanged;
        ICaptureSource GetCurrentCaptureSource();
    }

}
