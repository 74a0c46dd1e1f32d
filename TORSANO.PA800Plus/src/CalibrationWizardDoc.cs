/*
 * Holds per-channel capillary settings and a single block of detector data, and finds the largest
 * signal step in that block. AppendDataEnlarged replaces the buffer with scaled, rounded values.
 * AnalyzeDataBuffer then smooths and differentiates them through CalculateDerivatives, which pads
 * both ends before calling FilterBuffer.CalcDerivatives; it scales the first derivative down and
 * scans it for a rise that later settles. Per-channel arrays have two entries indexed by channel
 * minus one. When the trigger file exists at construction, each stage appends diagnostic lines to
 * the dump file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace TORSANO.PA800Plus
{
    internal class CalibrationWizardDoc
    {
        // Dump file
        private const string Dumpfile = "C:\\\\CalibWizardDataDump.txt";
        // Trigger to start log
        private const string TriggerFile = "C:\\\\CalibWizardDataDump.trg";
        /// <summary>
        /// Read once in the constructor, so creating or deleting the trigger file later does not
        /// change this instance.
        /// </summary>
        private readonly bool m_diagnosticDataDump;
        /// <summary>
        /// Like the other per-channel arrays it holds two entries, so nChan must be 1 or 2; any
        /// other value throws IndexOutOfRangeException.
        /// </summary>
        private readonly double[] m_calculatedCCF; // m_calculatedCCF[nChan - 1]
        private readonly double[] m_diameter;   // Exact number from factory [u]
        private readonly double[] m_length;   // Exact number from factory [cm]
        private readonly int m_channel;
        /// <summary>
        /// Count of points in the current block, set by AppendDataEnlarged; it is 0 until the first
        /// append.
        /// </summary>
        private int m_dataBufferIndex;
        private readonly int[] m_targetRFU;
        //data buffer
        private readonly List<float> m_mPDataBuffer;

        
        internal CalibrationWizardDoc(int channel)
        {
            m_channel = channel;
            m_diameter = new[] {75.0, 75.0};
            m_length = new[] {60.0, 60.0};
            m_targetRFU = new[] {35, 35};
            
            m_calculatedCCF = new double[2];
            m_diagnosticDataDump = IsDiagnostic();
            m_dataBufferIndex = 0;
            
            m_mPDataBuffer = new List<float>();
        }

        /// <summary>
        /// Returns the largest step height in buffer units, or -1 when no positive step is found.
        /// It needs at least one stored point, because with none the end padding in
        /// CalculateDerivatives reads data[0] of an empty array and throws.
        /// </summary>
        internal int AnalyzeDataBuffer()
        {
            var nRet = 0;   // nRet: nMaxStepHeight
            double[] smooth = null;
            double[] first = null;
            double[] second = null;
            
            var ai = new int[m_dataBufferIndex];
            var an = new int[m_dataBufferIndex];
            var n = new int[m_dataBufferIndex];
            var an2 = new int[m_dataBufferIndex];
            
            if (m_diagnosticDataDump)
            {
                using (var swDDlog = new StreamWriter(Dumpfile, true))
                {
                    // Just put current date and time
                    DateTime dateTime = DateTime.Now;
                    swDDlog.WriteLine(Environment.NewLine);
                    swDDlog.WriteLine("LIF Calibration Wizard Task Starts: {0}/{1}/{2} {3}:{4}:{5}", 
                        dateTime.Month, dateTime.Day, dateTime.Year, dateTime.Hour, dateTime.Minute, dateTime.Second);
                    swDDlog.WriteLine("Empower Driver AssemblyVersion = " + Assembly.GetExecutingAssembly().GetName().Version);
                    swDDlog.WriteLine("Detector Channel               : " + m_channel);
                }
            }
            
            // If the derivative calculation reports failure, the scan is skipped and the result
            // falls through to -1.
            if (CalculateDerivatives(m_mPDataBuffer.ToArray(), m_dataBufferIndex, ref smooth, ref first, ref second, 9))
            {
                for (var i = 0; i < m_dataBufferIndex; i++)
                {
                    // Adding 0.5 then casting truncates toward zero, so positives round to nearest
                    // but negatives do not: -2.7 gives -2.2 and then -2.
                    ai[i] = (int) (smooth[i] + 0.5);
                    an[i] = (int) (first[i] + 0.5);
                    n[i] = (int) (second[i] + 0.5);
                }
                // Convert 1st derivative to avoid too large value.
                
                // Search for max value
                var nMax = 0;
                for (var i = 0; i < m_dataBufferIndex; ++i)
                {
                    if (Math.Abs(an[i]) > nMax)
                        nMax = Math.Abs(an[i]);
                }
                
                // Calculate digit of nMax
                var nExp = (int) Math.Floor(Math.Log10(nMax)) - 2;     // minus 2 digits for safety
                if (nExp <= 0)
                    nExp = 1;
                
                // Calculate divider (10^nExp)
                const double nBase = 10d;
                var nDiv = (int) Math.Pow(nBase, nExp);
                
                if (m_diagnosticDataDump)
                {
                    using (var swDDlog = new StreamWriter(Dumpfile, true))
                    {
                        swDDlog.WriteLine(string.Format("Exp = {0}\\tDiv = {1}", nExp, nDiv));
                    }
                }

                // Save original first derivative
                for (var i = 0; i < m_dataBufferIndex; i++)
                {
                    // Keeps the unscaled first derivative for the dump table only; the step search
                    // uses the scaled values.
                    an2[i] = an[i];
                }
                
                // First derivative / Divider
                for (var i = 0; i < m_dataBufferIndex; i++)
                {
                    // Integer division truncates toward zero, so slopes smaller than the divider
                    // become 0 and do not count as a rise.
                    an[i] /= nDiv;
                }
                
                if (m_diagnosticDataDump)
                {
                    using (var swDDlog = new StreamWriter(Dumpfile, true))
                    {
                        swDDlog.WriteLine("Converted Derivative: 1st Derivative = (1st Derivative) / nDiv");
                        swDDlog.WriteLine("No.  Raw Data Signal   1st Derivative   Converted Derivative");
                        for (var i = 0; i < m_dataBufferIndex; i++)
                        {
                            swDDlog.WriteLine(string.Format(" {0,-5}\\t {1,-18}\\t {2,-17}\\t {3,-18}", 
                                i + 1, m_mPDataBuffer[i], an2[i], an[i]));
                        }
                    }
                }
                
                // Detect step.
                // StepFinding
                var nStep1 = -1; // first step position
                var bSearchFirstStep = true;  // True: Search first step, False: Search second step
                var bLookingForPeak = false;
                // Two-phase scan. A first step starts where the scaled derivative goes from at
                // most 0 to above 0. After that, the scan waits for the derivative to begin
                // falling. The step ends at the next point where the current value is above 0 and
                // the following one is at most 4. Each completed step is measured and the search
                // restarts, so several steps can be found and only the tallest is kept.
                for (var i = 0; i < (m_dataBufferIndex - 1); i++)
                {
                    if (bSearchFirstStep)
                    {
                        // If 1st derivative at point X is <= 0 and at point X+1 is > 0,
                        // then point X+1 is the beginning of step.
                        if ((an[i] <= 0) && (an[i + 1] > 0))
                        {
                            nStep1 = i + 1;
                            bSearchFirstStep = false; // look second step
                            if (m_diagnosticDataDump)
                            {
                                using (var swDDlog = new StreamWriter(Dumpfile, true))
                                {
                                    swDDlog.WriteLine("First step found, Converted Derivative[{0}] = {1}", 
                                        nStep1 + 1, an[nStep1]);
                                }
                            }
                        }
                    }
                    else // second step
                    {
                        if (!bLookingForPeak)
                        {
                            // Look for the peak
                            if (an[i] > an[i + 1])
                            {
                                bLookingForPeak = true;
                            }
                        }
                        else
                        {
                            if ((an[i] > 0) && (an[i + 1] <= 4))
                            {
                                var nStep2 = i + 1;
                                // Height is the end value minus the start value in scaled buffer
                                // units, truncated to int.
                                var nHeight = (int) (m_mPDataBuffer[nStep2] - m_mPDataBuffer[nStep1]);
                                if (nHeight > nRet)
                                    nRet = nHeight;
                                if (m_diagnosticDataDump)
                                {
                                    using (var swDDlog = new StreamWriter(Dumpfile, true))
                                    {
                                        swDDlog.WriteLine(string.Format("Second step found, Converted Derivative[{0}] = {1}", 
                                            nStep2, an[nStep2]));
                                        swDDlog.WriteLine(string.Format("Data Point of Step2 = {0}, Step1 = {1}", 
                                            m_mPDataBuffer[nStep2], m_mPDataBuffer[nStep1]));
                                        swDDlog.WriteLine(string.Format("Max Step Height (Step2 - Step1) = {0}", nRet));
                                    }
                                }

                                // The next first-step match overwrites this before it is read
                                // again.
                                nStep1 = 0;  // Clear 1st step data
                                bSearchFirstStep = true; // Search again
                                bLookingForPeak = false;
                            }
                        }
                    }
                }
            }
            // Step Height cannot be minus. Set invalid if < 0.
            if (nRet <= 0)
                nRet = -1;

            // Heights below 30000, -1 included, only add a "Step not found" dump line; the value
            // is still returned as is.
            if (nRet < 30000)
            {
                if (m_diagnosticDataDump)
                {
                    using (var swDDlog = new StreamWriter(Dumpfile, true))
                    {
                        swDDlog.WriteLine(string.Format("Step not found, Step height = {0}.", nRet));
                    }
                }
            }

            return nRet;
        }

        private static bool CalculateDerivatives(float[] data, int size, ref double[] smooth,
            ref Double[] first, ref Double[] second, int filterSize = 9, int bunch = 1)
        {
            // For the default filterSize 9, nFilter2 is 5. The padded buffer then gets 5 copies of
            // the first value in front and 5 of the last behind, so 100 points become 110.
            var nFilter2 = (filterSize + 1) / 2;

            // pass data to filter with end values for filter size
            var bufData = new double[size + 2 * nFilter2];

            for (var i = 0; i < nFilter2; ++i)
                bufData[i] = data[0];
            for (var i = 0; i < size; ++i) // pass other part
                bufData[i + nFilter2] = data[i];
            for (var i = 0; i < nFilter2; ++i)
                bufData[size + nFilter2 + i] = data[size - 1];

            double[] tbufOd = null;
            double[] tbufODer = null;
            double[] tbufODer2 = null;
            var bRetVal = FilterBuffer.CalcDerivatives(bufData, size + 2 * nFilter2, ref tbufOd, ref tbufODer, ref tbufODer2, bunch);

            // Arrays are allocated only when the caller passes null; non-null arrays are reused
            // and must hold at least size items.
            if (smooth == null)
            {
                smooth = new double[size];
            }
            if (first == null)
            {
                first = new double[size];
            }
            if (second == null)
            {
                second = new double[size];
            }

            for (var i = 0; i < size; ++i)
            {
                // Reading at offset nFilter2 drops the padded ends, so index i lines up with
                // data[i].
                smooth[i] = tbufOd[nFilter2 + i];
                first[i] = tbufODer[nFilter2 + i];
                second[i] = tbufODer2[nFilter2 + i];
            }
            // The copies above are made whether or not FilterBuffer reported success; only the
            // returned flag tells the caller.
            return bRetVal;
        }

        internal bool AppendDataEnlarged(float[] pnData)
        {
            var nLength = pnData.Length;
            // Each call replaces the previous block rather than adding to it.
            m_mPDataBuffer.Clear();
            foreach (var dVal in pnData)
            {
                // Scales by 100000 and rounds with Convert.ToInt32, which rounds halves to even;
                // 0.0123456 becomes 1234.56 and then 1235. Inputs whose scaled value exceeds the
                // int range, about ±21474.8, throw OverflowException.
                m_mPDataBuffer.Add((float) Convert.ToInt32(dVal * 100000d));
            }
            // The index is the size of this block, and the buffer holds only this block, so the
            // return is true when every value was stored.
            m_dataBufferIndex = nLength;

            if (!m_diagnosticDataDump) return m_mPDataBuffer.Count == nLength;
            
            using (var swDDlog = new StreamWriter(Dumpfile, true))
            {
                for (var i = 0; i < nLength; i++)
                {
                    swDDlog.WriteLine(string.Format("dataBuffer[{0}] = {1} [raw data {2}]", i, m_mPDataBuffer[i], pnData[i]));
                }
            }
            return m_mPDataBuffer.Count == nLength;
        }

        internal int GetChannel() {return m_channel;}

        /// <summary>
        /// nChan is 1-based, so the default for either channel is 35.
        /// </summary>
        internal int GetTargetRFU(int nChan)
        {
            return m_targetRFU[nChan - 1];
        }

        internal void SetCalcCCF(int nChan, double dCalcCCF)
        {
            // Stored per channel, with the 1-based channel mapped to index nChan - 1.
            m_calculatedCCF[nChan-1] = dCalcCCF;
            if (!m_diagnosticDataDump) return;
            
            using (var swDDlog = new StreamWriter(Dumpfile, true))
            {
                swDDlog.WriteLine(string.Format("dCalcCCF = {0}", dCalcCCF));
            }
        }
        
        internal void SetDiameter(int nChan, double dDiameter) {m_diameter[nChan - 1] = dDiameter;}
        internal void SetLength(int nChan, double dLength) {m_length[nChan - 1] = dLength;}
        internal void SetTargetRFU(int nChan, int nTargetRFU) {m_targetRFU[nChan - 1] = nTargetRFU;}

        /// <summary>
        /// Only the file's presence matters; its contents are never read.
        /// </summary>
        private bool IsDiagnostic()
        {
            return File.Exists(TriggerFile);
        }
    }
}
