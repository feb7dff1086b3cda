/*
 * Implements the series expansions of the transverse Mercator projection in both directions, for
 * an ellipsoid chosen by number from a table. The table holds only WGS-84, under 23; any other
 * number throws KeyNotFoundException from the dictionary lookup. LLtoUTM picks the zone from the
 * longitude, with the Norway and Svalbard exceptions, and returns northing, easting and a zone
 * string. UTMtoLL takes that zone string back to find the central meridian and the hemisphere.
 * Both use a 500000 m false easting, and a 10000000 m false northing south of the equator.
 */
using System;
using System.Collections.Generic;

namespace ViewR.MapVisualisation
{
    /// <summary>
    /// Converts between latitude/longitude in degrees and UTM (transverse Mercator, scale 0.9996
    /// on the zone's central meridian). Zones are written as number and latitude band, e.g. "33V";
    /// bands below "N" are on the southern hemisphere.
    /// </summary>
    public static class GeoConvertor
    {
        // Equatorial radius [m] and squared eccentricity, by reference ellipsoid number.
        private static readonly Dictionary<int, (double radius, double eccentricitySquared)> ellipsoids = new()
        {
            [23] = (6378137, 0.00669438) // WGS-84
        };

        private const double k0 = 0.9996;
        /// <summary>
        /// Bands are 8 degrees wide from 80 S; the final X is doubled so that 80..84 N, a 12 degree
        /// band, still maps to X.
        /// </summary>
        private const string latitudeBands = "CDEFGHJKLMNPQRSTUVWXX";

        public static void LLtoUTM(int referenceEllipsoid, double lat, double lon, ref double utmNorthing, ref double utmEasting, ref string utmZone)
        {
            var (a, e2) = ellipsoids[referenceEllipsoid];
            // Second eccentricity squared, e'^2 = e^2 / (1 - e^2).
            double ep2 = e2 / (1 - e2);

            // Longitude in -180..180
            lon = (lon + 180) - Math.Floor((lon + 180) / 360) * 360 - 180;

            // Six degree zones counted from 180 W: longitude 15 gives (195 / 6) = 32, plus 1, zone
            // 33, whose central meridian below is 15 degrees.
            int zoneNumber = (int)((lon + 180) / 6) + 1;
            // South-west Norway and Svalbard have widened zones.
            if (lat >= 56.0 && lat < 64.0 && lon >= 3.0 && lon < 12.0) zoneNumber = 32;
            if (lat >= 72.0 && lat < 84.0)
            {
                if (lon >= 0.0 && lon < 9.0) zoneNumber = 31;
                else if (lon >= 9.0 && lon < 21.0) zoneNumber = 33;
                else if (lon >= 21.0 && lon < 33.0) zoneNumber = 35;
                else if (lon >= 33.0 && lon < 42.0) zoneNumber = 37;
            }

            double latRad = lat * Math.PI / 180;
            double lonOriginRad = ((zoneNumber - 1) * 6 - 180 + 3) * Math.PI / 180;

            double n = a / Math.Sqrt(1 - e2 * Math.Sin(latRad) * Math.Sin(latRad));
            double t = Math.Tan(latRad) * Math.Tan(latRad);
            double c = ep2 * Math.Cos(latRad) * Math.Cos(latRad);
            // A is the longitude from the central meridian in radians, scaled by cos(lat).
            double A = Math.Cos(latRad) * (lon * Math.PI / 180 - lonOriginRad);

            // Meridian arc length from the equator
            double m = a * ((1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256) * latRad
                - (3 * e2 / 8 + 3 * e2 * e2 / 32 + 45 * e2 * e2 * e2 / 1024) * Math.Sin(2 * latRad)
                + (15 * e2 * e2 / 256 + 45 * e2 * e2 * e2 / 1024) * Math.Sin(4 * latRad)
                - (35 * e2 * e2 * e2 / 3072) * Math.Sin(6 * latRad));

            utmEasting = k0 * n * (A + (1 - t + c) * A * A * A / 6
                + (5 - 18 * t + t * t + 72 * c - 58 * ep2) * A * A * A * A * A / 120) + 500000.0;

            utmNorthing = k0 * (m + n * Math.Tan(latRad) * (A * A / 2 + (5 - t + 9 * c + 4 * c * c) * A * A * A * A / 24
                + (61 - 58 * t + t * t + 600 * c - 330 * ep2) * A * A * A * A * A * A / 720));

            if (lat < 0)
            {
                utmNorthing += 10000000.0; // false northing on the southern hemisphere
            }

            // Latitude 60 gives (140 / 8) = 17, band V, so 15 E 60 N is zone 33V; latitudes
            // outside -80..84 are clamped to the first or last band.
            utmZone = zoneNumber.ToString() + latitudeBands[Math.Clamp((int)((lat + 80) / 8), 0, latitudeBands.Length - 1)];
        }

        public static void UTMtoLL(int referenceEllipsoid, double utmNorthing, double utmEasting, string utmZone, ref double lat, ref double lon)
        {
            var (a, e2) = ellipsoids[referenceEllipsoid];
            double ep2 = e2 / (1 - e2);
            double e1 = (1 - Math.Sqrt(1 - e2)) / (1 + Math.Sqrt(1 - e2));

            // The zone string must end with exactly one band letter; everything before it is the
            // zone number.
            int zoneNumber = int.Parse(utmZone.Substring(0, utmZone.Length - 1));
            double x = utmEasting - 500000.0;
            double y = utmNorthing;
            // Bands C to M lie south of the equator, so the false northing is taken off there; the
            // letter is compared in upper case.
            if (char.ToUpperInvariant(utmZone[^1]) < 'N')
            {
                y -= 10000000.0;
            }

            double lonOrigin = (zoneNumber - 1) * 6 - 180 + 3;

            double m = y / k0;
            // mu is the rectifying latitude that the meridian distance m corresponds to.
            double mu = m / (a * (1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256));

            // Footprint latitude
            double phi1 = mu + (3 * e1 / 2 - 27 * e1 * e1 * e1 / 32) * Math.Sin(2 * mu)
                + (21 * e1 * e1 / 16 - 55 * e1 * e1 * e1 * e1 / 32) * Math.Sin(4 * mu)
                + (151 * e1 * e1 * e1 / 96) * Math.Sin(6 * mu);

            double n1 = a / Math.Sqrt(1 - e2 * Math.Sin(phi1) * Math.Sin(phi1));
            double t1 = Math.Tan(phi1) * Math.Tan(phi1);
            double c1 = ep2 * Math.Cos(phi1) * Math.Cos(phi1);
            double r1 = a * (1 - e2) / Math.Pow(1 - e2 * Math.Sin(phi1) * Math.Sin(phi1), 1.5);
            // d is the easting offset from the central meridian, in units of the radius of
            // curvature.
            double d = x / (n1 * k0);

            lat = phi1 - (n1 * Math.Tan(phi1) / r1) * (d * d / 2
                - (5 + 3 * t1 + 10 * c1 - 4 * c1 * c1 - 9 * ep2) * d * d * d * d / 24
                + (61 + 90 * t1 + 298 * c1 + 45 * t1 * t1 - 252 * ep2 - 3 * c1 * c1) * d * d * d * d * d * d / 720);
            lat = lat * 180 / Math.PI;

            lon = (d - (1 + 2 * t1 + c1) * d * d * d / 6
                + (5 - 2 * c1 + 28 * t1 - 3 * c1 * c1 + 8 * ep2 + 24 * t1 * t1) * d * d * d * d * d / 120) / Math.Cos(phi1);
            lon = lonOrigin + lon * 180 / Math.PI;
        }
    }
}
