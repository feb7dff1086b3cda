/*
 * Pairs a trace number with a timestamp, held in public fields.
 */
namespace ViewR
{
    public class TimeData
    {
        public int traceNumber;
        public DateTime time;
    }
}
