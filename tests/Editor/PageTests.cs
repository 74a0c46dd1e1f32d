/*
 * Drives the editor pages of each detector through their controls, reached by reflection. The
 * tests check the property steps those controls write and the validation errors that follow. Value
 * reads a device property step's numeric value, and Row finds a channel's row in a channel grid on
 * the detector page. The controls write into the same method that Validate checks, so each test
 * edits a control and then reads the step or the errors.
 */
using System.Linq;
using System.Windows.Forms;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components;
using Xunit;
using R = TORSANO.PA800PlusResources.Properties.Resources;

namespace PA800Plus.Tests.Editor
{
    [Collection("Editor")]
    public class PageTests
    {
        /// <summary>
        /// The path is relative to the device. FindPropertyStep returns null for a property with no
        /// step, so this throws for such a path.
        /// </summary>
        private static double? Value(EditorSession s, string path) =>
            ((INumericSymbolValue)s.Method.FindPropertyStep(s.Device + "." + path).SymbolValue).Value;

        /// <summary>
        /// Rows are matched on the text of their first cell; First throws if the grid has no row
        /// for the channel.
        /// </summary>
        private static DataGridViewRow Row(EditorSession s, string grid, string channel) =>
            EditorSession.Field<ChannelGridControl>(s.Page(1).Control, grid).Grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == channel);

        [Fact]
        public void GeneralPage_TypedLimitGoesIntoItsStep_OutOfRangeDoesNot()
        {
            using (var s = new EditorSession("UV"))
            {
                var box = EditorSession.Field<PropertyStepTextBox>(s.Page(0).Control, "propertyStepTextBoxPowerLimit");
                // The typed text is written into the Power_Limit step at once. Out-of-range text
                // such as "99" leaves the earlier 5 in place.
                box.Text = "5";
                Assert.Equal(5, Value(s, "Power_Limit"));
                box.Text = "99";
                Assert.Equal(5, Value(s, "Power_Limit"));
            }
        }

        [Fact]
        public void PdaPage_FilterOfChannel1_IsCopiedToTheOtherFilters()
        {
            using (var s = new EditorSession("PDA"))
            {
                var filter = EditorSession.Field<PropertyStepComboBox>(s.Page(1).Control, "propertyStepComboBoxFilter");
                // Index 2 gives the value 2 for channel 1's filter, and the page copies that value
                // to the other four channels.
                filter.SelectedIndex = 2;
                var expected = Value(s, "Absorbance_1.Filter");
                Assert.Equal(2, expected);
                foreach (var channel in new[] { "Absorbance_2", "Absorbance_3", "Peak_Channel", "Reference_Channel" })
                    Assert.Equal(expected, Value(s, channel + ".Filter"));
            }
        }

        [Fact]
        public void PdaValidation_DisabledChannelAndReferenceChannel()
        {
            using (var s = new EditorSession("PDA"))
            {
                // Setting a wavelength for Absorbance_2, whose acquisition is off, and turning on
                // the reference channel while Reference_Channel is not acquiring must each give an
                // error.
                Row(s, "channelGrid2D", "Absorbance_2").Cells["Wavelength"].Value = "254";
                Row(s, "channelGrid2D", "Absorbance_1").Cells["Use_Reference_Channel"].Value = "Yes";
                var errors = s.Method.Validate().Errors;
                Assert.Contains(string.Format(R.MethodValidationError_Time_Program_has_Property_of_Disabled_Channel, "Wavelength", "Absorbance_2"), errors);
                Assert.Contains(R.MethodValidatioError_Reference_Channel_Disabled, errors);

                // Turning on acquisition for Reference_Channel and Absorbance_1 must clear the
                // reference error and permit a wavelength on Absorbance_1.
                Row(s, "channelGrid2D", "Reference_Channel").Cells["AcqOn"].Value = true;
                Row(s, "channelGrid2D", "Absorbance_1").Cells["AcqOn"].Value = true;
                Row(s, "channelGrid2D", "Absorbance_1").Cells["Wavelength"].Value = "230";
                errors = s.Method.Validate().Errors;
                Assert.DoesNotContain(R.MethodValidatioError_Reference_Channel_Disabled, errors);
                Assert.DoesNotContain(string.Format(R.MethodValidationError_Time_Program_has_Property_of_Disabled_Channel, "Wavelength", "Absorbance_1"), errors);
            }
        }

