/*
 * Turns a capillary's length (cm) and inner diameter (micrometres) into meters, then SetupMethod
 * derives a rinse pressure and duration and a separation pressure and duration from them. Each
 * pressure is capped at 100. When a pressure is capped, CalcT1 or CalcT2 stretches that step's
 * base time (24 or 60) by the same ratio, so pressure times time stays the same, and the duration
 * follows from that time. SetupMethod must run before the rounded properties hold anything but 0.
 * It returns false when either time falls outside its limits.
 */
using System;

namespace TORSANO.PA800Plus
{
    internal class CalibrationCalculationMethod
    {
        private const double ExtendDataCollectionTime = 25.0;
        private double m_dPressureRinse;
        private double m_dRinseDuration;
        private double m_dPressureSeparate;
        private double m_dSeparateDuration;
        private readonly double m_diameter;
        private readonly double m_length;
        private const double Viscosity = 0.000891;
        /// <summary>
        /// Base rinse time. SetupMethod may overwrite it, so a second call starts from the
        /// stretched value rather than 24.
        /// </summary>
        private double m_time1 = 24.0;
        private double m_time2 = 60.0;
        
        internal CalibrationCalculationMethod(double dLength, double dDiameter, int nDataChannel)
        {
            // Centimetres to meters, e.g. 60 becomes 0.6.
            m_length = dLength / 100.0;
            // Micrometres to meters, e.g. 75 becomes 7.5e-5.
            m_diameter = dDiameter * 0.000001;
            DataChannel = nDataChannel;
        }

        internal int DataChannel { get; }

        internal double PressureRinse => Math.Round(m_dPressureRinse, 2);

        internal double CapillaryInternalDiameter => m_diameter;

        internal double CapillaryLengthInMeters => m_length;

        internal double PressureSeparate => Math.Round(m_dPressureSeparate, 2);

        internal double RinseDuration => Math.Round(m_dRinseDuration, 2);

        internal double SeparateDuration => Math.Round(m_dSeparateDuration, 2);

        private double CalcPressureRinse()
        {
            // Pressure grows with the square of the length and falls with the time and with the
            // square of the diameter.
            var t1 = 0.028512 * m_length * m_length;
            var t2 = m_time1 * m_diameter * m_diameter;
            return 1.450377E-4 * (t1/t2);
        }

        private double CalcPressureSeparation()
        {
            // Same form as the rinse pressure, but one length factor is shortened by 0.102 and the
            // time is m_time2.
            var t1 = 0.028512 * (m_length - 0.102) * m_length;
            var t2 = m_time2 * m_diameter * m_diameter; 
            return 1.450377E-4 * (t1/t2);
        }

        public bool SetupMethod()
        {
            var bRet = true;
            // for rinse
            m_dPressureRinse = CalcPressureRinse();
            // Example: a computed 150 makes CalcT1 return 150 / 100 * 24 = 36, and the pressure is
            // then held at 100.
            if (m_dPressureRinse > 100.0)
            {
                m_time1 = CalcT1(m_dPressureRinse);
                m_dPressureRinse = 100.0;
            }
            // Five times the rinse time, divided by 60; with the unstretched 24 this is 2.0.
            m_dRinseDuration = 5.0 * m_time1 / 60.0; 
                    
            // for separate
            m_dPressureSeparate = CalcPressureSeparation();
            if (m_dPressureSeparate > 100.0)
            {
                m_time2 = CalcT2(m_dPressureSeparate);
                m_dPressureSeparate = 100.0;
            }
            // Twice the separation time plus the extra collection time, over 60; with 60 this is
            // (120 + 25) / 60 = 2.4167, which the property rounds to 2.42.
            m_dSeparateDuration = (2.0 * m_time2 + ExtendDataCollectionTime) / 60.0;

            // this condition is based on technical information page 41
            // (PA800 Plus Intelligent CE System Technical Information); -1 is CalcT1/CalcT2's error
            if (m_time1 > 120 || m_time2 > 150 || m_time1 < 0 || m_time2 < 0)
            {
                bRet = false;
            }
            return bRet;
        }

        private double CalcT1(double dDeltaP)
        {
            // Scales the base 24 by how far the pressure exceeds 100, so pressure times time stays
            // constant; a result of -1 fails the later check.
            var dRet = dDeltaP / 100.0 * 24.0;
            if (dRet > 120.0)
            {
                dRet = -1; // error condition
            }
            return dRet;
        }

        private double CalcT2(double dDeltaP)
        {
            // Same proportional stretch for the separation time from base 60; a result of -1
            // fails the later check.
            var dRet = dDeltaP / 100.0 * 60.0;
            if (dRet > 150.0)
            {
                dRet = -1; // error condition
            }
            return dRet;
        }

    }    
}
