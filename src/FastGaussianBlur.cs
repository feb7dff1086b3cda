using System;

namespace ViewR
{
    /// <summary>
    /// Gaussian blur of a 1D signal, approximated by three successive box blurs whose widths are
    /// chosen so their combined variance equals radius squared. Edges are clamped.
    /// </summary>
    public class FastGaussianBlur
    {
        private readonly int[] boxRadii;

        public FastGaussianBlur(float radius)
        {
            int passes = 3;
            // Ideal box width for n passes: w = sqrt(12 * sigma^2 / n + 1). The passes use the odd
            // widths below and above it, as many of each as brings the variance closest to sigma^2.
            double idealWidth = Math.Sqrt(12.0 * radius * radius / passes + 1);
            int lowerWidth = (int)Math.Floor(idealWidth);
            if (lowerWidth % 2 == 0) lowerWidth--;
            int upperWidth = lowerWidth + 2;
            double idealLowerCount = (12.0 * radius * radius - passes * lowerWidth * lowerWidth - 4.0 * passes * lowerWidth - 3.0 * passes) / (-4.0 * lowerWidth - 4.0);
            int lowerCount = (int)Math.Round(idealLowerCount);

            boxRadii = new int[passes];
            for (int i = 0; i < passes; i++)
            {
                boxRadii[i] = ((i < lowerCount ? lowerWidth : upperWidth) - 1) / 2;
            }
        }

        public float[] Apply(float[] signal)
        {
            float[] result = (float[])signal.Clone();
            foreach (int r in boxRadii)
            {
                result = BoxBlur(result, r);
            }
            return result;
        }

        private static float[] BoxBlur(float[] source, int r)
        {
            int n = source.Length;
            float[] target = new float[n];
            if (n == 0) return target;

            // Running sum over source[i - r .. i + r], indices clamped to the ends.
            double sum = 0;
            for (int k = -r; k <= r; k++)
            {
                sum += source[Math.Clamp(k, 0, n - 1)];
            }
            for (int i = 0; i < n; i++)
            {
                target[i] = (float)(sum / (2 * r + 1));
                sum += source[Math.Min(i + r + 1, n - 1)] - source[Math.Max(i - r, 0)];
            }
            return target;
        }
    }
}
