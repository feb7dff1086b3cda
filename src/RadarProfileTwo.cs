using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace ViewR
{
    /// <summary>
    /// Streams a window of bufferWidth traces from the binary file into flat arrays. Sample j of
    /// buffer column c is at c * numberOfSamples + j.
    /// </summary>
    public class RadarProfileTwo
    {
        public string profileName;
        private int bufferWidth;
        private int bufferHeight;
        public int firstTraceInBuffer;
        private int lastTraceInBuffer;
        private double[] bkgSum;
        private double[] bkgCount;
        private int bkgWidth;
        public double[] filteredGprDataBuffer1D;
        public double[] avgDataBuffer1D;
        double[] gausArray; double gausArraySum;
        public string pathToBinaryFile;
        public string pathToHeaderFile;
        public string profileNumberName;
        public string SwathName;
        public int SwathNumber;
        public int channelIndex;
        public double soilVelocity = 100;
        public double talonAntennaSeparation;
        public int maxZeroLevelForSwath;
        public int minZeroLevelForSwath;
        public bool autoZeroLevel;
        public List<(int trace, int sample)> markerList;

        /// <summary>
        /// Gain per sample, from the zero level down, set by LoadDataToBuffer.
        /// </summary>
        public double[] gainArray;

        /// <summary>
        /// The zero level of the header, where time is counted from; zeroLevel may be auto-picked.
        /// </summary>
        public int timeZeroSampleIndex;

        /// <summary>
        /// Samples this profile's zero level lies above the deepest one of its swath, which shifts
        /// it into line with the others.
        /// </summary>
        public int sampleOffset => maxZeroLevelForSwath - zeroLevel;


        /// <summary>
        /// Number of data samples per radar trace
        /// </summary>
        public int numberOfSamples = 512;

        /// <summary>
        /// Number of radar traces
        /// </summary>
        public int numberOfTraces = 512;

        /// <summary>
        /// ZLevel
        /// </summary>
        public int zeroLevel;

        /// <summary>
        /// Flag to control backround removal
        /// </summary>
        private bool backgoundRemovalEnabled = true;

        /// <summary>
        /// Gain function
        /// </summary>
        private float contrast = 1.0f;

        private int maskLength = 41;
        private int headAndTailLenght = 20;
        double[] sumTrace;
        public double distanceInterval;
        public int samplingFrequency;
        public int antennaFrequency;
        public int runs;
        private int bitMode = 16;


        private int realNumberOfTracesInBinaryFile;

        private int lastShift;


        /// <summary>
        /// Accepts the paths only if they appear in projectFiles and the binary file is not empty.
        /// </summary>
        public bool AddFilePaths(string headerFileNAme, string binaryFileName, string[] projectFiles)
        {
            if (projectFiles.Contains(binaryFileName))
            {
                pathToBinaryFile = binaryFileName;
            }
            else
            {
                pathToBinaryFile = null;
            }


            if (projectFiles.Contains(headerFileNAme))
            {
                pathToHeaderFile = headerFileNAme;
            }
            else
            {
                pathToHeaderFile = null;
            }


            return pathToHeaderFile != null
                && pathToBinaryFile != null
                && new FileInfo(pathToBinaryFile).Length != 0;
        }

        public void Clear()
        {
            filteredGprDataBuffer1D = null;
            avgDataBuffer1D = null;
            bkgSum = null;
            bkgCount = null;
            firstTraceInBuffer = 0;
            lastTraceInBuffer = 0;
        }

        /// <summary>
        /// The buffers are sized with the current numberOfSamples, so ReadHeaderFile must run
        /// first, or the default of 512 is used.
        /// </summary>
        public void Init(int bufferWidth, int bkgWidth, bool autoPickZeroLevel)
        {
            this.bufferWidth = bufferWidth;
            this.bkgWidth = bkgWidth;

            timeZeroSampleIndex = zeroLevel;
            if (autoPickZeroLevel)
            {
                FindZeroLevelsForProfile(100);
            }

            filteredGprDataBuffer1D = new double[bufferWidth * numberOfSamples];
            avgDataBuffer1D = new double[bufferWidth * numberOfSamples];

            CalculateGausArray();
        }

        /// <summary>
        /// Each line is read as "LABEL: value" split at the first colon. A line without a colon
        /// throws an IndexOutOfRangeException.
        /// </summary>
        public void ReadHeaderFile()
        {
            string line;
            using StreamReader sr = new StreamReader(pathToHeaderFile);
            while ((line = sr.ReadLine()) != null)
            {
                var labelTxt = line.Split(":", 2)[0].Trim();
                var valueTxt = line.Split(":", 2)[1].Trim();

                switch (labelTxt)
                {
                    case "DATA VERSION":
                        bitMode = int.Parse(valueTxt);
                        break;
                    case "LAST TRACE":
                        numberOfTraces = int.Parse(valueTxt);
                        break;
                    case "SAMPLES":
                        numberOfSamples = int.Parse(valueTxt);
                        break;
                    case "ZERO LEVEL":
                        zeroLevel = int.Parse(valueTxt);
                        break;
                    case "DISTANCE INTERVAL":
                        distanceInterval = double.Parse(valueTxt, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "FREQUENCY":
                        samplingFrequency = (int)double.Parse(valueTxt, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "ANTENNA":
                    case "ANTENNAS":
                        // Only the first word of the value is parsed, so a trailing unit is
                        // ignored.
                        antennaFrequency = int.Parse(valueTxt.Split(" ")[0]);
                        break;
                    case "RUNS":
                        runs = int.Parse(valueTxt);
                        break;
                    case "SOIL VELOCITY":
                        soilVelocity = double.Parse(valueTxt, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "ANTENNA SEPARATION":
                        talonAntennaSeparation = double.Parse(valueTxt, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    default:
                        break;
                }
            }
            sr.Close();
            //compare real bumber of traces in file and expected. Sometimes some traces are missing at the end of file
            FileInfo info = new FileInfo(pathToBinaryFile); long lengthInBytes = info.Length;
            // The trace count is taken from the file size. For example, 1,048,576 bytes with 512
            // samples in 16-bit mode gives 1024 traces, and any incomplete trailing trace is
            // dropped.
            realNumberOfTracesInBinaryFile = (int)(lengthInBytes / (numberOfSamples * (bitMode / 8)));
            if (numberOfTraces != realNumberOfTracesInBinaryFile)
            {
                numberOfTraces = realNumberOfTracesInBinaryFile;
            }
        }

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
        /// Fills the buffer for the traces from leftTarget to rightTarget. Traces the buffer
        /// already holds are moved inside the arrays rather than read again, and only the uncovered
        /// columns are read from the file; forceFullReload reads them all, as a changed data filter
        /// needs. Errors are written to the console and leave the buffer partly updated. The gain
        /// is then recomputed for the buffer.
        /// </summary>
        public void LoadDataToBuffer(int leftTarget, int rightTarget, bool forceFullReload, Filterparameters filterparameters)
        {
            backgoundRemovalEnabled = filterparameters.backgroundRemovalEnabled;
            autoZeroLevel = filterparameters.autoZeroLevel;
            if (forceFullReload)
            {
                firstTraceInBuffer = 0;
                lastTraceInBuffer = 0;
            }

            try
            {
                using (var fileStream = new FileStream(pathToBinaryFile, FileMode.Open, FileAccess.Read))
                {
                    // The overlap between the old and the new range. It is positive only when the
                    // two ranges intersect.
                    var leftLoad = Math.Max(leftTarget, firstTraceInBuffer);
                    var rightLoad = Math.Min(rightTarget, lastTraceInBuffer);
                    var loadToMove = rightLoad - leftLoad;

                    if (loadToMove > 0) //optimize moving by using buffer itsef
                    {
                        //background moval start at the beggining of a file and is shifting
                        if (backgoundRemovalEnabled)
                        {

                            //Снятие фоновой составляющей смысла на серой полосе нет. это режет ширину изображения. робота с фоном предполагает, что мы ищем по горизонтали
                            if (leftTarget < firstTraceInBuffer) //right shift
                            {
                                // When scrolling toward earlier traces, bkgWidth columns of the
                                // overlap (or all of it, when it is narrower) are dropped from the
                                // move, so they are read again and rebuild the background sums
                                // from scratch.
                                leftLoad = Math.Min(leftLoad + bkgWidth, rightLoad);
                                loadToMove = rightLoad - leftLoad;

                                bkgSum = new double[numberOfSamples];
                                bkgCount = new double[numberOfSamples];

                                lastShift = 0;
                            }
                            else // left shift
                            {
                                // The first move toward later traces after any other move seeds
                                // the sums from the last bkgWidth columns of the buffer. Later
                                // moves in the same direction keep the running sums.
                                if (lastShift == 0)
                                {
                                    bkgSum = new double[numberOfSamples];
                                    bkgCount = new double[numberOfSamples];
                                    for (int i = bufferWidth - bkgWidth; i < bufferWidth; i++)
                                    {
                                        for (int j = 0; j < numberOfSamples; j++)
                                        {
                                            bkgSum[j] += filteredGprDataBuffer1D[i * numberOfSamples + j];
                                            bkgCount[j]++;
                                        }
                                    }
                                }

                                lastShift = 1;

                            }
                        }
                        // Columns are shifted by whole traces. Array.Copy handles overlapping
                        // source and target regions in the same array.
                        var srcIdx = leftLoad - firstTraceInBuffer;
                        var tgtIdx = leftLoad - leftTarget;

                        Array.Copy(filteredGprDataBuffer1D, (srcIdx) * numberOfSamples,
                       filteredGprDataBuffer1D, (tgtIdx) * numberOfSamples, (loadToMove) * numberOfSamples);

                        Array.Copy(avgDataBuffer1D, (srcIdx) * numberOfSamples,
                          avgDataBuffer1D, (tgtIdx) * numberOfSamples, (loadToMove) * numberOfSamples);
                    }
                    else
                    {
                        // With no overlap, the background sums restart empty.
                        bkgSum = new double[numberOfSamples];
                        bkgCount = new double[numberOfSamples];
                    }

                    var rawTrace = new double[numberOfSamples];
                    for (int trace = 0; trace < bufferWidth; trace++)
                    {
                        var glTraceNum = leftTarget + trace; // abs trace
                        if (glTraceNum >= leftLoad && glTraceNum < rightLoad) //skip loaded (shifted) if any
                            continue;

                        var pos0 = glTraceNum * numberOfSamples;
                        // Columns past the end of the file are skipped and keep whatever the
                        // buffer held before.
                        if (pos0 < numberOfTraces * numberOfSamples)
                        {
                            for (int sample = 0; sample < numberOfSamples; sample++)
                            {
                                double data;

                                if (bitMode == 16)
                                {
                                    // Each sample is read with its own seek and 2- or 4-byte read,
                                    // so one trace costs numberOfSamples seeks.
                                    var pos = sizeof(UInt16) * (pos0 + sample); //начинаем с начала 
                                    var buff = new byte[2];
                                    fileStream.Seek(pos, SeekOrigin.Begin);
                                    fileStream.Read(buff, 0, 2);


                                    data = BitConverter.ToInt16(buff, 0);
                                }
                                else
                                {
                                    var pos = sizeof(UInt32) * (pos0 + sample);
                                    var buff = new byte[4];
                                    fileStream.Seek(pos, SeekOrigin.Begin);
                                    fileStream.Read(buff, 0, 4);

                                    var value = BitConverter.ToInt32(buff, 0);
                                    data = value / 65536.0f; //временная коррекция
                                }


                                rawTrace[sample] = data;
                            }


                            // Each filter writes the filtered trace into the buffer column,
                            // which is then added to the background sum below.
                            if (filterparameters.dcEnabled)
                            {
                                DcFilter(rawTrace, trace);
                                Array.Copy(filteredGprDataBuffer1D, trace * numberOfSamples, rawTrace, 0, numberOfSamples);
                            }
                            if (filterparameters.dewowEnabled)
                            {
                                RunDewowFilterOnTrace(rawTrace, trace);
                            }
                            else
                            {
                                Array.Copy(rawTrace, 0, filteredGprDataBuffer1D, trace * numberOfSamples, numberOfSamples);
                            }

                            if (backgoundRemovalEnabled)
                            {
                                for (int j = 0; j < numberOfSamples; j++)
                                {
                                    // Once a depth has bkgWidth entries, the column bkgWidth
                                    // places back is dropped from the sum, which keeps a running
                                    // window of the last bkgWidth columns.
                                    if (bkgCount[j] >= bkgWidth)
                                    {
                                        bkgSum[j] -= filteredGprDataBuffer1D[(trace - bkgWidth) * numberOfSamples + j];
                                        bkgCount[j]--;
                                    }

                                    bkgSum[j] += filteredGprDataBuffer1D[trace * numberOfSamples + j];
                                    bkgCount[j]++;

                                    // avgDataBuffer1D holds the running background mean for each
                                    // column, not data with the background already removed.
                                    avgDataBuffer1D[trace * numberOfSamples + j] = bkgSum[j] / bkgCount[j];
                                }
                            }
                            else
                            {
                                Array.Clear(avgDataBuffer1D, trace * numberOfSamples, numberOfSamples);
                            }
                        }
                    }

                    // The buffer range is recorded even when a column could not be read.
                    firstTraceInBuffer = leftTarget;
                    lastTraceInBuffer = rightTarget;
                }
            }
            catch (Exception excp)
            {
                Console.WriteLine("Error reading the binary file: " + excp.Message);
            }

            CalculateGainArray(filterparameters);
        }

        /// <summary>
        /// Gain from the zero level down: the linear and exponential terms of the sliders (0..100,
        /// squared so the low end is finer), squared again, or the auto gain curve of the buffer's
        /// mean amplitude; then the contrast factor (-100..100) on every sample. With all sliders
        /// at 0 the gain is 1.
        /// </summary>
        private void CalculateGainArray(Filterparameters filterparameters)
        {
            gainArray = new double[numberOfSamples];
            int offsetSample = Math.Clamp(zeroLevel, 0, numberOfSamples - 1);
            int sliderMax = 100;

            double linearFunctionRange = Math.Sqrt(32768) / (numberOfSamples - offsetSample); // sqrt of 16bit unsigned integer
            double exponentialfunctionRange = Math.Log(32768) / (numberOfSamples - offsetSample);
            double linearMuliplier = Math.Pow(filterparameters.linearGain, 2) / sliderMax;
            double expoMultilpier = Math.Pow(filterparameters.exponentialGain, 2) / sliderMax;
            double contrastFactor = RadarDataFunctions.CalculateContrastFactor(filterparameters.contrast);

            double[] autoGainArray = filterparameters.autoGain ? CalculateAutoGainArray(offsetSample) : null;

            for (int i = 0; i < numberOfSamples; i++)
            {
                if (autoGainArray != null)
                {
                    gainArray[i] = autoGainArray[Math.Clamp(i - offsetSample, 0, autoGainArray.Length - 1)];
                }
                else if (i >= offsetSample)
                {
                    gainArray[i] = Math.Pow(((i - offsetSample) * linearFunctionRange / sliderMax) * linearMuliplier + Math.Exp((exponentialfunctionRange / sliderMax) * (i - offsetSample) * expoMultilpier), 2);
                }
                else
                {
                    gainArray[i] = 1;
                }
                gainArray[i] *= contrastFactor;
            }
        }

        /// <summary>
        /// Auto gain from the mean absolute amplitude, background removed, of the buffered traces
        /// below the zero level.
        /// </summary>
        private double[] CalculateAutoGainArray(int offsetSample)
        {
            int length = numberOfSamples - offsetSample;
            var avgTrace = new double[length];
            for (int trace = 0; trace < bufferWidth; trace++)
            {
                for (int s = 0; s < length; s++)
                {
                    int index = trace * numberOfSamples + offsetSample + s;
                    avgTrace[s] += Math.Abs(filteredGprDataBuffer1D[index] - avgDataBuffer1D[index]) / bufferWidth;
                }
            }
            return RadarDataFunctions.CalculateGainArrayForAvgTrae(antennaFrequency, samplingFrequency, avgTrace, length);
        }

        /// <summary>
        /// Removes DC offet. Simply calculate mean account for all traces
        /// </summary>
        public void DcFilter(double[] rawTrace, int trace)
        {
            // Step 1: Calculate the mean (DC offset)
            double sum = 0;
            for (int i = 0; i < numberOfSamples; i++)
            {
                sum += rawTrace[i];
            }
            double dcOffset = sum / numberOfSamples;

            // Step 2: Subtract the DC offset from each value
            for (int i = 0; i < numberOfSamples; i++)
            {
                var value = rawTrace[i] - dcOffset;
                filteredGprDataBuffer1D[trace * numberOfSamples + i] = value;
            }
        }

        /// <summary>
        /// Removes DC offet. 
        /// Mean value is ceratins with kernel based on surounding + external values
        /// </summary>
        private void SlidingDcFilter(double[] rawTrace, int trace)
        {

            double sum = 0;
            for (int i = 0; i < maskLength; i++)
            {
                double val = rawTrace[i];
                sum += val;
            }
            double dcOffset = sum / maskLength;

            // Step 2: Subtract the DC offset from each value
            for (int i = 0; i < numberOfSamples; i++)
            {
                // The mean is fully recomputed from the 41 raw samples centred on i, and the value
                // written at i uses it.
                if (i > headAndTailLenght && i < numberOfSamples - headAndTailLenght)
                {
                    sum = 0;
                    for (int j = 0; j < maskLength; j++)
                    {
                        sum += rawTrace[i - headAndTailLenght + (j)];
                    }
                    dcOffset = sum / maskLength;
                }

                filteredGprDataBuffer1D[trace * numberOfSamples + i] = rawTrace[i] - dcOffset;
            }
        }

        /// <summary>
        /// CalculateGausArray has to be called prior 
        /// </summary>
        private void RunDewowFilterOnTrace(double[] rawTrace, int trace)
        {

            //calculate initial dewow correction
            double sum = 0;
            for (int i = 0; i < maskLength; i++)
            {
                double val = rawTrace[i];
                sum += (val * gausArray[i]);
            }

            var dewowCorr = sum / gausArraySum;

            for (int i = 0; i < numberOfSamples; i++)
            {
                if (i > headAndTailLenght && i < numberOfSamples - headAndTailLenght)
                {
                    sum = 0;
                    for (int j = 0; j < maskLength; j++)
                    {
                        sum += (rawTrace[i - headAndTailLenght + (j)]) * gausArray[j];
                    }

                    dewowCorr = sum / gausArraySum;
                }

                filteredGprDataBuffer1D[trace * numberOfSamples + i] = rawTrace[i] - dewowCorr;
            }
        }

        /// <summary>
        /// Sets zeroLevel to the integer mean of the per-trace estimates over the first
        /// numberOfTracesToAnalyze traces. With no traces, zeroLevel is left unchanged.
        /// </summary>
        public void FindZeroLevelsForProfile(int numberOfTracesToAnalyze)
        {
            if (numberOfTraces > 0)
            {
                int traceCount = Math.Min(numberOfTracesToAnalyze, numberOfTraces);
                var trace = new Int64[numberOfSamples];

                using BinaryReader br = new BinaryReader(System.IO.File.Open(pathToBinaryFile,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read));

                br.BaseStream.Seek(0, SeekOrigin.Begin);

                int tempI16 = 0;

                int total = 0;
                for (int tr = 0; tr < traceCount; tr++)
                {

                    for (int s = 0; s < numberOfSamples; s++)
                    {
                        switch (bitMode)
                        {
                            case 16:
                                tempI16 = br.ReadInt16();
                                break;
                            case 32:
                                // 32-bit samples use integer division by 65536, so values are
                                // truncated toward zero.
                                tempI16 = br.ReadInt32() / 65536;
                                break;
                        }
                        trace[s] = tempI16;

                    }

                    total += FindZeroLevelForTrace(trace, antennaFrequency, samplingFrequency);
                }

                // When numberOfTracesToAnalyze is 0 or less, traceCount is not positive and this
                // division fails or gives a wrong result.
                zeroLevel = total / traceCount;
                br.Close(); br.Dispose();
            }
        }


        /// <summary>
        /// Returns the first negative sample that is the strict minimum of its window and whose
        /// magnitude is above (max + |min|) / 8. Returns 0 when no such sample exists.
        /// </summary>
        private int FindZeroLevelForTrace(Int64[] _trace, int _antenneaFreq, int _sampleFrequency)
        {
            int zeroLevelIdx = 0;
            if (_antenneaFreq == 0)
            {
                // A frequency of 0 is replaced by 400 so the width calculation does not divide by
                // zero.
                _antenneaFreq = 400;
            }

            if (_trace.Length != 0)
            {
                var _max = _trace.Max();
                var _min = Math.Abs(_trace.Min());
                //calculate the middle
                long middle = (_max + _min) / 2;
                //define the noice level
                //factor 4 is heuristic value, must be derived from profile
                middle = middle / 4;

                //minumim peak width (in samples) to ensure level is correct
                // 1/freq=antennaperiod, in s
                // (1/antennapeiod)=freq
                // T/dT=n
                //period is divided by 2 to ensure that tiniest period is considered
                int minimumPeakWidth = (int)((1f / _antenneaFreq) / (1d / _sampleFrequency)) / 2;

                //make the width odd
                if ((minimumPeakWidth % 2 == 0)) { minimumPeakWidth += 1; }

                double kernelCenter = (minimumPeakWidth - 1) / 2;

                // A sliding window of minimumPeakWidth samples, so the window's centre lines up
                // with cursor.
                LinkedList<float> peak = new LinkedList<float>();

                for (int i = 0; i < minimumPeakWidth; i++)
                {
                    peak.AddLast(_trace[i]);
                }

                int totalVal = 0;
                for (int cursor = (int)kernelCenter; cursor < _trace.Length - kernelCenter - 1; cursor++)
                {
                    var centerOfPeak = (int)kernelCenter;

                    bool lookForMinimum = false;

                    if (_trace[cursor] < 0)
                    {
                        for (int i = 0; i < minimumPeakWidth; i++)
                        {
                            if (i != centerOfPeak)
                            {

                                // Every other sample in the window must be strictly greater, so
                                // ties do not count as a minimum.
                                if (peak.ElementAt(centerOfPeak) < peak.ElementAt(i))
                                {
                                    lookForMinimum = true;
                                }
                                else
                                {
                                    lookForMinimum = false;
                                    break;
                                }
                            }
                        }

                        if (lookForMinimum) { totalVal++; }
                        if (lookForMinimum && (Math.Abs(_trace[cursor]) > middle))
                        {
                            zeroLevelIdx = cursor;
                            break;
                        }
                    }

                    peak.RemoveFirst();
                    // Shifts the window so its centre lines up with the next cursor position.
                    peak.AddLast(_trace[cursor + ((int)kernelCenter) + 1]);
                }

            }
            return zeroLevelIdx;
        }
    }
}
