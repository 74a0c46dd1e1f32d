/*
 * Tests that drive the PA800Plus editor's time-program page the way a user would, then check the
 * listed rows, the error messages and the method's stages. Each test builds an EditorSession: a
 * simulated driver with the given detector, a new method (run time 10 unless stated) and the
 * plug-in pages opened and entered. It then works the page's private controls by name and reads
 * back Rows as "time name" strings, or the steps of a stage. Messages collects the texts that
 * CustomErrorMessage would otherwise display.
 */
using System.Linq;
using System.Windows.Forms;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor;
using Xunit;
using R = TORSANO.PA800PlusResources.Properties.Resources;

namespace PA800Plus.Tests.Editor
{
    /// <summary>
    /// The collection turns off parallel runs, because each session replaces the static
    /// CustomErrorMessage.Display and sessions running side by side would record into each other's
    /// Messages.
    /// </summary>
    [Collection("Editor")]
    public class TimeProgramTests
    {
        [Fact]
        public void PageEnter_SeedsSeparateAtZeroAndEndAtRunTime()
        {
            using (var s = new EditorSession("UV"))
            {
                // Entering the pages seeds the program: Separate at 0 and End at the default run
                // time of 10, each listed with three decimals.
                Assert.Equal(new[] { "0.000 Separate", "10.000 End" }, s.Rows);
                // The only Run command step is Separate, and its inlet position starts as "SI:A1".
                Assert.Equal("SI:A1", s.Steps(SeparationMethodStage.Run).OfType<ICommandStep>().Single().Parameters.Single(p => p.Symbol.Name == "Inlet_Position").BindingValue);
            }
        }

        [Fact]
        public void Commands_InsertChangeRemoveAndMove()
        {
            using (var s = new EditorSession("PDA"))
            {
                s.Command("AutoZero", "2");
                Assert.Contains("2.000 AutoZero", s.Rows);

                s.Select(System.Array.IndexOf(s.Rows, "2.000 AutoZero"));
                // A null name keeps the current combo choice, so Change only moves the selected
                // step to 3 and the list stays in time order.
                s.Command(null, "3", "changeCommandButton");
                Assert.Equal(new[] { "0.000 Separate", "3.000 AutoZero", "10.000 End" }, s.Rows);

                // Row 1 is now the AutoZero at 3.000.
                s.Select(1);
                s.Ctl<Button>("removeCommandButton").PerformClick();
                Assert.Equal(new[] { "0.000 Separate", "10.000 End" }, s.Rows);

                s.Select(0);
                // Inserting at 0 while Separate (row 0) is selected puts AutoZero ahead of
                // Separate at the same time.
                s.Command("AutoZero", "0");
                Assert.Equal(new[] { "0.000 AutoZero", "0.000 Separate", "10.000 End" }, s.Rows);
                s.Select(0);
                // Down and Up reorder steps that share the same time, here 0.000.
                s.Ctl<Button>("downButton").PerformClick();
                Assert.Equal(new[] { "0.000 Separate", "0.000 AutoZero", "10.000 End" }, s.Rows);
                s.Select(1);
                s.Ctl<Button>("upButton").PerformClick();
                Assert.Equal("0.000 AutoZero", s.Rows[0]);
            }
        }

