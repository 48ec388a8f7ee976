/*
 * Draws the recent path of each cluster onto a named image when enabled. For each cluster it
 * follows the chain of previous clusters to collect centre points and can smooth them with natural
 * cubic splines. It draws the path and a circle at the current position, and optionally a number
 * and a bounding rectangle. The cluster list is returned unchanged, and nothing is drawn when the
 * image service or the image is absent.
 */
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using teltetro.Services;
using Sebarf.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Interpolation;

namespace teltetro.Steps
{
  public class VisualizeMovementAtImage : ProcessStepWithMeasurement<IList<Cluster>>
  {
    [ServiceRequest(IsOptional = true)]public IImageLocatorService ImageLocatorService{ get; set;}
    [ConfigurabelStringValue(Name = "ImageProviderId")]public string ImageProviderId{ get; set;}
    [ConfigurabelBooleanValue(Name = "IsEnable")]public bool IsEnable{ get; set;}
    [ConfigurabelBooleanValue(Name = "Draw the number of the movement")]public bool DrawMovementNumber{ get; set;}
    [ConfigurabelBooleanValue(Name = "Draw the hull of the clusters")]public bool DrawHull{ get; set;}
    [ConfigurableLabValue(Name = "color of the hull")]public Lab HullColor{ get; set;}
    [ConfigurableLabValue(Name = "color of the movement vector")]public Lab MovementColor{ get; set;}
    [ConfigurableLabValue(Name = "color of the movement numbers")]public Lab MovementNumberColor{ get; set;}
    [ConfigurabelBooleanValue(Name = "uses cubic splines to connect the points")]public bool UseCubigSplines{ get; set;}

    public VisualizeMovementAtImage()
    {
      ImageProviderId = "BgrToLabConverter.ImageData";
      IsEnable = true;
      HullColor = new Lab(200, 60, 255);
      MovementColor = new Lab(200, 16, 16);
      MovementNumberColor = new Lab(200, 200, 200);
      UseCubigSplines = false;
    }

    protected override IList<Cluster> OnProcess(IList<Cluster> toProcess)
    {
      if (toProcess == null)
        return toProcess; 
      if (IsEnable && ImageLocatorService != null)
      {
        var img = ImageLocatorService.GetImage(ImageProviderId);
        if (img != null)
        {
          // One font serves all labels. The counter numbers only drawn clusters, since clusters
          // with too short a path are skipped before it increments.
          var font = new MCvFont(FONT.CV_FONT_HERSHEY_PLAIN, 1.2, 1.2);
          int counter = 0;
          foreach (Cluster newCluster in toProcess)
          {
            List<Point> points = new List<Point>();
            Cluster cl = newCluster;
            // Points run from the current cluster back to the oldest, so points[0] is the current
            // centre truncated to whole pixels.
            do
            {
              points.Add(new Point((int)cl.AverageXValue, (int)cl.AverageYValue));
              cl = cl.PreviousCluster;
            } while (cl != null);
            // A cluster with no previous cluster gives a single point, and nothing is drawn for
            // it.
            if (points.Count < 2)
              continue;
            if (UseCubigSplines)
            {
              // The point index serves as the spline parameter for both coordinates, so x and y
              // are interpolated separately over the same knots.
              double[] ind = new double[points.Count];
              for (int i = 0; i < ind.Length; i++)
              {
                ind[i] = i;
              }
              CubicSpline x = CubicSpline.InterpolateNatural(ind, points.Select(p => (double)p.X).ToArray());
              CubicSpline y = CubicSpline.InterpolateNatural(ind, points.Select(p => (double)p.Y).ToArray());
              points.Clear();
              // Samples the splines every 0.2 index units, about five points per segment, with the
              // index as the spline parameter, up to the oldest point.
              for (double i = 0; i <= ind.Length - 1; i += 0.2)
              {
                points.Add(new Point((int)(x.Interpolate(i)), (int)(y.Interpolate(i))));
              }
            }
            // Draws an open polyline three pixels thick. The circle then marks the current centre
            // at its unrounded position.
            img.DrawPolyline(points.ToArray(), false, MovementColor, 3);
            img.Draw(new CircleF(new PointF((float)newCluster.AverageXValue, (float)newCluster.AverageYValue), 4f), MovementColor, 4);
            // After spline sampling, points[0] is the sample at index 0. A natural spline passes
            // through that knot, so the number still sits at the current centre.
            if (DrawMovementNumber)
              img.Draw(counter.ToString(),ref font, points[0],MovementNumberColor);
            // Min and Max are opposite corners of the cluster's bounds, so the rectangle spans Max
            // minus Min in each direction.
            if (DrawHull)
              img.Draw(new Rectangle(newCluster.Min, new Size(newCluster.Max.X - newCluster.Min.X, newCluster.Max.Y - newCluster.Min.Y)), HullColor, 2);
            counter++;
          }
        }
      }
      return toProcess;
    }
  }
}
