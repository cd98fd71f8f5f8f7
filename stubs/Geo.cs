// Stand-in for the host program's Torrimex.Navsuite.Geo module: only the members the PPI library
// and its example call.
using System;

namespace Torrimex.Navsuite.Geo
{
    /// <summary>
    /// A position on the globe, latitude and longitude in degrees.
    /// </summary>
    public struct GlobePoint
    {
        public double Latitude;
        public double Longitude;

        public GlobePoint(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }
    }

    /// <summary>
    /// An angle, kept in degrees.
    /// </summary>
    public struct Angle
    {
        private double _Degrees;

        public static Angle Deg(double degrees)
        {
            Angle a = new Angle();
            a._Degrees = degrees;
            return a;
        }

        /// <summary>
        /// An angle given in 1/4096 turns.
        /// </summary>
        public static Angle Circle4096(int value)
        {
            return Deg(value * 360.0 / 4096);
        }

        public double InDeg
        {
            get { return _Degrees; }
        }
    }
}
