/*
 * Supplies video frames read from a file on disk, one at a time, and loops back to the start after
 * the last frame. QueryFrame serves frames from a queue. When the queue is empty, it runs a loader
 * on the dispatcher that uses a DirectShow media detector to write the frame at the current index
 * to a temporary JPEG, loads it as an Emgu image, shrinks it ScaleFactor times and queues it.
 * m_index is the frame position shared between calls, and DoInit sets it back to the first frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.CvEnum;
using teltetro.Algorithm;
using teltetro.Services;
using Sebarf.Services.Interfaces;
using teltetro.Steps;

namespace teltetro.CaptureSources
{
    public class WMVVideoBasedCaptureSource : CaptureSourceBase, ICapture, IDisposableCaptureSource, ICaptureSource, ICaptureSourceWithRatingFile
    {
        /// <summary>
        /// Number of frames loaded per refill of the queue; with 1, every empty queue triggers one
        /// file read.
        /// </summary>
        private const int PreloadFactor = 1;
        
        private readonly Queue<Image<Bgr, Byte>> m_storedImages = new Queue<Image<Bgr, Byte>>();
        /// <summary>
        /// Index of the next frame to load; it wraps modulo the frame count so that reading loops.
        /// </summary>
        private int m_index;

        [ConfigurabelStringValue(Name = "Path of the video")]
        public string VideoPath { get; set; }

        [ConfigurableNumericValue(Name = "Scale Factor",
            RangeFrom = 0,
            RangeTo = 3)]
	    public int ScaleFactor { get; set; }

        [ConfigurableNumericValue]
        public int VideoFramerate { get; set; }

        [ServiceRequest]
        public IDispatcherLocatorService DispatcherLocatorService { get; set; }

        [ConfigurabelStringValue(Name = "RatingFileName")]
        public string RatingFileName { get; set; }

        [ConfigurabelStringValue(Name = "Name of the datasource")]
        public string Name { get; set; }

        public WMVVideoBasedCaptureSource()
        {
            // Each PyrDown halves both sides, so the default 320x240 with factor 2 becomes 80x60.
            ScaleFactor = 2;
            VideoHeight = 240;
            VideoWidth = 320;
            VideoFramerate = 30;
        }

        #region ICapture Members

        public Image<Bgr, Byte> QueryFrame()
        {
            Image<Bgr, Byte> image = null;
            if (m_storedImages.Count > 0)
            {
                return m_storedImages.Dequeue();
            }

            // The frame is dequeued after Invoke returns, so this relies on the delegate having
            // run by then.
            DispatcherLocatorService.GetDispatcher().Invoke(new System.Threading.ThreadStart(
                () =>
                    {
                        int framerate = VideoFramerate;
                        DexterLib.MediaDetClass md = new DexterLib.MediaDetClass
                                                         {
                                                             Filename =
                                                                 Path.Combine(Directory.GetCurrentDirectory(), VideoPath),
                                                             CurrentStream = 0
                                                         };
                        // Frame count from the stream length in seconds, e.g. 10 s at 30 fps gives
                        // 300 and 0.5 s gives 15; the cast truncates the product.
                        int maxIndex = (int) (md.StreamLength*framerate);

                        for (int i = 0; i < PreloadFactor; i++)
                        {
                            // Recreates the detector until stream 0 is the selected stream,
                            // because the frame is written from the current stream.
                            while (md.CurrentStream != 0)
                            {
                                md = new DexterLib.MediaDetClass
                                         {
                                             Filename = Path.Combine(Directory.GetCurrentDirectory(), VideoPath),
                                             CurrentStream = 0
                                         };
                            }
                            // A unique file name per frame keeps files from clashing; the file is
                            // deleted once it has been loaded.
                            string path = Directory.GetCurrentDirectory() + "\\" + Guid.NewGuid() + ".jpg";
                            // Frame time in seconds is the index divided by the framerate, e.g.
                            // index 45 at 30 fps is 1.5 s; the bitmap is written at VideoWidth x
                            // VideoHeight.
                            md.WriteBitmapBits(((double) m_index)/framerate, VideoWidth, VideoHeight, path);

                            image = new Image<Bgr, Byte>(path);
                            File.Delete(path);

                            m_index++;
                            // Wraps to 0 after the last frame, e.g. with 300 frames index 299 is
                            // followed by 0; a stream shorter than one frame gives maxIndex 0, and
                            // the modulo then throws DivideByZeroException.
                            m_index %= (maxIndex);
                            for (int j = 0; j < ScaleFactor; j++)
                            {
                                image = image.PyrDown();
                            }

                            m_storedImages.Enqueue(image);
                        }
                    }));

            return m_storedImages.Dequeue();
        }

        public Image<Bgr, Byte> QuerySmallFrame()
        {
            // One further halving, e.g. 80x60 becomes 40x30 with the defaults.
            return QueryFrame().PyrDown();
        }
        #endregion

        #region ICaptureSource Members

        /// <summary>
        /// return an image with the specified size
        /// </summary>
        /// <returns></returns>
        public Image<Bgr, byte> QueryImage()
        {
            return QueryFrame();
        }
        #endregion

        #region IDoInitCleanUp Members

        public void DoInit()
        {
            // Reading restarts at the first frame, but frames already in the queue are still
            // returned first.
            m_index = 0;
        }

        public void DoCleanUp()
        {

        }
        #endregion

        #region IDisposableCaptureSource Members

        public bool IsAvailable
        {
            get
            {
                // Checked against the current directory as a relative path, as frames are loaded
                // from the current directory joined with VideoPath; an absolute path stays as it is.
                return File.Exists(VideoPath);
            }
        }

        #endregion
    }
}
