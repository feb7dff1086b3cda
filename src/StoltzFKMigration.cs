/*
 * Applies Stolt-style frequency–wavenumber migration to 2D sections and 3D volumes of sampled
 * traces, and also offers a round-trip FFT check, a spectrum plot and a Hilbert envelope. Each
 * Migrate* method converts the real input to Complex and runs unscaled MathNet forward FFTs, first
 * along time and then along the trace axes. It then hands the spectrum to an ApplyMigration*
 * method that rewrites it in place, runs the inverse FFTs in reverse axis order and divides the
 * real part by a traces-times-samples factor. The ApplyMigration* methods share one scheme: signed
 * frequency and wavenumber axes built from the FFT bin layout, DC and negative-frequency bins
 * zeroed, and each output bin linearly interpolated from the input spectrum at a Stolt-shifted
 * frequency. The class holds no fields, and the parallel variants split work so that each
 * iteration owns a distinct row, column, line or slab.
 */
using MathNet.Numerics.IntegralTransforms;
using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

public static class StoltzFKMigration
{
    // --- Forward and inverse FFT using MathNet ---
    public static float[,] ForwardInverseFFT(float[,] input)
    {
        // Sends a traces×samples grid through a 2D FFT and straight back without changing the
        // spectrum, so the result should match the input up to float rounding. It exercises the
        // same transform and normalization path the migration methods use. Dimension 0 is the
        // trace index and dimension 1 the time sample.
        int traces = input.GetLength(0);
        int samples = input.GetLength(1);

        // Imaginary parts start at zero; the FFT calls need Complex buffers even for real data.
        Complex[,] data = new Complex[traces, samples];

        for (int i = 0; i < traces; i++)
            for (int j = 0; j < samples; j++)
                data[i, j] = new Complex(input[i, j], 0);

        // FFT rows
        for (int i = 0; i < traces; i++)
        {
            // MathNet transforms 1D arrays, so each trace is copied out, transformed and copied
            // back. The row pass must finish before the column pass, because each column FFT reads
            // one bin from every row.
            Complex[] row = new Complex[samples];
            for (int j = 0; j < samples; j++) row[j] = data[i, j];
            Fourier.Forward(row, FourierOptions.NoScaling);
            for (int j = 0; j < samples; j++) data[i, j] = row[j];
        }

        // FFT columns
        for (int j = 0; j < samples; j++)
        {
            Complex[] col = new Complex[traces];
            for (int i = 0; i < traces; i++) col[i] = data[i, j];
            Fourier.Forward(col, FourierOptions.NoScaling);
            for (int i = 0; i < traces; i++) data[i, j] = col[i];
        }

        // IFFT columns
        for (int j = 0; j < samples; j++)
        {
            Complex[] col = new Complex[traces];
            for (int i = 0; i < traces; i++) col[i] = data[i, j];
            // The inverse passes run in the reverse order of the forward passes. For a separable
            // 2D DFT, the order of the axes does not change the result.
            Fourier.Inverse(col, FourierOptions.NoScaling);
            for (int i = 0; i < traces; i++) data[i, j] = col[i];
        }

        // IFFT rows
        for (int i = 0; i < traces; i++)
        {
            Complex[] row = new Complex[samples];
            for (int j = 0; j < samples; j++) row[j] = data[i, j];
            Fourier.Inverse(row, FourierOptions.NoScaling);
            for (int j = 0; j < samples; j++) data[i, j] = row[j];
        }

        // Normalize
        float[,] result = new float[traces, samples];
        // With NoScaling in both directions, the forward-then-inverse pair multiplies every value
        // by traces×samples. For example, 4 traces of 8 samples come back 32 times larger, so this
        // divisor restores the original amplitude. Only the real part is kept; for real input and
        // an untouched spectrum, the imaginary part is rounding noise.
        double norm = traces * samples;
        for (int i = 0; i < traces; i++)
            for (int j = 0; j < samples; j++)
                result[i, j] = (float)(data[i, j].Real/ norm);

        return result;
    }

    /// <summary>
    /// Shows the dB amplitude spectrum of one trace in a modal ScottPlot window on a separate
    /// thread, and returns to the caller immediately without waiting for the window to close.
    /// </summary>
    public static void PlotSpectrumFromTrace(float[,] input, double samplingFrequencyMHz)
    {
        // WPF windows need an STA thread, so the plot gets its own thread rather than running on
        // the caller's.
        System.Threading.Thread plotThread = new System.Threading.Thread(() =>
        {
            // The trace index is fixed at 10, so input needs at least 11 rows. Otherwise the
            // lambda throws IndexOutOfRangeException on the plot thread, not in the caller.
            int traceIndex = 10;
            int traces = input.GetLength(0); // antal traces
            int samples = input.GetLength(1); // antal sampel i varje trace

            // Plocka ut en trace
            Complex[] data = new Complex[samples];
            // input is read here on the plot thread, possibly after the method has returned.
            // Changes the caller makes to the array in the meantime can therefore appear in the
            // plot.
            for (int j = 0; j < samples; j++)
                data[j] = new Complex(input[traceIndex, j], 0);

            // Utför FFT på trace
            Fourier.Forward(data, FourierOptions.NoScaling);

            // Beräkna amplitudspektrum i dB
            double[] magnitudes = new double[samples];
            for (int i = 0; i < samples; i++)
            {
                double mag = data[i].Magnitude; // sqrt(re^2 + im^2)
                // 20·log10 converts amplitude to decibels. The 1e-10 floor keeps a zero bin from
                // giving log10(0) = -infinity, so an empty bin plots at -200 dB.
                magnitudes[i] = 20 * Math.Log10(mag + 1e-10);
            }

            // Beräkna frekvensaxel (MHz)
            double df = samplingFrequencyMHz / samples;
            // df is in MHz because the sampling frequency is used as given; 100 MHz over 1000
            // samples gives 0.1 MHz spacing.
            double[] freqs = new double[samples];
            // Bins follow the FFT layout: the first half holds non-negative frequencies and the
            // rest wrap to negative ones. With samples = 8 and df = 1 MHz, the axis is 0, 1, 2, 3,
            // -4, -3, -2, -1.
            for (int i = 0; i < samples / 2; i++)
                freqs[i] = i * df;
            for (int i = samples / 2; i < samples; i++)
                freqs[i] = -(samples - i) * df;

            // Sortera frekvenser för grafiskt korrekt plot
            Array.Sort(freqs, magnitudes);

            // Skapa plot
            var plt = new ScottPlot.Plot();
            // Array.Sort above sorted freqs ascending and permuted magnitudes with it. The scatter
            // line therefore runs from the most negative frequency to the most positive, with no
            // jump back at the wrap point.
            plt.Title("FFT-spektrum (Trace 0)");
            plt.XLabel("Frekvens (MHz)");
            plt.YLabel("Amplitud (dB)");
            plt.Add.Scatter(freqs, magnitudes);

            // Visa plot i ett wpf fönster
            var viewer = new ScottPlot.WpfPlotViewer(plt, 600, 400, "ScottPlot Viewer");
            // ShowDialog blocks only the plot thread until the window is closed; the thread then
            // ends.
            viewer.ShowDialog();
        });
        // The apartment state must be set before Start; it cannot be changed once the thread runs.
        plotThread.SetApartmentState(System.Threading.ApartmentState.STA);
        plotThread.Start();
    }

