/*
 * Exercises StoltzFKMigration: an FFT round trip, the focusing of a synthetic diffraction
 * hyperbola by the 2D migration, agreement of the three 3D variants with it on a volume one trace
 * wide, and the Hilbert envelope of a cosine. ApexShare measures focusing as the fraction of
 * squared amplitude within three traces of the apex.
 */
using Xunit;

namespace ViewR.Tests
{
    public class MigrationTests
    {
        [Fact]
        public void ForwardInverseFFTReturnsItsInput()
        {
            // A fixed seed keeps the random input, uniform in -100..100, the same on every run.
            var random = new Random(3);
            // Neither 6 nor 10 is a power of two.
            var input = new float[6, 10];
            for (int i = 0; i < 6; i++)
                for (int j = 0; j < 10; j++)
                    input[i, j] = (float)(random.NextDouble() * 200 - 100);

            var output = StoltzFKMigration.ForwardInverseFFT(input);

            for (int i = 0; i < 6; i++)
                for (int j = 0; j < 10; j++)
                    Assert.Equal(input[i, j], output[i, j], 3);
        }

        [Fact]
        public void MigrationCollapsesADiffractionHyperbolaTowardItsApex()
        {
            // A point diffractor 1 m deep under trace 32: two-way times 2 * sqrt(z^2 + x^2) / v,
            // sampled at 1000 MHz, 0.05 m between traces, v = 0.1 m/ns.
            int traces = 64, samples = 256, apex = 32;
            double dx = 0.05, v = 0.1, depth = 1.0;
            var input = new float[traces, samples];
            for (int i = 0; i < traces; i++)
            {
                double x = (i - apex) * dx;
                // At 1000 MHz one sample is 1 ns, so t is also the sample of the arrival: 20 at
                // the apex, about 37.7 at trace 0, where x is -1.6 m.
                double t = 2 * Math.Sqrt(depth * depth + x * x) / v;
                for (int j = 0; j < samples; j++)
                {
                    // A Ricker wavelet centred on t, peaking at 0.1 cycles per sample, which is
                    // 100 MHz here.
                    double a = Math.PI * 0.1 * (j - t);
                    input[i, j] = (float)((1 - 2 * a * a) * Math.Exp(-a * a));
                }
            }

            var output = StoltzFKMigration.MigrateWithFFT(input, 1000, dx, v);

            // Migration must more than double the share of energy near the apex.
            Assert.True(ApexShare(output, apex) > 2 * ApexShare(input, apex));

            // A volume one trace wide in y migrates as the section does, whatever its length.
            var volume = new float[traces, 1, samples];
            // Every trace is marked as holding data, so the Safe variants see no missing traces.
            var hasData = new bool[traces, 1];
            for (int i = 0; i < traces; i++)
            {
                hasData[i, 0] = true;
                for (int j = 0; j < samples; j++)
                    volume[i, 0, j] = input[i, j];
            }
            foreach (var migrated in new[]
            {
                StoltzFKMigration.Migrate3DWithFFT(volume, 1000, dx, dx, v),
                StoltzFKMigration.Migrate3DWithFFT_Safe(volume, hasData, 1000, dx, dx, v),
                StoltzFKMigration.Migrate3DWithFFT_Safe_NoParallel(volume, hasData, 1000, dx, dx, v)
            })
            {
                for (int i = 0; i < traces; i++)
                    for (int j = 0; j < samples; j++)
                        Assert.Equal(output[i, j], migrated[i, 0, j], 4);
            }
        }

        [Fact]
        public void HilbertEnvelopeOfACosineIsItsAmplitude()
        {
            // Exactly five cycles fit in 64 samples, so the cosine is periodic over the window and
            // its envelope should be 3 at every sample.
            var cosine = new float[1, 1, 64];
            for (int t = 0; t < 64; t++)
                cosine[0, 0, t] = (float)(3 * Math.Cos(2 * Math.PI * 5 * t / 64));

            var envelope = StoltzFKMigration.HilbertTransform3D(cosine);

            for (int t = 0; t < 64; t++)
                Assert.Equal(3, envelope[0, 0, t], 4);
        }

        private static double ApexShare(float[,] data, int apex)
        {
            double near = 0, all = 0;
            for (int i = 0; i < data.GetLength(0); i++)
                for (int j = 0; j < data.GetLength(1); j++)
                {
                    double e = data[i, j] * data[i, j];
                    all += e;
                    if (Math.Abs(i - apex) <= 3) near += e;
                }
            return near / all;
        }
    }
}
