/*
 * Holds the capture source currently in use and announces each switch. A setter stores the new
 * source and, when it differs from the stored one, raises CurrentCaputreSourceChanged with the old
 * and new sources, while GetCurrentCaptureSource only reads the stored value.
 */
using System;
using Sebarf.Services.Interfaces;

namespace teltetro.Services
{
    public class CurrentCaptureSourceInformationService :
        Service, 
        ICurrentCaptureSourceInformationProviderService, 
        ICurrentCaptureSourceInformationLocatorService
    {
        #region ICurrentCaptureSourceInformationProviderService

        private ICaptureSource m_currentCaptureSource;
        public ICaptureSource GetCurrentCaptureSource()
        {
            return m_currentCaptureSource;
        }

        #endregion ICurrentCaptureSourceInformationProviderService

        #region ICurrentCaptureSourceInformationLocatorService

        public event EventHandler<CaptureSourceInformationEventArgs> CurrentCaputreSourceChanged;

        #endregion ICurrentCaptureSourceInformationLocatorService

        public void SetCurrentCaptureSource(ICaptureSource currentCaptureSource)
        {
            // The comparison is by reference, so passing the same source again raises nothing.
            // Null counts as a source, so switching to or from null does raise the event.
            bool sourceChanged = currentCaptureSource != m_currentCaptureSource;
            ICaptureSource oldCaptureSource = m_currentCaptureSource;
            // Stored before the event is raised, so handlers that call GetCurrentCaptureSource
            // already see the new source.
            m_currentCaptureSource = currentCaptureSource;
            if (sourceChanged && CurrentCaputreSourceChanged != null)
            {
                CurrentCaputreSourceChanged(this,
                                            new CaptureSourceInformationEventArgs
                                                {
                                                    NewCaptureSource = currentCaptureSource,
                                                    OldCaptureSource = oldCaptureSource
                                                });
            }
        }
    }
}
