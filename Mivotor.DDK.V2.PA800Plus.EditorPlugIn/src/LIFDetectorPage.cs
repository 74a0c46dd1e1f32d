/*
 * Binds the LIF detector page's controls to instrument-method symbols and fills its channel grid.
 * The constructor points every channel 1 and channel 2 control at the signal names that the
 * configuration parser gives for the LIF detector, and it reads the detector type once from the
 * plug-in symbol. Initialize hooks the wizard-finish event, loads the grid with the plug-in's
 * numeric channels, keeps the edited method, and can disable the page. When the wizard finishes,
 * the stored method and the sender are used to record LIF as the detector type. Initialize must
 * run first, because the finish handler reads the method it stores.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components;
using Mivotor.Chromeleon.DDK.V2.Symbols;
using Mivotor.Chromeleon.DDK.V2.Symbols.Client;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;

namespace Mivotor.DDK.V2.PA800Plus.EditorPlugIn
{
    internal partial class LIFDetectorPage : UserControl, IInitPage
    {
        #region Fields

        /// <summary>
        /// Set only in Initialize; the wizard-finish handler depends on it being assigned before
        /// the event fires.
        /// </summary>
        IEditMethod m_currentMethod;
        private readonly IEditorPlugIn m_editorPlugIn;
        /// <summary>
        /// Read once in the constructor. It keeps the enum's default value when the plug-in's
        /// "Detector" property has no value.
        /// </summary>
        private readonly DetectorType m_currentDetectorType;

        #endregion

        /// <summary>
        /// Initializes a new instance of the LIFDetectorPage class. 
        /// </summary>
        public LIFDetectorPage(ConfigurationParser configurationParser, IEditorPlugIn plugIn)
        {
            // This must run first: the designer creates the controls and gives them fixed
            // SymbolPath values, which InitializeSymbolPaths then overwrites.
            InitializeComponent();
            InitializeSymbolPaths(configurationParser);

            this.m_editorPlugIn = plugIn;

            // The cast assumes the "Detector" child is an INumericProperty. An indexer miss or a
            // failed cast throws out of the constructor.
            double? detectorTypeValue = ((INumericProperty)plugIn.Symbol.Children["Detector"]).Value;
            if (detectorTypeValue.HasValue)
            {
                // The double is rounded to an int and then cast to the enum. For example, 2.0
                // becomes 2, which maps to whichever DetectorType member has that value.
                m_currentDetectorType = (DetectorType)Convert.ToInt32(detectorTypeValue);
                Logger.LogInfo(DebugLevel.MethodName, $"currentDetectorType={this.m_currentDetectorType}");
                return;
            }

            Logger.LogInfo(DebugLevel.MethodName, "(detectorTypeValue = null");
        }

        /// <summary>
        /// Set symbol paths, SymbolPath property of controls, in basis of detector type.
        /// </summary>
        /// <param name="configurationParser"></param>
        [System.ComponentModel.Localizable(false)]
        private void InitializeSymbolPaths(ConfigurationParser configurationParser)
        {
            Logger.LogInfo(DebugLevel.MethodName, String.Empty);

            try
            {
                // Both names are looked up for the LIF detector, whatever detector type the
                // plug-in symbol reports.
                var signalName1 = configurationParser.GetSignalName(DetectorType.LIF, ChannelType.Channel1);
                var signalName2 = configurationParser.GetSignalName(DetectorType.LIF, ChannelType.Channel2);

                propertyStepComboBoxFluorescenceModeChannel1.SymbolPath = $"{signalName1}.Fluorescence_Mode";
                propertyStepComboBoxFilterChannel1.SymbolPath = $"{signalName1}.Filter";
                // Each range label shares its path with the edit control beside it, so the label
                // shows the range of the value that control edits.
                propertyRangeLabelDynamicRangeChannel1.SymbolPath = $"{signalName1}.Dynamic_Range";
                propertyStepComboBoxDynamicRangeChannel1.SymbolPath = $"{signalName1}.Dynamic_Range";
                propertyRangeLabelEmissionWavelengthChannel1.SymbolPath = $"{signalName1}.Emission_Wavelength";
                propertyStepTextBoxEmissionWavelengthChannel1.SymbolPath = $"{signalName1}.Emission_Wavelength";
                propertyRangeLabelExcitationWavelengthChannel1.SymbolPath = $"{signalName1}.Excitation_Wavelength";
                propertyStepTextBoxExcitationWavelengthChannel1.SymbolPath = $"{signalName1}.Excitation_Wavelength";

                propertyStepComboBoxFluorescenceModeChannel2.SymbolPath = $"{signalName2}.Fluorescence_Mode";
                propertyStepComboBoxFilterChannel2.SymbolPath = $"{signalName2}.Filter";
                propertyRangeLabelDynamicRangeChannel2.SymbolPath = $"{signalName2}.Dynamic_Range";
                propertyStepComboBoxDynamicRangeChannel2.SymbolPath = $"{signalName2}.Dynamic_Range";
                propertyRangeLabelEmissionWavelengthChannel2.SymbolPath = $"{signalName2}.Emission_Wavelength";
                propertyStepTextBoxEmissionWavelengthChannel2.SymbolPath = $"{signalName2}.Emission_Wavelength";
                propertyRangeLabelExcitationWavelengthChannel2.SymbolPath = $"{signalName2}.Excitation_Wavelength";
                propertyStepTextBoxExcitationWavelengthChannel2.SymbolPath = $"{signalName2}.Excitation_Wavelength";
            }
            catch (Exception exc)
            {
                // The error is logged and then rethrown, so a parser failure still aborts
                // construction of the page.
                Logger.LogError(DebugLevel.MethodName, $"{exc}");
                throw;
            }
        }

        private void Fill2DChannelGrid(IEditorComponent pageComponent)
        {
            Logger.LogInfo(DebugLevel.MethodName, String.Empty);

            try
            {
                // The grid is initialized only when at least one channel qualifies. With none, it
                // is disabled and Init is never called.
                var channels = Get2DChannels();

                if ((channels != null) && (channels.Count > 0))
                {
                    var channelDescriptions = new List<IChannelDescription>();
                    // AddRange enumerates the lazy sequence here, so each description is created
                    // at this point.
                    channelDescriptions.AddRange(CreateChannelDescriptions(channels));

                    var columnInfos = CreateChannelGridColumnInfo();

                    this.channelGrid2D.AcquisitionOnEnabled = true;
                    this.channelGrid2D.AcquisitionTimesVisible = true;

                    this.channelGrid2D.Init(pageComponent, channelDescriptions, columnInfos);
                }
                else
                {
                    this.channelGrid2D.Enabled = false;
                }

                Logger.LogInfo(DebugLevel.MethodName, "end");
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.MethodName, $"{exc}");
                throw;
            }
        }

        #region IInitPage Members

        /// <summary>
        /// Initializes/opens the page. 
        /// </summary>
        /// <param name="page">The IPage object representing this wizard page.</param>
        /// <param name="editMethod">The IEditMethod object representing the method being edited.</param>
        public void Initialize(IPage page, IEditMethod editMethod)
        {
            Logger.Log(DebugLevel.MethodName, String.Empty);

            try
            {
                // This is subscribed before the grid is filled. If grid filling throws, the
                // handler stays attached.
                page.Component.WizardFinishEvent += Component_WizardFinishEvent;

                Fill2DChannelGrid(page.Component);

                m_currentMethod = editMethod;

                // This calls the Util helper, not the private static method of the same name in
                // this class.
                var detectorType = Util.GetNumericNumericSymbolValue(m_currentMethod, m_editorPlugIn.Symbol.Name + ".Detector_Type");
               
                // The page is disabled only when the method holds a Detector_Type value and the
                // type read in the constructor is not LIF. If the method has no such value, the
                // page stays enabled.
                if (detectorType != null && m_currentDetectorType != DetectorType.LIF)
                {
                    page.Enabled = false;
                    return;
                }
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.MethodName, $"{exc}");
                throw;
            }
        }

        private IList<ChannelGridColumnInfo> CreateChannelGridColumnInfo()
        {
            Logger.LogInfo(DebugLevel.MethodName, String.Empty);

            try
            {
                // A new empty list is returned on each call, so the grid receives no column
                // definitions from this page.
                var columnInfos = new List<ChannelGridColumnInfo>();
                return columnInfos;
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.MethodName, $"{exc}");
                throw;
            }
        }

        /// <summary>
        /// This is an iterator: nothing here, including the log call, runs until the caller
        /// enumerates the result.
        /// </summary>
        private IEnumerable<IChannelDescription> CreateChannelDescriptions(IEnumerable<ISymbol> channels)
        {
            Logger.LogInfo(DebugLevel.MethodName, String.Empty);

            foreach (var channel in channels)
            {
                // Each channel symbol is turned into a grid description by the system's data
                // acquisition service, in the order of the input.
                yield return m_editorPlugIn.System.DataAcquisition.CreateChannelDescription(channel);
            }
        }

        private IList<ISymbol> Get2DChannels()
        {
            Logger.LogInfo(DebugLevel.MethodName, String.Empty);

            // The capacity of 3 is only a starting size; the list grows if more channels qualify.
            var channels = new List<ISymbol>(3);

            var collection = m_editorPlugIn.Symbol.ChildrenOfType(SymbolType.NumericChannel);

            foreach (ISymbol sym in collection)
            {
                // A channel is skipped if it has a BunchWidth child or is a label receiver. The
                // cast assumes that every numeric channel symbol implements IChannel.
                if (sym.Child(PropertyNames.BunchWidth) == null && ((IChannel)sym).EvaluationType != ChannelEvaluationType.LabelReceiver)
                {
                    channels.Add(sym);
                }
            }

            return channels;
        }

        private void Component_WizardFinishEvent(object sender, EventArgs e)
        {
            Logger.Log(DebugLevel.MethodName, String.Empty);

            // The sender is cast to IEditorComponent, so the event must be raised by the page
            // component that Initialize subscribed to.
            Util.UpdateDetectorType(m_currentMethod, m_editorPlugIn, (IEditorComponent)sender, DetectorType.LIF);
        }

        /// <summary>
        /// Scans every property step in every time step of the Prestart stage for a symbol with the
        /// given full name. The last match wins, and the method returns null when there is no
        /// Prestart stage or no match.
        /// </summary>
        private static INumericSymbolValue GetNumericNumericSymbolValue(IEditMethod method, string symbolName)
        {
            INumericSymbolValue prestartValue = null;

            try
            {
                IStage prestartstage = method.Stages.GetStage(SeparationMethodStage.Prestart);
                if (prestartstage != null)
                {
                    foreach (ITimeStep prestartstep in prestartstage.TimeSteps)
                    {
                        foreach (ISymbolStep step in prestartstep.SymbolSteps)
                        {
                            IPropertyStep pstep = step as IPropertyStep;
                            if ((pstep != null) && (step.Symbol.Name == symbolName))
                            {
                                // A matching step whose value is not numeric makes this cast
                                // throw, and the exception is logged and rethrown.
                                prestartValue = (INumericSymbolValue)pstep.SymbolValue;
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.LogError(DebugLevel.MethodName, $"{exc}");
                throw;
            }

            return prestartValue;
        }
        #endregion

        /// <summary>
        /// Holds the child name that Get2DChannels uses to exclude channels that have a BunchWidth
        /// child.
        /// </summary>
        internal static class PropertyNames
        {
            public const string BunchWidth = "BunchWidth";
        }
    }
}
