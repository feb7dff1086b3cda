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

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
