/*
 * Checks the calibration wizard's step analysis on synthetic detector traces, and the calibration
 * method's program, run times, report and setup limits, without an instrument. Analyze enlarges a
 * trace, then returns the height of the largest rising step, or -1 when none rises. The method
 * tests read the item id, data and time of each generated step.
 */
using System;
using System.Linq;
using TORSANO.PA800Plus;
using Xunit;

namespace PA800Plus.Tests.Lif
{
    public class LifMethodTests
    {
        // A rising sigmoid step of the given height on a 0.1 baseline, as the detector delivers it
        // (before the wizard enlarges it by 100000).
        private static float[] Step(int points, params (int at, double height)[] steps)
        {
            // The seed is fixed, so the noise is the same on every run and the 1 % bounds don't
            // vary.
            var random = new Random(7);
            // Each step is a logistic curve centred on its point with a width of 3 points, and the
            // noise adds at most ±5e-5. For example, height 1.0 at 120 gives about 0.101 at point
            // 100 and about 1.099 at point 140.
            return Enumerable.Range(0, points).Select(i =>
                (float) (0.1 + steps.Sum(s => s.height / (1 + Math.Exp(-(i - s.at) / 3.0))) +
                         (random.NextDouble() - 0.5) * 1e-4)).ToArray();
        }

        private static int Analyze(float[] data)
        {
            var wizard = new CalibrationWizardDoc(1);
            // AppendDataEnlarged must accept the data before the buffer is analysed.
            Assert.True(wizard.AppendDataEnlarged(data));
            return wizard.AnalyzeDataBuffer();
        }

        [Theory]
        [InlineData(1.0)]
        [InlineData(0.35)]
        public void StepHeightIsMeasuredFromTheSmoothedDerivative(double height)
        {
            var stepHeight = Analyze(Step(290, (120, height)));

            // Enlarged by 100000, a height of 1.0 must give 99000 to 101000, and 0.35 must give
            // 34650 to 35350.
            Assert.InRange(stepHeight, height * 100000 * 0.99, height * 100000 * 1.01);
        }

        [Fact]
        public void LargestOfTwoStepsIsKept()
        {
            var stepHeight = Analyze(Step(290, (70, 0.4), (200, 0.9)));

            // The steps of 0.4 and 0.9 become 40000 and 90000, and only the larger is returned.
            Assert.InRange(stepHeight, 89000, 91000);
        }

        [Fact]
        public void FlatOrFallingSignalGivesNoStep()
        {
            Assert.Equal(-1, Analyze(Step(290)));
            // A step falling by 0.5 counts as no step, like a flat trace.
            Assert.Equal(-1, Analyze(Step(290, (120, -0.5))));
        }

        [Fact]
        public void MethodRinsesThenSeparatesWithPressuresInPsi()
        {
            // true asks for pressures in psi; 60 and 75 are the capillary length and diameter.
            var method = new LIFCalibrationMethod(true, 60, 75, 2, 35);

            var steps = method.GetLIFCalibrationStepsAlternative().ToList();

            Assert.Equal(new long[] {13, 15, 12, 16, 38, 35, 37, 33, 42, 143}, steps.Select(s => s.ItemId));
            Assert.Equal(new object[] {0, "11.03", "2.0", "1", "0.0", 0, "3.66", "2.42", "1", "1"}, steps.Select(s => s.ItemData));
            // The separation starts when the rinse ends, the method ends after both.
            Assert.Equal(new[] {0f, 0f, 0f, 0f, 2f, 2f, 2f, 2f, 2f, 4.42f}, steps.Select(s => s.Time));
            // The total of 4.42 is the rinse of 2.0 min (item 12) plus the separation of 2.42 min
            // (item 33). The separation steps therefore sit at 2, and the last step sits at 4.42.
            Assert.Equal(4.42, method.TotalRunTime, 6);
            Assert.Equal(2.42, method.SeparateDuration, 6);
        }

        [Fact]
        public void MbarUserGetsTheSameProgramAndAReportInMbar()
        {
            var psi = new LIFCalibrationMethod(true, 60, 75, 1, 35);
            var mbar = new LIFCalibrationMethod(false, 60, 75, 1, 35);

            // The program data are the same for both units; only the report's unit changes.
            Assert.Equal(psi.GetLIFCalibrationStepsAlternative().Select(s => s.ItemData),
                mbar.GetLIFCalibrationStepsAlternative().Select(s => s.ItemData));
            Assert.Contains("760.52 mbar", mbar.GetLIFCalibrationMethodReport());
            Assert.Contains("11.03 PSI", psi.GetLIFCalibrationMethodReport());
        }

        [Fact]
        public void NarrowCapillaryCapsPressureAndStretchesRinse()
        {
            var method = new LIFCalibrationMethod(true, 60, 20, 1, 35);

            var steps = method.GetLIFCalibrationStepsAlternative().ToList();

            // At 20 um the rinse pressure stops at 100.0 and the rinse lasts 3.1 min, so Separate
            // (item 42) starts at 3.1.
            Assert.Equal("100.0", steps.Single(s => s.ItemId == 15).ItemData);
            Assert.Equal("3.1", steps.Single(s => s.ItemId == 12).ItemData);
            Assert.Equal(3.1f, steps.Single(s => s.ItemId == 42).Time, 4);
        }

        [Theory]
        [InlineData(60, 75, true)]
        [InlineData(60, 10, false)]
        public void SetupMethodRejectsARinseBeyondTheInstrumentLimit(double length, double diameter, bool valid)
        {
            // 10 um fails setup while 75 um passes.
            Assert.Equal(valid, new CalibrationCalculationMethod(length, diameter, 1).SetupMethod());
        }
    }
}
