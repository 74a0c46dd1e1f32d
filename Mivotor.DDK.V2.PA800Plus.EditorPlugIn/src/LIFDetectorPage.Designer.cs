namespace Mivotor.DDK.V2.PA800Plus.EditorPlugIn
{
    partial class LIFDetectorPage
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LIFDetectorPage));
            this.labelDataRate = new System.Windows.Forms.Label();
            this.propertyStepComboBoxDataRate = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox();
            this.labelRelay2 = new System.Windows.Forms.Label();
            this.propertyStepComboBoxRelay2 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox();
            this.labelRelay1 = new System.Windows.Forms.Label();
            this.propertyStepComboBoxRelay1 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox();
            this.separatorLineChannel1 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.SeparatorLine();
            this.labelFluorescenceModeChannel1 = new System.Windows.Forms.Label();
            this.propertyStepComboBoxFluorescenceModeChannel1 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox();
            this.labelFilterChannel1 = new System.Windows.Forms.Label();
            this.propertyStepComboBoxFilterChannel1 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox();
            this.propertyRangeLabelDynamicRangeChannel1 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyRangeLabel();
            this.labelDynamicRangeChannel1 = new System.Windows.Forms.Label();
            this.propertyStepComboBoxDynamicRangeChannel1 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox();
            this.separatorLineChannel1Info = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.SeparatorLine();
            this.propertyRangeLabelEmissionWavelengthChannel1 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyRangeLabel();
            this.propertyStepTextBoxEmissionWavelengthChannel1 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepTextBox();
            this.propertyRangeLabelExcitationWavelengthChannel1 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyRangeLabel();
            this.propertyStepTextBoxExcitationWavelengthChannel1 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepTextBox();
            this.labelEmissionWavelengthChannel1 = new System.Windows.Forms.Label();
            this.labelExcitationWavelengthChannel1 = new System.Windows.Forms.Label();
            this.labelFluorescenceModeChannel2 = new System.Windows.Forms.Label();
            this.propertyStepComboBoxFluorescenceModeChannel2 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox();
            this.labelFilterChannel2 = new System.Windows.Forms.Label();
            this.propertyStepComboBoxFilterChannel2 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox();
            this.propertyRangeLabelDynamicRangeChannel2 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyRangeLabel();
            this.labelDynamicRangeChannel2 = new System.Windows.Forms.Label();
            this.propertyStepComboBoxDynamicRangeChannel2 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox();
            this.propertyRangeLabelEmissionWavelengthChannel2 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyRangeLabel();
            this.propertyStepTextBoxEmissionWavelengthChannel2 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepTextBox();
            this.propertyRangeLabelExcitationWavelengthChannel2 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyRangeLabel();
            this.propertyStepTextBoxExcitationWavelengthChannel2 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepTextBox();
            this.labelEmissionWavelengthChannel2 = new System.Windows.Forms.Label();
            this.labelExcitationWavelengthChannel2 = new System.Windows.Forms.Label();
            this.separatorLineChannel2Info = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.SeparatorLine();
            this.separatorLineChannel2 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.SeparatorLine();
            this.propertyRangeLabelDataRate = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyRangeLabel();
            this.channelGrid2D = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.ChannelGridControl();
            this.SuspendLayout();
            // 
            // labelDataRate
            // 
            resources.ApplyResources(this.labelDataRate, "labelDataRate");
            this.labelDataRate.Name = "labelDataRate";
            // 
            // propertyStepComboBoxDataRate
            // 
            this.propertyStepComboBoxDataRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBoxDataRate.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBoxDataRate, "propertyStepComboBoxDataRate");
            this.propertyStepComboBoxDataRate.Name = "propertyStepComboBoxDataRate";
            this.propertyStepComboBoxDataRate.SymbolPath = "Channel_Rate";
            // 
            // labelRelay2
            // 
            resources.ApplyResources(this.labelRelay2, "labelRelay2");
            this.labelRelay2.Name = "labelRelay2";
            // 
            // propertyStepComboBoxRelay2
            // 
            this.propertyStepComboBoxRelay2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBoxRelay2.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBoxRelay2, "propertyStepComboBoxRelay2");
            this.propertyStepComboBoxRelay2.Name = "propertyStepComboBoxRelay2";
            this.propertyStepComboBoxRelay2.SymbolPath = "Relay_2";
            // 
            // labelRelay1
            // 
            resources.ApplyResources(this.labelRelay1, "labelRelay1");
            this.labelRelay1.Name = "labelRelay1";
            // 
            // propertyStepComboBoxRelay1
            // 
            this.propertyStepComboBoxRelay1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBoxRelay1.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBoxRelay1, "propertyStepComboBoxRelay1");
            this.propertyStepComboBoxRelay1.Name = "propertyStepComboBoxRelay1";
            this.propertyStepComboBoxRelay1.SymbolPath = "Relay_1";
            // 
            // separatorLineChannel1
            // 
            this.separatorLineChannel1.BackColor = System.Drawing.Color.Transparent;
            this.separatorLineChannel1.LineColor = System.Drawing.Color.LightGray;
            resources.ApplyResources(this.separatorLineChannel1, "separatorLineChannel1");
            this.separatorLineChannel1.Name = "separatorLineChannel1";
            this.separatorLineChannel1.TabStop = false;
            // 
            // labelFluorescenceModeChannel1
            // 
            resources.ApplyResources(this.labelFluorescenceModeChannel1, "labelFluorescenceModeChannel1");
            this.labelFluorescenceModeChannel1.Name = "labelFluorescenceModeChannel1";
            // 
            // propertyStepComboBoxFluorescenceModeChannel1
            // 
            this.propertyStepComboBoxFluorescenceModeChannel1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBoxFluorescenceModeChannel1.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBoxFluorescenceModeChannel1, "propertyStepComboBoxFluorescenceModeChannel1");
            this.propertyStepComboBoxFluorescenceModeChannel1.Name = "propertyStepComboBoxFluorescenceModeChannel1";
            this.propertyStepComboBoxFluorescenceModeChannel1.SymbolPath = "Relative_Fluorescence_1.Fluorescence_Mode";
            // 
            // labelFilterChannel1
            // 
            resources.ApplyResources(this.labelFilterChannel1, "labelFilterChannel1");
            this.labelFilterChannel1.Name = "labelFilterChannel1";
            // 
            // propertyStepComboBoxFilterChannel1
            // 
            this.propertyStepComboBoxFilterChannel1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBoxFilterChannel1.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBoxFilterChannel1, "propertyStepComboBoxFilterChannel1");
            this.propertyStepComboBoxFilterChannel1.Name = "propertyStepComboBoxFilterChannel1";
            this.propertyStepComboBoxFilterChannel1.SymbolPath = "Relative_Fluorescence_1.Filter";
            // 
            // propertyRangeLabelDynamicRangeChannel1
            // 
            resources.ApplyResources(this.propertyRangeLabelDynamicRangeChannel1, "propertyRangeLabelDynamicRangeChannel1");
            this.propertyRangeLabelDynamicRangeChannel1.Name = "propertyRangeLabelDynamicRangeChannel1";
            this.propertyRangeLabelDynamicRangeChannel1.SymbolPath = "Relative_Fluorescence_1.Dynamic_Range";
            // 
            // labelDynamicRangeChannel1
            // 
            resources.ApplyResources(this.labelDynamicRangeChannel1, "labelDynamicRangeChannel1");
            this.labelDynamicRangeChannel1.Name = "labelDynamicRangeChannel1";
            // 
            // propertyStepComboBoxDynamicRangeChannel1
            // 
            this.propertyStepComboBoxDynamicRangeChannel1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBoxDynamicRangeChannel1.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBoxDynamicRangeChannel1, "propertyStepComboBoxDynamicRangeChannel1");
            this.propertyStepComboBoxDynamicRangeChannel1.Name = "propertyStepComboBoxDynamicRangeChannel1";
            this.propertyStepComboBoxDynamicRangeChannel1.SymbolPath = "Relative_Fluorescence_1.Dynamic_Range";
            // 
            // separatorLineChannel1Info
            // 
            this.separatorLineChannel1Info.BackColor = System.Drawing.Color.Transparent;
            this.separatorLineChannel1Info.LineColor = System.Drawing.Color.LightGray;
            resources.ApplyResources(this.separatorLineChannel1Info, "separatorLineChannel1Info");
            this.separatorLineChannel1Info.Name = "separatorLineChannel1Info";
            this.separatorLineChannel1Info.TabStop = false;
            // 
            // propertyRangeLabelEmissionWavelengthChannel1
            // 
            resources.ApplyResources(this.propertyRangeLabelEmissionWavelengthChannel1, "propertyRangeLabelEmissionWavelengthChannel1");
            this.propertyRangeLabelEmissionWavelengthChannel1.Name = "propertyRangeLabelEmissionWavelengthChannel1";
            this.propertyRangeLabelEmissionWavelengthChannel1.SymbolPath = "Channel1.Emission_Wavelength";
            // 
            // propertyStepTextBoxEmissionWavelengthChannel1
            // 
            resources.ApplyResources(this.propertyStepTextBoxEmissionWavelengthChannel1, "propertyStepTextBoxEmissionWavelengthChannel1");
            this.propertyStepTextBoxEmissionWavelengthChannel1.Name = "propertyStepTextBoxEmissionWavelengthChannel1";
            this.propertyStepTextBoxEmissionWavelengthChannel1.SymbolPath = "Relative_Fluorescence_1.Emission_Wavelength";
            // 
            // propertyRangeLabelExcitationWavelengthChannel1
            // 
            resources.ApplyResources(this.propertyRangeLabelExcitationWavelengthChannel1, "propertyRangeLabelExcitationWavelengthChannel1");
            this.propertyRangeLabelExcitationWavelengthChannel1.Name = "propertyRangeLabelExcitationWavelengthChannel1";
            this.propertyRangeLabelExcitationWavelengthChannel1.SymbolPath = "Channel1.Excitation_Wavelength";
            // 
            // propertyStepTextBoxExcitationWavelengthChannel1
            // 
            resources.ApplyResources(this.propertyStepTextBoxExcitationWavelengthChannel1, "propertyStepTextBoxExcitationWavelengthChannel1");
            this.propertyStepTextBoxExcitationWavelengthChannel1.Name = "propertyStepTextBoxExcitationWavelengthChannel1";
            this.propertyStepTextBoxExcitationWavelengthChannel1.SymbolPath = "Relative_Fluorescence_1.Excitation_Wavelength";
            // 
            // labelEmissionWavelengthChannel1
            // 
            resources.ApplyResources(this.labelEmissionWavelengthChannel1, "labelEmissionWavelengthChannel1");
            this.labelEmissionWavelengthChannel1.Name = "labelEmissionWavelengthChannel1";
            // 
            // labelExcitationWavelengthChannel1
            // 
            resources.ApplyResources(this.labelExcitationWavelengthChannel1, "labelExcitationWavelengthChannel1");
            this.labelExcitationWavelengthChannel1.Name = "labelExcitationWavelengthChannel1";
            // 
            // labelFluorescenceModeChannel2
            // 
            resources.ApplyResources(this.labelFluorescenceModeChannel2, "labelFluorescenceModeChannel2");
            this.labelFluorescenceModeChannel2.Name = "labelFluorescenceModeChannel2";
            // 
            // propertyStepComboBoxFluorescenceModeChannel2
            // 
            this.propertyStepComboBoxFluorescenceModeChannel2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBoxFluorescenceModeChannel2.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBoxFluorescenceModeChannel2, "propertyStepComboBoxFluorescenceModeChannel2");
            this.propertyStepComboBoxFluorescenceModeChannel2.Name = "propertyStepComboBoxFluorescenceModeChannel2";
            this.propertyStepComboBoxFluorescenceModeChannel2.SymbolPath = "Relative_Fluorescence_2.Fluorescence_Mode";
            // 
            // labelFilterChannel2
            // 
            resources.ApplyResources(this.labelFilterChannel2, "labelFilterChannel2");
            this.labelFilterChannel2.Name = "labelFilterChannel2";
            // 
            // propertyStepComboBoxFilterChannel2
            // 
            this.propertyStepComboBoxFilterChannel2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBoxFilterChannel2.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBoxFilterChannel2, "propertyStepComboBoxFilterChannel2");
            this.propertyStepComboBoxFilterChannel2.Name = "propertyStepComboBoxFilterChannel2";
            this.propertyStepComboBoxFilterChannel2.SymbolPath = "Relative_Fluorescence_2.Filter";
            // 
            // propertyRangeLabelDynamicRangeChannel2
            // 
            resources.ApplyResources(this.propertyRangeLabelDynamicRangeChannel2, "propertyRangeLabelDynamicRangeChannel2");
            this.propertyRangeLabelDynamicRangeChannel2.Name = "propertyRangeLabelDynamicRangeChannel2";
            this.propertyRangeLabelDynamicRangeChannel2.SymbolPath = "Relative_Fluorescence_2.Dynamic_Range";
            // 
            // labelDynamicRangeChannel2
            // 
            resources.ApplyResources(this.labelDynamicRangeChannel2, "labelDynamicRangeChannel2");
            this.labelDynamicRangeChannel2.Name = "labelDynamicRangeChannel2";
            // 
            // propertyStepComboBoxDynamicRangeChannel2
            // 
            this.propertyStepComboBoxDynamicRangeChannel2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBoxDynamicRangeChannel2.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBoxDynamicRangeChannel2, "propertyStepComboBoxDynamicRangeChannel2");
            this.propertyStepComboBoxDynamicRangeChannel2.Name = "propertyStepComboBoxDynamicRangeChannel2";
            this.propertyStepComboBoxDynamicRangeChannel2.SymbolPath = "Relative_Fluorescence_2.Dynamic_Range";
            // 
            // propertyRangeLabelEmissionWavelengthChannel2
            // 
            resources.ApplyResources(this.propertyRangeLabelEmissionWavelengthChannel2, "propertyRangeLabelEmissionWavelengthChannel2");
            this.propertyRangeLabelEmissionWavelengthChannel2.Name = "propertyRangeLabelEmissionWavelengthChannel2";
            this.propertyRangeLabelEmissionWavelengthChannel2.SymbolPath = "Channel2.Emission_Wavelength";
            // 
            // propertyStepTextBoxEmissionWavelengthChannel2
            // 
            resources.ApplyResources(this.propertyStepTextBoxEmissionWavelengthChannel2, "propertyStepTextBoxEmissionWavelengthChannel2");
            this.propertyStepTextBoxEmissionWavelengthChannel2.Name = "propertyStepTextBoxEmissionWavelengthChannel2";
            this.propertyStepTextBoxEmissionWavelengthChannel2.SymbolPath = "Relative_Fluorescence_2.Emission_Wavelength";
            // 
            // propertyRangeLabelExcitationWavelengthChannel2
            // 
            resources.ApplyResources(this.propertyRangeLabelExcitationWavelengthChannel2, "propertyRangeLabelExcitationWavelengthChannel2");
            this.propertyRangeLabelExcitationWavelengthChannel2.Name = "propertyRangeLabelExcitationWavelengthChannel2";
            this.propertyRangeLabelExcitationWavelengthChannel2.SymbolPath = "Channel2.Excitation_Wavelength";
            // 
            // propertyStepTextBoxExcitationWavelengthChannel2
            // 
            resources.ApplyResources(this.propertyStepTextBoxExcitationWavelengthChannel2, "propertyStepTextBoxExcitationWavelengthChannel2");
            this.propertyStepTextBoxExcitationWavelengthChannel2.Name = "propertyStepTextBoxExcitationWavelengthChannel2";
            this.propertyStepTextBoxExcitationWavelengthChannel2.SymbolPath = "Relative_Fluorescence_2.Excitation_Wavelength";
            // 
            // labelEmissionWavelengthChannel2
            // 
            resources.ApplyResources(this.labelEmissionWavelengthChannel2, "labelEmissionWavelengthChannel2");
            this.labelEmissionWavelengthChannel2.Name = "labelEmissionWavelengthChannel2";
            // 
            // labelExcitationWavelengthChannel2
            // 
            resources.ApplyResources(this.labelExcitationWavelengthChannel2, "labelExcitationWavelengthChannel2");
            this.labelExcitationWavelengthChannel2.Name = "labelExcitationWavelengthChannel2";
            // 
            // separatorLineChannel2Info
            // 
            this.separatorLineChannel2Info.BackColor = System.Drawing.Color.Transparent;
            this.separatorLineChannel2Info.LineColor = System.Drawing.Color.LightGray;
            resources.ApplyResources(this.separatorLineChannel2Info, "separatorLineChannel2Info");
            this.separatorLineChannel2Info.Name = "separatorLineChannel2Info";
            this.separatorLineChannel2Info.TabStop = false;
            // 
            // separatorLineChannel2
            // 
            this.separatorLineChannel2.BackColor = System.Drawing.Color.Transparent;
            this.separatorLineChannel2.LineColor = System.Drawing.Color.LightGray;
            resources.ApplyResources(this.separatorLineChannel2, "separatorLineChannel2");
            this.separatorLineChannel2.Name = "separatorLineChannel2";
            this.separatorLineChannel2.TabStop = false;
            // 
            // propertyRangeLabelDataRate
            // 
            resources.ApplyResources(this.propertyRangeLabelDataRate, "propertyRangeLabelDataRate");
            this.propertyRangeLabelDataRate.Name = "propertyRangeLabelDataRate";
            this.propertyRangeLabelDataRate.SymbolPath = "Channel_Rate";
            // 
            // channelGrid2D
            // 
            resources.ApplyResources(this.channelGrid2D, "channelGrid2D");
            this.channelGrid2D.Name = "channelGrid2D";
            // 
            // LIFDetectorPage
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.channelGrid2D);
            this.Controls.Add(this.propertyRangeLabelDataRate);
            this.Controls.Add(this.separatorLineChannel2);
            this.Controls.Add(this.separatorLineChannel2Info);
            this.Controls.Add(this.propertyRangeLabelEmissionWavelengthChannel2);
            this.Controls.Add(this.propertyStepTextBoxEmissionWavelengthChannel2);
            this.Controls.Add(this.propertyRangeLabelExcitationWavelengthChannel2);
            this.Controls.Add(this.propertyStepTextBoxExcitationWavelengthChannel2);
            this.Controls.Add(this.labelEmissionWavelengthChannel2);
            this.Controls.Add(this.labelExcitationWavelengthChannel2);
            this.Controls.Add(this.labelFluorescenceModeChannel2);
            this.Controls.Add(this.propertyStepComboBoxFluorescenceModeChannel2);
            this.Controls.Add(this.labelFilterChannel2);
            this.Controls.Add(this.propertyStepComboBoxFilterChannel2);
            this.Controls.Add(this.propertyRangeLabelDynamicRangeChannel2);
            this.Controls.Add(this.labelDynamicRangeChannel2);
            this.Controls.Add(this.propertyStepComboBoxDynamicRangeChannel2);
            this.Controls.Add(this.propertyRangeLabelEmissionWavelengthChannel1);
            this.Controls.Add(this.propertyStepTextBoxEmissionWavelengthChannel1);
            this.Controls.Add(this.propertyRangeLabelExcitationWavelengthChannel1);
            this.Controls.Add(this.propertyStepTextBoxExcitationWavelengthChannel1);
            this.Controls.Add(this.labelEmissionWavelengthChannel1);
            this.Controls.Add(this.labelExcitationWavelengthChannel1);
            this.Controls.Add(this.separatorLineChannel1Info);
            this.Controls.Add(this.labelFluorescenceModeChannel1);
            this.Controls.Add(this.propertyStepComboBoxFluorescenceModeChannel1);
            this.Controls.Add(this.labelFilterChannel1);
            this.Controls.Add(this.propertyStepComboBoxFilterChannel1);
            this.Controls.Add(this.propertyRangeLabelDynamicRangeChannel1);
            this.Controls.Add(this.labelDynamicRangeChannel1);
            this.Controls.Add(this.propertyStepComboBoxDynamicRangeChannel1);
            this.Controls.Add(this.separatorLineChannel1);
            this.Controls.Add(this.labelRelay2);
            this.Controls.Add(this.propertyStepComboBoxRelay2);
            this.Controls.Add(this.labelRelay1);
            this.Controls.Add(this.propertyStepComboBoxRelay1);
            this.Controls.Add(this.labelDataRate);
            this.Controls.Add(this.propertyStepComboBoxDataRate);
            this.Name = "LIFDetectorPage";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label labelDataRate;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox propertyStepComboBoxDataRate;
        private System.Windows.Forms.Label labelRelay2;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox propertyStepComboBoxRelay2;
        private System.Windows.Forms.Label labelRelay1;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox propertyStepComboBoxRelay1;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.SeparatorLine separatorLineChannel1;
        private System.Windows.Forms.Label labelFluorescenceModeChannel1;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox propertyStepComboBoxFluorescenceModeChannel1;
        private System.Windows.Forms.Label labelFilterChannel1;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox propertyStepComboBoxFilterChannel1;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyRangeLabel propertyRangeLabelDynamicRangeChannel1;
        private System.Windows.Forms.Label labelDynamicRangeChannel1;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox propertyStepComboBoxDynamicRangeChannel1;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.SeparatorLine separatorLineChannel1Info;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyRangeLabel propertyRangeLabelEmissionWavelengthChannel1;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepTextBox propertyStepTextBoxEmissionWavelengthChannel1;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyRangeLabel propertyRangeLabelExcitationWavelengthChannel1;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepTextBox propertyStepTextBoxExcitationWavelengthChannel1;
        private System.Windows.Forms.Label labelEmissionWavelengthChannel1;
        private System.Windows.Forms.Label labelExcitationWavelengthChannel1;
        private System.Windows.Forms.Label labelFluorescenceModeChannel2;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox propertyStepComboBoxFluorescenceModeChannel2;
        private System.Windows.Forms.Label labelFilterChannel2;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox propertyStepComboBoxFilterChannel2;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyRangeLabel propertyRangeLabelDynamicRangeChannel2;
        private System.Windows.Forms.Label labelDynamicRangeChannel2;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox propertyStepComboBoxDynamicRangeChannel2;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyRangeLabel propertyRangeLabelEmissionWavelengthChannel2;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepTextBox propertyStepTextBoxEmissionWavelengthChannel2;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyRangeLabel propertyRangeLabelExcitationWavelengthChannel2;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepTextBox propertyStepTextBoxExcitationWavelengthChannel2;
        private System.Windows.Forms.Label labelEmissionWavelengthChannel2;
        private System.Windows.Forms.Label labelExcitationWavelengthChannel2;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.SeparatorLine separatorLineChannel2Info;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.SeparatorLine separatorLineChannel2;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyRangeLabel propertyRangeLabelDataRate;
        private Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.ChannelGridControl channelGrid2D;
    }
}
