using System;

namespace ViewR
{
    /// <summary>
    /// Where the cursor of a radargram was put: swath, channel, trace and sample below the zero
    /// level.
    /// </summary>
    public class RadargramCursorChangedEventArgs : EventArgs
    {
        public string SwathName { get; }
        public int SwathNumber { get; }
        public int ChannelNumber { get; }
        public int Trace { get; }
        public int Sample { get; }

        public RadargramCursorChangedEventArgs(string swathName, int swathNumber, int channelNumber, int trace, int sample)
        {
            SwathName = swathName;
            SwathNumber = swathNumber;
            ChannelNumber = channelNumber;
            Trace = trace;
            Sample = sample;
        }
    }
}
