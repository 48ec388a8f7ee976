/*
 * Holds the size of the current image: a producer stores it with SetImageSize, readers fetch it
 * with GetImageSize, and a reset returns it to an empty size.
 */
using System.Drawing;
using Sebarf.Services.Interfaces;

namespace teltetro.Services
{
    public class CurrentImageInformationService : Service, ICurrentImageInformationProviderService, ICurrentImageInformationLocatorService
    {
        private Size m_currentSize;

        [ServiceRequest]
        public IResetHandlerService ResetHandlerService { set { value.Reset += OnReset; } }

        private void OnReset(object sender, System.EventArgs e)
        {
            m_currentSize = default(Size);
        }

        public Size GetImageSize()
        {
            return m_currentSize;
        }

        public void SetImageSize(Size imageSize)
        {
            m_currentSize = imageSize;
        }
    }
}