    /// <summary>
    /// Transforms the section to the f–kx domain and multiplies every propagating bin by a
    /// unit-magnitude phase factor exp(i·kz). It zeroes the bins where kz would be imaginary, then
    /// transforms back with the same traces×samples normalization as ForwardInverseFFT. Unlike the
    /// Migrate* methods, it changes phase in place instead of remapping frequencies, and it applies
    /// no window.
    /// </summary>
    public static float[,] TestFFTWithMigration(
    float[,] input,
    double samplingFrequencyMHz,
    double traceSpacingMeters,
    double velocity_m_per_ns)
    {
        int traces = input.GetLength(0);
        int samples = input.GetLength(1);

        // --- 🔹 FFT i båda riktningarna (Forward) ---
        Complex[,] data = new Complex[traces, samples];
        for (int i = 0; i < traces; i++)
            for (int j = 0; j < samples; j++)
                data[i, j] = new Complex(input[i, j], 0);

        // Forward FFT per trace
        for (int i = 0; i < traces; i++)
        {
            Complex[] row = new Complex[samples];
            for (int j = 0; j < samples; j++) row[j] = data[i, j];
            Fourier.Forward(row, FourierOptions.NoScaling);
            for (int j = 0; j < samples; j++) data[i, j] = row[j];
        }

        // Forward FFT per kolumn
        for (int j = 0; j < samples; j++)
        {
            Complex[] col = new Complex[traces];
            for (int i = 0; i < traces; i++) col[i] = data[i, j];
            Fourier.Forward(col, FourierOptions.NoScaling);
            for (int i = 0; i < traces; i++) data[i, j] = col[i];
        }

        // --- Frekvens- och rumsfrekvensaxlar ---
        double df = samplingFrequencyMHz / samples;
        double dx = traceSpacingMeters;

        // freqs is in MHz because df is samplingFrequencyMHz / samples; 500 MHz over 1024 samples
        // gives about 0.488 MHz per bin. The wrap layout matches the spectrum plot: the first half
        // is non-negative and the rest negative.
        double[] freqs = new double[samples];
        for (int i = 0; i < samples / 2; i++)
            freqs[i] = i * df;

        for (int i = samples / 2; i < samples; i++)
            freqs[i] = -(samples - i) * df;

        // kx is in cycles per unit of trace spacing, with no 2π factor, and is laid out like
        // freqs. For example, 6 traces at 0.5 m spacing give 0, 1/3, 2/3, -1, -2/3, -1/3.
        double[] kx = new double[traces];
        for (int i = 0; i < traces / 2; i++)
            kx[i] = (i) / (traces * dx);

        for (int i = traces / 2; i < traces; i++)
            kx[i] = -(traces - i) / (traces * dx);

        // --- Stolt F-K migration in frequency domain ---
        for (int it = 0; it < traces; it++)
        {
            double kx_i = kx[it];
            // Every (kx, f) bin is handled on its own, so the loop order affects only memory
            // access, not the result.
            for (int ifr = 0; ifr < samples; ifr++)
            {
                double f = freqs[ifr];
                double omega = 2.0 * Math.PI * f;
                // arg is kz squared. omega is built from the MHz frequency and divided by the
                // velocity as passed, with no unit conversion in this method. A negative arg marks
                // bins where |kx| exceeds omega/velocity.
                double arg = Math.Pow(omega / velocity_m_per_ns, 2) - kx_i * kx_i;
                if (arg < 0)
                {
                    // These bins are removed entirely rather than left unshifted.
                    data[it, ifr] = Complex.Zero;
                    continue;
                }
                double kz = Math.Sqrt(arg);
                // exp(i·kz) has magnitude 1, so each bin's phase turns by kz radians while its
                // amplitude is unchanged.
                Complex phaseShift = Complex.Exp(new Complex(0, kz)); // Add the phase in the Transform
                data[it, ifr] *= phaseShift;
            }
        }

        // --- 🔹 IFFT per kolumn ---
        for (int ifr = 0; ifr < samples; ifr++)
        {
            Complex[] col = new Complex[traces];
            for (int it = 0; it < traces; it++) col[it] = data[it, ifr];
            // The inverse passes undo the column pass and then the row pass. After both, each
            // value is scaled by traces×samples, which is divided out below.
            Fourier.Inverse(col, FourierOptions.NoScaling);
            for (int it = 0; it < traces; it++) data[it, ifr] = col[it];
        }

        // --- 🔹 IFFT per rad ---
        for (int it = 0; it < traces; it++)
        {
            Complex[] row = new Complex[samples];
            for (int ifr = 0; ifr < samples; ifr++) row[ifr] = data[it, ifr];
            Fourier.Inverse(row, FourierOptions.NoScaling);
            for (int ifr = 0; ifr < samples; ifr++) data[it, ifr] = row[ifr];
        }

        // --- Normalisering och retur till float[,] ---
        float[,] result = new float[traces, samples];
        // The imaginary part left by the phase change is dropped; only the real part is scaled and
        // returned.
        double norm = traces * samples;
        for (int i = 0; i < traces; i++)
            for (int j = 0; j < samples; j++)
                result[i, j] = (float)(data[i, j].Real / norm);

        return result;
    }

    // Apply Migration in place in Frequency domain
    public static void ApplyMigrationWorking(
        Complex[,] data,
        double samplingFrequencyMHz,
        double traceSpacingMeters,
        double velocity_m_per_ns)
    {
        // Rewrites a 2D spectrum laid out as [kx bin, frequency bin], as produced by a time FFT
        // followed by a trace FFT. Each positive-frequency output bin takes the input value at the
        // shifted frequency sqrt(f² + (v·kx/4π)²) on the same kx row, linearly interpolated.
        // Results go to a separate array and are copied back at the end, so every read sees the
        // pre-migration spectrum and the caller's array serves as both input and output. All four
        // 2D Migrate* methods call it between their forward and inverse FFTs.
        int traces = data.GetLength(0);
        int samples = data.GetLength(1);

        // Skapa frekvens- och rumsfrekvensaxlar
        double dtSec = 1.0 / (samplingFrequencyMHz * 1e6);
        double dxMeters = traceSpacingMeters;
        double vMps = velocity_m_per_ns * 1e9;

        // df is the sampling rate in Hz divided by samples; 1000 MHz and 512 samples give 1 953
        // 125 Hz per bin.
        double df = 1.0 / (samples * dtSec);         // frekvensstep
        // dkx includes 2π, so kx is an angular wavenumber; 64 traces at 0.05 m spacing give dkx =
        // 2π/3.2 ≈ 1.963 rad/m.
        double dkx = 2 * Math.PI / (traces * dxMeters);   // rumsfrekvensstep

        // Migration i frekvensdomänen (Stolt-style)
        Complex[,] migrated = new Complex[traces, samples];

        // Integer halving: 7 traces give halfTraces = 3, so bins 0–3 are positive and 4–6
        // negative.
        int halfTraces = traces / 2;
        int halfSamples = samples / 2;

        // Bins up to and including halfTraces count as positive. With 8 traces, bins 0–4 map to
        // 0..4·dkx and bins 5–7 to -3..-1·dkx, so the Nyquist bin is taken as positive.
        for (int ikx = 0; ikx < traces; ikx++)
        {
            // kx-värden centrerade runt noll
            double kx = (ikx <= halfTraces) ? ikx * dkx : (ikx - traces) * dkx;

            // Frequency wraps the same way: with samples = 8, bins 0–4 are 0..4·df and bins 5–7
            // are -3..-1·df. The f <= 0 test then zeroes bin 0 and every negative-frequency bin,
            // so only bins 1..halfSamples can be non-zero afterwards.
            for (int ifr = 0; ifr < samples; ifr++)
            {
                // frekvens centrerad runt noll
                double f = (ifr <= halfSamples) ? ifr * df : (ifr - samples) * df;

                // undvik f=0 (DC)
                if (f <= 0) { migrated[ikx, ifr] = Complex.Zero; continue; }

                // Stolt-shift med hastighet
                double newF = Math.Sqrt(f * f + Math.Pow(vMps * kx / (4 * Math.PI), 2)) / df;

                // linjär interpolation i frekvensled
                int iFloor = (int)Math.Floor(newF);
                // newF is a fractional source bin index: the shifted frequency divided by df. The
                // square root is never smaller than f, so newF >= ifr and each bin reads from its
                // own position or above. With kx = 0, newF equals ifr exactly, frac is 0 and the
                // bin is copied unchanged. For example, df = 1 MHz, f = 3 MHz and v·kx/4π = 4 MHz
                // give newF = 5, which reads bin 5.
                double frac = newF - iFloor;

                // Sources are limited to bins below halfSamples - 1 so that iFloor + 1 stays
                // inside the positive-frequency half. With samples = 8 only iFloor 0–2 qualify, so
                // at kx = 0 targets 1 and 2 are copied and targets 3 and 4 become zero. iFloor >=
                // 0 always holds here because newF > 0.
                if (iFloor >= 0 && iFloor < halfSamples - 1)
                {
                    Complex val1 = data[ikx, iFloor];
                    Complex val2 = data[ikx, iFloor + 1];
                    // This is linear interpolation between neighbouring bins: frac = 0.25 gives 75
                    // % of bin iFloor and 25 % of bin iFloor + 1.
                    migrated[ikx, ifr] = val1 * (1 - frac) + val2 * frac;
                }
                else
                {
                    migrated[ikx, ifr] = Complex.Zero;
                }
            }
        }

        // skriv tillbaka till data-arrayen
        for (int ikx = 0; ikx < traces; ikx++)
            for (int ifr = 0; ifr < samples; ifr++)
                data[ikx, ifr] = migrated[ikx, ifr];
    }

