/*
 * Drives the LIF calibration commands of the hosted driver against the GPIB test instrument or the
 * simulator. It checks the calibration status, the message and the two factors the instrument
 * holds. Each job test seeds instrument items, connects, sets properties and runs commands by
 * name, then reads the factors back from the instrument. The status values used here are 0 Idle, 1
 * Running, 2 Failed and 3 CCFCalculated. The factors held at start are written back after a
 * failure, a cancel or a No.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using PA800Plus.Tests.Driver;
using Mivotor.Chromeleon.StandIn;
using Xunit;
using Texts = TORSANO.PA800PlusResources.Properties.Resources;

namespace PA800Plus.Tests.Lif
{
    /// <summary>
    /// The LIF calibration jobs through the driver as example/Program.cs joins it. A whole
    /// calibration lasts the method's run time (at least 4.42 min) plus the layer's waits, so only
    /// two run to the end (on the stand-in instrument); the step analysis is in LifMethodTests.
    /// </summary>
    public class LifJobTests
    {
        /// <summary>
        /// Reads a string property of the driver by name; the LIF error and warning messages are
        /// checked through it.
        /// </summary>
        private static string Text(Hosted hosted, string name) => hosted.Get<StringProperty>(name).Value;

        /// <summary>
        /// Parses an instrument item with the invariant culture, since the instrument writes its
        /// factors with a dot. Item 255 holds the channel 1 factor that Connect waits for, and item
        /// 256 holds the second factor.
        /// </summary>
        private static float Ccf(Hosted hosted, int item) => float.Parse(hosted.Instrument.Value(item), CultureInfo.InvariantCulture);

        // Connected once the driver has read the instrument's channel 1 factor after initializing.
        private static void Connect(Hosted hosted, double ccf1)
        {
            hosted.Connect();
            // The property is a double and the item was text, so the match allows 1e-6. The 10 s
            // limit covers the driver's read during initialization.
            Assert.True(Hosted.WaitFor(() => hosted.Get<DoubleProperty>("User_Manual_Calibration_Correction_Factor_Channel_1").Value is double v && Math.Abs(v - ccf1) < 1e-6, 10000));
        }

        private static Hosted StartOnInstrument(string channel = "2")
        {
            // The second argument is false here, which selects the GPIB test instrument whose
            // items the test can seed and read; true, used below, selects the simulator.
            var hosted = new Hosted("LIF", false);
            // The items are seeded before Connect so the driver reads them while initializing: a
            // capillary length of 60.2 cm, a channel 1 factor of 2.5 and a second factor of 0.8.
            hosted.Instrument.SetValue(87, "60.2");
            hosted.Instrument.SetValue(255, "2.5");
            hosted.Instrument.SetValue(256, "0.8");
            Connect(hosted, 2.5);
            // The diameter and the target RFU feed the calibration method. The target is set only
            // on the channel being calibrated.
            Assert.True(hosted.Set("Capillary_Internal_Diameter", "75"));
            Assert.True(hosted.Set("LIF_Calibration_Channel", channel));
            Assert.True(hosted.Set("Target_RFU_Channel_" + channel, "35"));
            Assert.True(hosted.Run("Start_LIF_Calibration"));
            // The status already reads Running when Run returns, before the instrument has left
            // Idle.
            Assert.Equal(1, hosted.Int("LIF_Calibration_Status"));  // Running
            return hosted;
        }

        [Fact]
        public void StartLifCalibration_RunsTheCalibrationMethodWithBothFactorsAtOne()
        {
            using (var hosted = StartOnInstrument())
            {
                // Device_State leaves 1 (Idle) once the instrument starts the program it was sent.
                Assert.True(Hosted.WaitFor(() => hosted.Int("Device_State") != 1));  // the method runs
                // These are the item ids of the program sent to the instrument. They are the same
                // ids LifMethodTests checks on the method itself, and the last step lies at 4.42
                // min.
                Assert.Equal(new[] { 13, 15, 12, 16, 38, 35, 37, 33, 42, 143 }, hosted.Instrument.TimeProgram.Select(s => s.ItemId));
                Assert.Equal(4.42f, hosted.Instrument.TimeProgram.Last().Time, 3);
                // Rinse pressure in psi from the instrument's capillary length (60.2 cm) and 75 um.
                var rinsePressure = hosted.Instrument.TimeProgram.Single(s => s.ItemId == 15).Value;
                // Reinterprets the bytes of the step's stored value as a float, so the pressure
                // sits in the program as the bit pattern of a single.
                Assert.Equal(11.1f, BitConverter.ToSingle(BitConverter.GetBytes(rinsePressure), 0));
                // While the method runs, both factors on the instrument read 1, even though only
                // channel 2 is calibrated.
                Assert.True(Hosted.WaitFor(() => Ccf(hosted, 255) == 1f && Ccf(hosted, 256) == 1f));
                // Stopping here ends the method early and restores the factors, as the stop test
                // below checks.
                Assert.True(hosted.Run("Stop_LIF_Calibration"));
            }
        }

        // A whole calibration on the stand-in: the shortest method (4.42 min) plus the layer's waits.
        private static void WaitForTheEnd(Hosted hosted) =>
            Assert.True(Hosted.WaitFor(() => hosted.Int("LIF_Calibration_Status") != 1, 330000));

        [Fact]
        public void LifCalibration_Channel1Completes_AcceptYesKeepsTheNewFactor_NoRestoresTheOld()
        {
            using (var hosted = StartOnInstrument("1"))
            {
                // Waits up to 330 s for the status to leave Running.
                WaitForTheEnd(hosted);
                Assert.Equal(3, hosted.Int("LIF_Calibration_Status"));  // CCFCalculated
                var message = Text(hosted, "LIF_Calibration_Error_Message");
                Assert.StartsWith(Texts.LIF_Calibration_Completed, message);
                // The message is the completed text followed by the new factor; 70.08 is compared
                // to two decimals.
                Assert.Equal(70.08f, float.Parse(message.Substring(Texts.LIF_Calibration_Completed.Length), CultureInfo.InvariantCulture), 2);
                // The calculated factor is not written yet: the instrument keeps 2.5 and 0.8 until
                // the user answers.
                Assert.True(Hosted.WaitFor(() => Ccf(hosted, 255) == 2.5f && Ccf(hosted, 256) == 0.8f));  // until accepted

                Assert.True(hosted.Run("Accept_LIF_CCF_Value", "Accept=Yes"));
                // Yes writes the new factor to channel 1 only and returns the status to Idle. The
                // 0.01 tolerance allows for the factor's trip through text.
                Assert.True(Hosted.WaitFor(() => Math.Abs(Ccf(hosted, 255) - 70.08f) < 0.01f && hosted.Int("LIF_Calibration_Status") == 0));
                // A channel 1 calibration leaves the second factor untouched.
                Assert.Equal(0.8f, Ccf(hosted, 256));

                // A later No still writes back the factors held at start, even after a Yes.
                Assert.True(hosted.Run("Accept_LIF_CCF_Value", "Accept=No"));
                Assert.True(Hosted.WaitFor(() => Ccf(hosted, 255) == 2.5f && Ccf(hosted, 256) == 0.8f));
            }
        }

        [Fact]
        public void LifCalibration_Channel2StepTooSmall_FailsAndRestoresTheFactors()
        {
            using (var hosted = StartOnInstrument())
            {
                // On channel 2 the instrument yields no step large enough for the target of 35, so
                // the run ends Failed.
                WaitForTheEnd(hosted);
                Assert.Equal(2, hosted.Int("LIF_Calibration_Status"));  // Failed
                Assert.Equal(Texts.LIF_Calibration_Step_Not_Found, Text(hosted, "LIF_Calibration_Error_Message"));
                Assert.True(Hosted.WaitFor(() => Ccf(hosted, 255) == 2.5f && Ccf(hosted, 256) == 0.8f));
            }
        }

        [Fact]
        public void StopLifCalibration_CancelsAndRestoresTheFactors()
        {
            using (var hosted = StartOnInstrument())
            {
                // Stop is tried only once the method runs; the simulated test below covers a Stop
                // refused while Idle.
                Assert.True(Hosted.WaitFor(() => hosted.Int("Device_State") != 1));

                Assert.True(hosted.Run("Stop_LIF_Calibration"));

                // A cancel takes the status straight back to Idle, not to Failed.
                Assert.Equal(0, hosted.Int("LIF_Calibration_Status"));  // Idle
                Assert.Equal(Texts.LIF_Calibration_Canceled_By_User, Text(hosted, "LIF_Calibration_Error_Message"));
                // The instrument itself returns to Idle after the stop.
                Assert.True(Hosted.WaitFor(() => hosted.Int("Device_State") == 1));
                Assert.True(Hosted.WaitFor(() => Ccf(hosted, 255) == 2.5f && Ccf(hosted, 256) == 0.8f));
            }
        }

        [Fact]
        public void SimulatedCalibration_StartsAndIsCanceledOnceTheMethodRuns()
        {
            // true selects the simulator, which ignores item values, so only the status and the
            // message are checked.
            using (var hosted = new Hosted("LIF", true))
            {
                hosted.Connect();
                // State 37 is Initializing, and the simulator needs up to 25 s to reach Idle.
                Assert.True(Hosted.WaitFor(() => hosted.Int("Device_State") == 37, 3000));  // Initializing
                Assert.True(Hosted.WaitFor(() => hosted.Int("Device_State") == 1, 25000));
                Assert.True(hosted.Set("Capillary_Internal_Diameter", "75"));

                Assert.True(hosted.Run("Start_LIF_Calibration"));
                Assert.Equal(1, hosted.Int("LIF_Calibration_Status"));
                // Stop is refused while the instrument is still idle, then accepted once the
                // simulated method has left idle (about 30 s).
                Assert.True(Hosted.WaitFor(() => hosted.Int("Device_State") != 1, 35000));
                // This Stop is accepted because Device_State has left Idle.
                Assert.True(hosted.Run("Stop_LIF_Calibration"));

                Assert.Equal(0, hosted.Int("LIF_Calibration_Status"));
                Assert.Equal(Texts.LIF_Calibration_Canceled_By_User, Text(hosted, "LIF_Calibration_Error_Message"));
            }
        }

        [Fact]
        public void SetLifCcfValue_WritesTheUserFactorAndWarnsBeyondTwentyPercent()
        {
            using (var hosted = new Hosted("LIF", false))
            {
                // Only the channel 1 factor is seeded, and Connect waits until the driver has read
                // 0.9.
                hosted.Instrument.SetValue(255, "0.9");
                Connect(hosted, 0.9);

                // 1.0 differs from the instrument's 0.9 by 0.1, inside 20 %, so the warning stays
                // empty. 1.5 differs by 0.6 and sets the warning.
                Assert.True(hosted.Set("User_Manual_Calibration_Correction_Factor_Channel_1", "1.0"));
                Assert.Equal(string.Empty, Text(hosted, "LIF_Calibration_Warning_Message"));
                Assert.True(hosted.Set("User_Manual_Calibration_Correction_Factor_Channel_1", "1.5"));
                Assert.Equal(Texts.LIF_Calibration_CCF_Warning, Text(hosted, "LIF_Calibration_Warning_Message"));
                // Setting the property alone writes nothing to the instrument, which still holds
                // 0.9.
                Assert.Equal(0.9f, Ccf(hosted, 255));

                // Set_LIF_CCF_Value copies the named channel's property to the instrument.
                Assert.True(hosted.Run("Set_LIF_CCF_Value", "Channel=1"));

                Assert.True(Hosted.WaitFor(() => Ccf(hosted, 255) == 1.5f));
            }
        }

        /// <summary>The instrument writes its factors with a dot, also to a host with a comma locale.</summary>
        [Fact]
        public void ManualCcf_OnACommaLocale_IsReadWithTheInstrumentsDecimalPoint()
        {
            // Both cultures are saved and replaced: the default one, so threads started now also
            // use de-DE, and this thread's own.
            var (defaultCulture, culture) = (CultureInfo.DefaultThreadCurrentCulture, Thread.CurrentThread.CurrentCulture);
            CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            // The finally restores both cultures, so later tests in the process do not run under
            // de-DE.
            try
            {
                using (var hosted = new Hosted("LIF", false))
                {
                    hosted.Instrument.SetValue(255, "0.9");
                    // Connect passes only if the driver read "0.9" as 0.9 and not with the comma
                    // culture.
                    Connect(hosted, 0.9);
                    Assert.True(hosted.Set("User_Manual_Calibration_Correction_Factor_Channel_1", "1.0"));
                    // An empty warning confirms that 1.0 was compared with 0.9, within 20 %.
                    Assert.Equal(string.Empty, Text(hosted, "LIF_Calibration_Warning_Message"));
                }
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = defaultCulture;
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
