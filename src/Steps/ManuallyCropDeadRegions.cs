/*
 * A pipeline step that paints configured polygons over each Lab image to blank out dead regions.
 * The polygons come as one text string, which is parsed into point arrays whenever PolygonLists is
 * set. One string is kept per capture source in DeadRegionsByCaptureSource. A switch of capture
 * source saves the current string under the old source and loads the string for the new one. On
 * the first frame after each polygon change, the step also publishes how many pixels lie outside
 * the polygons.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Services;
using Sebarf.Services.Interfaces;

namespace teltetro.Steps
{
    public class ManuallyCropDeadRegions : ProcessStepWithMeasurement<Image<Lab, byte>>, INotifyPropertyChanged
    {
        public class StringToPointConvertor
        {
            /// <summary>
            /// Uses "," between x and y and ";" between points, whatever ValueSeperator and
            /// PointSeperator hold.
            /// </summary>
            public Point[] ConvertFromString(string s)
            {
                return ConvertFromString(s, ",", ";");
            }

            /// <summary>
            /// Example: "10.7,20;30,40" gives (10,20) and (30,40), since values are cut to int. A
            /// point without exactly two values, or a value that double.Parse rejects, throws
            /// FormatException. Null or empty input gives an empty array.
            /// </summary>
            public Point[] ConvertFromString(string s, string valueSeperator, string pointSeperator)
            {
                if (string.IsNullOrEmpty(s))
                {
                    return new Point[0];
                }
                s = s.Trim();
                var output = new List<Point>();
                // Empty pieces are dropped, so a trailing ";" adds no point.
                string[] pointStrings = s.Split(new string[] {pointSeperator}, StringSplitOptions.RemoveEmptyEntries);

                foreach (var pointString in pointStrings)
                {
                    string[] parts = pointString.Split(new string[] {valueSeperator},
                                                       StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2)
                    {
                        throw new FormatException();
                    }
                    // Parsed with the invariant culture, so the decimal separator is always ".".
                    double valueX = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
                    double valueY = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                    output.Add(new Point((int) valueX, (int) valueY));
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Set to false whenever the polygons change, so the next frame recounts the uncovered
        /// pixels.
        /// </summary>
        private bool m_SizeCalculated;
        /// <summary>
        /// Parsed polygons from PolygonLists, drawn onto every processed image.
        /// </summary>
        private readonly List<Point[]> m_listOfPoints;
        private ICurrentCaptureSourceInformationLocatorService m_currentCaptureSourceInformationLocatorService;
        private string m_polygonLists;

        [ConfigurabelStringValue(Name = "list of polygons that has to crop")]
        public string PolygonLists
        {
            get { return m_polygonLists; }
            // Setting reparses at once and marks the count stale, even when the string is
            // unchanged.
            set
            {
                m_polygonLists = value;
                EvaluatePointsLists(value);
                if (this.PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("PolygonLists"));
                }
            }
        }

        [ConfigurableLabValue(Name = "sets the colour of the filtered region")]
        public Lab FilteredRegionColour { get; set; }

        [ConfigurabelBooleanValue(Name = "is step enable")]
        public bool IsEnable { get; set; }

        [ConfigurableValue]
        public ObservableCollection<RegionFilterDataByCaptureSource> DeadRegionsByCaptureSource { get; set; }

        [ServiceRequest]
        public ICurrentCaptureSourceInformationLocatorService CurrentCaptureSourceInformationLocatorService
        {
            get { return m_currentCaptureSourceInformationLocatorService; }
            set
            {
                m_currentCaptureSourceInformationLocatorService = value;
                if (value != null)
                {
                    m_currentCaptureSourceInformationLocatorService.CurrentCaputreSourceChanged +=
                        OnCaptureSourceChanged;
                }
            }
        }

        public string ListSeperator { get; set; }
        public string ValueSeperator { get; set; }
        public string PointSeperator { get; set; }

        private void OnCaptureSourceChanged(object sender, CaptureSourceInformationEventArgs e)
        {
            // Saving must come first: loading overwrites PolygonLists, so in the other order the
            // new source's string would be stored under the old source.
            SavePoints(e.OldCaptureSource);
            LoadPoints(e.NewCaptureSource);
        }

        public ManuallyCropDeadRegions()
            : base()
        {
            // A single backslash separates polygons, so the text 0,0;10,0;10,10\20,20;30,20;30,30
            // gives two triangles.
            ListSeperator = "\\";
            ValueSeperator = ",";
            PointSeperator = ";";
            m_listOfPoints = new List<Point[]>();
            // L, a and b are all 20.
            FilteredRegionColour = new Lab(20, 20, 20);
            IsEnable = true;
            DeadRegionsByCaptureSource = new ObservableCollection<RegionFilterDataByCaptureSource>();
        }

        /// <summary>
        /// Takes the first entry whose CaptureSourceName equals the source's Name. With no match,
        /// PolygonLists becomes empty and nothing is painted. A null source leaves the polygons as
        /// they are.
        /// </summary>
        private void LoadPoints(ICaptureSource captureSource)
        {
            if (captureSource != null)
            {
                var matchingPolygonsForCaptureSource = DeadRegionsByCaptureSource.Where(x =>
                                                                                       x.CaptureSourceName ==
                                                                                       captureSource.Name).ToArray();
                PolygonLists = matchingPolygonsForCaptureSource.Length > 0
                                   ? matchingPolygonsForCaptureSource[0].PointsLists
                                   : string.Empty;
            }
        }

        /// <summary>
        /// Updates the first entry matching the source's Name, or adds one when none matches. A
        /// null source saves nothing.
        /// </summary>
        private void SavePoints(ICaptureSource captureSource)
        {
            if (captureSource != null)
            {
                var matchingPolygonsForCaptureSource = DeadRegionsByCaptureSource.Where(x =>
                                                                                       x.CaptureSourceName ==
                                                                                       captureSource.Name).ToArray();
                if (matchingPolygonsForCaptureSource.Length > 0)
                {
                    matchingPolygonsForCaptureSource[0].PointsLists = PolygonLists;
                }
                else
                {
                    DeadRegionsByCaptureSource.Add(new RegionFilterDataByCaptureSource()
                                                       {
                                                           CaptureSourceName = captureSource.Name,
                                                           PointsLists = PolygonLists
                                                       });
                }
            }
        }

        private void EvaluatePointsLists(string value)
        {
            // Cleared first, so an empty or null string leaves no polygons.
            m_listOfPoints.Clear();
            if (!string.IsNullOrEmpty(value))
            {
                var stringToPointConvertor = new StringToPointConvertor();
                var polygonArray = value.Split(new[] {ListSeperator}, StringSplitOptions.RemoveEmptyEntries);
                foreach (string onePolygon in polygonArray)
                {
                    try
                    {
                        Point[] pointsArray = stringToPointConvertor.ConvertFromString(onePolygon);
                        // A polygon string that yields no points is skipped.
                        if (pointsArray.Length > 0)
                        {
                            m_listOfPoints.Add(pointsArray);
                        }
                    }
                    catch (FormatException)
                    {
                        // One bad polygon drops all of them, including those parsed before it, so
                        // the image is left unpainted rather than partly painted.
                        m_listOfPoints.Clear();
                        // The usable area is counted again below.
                        break;
                    }
                }
            }
            m_SizeCalculated = false;
        }

        private void DrawPolygonOnImage(Image<Lab, byte> img, List<Point[]> ListOfPolygons)
        {
            foreach (Point[] pointsArray in ListOfPolygons)
            {
                // FillConvexPoly fills the points as one convex shape, and the colour is written
                // straight into img.
                img.FillConvexPoly(pointsArray, FilteredRegionColour);
            }
        }

        protected override Image<Lab, byte> OnProcess(Image<Lab, byte> toProcess)
        {
            // Disabled or null input passes through untouched, and the count stays stale.
            if (toProcess == null || !IsEnable)
            {
                return toProcess;
            }
            if (!m_SizeCalculated)
            {
                //create effective image size
                var tmpImg = new Image<Lab, byte>(toProcess.Size);
                DrawPolygonOnImage(tmpImg, m_listOfPoints);
                byte[,,] tmpImgData = tmpImg.Data;
                int realPixelCount = 0;
                for (int counterX = 0; counterX < tmpImg.Width; counterX++)
                {
                    for (int counterY = 0; counterY < tmpImg.Height; counterY++)
                    {
                        if (tmpImgData[counterY, counterX, 0] != 0)
                        {
                            ++realPixelCount;
                        }
                    }
                }
                m_SizeCalculated = true;

                // The published value is total pixels minus covered pixels: a 100 by 50 frame with
                // 1200 covered gives 5000 - 1200 = 3800. It is computed once per polygon list,
                // from the size of the first frame that arrives after the change.
                StatisticValuesProviderService.SetStatisticValue("ImageSizeRealRegions",
                                                                 tmpImg.Width*tmpImg.Height - realPixelCount);
            }
            // Paints directly onto the incoming image and returns the same instance.
            DrawPolygonOnImage(toProcess, m_listOfPoints);
            return toProcess;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// One stored polygon string per capture source name, matched by name on load and save.
    /// </summary>
    public class RegionFilterDataByCaptureSource
    {
        [ConfigurableValue]
        public string PointsLists { get; set; }

        [ConfigurableValue]
        public string CaptureSourceName { get; set; }
    }
}
