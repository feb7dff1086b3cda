/*
 * Holds one trace's position in several coordinate forms (trace number, latitude/longitude, UTM,
 * bitmap pixels) together with time, speed, heading and status, plus arrays indexed by channel,
 * and by channel and pixel, for shifted positions.
 */
using System;

namespace ViewR
{
    public class PosData : ICloneable
    {
        public int traceNumber;           // Use Distance Coordinate system
        public double lat, lon;           // Use GPS Coordinate system
        public bool isRawCoordinate = false;

        public double latLeft, lonLeft;
        public DateTime time;
        public double timeDiffFromClosestTmeStampInTimeFile = 0;
        public double gpsSpeed = 0;
        public double wheelSpeed = 0;
        public int status;
        public double angleDegrees;
        public double angleRadians;
        public double z;

        public double UtmX, UtmY;
        public int[] bitmapXShifted;
        public int[] bitmapYShifted;
        public int[,] bitmapXShiftedExtra;
        public int[,] bitmapYShiftedExtra;

        public double[,] UtmXShiftedExtra;
        public double[,] UtmYShiftedExtra;

        public double[] UtmXShifted;
        public double[] UtmYShifted;

        public double[] LatShifted;
        public double[] LonShifted;

        public double UtmXLeft, UtmYLeft;
        public string UtmZone = "";
        public bool isTspFixPoint = false;

        /// <summary>
        /// Allocates each per-channel array with one entry per channel, and the Extra arrays as
        /// channel-by-pixel-width grids; all other fields keep their defaults.
        /// </summary>
        public PosData(int _numberOfchannels, int _channelPixWidth)
        {
            UtmXShifted = new double[_numberOfchannels];
            UtmYShifted = new double[_numberOfchannels];

            LatShifted = new double[_numberOfchannels];
            LonShifted = new double[_numberOfchannels];

            UtmXShiftedExtra = new double[_numberOfchannels, _channelPixWidth];
            UtmYShiftedExtra = new double[_numberOfchannels, _channelPixWidth];

            bitmapXShifted = new int[_numberOfchannels];
            bitmapYShifted = new int[_numberOfchannels];

            bitmapXShiftedExtra = new int[_numberOfchannels, _channelPixWidth];
            bitmapYShiftedExtra = new int[_numberOfchannels, _channelPixWidth];
        }

        /// <summary>
        /// Straight-line distance in the UTM plane only, ignoring z and latitude/longitude; points
        /// at (0,0) and (3,4) are 5 apart.
        /// </summary>
        public double DistanceTo(PosData pointToCompare)
        {
            double a = (UtmX - pointToCompare.UtmX) * (UtmX - pointToCompare.UtmX);
            double b = (UtmY - pointToCompare.UtmY) * (UtmY - pointToCompare.UtmY);

            return Math.Sqrt(a + b);
        }

        /// <summary>
        /// The copy is shallow: the clone and the original share the same arrays, so writing an
        /// element through one changes the other; assign new arrays to separate them.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
