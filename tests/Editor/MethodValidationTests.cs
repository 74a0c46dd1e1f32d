/*
 * Checks method validation on editor sessions. A new method's only error is the missing Wait on
 * the device's Ready; after AddWait it validates clean. Each rule case then breaks one rule on an
 * otherwise valid method and expects its formatted message. A run time shorter than the last
 * command's end produces a warning, not an error.
 */
using System.Linq;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor;
using Xunit;
using R = TORSANO.PA800PlusResources.Properties.Resources;

namespace PA800Plus.Tests.Editor
{
    [Collection("Editor")]
    public class MethodValidationTests
    {
        /// <summary>
        /// Single throws unless the new method holds exactly one command of that name, so these
        /// cases depend on the Separate and End steps the method is seeded with.
        /// </summary>
        private static ICommandStep Seeded(EditorSession s, string name) =>
            s.Method.AllSteps.OfType<ICommandStep>().Single(c => c.Symbol.Name == name);

        [Fact]
        public void SeededMethodWithWait_IsValid_AndBlocksSavingOnError()
        {
            using (var s = new EditorSession("UV"))
            {
                var result = s.Method.Validate();
                // Errors must equal this one-element list, and that error alone blocks saving.
                Assert.Equal(new[] { string.Format(R.MethodValidationError_Missing_Wait, s.Device) }, result.Errors);
                Assert.False(result.CanSave);
                s.AddWait();
                Assert.Empty(s.Method.Validate().Errors);
                Assert.Empty(s.PlugIn.ValidatePages());
            }
        }

        [Theory]
        [InlineData("InjectAfterSeparate")]
        [InlineData("FirstSeparateNotAtZero")]
        [InlineData("MissingEnd")]
        [InlineData("Overlap")]
        [InlineData("VacuumPressure")]
        [InlineData("InjectDuration")]
        [InlineData("VialCombination")]
        [InlineData("IncrementWithoutPosition")]
        public void Rule_ReportsItsError(string rule)
        {
            using (var s = new EditorSession("UV"))
            {
                s.AddWait();
                string expected = null;
                // Each case changes one thing. Contains is used below, so other errors may appear
                // alongside the expected one.
                switch (rule)
                {
                    case "InjectAfterSeparate":
                        s.AddCommand("Inject", 1);
                        expected = string.Format(R.MethodValidationError_Inject_after_Separate, "Inject");
                        break;
                    case "FirstSeparateNotAtZero":
                        // The seeded Separate is replaced by one at 2 min, so no Separate starts
                        // at zero.
                        Seeded(s, "Separate").Remove();
                        s.AddCommand("Separate", 2, SeparationMethodStage.Run, ("Separation_Time", "1"));
                        expected = R.MethodValidationError_First_Separate_not_at_zero;
                        break;
                    case "MissingEnd":
                        Seeded(s, "End").Remove();
                        expected = R.MethodValidationError_Missing_End;
                        break;
                    case "Overlap":
                        // A one-minute Rinse starting at 0.5 min must overlap a seeded command.
                        s.AddCommand("Rinse", 0.5, SeparationMethodStage.Run, ("Rinse_Duration", "1"));
                        expected = R.MethodValidationError_Commands_Overlap;
                        break;
                    case "VacuumPressure":
                        s.AddCommand("Rinse", 2, SeparationMethodStage.Run, ("Rinse_Pressure_or_Vacuum", "Vacuum"), ("Rinse_Pressure", "20"));
                        // A pressure of 20 with Vacuum selected falls outside the range 0.1 to 5.0
                        // psi given in the message.
                        expected = string.Format(R.AuditMessage_InvalidPressure, "Rinse", 0.1, 5.0, "psi");
                        break;
                    case "InjectDuration":
                        s.AddCommand("Inject", 0, SeparationMethodStage.InjectPreparation, ("Inject_Type", "Pressure"), ("Inject_Pressure", "0.5"), ("Inject_Duration", "0.5"));
                        // An inject duration of 0.5 is below the allowed 1.0 to 999.0.
                        expected = string.Format(R.AuditMessage_InvalidDuration, "Inject", 1.0, 999.0);
                        break;
                    case "VialCombination":
                        Seeded(s, "Separate").Parameters.Single(p => p.Symbol.Name == "Outlet_Position").BindingValue = "SO:D1";
                        // The new outlet SO:D1 pairs with the seeded inlet SI:A1, a combination
                        // the validator rejects for Separate.
                        expected = string.Format(R.MethodValidationError_Invalid_inlet_outlet_combination, "SI:A1", "SO:D1", "Separate");
                        break;
                    case "IncrementWithoutPosition":
                        // An inlet increment is given without an inlet position.
                        s.AddCommand("Rinse", 3, SeparationMethodStage.Run, ("Inlet_Vial_Increment", "2"));
                        expected = string.Format(R.MethodValidationError_Cant_Use_Inlet_Increment_Without_Inlet_Position, "Rinse");
                        break;
                }
                Assert.Contains(expected, s.Method.Validate().Errors);
            }
        }

        [Fact]
        public void RunEndingBeforeLastCommand_IsAWarningOnly()
        {
            using (var s = new EditorSession("UV"))
            {
                s.AddWait();
                // The session's default run time is 10 min. A Rinse at 9.5 min lasting 1 min ends
                // at 10.5, so the warning reports 10.5 and no error is raised.
                s.AddCommand("Rinse", 9.5, SeparationMethodStage.Run, ("Rinse_Duration", "1"));
                var result = s.Method.Validate();
                Assert.Empty(result.Errors);
                Assert.Equal(new[] { string.Format(R.MethodValidationError_Run_Ends_Before_Last_Command, 10.5) }, result.Warnings);
            }
        }
    }
}
