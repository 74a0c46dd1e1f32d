/*
 * Sets up the method editor for one detector symbol. It marks the symbol as ready for injection,
 * parses the symbol's "ThirdPartyData" user attribute into a ConfigurationParser, and adds the
 * symbol's Normal-evaluation channels to data acquisition. The parser's detector type then picks a
 * device model and icon, and the editor builds a general page, a page for that detector and a time
 * program page. The detector and time program pages share the same parser and plug-in. Any
 * exception is logged and rethrown to the host.
 */
using System;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor;
using Mivotor.Chromeleon.DDK.V2.Driver;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using TORSANO.PA800PlusResources.Properties;

namespace Mivotor.DDK.V2.PA800Plus.EditorPlugIn
{
    //The DDK generator assigned your unique driver ID
    [DriverID("TORSANO.PA800Plus")]
    public class PlugIn : IInitEditorPlugIn
    {
        #region Variables
        /// <summary>
        /// Created once in Initialize and passed to every detector and time program page, so it
        /// stays null until Initialize has run.
        /// </summary>
        private ConfigurationParser m_configurationParser;
        #endregion

        #region Public Functions
        public void Initialize(IEditorPlugIn plugIn)
        {
            try
            {
                Logger.Log(DebugLevel.High);

                //Injection related initializations
                plugIn.System.InjectorSubsystem.ReadyForInjectDevices.Add(plugIn.Symbol);

                //Get the third party data details
                var thirpPartyData = plugIn.Symbol.GetAttribute(Mivotor.Chromeleon.DDK.V2.Symbols.AttributeCategory.User, "ThirdPartyData");

                // This value from the Detector child is only logged. The page layout is chosen
                // later from the parser's detector type, so the two can disagree without changing
                // the editor. If the child is missing or is not a numeric property, the exception
                // goes to the catch block.
                var detectorTypeValue =
                    ((Mivotor.Chromeleon.DDK.V2.Symbols.Client.INumericProperty)plugIn.Symbol
                        .Children["Detector"]).Value;

                if (detectorTypeValue != null)
                {
                    // The numeric value is converted to int before the enum cast. A number that
                    // matches no DetectorType member still casts, and it is logged as a plain
                    // number.
                    var currentDetectorType = (DetectorType)Convert.ToInt32(detectorTypeValue);
                    Logger.LogInfo(DebugLevel.High, $"currentDetectorType={currentDetectorType}");
                }
                else
                {
                    Logger.LogInfo(DebugLevel.High, "(detectorTypeValue = null");
                }

                //Parse the default method xml.
                m_configurationParser = new ConfigurationParser(thirpPartyData);

                // Add channels created for Detector from Injector to Editor
                foreach (var channel in plugIn.Symbol.ChildrenOfType(Mivotor.Chromeleon.DDK.V2.Symbols.Client.SymbolType.Channel))
                {
                    Logger.Log(DebugLevel.High, $"{channel.Name}");
                    // Only channels with Normal evaluation are handed to data acquisition.
                    // Channels of other evaluation types stay on the symbol but are not added.
                    if (((Mivotor.Chromeleon.DDK.V2.Symbols.Client.IChannel)channel).EvaluationType == Mivotor.Chromeleon.DDK.V2.Symbols.Client.ChannelEvaluationType.Normal)
                    {
                        //Adding Channel for Normal Signal types
                        plugIn.System.DataAcquisition.Channels.Add(channel);
                    }
                }

                // Device models
                var detectorType = m_configurationParser.GetDetectorType();
                m_configurationParser.GetPressureUnit();
                // Remains null when the detector type is MS, which is what makes the shared block
                // below skip all page creation for MS.
                IDeviceModel deviceModel = null;

                // PDA, UV and LIF each create a device model with their own icon and then jump
                // into the shared block. MS reaches it with deviceModel still
                // null, so no pages are added for it.
                switch (detectorType)
                {
                    case DetectorType.PDA:
                        deviceModel = plugIn.DeviceModels.Add(plugIn.Symbol, DeviceIcon.UvDetector);
                        goto case DetectorType.MS;

                    case DetectorType.UV:
                        deviceModel = plugIn.DeviceModels.Add(plugIn.Symbol, DeviceIcon.UvDetector);
                        goto case DetectorType.MS;

                    case DetectorType.LIF:
                        deviceModel = plugIn.DeviceModels.Add(plugIn.Symbol, DeviceIcon.FluorescenceDetector);
                        goto case DetectorType.MS;

                    case DetectorType.MS:
                        var generalItemsPage = new GeneralItemsPage();
                        // Only PDA, UV and LIF get past this check. For MS the block ends here
                        // with no pages.
                        if (deviceModel != null)
                        {
                            var generalParametersPage = deviceModel.CreatePage(generalItemsPage, Resources.PageGeneralParameters_Name, plugIn.Symbol);
                            deviceModel.WizardPages.Add(generalParametersPage, WizardPageOrder.Control);

                            // One editor view at Control order holds every page. Pages show in the
                            // order they are added: general, then detector, then time program.
                            var viewPanel = deviceModel.EditorDeviceViews.Add(EditorViewOrder.Control);
                            viewPanel.Pages.Add(generalParametersPage);
                            generalItemsPage.Enabled = true;

                            switch (detectorType)
                            {
                                case DetectorType.PDA:
                                    var pdaDetectorPage = new PDADetectorPage(m_configurationParser, plugIn);
                                    var pdaParametersPage = deviceModel.CreatePage(pdaDetectorPage, Resources.PagePDAParameters_Name, plugIn.Symbol);
                                    viewPanel.Pages.Add(pdaParametersPage);
                                    // The wizard order is Control + 1440, which places this page
                                    // after the general page at Control and before the time
                                    // program page at Control + 1792. UV and LIF use the same
                                    // offset.
                                    deviceModel.WizardPages.Add(pdaParametersPage, (WizardPageOrder)(WizardPageOrder.Control + 1440));
                                    break;

                                case DetectorType.UV:
                                    var uvDetectorPage = new UVDetectorPage(m_configurationParser, plugIn);
                                    var uvParametersPage = deviceModel.CreatePage(uvDetectorPage, Resources.PageUVParameters_Name, plugIn.Symbol);
                                    viewPanel.Pages.Add(uvParametersPage);
                                    deviceModel.WizardPages.Add(uvParametersPage, (WizardPageOrder)(WizardPageOrder.Control + 1440));
                                    break;

                                case DetectorType.LIF:
                                    var lifDetectorPage = new LIFDetectorPage(m_configurationParser, plugIn);
                                    var lifParametersPage = deviceModel.CreatePage(lifDetectorPage, Resources.PageLIFParameters_Name, plugIn.Symbol);
                                    viewPanel.Pages.Add(lifParametersPage);
                                    deviceModel.WizardPages.Add(lifParametersPage, (WizardPageOrder)(WizardPageOrder.Control + 1440));
                                    break;

                                // The outer switch lets only PDA, UV, LIF and MS reach this point,
                                // so this branch only covers values outside those four. The outer
                                // default already throws for them.
                                default:
                                    throw new ArgumentOutOfRangeException();

                                case DetectorType.MS:
                                    break;
                            }

                            // Every detector type that has a device model gets this page. Its
                            // wizard order of Control + 1792 keeps it last.
                            var timeProgramPage = new TimeProgramPage(m_configurationParser, plugIn);
                            var timeProgramWizardPage = deviceModel.CreatePage(timeProgramPage, Resources.PageTimeProgram_Name, plugIn.Symbol);
                            deviceModel.WizardPages.Add(timeProgramWizardPage, (WizardPageOrder)(WizardPageOrder.Control + 1792));
                            viewPanel.Pages.Add(timeProgramWizardPage);
                        }
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception ex)
            {
                // The full exception text is logged, then the exception is rethrown with its
                // original stack, so the host still sees that initialization failed.
                Logger.LogError(DebugLevel.High, $"{ex}");
                throw;
            }
        }
        #endregion
    }
}
