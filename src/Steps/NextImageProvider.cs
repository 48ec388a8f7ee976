/*
 * Turns a capture source into a Bgr image, either by querying it directly or through a background
 * poller. The poller queries the most recent source about every 42 ms, stores the frame in m_img
 * and signals m_newFrame. Convert sets m_src, which the poller reads. In synchronised mode it then
 * waits for the signal and takes the latest frame. The poller starts in the constructor but does
 * nothing until the first Convert supplies a source. Both paths publish the image size, reset the
 * invalid-region data and can forward a Lab copy.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Services;
using Sebarf.Services.Interfaces;
using System;
using System.Text;
using System.Threading;
using Sebarf.Diagnostics.Interfaces;
using System.Drawing;

namespace teltetro.Steps
{
	public class NextImageProvider : ProcessStepConverterWithMeasurement<ICaptureSource, Emgu.CV.Image<Bgr, byte>>
	{
		private Emgu.CV.Image<Bgr, byte> m_img;

		/// <summary>
		/// An AutoResetEvent lets one Set release one WaitOne and then resets itself. Several Sets
		/// made before a wait count as a single signal, so frames the poller replaces in between
		/// are skipped.
		/// </summary>
		private readonly AutoResetEvent m_newFrame = new AutoResetEvent(false);

		private ICaptureSource m_src;

		private Thread m_queryThread;

		[ConfigurabelStringValue(Name = "ImageProviderId")]
		public String ImageProviderId { get; set; }


		[ConfigurabelBooleanValue(Name = "ForwardImageToImageProvider")]
		public Boolean ForwardImageToImageProvider { get; set; }

		[ServiceRequest(IsOptional = true)]
		public IImageProviderService ImageProviderService { get; set; }

		[ServiceRequest(IsOptional = true)]
		public ICurrentCaptureSourceInformationProviderService CurrentCaptureSourceInformationProviderService { get; set; }

		[ServiceRequest(IsOptional = true)]
		public Services.IImageValidRegionProvider ImageValidRegionProvider { get; set; }

		[ServiceRequest]
		public ICurrentImageInformationProviderService CurrentImageInformationProviderService { get; set; }


		private bool _DoSynchronize = true;
		[ConfigurabelBooleanValue(Name = "DoSynchronize")]
		public bool DoSynchronize
		{
			get
			{
				return _DoSynchronize;
			}
			set
			{
				// Returning when the value is unchanged stops a second poller thread from
				// starting.
				if (_DoSynchronize == value)
					return;
				_DoSynchronize = value;
				if (_DoSynchronize)
				{
					// The old poller must have ended, or it would keep running beside the new one.
					m_queryThread.Join();
					// _running must be true again before the new thread starts, or its loop would
					// exit at once.
					_running = true;
					createThread();
				}
				else
				{
					_running = false;
					m_newFrame.Set();
				}
			}
		}

		private bool _running = true;
		public NextImageProvider()
		{
			// The polling thread starts in the constructor. It is a background thread, so it does
			// not keep the process alive.
			createThread();
			
			this.ImageProviderId = "NextImageProvider.ImageData";
		}

		private void createThread()
		{
			m_queryThread = new Thread(QueryFrames) { IsBackground = true };
			m_queryThread.Start();
		}

		protected override Image<Bgr, byte> Convert(ICaptureSource toProcess)
		{
			// The source is stored before the mode check, so the poller picks it up for later
			// frames even while direct queries are used.
			m_src = toProcess;

			if (CurrentCaptureSourceInformationProviderService != null)
			{
				CurrentCaptureSourceInformationProviderService.SetCurrentCaptureSource(toProcess);
			}

			if (!DoSynchronize)
			{
				// The direct path returns the queried image itself, with no clone, and does not
				// touch m_img.
				Image<Bgr, byte> newImg = m_src.QueryImage();	
				
				if (ForwardImageToImageProvider && ImageProviderService != null)
				{
					ImageProviderService.SetImage(ImageProviderId, newImg.Clone().Convert<Lab, byte>());
				}

				if (CurrentImageInformationProviderService != null)
				{
					CurrentImageInformationProviderService.SetImageSize(new Size(newImg.Width,newImg.Height));
				}

				if (ImageValidRegionProvider != null)
				{
					ImageValidRegionProvider.ResetInvalidRegionData();
				}
				
				return newImg;
			}

			// On the first call this can wait up to one poll interval while the poller sees m_src
			// for the first time.
			m_newFrame.WaitOne();
			// One frame for all that follows, however often the poller replaces m_img meanwhile.
			// There is none when synchronisation was switched off before the first frame came.
			Image<Bgr, byte> img = m_img;
			if (img == null)
			{
				return null;
			}

			if (ForwardImageToImageProvider && ImageProviderService != null)
			{
				ImageProviderService.SetImage(ImageProviderId, img.Clone().Convert<Lab, byte>());
			}

			if (CurrentImageInformationProviderService != null)
			{
				CurrentImageInformationProviderService.SetImageSize(new Size(img.Width, img.Height));
			}

			if (ImageValidRegionProvider != null)
			{
				ImageValidRegionProvider.ResetInvalidRegionData();
			}

			// A clone is returned so the caller gets a copy that is separate from m_img, which the
			// poller keeps replacing.
			return img.Clone();
		}

		private void QueryFrames()
		{
			while (_running)
			{
				if (m_src != null)
				{
					m_img = m_src.QueryImage();
					m_newFrame.Set();
				}

				// The 42 ms sleep limits polling to about 24 queries per second, plus the time
				// each query takes.
				Thread.Sleep(42);
			}
		}
	}
}