    // Apply Migration in place in Frequency domain
    public static void ApplyMigration3D(
    Complex[,,] data,
    double samplingFrequencyMHz,
    double traceSpacingXMeters,
    double traceSpacingYMeters,
    double velocity_m_per_ns)
    {
        // Dimensioner: [x, y, z]
        int traceX = data.GetLength(0);
        // 3D form of ApplyMigrationWorking for a [kx, ky, frequency] spectrum. Both spatial axes
        // wrap as in 2D, and the shift uses kx² + ky², so a bin at (kx, ky) is treated like a 2D
        // bin with wavenumber sqrt(kx² + ky²). It takes df and the wrap point from the full array
        // length, unlike ApplyMigration3Dv2 and v3, which take a separate sample count.
        int traceY = data.GetLength(1);
        int samples = data.GetLength(2);

        // Tidssampling -> frekvens
        double dtSec = 1.0 / (samplingFrequencyMHz * 1e6);

        // Traceavstånd i x och y
        double dxMeters = traceSpacingXMeters;
        double dyMeters = traceSpacingYMeters;

        // Hastighet till SI-enhet
        double vMps = velocity_m_per_ns * 1e9;

        // Frekvensupplösning
        double df = 1.0 / (samples * dtSec);

        // Rumsfrekvensupplösning
        double dkx = 2 * Math.PI / (traceX * dxMeters);
        // dkx and dky are computed separately, so unequal trace counts or spacings give different
        // steps. For example, 32 traces at 0.1 m and 16 traces at 0.2 m both give 2π/3.2 ≈ 1.963
        // rad/m.
        double dky = 2 * Math.PI / (traceY * dyMeters);

        int halfTraceX = traceX / 2;
        int halfTraceY = traceY / 2;
        // Here halfSamples comes from the full array length, so bins 1..halfSamples are the
        // positive-frequency targets.
        int halfSamples = samples / 2;

        // Nya arrayen som innehåller migrationsresultatet
        Complex[,,] migrated = new Complex[traceX, traceY, samples];

        // Migration i frekvensdomänen (Stolt-style)
        for (int ikx = 0; ikx < traceX; ikx++)
        {
            // kx centrerat runt noll
            double kx = (ikx <= halfTraceX) ? ikx * dkx : (ikx - traceX) * dkx;

            for (int iky = 0; iky < traceY; iky++)
            {
                // ky centrerat runt noll
                double ky = (iky <= halfTraceY) ? iky * dky : (iky - traceY) * dky;

                for (int ifr = 0; ifr < samples; ifr++)
                {
                    // frekvens centrerad runt noll
                    double f = (ifr <= halfSamples) ? ifr * df : (ifr - samples) * df;

                    // DC-komponent -> hoppa
                    if (f <= 0)
                    {
                        migrated[ikx, iky, ifr] = Complex.Zero;
                        continue;
                    }

                    // Stolt-shift med hastighet, för res x och y.

                    // F(kx, ky, ω) → FStolt(kx, ky, ω) = F(kx, ky, sqrt(ω² + (v/4π)²(kx² + ky²)))
                    double newF = Math.Sqrt(f * f + Math.Pow(vMps / (4 * Math.PI), 2) * (kx * kx + ky * ky)) / df;

                    // Indexering
                    int iFloor = (int)Math.Floor(newF);
                    // In bin units (df = 1), f = 3 and (v/4π)²(kx² + ky²) = 16 give newF = sqrt(9
                    // + 16) = 5, frac = 0. With kx = ky = 0, the bin is copied unchanged.
                    double frac = newF - iFloor;

                    // Same source limit as in 2D: iFloor + 1 <= halfSamples - 1 keeps both reads
                    // in the positive-frequency half.
                    if (iFloor >= 0 && iFloor < halfSamples - 1)
                    {
                        // linjär interpolation i frekvensled
                        Complex val1 = data[ikx, iky, iFloor];
                        Complex val2 = data[ikx, iky, iFloor + 1];
                        migrated[ikx, iky, ifr] = val1 * (1 - frac) + val2 * frac;
                    }
                    else
                    {
                        migrated[ikx, iky, ifr] = Complex.Zero;
                    }
                }
            }
        }

        // skriv tillbaka till data-arrayen
        for (int ikx = 0; ikx < traceX; ikx++)
            for (int iky = 0; iky < traceY; iky++)
                for (int ifr = 0; ifr < samples; ifr++)
                    data[ikx, iky, ifr] = migrated[ikx, iky, ifr];
    }
    /// <summary>
    /// Copies one row of a 2D Complex array into a new array of length GetLength(1). row must be
    /// below GetLength(0), or the indexer throws.
    /// </summary>
    private static Complex[] GetRow(Complex[,] array, int row)
    {
        int cols = array.GetLength(1);
        Complex[] result = new Complex[cols];
        for (int i = 0; i < cols; i++) result[i] = array[row, i];
        return result;
    }

    // Linjär interpolation av komplexa värden längs en stigande axel
    private static Complex LinearInterpComplex(double[] x, Complex[] y, double xval)
    {
        // Requires x to be ascending, non-empty and as long as y. Values outside [x[0], x[n-1]]
        // are clamped to the end values, not extrapolated.
        int n = x.Length;
        if (xval <= x[0]) return y[0];
        if (xval >= x[n - 1]) return y[n - 1];

        // A linear scan finds the last idx with x[idx] <= xval. For x = {0, 1, 2} and xval = 1.5,
        // idx stops at 1 and frac = 0.5, so the result is the mean of y[1] and y[2].
        int idx = 0;
        while (idx < n - 1 && xval >= x[idx + 1]) idx++;

        double frac = (xval - x[idx]) / (x[idx + 1] - x[idx]);
        return y[idx] * (1 - frac) + y[idx + 1] * frac;
    }

    /// <summary>
    /// 2D migration with a Hann taper along time applied before the forward FFTs; the FFT passes
    /// run under Parallel.For. numberOfOriginalSamples is used only in the final divisor. The
    /// window spans the full, possibly padded, length numSamples.
    /// </summary>
    public static float[,] MigrateWithFFTHann(
    float[,] input,
    int numberOfOriginalSamples,
    double samplingFrequencyMHz,
    double traceSpacingMeters,
    double velocity_m_per_ns)
    {
        int numTraces = input.GetLength(0);
        int numSamples = input.GetLength(1);

        // Hanning-fönster längs tid (kolumner)
        double[] hann = new double[numSamples];
        // The window is zero at both ends; numSamples = 5 gives 0, 0.5, 1, 0.5, 0. With numSamples
        // = 1 the division is 0/0 and the weight is NaN.
        for (int t = 0; t < numSamples; t++)
            hann[t] = 0.5 * (1 - Math.Cos(2.0 * Math.PI * t / (numSamples - 1)));

        // Data i Complex
        Complex[,] data = new Complex[numTraces, numSamples];
        for (int i = 0; i < numTraces; i++)
            for (int j = 0; j < numSamples; j++)
                data[i, j] = new Complex(input[i, j] * hann[j], 0);

        // FFT rader (tid) i parallel
        Parallel.For(0, numTraces, i =>
        {
            // Each iteration owns one row and its own buffer, so rows are transformed concurrently
            // without locks. Parallel.For returns only after every row is done, and the column
            // pass depends on that.
            Complex[] row = new Complex[numSamples];
            for (int j = 0; j < numSamples; j++) row[j] = data[i, j];
            Fourier.Forward(row, FourierOptions.NoScaling);
            for (int j = 0; j < numSamples; j++) data[i, j] = row[j];
        });

        // FFT kolumner (rum) i parallel
        Parallel.For(0, numSamples, j =>
        {
            // Column FFTs read one bin from every row, so they start only after the row pass has
            // completely finished.
            Complex[] col = new Complex[numTraces];
            for (int i = 0; i < numTraces; i++) col[i] = data[i, j];
            Fourier.Forward(col, FourierOptions.NoScaling);
            for (int i = 0; i < numTraces; i++) data[i, j] = col[i];
        });

        // Migration på frekvensdomänen
        ApplyMigrationWorking(data, samplingFrequencyMHz, traceSpacingMeters, velocity_m_per_ns);

        // IFFT kolumner i parallel
        Parallel.For(0, numSamples, j =>
        {
            // Migration has zeroed the negative frequencies, so after the inverse passes the
            // time-domain data is complex; only its real part is kept below.
            Complex[] col = new Complex[numTraces];
            for (int i = 0; i < numTraces; i++) col[i] = data[i, j];
            Fourier.Inverse(col, FourierOptions.NoScaling);
            for (int i = 0; i < numTraces; i++) data[i, j] = col[i];
        });

        // IFFT rader i parallel
        Parallel.For(0, numTraces, i =>
        {
            Complex[] row = new Complex[numSamples];
            for (int j = 0; j < numSamples; j++) row[j] = data[i, j];
            Fourier.Inverse(row, FourierOptions.NoScaling);
            for (int j = 0; j < numSamples; j++) data[i, j] = row[j];
        });

        // Normalisera
        float[,] result = new float[numTraces, numSamples];
        // For example, 300 traces padded from 400 to 512 samples are divided by 300·400 = 120 000
        // instead of 300·512 = 153 600. Values therefore come out 512/400 = 1.28 times larger than
        // with a full-length divisor.
        double norm = numTraces * numberOfOriginalSamples;  //samples är NextPow2 - dela med originalsamples
        for (int i = 0; i < numTraces; i++)
            for (int j = 0; j < numSamples; j++)
                result[i, j] = (float)(data[i, j].Real / norm);

        return result;
    }

