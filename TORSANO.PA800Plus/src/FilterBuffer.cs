using System;

namespace TORSANO.PA800Plus
{
    /// <summary>
    /// Smoothing and derivatives of a signal buffer for the LIF calibration step search
    /// (CalibrationWizardDoc). A nine-point Savitzky-Golay filter gives the smoothed signal and
    /// the first and second derivative per data point; bunch is the spacing of the nine points.
    /// </summary>
    internal static class FilterBuffer
    {
        private const int HalfWidth = 4;

        // Nine-point coefficients: quadratic smoothing, linear first derivative, quadratic
        // second derivative.
        private static readonly double[] SmoothCoefficients = {-21, 14, 39, 54, 59, 54, 39, 14, -21};
        private const double SmoothNorm = 231.0;
        private static readonly double[] FirstCoefficients = {-4, -3, -2, -1, 0, 1, 2, 3, 4};
        private const double FirstNorm = 60.0;
        private static readonly double[] SecondCoefficients = {28, 7, -8, -17, -20, -17, -8, 7, 28};
        private const double SecondNorm = 462.0;

        /// <summary>
        /// Fills smooth, first and second (allocated here when null or too short) with size values
        /// each. Points beyond the ends of the buffer repeat the edge value.
        /// </summary>
        internal static bool CalcDerivatives(double[] data, int size, ref double[] smooth, ref double[] first,
            ref double[] second, int bunch)
        {
            var length = Math.Max(size, 0);
            if (smooth == null || smooth.Length < length)
                smooth = new double[length];
            if (first == null || first.Length < length)
                first = new double[length];
            if (second == null || second.Length < length)
                second = new double[length];

            if (data == null || size < 1 || size > data.Length || bunch < 1)
                return false;

            for (var i = 0; i < size; i++)
            {
                double s = 0, d1 = 0, d2 = 0;
                for (var k = -HalfWidth; k <= HalfWidth; k++)
                {
                    var value = data[Math.Min(Math.Max(i + k * bunch, 0), size - 1)];
                    s += SmoothCoefficients[k + HalfWidth] * value;
                    d1 += FirstCoefficients[k + HalfWidth] * value;
                    d2 += SecondCoefficients[k + HalfWidth] * value;
                }

                smooth[i] = s / SmoothNorm;
                first[i] = d1 / FirstNorm / bunch;
                second[i] = d2 / SecondNorm / ((double) bunch * bunch);
            }

            return true;
        }
    }
}
