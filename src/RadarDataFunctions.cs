/*
 * Numeric helpers for radar traces. They estimate per-profile zero levels from the first traces of
 * the binary files and build a gain curve from an averaged trace. They also convert between
 * sample, time and depth for an antenna pair at a given separation and soil velocity. The rest
 * measure noise and RMS, average an FFT amplitude spectrum over traces using MathNet, and map a
 * contrast setting to a gain factor. FindZeroLevelsForSwath is the only member that reads files or
 * writes to a Swath; the others are pure functions of their arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;
using System.Windows;

namespace ViewR {
    internal class RadarDataFunctions {
        /// <summary>
        /// Needs binaryFilePaths to hold one path per profile, in profile order, since path i is
        /// read for profile i.
        /// </summary>
        public static void FindZeroLevelsForSwath(Swath _swath, int numberOfTracesToAnalyze)
        {
            int numberOfTraces = Math.Min(numberOfTracesToAnalyze, _swath.numberOfTraces);

            // One buffer is reused for every trace, and each trace overwrites all of its samples.
            long[] trace = new long[_swath.samples];
            

            for (int i = 0; i < _swath.numberOfProfiles; i++) {
                using BinaryReader reader = new BinaryReader(File.Open(_swath.binaryFilePaths.ElementAt(i), FileMode.Open, FileAccess.Read));

                // Traces are read from offset 0, back to back, each as samples consecutive values.
                reader.BaseStream.Seek(0, SeekOrigin.Begin);

                int sample = 0,
                    zeroLevelSum = 0;

                for (int j = 0; j < numberOfTraces; j++) {
                    for (int s = 0; s < _swath.samples; s++) {

                        switch (_swath.bitMode) {
                            case 16:
                                sample = reader.ReadInt16();
                                break;
                            case 32:
                                // The division brings 32-bit samples to 16-bit range; for example,
                                // 6553600 becomes 100.
                                sample = reader.ReadInt32() / 65536;
                                break;
                            default:
                                break;
                        }

                        trace[s] = sample;
                    }

                    zeroLevelSum += FindZeroLevelForTrace(trace, _swath.antenneaFreqency, _swath.sampleFrequency);
                }

                // The integer mean of the per-trace zero levels is appended in profile order. A
                // trace count of 0 makes this integer division throw.
                _swath.zeroLevelList.Add(zeroLevelSum / numberOfTraces);

                reader.Close();
                reader.Dispose();
            }
        }

        /// <summary>
        /// Returns the first sample that is negative, strictly lower than every other value in a
        /// window centred on it, and larger in magnitude than the threshold. Returns 0 when no
        /// sample qualifies or the trace is empty.
        /// </summary>
        private static int FindZeroLevelForTrace(long[] _trace, int _antenneaFreq, int _sampleFrequency)
        {
            int zeroStart = 0;

            // An antenna frequency of 0 is treated as 400.
            if (_antenneaFreq == 0) {
                _antenneaFreq = 400;
            }

            if (_trace.Length != 0) {
                long max = _trace.Max();
                long min = Math.Abs(_trace.Min());

                // For example, a maximum of 8000 and a minimum of -12000 give (8000 + 12000) / 2 =
                // 10000, then a threshold of 2500.
                long threshold = (max + min) / 2;
                threshold = threshold / 4;

                // The window is half an antenna period in samples, made odd so that it has a
                // middle. At 400 and 5120, 12.8 truncates to 12, halves to 6 and becomes 7, with
                // an offset of 3.
                int filterLength = (int) (1f / _antenneaFreq / (1d / _sampleFrequency)) / 2;

                if (filterLength % 2 == 0)
                    filterLength++;

                int filterOffset = (filterLength - 1) / 2;

                LinkedList<float> window = new LinkedList<float>();

                for (int i = 0; i < filterLength; i++) {
                    window.AddLast(_trace[i]);
                }

                int localMinimumsFound = 0;

                // The upper bound keeps the window refill at the end of each pass inside the
                // trace; the window stays centred on i.
                for (int i = filterOffset; i < _trace.Length - filterOffset - 1; i++) {
                    int middleIndex = filterOffset;
                    bool isLocalMinimum = false;
                    if (_trace[i] < 0) {

                        for (int j = 0; j < filterLength; j++) {
                            if (j != middleIndex) {
                                // A tie with any neighbour ends the test, so a flat bottom is not
                                // taken as a minimum.
                                if (window.ElementAt(middleIndex) < window.ElementAt(j)) {
                                    isLocalMinimum = true;
                                }
                                else {
                                    isLocalMinimum = false;
                                    break;
                                }
                            }
                        }
                        if (isLocalMinimum) {
                            localMinimumsFound++;
                        }

                        if (isLocalMinimum && Math.Abs(_trace[i]) > threshold) {
                            zeroStart = i;
                            break;
                        }
                    }
                    window.RemoveFirst();
                    window.AddLast(_trace[i + filterOffset + 1]);
                }
            }

            return zeroStart;
        }

        public static double[] CalculateGainArrayForAvgTrae(Swath _swath, double[] _avgTrace, int _samples)
        {
            return CalculateGainArrayForAvgTrae(_swath.antenneaFreqency, _swath.sampleFrequency, _avgTrace, _samples);
        }

        /// <summary>
        /// Gives each sample a gain of 2500 divided by the mean absolute value of the average trace
        /// over a window starting at that sample, with the mean floored at 1. For example, a mean
        /// of 10 gives 250.
        /// </summary>
        public static double[] CalculateGainArrayForAvgTrae(int antenneaFreqency, int sampleFrequency, double[] _avgTrace, int _samples)
        {
            double[] gainArray = new double[_samples];
            int lastSampleBelowZeroLevel = 0;

            double[] tempGainArray = new double[_samples];

            float x = (1 / (float) antenneaFreqency);

            // A frequency of 0 uses a period of 3/1350 in place of the infinite value computed
            // just above.
            if (antenneaFreqency == 0)
                x = (3.0f / 1350);

            // Samples per antenna period; for example, 1/400 at 5120 gives 12, and a window four
            // times that, 48 samples.
            int antennaHalfPeriod = (int) (x / (1 / (double) sampleFrequency));

            double threshold = 32768;

            int halfAntennaOffset = antennaHalfPeriod * 4;
            int offsetCounter = 0;

            double totalSum = 0;

            // Walking backwards, totalSum holds the absolute values from j to j + window - 1. The
            // last samples have a partial window but are still divided by the full length.
            for (int j = (_samples) - 1; j >= lastSampleBelowZeroLevel; j--) {
                if (offsetCounter >= halfAntennaOffset) {
                    // Once the window is full, the sample leaving it is dropped before j is added.
                    totalSum -= Math.Abs(_avgTrace[j + halfAntennaOffset]);
                    offsetCounter--;
                }

                totalSum += Math.Abs(_avgTrace[j]);
                offsetCounter++;

                tempGainArray[j] = Math.Max(1, totalSum / halfAntennaOffset);
            }

            // The tail, where windows were partial, copies the value of the last full window.
            for (int j = (_samples) - halfAntennaOffset; j < (_samples); j++) {
                tempGainArray[j] = tempGainArray[(_samples) - halfAntennaOffset];
            }

            if (tempGainArray.Length != 0) {

                double _maxTraceValue = tempGainArray[lastSampleBelowZeroLevel];
                double targetRange = 2500 / threshold;
                for (int i = 0; i < _samples; i++) {
                    if (i >= lastSampleBelowZeroLevel) {            // start at zero level
                        if (i - lastSampleBelowZeroLevel < tempGainArray.Length) {
                            _maxTraceValue = tempGainArray[i];
                        }

                        double correctionValue;
                        if (_maxTraceValue > 0) {
                            correctionValue = threshold / _maxTraceValue;
                        }
                        else {
                            correctionValue = threshold / 1;
                        }


                        // The gain is (32768 / mean) × (2500 / 32768), which reduces to 2500 /
                        // mean.
                        gainArray[i] = correctionValue * targetRange;
                    }
                }
            }

            return gainArray;
        }

        /// <summary>
        /// Adds the direct-wave time sep / v to the sample time, takes half the path v·t as the
        /// hypotenuse, and removes half the separation. With v = 0.1, sep = 0.2, frequency 1 and
        /// sample 10, t = 12 and the depth is √(0.36 − 0.01) ≈ 0.592.
        /// </summary>
        public static double CalculateDepth(int _sample, double _soilV, double _antennaSep, double _smpFreq)
        {
            double zeroOffset = _antennaSep / _soilV;

            if (_sample == 0) {
                return 0;
            }

            double timeMetre = 1 / _smpFreq * _sample + zeroOffset;
            return Math.Sqrt(((_soilV * timeMetre) / 2 * ((_soilV * timeMetre) / 2)) - (_antennaSep / 2) * (_antennaSep / 2));
        }

        public static double CalculateNoiseLevel(double[] trace1, double[] trace2, double bottomFraction = 0.2)
        {
            if (trace1.Length != trace2.Length)
                throw new ArgumentException("Traces must have the same length");

            int length = trace1.Length;
            double[] difference = new double[length];

            for (int i = 0; i < length; i++) {
                difference[i] = trace1[i] - trace2[i];
            }

            // For example, a length of 500 and the default 0.2 keep samples 400 to 499.
            int startIndex = (int) (length * (1 - bottomFraction));
            double[] bottomPart = new double[length - startIndex];
            Array.Copy(difference, startIndex, bottomPart, 0, bottomPart.Length);

            return CalculateRMS(bottomPart);
        }

        public static double CalculateRMS(double[] signal)
        {
            double sum = 0;

            foreach (double value in signal) {
                sum += value * value;
            }

            // An empty signal gives 0 / 0, which is NaN.
            return Math.Sqrt(sum / signal.Length);
        }

        /// <summary>
        /// Path time minus direct-wave time, times the frequency, truncated and plus one. With
        /// depth 0.3, separation 0.2, v = 0.1 and frequency 1: 2√0.1 / 0.1 ≈ 6.32, minus 2 gives
        /// 4.32, then 4 + 1 = 5.
        /// </summary>
        public static int CalculateSampleFromDepth(double _depth, double _antennaSeperation, double _soilVelocity, double _sampleFrequency)
        {
            var temp = 2.0 * Math.Sqrt((_depth * _depth) + (_antennaSeperation / 2.0 * (_antennaSeperation / 2.0))) / _soilVelocity;
            return ((int)(_sampleFrequency * (temp - (_antennaSeperation / _soilVelocity)))) + 1;
        }

        public static int CalculateSampleFromTime(double _time, double _sampleFrequency)
        {
            // Sample period times 1000; with frequency in MHz this is nanoseconds, the unit of
            // _time.
            double sampleTime = 1.0/_sampleFrequency * 1e3;
            // Truncates; for example, 10 ns at 500 MHz gives a sample time of 2 and sample 5.
            return ((int)(_time / sampleTime));
        }

        /// <summary>
        /// Time in ns of a sample count at a sampling frequency in MHz.
        /// </summary>
        public static double CalculateTimeFromSample(int _sample, int _sampleFrequency)
        {
            // For example, 5 samples at 500 MHz give 10 ns.
            return _sample * 1e3 / _sampleFrequency;
        }

        /// <summary>
        /// Depth in metres below the zero level; samples above it give negative depths.
        /// </summary>
        public static double CalculateDepthFromSample(int _sample, int _zeroLevel, double _antennaSeparation, double _soilVelocity, int _sampleFrequency)
        {
            int samplesBelowZeroLevel = _sample - _zeroLevel;
            double depth = CalculateDepth(Math.Abs(samplesBelowZeroLevel), _soilVelocity, _antennaSeparation, _sampleFrequency);
            return samplesBelowZeroLevel < 0 ? -depth : depth;
        }

        /// <summary>
        /// Width in pixels of the whole desktop, so a buffer of that many traces fills any one
        /// screen.
        /// </summary>
        public static int GetMaxWidth()
        {
            return (int)SystemParameters.VirtualScreenWidth;
        }

        /// <summary>
        /// One-sided amplitude spectrum in dB of samples start .. start + count - 1 of each trace,
        /// clipped to the trace, with the magnitudes averaged over the traces. Bin i lies at
        /// i * samplingFrequency / count, in the unit of the sampling frequency. A selection
        /// without traces or samples gives an empty spectrum.
        /// </summary>
        public static (double[] frequencies, double[] amplitudes) CalculateAmplitudeSpectrum(List<double[]> traces, double samplingFrequency, int start, int count)
        {
            // The length is taken from the first trace, and every other trace is read over the
            // same range.
            int length = traces.Count > 0 ? traces[0].Length : 0;
            start = Math.Clamp(start, 0, length);
            count = Math.Min(count, length - start);
            if (count <= 0) {
                return (Array.Empty<double>(), Array.Empty<double>());
            }
            // A real input needs only count / 2 + 1 bins; for example, 256 samples give 129 bins.
            int bins = count / 2 + 1;
            double[] frequencies = new double[bins];
            double[] amplitudes = new double[bins];

            foreach (double[] trace in traces) {
                Complex[] spectrum = new Complex[count];
                for (int i = 0; i < count; i++) {
                    spectrum[i] = new Complex(trace[start + i], 0);
                }
                // NoScaling leaves raw sums, so magnitudes grow with count, and dB levels compare
                // only between spectra of equal length.
                Fourier.Forward(spectrum, FourierOptions.NoScaling);

                for (int i = 0; i < bins; i++) {
                    amplitudes[i] += spectrum[i].Magnitude / traces.Count;
                }
            }

            for (int i = 0; i < bins; i++) {
                frequencies[i] = i * samplingFrequency / count;
                // The offset keeps empty bins finite, at -200 dB.
                amplitudes[i] = 20 * Math.Log10(amplitudes[i] + 1e-10);
            }
            return (frequencies, amplitudes);
        }

        /// <summary>
        /// Gain factor of a contrast setting from -100 to 100: 1 at 0, rising to 32768 at 100 on
        /// the square of the setting, and its inverse for negative settings.
        /// </summary>
        public static double CalculateContrastFactor(double contrast)
        {
            // The square makes the curve symmetric in the setting; for example, 50 gives
            // 32768^(1/4) ≈ 13.45, and -50 gives its inverse.
            double contrastFactor = Math.Exp(Math.Log(32768) / 100 * (Math.Pow(contrast, 2) / 100));
            return contrast < 0 ? 1 / contrastFactor : contrastFactor;
        }
    }
}
