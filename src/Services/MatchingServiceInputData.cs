/*
 * Describes a flow network by integer node indices: arcs with cost and capacity, and the start and
 * target nodes that flow runs between.
 */
namespace teltetro.Services
{
    public class MatchingServiceInputData
    {
        public int StartIndex { get; set; }

        public int TargetIndex { get; set; }

        public struct Arc
        {               
            public int FromIndex { get; set; }
            public int ToIndex { get; set; }
            public int Cost { get; set; }
            public int Capacity { get; set; }
        }

        public Arc[] Arcs { get; set; }
    }
}
