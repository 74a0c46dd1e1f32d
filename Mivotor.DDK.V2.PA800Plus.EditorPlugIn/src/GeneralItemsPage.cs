/*
 * A WinForms page that lays out the editors for an instrument method's general settings:
 * electrical limits, inlet and outlet trays, wait and trigger options, peak detection, capillary
 * lengths and temperatures. Each editing control has a SymbolPath string, and each text box shares
 * its path with the range label beside it. The designer code builds the layout from resources.
 * After construction, Initialize must be called with the page description and the edit method. It
 * stores the method and subscribes this page's handlers to page, wizard, session and validation
 * events, and most of those handlers only write a debug log entry.
 */
using System;
using System.Windows.Forms;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components;
using TORSANO.PA800PlusResources;

namespace Mivotor.DDK.V2.PA800Plus.EditorPlugIn
{
    /// <summary>
    /// A component for editing the instrument general method parameters.
    /// </summary>
    class GeneralItemsPage : UserControl, IInitPage
    {
        /// <summary>
        /// Edit method passed in by Initialize. It is null until that call.
        /// </summary>
        IEditMethod m_currentMethod;
        public GeneralItemsPage()
        {
            // Only creates and places the controls. The page and method objects arrive later
            // through Initialize, so the event wiring happens there.
            InitializeComponent();
        }

        #region IInitPage Members

        /// <summary>
        /// This method is called when the device and the method have been attached to the editor.
        /// </summary>
        /// <param name="page">The page description object.</param>
        /// <param name="editMethod">An interface for editing the device method.</param>
        public void Initialize(IPage page, IEditMethod editMethod)
        {
            Logger.Log(DebugLevel.Debug);

            // These handlers are attached with += and nothing in this class detaches them. A
            // second Initialize call would register each one again, and every event would then log
            // twice.
            page.Component.PageEnterEvent += new EventHandler<PageEnterArgs>(Component_PageEnterEvent);
            page.Component.WizardFinishEvent += new EventHandler<EventArgs>(Component_WizardFinishEvent);
            page.Component.PageLeaveEvent += new EventHandler<PageLeaveArgs>(Component_PageLeaveEvent);
            page.Component.PageValidationEvent += new EventHandler<PageValidationArgs>(Component_PageValidationEvent);
            m_currentMethod = editMethod;
            // This subscribes to the method object rather than the page component, so it also
            // keeps this page reachable from the edit method.
            m_currentMethod.MethodValidationEvent += new EventHandler<MethodValidationArgs>(CurrentMethod_MethodValidationEvent);

            page.Component.DeviceViewSessionEnterEvent += new EventHandler<SessionEventArgs>(Component_DeviceViewSessionEnterEvent);
            page.Component.DeviceViewSessionLeaveEvent += new EventHandler<SessionEventArgs>(Component_DeviceViewSessionLeaveEvent);
        }

        void CurrentMethod_MethodValidationEvent(object sender, MethodValidationArgs e)
        {
        }

        void Component_DeviceViewSessionEnterEvent(object sender, Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.SessionEventArgs e)
        {
            Logger.Log(DebugLevel.Debug);
        }

        void Component_DeviceViewSessionLeaveEvent(object sender, Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.SessionEventArgs e)
        {
            Logger.Log(DebugLevel.Debug);
        }

        void Component_PageEnterEvent(object sender, PageEnterArgs e)
        {
            Logger.Log(DebugLevel.Debug);
        }

        void Component_PageLeaveEvent(object sender, PageLeaveArgs e)
        {
            Logger.Log(DebugLevel.Debug);
        }

        void Component_PageValidationEvent(object sender, PageValidationArgs e)
        {
            Logger.Log(DebugLevel.Debug);
        }