    /// <summary>
    /// Same pipeline as MigrateWithFFTHann, but tapered in both directions: each sample is weighted
    /// by a time Hann window and by a trace Hann window.
    /// </summary>
    public static float[,] MigrateWithFFThann2(
    float[,] input,
    int numberOfOriginalSamples,
    double samplingFrequencyMHz,
    double traceSpacingMeters,
    double velocity_m_per_ns)
    {
        int numTraces = input.GetLength(0);

        int numSamples = input.GetLength(1);

        // Hanning-fönster längs tid (kolumner)
        double[] hannTime = new double[numSamples];
        for (int t = 0; t < numSamples; t++)
            hannTime[t] = 0.5 * (1 - Math.Cos(2.0 * Math.PI * t / (numSamples - 1)));

        // Hanning-fönster längs rum (rader)
        double[] hannSpace = new double[numTraces];
        // The trace window is built the same way over numTraces, so the first and last traces get
        // weight 0 and contribute nothing to the spectrum. numTraces = 1 gives a NaN weight.
        for (int tr = 0; tr < numTraces; tr++)
            hannSpace[tr] = 0.5 * (1 - Math.Cos(2.0 * Math.PI * tr / (numTraces - 1)));

        // Data i Complex med dubbelt fönster
        Complex[,] data = new Complex[numTraces, numSamples];
        // The two windows multiply. On a 5×5 grid, the centre trace at its centre sample keeps
        // weight 1, while a sample at 0.5 on a trace at 0.5 ends up at 0.25.
        for (int i = 0; i < numTraces; i++)
            for (int j = 0; j < numSamples; j++)
                data[i, j] = new Complex(input[i, j] * hannTime[j] * hannSpace[i], 0);

        // FFT rader (tid) i parallel
        Parallel.For(0, numTraces, i =>
        {
            Complex[] row = new Complex[numSamples];
            for (int j = 0; j < numSamples; j++) row[j] = data[i, j];
            Fourier.Forward(row, FourierOptions.NoScaling);
            for (int j = 0; j < numSamples; j++) data[i, j] = row[j];
        });

        // FFT kolumner (rum) i parallel
        Parallel.For(0, numSamples, j =>
        {
            Complex[] col = new Complex[numTraces];
            for (int i = 0; i < numTraces; i++) col[i] = data[i, j];
            Fourier.Forward(col, FourierOptions.NoScaling);
            for (int i = 0; i < numTraces; i++) data[i, j] = col[i];
        });

        // Migration på frekvensdomänen
        ApplyMigrationWorking(data, samplingFrequencyMHz, traceSpacingMeters, velocity_m_per_ns);

        // IFFT kolumner i parallel
        Parallel.For(0, numSamples, j =>
        {
            Complex[] col = new Complex[numTraces];
            for (int i = 0; i < numTraces; i++) col[i] = data[i, j];
            Fourier.Inverse(col, FourierOptions.NoScaling);
            for (int i = 0; i < numTraces; i++) data[i, j] = col[i];
        });

        // IFFT rader i parallel
        Parallel.For(0, numTraces, i =>
        {
            Complex[] row = new Complex[numSamples];
            for (int j = 0; j < numSamples; j++) row[j] = data[i, j];
            Fourier.Inverse(row, FourierOptions.NoScaling);
            for (int j = 0; j < numSamples; j++) data[i, j] = row[j];
        });

        // Normalisering
        float[,] result = new float[numTraces, numSamples];
        // The windows are not divided back out, so edge traces and edge samples stay attenuated in
        // the output.
        double norm = numTraces * numberOfOriginalSamples;  //samples är NextPow2 - dela med originalsamples
        for (int i = 0; i < numTraces; i++)
            for (int j = 0; j < numSamples; j++)
                result[i, j] = (float)(data[i, j].Real / norm);

        return result;
    }

    /// <summary>
    /// 2D migration with no window and parallel FFT passes. It normalizes by the full array size
    /// traces×samples, so any padded samples are included in the divisor.
    /// </summary>
    public static float[,] MigrateWithFFT(
    float[,] input,
    double samplingFrequencyMHz,
    double traceSpacingMeters,
    double velocity_m_per_ns)
    {
        int numTraces = input.GetLength(0);
        int numSamples = input.GetLength(1);

        // Konvertera till Complex
        Complex[,] data = new Complex[numTraces, numSamples];
        for (int i = 0; i < numTraces; i++)
            for (int j = 0; j < numSamples; j++)
                data[i, j] = new Complex(input[i, j], 0);

        // Time FFTs run in parallel; each iteration touches only row i of data.
        Parallel.For(0, numTraces, i =>
        {
            Complex[] row = new Complex[numSamples];
            for (int j = 0; j < numSamples; j++) row[j] = data[i, j];
            Fourier.Forward(row, FourierOptions.NoScaling);
            for (int j = 0; j < numSamples; j++) data[i, j] = row[j];
        });

        // Trace-axis FFTs need every row finished, which the blocking Parallel.For above
        // guarantees.
        Parallel.For(0, numSamples, j =>
        {
            Complex[] col = new Complex[numTraces];
            for (int i = 0; i < numTraces; i++) col[i] = data[i, j];
            Fourier.Forward(col, FourierOptions.NoScaling);
            for (int i = 0; i < numTraces; i++) data[i, j] = col[i];
        });

        // The spectrum is rewritten in place; afterwards only positive-frequency bins can be
        // non-zero.
        ApplyMigrationWorking(data, samplingFrequencyMHz, traceSpacingMeters, velocity_m_per_ns);

        // The inverse runs columns first, then rows, mirroring the forward passes.
        Parallel.For(0, numSamples, j =>
        {
            Complex[] col = new Complex[numTraces];
            for (int i = 0; i < numTraces; i++) col[i] = data[i, j];
            Fourier.Inverse(col, FourierOptions.NoScaling);
            for (int i = 0; i < numTraces; i++) data[i, j] = col[i];
        });

        Parallel.For(0, numTraces, i =>
        {
            Complex[] row = new Complex[numSamples];
            for (int j = 0; j < numSamples; j++) row[j] = data[i, j];
            Fourier.Inverse(row, FourierOptions.NoScaling);
            for (int j = 0; j < numSamples; j++) data[i, j] = row[j];
        });

        // Konvertera tillbaka
        float[,] result = new float[numTraces, numSamples];
        // Divides out the traces×samples factor left by the unscaled transform pair.
        double norm = numTraces * numSamples;
        for (int i = 0; i < numTraces; i++)
            for (int j = 0; j < numSamples; j++)
                result[i, j] = (float)(data[i, j].Real / norm);

        return result;
    }
    /// <summary>
    /// Single-threaded form of MigrateWithFFT with the same steps and normalization. Each row and
    /// column transform is computed independently in both, so the results are the same.
    /// </summary>
    public static float[,] MigrateWithFFTNoParallel(
    float[,] input,
    double samplingFrequencyMHz,
    double traceSpacingMeters,
    double velocity_m_per_ns)
    {
        int traces = input.GetLength(0);
        int samples = input.GetLength(1);

        // Konvertera till Complex
        Complex[,] data = new Complex[traces, samples];
        for (int i = 0; i < traces; i++)
            for (int j = 0; j < samples; j++)
                data[i, j] = new Complex(input[i, j], 0);

        // FFT alla rader (tid)
        for (int i = 0; i < traces; i++)
        {
            // A fresh buffer is allocated for every row and column in this method.
            Complex[] row = new Complex[samples];
            for (int j = 0; j < samples; j++) row[j] = data[i, j];
            Fourier.Forward(row, FourierOptions.NoScaling);
            for (int j = 0; j < samples; j++) data[i, j] = row[j];
        }

        // FFT alla kolumner (rum)
        for (int j = 0; j < samples; j++)
        {
            Complex[] col = new Complex[traces];
            for (int i = 0; i < traces; i++) col[i] = data[i, j];
            Fourier.Forward(col, FourierOptions.NoScaling);
            for (int i = 0; i < traces; i++) data[i, j] = col[i];
        }

        // Migration i kx–f domänen
        ApplyMigrationWorking(data, samplingFrequencyMHz, traceSpacingMeters, velocity_m_per_ns);

        // IFFT kolumner (rum)
        for (int j = 0; j < samples; j++)
        {
            // The inverse starts along traces, reversing the forward order.
            Complex[] col = new Complex[traces];
            for (int i = 0; i < traces; i++) col[i] = data[i, j];
            Fourier.Inverse(col, FourierOptions.NoScaling);
            for (int i = 0; i < traces; i++) data[i, j] = col[i];
        }

        // IFFT alla rader (tid)
        for (int i = 0; i < traces; i++)
        {
            Complex[] row = new Complex[samples];
            for (int j = 0; j < samples; j++) row[j] = data[i, j];
            Fourier.Inverse(row, FourierOptions.NoScaling);
            for (int j = 0; j < samples; j++) data[i, j] = row[j];
        }

        // Konvertera tillbaka (realdelen)
        float[,] result = new float[traces, samples];
        double norm = traces * samples;
        for (int i = 0; i < traces; i++)
            for (int j = 0; j < samples; j++)
                result[i, j] = (float)(data[i, j].Real / norm);

        return result;
    }