        [Theory]
        [InlineData("8", "0.5", "2,4,8")]
        [InlineData("2", "4", "0.5,1,2")]
        [InlineData("1", "1", null)]
        public void PdaValidation_RatePair(string channelRate, string spectralRate, string allowed)
        {
            using (var s = new EditorSession("PDA"))
            {
                // Each row sets a channel rate and a spectral rate and gives the spectral rates
                // allowed with that channel rate. For example, channel rate 8 with spectral rate
                // 0.5 must report "2,4,8", while 1 with 1 is a valid pair.
                s.Method.FindPropertyStep(s.Device + ".Channel_Rate").SymbolValue.BindingValue = channelRate;
                Row(s, "channelGrid3D", "Spectrum").Cells["Spectral_Rate"].Value = spectralRate;
                var errors = s.Method.Validate().Errors;
                var message = string.Format(R.MethodValidationError__Invalid_rate_combination, "Channel_Rate", "Spectral_Rate", allowed);
                // With a valid pair, no error may mention Spectral_Rate.
                if (allowed == null) Assert.DoesNotContain(errors, e => e.Contains("Spectral_Rate"));
                else Assert.Contains(message, errors);
            }
        }

        [Fact]
        public void PdaPage_3DWavelengthLimits_MarkedWhileMinimumExceedsMaximum()
        {
            using (var s = new EditorSession("PDA"))
            {
                var grid = EditorSession.Field<ChannelGridControl>(s.Page(1).Control, "channelGrid3D");
                Row(s, "channelGrid3D", "Spectrum").Cells["MinWavelength"].Value = "590";
                Row(s, "channelGrid3D", "Spectrum").Cells["MaxWavelength"].Value = "300";
                // Row 0 is the Spectrum row. A minimum of 590 above a maximum of 300 marks the
                // minimum; raising the maximum to 600 clears that mark.
                var min = (INumericSymbolValue)grid.GetSymbolValue("MinWavelength", 0);
                Assert.True(min.ConstraintError.HasError);
                Row(s, "channelGrid3D", "Spectrum").Cells["MaxWavelength"].Value = "600";
                Assert.False(min.ConstraintError.HasError);
            }
        }

        [Fact]
        public void UvValidation_WavelengthOfChannelOnlyWithAcquisition()
        {
            using (var s = new EditorSession("UV"))
            {
                Row(s, "channelGrid2D", "Absorbance_1").Cells["Wavelength"].Value = "214";
                var message = string.Format(R.MethodValidationError_Time_Program_has_Property_of_Disabled_Channel, "Wavelength", "Absorbance_1");
                Assert.Contains(message, s.Method.Validate().Errors);
                Row(s, "channelGrid2D", "Absorbance_1").Cells["AcqOn"].Value = true;
                Assert.DoesNotContain(message, s.Method.Validate().Errors);
            }
        }

        [Fact]
        public void LifPage_EditsBothChannels_AndListsTheChannels()
        {
            using (var s = new EditorSession("LIF"))
            {
                // Channel 2's emission wavelength becomes 600, while channel 1 keeps 520, so the
                // page edits each channel's step separately.
                EditorSession.Field<PropertyStepTextBox>(s.Page(1).Control, "propertyStepTextBoxEmissionWavelengthChannel2").Text = "600";
                EditorSession.Field<PropertyStepComboBox>(s.Page(1).Control, "propertyStepComboBoxDynamicRangeChannel1").SelectedIndex = 0;
                Assert.Equal(600, Value(s, "Relative_Fluorescence_2.Emission_Wavelength"));
                Assert.Equal(520, Value(s, "Relative_Fluorescence_1.Emission_Wavelength"));
                Assert.NotNull(Value(s, "Relative_Fluorescence_1.Dynamic_Range"));
                var grid = EditorSession.Field<ChannelGridControl>(s.Page(1).Control, "channelGrid2D");
                Assert.Contains(grid.Channels, c => c.Name == "Relative_Fluorescence_2");
            }
        }

        [Theory]
        [InlineData("PDA", 0)]
        [InlineData("UV", 1)]
        [InlineData("LIF", 2)]
        public void WizardFinish_WritesDetectorType(string detector, int number)
        {
            using (var s = new EditorSession(detector))
            {
                // The Detector_Type step exists only after FinishWizard. It then holds 0, 1 or 2
                // for PDA, UV and LIF.
                Assert.Null(s.Method.FindPropertyStep(s.Device + ".Detector_Type"));
                s.PlugIn.FinishWizard();
                Assert.Equal(number, Value(s, "Detector_Type"));
            }
        }
    }
}
