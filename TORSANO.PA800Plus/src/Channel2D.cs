/*
 * Holds a channel reference and two retention times. Each time setter ignores a value within 1e-8
 * of the stored one, so only real changes are logged at Detail_1 and stored.
 */
using Mivotor.Chromeleon.Symbols;
using TORSANO.PA800PlusResources;

namespace TORSANO.PA800Plus
{
    internal class Channel2D
    {
        private double m_acqOffRetentionTime;
        private double m_acqOnRetentionTime;
        
        public IChannel Channel { get; set; }

        public double AcqOffRetentionTime
        {
            get => m_acqOffRetentionTime;
            set
            {
                // Example: stored 1.0, new 1.000000005 differs by 5e-9 and is ignored. Because the
                // test is negated, a NaN value also returns early and leaves the stored time
                // unchanged.
                if (!(System.Math.Abs(m_acqOffRetentionTime - value) > 1e-8)) return;
                
                Logger.LogInfo(DebugLevel.Detail_1, $"value={value}");
                m_acqOffRetentionTime = value;
            }
        }

        public double AcqOnRetentionTime
        {
            get => m_acqOnRetentionTime;
            set
            {
                
                // Same tolerance and NaN behaviour as the acquisition-off setter.
                if (!(System.Math.Abs( m_acqOnRetentionTime - value) > 1e-8)) return;
                
                Logger.LogInfo(DebugLevel.Detail_1, $"value={value}");
                m_acqOnRetentionTime = value;
            }
        }
    }
}