    /// <summary>
    /// 3D migration of an [x, y, time] volume. It runs forward FFTs along time, then x, then y,
    /// applies the Stolt remap from ApplyMigration3Dv2, and runs inverse FFTs along y, x and time.
    /// There is no data mask, so every trace position goes through all passes.
    /// </summary>
    public static float[,,] Migrate3DWithFFT(
    float[,,] input, // Original insignal
    double samplingFrequencyMHz, // Samplingsfrekvens i MHz
    double traceSpacingXMeters, // Hur långt ifrån nästa spår i x-led
    double traceSpacingYMeters, // Hur långt ifrån nästa spår i y-led
    double velocity_m_per_ns) // hastighet m/ns
    {
        int numTracesX = input.GetLength(0); // Antal trace x-led
        int numTracesY = input.GetLength(1); // Antal trace y-led
        int numSamples = input.GetLength(2); // Antal "kliv" i z för varje trace

        // Konvertera till Complex
        Complex[,,] data = new Complex[numTracesX, numTracesY, numSamples];
        for (int i = 0; i < numTracesX; i++)
            for (int j = 0; j < numTracesY; j++)
                for (int k = 0; k < numSamples; k++)
                    data[i, j, k] = new Complex(input[i, j, k], 0);

        // Paralelisering FFT
        // FFT i Z i parallel
        Parallel.For(0, numTracesX, i =>
        {
            // Nested Parallel.For over x and y, in which each (i, j) pair owns one time series, so
            // inner iterations never share data. The outer call returns only when all inner loops
            // have finished.
            Parallel.For(0, numTracesY, j =>
            {
                // FFT alla Z för denna trace i parallel
                Complex[] row = new Complex[numSamples];
                for (int k = 0; k < numSamples; k++) row[k] = data[i, j, k];
                Fourier.Forward(row, FourierOptions.NoScaling);
                for (int k = 0; k < numSamples; k++) data[i, j, k] = row[k];
            });
        });

        // FFT längs X i parallel
        Parallel.For(0, numTracesY, j =>
        {
            // Each (j, k) pair owns the x-line data[*, j, k]. The time pass must be complete
            // first, because this line mixes the spectra of numTracesX traces.
            Parallel.For(0, numSamples, k =>
            {
                Complex[] col = new Complex[numTracesX];
                for (int i = 0; i < numTracesX; i++) col[i] = data[i, j, k];
                Fourier.Forward(col, FourierOptions.NoScaling);
                for (int i = 0; i < numTracesX; i++) data[i, j, k] = col[i];
            });
        });

        // FFT längs Y i parallel
        Parallel.For(0, numTracesX, i =>
        {
            // The y pass comes after x; the order of the spatial passes does not change the 3D
            // DFT.
            Parallel.For(0, numSamples, k =>
            {
                Complex[] col = new Complex[numTracesY];
                for (int j = 0; j < numTracesY; j++) col[j] = data[i, j, k];
                Fourier.Forward(col, FourierOptions.NoScaling);
                for (int j = 0; j < numTracesY; j++) data[i, j, k] = col[j];
            });
        });

        // numSamples is passed as numOriginalSamples. Frequency step, wrap point and DC cutoff in
        // the migration all come from it.
        ApplyMigration3Dv2(data, samplingFrequencyMHz, traceSpacingXMeters, traceSpacingYMeters, velocity_m_per_ns, numSamples);

        // IFFT längs Y i parallel
        Parallel.For(0, numTracesX, i =>
        {
            // The inverse runs along y first, reversing the forward order.
            Parallel.For(0, numSamples, k =>
            {
                Complex[] col = new Complex[numTracesY];
                for (int j = 0; j < numTracesY; j++) col[j] = data[i, j, k];
                Fourier.Inverse(col, FourierOptions.NoScaling);
                for (int j = 0; j < numTracesY; j++) data[i, j, k] = col[j];
            });
        });

        // IFFT längs X i parallel
        Parallel.For(0, numTracesY, j =>
        {
            Parallel.For(0, numSamples, k =>
            {
                Complex[] col = new Complex[numTracesX];
                for (int i = 0; i < numTracesX; i++) col[i] = data[i, j, k];
                Fourier.Inverse(col, FourierOptions.NoScaling);
                for (int i = 0; i < numTracesX; i++) data[i, j, k] = col[i];
            });
        });

        // IFFT i Z i parallel
        Parallel.For(0, numTracesX, i =>
        {
            Parallel.For(0, numTracesY, j =>
            {
                Complex[] row = new Complex[numSamples];
                for (int k = 0; k < numSamples; k++) row[k] = data[i, j, k];
                Fourier.Inverse(row, FourierOptions.NoScaling);
                for (int k = 0; k < numSamples; k++) data[i, j, k] = row[k];
            });
        });

        //Normalisera
        float[,,] result = new float[numTracesX, numTracesY, numSamples];
        // For example, 32×32 traces of 512 samples are divided by 524 288, the factor left by
        // three unscaled forward and three unscaled inverse passes.
        double norm = numTracesX * numTracesY * numSamples; // samples är alltid nextpow2
        for (int i = 0; i < numTracesX; i++)
            for (int j = 0; j < numTracesY; j++)
                for (int k = 0; k < numSamples; k++)
                    result[i, j, k] = (float)(data[i, j, k].Real / norm);

        return result;
    }

    /// <summary>
    /// Parallel form of ApplyMigration3Dv2 with identical arithmetic; only the kx loop runs on the
    /// thread pool. numOriginalSamples sets df, the frequency wrap point and halfSamples, while
    /// numZ sets how many bins are written. Migrate3DWithFFT_Safe passes the full length, so the
    /// two are equal there.
    /// </summary>
    public static void ApplyMigration3Dv3(
    Complex[,,] data,
    double samplingFrequencyMHz,
    double traceSpacingXMeters,
    double traceSpacingYMeters,
    double velocity_m_per_ns,
    int numOriginalSamples)
    {
        // Dimensioner: [x, y, z] efter padding (NextPow2)
        int numTracesX = data.GetLength(0);
        int numTracesY = data.GetLength(1);
        int numZ = data.GetLength(2);

        // Parallelliserad version

        // --- Fysiksteg ---
        double dt = 1.0 / (samplingFrequencyMHz * 1e6); // tidssampling ->frekvens
        double dxMeters = traceSpacingXMeters; // traceavstånd i x
        double dyMeters = traceSpacingYMeters; // traceavstånd i y
        double velocity = velocity_m_per_ns * 1e9; // hastighet till SI-enhet

        // --- Frekvensupplösning f = 1 / (numOriginalSamples * dt) ---
        double df = 1.0 / (numOriginalSamples * dt);

        // --- Rumsfrekvensen dΩ = 2π / (N * dh) ---
        double dkx = 2 * Math.PI / (numTracesX * dxMeters);
        // kx and ky are angular wavenumbers in rad/m, as in the 2D method.
        double dky = 2 * Math.PI / (numTracesY * dyMeters);

        // halfSamples comes from numOriginalSamples. When that equals numZ the layout is the usual
        // FFT one: numZ = 8 gives 0..4·df for bins 0–4 and -3..-1·df for bins 5–7.
        int halfSamples = numOriginalSamples / 2;

        // Nya arrayen som innehåller migrationsresultatet
        Complex[,,] migrated = new Complex[numTracesX, numTracesY, numZ];

        // Caps concurrency at one below the processor count, with a minimum of 1. On a single-core
        // machine, at most one iteration runs at a time.
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
        };
        // Migration i frekvensdomänen med stolt FK Migration 
        Parallel.For(0, numTracesX, options, ikx =>
        {
            // Each ikx iteration writes only the slab migrated[ikx, *, *] and only reads data, so
            // iterations cannot race. data is overwritten only after Parallel.For has returned.
            double kx = (ikx <= numTracesX / 2) ? ikx * dkx : (ikx - numTracesX) * dkx;

            for (int iky = 0; iky < numTracesY; iky++)
            {
                // ky wraps like kx: with numTracesY = 4, bins 0–2 are 0, dky, 2·dky and bin 3 is
                // -dky.
                double ky = (iky <= numTracesY / 2) ? iky * dky : (iky - numTracesY) * dky;

                for (int iz = 0; iz < numZ; iz++)
                {
                    // frekvens centrerad runt noll
                    double kz = (iz <= halfSamples) ? iz * df : (iz - numOriginalSamples) * df;

                    // DC-komponent -> hoppa
                    if (kz <= 0)
                    {
                        migrated[ikx, iky, iz] = Complex.Zero;
                        continue;
                    }

                    // Stolt-shift med hastighet, för res x och y.
                    // F(kx, ky, ω) → FStolt(kx, ky, ω) = F(kx, ky, sqrt(ω² + (v/4π)²(kx² + ky²)))
                    double newF = Math.Sqrt(kz * kz + Math.Pow(velocity / (4 * Math.PI), 2) * (kx * kx + ky * ky)) / df;

                    // Indexering
                    int iFloor = (int)Math.Floor(newF);
                    // kz holds a frequency in Hz from the loop index, not a wavenumber; newF is
                    // that frequency after the Stolt shift, expressed in bins.
                    double frac = newF - iFloor;

                    // Only source indices below halfSamples - 1 are used, so interpolation reads
                    // from the positive-frequency half. Anything mapped higher is zeroed.
                    if (iFloor >= 0 && iFloor < halfSamples - 1)
                    {
                        // linjär interpolation i frekvensled
                        Complex val1 = data[ikx, iky, iFloor];
                        Complex val2 = data[ikx, iky, iFloor + 1];
                        migrated[ikx, iky, iz] = val1 * (1 - frac) + val2 * frac;
                    }
                    else
                    {
                        migrated[ikx, iky, iz] = Complex.Zero;
                    }
                }
            }
        });

