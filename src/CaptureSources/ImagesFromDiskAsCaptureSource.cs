/*
 * Serves JPEG files from a folder as a stream of frames. DoInit lists the files in ordinal path
 * order and starts a worker thread. The worker keeps a queue topped up to PreloadFactor decoded
 * images and cycles through the list without end. QueryFrame takes the oldest queued image and
 * halves it ScaleFactor times. DoCleanUp stops the worker and waits for it, and the worker then
 * empties the queue. DoInit must run before any query, because the path list and the worker only
 * exist after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Services;
using System.Threading;
using teltetro.Steps;

namespace teltetro.CaptureSources
{
    public class ImagesFromDiskAsCaptureSource : CaptureSourceBase, ICapture, IDisposableCaptureSource, ICaptureSourceWithRatingFile
    {
        [ConfigurabelStringValue(Name="Path of the images")]
        public string DictionaryImagesPath
        {
            get;
            set;
        }

        [ConfigurableNumericValue(Name="Scale Factor", RangeFrom = 0, RangeTo = 3)]
        public int ScaleFactor
        {
            get;
            set;
        }

        /// <summary>
        /// Target length of the preload queue. The worker only loads another file while fewer than
        /// this many images are waiting.
        /// </summary>
        private const int PreloadFactor = 20;

        private string[] m_imagesPath;
        readonly ReaderWriterLock m_lock = new ReaderWriterLock();
        readonly Queue<Image<Bgr, Byte>> m_storedImages = new Queue<Image<Bgr, byte>>();
        /// <summary>
        /// Counts every file loaded so far. The modulo in Worker turns it into a position in
        /// m_imagesPath, so the folder replays from the start.
        /// </summary>
        private int m_index = 0;

        public ImagesFromDiskAsCaptureSource()
        {
            ScaleFactor = 2;
        }

        #region ICapture Members

        /// <summary>
        /// Runs on the worker thread until DoCleanUp clears m_isWorking. While the queue is full it
        /// polls every 50 ms.
        /// </summary>
        void Worker()
        {
            while (m_isWorking)
            {
                if (m_storedImages.Count < PreloadFactor)
                {
                    m_lock.AcquireWriterLock(Timeout.Infinite);
                    // Wrap example: with 3 files, m_index values 0, 1, 2, 3 load files 0, 1, 2, 0.
                    m_storedImages.Enqueue(new Image<Bgr, byte>(m_imagesPath[(m_index++) % m_imagesPath.Length]));
                    m_lock.ReleaseWriterLock();
                }
                else
                {
                    Thread.Sleep(50);
                }
            }
            m_storedImages.Clear();
        }
        /// <summary>
        /// Blocks by polling every 50 ms until the worker has queued an image. Each PyrDown halves
        /// both sides, so with ScaleFactor 2 a 640x480 file comes back as 160x120.
        /// </summary>
        public Image<Bgr, byte> QueryFrame()
        {
            while (m_storedImages.Count < 1)
            {
                Thread.Sleep(50);
            }
            m_lock.AcquireWriterLock(Timeout.Infinite);
            var image = m_storedImages.Dequeue();
            m_lock.ReleaseWriterLock();
            for (int i = 0; i < ScaleFactor; i++)
            {
                image = image.PyrDown();
            }
            return image;
        }

        /// <summary>
        /// Adds one more halving to QueryFrame's result, so with ScaleFactor 2 a 640x480 file
        /// becomes 80x60.
        /// </summary>
        public Image<Bgr, byte> QuerySmallFrame()
        {
            return QueryFrame().PyrDown();
        }

        #endregion

        #region IDisposableCaptureSource Members


        public void DoInit()
        {
            // Ordinal sorting fixes the playback order regardless of culture; for example
            // "img10.jpg" comes before "img2.jpg".
            m_imagesPath = Directory.GetFiles(DictionaryImagesPath, "*.jpg").OrderBy(p => p, StringComparer.Ordinal).ToArray();
            m_isWorking = true;
            m_workerThread = new Thread(Worker);
            m_workerThread.Start();
        }

        public void DoCleanUp()
        {
            m_isWorking = false;
            // Join waits until the worker leaves its loop and clears the queue, which takes at
            // most one pending image load or one 50 ms sleep.
            m_workerThread.Join();
        }

        #endregion

        #region ICaptureSource Members


        public Image<Bgr, byte> QueryImage()
        {
            return QueryFrame();
        }


        public bool IsAvailable
        {
            get
            {
                // Checks the same folder and "*.jpg" pattern that DoInit reads.
                return Directory.Exists(this.DictionaryImagesPath) && Directory.GetFiles(this.DictionaryImagesPath, "*.jpg").Length > 0;
            }
        }

        #endregion

        [ConfigurabelStringValue(Name = "RatingFileName")]
        public string RatingFileName { get; set; }

        [ConfigurabelStringValue(Name = "Name of the datasource")]
        public string Name { get; set; }

        /// <summary>
        /// Set by DoInit and cleared by DoCleanUp; the worker tests it on every pass of its loop.
        /// </summary>
        private bool m_isWorking = false;
        private Thread m_workerThread;
    }
}
