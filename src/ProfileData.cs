/*
 * Holds a radar profile's settings, filling them from a text header of "KEY: value" lines and then
 * deriving the trace count from the size of the binary data file.
 */
using System;
using System.IO;

namespace ViewR
{
    public class ProfileData
    {
        public string pathToHeaderFile;
        public string pathToBinaryFile;

        public string profileName;
        public int profileNumber;
        /// <summary>
        /// Bits per sample; stays 16 unless the header gives DATA VERSION.
        /// </summary>
        public int bitMode = 16;
        public int zeroLevel;
        public double distanceInterval;
        public int numberOfTraces;
        public int numberOfSamples;
        public double SamplingFrequency;
        public int runs;

        public void ReadHeaderFile()
        {
            string line;
            string value, property;

            using System.IO.StreamReader file =
            new System.IO.StreamReader(pathToHeaderFile);

            while ((line = file.ReadLine()) != null)
            {
                // Splitting at the first colon only lets values contain colons; every line must
                // contain one or indexing element 1 throws, and unknown keys are ignored.
                property = line.Split(':', 2)[0].Trim();
                value = line.Split(':', 2)[1].Trim();
                switch (property)
                {
                    case "DATA VERSION":
                        bitMode = int.Parse(value);
                        break;
                    case "SAMPLES":
                        numberOfSamples = int.Parse(value);
                        break;
                    case "ZERO LEVEL":
                        zeroLevel = int.Parse(value);
                        break;
                    case "DISTANCE INTERVAL":
                        distanceInterval = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "FREQUENCY":
                        SamplingFrequency = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "RUNS":
                        runs = int.Parse(value);
                        break;
                }
            }
            file.Close();

            long dataFileSize = new FileInfo(pathToBinaryFile).Length;
            // Bytes per trace are samples times bitMode/8, so 512 samples at 16 bits take 1024
            // bytes and a 2,048,000-byte file gives 2000 traces; integer division drops a partial
            // trailing trace. SAMPLES must appear in the header, since 0 samples divides by zero.
            numberOfTraces = (int)(dataFileSize / (numberOfSamples * (bitMode / 8)));
        }
    }
}
