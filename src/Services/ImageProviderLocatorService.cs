/*
 * Keeps named Lab images for display. SetImage adds or replaces an image under a string id through
 * the dispatcher, GetImage looks one up, and a reset empties everything. A dictionary gives lookup
 * by id, while the observable collection Images holds the same entries in insertion order for
 * anything bound to it. Both are changed together, so each id has one entry in each.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Emgu.CV;
using Emgu.CV.Structure;
using Sebarf.Services.Interfaces;

namespace teltetro.Services
{
    public class ImageProviderLocatorService : Service, IImageLocatorService, IImageProviderService
    {
        #region Image Provider

        private IDispatcherLocatorService m_dispatcherLocatorService;

        [ServiceRequest]
        public IDispatcherLocatorService DispatcherLocatorService
        {
            get { return m_dispatcherLocatorService; }
            set { m_dispatcherLocatorService = value; }
        }

        [ServiceRequest]
        public IResetHandlerService ResetHandlerService
        {
            get { return null; }
            // Only subscribes OnReset to the reset event; the getter gives nothing back.
            set { value.Reset += OnReset; }
        }

        private readonly Dictionary<string, ImageEntry> m_entryById = new Dictionary<string, ImageEntry>();
       

        public ImageProviderLocatorService()
            : base()
        {
            Images = new ObservableCollection<ImageEntry>();
        }

        private void OnReset(object sender, System.EventArgs e)
        {
            Images.Clear();
            m_entryById.Clear();
        }

        #endregion Image Provider

        #region Image Locator

        /// <summary>
        /// An unknown id gives null rather than an exception.
        /// </summary>
        public Image<Lab, byte> GetImage(string id)
        {
            if (!m_entryById.ContainsKey(id))
            {
                return null;
            }
            return m_entryById[id].ImageData;
        }

        private ObservableCollection<ImageEntry> m_Images;

        public ObservableCollection<ImageEntry> Images
        {
            get { return m_Images; }
            set { m_Images = value; }
        }

        #endregion Image Locator

        public void SetImage(string id, Image<Lab, byte> image)
        {
            // The add or replace runs through the dispatcher, so the dictionary and the observable
            // collection are changed on the dispatcher's thread rather than the caller's.
            this.DispatcherLocatorService.GetDispatcher().Invoke(new ThreadStart(
                () =>
                    {
                        if (m_entryById.ContainsKey(id))
                        {
                            // An existing id keeps its entry and the collection position; the data
                            // is swapped and whatever shows it is told.
                            m_entryById[id].ImageData = image;
                            m_entryById[id].Refresh();
                        }
                        else
                        {
                            // A new id is appended to the end of Images, keeping the collection in
                            // first-set order.
                            var entry = new ImageEntry { Id = id, ImageData = image };
                            m_entryById.Add(id, entry);
                            Images.Add(entry);
                        }
                    }));
        }

        public void UpdateImage(string id)
        {
            // Tells whatever shows the image that it changed. An unknown id throws
            // KeyNotFoundException.
            m_entryById[id].Refresh();
        }
    }
}