        [Fact]
        public void Properties_InsertChangeRemove_AndValueOutsideRangeIsMarked()
        {
            using (var s = new EditorSession("UV"))
            {
                // Index 1 switches the inner tab control to the property controls.
                s.Ctl<TabControl>("tabControl").SelectedIndex = 1;
                var combo = s.Ctl<ComboBox>("propertiesComboBox");
                combo.SelectedItem = combo.Items.Cast<Mivotor.Chromeleon.DDK.V2.Symbols.Client.ISymbol>().First(p => p.Name == "Relay_1");
                s.Ctl<TextBox>("propertyTimeTextBox").Text = "1.5";
                s.Ctl<Button>("insertPropertyButton").PerformClick();
                Assert.Contains("1.500 Relay_1", s.Rows);
                s.Select(System.Array.IndexOf(s.Rows, "1.500 Relay_1"));
                s.Ctl<TextBox>("propertyTimeTextBox").Text = "2";
                s.Ctl<Button>("changePropertyButton").PerformClick();
                Assert.Contains("2.000 Relay_1", s.Rows);
                Assert.DoesNotContain("1.500 Relay_1", s.Rows);
                s.Select(System.Array.IndexOf(s.Rows, "2.000 Relay_1"));
                s.Ctl<Button>("removePropertyButton").PerformClick();
                Assert.DoesNotContain(s.Rows, r => r.EndsWith("Relay_1"));

                combo.SelectedItem = combo.Items.Cast<Mivotor.Chromeleon.DDK.V2.Symbols.Client.ISymbol>().First(p => p.Path.EndsWith("Cartridge_Temperature.Nominal"));
                var value = s.Ctl<TextBox>("propertyValueTextBox");
                value.Text = "99";
                // The Leave handler is private and no focus change happens here, so it is invoked
                // by reflection; 99 lies outside the nominal temperature's range, and the box
                // turns LightPink.
                s.TimeProgram.GetType().GetMethod("PropertyValueTextBox_Leave", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(s.TimeProgram, new object[] { value, System.EventArgs.Empty });
                Assert.Contains("LightPink", typeof(Control).GetProperty("BackColor").GetValue(value).ToString());
            }
        }

        [Fact]
        public void Properties_ListChannelWavelengthAndBandwidth_AndInsertOne()
        {
            using (var s = new EditorSession("PDA"))
            {
                s.Ctl<TabControl>("tabControl").SelectedIndex = 1;
                var combo = s.Ctl<ComboBox>("propertiesComboBox");
                var paths = combo.Items.Cast<Mivotor.Chromeleon.DDK.V2.Symbols.Client.ISymbol>().Select(p => p.Path).ToList();
                // With a PDA detector, the list offers Wavelength and Bandwidth for three
                // absorbance channels and for the peak channel.
                foreach (var channel in new[] { "Absorbance_1", "Absorbance_2", "Absorbance_3", "Peak_Channel" })
                    foreach (var property in new[] { ".Wavelength", ".Bandwidth" })
                        Assert.Contains(s.Device + "." + channel + property, paths);
                combo.SelectedItem = combo.Items.Cast<Mivotor.Chromeleon.DDK.V2.Symbols.Client.ISymbol>().First(p => p.Path == s.Device + ".Absorbance_2.Wavelength");
                s.Ctl<TextBox>("propertyTimeTextBox").Text = "4";
                s.Ctl<Button>("insertPropertyButton").PerformClick();
                // The inserted step appears in the Run stage as a property step on that exact
                // path.
                Assert.Contains(s.Steps(SeparationMethodStage.Run).OfType<IPropertyStep>(), p => p.Symbol.Path == s.Device + ".Absorbance_2.Wavelength");
            }
        }

        /// <summary>
        /// With a run time of 10, time 11 is refused with the range "[0.0...10.0]" put in place of
        /// "$" in the message, while 9.5 is inserted without any message.
        /// </summary>
        [Theory]
        [InlineData("11", false)]
        [InlineData("9.5", true)]
        public void CommandTime_BeyondRunTimeIsRefused(string time, bool inserted)
        {
            using (var s = new EditorSession("UV"))
            {
                s.Command("AutoZero", time);
                Assert.Equal(inserted, s.Rows.Any(r => r.EndsWith("AutoZero")));
                Assert.Equal(!inserted, s.Messages.Contains(R.Error_TimeStepIsExceededMethodRunTime.Replace("$", "[0.0...10.0]")));
            }
        }

        [Fact]
        public void SecondEnd_IsRefused()
        {
            using (var s = new EditorSession("UV"))
            {
                // A second End, even at 0, is refused with only the one-End error, and exactly one
                // End row remains.
                s.Command("End", "0");
                Assert.Equal(new[] { R.MethodValidationError_Only_One_End_Command_Is_Allowed }, s.Messages);
                Assert.Single(s.Rows, r => r.EndsWith("End"));
            }
        }

        /// <summary>A method whose Run and InjectPreparation stages hold no time step gets one at 0 for Separate and for Wait.</summary>
        [Fact]
        public void StagesWithoutTimeSteps_GetOneAtZeroForSeparateAndWait()
        {
            // Clears the stage's private m_steps list, so the stage still exists but holds no time
            // step before the pages open.
            void Empty(EditMethod m, SeparationMethodStage stage) =>
                EditorSession.Field<System.Collections.Generic.List<ITimeStep>>(m.Stages.GetStage(stage).TimeSteps, "m_steps").Clear();
            using (var s = new EditorSession("UV", prepare: m => { Empty(m, SeparationMethodStage.Run); Empty(m, SeparationMethodStage.InjectPreparation); }))
            {
                // Entering the page re-creates a time step at 0 that holds Separate.
                Assert.Equal("Separate", s.Steps(SeparationMethodStage.Run).Single().Symbol.Name);
                var combo = s.Ctl<ComboBox>("commandsComboBox");
                // Wait is chosen by its Path, "Wait", because it is a method-level symbol and not
                // under the device.
                combo.SelectedItem = combo.Items.Cast<Mivotor.Chromeleon.DDK.V2.Symbols.Client.ISymbol>().First(c => c.Path == "Wait");
                s.Command(null, "0");
                // The Wait step goes to InjectPreparation, not Run.
                Assert.Equal("Wait", s.Steps(SeparationMethodStage.InjectPreparation).Single().Symbol.Name);
            }
        }

        /// <summary>A command typed for a time that has a Run time step goes there, also while a StopRun step is selected.</summary>
        [Fact]
        public void Insert_AtExistingTime_WithEndSelected_LandsAtTypedTime()
        {
            using (var s = new EditorSession("UV"))
            {
                // These two inserts make time steps at 2 and 5 exist before the check.
                s.Command("AutoZero", "2");
                s.Command("AutoZero", "5");
                // End sits at 10, so the insert must use the typed time 2 and not the selected
                // row's time, which gives two AutoZero rows at 2.000.
                s.Select(System.Array.IndexOf(s.Rows, "10.000 End"));
                s.Command("AutoZero", "2");
                Assert.Equal(2, s.Rows.Count(r => r == "2.000 AutoZero"));
            }
        }
    }
}
