/*
 * Holds counts of elements moving north, south, east, west, straight or in place, together with a
 * rating.
 */
using Sebarf.Diagnostics.Interfaces;
using teltetro.Services;
using Sebarf.Services.Interfaces;

namespace teltetro.Steps
{
    internal struct CardinalMovementResult
    {
        public int CountMovingAtPlace;
        public int countMovingEast;
        public int countMovingNorth;
        public int CountMovingSouth;
        public int countMovingStraight;
        public int countMovingWest;
        public double Rating;
    }
}
