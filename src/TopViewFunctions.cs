using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ViewR
{
    /// <summary>
    /// Text conversions of the survey map that need no window.
    /// </summary>
    public static class TopViewFunctions
    {
        /// <summary>
        /// Latitude as a .cor line holds it: degrees without sign, a tab, then N or S.
        /// </summary>
        public static string GeneratePositiveLat(double lat)
        {
            return Math.Abs(lat).ToString("0.000000000", CultureInfo.InvariantCulture) + "\t" + (lat < 0 ? "S" : "N");
        }

        /// <summary>
        /// Longitude as a .cor line holds it: degrees without sign, a tab, then E or W.
        /// </summary>
        public static string GeneratePositiveLon(double lon)
        {
            return Math.Abs(lon).ToString("0.000000000", CultureInfo.InvariantCulture) + "\t" + (lon < 0 ? "W" : "E");
        }

        /// <summary>
        /// The number in invariant notation, or null when the text is not one.
        /// </summary>
        public static double? ParseNumericString(string text)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : null;
        }

        /// <summary>
        /// Reads time-stamped GPS positions from a .csv file whose header names the columns: the
        /// first ones containing "time", "lat", "lon" and "height" or "alt" are used. Columns are
        /// separated by commas, or by semicolons when the header has them.
        /// </summary>
        public static List<PosData> ReadGpsPositionsFromCsv(string csvPath)
        {
            string[] lines = File.ReadAllLines(csvPath);
            char separator = lines[0].Contains(';') ? ';' : ',';
            string[] header = lines[0].Split(separator).Select(h => h.Trim().ToLowerInvariant()).ToArray();
            int timeColumn = Array.FindIndex(header, h => h.Contains("time"));
            int latColumn = Array.FindIndex(header, h => h.Contains("lat"));
            int lonColumn = Array.FindIndex(header, h => h.Contains("lon"));
            int heightColumn = Array.FindIndex(header, h => h.Contains("height") || h.Contains("alt"));

            var positions = new List<PosData>();
            foreach (string line in lines.Skip(1).Where(l => l.Trim().Length > 0))
            {
                string[] values = line.Split(separator);
                positions.Add(new PosData(1, 1)
                {
                    time = DateTime.Parse(values[timeColumn], CultureInfo.InvariantCulture),
                    lat = double.Parse(values[latColumn], CultureInfo.InvariantCulture),
                    lon = double.Parse(values[lonColumn], CultureInfo.InvariantCulture),
                    z = heightColumn >= 0 ? double.Parse(values[heightColumn], CultureInfo.InvariantCulture) : 0,
                    isRawCoordinate = true
                });
            }
            return positions;
        }
    }
}