        void Component_WizardFinishEvent(object sender, EventArgs e)
        {
            Logger.Log(DebugLevel.Debug);
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Designer container. InitializeComponent never creates or fills it, so it stays null and
        /// the disposal branch below is skipped.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The container is released only on an explicit Dispose, not on finalization.
            // base.Dispose then disposes the child controls added in InitializeComponent.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates every control and suspends layout while it works. ApplyResources copies text,
        /// position and size from the resource file under each control's name, and the "$this" key
        /// applies them to the page itself. It sets SymbolPath on the editing controls, makes the
        /// combo boxes DropDownList so only listed entries can be picked, and puts the
        /// wait-for-temperature combo inside its group box. It then adds everything to Controls and
        /// resumes layout once, with a single PerformLayout at the end.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GeneralItemsPage));
            this.labelCartridgeTemperature = new System.Windows.Forms.Label();
            this.textBoxCartridgeTemperature = new PropertyStepTextBox();
            this.rangeCartridgeTemperature = new PropertyRangeLabel();
            this.labelPowerLimit = new System.Windows.Forms.Label();
            this.labelCurrentLimit = new System.Windows.Forms.Label();
            this.labelVoltageLimit = new System.Windows.Forms.Label();
            this.propertyStepTextBoxPowerLimit = new PropertyStepTextBox();
            this.propertyRangeLabelPowerLimit = new PropertyRangeLabel();
            this.propertyStepTextBoxCurrentLimit = new PropertyStepTextBox();
            this.propertyRangeLabelCurrentLimit = new PropertyRangeLabel();
            this.propertyStepTextBoxVoltageLimit = new PropertyStepTextBox();
            this.propertyRangeLabelVoltageLimit = new PropertyRangeLabel();
            this.labelInletSampleTrayType = new System.Windows.Forms.Label();
            this.propertyStepComboBoxInletSampleTrayType = new PropertyStepComboBox();
            this.labelInletBufferTrayType = new System.Windows.Forms.Label();
            this.propertyStepComboBoxInletBufferTrayType = new PropertyStepComboBox();
            this.groupBoxWaitForTemperature = new System.Windows.Forms.GroupBox();
            this.propertyStepComboBoxWaitForTemperature = new PropertyStepComboBox();
            this.propertyStepCheckBoxWaitForExternalTrigger = new PropertyStepCheckBox();
            this.labelPeakFilterWidth = new System.Windows.Forms.Label();
            this.propertyStepComboBoxPeakFilterWidth = new PropertyStepComboBox();
            this.propertyStepTextBoxPeakNoiseMultiplier = new PropertyStepTextBox();
            this.labelPeakNoiseMultiplier = new System.Windows.Forms.Label();
            this.propertyStepTextBoxCapillaryLengthToDetector = new PropertyStepTextBox();
            this.labelCapillaryLengthToDetector = new System.Windows.Forms.Label();
            this.propertyRangeLabelCapillaryLengthToDetector = new PropertyRangeLabel();
            this.propertyStepTextBoxCapillaryTotalLength = new PropertyStepTextBox();
            this.labelCapillaryTotalLength = new System.Windows.Forms.Label();
            this.propertyRangeLabelCapillaryTotalLength = new PropertyRangeLabel();
            this.propertyStepTextBoxStorageTemperature = new PropertyStepTextBox();
            this.labelStorageTemperature = new System.Windows.Forms.Label();
            this.propertyRangeLabelStorageTemperature = new PropertyRangeLabel();
            this.labelOutletSampleTrayType = new System.Windows.Forms.Label();
            this.propertyStepComboBoxOutletSampleTrayType = new PropertyStepComboBox();
            this.labelOutletBufferTrayType = new System.Windows.Forms.Label();
            this.propertyStepComboBoxOutletBufferTrayType = new PropertyStepComboBox();
            this.separatorLineLimits = new SeparatorLine();
            this.separatorLineTriggerSettings = new SeparatorLine();
            this.separatorLineInletTrays = new SeparatorLine();
            this.separatorLinePeakDetectParameters = new SeparatorLine();
            this.separatorLineCapillarySettings = new SeparatorLine();
            this.separatorLineTemperature = new SeparatorLine();
            this.separatorLineOutletTrays = new SeparatorLine();
            this.groupBoxWaitForTemperature.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelCartridgeTemperature
            // 
            resources.ApplyResources(this.labelCartridgeTemperature, "labelCartridgeTemperature");
            this.labelCartridgeTemperature.Name = "labelCartridgeTemperature";
            // 
            // textBoxCartridgeTemperature
            // 
            resources.ApplyResources(this.textBoxCartridgeTemperature, "textBoxCartridgeTemperature");
            this.textBoxCartridgeTemperature.Name = "textBoxCartridgeTemperature";
            this.textBoxCartridgeTemperature.SymbolPath = "Cartridge_Temperature.Nominal";
            // 
            // rangeCartridgeTemperature
            // 
            resources.ApplyResources(this.rangeCartridgeTemperature, "rangeCartridgeTemperature");
            this.rangeCartridgeTemperature.Name = "rangeCartridgeTemperature";
            this.rangeCartridgeTemperature.SymbolPath = "Cartridge_Temperature.Nominal";
            // 
            // labelPowerLimit
            // 
            resources.ApplyResources(this.labelPowerLimit, "labelPowerLimit");
            this.labelPowerLimit.Name = "labelPowerLimit";
            // 
            // labelCurrentLimit
            // 
            resources.ApplyResources(this.labelCurrentLimit, "labelCurrentLimit");
            this.labelCurrentLimit.Name = "labelCurrentLimit";
            // 
            // labelVoltageLimit
            // 
            resources.ApplyResources(this.labelVoltageLimit, "labelVoltageLimit");
            this.labelVoltageLimit.Name = "labelVoltageLimit";
            // 
            // propertyStepTextBoxPowerLimit
            // 
            resources.ApplyResources(this.propertyStepTextBoxPowerLimit, "propertyStepTextBoxPowerLimit");
            this.propertyStepTextBoxPowerLimit.Name = "propertyStepTextBoxPowerLimit";
            this.propertyStepTextBoxPowerLimit.SymbolPath = "Power_Limit";
            // 
            // propertyRangeLabelPowerLimit
            // 
            resources.ApplyResources(this.propertyRangeLabelPowerLimit, "propertyRangeLabelPowerLimit");
            this.propertyRangeLabelPowerLimit.Name = "propertyRangeLabelPowerLimit";
            this.propertyRangeLabelPowerLimit.SymbolPath = "Power_Limit";
            // 
            // propertyStepTextBoxCurrentLimit
            // 
            resources.ApplyResources(this.propertyStepTextBoxCurrentLimit, "propertyStepTextBoxCurrentLimit");
            this.propertyStepTextBoxCurrentLimit.Name = "propertyStepTextBoxCurrentLimit";
            this.propertyStepTextBoxCurrentLimit.SymbolPath = "Current_Limit";
            // 
            // propertyRangeLabelCurrentLimit
            // 
            resources.ApplyResources(this.propertyRangeLabelCurrentLimit, "propertyRangeLabelCurrentLimit");
            this.propertyRangeLabelCurrentLimit.Name = "propertyRangeLabelCurrentLimit";
            this.propertyRangeLabelCurrentLimit.SymbolPath = "Current_Limit";
            // 
            // propertyStepTextBoxVoltageLimit
            // 
            resources.ApplyResources(this.propertyStepTextBoxVoltageLimit, "propertyStepTextBoxVoltageLimit");
            this.propertyStepTextBoxVoltageLimit.Name = "propertyStepTextBoxVoltageLimit";
            this.propertyStepTextBoxVoltageLimit.SymbolPath = "Voltage_Limit";
            // 
            // propertyRangeLabelVoltageLimit
            // 
            resources.ApplyResources(this.propertyRangeLabelVoltageLimit, "propertyRangeLabelVoltageLimit");
            this.propertyRangeLabelVoltageLimit.Name = "propertyRangeLabelVoltageLimit";
            this.propertyRangeLabelVoltageLimit.SymbolPath = "Voltage_Limit";
            // 
            // labelInletSampleTrayType
            // 
            resources.ApplyResources(this.labelInletSampleTrayType, "labelInletSampleTrayType");
            this.labelInletSampleTrayType.Name = "labelInletSampleTrayType";
            // 
            // propertyStepComboBoxInletSampleTrayType
            // 
            this.propertyStepComboBoxInletSampleTrayType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBoxInletSampleTrayType.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBoxInletSampleTrayType, "propertyStepComboBoxInletSampleTrayType");
            this.propertyStepComboBoxInletSampleTrayType.Name = "propertyStepComboBoxInletSampleTrayType";
            this.propertyStepComboBoxInletSampleTrayType.SymbolPath = "Inlet_Sample_Tray_Type_Method";
            // 
            // labelInletBufferTrayType
            // 
            resources.ApplyResources(this.labelInletBufferTrayType, "labelInletBufferTrayType");
            this.labelInletBufferTrayType.Name = "labelInletBufferTrayType";
            // 
            // propertyStepComboBoxInletBufferTrayType
            // 
            this.propertyStepComboBoxInletBufferTrayType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBoxInletBufferTrayType.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBoxInletBufferTrayType, "propertyStepComboBoxInletBufferTrayType");
            this.propertyStepComboBoxInletBufferTrayType.Name = "propertyStepComboBoxInletBufferTrayType";
            this.propertyStepComboBoxInletBufferTrayType.SymbolPath = "Inlet_Buffer_Tray_Type_Method";
            // 
            // groupBoxWaitForTemperature
            // 
            this.groupBoxWaitForTemperature.Controls.Add(this.propertyStepComboBoxWaitForTemperature);
            resources.ApplyResources(this.groupBoxWaitForTemperature, "groupBoxWaitForTemperature");
            this.groupBoxWaitForTemperature.Name = "groupBoxWaitForTemperature";
            this.groupBoxWaitForTemperature.TabStop = false;
            // 
            // propertyStepComboBoxWaitForTemperature
            // 
            this.propertyStepComboBoxWaitForTemperature.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBoxWaitForTemperature.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBoxWaitForTemperature, "propertyStepComboBoxWaitForTemperature");
            this.propertyStepComboBoxWaitForTemperature.Name = "propertyStepComboBoxWaitForTemperature";
            this.propertyStepComboBoxWaitForTemperature.SymbolPath = "Wait_For_Temperature";
            // 
            // propertyStepCheckBoxWaitForExternalTrigger
            // 
            resources.ApplyResources(this.propertyStepCheckBoxWaitForExternalTrigger, "propertyStepCheckBoxWaitForExternalTrigger");
            this.propertyStepCheckBoxWaitForExternalTrigger.Name = "propertyStepCheckBoxWaitForExternalTrigger";
            this.propertyStepCheckBoxWaitForExternalTrigger.SymbolPath = "Wait_For_External_Trigger";
            this.propertyStepCheckBoxWaitForExternalTrigger.UseVisualStyleBackColor = true;
            // 
            // labelPeakFilterWidth
            // 
            resources.ApplyResources(this.labelPeakFilterWidth, "labelPeakFilterWidth");
            this.labelPeakFilterWidth.Name = "labelPeakFilterWidth";
            // 
            // propertyStepComboBoxPeakFilterWidth
            // 
            this.propertyStepComboBoxPeakFilterWidth.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBoxPeakFilterWidth.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBoxPeakFilterWidth, "propertyStepComboBoxPeakFilterWidth");
            this.propertyStepComboBoxPeakFilterWidth.Name = "propertyStepComboBoxPeakFilterWidth";
            this.propertyStepComboBoxPeakFilterWidth.SymbolPath = "Peak_Filter_Width";
            // 
            // propertyStepTextBoxPeakNoiseMultiplier
            // 
            resources.ApplyResources(this.propertyStepTextBoxPeakNoiseMultiplier, "propertyStepTextBoxPeakNoiseMultiplier");
            this.propertyStepTextBoxPeakNoiseMultiplier.Name = "propertyStepTextBoxPeakNoiseMultiplier";
            this.propertyStepTextBoxPeakNoiseMultiplier.SymbolPath = "Peak_Noise_Multiplier";
            // 
            // labelPeakNoiseMultiplier
            // 
            resources.ApplyResources(this.labelPeakNoiseMultiplier, "labelPeakNoiseMultiplier");
            this.labelPeakNoiseMultiplier.Name = "labelPeakNoiseMultiplier";
            // 
            // propertyStepTextBoxCapillaryLengthToDetector
            // 
            resources.ApplyResources(this.propertyStepTextBoxCapillaryLengthToDetector, "propertyStepTextBoxCapillaryLengthToDetector");
            this.propertyStepTextBoxCapillaryLengthToDetector.Name = "propertyStepTextBoxCapillaryLengthToDetector";
            this.propertyStepTextBoxCapillaryLengthToDetector.SymbolPath = "Capillary_Length_to_Detector";
            // 
            // labelCapillaryLengthToDetector
            // 
            resources.ApplyResources(this.labelCapillaryLengthToDetector, "labelCapillaryLengthToDetector");
            this.labelCapillaryLengthToDetector.Name = "labelCapillaryLengthToDetector";
            // 
            // propertyRangeLabelCapillaryLengthToDetector
            // 
            resources.ApplyResources(this.propertyRangeLabelCapillaryLengthToDetector, "propertyRangeLabelCapillaryLengthToDetector");
            this.propertyRangeLabelCapillaryLengthToDetector.Name = "propertyRangeLabelCapillaryLengthToDetector";
            this.propertyRangeLabelCapillaryLengthToDetector.SymbolPath = "Capillary_Length_to_Detector";
            // 
            // propertyStepTextBoxCapillaryTotalLength
            // 
            resources.ApplyResources(this.propertyStepTextBoxCapillaryTotalLength, "propertyStepTextBoxCapillaryTotalLength");
            this.propertyStepTextBoxCapillaryTotalLength.Name = "propertyStepTextBoxCapillaryTotalLength";
            this.propertyStepTextBoxCapillaryTotalLength.SymbolPath = "Capillary_Total_Length";
            // 
            // labelCapillaryTotalLength
            // 
            resources.ApplyResources(this.labelCapillaryTotalLength, "labelCapillaryTotalLength");
            this.labelCapillaryTotalLength.Name = "labelCapillaryTotalLength";
            // 
            // propertyRangeLabelCapillaryTotalLength
            // 
            resources.ApplyResources(this.propertyRangeLabelCapillaryTotalLength, "propertyRangeLabelCapillaryTotalLength");
            this.propertyRangeLabelCapillaryTotalLength.Name = "propertyRangeLabelCapillaryTotalLength";
            this.propertyRangeLabelCapillaryTotalLength.SymbolPath = "Capillary_Total_Length";
            // 
            // propertyStepTextBoxStorageTemperature
            // 
            resources.ApplyResources(this.propertyStepTextBoxStorageTemperature, "propertyStepTextBoxStorageTemperature");
            this.propertyStepTextBoxStorageTemperature.Name = "propertyStepTextBoxStorageTemperature";
            this.propertyStepTextBoxStorageTemperature.SymbolPath = "Sample_Storage_Temperature.Nominal";
            // 
            // labelStorageTemperature
            // 
            resources.ApplyResources(this.labelStorageTemperature, "labelStorageTemperature");
            this.labelStorageTemperature.Name = "labelStorageTemperature";
            // 
            // propertyRangeLabelStorageTemperature
            // 
            resources.ApplyResources(this.propertyRangeLabelStorageTemperature, "propertyRangeLabelStorageTemperature");
            this.propertyRangeLabelStorageTemperature.Name = "propertyRangeLabelStorageTemperature";
            this.propertyRangeLabelStorageTemperature.SymbolPath = "Sample_Storage_Temperature.Nominal";
            // 
            // labelOutletSampleTrayType
            // 
            resources.ApplyResources(this.labelOutletSampleTrayType, "labelOutletSampleTrayType");
            this.labelOutletSampleTrayType.Name = "labelOutletSampleTrayType";
            // 
            // propertyStepComboBoxOutletSampleTrayType
            // 
            this.propertyStepComboBoxOutletSampleTrayType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBoxOutletSampleTrayType.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBoxOutletSampleTrayType, "propertyStepComboBoxOutletSampleTrayType");
            this.propertyStepComboBoxOutletSampleTrayType.Name = "propertyStepComboBoxOutletSampleTrayType";
            this.propertyStepComboBoxOutletSampleTrayType.SymbolPath = "Outlet_Sample_Tray_Type_Method";
            // 
            // labelOutletBufferTrayType
            // 
            resources.ApplyResources(this.labelOutletBufferTrayType, "labelOutletBufferTrayType");
            this.labelOutletBufferTrayType.Name = "labelOutletBufferTrayType";
            // 
            // propertyStepComboBoxOutletBufferTrayType
            // 
            this.propertyStepComboBoxOutletBufferTrayType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBoxOutletBufferTrayType.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBoxOutletBufferTrayType, "propertyStepComboBoxOutletBufferTrayType");
            this.propertyStepComboBoxOutletBufferTrayType.Name = "propertyStepComboBoxOutletBufferTrayType";
            this.propertyStepComboBoxOutletBufferTrayType.SymbolPath = "Outlet_Buffer_Tray_Type_Method";
            // 
            // separatorLineLimits
            // 
            this.separatorLineLimits.BackColor = System.Drawing.Color.Transparent;
            this.separatorLineLimits.LineColor = System.Drawing.Color.LightGray;
            resources.ApplyResources(this.separatorLineLimits, "separatorLineLimits");
            this.separatorLineLimits.Name = "separatorLineLimits";
            this.separatorLineLimits.TabStop = false;
            // 
            // separatorLineTriggerSettings
            // 
            this.separatorLineTriggerSettings.BackColor = System.Drawing.Color.Transparent;
            this.separatorLineTriggerSettings.LineColor = System.Drawing.Color.LightGray;
            resources.ApplyResources(this.separatorLineTriggerSettings, "separatorLineTriggerSettings");
            this.separatorLineTriggerSettings.Name = "separatorLineTriggerSettings";
            this.separatorLineTriggerSettings.TabStop = false;
            // 
            // separatorLineInletTrays
            // 
            this.separatorLineInletTrays.BackColor = System.Drawing.Color.Transparent;
            this.separatorLineInletTrays.LineColor = System.Drawing.Color.LightGray;
            resources.ApplyResources(this.separatorLineInletTrays, "separatorLineInletTrays");
            this.separatorLineInletTrays.Name = "separatorLineInletTrays";
            this.separatorLineInletTrays.TabStop = false;
            // 
            // separatorLinePeakDetectParameters
            // 
            this.separatorLinePeakDetectParameters.BackColor = System.Drawing.Color.Transparent;
            this.separatorLinePeakDetectParameters.LineColor = System.Drawing.Color.LightGray;
            resources.ApplyResources(this.separatorLinePeakDetectParameters, "separatorLinePeakDetectParameters");
            this.separatorLinePeakDetectParameters.Name = "separatorLinePeakDetectParameters";
            this.separatorLinePeakDetectParameters.TabStop = false;
            // 
            // separatorLineCapillarySettings
            // 
            this.separatorLineCapillarySettings.BackColor = System.Drawing.Color.Transparent;
            this.separatorLineCapillarySettings.LineColor = System.Drawing.Color.LightGray;
            resources.ApplyResources(this.separatorLineCapillarySettings, "separatorLineCapillarySettings");
            this.separatorLineCapillarySettings.Name = "separatorLineCapillarySettings";
            this.separatorLineCapillarySettings.TabStop = false;
            // 
            // separatorLineTemperature
            // 
            this.separatorLineTemperature.BackColor = System.Drawing.Color.Transparent;
            this.separatorLineTemperature.LineColor = System.Drawing.Color.LightGray;
            resources.ApplyResources(this.separatorLineTemperature, "separatorLineTemperature");
            this.separatorLineTemperature.Name = "separatorLineTemperature";
            this.separatorLineTemperature.TabStop = false;
            // 
            // separatorLineOutletTrays
            // 
            this.separatorLineOutletTrays.BackColor = System.Drawing.Color.Transparent;
            this.separatorLineOutletTrays.LineColor = System.Drawing.Color.LightGray;
            resources.ApplyResources(this.separatorLineOutletTrays, "separatorLineOutletTrays");
            this.separatorLineOutletTrays.Name = "separatorLineOutletTrays";
            this.separatorLineOutletTrays.TabStop = false;
            // 
            // GeneralItemsPage
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelOutletSampleTrayType);
            this.Controls.Add(this.separatorLineOutletTrays);
            this.Controls.Add(this.propertyStepComboBoxOutletSampleTrayType);
            this.Controls.Add(this.propertyStepTextBoxStorageTemperature);
            this.Controls.Add(this.labelOutletBufferTrayType);
            this.Controls.Add(this.separatorLineTemperature);
            this.Controls.Add(this.propertyStepComboBoxOutletBufferTrayType);
            this.Controls.Add(this.labelStorageTemperature);
            this.Controls.Add(this.propertyRangeLabelStorageTemperature);
            this.Controls.Add(this.propertyStepTextBoxCapillaryLengthToDetector);
            this.Controls.Add(this.textBoxCartridgeTemperature);
            this.Controls.Add(this.separatorLineCapillarySettings);
            this.Controls.Add(this.labelCartridgeTemperature);
            this.Controls.Add(this.rangeCartridgeTemperature);
            this.Controls.Add(this.labelCapillaryLengthToDetector);
            this.Controls.Add(this.labelPeakFilterWidth);
            this.Controls.Add(this.propertyRangeLabelCapillaryLengthToDetector);
            this.Controls.Add(this.separatorLinePeakDetectParameters);
            this.Controls.Add(this.propertyStepTextBoxCapillaryTotalLength);
            this.Controls.Add(this.propertyStepComboBoxPeakFilterWidth);
            this.Controls.Add(this.labelCapillaryTotalLength);
            this.Controls.Add(this.propertyRangeLabelCapillaryTotalLength);
            this.Controls.Add(this.labelInletSampleTrayType);
            this.Controls.Add(this.propertyStepTextBoxPeakNoiseMultiplier);
            this.Controls.Add(this.labelPeakNoiseMultiplier);
            this.Controls.Add(this.separatorLineInletTrays);
            this.Controls.Add(this.propertyStepComboBoxInletSampleTrayType);
            this.Controls.Add(this.groupBoxWaitForTemperature);
            this.Controls.Add(this.labelInletBufferTrayType);
            this.Controls.Add(this.separatorLineTriggerSettings);
            this.Controls.Add(this.propertyStepComboBoxInletBufferTrayType);
            this.Controls.Add(this.propertyStepCheckBoxWaitForExternalTrigger);
            this.Controls.Add(this.labelPowerLimit);
            this.Controls.Add(this.separatorLineLimits);
            this.Controls.Add(this.labelCurrentLimit);
            this.Controls.Add(this.labelVoltageLimit);
            this.Controls.Add(this.propertyStepTextBoxPowerLimit);
            this.Controls.Add(this.propertyRangeLabelPowerLimit);
            this.Controls.Add(this.propertyStepTextBoxCurrentLimit);
            this.Controls.Add(this.propertyRangeLabelCurrentLimit);
            this.Controls.Add(this.propertyStepTextBoxVoltageLimit);
            this.Controls.Add(this.propertyRangeLabelVoltageLimit);
            this.Name = "GeneralItemsPage";
            this.groupBoxWaitForTemperature.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label labelCartridgeTemperature;
        /// <summary>
        /// Like the storage temperature pair, the cartridge text box and range label use the
        /// ".Nominal" sub-path of their temperature symbol, not the bare symbol name.
        /// </summary>
        private PropertyStepTextBox textBoxCartridgeTemperature;
        private PropertyRangeLabel rangeCartridgeTemperature;
        private PropertyStepTextBox propertyStepTextBoxPowerLimit;
        private PropertyRangeLabel propertyRangeLabelPowerLimit;
        private PropertyStepTextBox propertyStepTextBoxCurrentLimit;
        private PropertyRangeLabel propertyRangeLabelCurrentLimit;
        private PropertyStepTextBox propertyStepTextBoxVoltageLimit;
        private PropertyRangeLabel propertyRangeLabelVoltageLimit;
        private System.Windows.Forms.Label labelInletSampleTrayType;
        private PropertyStepComboBox propertyStepComboBoxInletSampleTrayType;
        private System.Windows.Forms.Label labelInletBufferTrayType;
        private PropertyStepComboBox propertyStepComboBoxInletBufferTrayType;
        private System.Windows.Forms.GroupBox groupBoxWaitForTemperature;
        private PropertyStepComboBox propertyStepComboBoxWaitForTemperature;
        private PropertyStepCheckBox propertyStepCheckBoxWaitForExternalTrigger;
        private System.Windows.Forms.Label labelPeakFilterWidth;
        private PropertyStepComboBox propertyStepComboBoxPeakFilterWidth;
        private PropertyStepTextBox propertyStepTextBoxPeakNoiseMultiplier;
        private System.Windows.Forms.Label labelPeakNoiseMultiplier;
        private PropertyStepTextBox propertyStepTextBoxCapillaryLengthToDetector;
        private System.Windows.Forms.Label labelCapillaryLengthToDetector;
        private PropertyRangeLabel propertyRangeLabelCapillaryLengthToDetector;
        private PropertyStepTextBox propertyStepTextBoxCapillaryTotalLength;
        private System.Windows.Forms.Label labelCapillaryTotalLength;
        private PropertyRangeLabel propertyRangeLabelCapillaryTotalLength;
        private PropertyStepTextBox propertyStepTextBoxStorageTemperature;
        private System.Windows.Forms.Label labelStorageTemperature;
        private PropertyRangeLabel propertyRangeLabelStorageTemperature;
        private System.Windows.Forms.Label labelOutletSampleTrayType;
        private PropertyStepComboBox propertyStepComboBoxOutletSampleTrayType;
        private System.Windows.Forms.Label labelOutletBufferTrayType;
        private PropertyStepComboBox propertyStepComboBoxOutletBufferTrayType;
        private System.Windows.Forms.Label labelPowerLimit;
        private System.Windows.Forms.Label labelCurrentLimit;
        private System.Windows.Forms.Label labelVoltageLimit;
        /// <summary>
        /// Plain visual dividers between groups. They have no SymbolPath, their TabStop is false
        /// and they are drawn light gray on a transparent background.
        /// </summary>
        private SeparatorLine separatorLineLimits;
        private SeparatorLine separatorLineTriggerSettings;
        private SeparatorLine separatorLineInletTrays;
        private SeparatorLine separatorLinePeakDetectParameters;
        private SeparatorLine separatorLineCapillarySettings;
        private SeparatorLine separatorLineTemperature;
        private SeparatorLine separatorLineOutletTrays;

        #endregion
    }
}
