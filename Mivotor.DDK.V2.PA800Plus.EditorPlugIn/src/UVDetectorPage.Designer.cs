namespace Mivotor.DDK.V2.PA800Plus.EditorPlugIn
{
    partial class UVDetectorPage
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer? components;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UVDetectorPage));
            this.separatorLineScanData = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.SeparatorLine();
            this.separatorLineGeneral = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.SeparatorLine();
            this.labelAbsorbanceMode = new System.Windows.Forms.Label();
            this.propertyStepComboBox1 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox();
            this.labelRelay2 = new System.Windows.Forms.Label();
            this.labelFilter = new System.Windows.Forms.Label();
            this.propertyStepComboBoxRelay2 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox();
            this.labelRelay1 = new System.Windows.Forms.Label();
            this.propertyStepComboBoxFilter = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox();
            this.propertyStepComboBoxRelay1 = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox();
            this.channelGrid2D = new Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components.ChannelGridControl();
            this.SuspendLayout();
            // 
            // separatorLineScanData
            // 
            this.separatorLineScanData.BackColor = System.Drawing.Color.Transparent;
            this.separatorLineScanData.LineColor = System.Drawing.Color.LightGray;
            resources.ApplyResources(this.separatorLineScanData, "separatorLineScanData");
            this.separatorLineScanData.Name = "separatorLineScanData";
            this.separatorLineScanData.TabStop = false;
            // 
            // separatorLineGeneral
            // 
            this.separatorLineGeneral.BackColor = System.Drawing.Color.Transparent;
            this.separatorLineGeneral.LineColor = System.Drawing.Color.LightGray;
            resources.ApplyResources(this.separatorLineGeneral, "separatorLineGeneral");
            this.separatorLineGeneral.Name = "separatorLineGeneral";
            this.separatorLineGeneral.TabStop = false;
            // 
            // labelAbsorbanceMode
            // 
            resources.ApplyResources(this.labelAbsorbanceMode, "labelAbsorbanceMode");
            this.labelAbsorbanceMode.Name = "labelAbsorbanceMode";
            // 
            // propertyStepComboBox1
            // 
            this.propertyStepComboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBox1.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBox1, "propertyStepComboBox1");
            this.propertyStepComboBox1.Name = "propertyStepComboBox1";
            this.propertyStepComboBox1.SymbolPath = "Absorbance_Mode";
            // 
            // labelRelay2
            // 
            resources.ApplyResources(this.labelRelay2, "labelRelay2");
            this.labelRelay2.Name = "labelRelay2";
            // 
            // labelFilter
            // 
            resources.ApplyResources(this.labelFilter, "labelFilter");
            this.labelFilter.Name = "labelFilter";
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
            // propertyStepComboBoxFilter
            // 
            this.propertyStepComboBoxFilter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBoxFilter.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBoxFilter, "propertyStepComboBoxFilter");
            this.propertyStepComboBoxFilter.Name = "propertyStepComboBoxFilter";
            this.propertyStepComboBoxFilter.SymbolPath = "Absorbance_1.Filter";
            this.propertyStepComboBoxFilter.Tag = "Absorbance_1.Filter";
            // 
            // propertyStepComboBoxRelay1
            // 
            this.propertyStepComboBoxRelay1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.propertyStepComboBoxRelay1.FormattingEnabled = true;
            resources.ApplyResources(this.propertyStepComboBoxRelay1, "propertyStepComboBoxRelay1");
            this.propertyStepComboBoxRelay1.Name = "propertyStepComboBoxRelay1";
            this.propertyStepComboBoxRelay1.SymbolPath = "Relay_1";
            // 
            // channelGrid2D
            // 
            resources.ApplyResources(this.channelGrid2D, "channelGrid2D");
            this.channelGrid2D.Name = "channelGrid2D";
            // 
            // UVDetectorPage
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.channelGrid2D);
            this.Controls.Add(this.labelAbsorbanceMode);
            this.Controls.Add(this.propertyStepComboBox1);
            this.Controls.Add(this.labelRelay2);
            this.Controls.Add(this.labelFilter);
            this.Controls.Add(this.propertyStepComboBoxRelay2);
            this.Controls.Add(this.labelRelay1);
            this.Controls.Add(this.propertyStepComboBoxFilter);
            this.Controls.Add(this.propertyStepComboBoxRelay1);
            this.Controls.Add(this.separatorLineGeneral);
            this.Controls.Add(this.separatorLineScanData);
            this.Name = "UVDetectorPage";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private Chromeleon.DDK.V2.InstrumentMethodEditor.Components.SeparatorLine separatorLineScanData;
        private Chromeleon.DDK.V2.InstrumentMethodEditor.Components.SeparatorLine separatorLineGeneral;
        private System.Windows.Forms.Label labelAbsorbanceMode;
        private Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox propertyStepComboBox1;
        private System.Windows.Forms.Label labelRelay2;
        private System.Windows.Forms.Label labelFilter;
        private Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox propertyStepComboBoxRelay2;
        private System.Windows.Forms.Label labelRelay1;
        private Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox propertyStepComboBoxFilter;
        private Chromeleon.DDK.V2.InstrumentMethodEditor.Components.PropertyStepComboBox propertyStepComboBoxRelay1;
        private Chromeleon.DDK.V2.InstrumentMethodEditor.Components.ChannelGridControl channelGrid2D;
    }
}
