using TORSANO.PA800PlusResources.Enums;

namespace TORSANO.PA800Plus
{
    /// <summary>
    /// The inlet and outlet vial and tray resolved at batch preflight for one program step of one
    /// sample; looked up when the time program or a command's parameters are built.
    /// </summary>
    internal class SequenceVialPosition
    {
        public CompositeCommand CompositeCommand { get; set; }
        public int InletVial { get; set; }
        public InletTray InletTray { get; set; }
        public int OutletVial { get; set; }
        public OutletTray OutletTray { get; set; }
        public int ProgramStepIndex { get; set; }
        public int RunningSampleNumber { get; set; }
    }
}
