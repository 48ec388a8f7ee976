/*
 * Keeps a grid of flags, one per pixel of the current image, indexed [row, column]. Each reset
 * builds a fresh all-false grid sized from the current image, and other code reads or replaces it
 * through InvalidRegionByRowAndColumn.
 */
using System;
using System.Drawing;
using teltetro.Steps;
using Sebarf.Services.Interfaces;

namespace teltetro.Services
{
    public class ImageValidRegionProvider : Service, IImageValidRegionProvider
    {
        [ServiceRequest]
        public IResetHandlerService ResetHandlerService
        {
            set { value.Reset += OnReset; }
        }

        private ICurrentImageInformationLocatorService m_CurrentImageInformationLocatorService;

        [ServiceRequest]
        public ICurrentImageInformationLocatorService CurrentImageInformationLocatorService
        {
            get { return m_CurrentImageInformationLocatorService; }
            set { m_CurrentImageInformationLocatorService = value; }
        }

        private void OnReset(object sender, EventArgs e)
        {
            ResetInvalidRegionData();
        }

        /// <summary>
        /// Null until the first reset.
        /// </summary>
        private bool[,] m_invalidRegionByRowAndColumn;

        public bool[,] InvalidRegionByRowAndColumn
        {
            get { return m_invalidRegionByRowAndColumn; }
            set { m_invalidRegionByRowAndColumn = value; }
        }

        public void ResetInvalidRegionData()
        {
            Size imageSize = CurrentImageInformationLocatorService.GetImageSize();
            // Rows come first: a 640 by 480 image gives a bool[480, 640], with every cell false.
            InvalidRegionByRowAndColumn = new bool[imageSize.Height,imageSize.Width];
        }
    }
}
