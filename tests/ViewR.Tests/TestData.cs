using System.Globalization;

namespace ViewR.Tests
{
    /// <summary>
    /// Writes small survey files into a fresh temporary folder.
    /// </summary>
    public sealed class TestData : IDisposable
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("viewr").FullName;

        public string Path(string name) => System.IO.Path.Combine(Folder, name);

        public string WriteHeader(string name, params (string key, object value)[] entries)
        {
            File.WriteAllLines(Path(name), entries.Select(e => e.key + ": " + Convert.ToString(e.value, CultureInfo.InvariantCulture)));
            return Path(name);
        }

        /// <summary>16-bit samples, trace after trace, from sample(trace, sample).</summary>
        public string WriteBinary(string name, int traces, int samples, Func<int, int, double> sample)
        {
            using var writer = new BinaryWriter(File.Create(Path(name)));
            for (int t = 0; t < traces; t++)
                for (int s = 0; s < samples; s++)
                    writer.Write((short)Math.Round(sample(t, s)));
            return Path(name);
        }

        /// <summary>
        /// A channel header and its binary file; sample s of trace t holds 100 t + s.
        /// </summary>
        public void WriteChannel(string name, string headerExtension, string binaryExtension, int channels, int positioning, int traces, int samples)
        {
            WriteHeader(name + headerExtension, ("SAMPLES", samples), ("FREQUENCY", 6400), ("ANTENNA", "400 MHz"),
                ("DISTANCE INTERVAL", 0.05), ("ZERO LEVEL", 10), ("CHANNELS", channels), ("POSITIONING SYSTEM", positioning),
                ("SOIL VELOCITY", 120), ("ANTENNA SEPARATION", 0.2), ("CH_X_OFFSET", 0.1));
            WriteBinary(name + binaryExtension, traces, samples, (t, s) => 100 * t + s);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
