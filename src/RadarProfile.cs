/*
 * Loads one radar profile from its binary file into a trace-by-sample float matrix and then cleans
 * that matrix in place. Read must succeed before Filter does anything. Filter runs the enabled
 * steps in a fixed order: simple DC removal, sliding DC removal, blur-based dewow, Gaussian-window
 * dewow, then background removal. It then always recomputes the per-sample mean amplitude. Every
 * step reads and overwrites the same _radargram, so each one sees the output of the steps before
 * it, and EstimateRMSNoiceLevel also works on that loaded matrix.
 */
using System;
using System.IO;


namespace ViewR
{
    public class RadarProfile
    {
        /// <summary>
        /// Indexed [trace, sample]; it is null until Read succeeds, which is what Filter checks
        /// before running any step.
        /// </summary>
        private float[,] _radargram;
        /// <summary>
        /// Mean absolute amplitude per sample depth across all traces, rebuilt at the end of every
        /// successful Filter call and null before that.
        /// </summary>
        private float[] _meanAmplitude;
        public readonly ProfileData _profileData;
        /// <summary>
        /// Set only by EstimateRMSNoiceLevel, so it stays 0 until that method is called.
        /// </summary>
        public double estimatedRMSnoiceLevel;      // noice level

        public float[,] Radargram
        {
            get { return _radargram; }
        }

        public float[] MeanAmplitude
        {
            get { return _meanAmplitude; }
        }

        public int Channel
        {
            get { return _profileData.profileNumber; }
        }

        public int NumberOfTraces
        {
            get { return _profileData.numberOfTraces; }
        }

        public int NumberOfSamples
        {
            get { return _profileData.numberOfSamples; }
        }

        public int ZeroLevel
        {
            get { return _profileData.zeroLevel; }
        }

        public RadarProfile(ProfileData profileData)
        {
            _profileData = profileData;
        }

        /// <summary>
        /// Returns false only when the file cannot be read, and the matrix is then left as it was.
        /// </summary>
        public bool Read()
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(_profileData.pathToBinaryFile);
            }
            catch
            {
                return false;
            }

            // The file stores one trace after another, so sample j of trace i sits at element i *
            // numberOfSamples + j, scaled by the element size.
            _radargram = new float[_profileData.numberOfTraces, _profileData.numberOfSamples];

