/*
 * Builds the editor page for the UV detector: a 2D channel grid plus combo boxes bound to detector
 * symbols, and a validation rule for the time program. The constructor reads the detector type
 * from the plug-in symbol and points the filter combo box at the configured channel 1 signal.
 * Initialize then fills the grid, hooks the wizard-finish and method-validation events, and
 * disables the page when the detector is not UV. On validation, channels shown in the grid but not
 * switched on in the AcquisitionOn stage count as inactive, and any wavelength or bandwidth step
 * on such a channel becomes an error that blocks saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components;
using Mivotor.Chromeleon.DDK.V2.Symbols;
using Mivotor.Chromeleon.DDK.V2.Symbols.Client;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;

namespace Mivotor.DDK.V2.PA800Plus.EditorPlugIn
{
    internal partial class UVDetectorPage : UserControl, IInitPage
    {
        /// <summary>
        /// Set in Initialize; read by the validation handler, GetNonActiveChannelsList and the
        /// wizard-finish handler.
        /// </summary>
        private IEditMethod? m_currentMethod;
        private readonly IEditorPlugIn m_editorPlugIn;
        /// <summary>
        /// Keeps its default enum value when the plug-in's Detector property has no value.
        /// </summary>
        private readonly DetectorType m_currentDetectorType;
        private string? m_channel1Name;

        /// <summary>
        /// The configuration parser supplies the UV channel 1 signal name, and the plug-in supplies
        /// the symbol tree that the detector type and channel list are read from.
        /// </summary>
        public UVDetectorPage(ConfigurationParser configurationParser, IEditorPlugIn plugIn)
        {
            InitializeComponent();

            // Must run after InitializeComponent, because it replaces the designer's fixed filter
            // symbol path with one built from the configured channel name.
            InitializeSymbolPaths(configurationParser);

            this.m_editorPlugIn = plugIn;

            // The cast throws if the Detector child is not a numeric property.
            var detectorTypeValue = ((INumericProperty)plugIn.Symbol.Children["Detector"]).Value;
            if (detectorTypeValue != null)
            {
                // The numeric property value is converted to int and then to the enum, so any
                // non-integer value is truncated or rounded by Convert.
                this.m_currentDetectorType = (DetectorType)Convert.ToInt32(detectorTypeValue);
                Logger.LogInfo(DebugLevel.Minimal, $"currentDetectorType={m_currentDetectorType}");
            }
            else
            {
                Logger.LogInfo(DebugLevel.Minimal, "(detectorTypeValue = null");
            }
        }

        public void Initialize(IPage page, IEditMethod editMethod)
        {
            Logger.Log(DebugLevel.Minimal, string.Empty);

            try
            {
                // register event
                page.Component.WizardFinishEvent += Component_WizardFinishEvent;
                // The grid is filled before validation is hooked, because the validation handler
                // takes its list of channel names from this grid.
                Fill2DChannelGrid(page.Component);

                m_currentMethod = editMethod;
                m_currentMethod.MethodValidationEvent += CurrentMethod_MethodValidationEvent;

                var vol = Util.GetNumericNumericSymbolValue(m_currentMethod, $"{m_editorPlugIn.Symbol.Name}.Detector_Type");

                // The page stays enabled when the Detector_Type step has no value, even if the
                // detector is not UV.
                if (vol != null && m_currentDetectorType != DetectorType.UV)
                {
                    page.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimal, $"{ex}");
                throw;
            }
        }

        /// <summary>
        /// Splits the channel 1 signal name from the configuration and appends ".Filter". For
        /// example, a signal named "UV_1" gives the path "UV_1.Filter".
        /// </summary>
        [System.ComponentModel.Localizable(false)]
        private void InitializeSymbolPaths(ConfigurationParser configurationParser)
        {
            Logger.LogInfo(DebugLevel.Minimal, string.Empty);

            try
            {
                m_channel1Name = configurationParser.GetSignalName(DetectorType.UV, ChannelType.Channel1);
                propertyStepComboBoxFilter.SymbolPath = $"{m_channel1Name}.Filter";
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimal, $"{ex}");
                throw;
            }
        }

        private void CurrentMethod_MethodValidationEvent(object? sender, MethodValidationArgs e)
        {
            Logger.LogInfo(DebugLevel.Minimal, $"{m_currentMethod}");

            // Set before any check runs, so a method that has errors can't be saved even when this
            // handler returns early.
            e.AllowSavingMethodWithErrors = false;

            try
            {
                var nonActiveChannelsList = GetNonActiveChannelsList();

                if (sender is not IEditMethod method)
                {
                    return;
                }

                // If every grid channel has an AcqOn step, there is nothing to check.
                if (!nonActiveChannelsList.Any())
                {
                    return;
                }

                foreach (var stage in method.Stages)
                {
                    foreach (var step in stage.TimeSteps)
                    {
                        foreach (var symbolStep in step.SymbolSteps)
                        {
                            if (symbolStep is not IPropertyStep propertyStep)
                            {
                                continue;
                            }

                            Logger.Log(DebugLevel.Minimal, $"propertyStep.Symbol.Name={propertyStep.Symbol.Name}, propertyStep BindingValue={propertyStep.SymbolValue?.BindingValue}");

                            // Only steps whose parent channel is inactive are checked further.
                            if (!nonActiveChannelsList.Contains(propertyStep.Symbol.Parent.Name))
                            {
                                continue;
                            }

                            // Substring match, so any property whose name contains "Wavelength" or
                            // "Bandwidth" is flagged. Example: the grid has channels A and B, and
                            // the AcquisitionOn stage has AcqOn only for A, so B is inactive; a
                            // step "Wavelength" under B produces one error that names the property
                            // and channel B.
                            var containsWavelength = symbolStep.Symbol.Name.Contains(UVDetectorPage.PropertyNames.Wavelength);
                            var containsBandwidth = symbolStep.Symbol.Name.Contains("Bandwidth");
                            if (!containsBandwidth && !containsWavelength)
                            {
                                continue;
                            }

                            e.AddErrorMessage(string.Format(
                                TORSANO.PA800PlusResources.Properties.Resources.MethodValidationError_Time_Program_has_Property_of_Disabled_Channel,
                                symbolStep.Symbol.Name,
                                propertyStep.Symbol.Parent.Name));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimal, $"{ex}");
                throw;
            }
        }

        /// <summary>
        /// With no eligible channels, the grid is disabled and never initialized.
        /// </summary>
        private void Fill2DChannelGrid(IEditorComponent pageComponent)
        {
            Logger.LogInfo(DebugLevel.Minimal, string.Empty);

            try
            {
                var channels = Get2DChannels();
                if (channels is { Count: > 0 })
                {
                    var channelDescriptions = new List<IChannelDescription>();
                    channelDescriptions.AddRange(CreateChannelDescriptions(channels));

                    var columnInfos = CreateChannelGridColumnInfo();

                    // Both display flags are set before Init receives the channel descriptions and
                    // column layout.
                    channelGrid2D.AcquisitionOnEnabled = true;
                    channelGrid2D.AcquisitionTimesVisible = true;
                    channelGrid2D.Init(pageComponent, channelDescriptions, columnInfos);
                }
                else
                {
                    channelGrid2D.Enabled = false;
                }

                Logger.LogInfo(DebugLevel.Minimal, "end");
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimal, $"{ex}");
                throw;
            }
        }

        /// <summary>
        /// Lazy iterator, so the log call and the descriptions run only when AddRange enumerates
        /// it.
        /// </summary>
        private IEnumerable<IChannelDescription> CreateChannelDescriptions(IEnumerable<ISymbol> channels)
        {
            Logger.LogInfo(DebugLevel.Minimal, string.Empty);

            foreach (var channel in channels)
            {
                yield return m_editorPlugIn.System.DataAcquisition.CreateChannelDescription(channel);
            }
        }

        /// <summary>
        /// Collects channels that have no BunchWidth child and are not evaluated as spectral.
        /// </summary>
        private IList<ISymbol> Get2DChannels()
        {
            Logger.LogInfo(DebugLevel.Minimal, string.Empty);
            var channels = new List<ISymbol>(3);
            var children = m_editorPlugIn.Symbol.ChildrenOfType(SymbolType.Channel);
            foreach (var channel in children)
            {
                // The cast to IChannel assumes every child of type Channel implements it.
                if (channel.Child("BunchWidth") != null || ((IChannel)channel).EvaluationType == ChannelEvaluationType.Spectral)
                {
                    continue;
                }

                channels.Add(channel);
            }

            return channels;
        }

        /// <summary>
        /// Defines the two grid columns, channel rate and wavelength, each with a localized header.
        /// </summary>
        private IList<ChannelGridColumnInfo> CreateChannelGridColumnInfo()
        {
            Logger.LogInfo(DebugLevel.Minimal, string.Empty);

            try
            {
                return new List<ChannelGridColumnInfo>
                {
                    new(UVDetectorPage.PropertyNames.ChannelRate, Properties.Resources.Channel_Col_ChannelRate , true),
                    new(UVDetectorPage.PropertyNames.Wavelength, Properties.Resources.Channel_Col_Wavelength, true)
                };
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimal, $"{ex}");
                throw;
            }
        }

        private void Component_WizardFinishEvent(object? sender, EventArgs e)
        {
            Logger.Log(DebugLevel.Minimal, string.Empty);
            // The sender is cast to IEditorComponent; the cast throws for any other non-null type.
            Util.UpdateDetectorType(m_currentMethod, m_editorPlugIn, (IEditorComponent?)sender, DetectorType.UV);
        }

        /// <summary>
        /// Scans the MethodBlock stage for a property step with the exact symbol name. The last
        /// match wins, and it returns null when there is no match.
        /// </summary>
        private static INumericSymbolValue? GetNumericNumericSymbolValue(IEditMethod method, string symbolName)
        {
            INumericSymbolValue? numericSymbolValue = null;
            try
            {
                var stage = method.Stages.GetStage(SeparationMethodStage.MethodBlock);
                if (stage != null)
                {
                    foreach (var step in stage.TimeSteps)
                    {
                        foreach (var symbolStep in step.SymbolSteps)
                        {
                            if (symbolStep is IPropertyStep propertyStep && symbolStep.Symbol.Name == symbolName)
                            {
                                // Throws if the matching step's value is not numeric.
                                numericSymbolValue = (INumericSymbolValue)propertyStep.SymbolValue;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimal, $"{ex}");
                throw;
            }

            return numericSymbolValue;
        }

        /// <summary>
        /// Returns the grid channel names that have no qualifying AcqOn step in the AcquisitionOn
        /// stage. If that stage is absent, every grid channel is returned.
        /// </summary>
        private List<string> GetNonActiveChannelsList()
        {
            var activeChannelsList = new List<string>();

            var stage = m_currentMethod.Stages.GetStage(SeparationMethodStage.AcquisitionOn, false);
            if (stage != null)
            {
                foreach (var step in stage.TimeSteps)
                {
                    foreach (var symbolStep in step.SymbolSteps)
                    {
                        // Only non-3D Normal channels count as active; AcqOn on any
                        // other channel type leaves that channel inactive.
                        if (symbolStep.Symbol.Name is "AcqOn" && symbolStep.Symbol.Parent.Type == SymbolType.Channel
                                                              && !((IChannel)symbolStep.Symbol.Parent).Is3DChannel && ((IChannel)symbolStep.Symbol.Parent).EvaluationType == ChannelEvaluationType.Normal)
                        {
                            activeChannelsList.Add(symbolStep.Symbol.Parent.Name);
                        }
                    }
                }
            }

            // Grid order is kept, and the name comparison is case-sensitive.
            return channelGrid2D.Channels.Select(c => c.Name).ToList().Where(c => !activeChannelsList.Contains(c)).ToList();
        }

        /// <summary>
        /// Symbol names for the grid columns and for the validation match.
        /// </summary>
        internal static class PropertyNames
        {
            public const string Wavelength = "Wavelength";
            public const string BunchWidth = "BunchWidth";
            public const string ChannelRate = "Channel_Rate";
        }
    }
}
