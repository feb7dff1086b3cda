/*
 * Groups a set of gain, contrast and filter on/off settings as public fields that callers can read
 * and set directly, and can produce an independent copy of them.
 */
namespace ViewR
{
    public class Filterparameters
    {


        public bool autoZeroLevel;
        public bool autoGain;
        public double linearGain;
        public double exponentialGain;
        public double contrast;
        public bool dewowEnabled;
        public bool dcEnabled;
        public bool backgroundRemovalEnabled;


        /// <summary>
        /// Copies all eight fields; since each is a bool or double, the copy shares no state with
        /// the original, so changing one leaves the other unchanged.
        /// </summary>
        public Filterparameters CloneDeep()
        {
            return new Filterparameters()
            {
                autoZeroLevel = this.autoZeroLevel,
                autoGain = this.autoGain,
                linearGain = this.linearGain,
                exponentialGain = this.exponentialGain,
                contrast = this.contrast,
                dewowEnabled = this.dewowEnabled,
                dcEnabled = this.dcEnabled,
                backgroundRemovalEnabled = this.backgroundRemovalEnabled
            };
        }

    }
}
