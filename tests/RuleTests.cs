/*
 * Tests rule parsing, polygon reading, the convex hull, two matching services, the averaging queue
 * and cluster tracking on small inputs whose results can be worked out by hand. The condition and
 * crop tests go through Start.Wire so the steps publish into real statistic services.
 */
using System;
using System.Drawing;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Algorithm;
using teltetro.Services;
using teltetro.Steps;
using Xunit;

namespace teltetro.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData("value < 5", 4, 5)]
        [InlineData("value <= 5", 5, 6)]
        [InlineData("value =< 5", 5, 6)]
        [InlineData("value > 5", 6, 5)]
        [InlineData("value >= 5", 5, 4)]
        [InlineData("value == 5", 5, 4)]
        [InlineData("value = 5", 5, 4)]
        [InlineData("value <> 5", 4, 5)]
        [InlineData("5 < value", 6, 5)]
        public void EachOperatorComparesTheValueOnEitherSide(string condition, int holds, int fails)
        {
            // Each row gives one value that must hold and one that must fail, including the
            // spellings '=<' and '=' and a condition with the value on the right.
            var test = new SingleMathematicalCondition(condition);

            Assert.True(test.IsTrue(holds));
            Assert.False(test.IsTrue(fails));
        }

        [Fact]
        public void MalformedOrArrowlessLinesAreSkippedWhileTheOthersStay()
        {
            Assert.Throws<FormatException>(() => new SingleMathematicalCondition("1 < value < 5"));
            Assert.Throws<FormatException>(() => new SingleMathematicalCondition("value ! 5"));
            // The first line has no arrow and the second holds two comparisons, so both are
            // skipped; the third, despite its doubled '&&', holds for 3 and gives its label.
            var step = new ConditionEvaluater
            {
                StatisticValueField = "X",
                Condition1 = "value > 1",
                Condition2 = "1 < value < 5 --> Wrong",
                Condition3 = "value > 1 && && value < 100 --> Right"
            };
            var locator = Start.Wire(step);
            locator.Get<IStatisticValuesProviderService>().SetStatisticValue("X", 3);

            step.Process(null);

            Assert.Equal("Right", locator.Statistic("Out"));
        }

        [Fact]
        public void APolygonWithABadPointDropsTheWholeList()
        {
            var converter = new ManuallyCropDeadRegions.StringToPointConvertor();
            // Coordinates are cut toward zero, 3.9 to 3 and -1.5 to -1, while a point of three
            // numbers is rejected.
            Assert.Equal(new[] { new Point(3, -1), new Point(4, 5) }, converter.ConvertFromString("3.9,-1.5;4,5"));
            Assert.Throws<FormatException>(() => converter.ConvertFromString("1,2,3"));

            // A backslash separates polygons; the second, '7', is no valid point, so no polygon is
            // applied: the black pixel stays 0 and all 25 pixels count as real.
            var crop = new ManuallyCropDeadRegions { PolygonLists = "0,0;3,0;3,3\\7" };
            var locator = Start.Wire(crop);
            var frame = (Image<Lab, byte>)crop.Process(new Image<Lab, byte>(5, 5));

            Assert.Equal(0, frame.Data[1, 1, 0]);
            Assert.Equal(25, locator.Statistic("ImageSizeRealRegions"));
        }

        [Fact]
        public void TheConvexHullKeepsOnlyTheCorners()
        {
            // The centre (2,2) and the edge midpoint (2,0) are no corners and must be dropped; the
            // hull is sorted before comparing, so its own order does not matter.
            var points = new[] { new Point(2, 2), new Point(0, 0), new Point(4, 4), new Point(2, 0), new Point(0, 4), new Point(4, 0) };

            var hull = Convexhull.convexhull(points);

            Assert.Equal(new[] { new Point(0, 0), new Point(0, 4), new Point(4, 0), new Point(4, 4) }, hull.OrderBy(p => p.X).ThenBy(p => p.Y));
        }

        [Fact]
        public void TheHeuristicTakesUncontestedLinksTheBestContestedOneAndATwoWayLinkOnce()
        {
            Func<int[,], string> match = data => string.Join(" ",
                new DoMatchingByAFastSocialHeuristicService().FindMatch(data).Select(m => m.FromIndex + ">" + m.ToIndex + ":" + m.Distance));
            // int.MinValue marks a missing link; data[from, to] holds the link's value.
            int n = int.MinValue;

            Assert.Equal("0>1:5", match(new[,] { { n, 5, n }, { n, n, n }, { n, n, n } }));
            // When 0 and 1 both link to 2 the larger value 9 wins; the two-way pair 0 and 1 in the
            // next case yields one match with the larger value 7.
            Assert.Equal("1>2:9", match(new[,] { { n, n, 5 }, { n, n, 9 }, { n, n, n } }));
            Assert.Equal("1>0:7", match(new[,] { { n, 3, n }, { 7, n, n }, { n, n, n } }));
            // 0 has only 2, which 1 contests with 1>4; 3 has only 4: each takes its own.
            Assert.Equal("3>4:6 0>2:5", match(new[,] { { n, n, 5, n, n }, { n, n, 3, n, 4 }, { n, n, n, n, n }, { n, n, n, n, 6 }, { n, n, n, n, n } }));
            // 0 and 1 have only 3, which 2 contests; only the swapped pass finds 2>4, then 1 wins 3.
            Assert.Equal("2>4:8 1>3:6", match(new[,] { { n, n, n, 5, n }, { n, n, n, 6, n }, { n, n, n, 7, 8 }, { n, n, n, n, n }, { n, n, n, n, n } }));
        }

        [Fact]
        public void TheFlowMatcherFindsTheCheapestOfTheLargestFlows()
        {
            Func<int, int, int, MatchingServiceInputData.Arc> arc = (from, to, cost) =>
                new MatchingServiceInputData.Arc { FromIndex = from, ToIndex = to, Cost = cost, Capacity = 1 };
            var data = new MatchingServiceInputData
            {
                StartIndex = 10,
                TargetIndex = 11,
                Arcs = new[] { arc(10, 0, 0), arc(10, 1, 0), arc(0, 3, 1), arc(0, 2, 5), arc(1, 3, 1), arc(2, 11, 0), arc(3, 11, 0) }
            };

            var matches = new DoMatchingServiceCalraren().FindMatch(data);

            // Every arc carries one unit, so two units reach 11 only if 1 takes its only arc 1>3
            // and 0 takes 0>2, cost 6; the cheaper 0>3 would leave 1 unmatched. Arcs at the start
            // and target are not reported.
            Assert.Equal(new[] { "0>2:5", "1>3:1" }, matches.Select(m => m.FromIndex + ">" + m.ToIndex + ":" + m.Distance));
        }

        [Fact]
        public void TheLimitedQueueAveragesItsNewestValues()
        {
            var queue = new AnalyseMovement.LimitedQueue();
            queue.ChangeSize(4);
            foreach (var value in new double[] { 1, 2, 3, 4, 5 })
            {
                queue.enqueue(value);
            }

            // Size 4 keeps the newest 2, 3, 4 and 5, averaging 3.5; the weighted 4 equals weights
            // 1 to 4 from oldest to newest: (2 + 6 + 12 + 20) / 10.
            Assert.Equal(3.5, queue.getAvgVal());
            queue.UseWeigthedAverage = true;
            Assert.Equal(4, queue.getAvgVal(), 9);
            queue.UseWeigthedAverage = false;
            queue.enqueue(double.NaN);
            // After the NaN the expected 3 equals (3 + 4 + 5 + 0) / 4.
            Assert.Equal(3, queue.getAvgVal());
        }

        [Fact]
        public void AClusterMeasuresItselfAndItsHistory()
        {
            var line = new Cluster(new[] { 2, 3, 4 }.Select(x => new ColoredPoint { P = new Point(x, 5) }).ToList(), 0);
            Assert.Equal(3, line.AreaCovered);
            Assert.Equal(6, line.HulPerimeterSize);

            Func<int, int, Cluster> at = (x, y) => new Cluster(Start.Square(x, y, 1), 0);
            var first = at(0, 0);
            var second = at(3, 4);
            // Setting PreviousCluster links both ways and passes the first cluster's Id down the
            // chain, and enumeration runs from newest to oldest.
            second.PreviousCluster = first;
            var third = at(6, 0);
            third.PreviousCluster = second;

            Assert.Equal(first.Id, third.Id);
            Assert.Same(third, second.FollowingCluster);
            Assert.True(third.SequenceEqual(new[] { third, second, first }));
            // Each hop, (0,0) to (3,4) to (6,0), is 5 long, summing to 10; the depth of 2 counts
            // predecessors and is capped at 1 by a limit of 1.
            Assert.Equal(10, third.GetCumulatedMovementDistance(5));
            Assert.Equal(5, third.GetPosChangeDistance(5));
            Assert.Equal(2, third.GetDeepness(5));
            Assert.Equal(1, third.GetDeepness(1));
            // The predecessor of second lies up and to the left; that of below straight down.
            Assert.Equal(Math.PI + Math.Atan(4.0 / 3), second.AngleToPreviousCluster, 9);
            var below = at(0, 0);
            below.PreviousCluster = at(0, 3);
            Assert.Equal(Math.PI / 2, below.AngleToPreviousCluster, 9);
        }
    }
}