            for (int i = 0; i < _profileData.numberOfTraces; i++)
            {
                var offset0 = i * _profileData.numberOfSamples;
                for (int j = 0; j < _profileData.numberOfSamples; j++)
                {
                    float v;
                    // Any bitMode other than 16 is read as 32-bit, and those values are divided by
                    // 65536, so a stored 131072 becomes 2.0.
                    if (_profileData.bitMode == 16)
                    {
                        var idx = sizeof(Int16) * (offset0 + j);
                        v = BitConverter.ToInt16(data, idx);
                    }
                    else
                    {
                        var idx = sizeof(Int32) * (offset0 + j);
                        var value = BitConverter.ToInt32(data, idx);
                        v = value / 65536.0f; //временная коррекция
                    }

                    _radargram[i, j] = v;
                }
            }
            return true;
        }

        /// <summary>
        /// maskLength must equal 2 * headAndTailLenght + 1, so that the sliding windows in
        /// SlidingDcFilter and RunDewowFilterOnTrace span exactly i - 20 to i + 20.
        /// </summary>
        private int maskLength = 41;
        private int headAndTailLenght = 20;

        public bool Filter(bool removeBackground, bool dewow, bool dcSimpleFilter, bool dcSlidingFilter, bool deWowFilterViewPoint)
        {
            if (_radargram == null)
            {
                return false;
            }

            // Each enabled step works on the previous step's output, so reordering these blocks
            // changes the result.
            if (dcSimpleFilter)
            {
                DcFilter();
            }
            if (dcSlidingFilter)
            {
                SlidingDcFilter();
            }

            if (dewow)
            {
                Dewow();
            }

            if (deWowFilterViewPoint)
            {
                // The weights are built here so that they exist before RunDewowFilterOnTrace reads
                // them.
                CalculateGausArray();
                RunDewowFilterOnTrace();
            }

            if (removeBackground)
            {
                RemoveBackground();
            }

            // This runs whether or not any filter was enabled, so MeanAmplitude always matches the
            // current matrix.
            EstimateAGC();
            return true;
        }

        double[] gausArray;
        double gausArraySum;

        /// <summary>
        /// Fills 41 Gaussian weights with sigma 8, centred on index 20. Index 20 gets exp(0) = 1
        /// and index 0 gets exp(-400 / 128), about 0.044. gausArraySum lets callers turn a weighted
        /// sum into a weighted mean.
        /// </summary>
        private void CalculateGausArray()
        {
            gausArray = new double[maskLength];
            //calculate gauss
            int medianIdx = (maskLength - 1) / 2;
            int sigma = 8;
            gausArray = new double[maskLength];

            gausArraySum = 0;

            for (int j = 0; j < maskLength; j++)
            {
                gausArray[j] = Math.Exp(-1.0 * ((j - medianIdx) * (j - medianIdx)) / 2.0 / sigma / sigma);
                gausArraySum += gausArray[j];
            }
        }

        /// <summary>
        /// разница в амплитудах между соседними трейсами средняя по профилю
        /// </summary>
        public void EstimateRMSNoiceLevel()
        {
            // Each pair of neighbouring traces adds one RMS value. With fewer than two traces,
            // count stays 0 and the result is NaN.
            double sum = 0;
            double count = 0;
            for (int t = 1; t < _profileData.numberOfTraces; t++)
            {
                double[] artifPreffReflTrace = new double[_profileData.numberOfSamples];
                if ((t - 1) >= 0)
                {
                    for (int i = 0; i < _profileData.numberOfSamples; i++)
                    {
                        artifPreffReflTrace[i] = (_radargram[t - 1, i] - _radargram[t, i]);
                    }
                }
                //take last 100 samples
                int effMaskLen = 100;
                // Only the last 100 samples of each difference trace are used, so numberOfSamples
                // must be at least 100 or Array.Copy throws.
                double[] buffData = new double[effMaskLen];
                Array.Copy(artifPreffReflTrace, artifPreffReflTrace.Length - effMaskLen, buffData, 0, effMaskLen);
                var RMS = RadarDataFunctions.CalculateRMS(buffData);
                sum += RMS;
                count++;
            }


            estimatedRMSnoiceLevel = sum / count;

        }


        /// <summary>
        /// Subtracts from each trace the per-sample mean of a window of up to 401 traces. The first
        /// 401 traces fill a ring buffer. From t = 201 on, each step swaps trace t - 201 out and
        /// trace t + 200 in, so the window is centred on t. Before that point the window stays at
        /// traces 0 to 400, and near the end it stops at the last 401 traces. With fewer than 401
        /// traces, each swap puts back the same value, so every trace gets the mean of all traces.
        /// </summary>
        private void RemoveBackground()
        {
            var meanArray = new float[_profileData.numberOfSamples];
            var count = 0;
            var maskLen = 401;
            var medianIdx = (maskLen - 1) / 2;
            var bufferedData = new float[maskLen, _profileData.numberOfSamples];

            for (int t = 0; t < maskLen && t < _profileData.numberOfTraces; t++)
            {
                for (int s = 0; s < _profileData.numberOfSamples; s++)
                {
                    var v = _radargram[t, s];
                    meanArray[s] += v;
                    bufferedData[t % maskLen, s] = v;
                }

                // The window never changes size after this fill, so count is the fixed divisor for
                // every trace.
                count++;
            }


            for (int t = 0; t < this._profileData.numberOfTraces; t++)
            {
                var newTrNb = t + medianIdx;

                if (newTrNb < this._profileData.numberOfTraces)
                {
                    // Slot newTrNb % 401 holds the trace 401 places earlier, which is the one
                    // leaving the window; while newTrNb is 400 or less, the slot already holds
                    // newTrNb itself.
                    var oldTrNbIdx = newTrNb % maskLen; //index to remove value

                    for (int s = 0; s < _profileData.numberOfSamples; s++)
                    {
                        var v = _radargram[newTrNb, s];

                        meanArray[s] -= bufferedData[oldTrNbIdx, s]; //remove old value
                        meanArray[s] += v;                              //add new value

                        bufferedData[oldTrNbIdx, s] = v;                //save new value
                    }
                }

                for (int s = 0; s < _profileData.numberOfSamples; s++)
                {
                    _radargram[t, s] -= meanArray[s] / count;
                }
            }
        }

        /// <summary>
        /// For each trace, subtracts sample by sample whatever FastGaussianBlur(8f).Apply returns
        /// for that trace.
        /// </summary>
        private void Dewow()
        {
            // dewow filter
            var fgb = new FastGaussianBlur(8f);


            for (int tr = 0; tr < _profileData.numberOfTraces; tr++)
            {
                float[] signal = new float[_profileData.numberOfSamples];
                for (int s = 0; s < _profileData.numberOfSamples; s++)
                {
                    signal[s] = _radargram[tr, s];
                }

                float[] res = fgb.Apply(signal);


                for (int s = 0; s < _profileData.numberOfSamples; s++)
                {
                    _radargram[tr, s] -= (res[s]);
                }
            }

        }

        /// <summary>
        /// Removes DC offet. Simply calculate mean account for all traces
        /// </summary>
        public void DcFilter()
        {
            // Each trace gets its own offset: a trace of 1, 2, 3 has mean 2 and becomes -1, 0, 1.
            for (int tr = 0; tr < _profileData.numberOfTraces; tr++)
            {

                double[] trace = new double[_profileData.numberOfSamples];
                for (int s = 0; s < _profileData.numberOfSamples; s++)
                {
                    trace[s] = _radargram[tr, s];
                }

                // Step 1: Calculate the mean (DC offset)
                double sum = 0;
                for (int i = 0; i < _profileData.numberOfSamples; i++)
                {
                    sum += trace[i];
                }
                double dcOffset = sum / _profileData.numberOfSamples;

                // Step 2: Subtract the DC offset from each value
                for (int i = 0; i < _profileData.numberOfSamples; i++)
                {
                    var value = trace[i] - dcOffset;
                    _radargram[tr, i] = (float)value;
                }
            }
        }

        /// <summary>
        /// Removes DC offet. 
        /// Mean value is ceratins with kernel based on surounding + external values
        /// </summary>
        private void SlidingDcFilter()
        {
            // Keeps a running mean of 41 raw samples by adding the sample that enters and dropping
            // the one that leaves. The raw copy in trace is needed because the matrix row is
            // overwritten as the loop goes. Each trace must have at least 41 samples.
            for (int tr = 0; tr < _profileData.numberOfTraces; tr++)
            {
                float[] trace = new float[_profileData.numberOfSamples];
                for (int s = 0; s < _profileData.numberOfSamples; s++)
                {
                    trace[s] = _radargram[tr, s];
                }

                double sum = 0;
                for (int i = 0; i < maskLength; i++)
                {
                    double val = trace[i];
                    sum += val;
                }
                // Samples 0 to 20 use this mean of samples 0 to 40.
                double dcOffset = sum / maskLength;

                // Step 2: Subtract the DC offset from each value
                for (int i = 0; i < _profileData.numberOfSamples; i++)
                {
                    // Sum updates happen only for i between 21 and numberOfSamples - 21. The first
                    // and last samples reuse the edge offsets, and the offset used at i is
                    // computed from the window around i.
                    if (i > headAndTailLenght && i < this._profileData.numberOfSamples - headAndTailLenght)
                    {
                        // At i = 21 this adds sample 41 and drops sample 0, which gives the window
                        // 1 to 41.
                        sum += trace[i + headAndTailLenght];
                        sum -= trace[i - headAndTailLenght - 1];
                        dcOffset = sum / maskLength;
                    }

                    _radargram[tr, i] = trace[i] - (float)dcOffset;
                }
            }
        }

        /// <summary>
        /// CalculateGausArray has to be called prior 
        /// </summary>
        private void RunDewowFilterOnTrace()
        {

            // For each sample, subtracts the Gaussian-weighted mean of the 41 raw samples around
            // it. Unlike SlidingDcFilter, the weighted sum is recomputed in full at every sample,
            // because the weights move with the window.
            for (int tr = 0; tr < _profileData.numberOfTraces; tr++)
            {
                float[] trace = new float[_profileData.numberOfSamples];
                for (int s = 0; s < _profileData.numberOfSamples; s++)
                {
                    trace[s] = _radargram[tr, s];
                }

                //calculate initial dewow correction
                double sum = 0;
                for (int i = 0; i < maskLength; i++)
                {
                    var val = trace[i];
                    sum += ((val) * gausArray[i]);
                }

                // Samples 0 to 20 share this correction taken from samples 0 to 40, and samples
                // from numberOfSamples - 20 on keep the last correction computed.
                var dewowCorr = sum / gausArraySum;

                for (int i = 0; i < _profileData.numberOfSamples; i++)
                {
                    if (i > headAndTailLenght && i < _profileData.numberOfSamples - headAndTailLenght)
                    {
                        sum = 0;
                        for (int ik = 0; ik < maskLength; ik++)
                        {
                            sum += (trace[i - headAndTailLenght + ik]) * gausArray[ik];
                        }

                        dewowCorr = sum / gausArraySum;
                    }

                    _radargram[tr, i] = trace[i] - (float)(dewowCorr);
                }
            }

        }


        private void EstimateAGC()
        {
            _meanAmplitude = new float[_profileData.numberOfSamples];

            for (int s = 0; s < _profileData.numberOfSamples; s++)
            {
                _meanAmplitude[s] = MeanMagnitudeOfSlice(s);
            }
        }


        /// <summary>
        /// Averages the absolute value over all traces at one depth; for example, values 2 and -4
        /// give 3.
        /// </summary>
        private float MeanMagnitudeOfSlice(int sampleIndex)
        {
            var accum = 0.0f;
            for (int t = 0; t < _profileData.numberOfTraces; t++)
            {
                accum += Math.Abs(_radargram[t, sampleIndex]);
            }

            return (float)(accum / _profileData.numberOfTraces);
        }
    }
}