        // skriv tillbaka paddade till data-arrayen
        for (int ikx = 0; ikx < numTracesX; ikx++)
            for (int iky = 0; iky < numTracesY; iky++)
                for (int iz = 0; iz < numZ; iz++)
                    data[ikx, iky, iz] = migrated[ikx, iky, iz];
    }



    /// <summary>
    /// Sequential remap used by Migrate3DWithFFT, Migrate3DWithFFT_SafeOld and
    /// Migrate3DWithFFT_Safe_NoParallel. It writes every bin of a new array and copies that array
    /// back, so the caller's data is replaced in place.
    /// </summary>
    public static void ApplyMigration3Dv2(
    Complex[,,] data,
    double samplingFrequencyMHz,
    double traceSpacingXMeters,
    double traceSpacingYMeters,
    double velocity_m_per_ns,
    int numOriginalSamples)
    {
        // Dimensioner: [x, y, z] efter padding (NextPow2)
        int numTracesX = data.GetLength(0);
        int numTracesY = data.GetLength(1);
        int numZ = data.GetLength(2);

        // --- Fysiksteg ---
        double dt = 1.0 / (samplingFrequencyMHz * 1e6); // tidssampling ->frekvens
        double dxMeters = traceSpacingXMeters; // traceavstånd i x
        double dyMeters = traceSpacingYMeters; // traceavstånd i y
        double velocity = velocity_m_per_ns * 1e9; // hastighet till SI-enhet

        // --- Frekvensupplösning f = 1 / (numOriginalSamples * dt) ---
        double df = 1.0 / (numOriginalSamples * dt);

        // --- Rumsfrekvensen dΩ = 2π / (N * dh) ---
        double dkx = 2 * Math.PI / (numTracesX * dxMeters);
        double dky = 2 * Math.PI / (numTracesY * dyMeters);

        int halfSamples = numOriginalSamples / 2;

        // Nya arrayen som innehåller migrationsresultatet
        Complex[,,] migrated = new Complex[numTracesX, numTracesY, numZ];

        // Migration i frekvensdomänen med stolt FK Migration 
        for (int ikx = 0; ikx < numTracesX; ikx++)
        {
            double kx = (ikx <= numTracesX / 2) ? ikx * dkx : (ikx - numTracesX) * dkx;

            for (int iky = 0; iky < numTracesY; iky++)
            {
                double ky = (iky <= numTracesY / 2) ? iky * dky : (iky - numTracesY) * dky;

                // Bins with zero or negative frequency are zeroed, so after this call only bins
                // 1..halfSamples can be non-zero.
                for (int iz = 0; iz < numZ; iz++)
                {
                    // frekvens centrerad runt noll
                    double kz = (iz <= halfSamples) ? iz * df : (iz - numOriginalSamples) * df;

                    // DC-komponent -> hoppa
                    if (kz <= 0)
                    {
                        migrated[ikx, iky, iz] = Complex.Zero;
                        continue;
                    }

                    // Stolt-shift med hastighet, för res x och y.
                    // F(kx, ky, ω) → FStolt(kx, ky, ω) = F(kx, ky, sqrt(ω² + (v/4π)²(kx² + ky²)))
                    double newF = Math.Sqrt(kz * kz + Math.Pow(velocity / (4 * Math.PI), 2) * (kx * kx + ky * ky)) / df;

                    // Indexering
                    int iFloor = (int)Math.Floor(newF);
                    // With df = 2 MHz, a 10 MHz bin where (v/4π)²(kx² + ky²) = 44 MHz² maps to
                    // sqrt(100 + 44) = 12 MHz. That gives newF = 6, so the bin takes source bin 6
                    // with frac 0.
                    double frac = newF - iFloor;

                    // Only source indices below halfSamples - 1 are used, so interpolation reads
                    // from the positive-frequency half. Anything mapped higher is zeroed.
                    if (iFloor >= 0 && iFloor < halfSamples - 1)
                    {
                        // linjär interpolation i frekvensled
                        Complex val1 = data[ikx, iky, iFloor];
                        Complex val2 = data[ikx, iky, iFloor + 1];
                        migrated[ikx, iky, iz] = val1 * (1 - frac) + val2 * frac;
                    }
                    else
                    {
                        migrated[ikx, iky, iz] = Complex.Zero;
                    }
                }
            }
        }

        // skriv tillbaka paddade till data-arrayen
        for (int ikx = 0; ikx < numTracesX; ikx++)
            for (int iky = 0; iky < numTracesY; iky++)
                for (int iz = 0; iz < numZ; iz++)
                    data[ikx, iky, iz] = migrated[ikx, iky, iz];
    }
    /// <summary>
    /// Same remap as ApplyMigration3Dv2, except the input spectrum is multiplied by a tapered
    /// weight over the bin index before interpolation.
    /// </summary>
    public static void ApplyMigration3Dv2WithHann(
    Complex[,,] data,
    double samplingFrequencyMHz,
    double traceSpacingXMeters,
    double traceSpacingYMeters,
    double velocity_m_per_ns,
    int numOriginalSamples)
    {
        // Dimensioner: [x, y, z] efter padding (NextPow2)
        int numTracesX = data.GetLength(0);
        int numTracesY = data.GetLength(1);
        int numZ = data.GetLength(2);

        // --- Fysiksteg ---
        double dt = 1.0 / (samplingFrequencyMHz * 1e6); // tidssampling ->frekvens
        double dxMeters = traceSpacingXMeters; // traceavstånd i x
        double dyMeters = traceSpacingYMeters; // traceavstånd i y
        double velocity = velocity_m_per_ns * 1e9; // hastighet till SI-enhet

        // --- Frekvensupplösning f = 1 / (numOriginalSamples * dt) ---
        double df = 1.0 / (numOriginalSamples * dt);

        // --- Rumsfrekvensen dΩ = 2π / (N * dh) ---
        double dkx = 2 * Math.PI / (numTracesX * dxMeters);
        double dky = 2 * Math.PI / (numTracesY * dyMeters);

        int halfSamples = numOriginalSamples / 2;

        // Nya arrayen som innehåller migrationsresultatet
        Complex[,,] migrated = new Complex[numTracesX, numTracesY, numZ];

        // Hanning-taper längs z-index
        double[] hannWindow = new double[numZ];
        double taperFraction = 0.1; // 10 % taper i varje ände
        // taperSamples is truncated, so numZ = 64 gives 6 bins per end. With numZ below 10 it is
        // 0, neither taper branch can match, and every weight is 1.
        int taperSamples = (int)(numZ * taperFraction);

        // The weights rise as a half cosine over the first taperSamples bins, fall as its mirror
        // over the last taperSamples bins, and are 1 in between. With numZ = 64 (taper 6), iz = 63
        // gets 0 and iz = 58 gets about 0.93.
        for (int iz = 0; iz < numZ; iz++)
        {
            // On the rising edge with taperSamples = 6, iz = 0 gets 0 and iz = 3 gets 0.5.
            if (iz < taperSamples)
            {
                // Stigande fönster
                hannWindow[iz] = 0.5 * (1 - Math.Cos(Math.PI * iz / taperSamples));
            }
            else if (iz > numZ - taperSamples - 1)
            {
                // Avtagande fönster
                hannWindow[iz] = 0.5 * (1 - Math.Cos(Math.PI * (numZ - 1 - iz) / taperSamples));
            }
            else
            {
                // Mitten oförändrad
                hannWindow[iz] = 1.0;
            }
        }
        // Migration i frekvensdomänen med stolt FK Migration 
        for (int ikx = 0; ikx < numTracesX; ikx++)
        {
            double kx = (ikx <= numTracesX / 2) ? ikx * dkx : (ikx - numTracesX) * dkx;

            for (int iky = 0; iky < numTracesY; iky++)
            {
                double ky = (iky <= numTracesY / 2) ? iky * dky : (iky - numTracesY) * dky;

                for (int iz = 0; iz < numZ; iz++)
                {
                    // frekvens centrerad runt noll
                    double kz = (iz <= halfSamples) ? iz * df : (iz - numOriginalSamples) * df;

                    // DC-komponent -> hoppa
                    if (kz <= 0)
                    {
                        migrated[ikx, iky, iz] = Complex.Zero;
                        continue;
                    }

                    // Stolt-shift med hastighet, för res x och y.
                    // F(kx, ky, ω) → FStolt(kx, ky, ω) = F(kx, ky, sqrt(ω² + (v/4π)²(kx² + ky²)))
                    double newF = Math.Sqrt(kz * kz + Math.Pow(velocity / (4 * Math.PI), 2) * (kx * kx + ky * ky)) / df;

                    // Indexering
                    int iFloor = (int)Math.Floor(newF);
                    double frac = newF - iFloor;

                    // Only source indices below halfSamples - 1 are used, so interpolation reads
                    // from the positive-frequency half. Anything mapped higher is zeroed.
                    if (iFloor >= 0 && iFloor < halfSamples - 1)
                    {
                        // linjär interpolation i frekvensled, viktad med fönstret
                        Complex val1 = data[ikx, iky, iFloor] * hannWindow[iFloor];
                        // The weights follow the source bins, not the target. With taper 6, any
                        // target whose shifted frequency lands at source bin 2 is scaled by 0.25,
                        // however far it moved.
                        Complex val2 = data[ikx, iky, iFloor + 1] * hannWindow[iFloor + 1];
                        migrated[ikx, iky, iz] = val1 * (1 - frac) + val2 * frac;
                    }
                    else
                    {
                        migrated[ikx, iky, iz] = Complex.Zero;
                    }
                }
            }
        }

        // skriv tillbaka paddade till data-arrayen
        for (int ikx = 0; ikx < numTracesX; ikx++)
            for (int iky = 0; iky < numTracesY; iky++)
                for (int iz = 0; iz < numZ; iz++)
                    data[ikx, iky, iz] = migrated[ikx, iky, iz];
    }


    /// <summary>
    /// 3D migration with an [x, y] mask. Traces where hasData is false start as zeros, skip both
    /// time-axis FFTs and stay zero in the result, while the spatial FFTs and the remap still run
    /// over the full grid with those positions as zeros. hasData must be at least
    /// numTracesX×numTracesY. It returns a new array and uses the parallel ApplyMigration3Dv3.
    /// </summary>
    public static float[,,] Migrate3DWithFFT_Safe(
    float[,,] input,
    bool[,] hasData,
    double samplingFrequencyMHz,
    double traceSpacingXMeters,
    double traceSpacingYMeters,
    double velocity_m_per_ns)
    {
        int numTracesX = input.GetLength(0);
        int numTracesY = input.GetLength(1);
        int numSamples = input.GetLength(2);

        // Default Complex values are zero, so masked traces need no explicit fill.
        Complex[,,] data = new Complex[numTracesX, numTracesY, numSamples];

        // Initiera Complex-arrayen
        for (int i = 0; i < numTracesX; i++)
            for (int j = 0; j < numTracesY; j++)
                if (hasData[i, j])
                    for (int k = 0; k < numSamples; k++)
                        data[i, j, k] = new Complex(input[i, j, k], 0);

        // Skapa thread-lokala buffertar
        var tempT = new ThreadLocal<Complex[]>(() => new Complex[numSamples]);
        // Each worker thread gets one buffer per axis, created on first use and reused across
        // iterations. Every use overwrites the whole buffer before the FFT, so values never carry
        // over between lines. Each buffer's length must match the axis it is used for.
        var tempX = new ThreadLocal<Complex[]>(() => new Complex[numTracesX]);
        var tempY = new ThreadLocal<Complex[]>(() => new Complex[numTracesY]);

        // FFT i Z
        Parallel.For(0, numTracesX * numTracesY, index =>
        {
            // index runs over all x·y pairs in row-major order; with numTracesY = 5, index 12
            // gives i = 2, j = 2.
            int i = index / numTracesY;
            int j = index % numTracesY;
            // Skipping a masked trace changes nothing in this pass, because its spectrum would be
            // all zeros anyway.
            if (!hasData[i, j]) return;

            Complex[] row = tempT.Value;
            for (int k = 0; k < numSamples; k++) row[k] = data[i, j, k];
            Fourier.Forward(row, FourierOptions.NoScaling);
            for (int k = 0; k < numSamples; k++) data[i, j, k] = row[k];
        });

        // FFT längs X (för varje Y och Z)
        Parallel.For(0, numTracesY * numSamples, index =>
        {
            // (y, time-bin) pairs are flattened the same way, and each index owns the x-line
            // data[*, j, k].
            int j = index / numSamples;
            int k = index % numSamples;
            Complex[] col = tempX.Value;
            for (int i = 0; i < numTracesX; i++) col[i] = data[i, j, k];
            Fourier.Forward(col, FourierOptions.NoScaling);
            for (int i = 0; i < numTracesX; i++) data[i, j, k] = col[i];
        });

        // FFT längs Y (för varje X och Z)
        Parallel.For(0, numTracesX * numSamples, index =>
        {
            // Each index owns the y-line data[i, *, k], transformed in the numTracesY-long buffer.
            int i = index / numSamples;
            int k = index % numSamples;
            Complex[] col = tempY.Value;
            for (int j = 0; j < numTracesY; j++) col[j] = data[i, j, k];
            Fourier.Forward(col, FourierOptions.NoScaling);
            for (int j = 0; j < numTracesY; j++) data[i, j, k] = col[j];
        });

        // Migration med Stolt FK i X och Y
        ApplyMigration3Dv3(data, samplingFrequencyMHz, traceSpacingXMeters, traceSpacingYMeters, velocity_m_per_ns, numSamples);

        // IFFT längs Y
        Parallel.For(0, numTracesX * numSamples, index =>
        {
            // The inverse passes mirror the forward ones in reverse order and reuse the same
            // thread-local buffers.
            int i = index / numSamples;
            int k = index % numSamples;
            Complex[] col = tempY.Value;
            for (int j = 0; j < numTracesY; j++) col[j] = data[i, j, k];
            Fourier.Inverse(col, FourierOptions.NoScaling);
            for (int j = 0; j < numTracesY; j++) data[i, j, k] = col[j];
        });

        // IFFT längs X
        Parallel.For(0, numTracesY * numSamples, index =>
        {
            int j = index / numSamples;
            int k = index % numSamples;
            Complex[] col = tempX.Value;
            for (int i = 0; i < numTracesX; i++) col[i] = data[i, j, k];
            Fourier.Inverse(col, FourierOptions.NoScaling);
            for (int i = 0; i < numTracesX; i++) data[i, j, k] = col[i];
        });

        // IFFT i Z
        Parallel.For(0, numTracesX * numTracesY, index =>
        {
            int i = index / numTracesY;
            int j = index % numTracesY;
            // The spatial passes may have left non-zero values at masked positions. These traces
            // skip the time inverse and are not copied out below, so they stay 0 in the result.
            if (!hasData[i, j]) return;

            Complex[] row = tempT.Value;
            for (int k = 0; k < numSamples; k++) row[k] = data[i, j, k];
            Fourier.Inverse(row, FourierOptions.NoScaling);
            for (int k = 0; k < numSamples; k++) data[i, j, k] = row[k];
        });
        // The parameter is pointed at a new zero array, so the caller's array is left as it was;
        // only unmasked cells are filled.
        input = new float[numTracesX, numTracesY, numSamples];
        // Konvertera tillbaka 
        double norm = numTracesX * numTracesY * numSamples;
        for (int i = 0; i < numTracesX; i++)
            for (int j = 0; j < numTracesY; j++)
                if (hasData[i, j])
                    for (int k = 0; k < numSamples; k++)
                        input[i, j, k] = (float)(data[i, j, k].Real / norm);

        // The per-thread buffers are released after every parallel pass has returned.
        tempT.Dispose();
        tempX.Dispose();
        tempY.Dispose();

        return input;
    }

    /// <summary>
    /// Same masking and pass order as Migrate3DWithFFT_Safe, but with nested Parallel.For loops, a
    /// fresh buffer per line and the sequential ApplyMigration3Dv2. The remap arithmetic is
    /// identical, so the numbers match.
    /// </summary>
    public static float[,,] Migrate3DWithFFT_SafeOld(
    float[,,] input,
    bool[,] hasData,
    double samplingFrequencyMHz,
    double traceSpacingXMeters,
    double traceSpacingYMeters,
    double velocity_m_per_ns)
    {
        int numTracesX = input.GetLength(0);
        int numTracesY = input.GetLength(1);
        int numSamples = input.GetLength(2);

        Complex[,,] data = new Complex[numTracesX, numTracesY, numSamples];

        // Initiera komplex-arrayen
        for (int i = 0; i < numTracesX; i++)
            for (int j = 0; j < numTracesY; j++)
                if (hasData[i, j])
                    for (int k = 0; k < numSamples; k++)
                        data[i, j, k] = new Complex(input[i, j, k], 0);

        // FFT i Z-axeln
        Parallel.For(0, numTracesX, i =>
        {
            Parallel.For(0, numTracesY, j =>
            {
                // return inside the lambda ends only this (i, j) iteration.
                if (!hasData[i, j]) return;

                Complex[] row = new Complex[numSamples];
                for (int k = 0; k < numSamples; k++) row[k] = data[i, j, k];
                Fourier.Forward(row, FourierOptions.NoScaling);
                for (int k = 0; k < numSamples; k++) data[i, j, k] = row[k];
            });
        });

        // FFT längs X
        Parallel.For(0, numTracesY, j =>
        {
            Parallel.For(0, numSamples, k =>
            {
                Complex[] col = new Complex[numTracesX];
                for (int i = 0; i < numTracesX; i++) col[i] = data[i, j, k];
                Fourier.Forward(col, FourierOptions.NoScaling);
                for (int i = 0; i < numTracesX; i++) data[i, j, k] = col[i];
            });
        });

        // FFT längs Y
        Parallel.For(0, numTracesX, i =>
        {
            Parallel.For(0, numSamples, k =>
            {
                Complex[] col = new Complex[numTracesY];
                for (int j = 0; j < numTracesY; j++) col[j] = data[i, j, k];
                Fourier.Forward(col, FourierOptions.NoScaling);
                for (int j = 0; j < numTracesY; j++) data[i, j, k] = col[j];
            });
        });

        // Migration med Stolt FK i X och Y
        ApplyMigration3Dv2(data, samplingFrequencyMHz, traceSpacingXMeters, traceSpacingYMeters, velocity_m_per_ns, numSamples);

        // IFFT längs Y
        Parallel.For(0, numTracesX, i =>
        {
            Parallel.For(0, numSamples, k =>
            {
                Complex[] col = new Complex[numTracesY];
                for (int j = 0; j < numTracesY; j++) col[j] = data[i, j, k];
                Fourier.Inverse(col, FourierOptions.NoScaling);
                for (int j = 0; j < numTracesY; j++) data[i, j, k] = col[j];
            });
        });

        // IFFT längs X
        Parallel.For(0, numTracesY, j =>
        {
            Parallel.For(0, numSamples, k =>
            {
                Complex[] col = new Complex[numTracesX];
                for (int i = 0; i < numTracesX; i++) col[i] = data[i, j, k];
                Fourier.Inverse(col, FourierOptions.NoScaling);
                for (int i = 0; i < numTracesX; i++) data[i, j, k] = col[i];
            });
        });

        // IFFT i Z (återställ längs tid)
        Parallel.For(0, numTracesX, i =>
        {
            Parallel.For(0, numTracesY, j =>
            {
                if (!hasData[i, j]) return;

                Complex[] row = new Complex[numSamples];
                for (int k = 0; k < numSamples; k++) row[k] = data[i, j, k];
                Fourier.Inverse(row, FourierOptions.NoScaling);
                for (int k = 0; k < numSamples; k++) data[i, j, k] = row[k];
            });
        });
        // The output is a new zero array; only unmasked traces are written into it.
        input = new float[numTracesX, numTracesY, numSamples];
        // Konvertera tillbaka och normalisera
        double norm = numTracesX * numTracesY * numSamples;
        for (int i = 0; i < numTracesX; i++)
            for (int j = 0; j < numTracesY; j++)
                if (hasData[i, j])
                    for (int k = 0; k < numSamples; k++)
                        input[i, j, k] = (float)(data[i, j, k].Real / norm);

        return input;
    }

    /// <summary>
    /// Single-threaded form of the masked 3D migration, with the same mask handling, pass order and
    /// normalization as Migrate3DWithFFT_SafeOld.
    /// </summary>
    public static float[,,] Migrate3DWithFFT_Safe_NoParallel(
    float[,,] input,
    bool[,] hasData,
    double samplingFrequencyMHz,
    double traceSpacingXMeters,
    double traceSpacingYMeters,
    double velocity_m_per_ns)
    {
        int numTracesX = input.GetLength(0);
        int numTracesY = input.GetLength(1);
        int numSamples = input.GetLength(2);

        Complex[,,] data = new Complex[numTracesX, numTracesY, numSamples];

        // Initiera komplex-arrayen
        for (int i = 0; i < numTracesX; i++)
            for (int j = 0; j < numTracesY; j++)
                if (hasData[i, j])
                    for (int k = 0; k < numSamples; k++)
                        data[i, j, k] = new Complex(input[i, j, k], 0);

        // FFT i Z
        for (int i = 0; i < numTracesX; i++)
        {
            for (int j = 0; j < numTracesY; j++)
            {
                // continue skips masked traces, matching the early return in the parallel
                // versions.
                if (!hasData[i, j]) continue;
                // A new buffer is allocated for every line.
                Complex[] row = new Complex[numSamples];
                for (int k = 0; k < numSamples; k++) row[k] = data[i, j, k];
                Fourier.Forward(row, FourierOptions.NoScaling);
                for (int k = 0; k < numSamples; k++) data[i, j, k] = row[k];
            }
        }

        // FFT längs X
        for (int j = 0; j < numTracesY; j++)
        {
            for (int k = 0; k < numSamples; k++)
            {
                Complex[] col = new Complex[numTracesX];
                for (int i = 0; i < numTracesX; i++) col[i] = data[i, j, k];
                Fourier.Forward(col, FourierOptions.NoScaling);
                for (int i = 0; i < numTracesX; i++) data[i, j, k] = col[i];
            }
        }

        // FFT längs Y
        for (int i = 0; i < numTracesX; i++)
        {
            for (int k = 0; k < numSamples; k++)
            {
                Complex[] col = new Complex[numTracesY];
                for (int j = 0; j < numTracesY; j++) col[j] = data[i, j, k];
                Fourier.Forward(col, FourierOptions.NoScaling);
                for (int j = 0; j < numTracesY; j++) data[i, j, k] = col[j];
            }
        }

        // Migration med Stolt FK i X och Y
        ApplyMigration3Dv2(data, samplingFrequencyMHz, traceSpacingXMeters, traceSpacingYMeters, velocity_m_per_ns, numSamples);

        // IFFT längs Y
        for (int i = 0; i < numTracesX; i++)
        {
            for (int k = 0; k < numSamples; k++)
            {
                Complex[] col = new Complex[numTracesY];
                for (int j = 0; j < numTracesY; j++) col[j] = data[i, j, k];
                Fourier.Inverse(col, FourierOptions.NoScaling);
                for (int j = 0; j < numTracesY; j++) data[i, j, k] = col[j];
            }
        }

        // IFFT längs X
        for (int j = 0; j < numTracesY; j++)
        {
            for (int k = 0; k < numSamples; k++)
            {
                Complex[] col = new Complex[numTracesX];
                for (int i = 0; i < numTracesX; i++) col[i] = data[i, j, k];
                Fourier.Inverse(col, FourierOptions.NoScaling);
                for (int i = 0; i < numTracesX; i++) data[i, j, k] = col[i];
            }
        }

        // IFFT i Z
        for (int i = 0; i < numTracesX; i++)
        {
            for (int j = 0; j < numTracesY; j++)
            {
                if (!hasData[i, j]) continue;
                Complex[] row = new Complex[numSamples];
                for (int k = 0; k < numSamples; k++) row[k] = data[i, j, k];
                Fourier.Inverse(row, FourierOptions.NoScaling);
                for (int k = 0; k < numSamples; k++) data[i, j, k] = row[k];
            }
        }

        // Konvertera tillbaka och normalisera
        input = new float[numTracesX, numTracesY, numSamples];
        // For example, 20×20 traces of 256 samples are divided by 102 400.
        double norm = numTracesX * numTracesY * numSamples;
        for (int i = 0; i < numTracesX; i++)
            for (int j = 0; j < numTracesY; j++)
                if (hasData[i, j])
                    for (int k = 0; k < numSamples; k++)
                        input[i, j, k] = (float)(data[i, j, k].Real / norm);

        return input;
    }

    // Hilbert-envelope per trace
    public static float[,,] HilbertTransform3D(float[,,] input)
    {
        // Computes an envelope for every [x, y] trace. The trace is FFT'd, DC is kept, the
        // positive bins are doubled, the Nyquist and negative bins are zeroed, and the inverse FFT
        // yields a complex signal whose magnitude is taken. Traces are processed one after
        // another, and the output has the input's shape.
        int numTracesX = input.GetLength(0);
        int numTracesY = input.GetLength(1);
        int numSamples = input.GetLength(2);

        float[,,] hilbert = new float[numTracesX, numTracesY, numSamples];

        for (int x = 0; x < numTracesX; x++)
        {
            for (int y = 0; y < numTracesY; y++)
            {
                // A new buffer is used per trace, and the FFT works in place on it.
                Complex[] timeTrace = new Complex[numSamples];

                // Kopiera trace till Complex
                for (int t = 0; t < numSamples; t++)
                {
                    timeTrace[t] = new Complex(input[x, y, t], 0);
                }

                // FFT av trace
                Fourier.Forward(timeTrace, FourierOptions.NoScaling);

                // Hilbert: dubbla positiva frekvenser, nollställ negativa
                for (int f = 1; f < (numSamples + 1) / 2; f++)
                    timeTrace[f] *= 2;
                // The doubled bins run from 1 to (N+1)/2 - 1. N = 8 doubles bins 1–3 and zeroes
                // bin 4 and bins 5–7; N = 7 doubles 1–3 and zeroes 4–6. Bin 0 keeps its value in
                // both cases.
                if (numSamples % 2 == 0)
                {
                    timeTrace[numSamples / 2] = Complex.Zero; // Nyquist
                    for (int f = numSamples / 2 + 1; f < numSamples; f++)
                        timeTrace[f] = Complex.Zero;
                }
                else
                {
                    for (int f = (numSamples + 1) / 2; f < numSamples; f++)
                        timeTrace[f] = Complex.Zero;
                }

                // Invers FFT för att få analytisk signal
                Fourier.Inverse(timeTrace, FourierOptions.NoScaling);

                // Ta amplituden
                for (int t = 0; t < numSamples; t++)
                {
                    double re = timeTrace[t].Real;
                    double im = timeTrace[t].Imaginary;
                    // The unscaled inverse leaves a factor of numSamples.
                    double envelope = Math.Sqrt(re * re + im * im) / numSamples;
                    // A constant trace of value a has only a DC bin, so its envelope is |a| at
                    // every sample.
                    hilbert[x, y, t] = (float)envelope;
                }
            }
        }

        return hilbert;
    }
}
