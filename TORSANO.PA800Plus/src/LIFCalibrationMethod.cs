/*
 * Builds the LIF calibration time program and a text report from a capillary's length and internal
 * diameter, a detector channel and a target RFU. The constructor hands the capillary data to
 * CalibrationCalculationMethod and keeps whether its SetupMethod call reported the times within
 * limits. It also converts the calculation's minute durations to seconds in
 * LIFCalibrationRunTimes. The step list and the report both read these results afterwards. No
 * field changes after construction, so repeated calls give the same steps and text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TORSANO.PA800Plus.Comm;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;

namespace TORSANO.PA800Plus
{
    /// <summary>
    /// The LIF calibration method: a pressure rinse followed by a pressure separation, with
    /// pressures and durations from the capillary's length and internal diameter
    /// (CalibrationCalculationMethod). The instrument takes pressures in psi; isPsi only decides
    /// the unit the report shows.
    /// </summary>
    internal class LIFCalibrationMethod
    {
        /// <summary>
        /// Keeps one or two decimals: 20 becomes "20.0", 2.5 stays "2.5" and 1.234 becomes "1.23".
        /// </summary>
        private const string ValueFormat = "0.0#";
        private readonly bool m_isPsi;
        /// <summary>
        /// False when SetupMethod did not accept the computed times. Only the report shows this, as
        /// a note after the total run time.
        /// </summary>
        private readonly bool m_isWithinLimits;
        private readonly CalibrationCalculationMethod m_calculation;
        private readonly LIFCalibrationRunTimes m_runTimes;

        internal LIFCalibrationMethod(bool isPsi, double capillaryTotalLength, double capillaryInternalDiameter,
            int detectorChannel, int targetRFU)
        {
            m_isPsi = isPsi;
            CapillaryLength = capillaryTotalLength;
            CapillaryInternalDiameter = capillaryInternalDiameter;
            DetectorChannel = detectorChannel;
            TargetRFU = targetRFU;

            m_calculation = new CalibrationCalculationMethod(capillaryTotalLength, capillaryInternalDiameter, detectorChannel);
            // The calculation must be set up here, before its pressures and durations are read
            // below and by the other members.
            m_isWithinLimits = m_calculation.SetupMethod();
            // The calculation's durations are in minutes, while the run times hold seconds: a 2
            // min rinse becomes 120 s.
            m_runTimes = new LIFCalibrationRunTimes(m_calculation.RinseDuration * 60.0, m_calculation.SeparateDuration * 60.0);
        }

        /// <summary>Capillary total length in cm.</summary>
        internal double CapillaryLength { get; }

        /// <summary>Capillary internal diameter in µm.</summary>
        internal double CapillaryInternalDiameter { get; }

        internal int DetectorChannel { get; }

        /// <summary>
        /// Only echoed in the summary; neither the steps nor the calculation use it.
        /// </summary>
        internal int TargetRFU { get; }

        /// <summary>Separation (data collection) time in minutes.</summary>
        internal double SeparateDuration => m_calculation.SeparateDuration;

        /// <summary>Rinse plus separation in minutes.</summary>
        internal double TotalRunTime => (m_runTimes.FirstRinseRunTimeInSec + m_runTimes.SeparateRunTimeInSec) / 60.0;

        /// <summary>
        /// The time program: rinse at time 0, separation when the rinse ends, method end after
        /// both; each action item follows the parameter items it uses.
        /// </summary>
        internal IEnumerable<TimeProgramStep> GetLIFCalibrationStepsAlternative()
        {
            // Separation starts when the rinse ends. A 120 s rinse puts it at 2.0 min, and with a
            // 10 min separation the method end lands at TotalRunTime, 12.0 min.
            var separateTime = (float) (m_runTimes.FirstRinseRunTimeInSec / 60.0);
            // Pressure-or-vacuum items carry the enum as an int, and the other parameter items
            // carry text in ValueFormat. Each action item carries "1", and the separation voltage
            // is set to zero.
            return new List<TimeProgramStep>
            {
                Step(0f, Constants.RinsePressureOrVacuumItemId, (int) PressureOrVacuum.Pressure),
                Step(0f, Constants.RinsePressureItemId, Format(m_calculation.PressureRinse)),
                Step(0f, Constants.RinseDurationItemId, Format(m_calculation.RinseDuration)),
                Step(0f, Constants.RinseItemId, "1"),
                Step(separateTime, Constants.SeparateVoltageItemId, Format(0.0)),
                Step(separateTime, Constants.SeparatePressureOrVacuumItemId, (int) PressureOrVacuum.Pressure),
                Step(separateTime, Constants.SeparatePressureItemId, Format(m_calculation.PressureSeparate)),
                Step(separateTime, Constants.SeparateDurationItemId, Format(m_calculation.SeparateDuration)),
                Step(separateTime, Constants.SeparateItemId, "1"),
                Step((float) TotalRunTime, Constants.MethodEndItemId, "1")
            };
        }

        internal string GetParametersSummary()
        {
            // The invariant culture keeps decimal points in the summary independent of the
            // machine's regional settings.
            return string.Format(CultureInfo.InvariantCulture,
                "LIF calibration: channel {0}, target RFU {1}, capillary length {2} cm, internal diameter {3} um",
                DetectorChannel, TargetRFU, CapillaryLength, CapillaryInternalDiameter);
        }

        internal string GetLIFCalibrationMethodReport()
        {
            // The calculation's pressures are in psi and are converted here only for display.
            var unit = m_isPsi ? PressureUnit.PSI : PressureUnit.MBAR;
            var unitName = Enum.GetEnumDescription(unit);
            var report = new StringBuilder();
            report.AppendLine(GetParametersSummary());
            report.AppendLine(string.Format(CultureInfo.InvariantCulture, "Rinse: {0} {1} for {2} min",
                Util.ConvertPSIToCurrentPressureUnit(m_calculation.PressureRinse, unit), unitName, m_calculation.RinseDuration));
            report.AppendLine(string.Format(CultureInfo.InvariantCulture, "Separate: {0} {1} for {2} min",
                Util.ConvertPSIToCurrentPressureUnit(m_calculation.PressureSeparate, unit), unitName, m_calculation.SeparateDuration));
            // The limits note is appended only when SetupMethod did not accept the times.
            report.Append(string.Format(CultureInfo.InvariantCulture, "Total run time: {0:0.##} min{1}", TotalRunTime,
                m_isWithinLimits ? string.Empty : " (rinse or separation time beyond the instrument's limits)"));
            return report.ToString();
        }

        private static TimeProgramStep Step(float time, long itemId, object itemData)
        {
            return new TimeProgramStep {Time = time, ItemId = itemId, ItemData = itemData};
        }

        private static string Format(double value)
        {
            return value.ToString(ValueFormat, CultureInfo.InvariantCulture);
        }
    }
}
