/*
 * Produces synthetic video frames as a capture source: each QueryImage call moves every element in
 * MovingElements one step and then draws all of them onto a new ImageWidth × ImageHeight image.
 * DoInit fills the collection from Generator when UseGenerator is set, and DoCleanUp empties it;
 * otherwise the elements come from configuration. CircleGenerator builds RandomizedCircle
 * instances with random position, radius and colour. The Circle subclasses differ only in how
 * CalculateForNextFrame moves them: random jumps, bouncing or wrapping at the frame edges, or
 * alternating straight and jittery motion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Steps;
using teltetro.Services;

namespace teltetro.CaptureSources
{
    /// <summary>
    /// Owns the element collection and the frame size; DoInit must run before frames are queried
    /// when elements come from the generator, and DoCleanUp undoes it.
    /// </summary>
    public class OnTheFlyGeneratedImagesAsCaptureSource : IDisposableCaptureSource, ICaptureSourceWithRatingFile
    {
        /// <summary>
        /// Frame size is used both for the new image and as the bounds handed to each element's
        /// movement step.
        /// </summary>
        [ConfigurableValue] public int ImageHeight { get; set; }

        [ConfigurableValue] public int ImageWidth { get; set; }

        public IMovingElementGenerator Generator { get; set; }

        [ConfigurableNumericValue(Name = "min velocity", RangeFrom = 0, RangeTo = 10)]
        public int MinVelocity { get; set; }

        [ConfigurableNumericValue(Name = "max velocity", RangeFrom = 1, RangeTo = 50)]
        public int MaxVelocity { get; set; }

        [ConfigurableValue]
        public ObservableCollection<IDrawableElement> MovingElements { get; set; }

        [ConfigurableValue]
        public bool UseGenerator { get; set; }

        public OnTheFlyGeneratedImagesAsCaptureSource()
        {
            MinVelocity = 0;
            MaxVelocity = 10;
            ImageWidth = 320;
            ImageHeight = 240;
            MovingElements = new ObservableCollection<IDrawableElement>();
            Generator = new CircleGenerator();
            UseGenerator = true;
        }

        /// <summary>
        /// Draws elements in collection order, so later elements paint over earlier ones where they
        /// overlap.
        /// </summary>
        private Image<Bgr, byte> CreatePicture()
        {
            Image<Bgr, byte> picture = new Image<Bgr, byte>(ImageWidth, ImageHeight);
            foreach (IDrawableElement element in MovingElements)
            {
                element.DrawImageForCurrentFrame(picture);
            }

            return picture;
        }

        /// <summary>
        /// Passes the frame size and velocity range to every element; among the circles here, only
        /// RandomizedCircle uses the velocity range and only DeterministicCircle and
        /// RandomizedCircle use the frame size.
        /// </summary>
        private void MutateCircles()
        {
            foreach (IDrawableElement circle in MovingElements)
            {
                circle.CalculateForNextFrame(ImageWidth, ImageHeight, MinVelocity,
                    MaxVelocity);
            }
        }

        [ConfigurableValue]
        public string Name { get; set; }

        /// <summary>
        /// Frames are computed rather than read from a device, so the source reports itself
        /// available unconditionally.
        /// </summary>
        public bool IsAvailable
        {
            get { return true; }
        }

        /// <summary>
        /// Movement happens before drawing, so even the first returned frame shows elements one
        /// step away from where they were placed.
        /// </summary>
        public Image<Bgr, byte> QueryImage()
        {
            MutateCircles();
            return CreatePicture();
        }

        /// <summary>
        /// Generated circles are appended, so calling DoInit twice without DoCleanUp in between
        /// doubles the set; with UseGenerator off the configured elements are left as they are.
        /// </summary>
        public void DoInit()
        {
            if (UseGenerator)
            {
                var circles = Generator.Generate(ImageWidth, ImageHeight);
                foreach (var circle in circles)
                {
                    MovingElements.Add(circle);
                }
            }
        }

        /// <summary>
        /// Clear empties the whole collection, so any elements that were in MovingElements before
        /// DoInit are removed along with the generated ones.
        /// </summary>
        public void DoCleanUp()
        {
            if (UseGenerator)
            {
                MovingElements.Clear();
            }
        }

        [ConfigurabelStringValue(Name = "RatingFileName")]
        public string RatingFileName { get; set; }
    }

    public class CircleGenerator : IMovingElementGenerator
    {
        [ConfigurableValue] public int MaxCircles { get; set; }

        [ConfigurableValue] public int MinCircles { get; set; }

        [ConfigurableValue] public int MaxCirclesSize { get; set; }

        [ConfigurableValue] public int MinCirclesSize { get; set; }

        [ConfigurableValue] public bool RandomizeColour { get; set; }

        public CircleGenerator()
        {
            MaxCircles = 50;
            MinCircles = 3;
            RandomizeColour = true;
            MinCirclesSize = 3;
            MaxCirclesSize = 20;
        }

        /// <summary>
        /// Picks a count from MinCircles up to MaxCircles - 1 (Random.Next excludes the upper
        /// bound; with the defaults, 3 to 49), then places each circle anywhere inside the frame;
        /// Next throws if a minimum exceeds its maximum.
        /// </summary>
        public IList<IDrawableElement> Generate(int imageWidth, int imageHeight)
        {
            var circles = new List<IDrawableElement>();
            Random randomizer = new Random();
            var numberOfCircles = randomizer.Next(MinCircles, MaxCircles);
            Random rnd = new Random();
            for (int i = 0; i < numberOfCircles; i++)
            {
                // White is used unless RandomizeColour is set.
                Bgr colour = new Bgr(255, 255, 255);
                if (RandomizeColour)
                {
                    colour = new Bgr(rnd.Next(0, 255), rnd.Next(0, 255), rnd.Next(0, 255));
                }


                var circle = new RandomizedCircle
                {
                    Point = new System.Drawing.Point(rnd.Next(0, imageWidth), rnd.Next(0, imageHeight)),
                    Radius = rnd.Next(MinCirclesSize, MaxCirclesSize),
                    Colour = colour
                };
                circles.Add(circle);
            }

            return circles;
        }
    }

    /// <summary>
    /// Shares the drawing code; subclasses supply only the per-frame update of Point and Colour.
    /// </summary>
    public abstract class Circle : IDrawableElement
    {
        /// <summary>
        /// One generator for all circles, since Random instances made within one clock tick share
        /// their time-based seed and so their values.
        /// </summary>
        protected static readonly Random m_random = new Random();

        [ConfigurableValue] public System.Drawing.Point Point { get; set; }

        [ConfigurableValue] public int Radius { get; set; }

        [ConfigurableValue] public Bgr Colour { get; set; }

        public void DrawImageForCurrentFrame(Image<Bgr, byte> image)
        {
            // A thickness of 5 draws an outline of the ellipse rather than a filled shape.
            image.Draw(new Ellipse(new System.Drawing.PointF(Point.X, Point.Y), new System.Drawing.SizeF(Radius, Radius), 0),
                Colour, 5);
        }

        public abstract void CalculateForNextFrame(int imageWidth, int imageHeight, int minVelocity, int maxVelocity);
    }

    /// <summary>
    /// Moves by a fixed offset each frame and either bounces or wraps at the frame edges, depending
    /// on Behavior.
    /// </summary>
    public class DeterministicCircle : Circle
    {
        [ConfigurableValue] public int XOffset { get; set; }

        [ConfigurableValue] public int YOffset { get; set; }

        [ConfigurableValue] public BounderyBehavior Behavior { get; set; }

        [ConfigurableValue] public int BlueColor { get; set; }

        [ConfigurableValue] public int RedColor { get; set; }

        [ConfigurableValue] public int GreenColor { get; set; }

        public DeterministicCircle()
        {
            BlueColor = 255;
            RedColor = 255;
            GreenColor = 255;
        }

        public override void CalculateForNextFrame(int imageWidth, int imageHeight, int minVelocity, int maxVelocity)
        {
            // Colour is rebuilt from the three channel properties every frame, so changing them
            // takes effect on the next step; Bgr takes blue, green, red in that order.
            Colour = new Bgr(BlueColor, GreenColor, RedColor);
            switch (Behavior)
            {
                case BounderyBehavior.InverseOffset:
                    Point = System.Drawing.Point.Add(Point, new System.Drawing.Size(XOffset, YOffset));
                    // The circle is allowed to leave the frame completely before turning: with
                    // width 320 and radius 10, X = 331 exceeds 330, XOffset is negated and the
                    // next steps move it back.
                    if (Point.X + Radius < 0 || Point.X - Radius > imageWidth)
                    {
                        XOffset *= -1;
                    }

                    if (Point.Y + Radius < 0 || Point.Y - Radius > imageHeight)
                    {
                        YOffset *= -1;
                    }

                    break;
                // For example, with width 320, X = 5 and XOffset = -10 give (-5 % 320 + 320) % 320
                // = 315, so the circle reappears at the right edge.
                case BounderyBehavior.ModuloValues:
                    // C# remainder keeps the sign of the dividend, so the size is added once more
                    // to wrap a negative offset too; a zero width or height throws.
                    Point = new System.Drawing.Point(((Point.X + XOffset) % imageWidth + imageWidth) % imageWidth,
                                                     ((Point.Y + YOffset) % imageHeight + imageHeight) % imageHeight);
                    break;
            }
        }

        public enum BounderyBehavior
        {
            ModuloValues,
            InverseOffset
        }
    }

    /// <summary>
    /// Alternates between moving Speed pixels right per frame and jumping randomly, switching every
    /// NumberOfFramesAfterBehaviourChanging frames.
    /// </summary>
    public class NervousToLinearCircle : Circle
    {
        public System.Drawing.Point OriginalPoint;
        private int m_frameNr;
        private bool m_isMovingLinear;

        [ConfigurableValue] public int XOffset { get; set; }

        [ConfigurableValue] public int YOffset { get; set; }

        [ConfigurableValue] public int BlueColor { get; set; }

        [ConfigurableValue] public int RedColor { get; set; }

        [ConfigurableValue] public int GreenColor { get; set; }

        [ConfigurableValue] public int Speed { get; set; }

        [ConfigurableValue] public int Distance { get; set; }

        [ConfigurableValue] public int NumberOfFramesAfterBehaviourChanging { get; set; }

        public NervousToLinearCircle()
        {
            BlueColor = 255;
            RedColor = 255;
            GreenColor = 255;
            Distance = 10;
            Speed = 1;
            NumberOfFramesAfterBehaviourChanging = 25;
            m_isMovingLinear = true;
        }

        public override void CalculateForNextFrame(int imageWidth, int imageHeight, int minVelocity, int maxVelocity)
        {
            // The start point is captured on the first update; a circle placed at (0, 0) matches
            // the default, so the capture repeats on each frame until it moves.
            if (OriginalPoint == default(System.Drawing.Point))
            {
                OriginalPoint = Point;
            }

            m_frameNr++;
            // Starting linear with the default of 25, frames 1 to 24 move straight, frame 25
            // switches to random jumps and frame 50 switches back; a value of zero throws on the
            // modulo.
            if (m_frameNr % NumberOfFramesAfterBehaviourChanging == 0)
            {
                m_isMovingLinear = (!m_isMovingLinear);
            }

            Colour = new Bgr(BlueColor, GreenColor, RedColor);

            if (m_isMovingLinear)
            {
                XDirection = 1;
                YDirection = 0;
            }
            else
            {
                // Each axis gets a step from -Distance to Distance - 1, then scaled by Speed; with
                // Distance 10 and Speed 1 the step is -10 to 9 pixels.
                XDirection = m_random.Next(-Distance, Distance);
                YDirection = m_random.Next(-Distance, Distance);
            }

            Point = System.Drawing.Point.Add(Point, new System.Drawing.Size(Speed * XDirection, Speed * YDirection));
        }

        int XDirection { get; set; }

        int YDirection { get; set; }

        public enum BounderyBehavior
        {
            ModuloValues,
            InverseOffset
        }
    }

    //Only hor.
    public class DeterministicNervousCircleHorizontal : Circle
    {
        /// <summary>
        /// Recorded on the first update and used as the anchor for the horizontal turn point.
        /// </summary>
        public System.Drawing.Point OriginalPoint;

        [ConfigurableValue] public int XOffset { get; set; }

        [ConfigurableValue] public int YOffset { get; set; }

        [ConfigurableValue] public int BlueColor { get; set; }

        [ConfigurableValue] public int RedColor { get; set; }

        [ConfigurableValue] public int GreenColor { get; set; }

        [ConfigurableValue] public int Speed { get; set; }

        [ConfigurableValue] public int Distance { get; set; }

        /// <summary>
        /// Starts at zero, so the first update leaves the circle in place and only sets the
        /// direction.
        /// </summary>
        int Direction { get; set; }

        public DeterministicNervousCircleHorizontal()
        {
            BlueColor = 255;
            RedColor = 255;
            GreenColor = 255;
        }

        public override void CalculateForNextFrame(int imageWidth, int imageHeight, int minVelocity, int maxVelocity)
        {
            if (OriginalPoint == default(System.Drawing.Point))
            {
                OriginalPoint = Point;
            }

            Colour = new Bgr(BlueColor, GreenColor, RedColor);

            Point = System.Drawing.Point.Add(Point, new System.Drawing.Size(Speed * Direction, 0));

            // Moves right until more than Distance past the start, then alternates: with origin
            // 100, Speed 2 and Distance 10 the circle reaches 110, then 112, and afterwards
            // toggles between 110 and 112.
            if (Point.X - OriginalPoint.X > Distance)
            {
                Direction = -1;
            }
            else
            {
                Direction = 1;
            }
        }

        public enum BounderyBehavior
        {
            ModuloValues,
            InverseOffset
        }
    }

    /// <summary>
    /// Produced by CircleGenerator; jumps randomly every frame and is re-placed when it leaves the
    /// frame.
    /// </summary>
    class RandomizedCircle : Circle
    {
        public override void CalculateForNextFrame(int imageWidth, int imageHeight, int minVelocity, int maxVelocity)
        {
            // Next(0, 11) above 5 covers 5 of 11 outcomes, and per the next lines a true flag
            // gives a negative step.
            var xVelocityIsPositive = m_random.Next(0, 11) > 5;
            var yVelocityIsPositive = m_random.Next(0, 11) > 5;
            // Step sizes run from minVelocity to maxVelocity - 1; with the defaults 0 and 10, each
            // axis moves 0 to 9 pixels, and min above max throws.
            var xVelocity = m_random.Next(minVelocity, maxVelocity) * (xVelocityIsPositive ? -1 : 1);
            var yVelocity = m_random.Next(minVelocity, maxVelocity) * (yVelocityIsPositive ? -1 : 1);
            Point = new System.Drawing.Point(Point.X + xVelocity, Point.Y + yVelocity);
            // Once the whole circle, radius included, is outside the frame on any side, it is
            // moved to a random point inside the frame.
            if (Point.X + Radius < 0 || Point.X - Radius > imageWidth || Point.Y + Radius < 0 ||
                Point.Y - Radius > imageHeight)
            {
                Point = new System.Drawing.Point(m_random.Next(0, imageWidth), m_random.Next(0, imageHeight));
            }
        }
    }
}
