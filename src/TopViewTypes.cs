using System.Collections.Generic;
using Stateless;

namespace ViewR
{
    /// <summary>
    /// One run of traces of a swath that lies inside the cut polygon.
    /// </summary>
    public class CutInfo
    {
        public int SwathNumber;
        public int StartTrace;
        public int StopTrace;
    }

    /// <summary>
    /// Offset of the GPS prism from the antenna, in metres.
    /// </summary>
    public class GpsPrismOffset
    {
        public double X;
        public double Y;
        public double Z;

        public GpsPrismOffset(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>
    /// What a click on the survey map does: pick a swath (pointer) or draw the area to cut.
    /// </summary>
    public class InteractionMode
    {
        public enum Mode { Pointer, Cut }

        private enum Trigger { StartCut, Cancel }

        private readonly StateMachine<Mode, Trigger> machine = new StateMachine<Mode, Trigger>(Mode.Pointer);

        public InteractionMode()
        {
            machine.Configure(Mode.Pointer)
                .Permit(Trigger.StartCut, Mode.Cut)
                .Ignore(Trigger.Cancel);
            machine.Configure(Mode.Cut)
                .Permit(Trigger.Cancel, Mode.Pointer)
                .Ignore(Trigger.StartCut);
        }

        public Mode Current => machine.State;

        public void StartCut()
        {
            machine.Fire(Trigger.StartCut);
        }

        /// <summary>
        /// Back to the pointer.
        /// </summary>
        public void Cancel()
        {
            machine.Fire(Trigger.Cancel);
        }
    }
}
