/*
 * Holds the inlet and outlet start vials and their increments, tied to a composite command and one
 * program step index.
 */
using TORSANO.PA800PlusResources.Enums;

namespace TORSANO.PA800PlusResources
{
    internal class VialIncrement
    {
        public CompositeCommand CompositeCommand { get; set; }
        public int ProgramStepIndex { get; set; }
        public int InletStartVial { get; set; }
        public int InletIncrement { get; set; }
        public int OutletStartVial { get; set; }
        public int OutletIncrement { get; set; }
    }
}
