/*
 * Hosts the time-program editor for one instrument in a method: a list of the method's command and
 * property steps beside two tabs where a step is chosen, timed and valued. Initialize binds the
 * control to an edit method and a child page component, collects eligible command and property
 * symbols from the symbol table and fills both combo boxes. Page events then seed End and Separate
 * steps, rebuild the list and validate the page. Button handlers clone the step being edited, put
 * the clone into the InjectPreparation, Run or StopRun stage, rebuild the list from those stages
 * and reselect the new item by reference. Selecting a list item copies its step back into the
 * editor, and the shared method runtime bounds every typed time.
 */
namespace Mivotor.DDK.V2.PA800Plus.EditorPlugIn {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;
    using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor;
    using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Extensions;
    using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.InternalComponents;
    using Mivotor.Chromeleon.DDK.V2.Symbols;
    using Mivotor.Chromeleon.DDK.V2.Symbols.Client;
    using TORSANO.PA800PlusResources;
    using TORSANO.PA800PlusResources.Enums;
    using TORSANO.PA800PlusResources.Properties;
    using Logger = TORSANO.PA800PlusResources.Logger;

    internal class PA800CommandListControl : UserControl, IInitPage {
        /// <summary>
        /// Shared dialog for the errors shown to the user here: validation failures, missing
        /// selections and the one-End and one-Wait rules all go through it.
        /// </summary>
        private readonly CustomErrorMessage errorMessageControl = new CustomErrorMessage();
        /// <summary>
        /// Command symbols offered to the user. It is the data source of the commands combo box and
        /// also the filter in UpdateListView, so a method step whose symbol is not in here is never
        /// listed. InitializeCommands fills it.
        /// </summary>
        private readonly ArrayList commandsList = new ArrayList();
        /// <summary>
        /// Property symbols, used like commandsList: data source of the properties combo box and
        /// filter for listed property steps.
        /// </summary>
        private readonly ArrayList propertiesList = new ArrayList();
        private readonly List<ICommandStep> initialCommands = new List<ICommandStep>();
        /// <summary>
        /// Guard flags read and set only by Component_PageEnterEvent.
        /// </summary>
        private bool m_endIsAdded;
        private bool m_separateIsAdded;
        private IEditMethod editMethod;
        private const string FloatOneDigitFormat = "0.0";
        private const string TimeFormat = "0.000";
        /// <summary>
        /// Starts at zero and changes only through the MethodRunTime setter, called from
        /// UpdateMethodRuntime. While it is zero, every typed time above 0 fails
        /// ValidateUserGivenStepTime and UpdateTimeRangeLabels leaves the labels alone.
        /// </summary>
        private MethodTime methodRuntime = MethodTime.Zero;
        private IPage timeProgramPage;
        /// <summary>
        /// Which half of the page UpdatePage refreshes. It stays Unknown until Initialize finishes,
        /// then follows the tab control through TabControl_Selected, whose cast relies on the enum
        /// values matching the tab indices (commands page added first, properties second).
        /// </summary>
        private SelectedTab currentSelectedTab = SelectedTab.Unknown;
        /// <summary>
        /// Working copy edited on the Commands tab. It is a fresh step or a clone, never a step
        /// held in the method, so editing it does not change the method until Insert or Change adds
        /// a clone of it.
        /// </summary>
        private ICommandStep currentCommandStep;
        /// <summary>
        /// Working copy for the Properties tab, kept apart from the method in the same way as the
        /// working command.
        /// </summary>
        private IPropertyStep currentPropertyStep;
        /// <summary>
        /// Run stage cached on first access by RunTimeStage; the InjectPreparation and StopRun
        /// stages are looked up on every access instead.
        /// </summary>
        private IStage initialRunStage;
        /// <summary>
        /// Discrete UV wavelength values as integer strings, filled by GetUVWaveLengthValues for UV
        /// detectors only. They fill the Wavelength combo box and decide whether a default
        /// wavelength is shown at all.
        /// </summary>
        private List<string> uvWavelengthValues = new List<string>();
        /// <summary>
        /// When true, deactivating the page component removes every listed step from the method.
        /// The constructor sets it false, so only a caller can turn it on.
        /// </summary>
        private bool removeCommandsOnComponentDeactivated;
        private ComponentResourceManager resources;
        private IContainer components;
        private Label commandTimeRangeLabel;
        private Label propertyTimeRangeLabel;
        private Label propertyValueRangeLabel;
        private TextBox propertyValueTextBox;
        private ComboBox propertyValueComboBox;
        /// <summary>
        /// Child editor component created in Initialize. A non-null value marks the control as
        /// initialised, and it is passed to every CreateStep call.
        /// </summary>
        private IEditorComponent component;
        private PA800CommandStepPropertyGrid commandParametersGrid;
        private ComboBox commandsComboBox;
        private ComboBox propertiesComboBox;
        private TextBox commandTimeTextBox;
        private TextBox propertyTimeTextBox;
        private Label commandLabelTime;
        private Label propertyLabelTime;
        private Label propertyLabelValue;
        private Button insertCommandButton;
        private Button removeCommandButton;
        private Button changeCommandButton;
        private Button upButton;
        private Button downButton;
        /// <summary>
        /// Each item's Tag holds the method step it shows, so lookups, moves and deletions compare
        /// Tags by reference.
        /// </summary>
        private ListView methodEventsListView;
        private ColumnHeader NumberColumnHeader;
        private ColumnHeader CommandColumnHeader;
        private ColumnHeader ParametersColumnHeader;
        private ColumnHeader TimeColumnHeader;
        private Button insertPropertyButton;
        private Button removePropertyButton;
        private Button changePropertyButton;
        private SplitContainer splitContainer;
        private SplitContainer commandsTabSplitContainer;
        private SplitContainer propertiesSplitContainer;
        private SplitContainer eventsListSplitContainer;
        /// <summary>
        /// Error presenters carry the range text shown next to their box and the error icon state
        /// set by the validators.
        /// </summary>
        private PA800IconErrorPresenter commandTimeIconErrorPresenter;
        private PA800IconErrorPresenter propertyTimeIconErrorPresenter;
        /// <summary>
        /// Null until UpdatePage shows a property value control; the code reaching it uses ?. or a
        /// null check.
        /// </summary>
        private PA800IconErrorPresenter propertyValueIconErrorPresenter;
        private TabControl tabControl;
        private TabPage commandsTabPage;
        private TabPage propertiesTabPage;
        /// <summary>
        /// Logs the UI and formatting cultures first because every time and value box is parsed and
        /// formatted with the current culture. Construction only builds the controls; Initialize
        /// must run before the control holds a method.
        /// </summary>
        public PA800CommandListControl() {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            Logger.LogInfo(
                DebugLevel.Normal, "CurrentUICulture: " + Thread.CurrentThread.CurrentUICulture.DisplayName +
                ", CurrentCulture: " + Thread.CurrentThread.CurrentCulture.DisplayName);

            try {
                // Set before any control exists so deactivation leaves the method alone unless a
                // caller opts in.
                this.RemoveCommandsOnComponentDeactivated = false;

                this.InitializeComponent();
            }
            catch (Exception e) {
                Logger.LogError(DebugLevel.Normal, $"{e}");
                // Construction failures are logged and rethrown so the host sees them; the
                // handlers below follow the same log-and-rethrow pattern.
                throw;
            }
        }

        /// <summary>
        /// Write-only switch read by Component_IsActiveChanged.
        /// </summary>
        public bool RemoveCommandsOnComponentDeactivated {
            set {
                this.removeCommandsOnComponentDeactivated = value;
            }
        }

        /// <summary>
        /// True only when exactly one item is selected; with MultiSelect off this amounts to any
        /// selection.
        /// </summary>
        private bool ItemIsSelected {
            get {
                return this.methodEventsListView.SelectedItems.Count == 1;
            }
        }

        private ICommandStep CurrentCommandStep {
            get {
                return this.currentCommandStep;
            }

            // Assigning a different object refreshes the page through UpdatePage, while the same
            // object again does nothing. Clones are always new objects, so assigning a clone
            // always refreshes.
            set {
                if (ReferenceEquals(this.currentCommandStep, value)) {
                    return;
                }

                Logger.LogInfo(DebugLevel.Normal, string.Empty);
                this.currentCommandStep = value;
                this.UpdatePage();
            }
        }

        private IPropertyStep CurrentPropertyStep {
            get {
                return this.currentPropertyStep;
            }

            set {
                // Same reference check as for the working command; a different object triggers
                // UpdatePage.
                if (ReferenceEquals(this.currentPropertyStep, value)) {
                    return;
                }

                Logger.LogInfo(DebugLevel.Normal, string.Empty);
                this.currentPropertyStep = value;
                this.UpdatePage();
            }
        }

        /// <summary>
        /// Looked up afresh on each access, unlike the cached Run stage.
        /// </summary>
        private IStage InjectPreparationTimeStage {
            get {
                return this.editMethod.Stages.GetStage(SeparationMethodStage.InjectPreparation, true);
            }
        }

        private IStage StopRunTimeStage {
            get {
                return this.editMethod.Stages.GetStage(SeparationMethodStage.StopRun, true);
            }
        }

        private MethodTime MethodRunTime {
            get { return this.methodRuntime; }
            // Setting the runtime also rebuilds MethodRange, the text used in range labels and
            // error messages. For a 30-minute runtime under a culture with a point as decimal
            // separator it becomes [0.0...30.0]; a comma culture gives [0,0...30,0].
            set {
                this.methodRuntime = value;
                var sb = new StringBuilder();
                sb.Append("[");
                sb.Append(MethodTime.Zero.Minutes.ToString("0.0", CultureInfo.CurrentCulture));
                sb.Append("...");
                sb.Append(this.methodRuntime.Minutes.ToString("0.0", CultureInfo.CurrentCulture));
                sb.Append("]");
                this.MethodRange = sb.ToString();
            }
        }

        /// <summary>
        /// Written only by the MethodRunTime setter, so it stays null while the runtime has never
        /// changed from zero.
        /// </summary>
        private string MethodRange { get; set; }

        /// <summary>
        /// The first lookup is kept for the control's lifetime; MethodHasTimeStepInRunStage does
        /// its own lookup instead of using this cache.
        /// </summary>
        private IStage RunTimeStage {
            get {
                if (this.initialRunStage == null) {
                    this.initialRunStage = this.editMethod.Stages.GetStage(SeparationMethodStage.Run, true);
                }

                return this.initialRunStage;
            }
        }

        /// <summary>
        /// Must be set before Initialize: it selects the instrument node in the symbol table,
        /// prefixes the Wait condition and is stripped from symbol paths and parent names.
        /// </summary>
        public string InstrumentName { get; set; }

        /// <summary>
        /// Switches Wavelength handling between a combo box of discrete values for UV and a free
        /// text box otherwise, and changes how UV Wavelength and Bandwidth ranges are formatted.
        /// </summary>
        public DetectorType DetectorType { get; set; }

        /// <summary>
        /// Channel names that select which Bandwidth and Wavelength properties are offered; the
        /// first entry is also the channel whose Wavelength values fill the UV list.
        /// </summary>
        public List<string> DetectorChannels { get; set; }

        /// <summary>
        /// Loads the command symbols and binds them to the combo box. An empty result throws
        /// ArgumentNullException, and a call while a device view session is open throws
        /// InvalidOperationException, so this only succeeds during page set-up; both are logged and
        /// rethrown.
        /// </summary>
        private void InitializeCommands() {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            var commands = this.GetCommandsFromMethodSymbolTable();
            try {
                if (commands.Count == 0) {
                    Logger.LogError(DebugLevel.Normal, "Commands list is empty");
                    throw new ArgumentNullException("commands");
                }

                if (this.editMethod.IsDeviceViewSessionOpen) {
                    var e = new InvalidOperationException("This method should be called during page initialization only.");
                    Logger.LogError(DebugLevel.Normal, "This method should be called during page initialization only.");
                    throw e;
                }

                this.commandsList.AddRange(commands);
                // Binding selects the first command, and its SelectedIndexChanged handler creates
                // the first working command step.
                this.UpdateAvailableCommandsComboBox();
            }
            catch (Exception e) {
                Logger.LogError(DebugLevel.Normal, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Same checks as InitializeCommands, for property symbols. The direct call after binding
        /// returns early when the bound selection already produced a working step for the same
        /// symbol object.
        /// </summary>
        private void InitializeProperties() {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            var properties = this.GetPropertiesFromMethodSymbolTable();
            try {
                if (properties.Count == 0) {
                    Logger.LogError(DebugLevel.Normal, "Properties list is empty");
                    throw new ArgumentNullException("properties");
                }

                if (this.editMethod.IsDeviceViewSessionOpen) {
                    var e = new InvalidOperationException("This method should be called during page initialization only.");
                    Logger.LogError(DebugLevel.Normal, "This method should be called during page initialization only.");
                    throw e;
                }

                this.propertiesList.AddRange(properties);
                this.UpdateAvailablePropertiesComboBox();
                this.InitializeCurrentStepByComboBoxProperties();
            }
            catch (Exception e) {
                Logger.LogError(DebugLevel.Normal, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Removes from the method every step shown in the list, command or property, then rebuilds
        /// the list. Steps whose symbols are outside commandsList and propertiesList are never
        /// listed and so stay in the method.
        /// </summary>
        private void ClearCommandList() {
            foreach (ListViewItem listViewItem in this.methodEventsListView.Items) {
                var commandStep = listViewItem.Tag as ICommandStep;
                if (commandStep != null) {
                    commandStep.Remove();
                }
                else {
                    var p = listViewItem.Tag as IPropertyStep;
                    if (p != null) {
                        p.Remove();
                    }
                }
            }

            this.UpdateListView();
        }

        /// <summary>
        /// Initializes the command list control.
        /// </summary>
        /// <param name="page">Parent page.</param>
        /// <param name="passedEditMethod">Instance of method to edit.</param>
        public void Initialize(IPage page, IEditMethod passedEditMethod) {
            // InstrumentName must be set first, or the call returns without binding anything. A
            // null page shows an error but does not stop at once: the edit method is stored and
            // the call returns before any component exists. Once a component exists, a repeat call
            // returns immediately.
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            try {
                if (page == null) {
                    Logger.LogError(DebugLevel.Normal, "Page is null");
                    this.errorMessageControl.ShowMessage(
                        Resources.Error_GlobalErrorTitle,
                        "Page is null");
                }

                if (this.component != null) {
                    Logger.LogError(DebugLevel.Normal, "already initialized");
                    return;
                }

                if (string.IsNullOrEmpty(this.InstrumentName)) {
                    Logger.LogError(DebugLevel.Normal, "InstrumentName is not yet set");
                    return;
                }

                // A null edit method throws; everything below reads the method through this field.
                this.editMethod = passedEditMethod ?? throw new ArgumentNullException("passedEditMethod");

                Logger.LogInfo(
                    DebugLevel.Normal,
                    this.InstrumentName + " - " + this.DetectorType + " - " + this.editMethod.Mode);
                // A null page returns here, after the edit method is stored, so no component,
                // events or symbol lists are set up.
                if (page == null) {
                    return;
                }

                this.timeProgramPage = page;

                // The child component is what CreateStep receives, and its events drive page
                // entry, deactivation and validation.
                this.component = page.Component.Children.Add(page.Component.Symbol, "UdpCommandsControl");
                this.component.PageEnterEvent += this.Component_PageEnterEvent;
                this.component.IsActiveChanged += this.Component_IsActiveChanged;

                this.component.PageValidationEvent += this.Component_PageValidationEvent;

                // Commands are loaded before properties and both before the UV list. The tab
                // becomes Commands only at the end, so UpdatePage calls made while binding refresh
                // neither tab.
                this.InitializeCommands();
                this.InitializeProperties();

                if (this.DetectorType == DetectorType.UV) {
                    this.GetUVWaveLengthValues();
                }

                this.currentSelectedTab = SelectedTab.Commands;
            }
            catch (Exception e) {
                Logger.LogError(DebugLevel.Normal, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Walks instrument, then first detector channel, then its Wavelength child, and copies
        /// that property's discrete values cast to int and formatted as strings. Single on the
        /// instrument throws unless exactly one child has InstrumentName; a missing channel or
        /// Wavelength child leaves the list empty. DetectorChannels needs at least one entry.
        /// </summary>
        private void GetUVWaveLengthValues() {
            ISymbol uvWavelength = this.editMethod.SymbolTable.Children.Single(n => n.Name == this.InstrumentName)
                                      .Children.ToList().SingleOrDefault(
                                          node =>
                                          node.Name == this.DetectorChannels[0])
                                      ?.Children.ToList().SingleOrDefault(c => c.Name == "Wavelength");
            if (uvWavelength is INumericProperty property) {
                this.uvWavelengthValues.AddRange(property.DataType.DiscreteValues.Select(v => ((int)v.Value).ToString()).ToArray());
            }
        }

        /// <summary>
        /// Appends End to the first StopRun time step. When the stage has no time step the End step
        /// is not added, unlike Wait and Separate, which create a time step at zero.
        /// </summary>
        private void AddEndCommandToStopRunStage(ISymbolStep endStep) {
            if (this.StopRunTimeStage.TimeSteps.Any()) {
                this.StopRunTimeStage.TimeSteps.First().SymbolSteps.Add(endStep);
            }
        }

        /// <summary>
        /// Points the Wait condition at the instrument's Ready symbol, so instrument Inst gives
        /// Inst.Ready, then appends the step to the first InjectPreparation time step.
        /// </summary>
        private void AddWaitCommandToInjectPreparationStage(ISymbolStep waitStep) {
            ICommandStepParameter parameter =
                ((ICommandStep)waitStep).Parameters.SingleOrDefault(p => p.Symbol.Name == "Condition");
            if (parameter != null) {
                parameter.BindingValue = this.InstrumentName + ".Ready";
            }

            if (this.InjectPreparationTimeStage.TimeSteps.Any()) {
                this.InjectPreparationTimeStage.TimeSteps.First().SymbolSteps.Add(waitStep);
            }
            else {
                // With no time step in the stage, one is inserted at time zero and the Insert
                // result receives the step directly.
                this.InjectPreparationTimeStage.TimeSteps.Insert(0, MethodTime.Zero).SymbolSteps.Add(waitStep);
            }
        }

        /// <summary>
        /// Seeds a Separate step with starting values before adding it to the first Run time step,
        /// creating one at zero if needed. Each parameter is optional and a name the command lacks
        /// is skipped. Unlike most methods here, an exception is logged and not rethrown, so page
        /// entry carries on without the step.
        /// </summary>
        private void AddSeparateCommandToRunStage(ISymbolStep separateStep) {
            Logger.LogInfo(DebugLevel.Normal, "separateStep.Symbol.Name=" + separateStep.Symbol.Name);

            try {
                ICommandStepParameter inletPosition =
                    ((ICommandStep)separateStep).Parameters.SingleOrDefault(p => p.Symbol.Name == "Inlet_Position");

                ICommandStepParameter outletPosition =
                    ((ICommandStep)separateStep).Parameters.SingleOrDefault(p => p.Symbol.Name == "Outlet_Position");

                ICommandStepParameter type =
                    ((ICommandStep)separateStep).Parameters.SingleOrDefault(p => p.Symbol.Name == "Separation_Type");

                ICommandStepParameter time =
                    ((ICommandStep)separateStep).Parameters.SingleOrDefault(p => p.Symbol.Name == "Separation_Time");

                ICommandStepParameter voltage =
                    ((ICommandStep)separateStep).Parameters.SingleOrDefault(p => p.Symbol.Name == "Separation_Voltage");

                ICommandStepParameter voltageRampTime =
                    ((ICommandStep)separateStep).Parameters.SingleOrDefault(
                        p => p.Symbol.Name == "Separation_Voltage_Ramp_Time");

                if (inletPosition != null) {
                    // Values are assigned as text through BindingValue.
                    inletPosition.BindingValue = "SI:A1";
                }

                if (outletPosition != null) {
                    outletPosition.BindingValue = "SO:A1";
                }

                if (type != null) {
                    type.BindingValue = "Voltage";
                }

                if (time != null) {
                    time.BindingValue = "1";
                }

                if (voltage != null) {
                    voltage.BindingValue = "1";
                }

                if (voltageRampTime != null) {
                    // Formatted in the current culture, so it reads 0.1 or 0,1 depending on the
                    // decimal separator.
                    voltageRampTime.BindingValue = 0.1f.ToString(CultureInfo.CurrentCulture);
                }

                if (this.RunTimeStage.TimeSteps.Any()) {
                    this.RunTimeStage.TimeSteps.First().SymbolSteps.Add(separateStep);
                }
                else {
                    this.RunTimeStage.TimeSteps.Insert(0, MethodTime.Zero).SymbolSteps.Add(separateStep);
                }
            }
            catch (Exception e) {
                Logger.LogError(DebugLevel.Normal, $"{e}");
            }
        }

        /// <summary>
        /// All three checks run before any result is used, so the command time box is recoloured
        /// even when End or Wait is what fails. Only the first failure is reported, in the order
        /// time, End, Wait, and the Wait message names the instrument.
        /// </summary>
        private void Component_PageValidationEvent(object sender, PageValidationArgs e) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);

            string message;
            var isUserStepTimeValid = this.ValidateUserGivenStepTime(out message, this.commandTimeTextBox, this.commandTimeIconErrorPresenter);
            var endCommandExists = this.ValidMethodEndCommandExists();
            var waitCommandExists = this.ValidMethodWaitCommandExists();

            if (!isUserStepTimeValid) {
                e.Fail(message);
                return;
            }

            if (!endCommandExists) {
                e.Fail(Resources.MethodValidationError_Missing_End);
                return;
            }

            if (!waitCommandExists) {
                e.Fail(string.Format(Resources.MethodValidationError_Missing_Wait, this.InstrumentName));
            }
        }

        /// <summary>
        /// Leaves the labels untouched while the runtime is zero, because MethodRange has not been
        /// built then. The property time presenter gets its range from
        /// UpdatePropertyTimeTextBoxFroListViewSelection instead.
        /// </summary>
        private void UpdateTimeRangeLabels() {
            if (this.MethodRunTime == MethodTime.Zero) {
                return;
            }

            this.commandTimeRangeLabel.Text = this.MethodRange;
            this.commandTimeIconErrorPresenter.Range = this.MethodRange;
            this.propertyTimeRangeLabel.Text = this.MethodRange;
        }

        /// <summary>
        /// Gives a new command parameter a starting value: the first entry of its choice list if it
        /// has one, otherwise zero pulled into its numeric range. For a range of 5 to 30 the value
        /// becomes 5, for -10 to 10 it stays 0, and for -20 to -5 it becomes -5. A parameter with
        /// neither choices nor a numeric range keeps what CreateStep gave it.
        /// </summary>
        private void ApplyDefaultValueCommandParameter(ICommandStepParameter parameter) {
            string c = parameter.Symbol.ValueType.UserInterfaceHelper.GetChoiceList(FormatInfo.DefaultFormat).FirstOrDefault();

            if (c != null) {
                parameter.SymbolValue.BindingValue = c;
                return;
            }

            var numeric = parameter.SymbolValue as INumericSymbolValue;

            if (numeric == null) {
                return;
            }

            var range = (numeric.Symbol as INumericParameter)?.DataType.Range;

            if (range == null) {
                return;
            }

            double d = 0;
            double minimum = range.Minimum;
            double maximum = range.Maximum;

            if (d < minimum) {
                d = minimum;
            }
            if (d > maximum) {
                d = maximum;
            }

            numeric.Value = d;
        }

        /// <summary>
        /// Shows a new property step's current value in the control that fits its name, copies the
        /// same text into the step, then sets the range label. A non-numeric property returns
        /// before anything is hidden. Both controls are hidden first, so an unhandled name or a
        /// null value leaves neither visible.
        /// </summary>
        private void ApplyDefaultValuePropertyParameter(IPropertyStep parameter) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);

            var p = parameter.Symbol as INumericProperty;

            if (p == null || !(parameter.SymbolValue is INumericSymbolValue) ||
                !(p.ValueType is ITypeNumeric type)) {
                return;
            }

            this.propertyValueTextBox.Visible = false;
            this.propertyValueComboBox.Visible = false;

            switch (parameter.Symbol.Name) {
                case "Nominal":
                    // Nominal shows one decimal: 25 becomes 25.0, or 25,0 in a comma culture, and
                    // the step's binding value gets the same text.
                    if (p.Value != null) {
                        this.propertyValueTextBox.Text = p.Value.Value.ToString(
                            FloatOneDigitFormat,
                            CultureInfo.CurrentCulture);
                        parameter.SymbolValue.BindingValue = p.Value.Value.ToString(
                            FloatOneDigitFormat,
                            CultureInfo.CurrentCulture);
                        this.propertyValueTextBox.Visible = true;
                    }

                    break;
                case "Bandwidth":
                    if (p.Value != null) {
                        this.propertyValueTextBox.Text = p.Value.Value.ToString(CultureInfo.CurrentCulture);
                        parameter.SymbolValue.BindingValue = p.Value.Value.ToString(CultureInfo.CurrentCulture);
                        this.propertyValueTextBox.Visible = true;
                    }

                    break;
                // Relay and laser values are indexes into the choice list: a value of 1 with
                // choices X, Y shows Y. Empty choices are left out of the combo box.
                case "Relay_1":
                case "Relay_2":
                case "Set_Laser":
                    if (p.Value != null && parameter.SymbolValue.Choices.Any()) {
                        string value = parameter.SymbolValue.Choices.ToArray()[(int)p.Value.Value];
                        this.propertyValueComboBox.Items.Clear();
                        this.propertyValueComboBox.Items.AddRange(parameter.SymbolValue.Choices.Where(v => !string.IsNullOrEmpty(v)).ToArray());
                        this.propertyValueComboBox.Text = value;
                        parameter.SymbolValue.BindingValue = value;
                        this.propertyValueComboBox.Visible = true;
                    }

                    break;
                // UV wavelengths use the discrete list and are shown only when the current value,
                // as an integer string, is in it; other detectors show the value in the text box.
                case "Wavelength":
                    if (this.DetectorType == DetectorType.UV) {
                        if (p.Value != null && this.uvWavelengthValues.Contains(((int)p.Value.Value).ToString())) {
                            string value = ((int)p.Value.Value).ToString();
                            this.propertyValueComboBox.Items.Clear();
                            foreach (string s in this.uvWavelengthValues) {
                                this.propertyValueComboBox.Items.Add(s);
                            }

                            this.propertyValueComboBox.Text = value;
                            parameter.SymbolValue.BindingValue = value;
                            this.propertyValueComboBox.Visible = true;
                        }
                    }
                    else {
                        if (p.Value != null) {
                            this.propertyValueTextBox.Text = p.Value.Value.ToString(CultureInfo.CurrentCulture);
                            parameter.SymbolValue.BindingValue = p.Value.Value.ToString(CultureInfo.CurrentCulture);
                            this.propertyValueTextBox.Visible = true;
                        }
                    }

                    break;
            }

            // A type without a range hides the range label; otherwise the range text goes to the
            // label and, once one exists, to the value presenter.
            if (type.Range == null) {
                this.propertyValueRangeLabel.Visible = false;
                return;
            }

            string rangeString = this.FormatRangeString(parameter);

            if (this.propertyValueIconErrorPresenter != null) {
                this.propertyValueIconErrorPresenter.Range = rangeString;
            }

            this.propertyValueRangeLabel.Visible = true;
            this.propertyValueRangeLabel.Text = rangeString;
        }

        /// <summary>
        /// Runs ApplyDefaultValueCommandParameter on each parameter of the step in turn.
        /// </summary>
        private void ApplyCommandDefaultValues(ICommandStep step) {
            foreach (var parameter in step.Parameters.AsEnumerable()) {
                this.ApplyDefaultValueCommandParameter(parameter);
            }
        }

        /// <summary>
        /// Replaces the selected list step with a clone of the working command. With an unchanged
        /// time the clone takes the old step's place in its time step; with a new time it is
        /// appended to that time's step and the old one removed. The list is then rebuilt and the
        /// clone reselected.
        /// </summary>
        private void ButtonCommandChange_Click(object sender, EventArgs e) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            try {
                // While the working step is End and a valid End already exists, any change is
                // refused, including a change to that same End.
                if (this.CurrentCommandStep.Symbol.Name == "End" && this.ValidMethodEndCommandExists()) {
                    this.errorMessageControl.ShowMessage(
                        Resources.Error_GlobalErrorTitle,
                        Resources.MethodValidationError_Only_One_End_Command_Is_Allowed);
                    return;
                }

                if (
                    !this.ValidateUserGivenStepTime(out string message, this.commandTimeTextBox, this.commandTimeIconErrorPresenter)) {
                    this.errorMessageControl.ShowMessage(
                        Resources.Error_ValidationErrorTitle,
                        message);
                    return;
                }

                if (!this.ItemIsSelected) {
                    this.errorMessageControl.ShowMessage(
                        Resources.Error_GlobalErrorTitle,
                        Resources.Error_ChangeItemWithoutSelection);
                    return;
                }
                if (this.ValidateUserGivenStepTime(out message, this.commandTimeTextBox, this.commandTimeIconErrorPresenter)) {
                    // A selected property step leaves the handler without a message.
                    if (!(this.methodEventsListView.SelectedItems[0].Tag is ICommandStep oldValue)) {
                        return;
                    }

                    // A clone goes into the method, not the working copy, so further edits in the
                    // editor do not reach the method.
                    var newSel = this.CloneCommand(this.CurrentCommandStep);
                    // The box has passed validation, so it parses in the current culture: 2,5 in a
                    // comma culture is 2.5 minutes.
                    var newTime = MethodTime.FromMinutes(
                        double.Parse(this.commandTimeTextBox.Text, CultureInfo.CurrentCulture));

                    if (oldValue.TimeStep.Time == newTime) {
                        this.Replace(
                            oldValue,
                            newSel);
                    }
                    else {
                        // The time step for newTime comes from GetOrCreateTimeStep, and the
                        // ITimeStep overload of Insert appends the clone at its end before the old
                        // step goes.
                        var timeStep = this.editMethod.GetOrCreateTimeStep(newTime);
                        this.Insert(newSel, timeStep);
                        oldValue.Remove();
                    }

                    // The rebuild selects the first item; FindCommandItemInList then finds the
                    // clone by reference so the selection moves to it.
                    this.UpdateListView();
                    var item = this.FindCommandItemInList(newSel);

                    if (item == null) {
                        return;
                    }

                    this.SetFocusOnListItem(ref item);
                }
                else {
                    this.errorMessageControl.ShowMessage(
                        Resources.Error_ValidationErrorTitle,
                        message);
                }
            }
            catch (Exception ex) {
                Logger.LogError(DebugLevel.Normal, $"{ex}");
                throw;
            }
        }

        /// <summary>
        /// Same flow as the command change, for property steps. The value comes from whichever
        /// control is visible: text must also pass the range check, a combo box value is used as it
        /// is. With neither control visible nothing changes.
        /// </summary>
        private void ButtonPropertyChange_Click(object sender, EventArgs e) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            try {
                if (!this.ValidateUserGivenStepTime(out string message, this.propertyTimeTextBox, this.propertyTimeIconErrorPresenter)) {
                    this.errorMessageControl.ShowMessage(
                        Resources.Error_ValidationErrorTitle,
                        message);
                    return;
                }

                if (!this.ItemIsSelected) {
                    this.errorMessageControl.ShowMessage(
                        Resources.Error_GlobalErrorTitle,
                        Resources.Error_ChangeItemWithoutSelection);
                    return;
                }

                if (this.propertyValueTextBox.Visible) {
                    if (this.ValidateUserGivenStepValue(out message, this.propertyValueTextBox, this.propertyValueIconErrorPresenter)) {
                        if (!(this.methodEventsListView.SelectedItems[0].Tag is IPropertyStep oldValue)) {
                            return;
                        }

                        var propertyNew = this.CloneProperty(this.CurrentPropertyStep);
                        // An empty box keeps the value copied into the clone; only a different
                        // text is written.
                        if (!string.IsNullOrEmpty(this.propertyValueTextBox.Text) &&
                            propertyNew.SymbolValue.BindingValue != this.propertyValueTextBox.Text) {
                            propertyNew.SymbolValue.BindingValue = this.propertyValueTextBox.Text;
                        }

                        var propertyTime = MethodTime.FromMinutes(
                            double.Parse(this.propertyTimeTextBox.Text, CultureInfo.CurrentCulture));

                        if (oldValue.TimeStep.Time == propertyTime) {
                            this.ReplaceProperty(
                                oldValue,
                                propertyNew);
                        }
                        else {
                            var timeStep = this.editMethod.GetOrCreateTimeStep(propertyTime);
                            this.InsertProperty(propertyNew, timeStep);
                            oldValue.Remove();
                        }

                        this.UpdateListView();
                        var item = this.FindPropertyItemInList(propertyNew);

                        if (item == null) {
                            return;
                        }

                        this.SetFocusOnListItem(ref item);
                    }
                    else {
                        this.errorMessageControl.ShowMessage(
                            Resources.Error_ValidationErrorTitle,
                            message);
                    }
                }
                else if (this.propertyValueComboBox.Visible) {
                    if (!(this.methodEventsListView.SelectedItems[0].Tag is IPropertyStep oldValue)) {
                        return;
                    }

                    // The combo box text is taken without a range check, since it holds one of the
                    // offered choices or wavelengths.
                    var propertyNew = this.CloneProperty(this.CurrentPropertyStep);
                    if (!string.IsNullOrEmpty(this.propertyValueComboBox.Text) &&
                        propertyNew.SymbolValue.BindingValue != this.propertyValueComboBox.Text) {
                        propertyNew.SymbolValue.BindingValue = this.propertyValueComboBox.Text;
                    }

                    var propertyTime = MethodTime.FromMinutes(
                        double.Parse(this.propertyTimeTextBox.Text, CultureInfo.CurrentCulture));

                    if (oldValue.TimeStep.Time == propertyTime) {
                        this.ReplaceProperty(
                            oldValue,
                            propertyNew);
                    }
                    else {
                        var timeStep = this.editMethod.GetOrCreateTimeStep(propertyTime);
                        this.InsertProperty(propertyNew, timeStep);
                        oldValue.Remove();
                    }

                    this.UpdateListView();
                    var item = this.FindPropertyItemInList(propertyNew);

                    if (item == null) {
                        return;
                    }

                    this.SetFocusOnListItem(ref item);
                }
            }
            catch (Exception ex) {
                Logger.LogError(DebugLevel.Normal, $"{ex}");
                throw;
            }
        }

        /// <summary>
        /// End and Wait ignore the typed time. End joins the first StopRun time step and Wait the
        /// first InjectPreparation time step. Any other command goes by its typed time. If no Run
        /// time step has that time, one comes from GetOrCreateTimeStep and the command is appended
        /// to it. If one does, the result depends on the selection. A selected Run step at the same
        /// time gets the command placed just before it. Otherwise (nothing selected, or a selected
        /// step in another stage or at another time) it is appended to the time step for its time.
        /// </summary>
        private void ButtonCommandInsert_Click(object sender, EventArgs e) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            try {
                // The tests use the working step, not the list selection; & evaluates both sides,
                // so the End search runs for every command.
                if (this.CurrentCommandStep.Symbol.Name == "End" & this.ValidMethodEndCommandExists()) {
                    this.errorMessageControl.ShowMessage(
                        Resources.Error_GlobalErrorTitle,
                        Resources.MethodValidationError_Only_One_End_Command_Is_Allowed);
                    return;
                }

                // Wait is recognised by its full Path, so only a symbol whose path is exactly Wait
                // matches, while End goes by Name.
                if (this.CurrentCommandStep.Symbol.Path == "Wait" & this.ValidMethodWaitCommandExists()) {
                    this.errorMessageControl.ShowMessage(
                        Resources.Error_GlobalErrorTitle,
                        Resources.MethodValidationError_Only_One_Wait_Command_Is_Allowed);
                    return;
                }

                // The typed time is validated even for End and Wait, which then ignore it.
                if (
                    !this.ValidateUserGivenStepTime(out string message, this.commandTimeTextBox, this.commandTimeIconErrorPresenter)) {
                    this.errorMessageControl.ShowMessage(
                        Resources.Error_ValidationErrorTitle,
                        message);
                    return;
                }

                // Each click inserts a new clone, so repeated clicks add separate steps.
                var sel = this.CloneCommand(this.CurrentCommandStep);

                if (sel.Symbol.Name == "End") {
                    this.AddEndCommandToStopRunStage(sel);
                }
                else if (sel.Symbol.Path == "Wait") {
                    this.AddWaitCommandToInjectPreparationStage(sel);
                }
                else {
                    var minutes = MethodTime.FromMinutes(
                        double.Parse(this.commandTimeTextBox.Text, CultureInfo.CurrentCulture));

                    if (!this.MethodHasTimeStepInRunStage(minutes)) {
                        var timeStep = this.editMethod.GetOrCreateTimeStep(minutes);
                        this.Insert(sel, timeStep);
                    }
                    else {
                        if (this.ItemIsSelected && this.methodEventsListView.SelectedItems[0].Tag is ISymbolStep previousStep) {
                            if (previousStep.TimeStep.Stage.Name != this.RunTimeStage.Name) {
                                this.Insert(sel, this.editMethod.GetOrCreateTimeStep(minutes));
                            }
                            else {
                                if (previousStep.TimeStep.Time == minutes) {
                                    // The ISymbolStep overload places the new step just before the
                                    // selected one in the same time step; the selection is then
                                    // cleared and rebuilt around the new step.
                                    this.Insert(sel, previousStep);
                                    this.methodEventsListView.SelectedItems.Clear();
                                }
                                else {
                                    var timeStep = this.editMethod.GetOrCreateTimeStep(minutes);
                                    this.Insert(sel, timeStep);
                                }
                            }
                        }
                        else {
                            this.Insert(sel, this.editMethod.GetOrCreateTimeStep(minutes));
                        }
                    }
                }

                // Rebuilding selects the first item; the search by reference below moves the
                // selection to the inserted step when it is listed.
                this.UpdateListView();
                var item = this.FindCommandItemInList(sel);

                if (item == null) {
                    return;
                }

                this.SetFocusOnListItem(ref item);
            }
            catch (Exception ex) {
                Logger.LogError(DebugLevel.Normal, $"{ex}");
                throw;
            }
        }

        /// <summary>
        /// Selecting the item raises the list's SelectedIndexChanged when the selection changes,
        /// which copies the step into the editor and updates the arrow buttons.
        /// </summary>
        private void SetFocusOnListItem(ref ListViewItem item) {
            item.Focused = true;
            item.Selected = true;
            this.methodEventsListView.Focus();
        }

        /// <summary>
        /// Inserts a clone of the working property. The time must validate; a text box value is
        /// copied only when it passes the range check, otherwise the clone keeps its copied value
        /// and is still inserted. A combo box value is copied when it is non-empty and differs.
        /// </summary>
        private void ButtonPropertyInsert_Click(object sender, EventArgs e) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            try {
                if (
                    !this.ValidateUserGivenStepTime(out string message, this.propertyTimeTextBox, this.propertyTimeIconErrorPresenter)) {
                    this.errorMessageControl.ShowMessage(
                        Resources.Error_ValidationErrorTitle,
                        message);
                    return;
                }

                var sel = this.CloneProperty(this.CurrentPropertyStep);

                if (this.propertyValueTextBox.Visible) {
                    if (this.ValidateUserGivenStepValue(out message, this.propertyValueTextBox, this.propertyValueIconErrorPresenter)) {
                        sel.SymbolValue.BindingValue = this.propertyValueTextBox.Text;
                    }
                }
                else if (this.propertyValueComboBox.Visible && !string.IsNullOrEmpty(this.propertyValueComboBox.Text) && sel.SymbolValue.BindingValue != this.propertyValueComboBox.Text) {
                    sel.SymbolValue.BindingValue = this.propertyValueComboBox.Text;
                }

                var minutes = MethodTime.FromMinutes(
                    double.Parse(this.propertyTimeTextBox.Text, CultureInfo.CurrentCulture));

                // No Run time step has this time, so the one from GetOrCreateTimeStep receives the
                // property at its end.
                if (!this.MethodHasTimeStepInRunStage(minutes)) {
                    var timeStep = this.editMethod.GetOrCreateTimeStep(minutes);
                    this.InsertProperty(sel, timeStep);
                }
                else {
                    if (this.ItemIsSelected && this.methodEventsListView.SelectedItems[0].Tag is ISymbolStep previousStep) {
                        // Here the time is compared before the stage. A selected Run step at the
                        // same time gets the property placed just before it. Any other selection
                        // uses the time step for the typed time.
                        if (previousStep.TimeStep.Time == minutes) {
                            if (previousStep.TimeStep.Stage.Name != RunTimeStage.Name) {
                                this.InsertProperty(sel, this.editMethod.GetOrCreateTimeStep(minutes));
                            }
                            else {
                                this.InsertProperty(sel, previousStep);
                                this.methodEventsListView.SelectedItems.Clear();
                            }
                        }
                        else {
                            var timeStep = this.editMethod.GetOrCreateTimeStep(minutes);
                            this.InsertProperty(sel, timeStep);
                        }
                    }
                    else {
                        this.InsertProperty(sel, this.editMethod.GetOrCreateTimeStep(minutes));
                    }
                }

                this.UpdateListView();
                var item = this.FindPropertyItemInList(sel);

                if (item == null) {
                    return;
                }

                this.SetFocusOnListItem(ref item);
            }
            catch (Exception ex) {
                Logger.LogError(DebugLevel.Normal, $"{ex}");
                throw;
            }
        }

        /// <summary>
        /// Exact MethodTime equality within the Run stage only; a time present only in
        /// InjectPreparation or StopRun counts as absent. The stage is looked up afresh rather than
        /// through the cache.
        /// </summary>
        private bool MethodHasTimeStepInRunStage(MethodTime time) {
            var found = false;

            var runStage = this.editMethod.Stages.GetStage(SeparationMethodStage.Run, true);
            foreach (var timeStep in runStage.TimeSteps) {
                if (timeStep.Time == time) {
                    found = true;
                    break;
                }
            }

            return found;
        }

        private void ButtonCommandDelete_Click(object sender, EventArgs e) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            this.DeleteSelectedCommandItem();
        }

        private void ButtonPropertyDelete_Click(object sender, EventArgs e) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            this.DeleteSelectedPropertyItem();
        }

        /// <summary>
        /// Builds a new step for the same symbol and copies the parameters by formatting the source
        /// parameter list to text and parsing that into the copy. The argument must be an
        /// ICommandStep or the cast throws, which is logged and rethrown. The result is null only
        /// when CreateStep returns something other than a command step.
        /// </summary>
        private ICommandStep CloneCommand(ISymbolStep step) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);

            ICommandStep clone;

            try {
                clone = this.CreateNewStep(step.Symbol) as ICommandStep;

                string parameters = ((ICommandStep)step).ParameterListExpression.Format(false);

                if (clone != null) {
                    clone.ParameterListExpression.Parse(parameters, false);
                }
            }
            catch (Exception e) {
                Logger.LogError(DebugLevel.Normal, $"{e}");
                throw;
            }

            return clone;
        }

        /// <summary>
        /// Builds a new step for the same symbol and copies the full value expression. The value is
        /// parsed into the clone only when it validates there; otherwise the clone keeps the value
        /// CreateStep gave it.
        /// </summary>
        private IPropertyStep CloneProperty(IPropertyStep step) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);

            IPropertyStep clone;

            try {
                clone = this.CreateNewStep(step.Symbol) as IPropertyStep;

                if (clone != null) {
                    string stepValue = step.ValueExpression.Format(ExpressionFormatOptions.Full);

                    if (clone.ValueExpression.Validate(stepValue, ExpressionParseOptions.Full).Success) {
                        clone.ValueExpression.Parse(stepValue, ExpressionParseOptions.Full);
                    }
                }
            }
            catch (Exception e) {
                Logger.LogError(DebugLevel.Normal, $"{e}");
                throw;
            }

            return clone;
        }

        /// <summary>
        /// A new combo choice creates a fresh working step with defaults, then refreshes the time
        /// box from the list selection.
        /// </summary>
        private void ComboBoxCommands_SelectedIndexChanged(object sender, EventArgs e) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            this.InitializeCurrentStepByComboBoxCommands();
            this.UpdateCommandTimeTextBoxFromListViewSelection();
        }

        /// <summary>
        /// Same as the command combo box, for property steps and the property time box.
        /// </summary>
        private void ComboBoxProperties_SelectedIndexChanged(object sender, EventArgs e) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            this.InitializeCurrentStepByComboBoxProperties();
            this.UpdatePropertyTimeTextBoxFroListViewSelection();
        }

        /// <summary>
        /// The list is rebuilt first so it matches the method before ClearCommandList removes what
        /// it shows.
        /// </summary>
        private void Component_IsActiveChanged(object sender, ActiveChangedEventArgs e) {
            if (this.removeCommandsOnComponentDeactivated == true && this.component.IsActive == false) {
                this.UpdateListView();
                this.ClearCommandList();
            }
        }

        /// <summary>
        /// In Edit mode, an End step and a Separate step with starting values are added once per
        /// control instance. Each flag is set even when the symbol is missing or End found no
        /// StopRun time step, so a later page entry does not retry.
        /// </summary>
        private void Component_PageEnterEvent(object sender, PageEnterArgs e) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);

            if (this.editMethod.Mode == EditMode.Edit) {
                if (!this.m_endIsAdded) {
                    ISymbol instrumentSymbol = this.editMethod.SymbolTable.Children.SingleOrDefault(s => s.Name == this.InstrumentName);
                    ISymbol endSymbol = instrumentSymbol?.Children.SingleOrDefault(c => c.Name == "End");
                    if (endSymbol != null) {
                        // CreateNewStep ties the step to this page's component.
                        ISymbolStep endStep = this.CreateNewStep(endSymbol);
                        this.AddEndCommandToStopRunStage(endStep);
                    }

                    Logger.LogInfo(DebugLevel.Normal, "End command is added to Stop Run Stage");
                    this.m_endIsAdded = true;
                }

                if (!this.m_separateIsAdded) {
                    ISymbol instrumentSymbol = this.editMethod.SymbolTable.Children.SingleOrDefault(s => s.Name == this.InstrumentName);
                    ISymbol separateSymbol = instrumentSymbol?.Children.SingleOrDefault(c => c.Name == "Separate");
                    if (separateSymbol != null) {
                        ISymbolStep separateStep = this.CreateNewStep(separateSymbol);
                        this.AddSeparateCommandToRunStage(separateStep);
                    }

                    Logger.LogInfo(DebugLevel.Normal, "Separate command is added to Run Stage");
                    this.m_separateIsAdded = true;
                }
            }

            // Sizes come first because UpdateListView sets column widths from the list width that
            // FixContainerSizes sets.
            this.FixContainerSizes();
            this.UpdateListView();
            this.UpdatePage();
        }

        /// <summary>
        /// Lays out the panes from the current sizes. Both tab splitters leave 40 pixels for the
        /// button row, measured from the commands tab page: a 400-pixel page puts the splitters at
        /// 360. The event list fills its container less 5 pixels, and the up and down buttons sit
        /// 60 and 30 pixels above the bottom of the right panel.
        /// </summary>
        private void FixContainerSizes() {
            Size tabPageSize = this.commandsTabPage.Size;
            this.commandsTabSplitContainer.SplitterDistance = tabPageSize.Height - 40;
            this.commandsTabSplitContainer.IsSplitterFixed = true;

            this.propertiesSplitContainer.SplitterDistance = tabPageSize.Height - 40;
            this.propertiesSplitContainer.IsSplitterFixed = true;

            this.methodEventsListView.Width = this.eventsListSplitContainer.Width - 5;
            this.eventsListSplitContainer.SplitterDistance = this.methodEventsListView.Width - 5;
            this.eventsListSplitContainer.IsSplitterFixed = true;

            this.upButton.Location = new Point(2, this.eventsListSplitContainer.Panel2.Height - 60);
            this.downButton.Location = new Point(2, this.eventsListSplitContainer.Panel2.Height - 30);
        }

        /// <summary>
        /// Every step in this control is created here, tied to the child component made in
        /// Initialize; before Initialize both editMethod and the component are null.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0",
            Justification = "Nothing to validate here. Service path is fixed.")]
        private ISymbolStep CreateNewStep(ISymbol timeProgramItem) {
            return this.editMethod.CreateStep(timeProgramItem, this.component);
        }

        /// <summary>
        /// Matches Tag by reference, so it finds the exact step object added, not an equal copy.
        /// Returns null when the step is not listed, for example when its symbol is outside
        /// commandsList.
        /// </summary>
        private ListViewItem FindCommandItemInList(ICommandStep step) {
            ListViewItem item = null;

            foreach (ListViewItem item1 in this.methodEventsListView.Items) {
                if (item1.Tag != step) {
                    continue;
                }

                item = item1;
                break;
            }

            return item;
        }

        /// <summary>
        /// Same reference search as FindCommandItemInList, for property steps.
        /// </summary>
        private ListViewItem FindPropertyItemInList(IPropertyStep step) {
            ListViewItem item = null;

            foreach (ListViewItem item1 in this.methodEventsListView.Items) {
                if (item1.Tag != step) {
                    continue;
                }

                item = item1;
                break;
            }

            return item;
        }

        /// <summary>
        /// Time gets 100 and Command 200 pixels, and Parameters takes the rest of the list width,
        /// so a 700-pixel list leaves 400.
        /// </summary>
        private void FixColumnsWidth() {
            this.TimeColumnHeader.Width = 100;
            this.CommandColumnHeader.Width = 200;
            this.ParametersColumnHeader.Width = this.methodEventsListView.Width - this.TimeColumnHeader.Width - this.CommandColumnHeader.Width;
        }

        /// <summary>
        /// Returns the position just after the last list item within its own time step: if that
        /// item is the third step of its time step, the result is 3. An empty list, or a property
        /// as last item, gives 0. Insert and InsertProperty only log this number.
        /// </summary>
        private int GetAppendCommandInsertIndex() {
            var insertNumber = 0;

            if (this.methodEventsListView.Items.Count <= 0) {
                return insertNumber;
            }

            var lastListItemCommand = this.methodEventsListView.Items.OfType<ListViewItem>()
                .Last().Tag as ICommandStep;

            if (lastListItemCommand != null) {
                insertNumber = lastListItemCommand.TimeStep.SymbolSteps.IndexOf(lastListItemCommand) + 1;
            }

            return insertNumber;
        }

        /// <summary>
        /// Collects, in name order, the instrument's command children listed in
        /// Constants.TimeProgramCommands, then appends the method-level Wait command, so Wait, when
        /// present, comes last. Without an edit method the result is empty; a missing instrument
        /// still allows Wait.
        /// </summary>
        private List<ICommand> GetCommandsFromMethodSymbolTable() {
            var result = new List<ICommand>();

            if (this.editMethod == null) {
                return result;
            }

            // SingleOrDefault throws if two children share InstrumentName.
            ISymbol instrumentSymbol = this.editMethod.SymbolTable.Children.SingleOrDefault(s => s.Name == this.InstrumentName);

            if (instrumentSymbol != null && instrumentSymbol.Children.Any()) {
                foreach (ISymbol symbol in instrumentSymbol.ChildrenOfType(SymbolType.Command).OrderBy(s => s.Name)) {
                    if (Constants.TimeProgramCommands.Contains(symbol.Name)) {
                        result.Add(symbol as ICommand);
                    }
                }
            }

            var waitCommand = this.editMethod.SymbolTable.ChildrenOfType(SymbolType.Command)
                .SingleOrDefault(c => c.Name == "Wait");

            if (waitCommand != null) {
                result.Add(waitCommand as ICommand);
            }

            return result;
        }

        /// <summary>
        /// Collects three kinds of property in this order. Direct instrument properties named in
        /// Constants.TimeProgramProperties come first. Then comes the first listed child of each
        /// nest. Last come the Bandwidth and Wavelength children of channels that belong to one of
        /// the detector channels.
        /// </summary>
        private List<ISymbol> GetPropertiesFromMethodSymbolTable() {
            var result = new List<ISymbol>();

            if (this.editMethod == null) {
                return result;
            }

            ISymbol instrumentSymbol = this.editMethod.SymbolTable.Children.SingleOrDefault(s => s.Name == this.InstrumentName);

            if (instrumentSymbol == null || !instrumentSymbol.Children.Any()) {
                return result;
            }

            // Only Property and NumericProperty symbols named in the list qualify, sorted by name.
            foreach (ISymbol symbol in instrumentSymbol.Children.Where(
                p => Constants.TimeProgramProperties.Contains(p.Name) & (p.Type == SymbolType.Property || p.Type == SymbolType.NumericProperty)).OrderBy(s => s.Name)) {
                result.Add(symbol);
                Logger.LogInfo(DebugLevel.Normal, "(" + symbol.Name + ") added");
            }

            foreach (ISymbol symbol in instrumentSymbol.ChildrenOfType(SymbolType.Nest).OrderBy(s => s.Name)) {
                foreach (ISymbol child in symbol.Children) {
                    // Paths are compared without the instrument prefix: instrument Inst and path
                    // Inst.Heater.Nominal give Heater.Nominal.
                    string name = child.Path.Contains(this.InstrumentName)
                        ? child.Path.Substring(this.InstrumentName.Length + 1)
                        : child.Path;

                    if (Constants.TimeProgramProperties.Contains(name)) {
                        result.Add(child);
                        Logger.LogInfo(DebugLevel.Normal, "(" + child.Name + ") added");
                        // Only the first matching child of each nest is taken.
                        break;
                    }
                }
            }

            // Channels are not sorted, so their properties follow the symbol table's order.
            foreach (var item in instrumentSymbol.ChildrenOfType(SymbolType.Channel))
            {
                foreach (var child in item.Children)
                {
                    var trimmedPath = child.Path.Contains(this.InstrumentName) ? child.Path.Substring(this.InstrumentName.Length + 1) : child.Path;

                    // The double negation reads as: the trimmed path equals some channel name plus
                    // .Bandwidth or .Wavelength. With channels [A], A.Wavelength and A.Bandwidth
                    // qualify and B.Wavelength does not. DetectorChannels must not be null once a
                    // channel has children.
                    if (!this.DetectorChannels.All(c => c + ".Bandwidth" != trimmedPath) || !this.DetectorChannels.All(c => c + ".Wavelength" != trimmedPath)) {
                        result.Add(child);
                        Logger.LogInfo(DebugLevel.Normal, "(" + child.Name + ") added");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Copies the selected list step into the editor as a clone, after switching to its tab.
        /// The tab switch comes first so TabControl_Selected updates currentSelectedTab before the
        /// setter's UpdatePage runs, and the matching tab is refreshed. With nothing selected the
        /// working command is rebuilt from the combo box, which does nothing when it already
        /// matches.
        /// </summary>
        private void HandleEventChangedSelection() {
            if (this.ItemIsSelected) {
                var commandStep = this.methodEventsListView.SelectedItems[0].Tag as ICommandStep;
                if (commandStep != null) {
                    this.SwitchTabPage(SelectedTab.Commands);
                    this.CurrentCommandStep = this.CloneCommand(commandStep);
                }
                else {
                    var propertyStep = this.methodEventsListView.SelectedItems[0].Tag as IPropertyStep;
                    if (propertyStep != null) {
                        this.SwitchTabPage(SelectedTab.Properties);
                        this.CurrentPropertyStep = this.CloneProperty(propertyStep);
                    }
                }

                this.UpdateButtons();
            }
            else {
                this.InitializeCurrentStepByComboBoxCommands();
            }
        }

        /// <summary>
        /// Builds and wires the controls. The list view starts with three items read from
        /// resources, which UpdateListView clears on its first run. Time boxes validate on every
        /// keystroke and on leaving, while list and combo selection changes refresh the working
        /// steps. NumberColumnHeader receives resources but is not added to the list's columns.
        /// </summary>
        private void InitializeComponent() {
            this.resources = new ComponentResourceManager(typeof(PA800CommandListControl));
            this.splitContainer = new SplitContainer();
            this.eventsListSplitContainer = new SplitContainer();
            this.commandsTabSplitContainer = new SplitContainer();
            this.propertyValueComboBox = new ComboBox();
            this.propertyValueTextBox = new TextBox();
            this.propertiesSplitContainer = new SplitContainer();
            this.tabControl = new TabControl();
            this.commandsTabPage = new TabPage();
            this.propertiesTabPage = new TabPage();
            this.commandsComboBox = new ComboBox();
            this.propertiesComboBox = new ComboBox();
            this.commandTimeTextBox = new TextBox();
            this.propertyTimeTextBox = new TextBox();
            this.commandLabelTime = new Label();
            this.propertyLabelTime = new Label();
            this.propertyValueRangeLabel = new Label();
            this.propertyLabelValue = new Label();
            this.insertCommandButton = new Button();
            this.methodEventsListView = new ListView();
            this.TimeColumnHeader = new ColumnHeader();
            this.NumberColumnHeader = new ColumnHeader();
            this.CommandColumnHeader = new ColumnHeader();
            this.ParametersColumnHeader = new ColumnHeader();
            this.commandTimeRangeLabel = new Label();
            this.propertyTimeRangeLabel = new Label();
            this.removeCommandButton = new Button();
            this.changeCommandButton = new Button();
            this.insertPropertyButton = new Button();
            this.changePropertyButton = new Button();
            this.removePropertyButton = new Button();
            this.upButton = new Button();
            this.downButton = new Button();
            this.commandParametersGrid = new PA800CommandStepPropertyGrid();
            this.commandTimeIconErrorPresenter = new PA800IconErrorPresenter(this.commandTimeTextBox, null);
            this.propertyTimeIconErrorPresenter = new PA800IconErrorPresenter(this.propertyTimeTextBox, null);

            ((ISupportInitialize)(this.splitContainer)).BeginInit();
            ((ISupportInitialize)(this.commandsTabSplitContainer)).BeginInit();
            ((ISupportInitialize)(this.propertiesSplitContainer)).BeginInit();
            ((ISupportInitialize)(this.eventsListSplitContainer)).BeginInit();
            this.eventsListSplitContainer.Panel1.SuspendLayout();
            this.eventsListSplitContainer.Panel2.SuspendLayout();
            this.eventsListSplitContainer.SuspendLayout();
            this.commandsTabSplitContainer.Panel1.SuspendLayout();
            this.commandsTabSplitContainer.Panel2.SuspendLayout();
            this.commandsTabSplitContainer.SuspendLayout();
            this.propertiesSplitContainer.Panel1.SuspendLayout();
            this.propertiesSplitContainer.Panel2.SuspendLayout();
            this.propertiesSplitContainer.SuspendLayout();
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            this.SuspendLayout();

            // 
            // eventsListSplitContainer
            // 
            this.eventsListSplitContainer.Dock = DockStyle.Fill;
            this.eventsListSplitContainer.Orientation = Orientation.Vertical;

            // 
            // propertiesSplitContainer
            // 
            this.propertiesSplitContainer.Dock = DockStyle.Fill;
            this.propertiesSplitContainer.Panel2.MinimumSize = new Size(700, 50);
            this.propertiesSplitContainer.IsSplitterFixed = false;
            this.propertiesSplitContainer.Orientation = Orientation.Horizontal;

            // 
            // commandsTabSplitContainer
            // 
            this.commandsTabSplitContainer.Dock = DockStyle.Fill;
            this.commandsTabSplitContainer.Panel2.MinimumSize = new Size(700, 50);
            this.commandsTabSplitContainer.IsSplitterFixed = false;
            this.commandsTabSplitContainer.Orientation = Orientation.Horizontal;

            // 
            // splitContainer
            // 
            this.splitContainer.Dock = DockStyle.Fill;
            this.splitContainer.Location = new Point(0, 0);
            this.splitContainer.Name = "splitContainer";

            // 
            // commandsTabPage
            // 
            this.resources.ApplyResources(this.commandsTabPage, "commandsTabPage");
            this.commandsTabPage.Dock = DockStyle.Fill;
            this.commandsTabPage.Controls.Add(this.commandsTabSplitContainer);

            // 
            // propertiesTabPage
            // 
            this.resources.ApplyResources(this.propertiesTabPage, "propertiesTabPage");
            this.propertiesTabPage.Dock = DockStyle.Fill;
            this.propertiesTabPage.Controls.Add(this.propertiesSplitContainer);

            this.tabControl.TabPages.Add(this.commandsTabPage);
            this.tabControl.TabPages.Add(this.propertiesTabPage);
            this.tabControl.Dock = DockStyle.Fill;
            this.tabControl.Selected += this.TabControl_Selected;

            this.eventsListSplitContainer.Panel1.Controls.Add(this.methodEventsListView);
            this.eventsListSplitContainer.Panel2.Controls.Add(this.upButton);
            this.eventsListSplitContainer.Panel2.Controls.Add(this.downButton);

            this.splitContainer.Panel1.Controls.Add(this.eventsListSplitContainer);
            this.splitContainer.Panel2.Controls.Add(this.tabControl);

            this.commandsTabSplitContainer.Panel2.Controls.Add(this.changeCommandButton);
            this.commandsTabSplitContainer.Panel2.Controls.Add(this.removeCommandButton);
            this.commandsTabSplitContainer.Panel2.Controls.Add(this.insertCommandButton);
            this.commandsTabSplitContainer.Panel1.Controls.Add(this.commandTimeRangeLabel);
            this.commandsTabSplitContainer.Panel1.Controls.Add(this.commandLabelTime);
            this.commandsTabSplitContainer.Panel1.Controls.Add(this.commandTimeTextBox);
            this.commandsTabSplitContainer.Panel1.Controls.Add(this.commandsComboBox);
            this.commandsTabSplitContainer.Panel1.Controls.Add(this.commandParametersGrid);

            this.propertiesSplitContainer.Panel1.Controls.Add(this.propertiesComboBox);
            this.propertiesSplitContainer.Panel1.Controls.Add(this.propertyTimeRangeLabel);
            this.propertiesSplitContainer.Panel1.Controls.Add(this.propertyValueRangeLabel);
            this.propertiesSplitContainer.Panel1.Controls.Add(this.propertyLabelTime);
            this.propertiesSplitContainer.Panel1.Controls.Add(this.propertyTimeTextBox);
            this.propertiesSplitContainer.Panel1.Controls.Add(this.propertyLabelValue);
            this.propertiesSplitContainer.Panel1.Controls.Add(this.propertyValueComboBox);
            this.propertiesSplitContainer.Panel1.Controls.Add(this.propertyValueTextBox);
            this.propertiesSplitContainer.Panel2.Controls.Add(this.changePropertyButton);
            this.propertiesSplitContainer.Panel2.Controls.Add(this.removePropertyButton);
            this.propertiesSplitContainer.Panel2.Controls.Add(this.insertPropertyButton);

            this.splitContainer.Panel2.MinimumSize = new Size(300, 200);
            this.splitContainer.Panel2.BorderStyle = BorderStyle.FixedSingle;
            this.splitContainer.SplitterDistance = 90;
            this.splitContainer.SplitterWidth = 5;

            // propertyValueComboBox
            this.propertyValueComboBox.Location = new Point(62, 60);
            this.propertyValueComboBox.Size = new Size(75, 100);
            this.propertyValueComboBox.DropDownStyle = ComboBoxStyle.DropDownList;

            // propertyValueTextBox
            this.propertyValueTextBox.Location = new Point(62, 60);
            this.propertyValueTextBox.Size = new Size(75, 100);
            this.propertyValueTextBox.Leave += this.PropertyValueTextBox_Leave;

            // propertiesComboBox
            this.resources.ApplyResources(this.propertiesComboBox, "propertiesComboBox");
            this.propertiesComboBox.DropDownHeight = 250;
            this.propertiesComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.propertiesComboBox.SelectedIndexChanged += this.ComboBoxProperties_SelectedIndexChanged;

            // 
            // commandsComboBox
            // 
            this.resources.ApplyResources(this.commandsComboBox, "commandsComboBox");
            this.commandsComboBox.DropDownHeight = 250;
            this.commandsComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.commandsComboBox.SelectedIndexChanged += this.ComboBoxCommands_SelectedIndexChanged;

            //
            // commandTimeRangeLabel
            // 
            this.resources.ApplyResources(this.commandTimeRangeLabel, "commandTimeRangeLabel");
            this.commandTimeRangeLabel.Height = 23;

            // 
            // propertyTimeRangeLabel
            // 
            this.resources.ApplyResources(this.propertyTimeRangeLabel, "propertyTimeRangeLabel");
            this.commandTimeRangeLabel.Height = 23;

            // propertyValueRangeLabel
            this.propertyValueRangeLabel.Location = new Point(165, 62);
            this.propertyValueRangeLabel.Height = 23;

            // 
            // commandLabelTime
            // 
            this.resources.ApplyResources(this.commandLabelTime, "commandLabelTime");

            // 
            // propertyLabelTime
            // 
            this.resources.ApplyResources(this.propertyLabelTime, "propertyLabelTime");

            // 
            // propertyLabelValue
            // 
            this.resources.ApplyResources(this.propertyLabelValue, "propertyLabelValue");

            // 
            // commandTimeTextBox
            // 
            this.resources.ApplyResources(this.commandTimeTextBox, "commandTimeTextBox");
            this.commandTimeTextBox.TextChanged += this.CommandTimeTextBox_TextChanged;
            this.commandTimeTextBox.Leave += this.CommandTimeTextBox_Leave;

            // 
            // propertyTimeTextBox
            // 
            this.resources.ApplyResources(this.propertyTimeTextBox, "propertyTimeTextBox");
            this.propertyTimeTextBox.TextChanged += this.PropertyTimeTextBox_TextChanged;
            this.propertyTimeTextBox.Leave += this.PropertyTimeTextBox_Leave;

            // 
            // insertCommandButton
            //             
            this.resources.ApplyResources(this.insertCommandButton, "insertCommandButton");
            this.insertCommandButton.TabIndex = 2;
            this.insertCommandButton.UseVisualStyleBackColor = true;
            this.insertCommandButton.Click += this.ButtonCommandInsert_Click;

            // 
            // insertPropertyButton
            //             
            this.resources.ApplyResources(this.insertPropertyButton, "insertPropertyButton");
            this.insertPropertyButton.TabIndex = 2;
            this.insertPropertyButton.UseVisualStyleBackColor = true;
            this.insertPropertyButton.Anchor = AnchorStyles.Bottom;
            this.insertPropertyButton.Click += this.ButtonPropertyInsert_Click;

            // 
            // methodEventsListView
            // 
            this.methodEventsListView.Activation = ItemActivation.OneClick;
            this.resources.ApplyResources(this.methodEventsListView, "methodEventsListView");
            this.methodEventsListView.Columns.AddRange(
                new[] {
                    this.TimeColumnHeader, this.CommandColumnHeader, this.ParametersColumnHeader
                });
            this.methodEventsListView.FullRowSelect = true;
            this.methodEventsListView.GridLines = true;
            this.methodEventsListView.HideSelection = false;
            this.methodEventsListView.MultiSelect = false;
            this.methodEventsListView.Items.AddRange(
                new[] {
                    ((ListViewItem)(this.resources.GetObject("methodEventsListView.Items"))),
                    ((ListViewItem)(this.resources.GetObject("methodEventsListView.Items1"))),
                    ((ListViewItem)(this.resources.GetObject("methodEventsListView.Items2")))
                });
            this.methodEventsListView.LabelEdit = true;
            this.methodEventsListView.TabIndex = 0;
            this.methodEventsListView.UseCompatibleStateImageBehavior = false;
            this.methodEventsListView.View = View.Details;
            this.methodEventsListView.SelectedIndexChanged += this.ListView_SelectedItemChanged;
            this.methodEventsListView.KeyDown += this.ListView_KeyDown;

            // 
            // NumberColumnHeader
            // 
            this.resources.ApplyResources(this.NumberColumnHeader, "Number");

            // 
            // CommandColumnHeader
            // 
            this.resources.ApplyResources(this.CommandColumnHeader, "Command");

            // 
            // ParametersColumnHeader
            // 
            this.resources.ApplyResources(this.ParametersColumnHeader, "Parameters");

            // 
            // TimeColumnHeader
            // 
            this.resources.ApplyResources(this.TimeColumnHeader, "Time");

            // 
            // upButton
            // 
            this.upButton.Size = new Size(20, 25);
            this.upButton.Text = "\u2191";
            this.upButton.Font = new Font(
                this.upButton.Font.FontFamily,
                this.upButton.Font.Size + 2,
                FontStyle.Bold);
            this.upButton.Click += this.UpButton_Click;

            // 
            // downButton
            // 
            this.downButton.Size = new Size(20, 25);
            this.downButton.Text = "\u2193";
            this.downButton.Font = new Font(
                this.downButton.Font.FontFamily,
                this.downButton.Font.Size + 2,
                FontStyle.Bold);
            this.downButton.Click += this.DownButton_Click;

            // 
            // changeCommandButton
            // 
            this.resources.ApplyResources(this.changeCommandButton, "changeCommandButton");
            this.changeCommandButton.TabIndex = 0;
            this.changeCommandButton.UseVisualStyleBackColor = true;
            this.changeCommandButton.Click += this.ButtonCommandChange_Click;

            // 
            // changePropertyButton
            // 
            this.resources.ApplyResources(this.changePropertyButton, "changePropertyButton");
            this.changePropertyButton.TabIndex = 0;
            this.changePropertyButton.UseVisualStyleBackColor = true;
            this.changePropertyButton.Click += this.ButtonPropertyChange_Click;

            // 
            // removeCommandButton
            // 
            this.resources.ApplyResources(this.removeCommandButton, "removeCommandButton");
            this.removeCommandButton.TabIndex = 1;
            this.removeCommandButton.UseVisualStyleBackColor = true;
            this.removeCommandButton.Click += this.ButtonCommandDelete_Click;

            // 
            // removePropertyButton
            // 
            this.resources.ApplyResources(this.removePropertyButton, "removePropertyButton");
            this.removePropertyButton.TabIndex = 1;
            this.removePropertyButton.UseVisualStyleBackColor = true;
            this.removePropertyButton.Anchor = AnchorStyles.Bottom;
            this.removePropertyButton.Click += this.ButtonPropertyDelete_Click;

            // commandParametersGrid
            this.resources.ApplyResources(this.commandParametersGrid, "commandParametersGrid");
            this.commandParametersGrid.TabIndex = 5;
            this.commandParametersGrid.ParameterValidated +=
                this.PropertyGrid_ParameterValidated;

            this.changePropertyButton.Anchor = AnchorStyles.Bottom;
            this.insertPropertyButton.Anchor = AnchorStyles.Bottom;
            this.removePropertyButton.Anchor = AnchorStyles.Bottom;
            this.changeCommandButton.Anchor = AnchorStyles.Bottom;
            this.insertCommandButton.Anchor = AnchorStyles.Bottom;
            this.removeCommandButton.Anchor = AnchorStyles.Bottom;
            this.upButton.Anchor = AnchorStyles.Bottom;
            this.downButton.Anchor = AnchorStyles.Bottom;

            // 
            // PA800CommandListControl
            // 
            this.resources.ApplyResources(this, "$this");

            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer);
            this.Name = "PA800CommandListControl";

            this.eventsListSplitContainer.Panel1.ResumeLayout(false);
            this.eventsListSplitContainer.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.eventsListSplitContainer)).EndInit();
            this.eventsListSplitContainer.ResumeLayout(false);
            this.propertiesSplitContainer.Panel1.ResumeLayout(false);
            this.propertiesSplitContainer.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.propertiesSplitContainer)).EndInit();
            this.propertiesSplitContainer.ResumeLayout(false);
            this.commandsTabSplitContainer.Panel1.ResumeLayout(false);
            this.commandsTabSplitContainer.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.commandsTabSplitContainer)).EndInit();
            this.commandsTabSplitContainer.ResumeLayout(false);
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.splitContainer)).EndInit();
            this.splitContainer.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Moves the selected Run-stage step one place later within its time step by inserting a
        /// clone two places ahead and removing the original. For X at index 1 in A, X, Y, Z, the
        /// clone goes in at 3, giving A, X, Y, X', Z, and removing X leaves A, Y, X', Z with the
        /// clone at index 2. A move never crosses into another time step.
        /// </summary>
        private void DownButton_Click(object sender, EventArgs e) {
            if (!this.ItemIsSelected) {
                return;
            }

            var method = this.methodEventsListView.SelectedItems[0].Tag;

            if (method == null) {
                return;
            }

            var commandStep = method as ICommandStep;

            // Only steps whose time step belongs to the Run stage can move, so the
            // InjectPreparation Wait and the StopRun End stay where they are.
            if (commandStep != null && this.RunTimeStage.TimeSteps.Contains(commandStep.TimeStep)) {
                var currenTimeStep = this.RunTimeStage.TimeSteps.IndexOf(commandStep.TimeStep);
                var currentSymbolStepIndex = this.RunTimeStage.TimeSteps[currenTimeStep].SymbolSteps.IndexOf(commandStep);

                if (currentSymbolStepIndex == this.RunTimeStage.TimeSteps[currenTimeStep].SymbolSteps.Count + 1) {
                    return;
                }

                // The clone is a new object, so the list is rebuilt and the clone found again by
                // reference before it is reselected.
                var clone = this.CloneCommand(commandStep);
                this.RunTimeStage.TimeSteps[currenTimeStep].SymbolSteps.Insert(currentSymbolStepIndex + 2, clone);
                commandStep.Remove();
                this.UpdateListView();
                this.UpdatePage();
                this.UpdateIsEnabledUpDownButtons();
                this.methodEventsListView.SelectedIndices.Clear();

                var item = this.FindCommandItemInList(clone);
                if (item == null) {
                    return;
                }

                this.SetFocusOnListItem(ref item);
                return;
            }

            // A property step moves the same way as a command.
            var prop = method as IPropertyStep;

            if (prop == null || !this.RunTimeStage.TimeSteps.Contains(prop.TimeStep)) {
                return;
            }

            int i = this.RunTimeStage.TimeSteps.IndexOf(prop.TimeStep);
            int j = this.RunTimeStage.TimeSteps[i].SymbolSteps.IndexOf(
                prop);

            if (j == this.RunTimeStage.TimeSteps[i].SymbolSteps.Count + 1) {
                return;
            }

            var propClone = this.CloneProperty(prop);
            this.RunTimeStage.TimeSteps[i].SymbolSteps.Insert(j + 2, propClone);
            prop.Remove();
            this.UpdateListView();
            this.UpdatePage();
            this.UpdateIsEnabledUpDownButtons();
            this.methodEventsListView.SelectedIndices.Clear();

            var propItem = this.FindPropertyItemInList(propClone);
            if (propItem == null) {
                return;
            }

            this.SetFocusOnListItem(ref propItem);
        }

        /// <summary>
        /// Moves the selected Run-stage step one place earlier: the clone goes in at its index
        /// minus one and the original, now one further on, is removed. For X at index 2 in A, B, X,
        /// the result is A, X', B. The first step of a time step stays put.
        /// </summary>
        private void UpButton_Click(object sender, EventArgs e) {
            if (!this.ItemIsSelected) {
                return;
            }

            var method = this.methodEventsListView.SelectedItems[0].Tag;

            if (method == null) {
                return;
            }

            var commandStep = method as ICommandStep;

            if (commandStep != null && this.RunTimeStage.TimeSteps.Contains(commandStep.TimeStep)) {
                var currenTimeStep = this.RunTimeStage.TimeSteps.IndexOf(commandStep.TimeStep);
                var currentSymbolStepIndex = this.RunTimeStage.TimeSteps[currenTimeStep].SymbolSteps.IndexOf(commandStep);

                if (currentSymbolStepIndex == 0) {
                    return;
                }

                var clone = this.CloneCommand(commandStep);
                this.RunTimeStage.TimeSteps[currenTimeStep].SymbolSteps.Insert(currentSymbolStepIndex - 1, clone);
                commandStep.Remove();
                this.UpdateListView();
                this.UpdatePage();
                this.UpdateIsEnabledUpDownButtons();
                this.methodEventsListView.SelectedIndices.Clear();

                var item = this.FindCommandItemInList(clone);
                if (item == null) {
                    return;
                }

                this.SetFocusOnListItem(ref item);
                return;
            }

            var prop = method as IPropertyStep;

            if (prop == null || !this.RunTimeStage.TimeSteps.Contains(prop.TimeStep)) {
                return;
            }

            int i = this.RunTimeStage.TimeSteps.IndexOf(prop.TimeStep);
            int j = this.RunTimeStage.TimeSteps[i].SymbolSteps.IndexOf(
                prop);

            if (j == 0) {
                return;
            }

            var propClone = this.CloneProperty(prop);
            this.RunTimeStage.TimeSteps[i].SymbolSteps.Insert(j - 1, propClone);
            prop.Remove();
            this.UpdateListView();
            this.UpdatePage();
            this.UpdateIsEnabledUpDownButtons();
            this.methodEventsListView.SelectedIndices.Clear();

            var propItem = this.FindPropertyItemInList(propClone);
            if (propItem == null) {
                return;
            }

            this.SetFocusOnListItem(ref propItem);
        }

        /// <summary>
        /// Enables the arrows by position inside the selected step's own time step, not the whole
        /// list: the first of several gets only Down, the last only Up, a lone step neither. A step
        /// outside the Run stage, or no selection, disables both.
        /// </summary>
        private void UpdateIsEnabledUpDownButtons() {
            if (this.ItemIsSelected) {
                var method = this.methodEventsListView.SelectedItems[0].Tag as ISymbolStep;
                if (method != null && this.RunTimeStage.TimeSteps.Contains(method.TimeStep)) {
                    var currenTimeStep = this.RunTimeStage.TimeSteps.IndexOf(method.TimeStep);
                    var currentSymbolStepIndex = this.RunTimeStage.TimeSteps[currenTimeStep].SymbolSteps.IndexOf(method);
                    var timeStepsCount = this.RunTimeStage.TimeSteps[currenTimeStep].SymbolSteps.Count;

                    if (currentSymbolStepIndex == 0) {
                        // first one
                        if (timeStepsCount == 1) {
                            this.upButton.Enabled = false;
                            this.downButton.Enabled = false;
                        }
                        else {
                            this.upButton.Enabled = false;
                            this.downButton.Enabled = true;
                        }

                        return;
                    }

                    if (currentSymbolStepIndex == timeStepsCount - 1) {
                        // last one
                        this.upButton.Enabled = true;
                        this.downButton.Enabled = false;
                        return;
                    }

                    // any in middle
                    this.upButton.Enabled = true;
                    this.downButton.Enabled = true;
                    return;
                }

                this.upButton.Enabled = false;
                this.downButton.Enabled = false;
                return;
            }

            this.upButton.Enabled = false;
            this.downButton.Enabled = false;
        }

        /// <summary>
        /// Validates and recolours on leaving; the message is only logged, not shown.
        /// </summary>
        private void PropertyValueTextBox_Leave(object sender, EventArgs e) {
            this.ValidateUserGivenStepValue(out string message, this.propertyValueTextBox, this.propertyValueIconErrorPresenter);
            if (!string.IsNullOrEmpty(message)) {
                Logger.LogError(DebugLevel.Normal, message);
            }
        }

        /// <summary>
        /// Also reached when SwitchTabPage changes the tab from code, keeping currentSelectedTab in
        /// step either way.
        /// </summary>
        private void TabControl_Selected(object sender, TabControlEventArgs e) {
            this.currentSelectedTab = (SelectedTab)this.tabControl.SelectedIndex;
        }

        /// <summary>
        /// Leaving runs the same validation as typing, refreshing colour and error icon.
        /// </summary>
        private void CommandTimeTextBox_Leave(object sender, EventArgs e) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            this.ValidateUserGivenStepTime(out _, this.commandTimeTextBox, this.commandTimeIconErrorPresenter);
        }

        private void PropertyTimeTextBox_Leave(object sender, EventArgs e) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            this.ValidateUserGivenStepTime(out _, this.propertyTimeTextBox, this.propertyTimeIconErrorPresenter);
        }

        /// <summary>
        /// Creates a fresh working command with default parameter values for the combo selection.
        /// When the working step already has that symbol object it is kept, so UpdatePage setting
        /// the combo to the current symbol does not discard edits.
        /// </summary>
        private void InitializeCurrentStepByComboBoxCommands() {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);

            var command = this.commandsComboBox.SelectedItem as ICommand;
            if (command == null) {
                return;
            }

            if (this.CurrentCommandStep != null &&
                ReferenceEquals(this.CurrentCommandStep.Symbol, command)) {
                return;
            }

            var step = this.CreateNewStep(command);
            this.ApplyCommandDefaultValues(step as ICommandStep);
            this.CurrentCommandStep = step as ICommandStep;
        }

        /// <summary>
        /// Same as the command version, with property defaults from
        /// ApplyDefaultValuePropertyParameter, which also fills the value control.
        /// </summary>
        private void InitializeCurrentStepByComboBoxProperties() {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);

            var prop = this.propertiesComboBox.SelectedItem as IProperty;
            if (prop == null) {
                return;
            }

            if (this.CurrentPropertyStep != null &&
                ReferenceEquals(this.CurrentPropertyStep.Symbol, prop)) {
                return;
            }

            var step = this.CreateNewStep(prop);
            this.ApplyDefaultValuePropertyParameter(step as IPropertyStep);
            this.CurrentPropertyStep = step as IPropertyStep;
        }

        /// <summary>
        /// Places the new command just before previousCommandStep in that step's time step, or
        /// first there when the step is no longer in it. With no previous step the command is
        /// appended to the last Run time step, which must exist, since Last throws on an empty
        /// sequence.
        /// </summary>
        private void Insert(ICommandStep newCommandStep, ISymbolStep previousCommandStep = null) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);

            try {
                int idx;
                if (previousCommandStep == null) {
                    idx = this.GetAppendCommandInsertIndex();
                    Logger.LogInfo(
                        DebugLevel.Normal,
                        $"User does not select pervious step, num = {idx}");
                    this.RunTimeStage.TimeSteps.Last().SymbolSteps.Add(newCommandStep);
                }
                else {
                    if (previousCommandStep.TimeStep.SymbolSteps.Contains(previousCommandStep)) {
                        idx = previousCommandStep.TimeStep.SymbolSteps.IndexOf(previousCommandStep);
                    }
                    else {
                        Logger.LogInfo(
                            DebugLevel.Normal,
                            "previousCommandStep.TimeStep.SymbolSteps does not contain previousCommandStep");
                        idx = 0;
                    }

                    previousCommandStep.TimeStep.SymbolSteps.Insert(idx, newCommandStep);
                }
            }
            catch (Exception e) {
                Logger.LogError(DebugLevel.Normal, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Same placement rules as Insert, for property steps.
        /// </summary>
        private void InsertProperty(IPropertyStep newPropertyStep, ISymbolStep previousStep = null) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);

            try {
                int idx;
                if (previousStep == null) {
                    idx = this.GetAppendCommandInsertIndex();
                    Logger.LogInfo(
                        DebugLevel.Normal,
                        $"User does not select pervious step, num = {idx}");
                    this.RunTimeStage.TimeSteps.Last().SymbolSteps.Add(newPropertyStep);
                }
                else {
                    if (previousStep.TimeStep.SymbolSteps.Contains(previousStep)) {
                        idx = previousStep.TimeStep.SymbolSteps.IndexOf(previousStep);
                    }
                    else {
                        Logger.LogInfo(
                            DebugLevel.Normal,
                            "previousCommandStep.TimeStep.SymbolSteps does not contain previousCommandStep");
                        idx = 0;
                    }

                    previousStep.TimeStep.SymbolSteps.Insert(idx, newPropertyStep);
                }
            }
            catch (Exception e) {
                Logger.LogError(DebugLevel.Normal, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Appends at the end of the given time step, since inserting at Count acts as adding. An
        /// ITimeStep argument selects this overload and an ISymbolStep argument the other one.
        /// </summary>
        private void Insert(ICommandStep newCommandStep, ITimeStep timeStep) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            try {
                int idx = timeStep.SymbolSteps.Count;
                timeStep.SymbolSteps.Insert(idx, newCommandStep);
            }
            catch (Exception e) {
                Logger.LogError(DebugLevel.Normal, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Appends the property at the end of the given time step, as the ITimeStep Insert overload
        /// does for commands.
        /// </summary>
        private void InsertProperty(IPropertyStep newPropertyStep, ITimeStep timeStep) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            try {
                int idx = timeStep.SymbolSteps.Count;
                timeStep.SymbolSteps.Insert(idx, newPropertyStep);
            }
            catch (Exception e) {
                Logger.LogError(DebugLevel.Normal, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Delete removes only command steps; with a property selected the key is still marked
        /// handled but nothing is removed.
        /// </summary>
        private void ListView_KeyDown(object sender, KeyEventArgs e) {
            if (e.KeyData == Keys.Delete) {
                Logger.LogInfo(DebugLevel.Normal, string.Empty);
                this.DeleteSelectedCommandItem();

                e.Handled = true;
            }
        }

        /// <summary>
        /// Copies the selection into the editor first, then sets the arrows for the new selection.
        /// </summary>
        private void ListView_SelectedItemChanged(object sender, EventArgs e) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            this.HandleEventChangedSelection();
            this.UpdateIsEnabledUpDownButtons();
        }

        /// <summary>
        /// A parameter edit in the grid re-evaluates which buttons are enabled.
        /// </summary>
        private void PropertyGrid_ParameterValidated(object sender, ParameterValidatedEventArgs args) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            this.UpdateButtons();
        }

        /// <summary>
        /// Removes the selected command step and keeps a nearby item selected. End and Wait cannot
        /// be deleted, and a selected property returns silently. After removal the same index is
        /// selected again, clamped to the end: deleting index 4 of 5 items selects the new last
        /// item, index 3.
        /// </summary>
        private void DeleteSelectedCommandItem() {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            try {
                if (!this.ItemIsSelected)
                {
                    this.errorMessageControl.ShowMessage(
                        Resources.Error_GlobalErrorTitle,
                        Resources.Error_DeleteItemWithoutSelection);
                    return;
                }

                var listItem = this.methodEventsListView.SelectedItems[0];
                var index = listItem.Index;
                var step = listItem.Tag as ICommandStep;

                if (step == null) {
                    return;
                }

                if (step.Symbol.Name == "End") {
                    this.errorMessageControl.ShowMessage(
                        Resources.Error_ValidationErrorTitle,
                        Resources.MethodValidationError_Cant_Delete_End_Command);

                    return;
                }

                if (step.Symbol.Path == "Wait") {
                    this.errorMessageControl.ShowMessage(
                        Resources.Error_ValidationErrorTitle,
                        Resources.MethodValidationError_Cant_Delete_Wait_Command);

                    return;
                }

                step.Remove();
                this.UpdateListView();

                if (this.methodEventsListView.Items.Count > 0) {
                    if (index >= this.methodEventsListView.Items.Count) {
                        index = this.methodEventsListView.Items.Count - 1;
                    }

                    this.methodEventsListView.Items[index].Selected = true;
                }
                else {
                    // With the list empty, the selection handler rebuilds the working command and
                    // the combo box then returns to its first command.
                    this.HandleEventChangedSelection();
                    if (this.commandsComboBox.Items.Count <= 0) {
                        return;
                    }

                    this.commandsComboBox.SelectedIndex = 0;
                    this.UpdateCommandTimeTextBoxFromListViewSelection();
                }
            }
            catch (Exception e) {
                Logger.LogError(DebugLevel.Normal, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Same flow as DeleteSelectedCommandItem for property steps, without the End and Wait
        /// protection; an empty list resets the properties combo box.
        /// </summary>
        private void DeleteSelectedPropertyItem() {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            try
            {
                if (!this.ItemIsSelected)
                {
                    this.errorMessageControl.ShowMessage(
                        Resources.Error_GlobalErrorTitle,
                        Resources.Error_DeleteItemWithoutSelection);
                    return;
                }

                var listItem = this.methodEventsListView.SelectedItems[0];
                var index = listItem.Index;
                var step = listItem.Tag as IPropertyStep;

                if (step == null) {
                    return;
                }

                step.Remove();
                this.UpdateListView();

                if (this.methodEventsListView.Items.Count > 0) {
                    if (index >= this.methodEventsListView.Items.Count) {
                        index = this.methodEventsListView.Items.Count - 1;
                    }

                    this.methodEventsListView.Items[index].Selected = true;
                }
                else {
                    this.HandleEventChangedSelection();
                    if (this.propertiesComboBox.Items.Count <= 0) {
                        return;
                    }

                    this.propertiesComboBox.SelectedIndex = 0;
                    this.UpdatePropertyTimeTextBoxFroListViewSelection();
                }
            }
            catch (Exception e) {
                Logger.LogError(DebugLevel.Normal, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Puts newStep at oldStep's index and then removes oldStep, so the new step takes its
        /// place: A, old, B becomes A, new, B. Nothing changes when oldStep is not in its time
        /// step.
        /// </summary>
        private void Replace(ICommandStep oldStep, ICommandStep newStep) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);

            try {
                if (!oldStep.TimeStep.SymbolSteps.Contains(oldStep)) {
                    return;
                }

                int insertNumber = oldStep.TimeStep.SymbolSteps.IndexOf(oldStep);

                if (insertNumber < 0) {
                    return;
                }

                oldStep.TimeStep.SymbolSteps.Insert(insertNumber, newStep);

                oldStep.Remove();
            }
            catch (Exception e) {
                Logger.LogError(DebugLevel.Normal, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Same in-place swap as Replace, for property steps.
        /// </summary>
        private void ReplaceProperty(IPropertyStep oldStep, IPropertyStep newStep) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);

            try {
                if (!oldStep.TimeStep.SymbolSteps.Contains(oldStep)) {
                    return;
                }

                int insertNumber = oldStep.TimeStep.SymbolSteps.IndexOf(oldStep);

                if (insertNumber < 0) {
                    return;
                }

                oldStep.TimeStep.SymbolSteps.Insert(insertNumber, newStep);

                oldStep.Remove();
            }
            catch (Exception e) {
                Logger.LogError(DebugLevel.Normal, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Every keystroke validates, and a trim by the validator raises TextChanged again, so
        /// validation repeats until the text matches or is empty.
        /// </summary>
        private void CommandTimeTextBox_TextChanged(object sender, EventArgs e) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            this.ValidateUserGivenStepTime(out _, this.commandTimeTextBox, this.commandTimeIconErrorPresenter);
        }

        private void PropertyTimeTextBox_TextChanged(object sender, EventArgs e) {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            this.ValidateUserGivenStepTime(out _, this.propertyTimeTextBox, this.propertyTimeIconErrorPresenter);
        }

        /// <summary>
        /// An empty command list leaves no data source; otherwise the first command is selected,
        /// which creates the working step through SelectedIndexChanged. Items are displayed by
        /// their Path.
        /// </summary>
        private void UpdateAvailableCommandsComboBox() {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);

            try {
                this.commandsComboBox.DataSource = this.commandsList.Count > 0 ? this.commandsList : null;
                this.commandsComboBox.DisplayMember = "Path";

                if (this.commandsComboBox.Items.Count <= 0) {
                    return;
                }

                this.commandsComboBox.SelectedIndex = 0;
                this.UpdateCommandTimeTextBoxFromListViewSelection();
            }
            catch (Exception e) {
                Logger.LogError(DebugLevel.Normal, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Same binding as for commands; selecting the first property creates the working property
        /// step and fills its value control.
        /// </summary>
        private void UpdateAvailablePropertiesComboBox() {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);

            try {
                this.propertiesComboBox.DataSource = this.propertiesList.Count > 0 ? this.propertiesList : null;
                this.propertiesComboBox.DisplayMember = "Path";

                if (this.propertiesComboBox.Items.Count <= 0) {
                    return;
                }

                this.propertiesComboBox.SelectedIndex = 0;
                this.UpdatePropertyTimeTextBoxFroListViewSelection();
            }
            catch (Exception e) {
                Logger.LogError(DebugLevel.Normal, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Insert needs a working step with valid values; Change also needs a selected list step of
        /// the same kind; Remove needs only that selection. The property value check also validates
        /// and recolours both property boxes.
        /// </summary>
        private void UpdateButtons() {
            var currentStep = this.CurrentCommandStep != null;
            var currentProperty = this.CurrentPropertyStep != null;
            var paramsValid = this.commandParametersGrid.IsValid();
            var propertyValueValid = this.IsValidPropertyValue();
            var itemSel = this.ItemIsSelected && this.methodEventsListView.SelectedItems.Count != 0 &&
                this.methodEventsListView.SelectedItems[0].Tag is ICommandStep;
            var itemPropSel = this.ItemIsSelected && this.methodEventsListView.SelectedItems.Count != 0 &&
                this.methodEventsListView.SelectedItems[0].Tag is IPropertyStep;
            this.changeCommandButton.Enabled = currentStep & itemSel & paramsValid;
            this.insertCommandButton.Enabled = currentStep & paramsValid;
            this.removeCommandButton.Enabled = itemSel;

            this.changePropertyButton.Enabled = currentProperty & itemPropSel & propertyValueValid;
            this.insertPropertyButton.Enabled = currentProperty & propertyValueValid;
            this.removePropertyButton.Enabled = itemPropSel;
        }

        /// <summary>
        /// Rebuilds the list from the method in stage order InjectPreparation, Run, StopRun, and
        /// within each stage by time step and then step order. Only steps whose symbol is in
        /// commandsList or propertiesList appear. Times show three decimals, so 1.5 minutes reads
        /// 1.500.
        /// </summary>
        private void UpdateListView() {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);
            this.methodEventsListView.Items.Clear();

            Logger.LogInfo(
                DebugLevel.Normal, "Inject Preperation time steps count: " +
                this.InjectPreparationTimeStage.TimeSteps.Count);
            foreach (ITimeStep timeStep in this.InjectPreparationTimeStage.TimeSteps) {
                foreach (ISymbolStep symbolStep in timeStep.SymbolSteps) {
                    var commandStep = symbolStep as ICommandStep;
                    if (commandStep != null &&
                        this.commandsList.Contains(commandStep.Symbol)) {
                        var item = new ListViewItem(
                            timeStep.Time.Minutes.ToString(TimeFormat, CultureInfo.CurrentCulture))
                        { Tag = commandStep };
                        item.SubItems.Add(commandStep.Symbol.Name);
                        item.SubItems.Add(
                            commandStep.ParameterListExpression.Format(
                                true));

                        this.methodEventsListView.Items.Add(item);
                    }
                    else {
                        var propertyStep = symbolStep as IPropertyStep;
                        if (propertyStep != null && this.propertiesList.Contains(propertyStep.Symbol)) {
                            var item = new ListViewItem(
                                timeStep.Time.Minutes.ToString(TimeFormat, CultureInfo.CurrentCulture))
                            { Tag = propertyStep };
                            item.SubItems.Add(this.GetPropertyName(propertyStep));
                            item.SubItems.Add(this.GetPropertyParameters(propertyStep));
                            this.methodEventsListView.Items.Add(item);
                        }
                    }
                }
            }

            Logger.LogInfo(
                DebugLevel.Normal,
                "Run time steps count: " + this.RunTimeStage.TimeSteps.Count);
            // Run steps follow, so a Run step at 0.000 is listed after every InjectPreparation
            // step at the same time.
            foreach (ITimeStep timeStep in this.RunTimeStage.TimeSteps) {
                foreach (ISymbolStep symbolStep in timeStep.SymbolSteps) {
                    var commandStep = symbolStep as ICommandStep;
                    if (commandStep != null &&
                        this.commandsList.Contains(commandStep.Symbol)) {
                        var item = new ListViewItem(
                            timeStep.Time.Minutes.ToString(TimeFormat, CultureInfo.CurrentCulture))
                        { Tag = commandStep };
                        item.SubItems.Add(commandStep.Symbol.Name);
                        item.SubItems.Add(
                            commandStep.ParameterListExpression.Format(
                                true));

                        this.methodEventsListView.Items.Add(item);
                    }
                    else {
                        var propertyStep = symbolStep as IPropertyStep;
                        if (propertyStep != null && this.propertiesList.Contains(propertyStep.Symbol)) {
                            var item = new ListViewItem(
                                timeStep.Time.Minutes.ToString(TimeFormat, CultureInfo.CurrentCulture))
                            { Tag = propertyStep };
                            item.SubItems.Add(this.GetPropertyName(propertyStep));
                            item.SubItems.Add(this.GetPropertyParameters(propertyStep));
                            this.methodEventsListView.Items.Add(item);
                        }
                    }
                }
            }

            Logger.LogInfo(
                DebugLevel.Normal, "StopRun time steps count: " + this.StopRunTimeStage.TimeSteps.Count);
            // StopRun comes last, which is where the End step sits.
            foreach (ITimeStep timeStep in this.StopRunTimeStage.TimeSteps) {
                foreach (ISymbolStep symbolStep in timeStep.SymbolSteps) {
                    var commandStep = symbolStep as ICommandStep;
                    if (commandStep != null &&
                        this.commandsList.Contains(commandStep.Symbol)) {
                        var item = new ListViewItem(
                            timeStep.Time.Minutes.ToString(TimeFormat, CultureInfo.CurrentCulture))
                        { Tag = commandStep };
                        item.SubItems.Add(commandStep.Symbol.Name);
                        item.SubItems.Add(
                            commandStep.ParameterListExpression.Format(
                                true));

                        this.methodEventsListView.Items.Add(item);
                    }
                    else {
                        var propertyStep = symbolStep as IPropertyStep;
                        if (propertyStep != null && this.propertiesList.Contains(propertyStep.Symbol)) {
                            var item = new ListViewItem(
                                timeStep.Time.Minutes.ToString(TimeFormat, CultureInfo.CurrentCulture))
                            { Tag = propertyStep };
                            item.SubItems.Add(this.GetPropertyName(propertyStep));
                            item.SubItems.Add(this.GetPropertyParameters(propertyStep));
                            this.methodEventsListView.Items.Add(item);
                        }
                    }
                }
            }

            // Items.Clear above drops the selection, so the first item becomes selected whenever
            // the list has any; callers that want another item select it afterwards.
            if (this.methodEventsListView.Items.Count > 0 &&
                this.methodEventsListView.SelectedIndices.Count == 0) {
                Logger.LogInfo(DebugLevel.Normal, "commandsListView select first item");
                var item = this.methodEventsListView.Items[0];
                this.SetFocusOnListItem(ref item);
            }

            // Column widths and range labels are refreshed on each rebuild.
            this.FixColumnsWidth();
            this.UpdateTimeRangeLabels();
        }

        /// <summary>
        /// For Nominal, Wavelength and Bandwidth the name shown is the parent's name with the
        /// instrument prefix and any Nominal text removed, so Inst.Heater gives Heater. Other
        /// properties show their own name.
        /// </summary>
        private string GetPropertyName(IPropertyStep propertyStep) {
            var sb = new StringBuilder();
            string nestName = propertyStep.Symbol.Parent.Name
                .Replace(this.InstrumentName + ".", "")
                .Replace("Nominal", "");
            sb.Append(
                propertyStep.Symbol.Name != "Nominal" & propertyStep.Symbol.Name != "Wavelength" & propertyStep.Symbol.Name != "Bandwidth"
                    ? propertyStep.Symbol.Name
                    : nestName);
            return sb.ToString();
        }

        /// <summary>
        /// Formats a property's value for the Parameters column. Relay and laser values index the
        /// choice list, so 1 with choices X, Y shows Y and an index past the end shows nothing.
        /// Nominal shows one decimal, 25 as 25.0; Wavelength and Bandwidth show name=value, such as
        /// Wavelength=254. Other names and missing values give an empty string.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1303:Do not pass literals as localized parameters",
            MessageId = "System.Windows.Forms.Control.set_Text(System.String)")]
        private string GetPropertyParameters(IPropertyStep prop) {
            var sb = new StringBuilder();

            switch (prop.Symbol.Name) {
                case "Relay_1":
                case "Relay_2":
                case "Set_Laser":
                    if (prop.SymbolValue is INumericSymbolValue symbolValue && symbolValue.Value.HasValue) {
                        var index = (int)symbolValue.Value.Value;
                        if (prop.SymbolValue.Choices.ToArray().Length > index) {
                            sb.Append(prop.SymbolValue.Choices.ToArray()[index]);
                        }
                    }

                    break;
                case "Nominal":
                    if (prop.SymbolValue is INumericSymbolValue value && value.Value.HasValue) {
                        sb.Append(value.Value.Value.ToString(FloatOneDigitFormat, CultureInfo.CurrentCulture));
                    }

                    break;
                case "Wavelength":
                case "Bandwidth":
                    if (prop.SymbolValue is INumericSymbolValue s && s.Value.HasValue) {
                        sb.Append(prop.Symbol.Name);
                        sb.Append("=");
                        sb.Append(s.Value.Value.ToString(CultureInfo.CurrentCulture));
                    }

                    break;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads the runtime from the editor's runtime extension and, when it differs, stores it,
        /// which rebuilds MethodRange, and refreshes the labels. A method without the extension
        /// leaves the stored runtime unchanged.
        /// </summary>
        private void UpdateMethodRuntime() {
            var temp = this.editMethod as IEditMethodExtensions;

            if (temp == null) {
                return;
            }

            var currentTime = temp.RuntimeEditor.CurrentRunTime;

            if (currentTime == this.MethodRunTime) {
                return;
            }

            Logger.LogInfo(
                DebugLevel.Normal, $"Method Runtime changed from ({this.MethodRunTime}) min to ({currentTime}) min");

            this.MethodRunTime = currentTime;
            this.UpdateTimeRangeLabels();
        }

        /// <summary>
        /// Refreshes the tab named by currentSelectedTab from the working steps, and only when both
        /// working steps exist; otherwise the grid and both combo selections are cleared. Commands
        /// loads the grid and syncs combo, time box, buttons and runtime. Properties picks the
        /// value control by property name, rebuilds its error presenter and sets the range label.
        /// </summary>
        private void UpdatePage() {
            Logger.LogInfo(DebugLevel.Normal, string.Empty);

            if (this.CurrentCommandStep != null & this.CurrentPropertyStep != null) {
                if (this.currentSelectedTab == SelectedTab.Commands) {
                    this.commandParametersGrid.Parameters = this.CurrentCommandStep.Parameters;

                    // The method-level Wait, with name and path both Wait, gets a two-row grid.
                    if (this.currentCommandStep.Symbol.Name == "Wait" && this.currentCommandStep.Symbol.Path == "Wait") {
                        this.commandParametersGrid.UpdateRowCount(2);
                    }

                    // Setting the combo raises SelectedIndexChanged;
                    // InitializeCurrentStepByComboBoxCommands then keeps the working step as long
                    // as its symbol is the same object.
                    this.commandsComboBox.SelectedItem = this.CurrentCommandStep.Symbol;
                    this.UpdateCommandTimeTextBoxFromListViewSelection();
                    this.UpdateButtons();
                    // The runtime is refreshed only on the Commands branch.
                    this.UpdateMethodRuntime();
                }
                else if (this.currentSelectedTab == SelectedTab.Properties) {
                    this.propertiesComboBox.SelectedItem = this.CurrentPropertyStep.Symbol;
                    this.UpdatePropertyTimeTextBoxFroListViewSelection();

                    switch (this.CurrentPropertyStep.Symbol.Name) {
                        case "Relay_1":
                        case "Relay_2":
                        case "Set_Laser":
                            this.propertyValueComboBox.Visible = true;
                            this.propertyValueTextBox.Visible = false;

                            this.propertyValueComboBox.Items.Clear();
                            List<string> choices = this.CurrentPropertyStep.SymbolValue.Choices.ToList();
                            this.propertyValueComboBox.Items.AddRange(
                                choices.Where(val => !string.IsNullOrEmpty(val)).ToArray());
                            // IndexOf gives -1 for a binding value not among the choices, which
                            // leaves the combo box without a selection.
                            if (!string.IsNullOrWhiteSpace(this.CurrentPropertyStep.SymbolValue.BindingValue)) {
                                this.propertyValueComboBox.SelectedIndex =
                                    choices.IndexOf(this.CurrentPropertyStep.SymbolValue.BindingValue);
                            }

                            // The old presenter is disposed before a new one is tied to the
                            // visible control.
                            this.propertyValueIconErrorPresenter?.Dispose();
                            this.propertyValueIconErrorPresenter = new PA800IconErrorPresenter(
                                this.propertyValueComboBox,
                                this.CurrentPropertyStep.Symbol.HelpText);

                            this.propertyValueRangeLabel.Visible = false;

                            break;
                        case "Nominal":
                            this.propertyValueComboBox.Visible = false;
                            this.propertyValueTextBox.Visible = true;
                            if (this.CurrentPropertyStep.SymbolValue is INumericSymbolValue value && value.Value != null) {
                                this.propertyValueTextBox.Text = value.Value.Value.ToString(
                                    FloatOneDigitFormat,
                                    CultureInfo.CurrentCulture);

                                string helpText = !string.IsNullOrEmpty(this.CurrentPropertyStep.Symbol.HelpText)
                                    ? this.CurrentPropertyStep.Symbol.HelpText
                                    : this.CurrentPropertyStep.Symbol.Parent.HelpText;

                                this.propertyValueIconErrorPresenter?.Dispose();
                                this.propertyValueIconErrorPresenter = new PA800IconErrorPresenter(
                                    this.propertyValueTextBox,
                                    helpText);

                                string rangeString = this.FormatRangeString(
                                    this.CurrentPropertyStep);

                                this.propertyValueIconErrorPresenter.Range = rangeString;

                                this.propertyValueRangeLabel.Visible = true;
                                this.propertyValueRangeLabel.Text = rangeString;
                            }

                            break;
                        case "Wavelength":
                            // UV wavelengths choose from the discrete list without a range label;
                            // other detectors edit the number in the text box with its range.
                            if (this.DetectorType == DetectorType.UV) {
                                this.propertyValueComboBox.Visible = true;
                                this.propertyValueTextBox.Visible = false;

                                this.propertyValueComboBox.Items.Clear();
                                foreach (string a in this.uvWavelengthValues) {
                                    this.propertyValueComboBox.Items.Add(a);
                                }

                                if (!string.IsNullOrWhiteSpace(this.CurrentPropertyStep.SymbolValue.BindingValue)) {
                                    this.propertyValueComboBox.SelectedIndex =
                                        this.uvWavelengthValues.IndexOf(this.CurrentPropertyStep.SymbolValue.BindingValue);
                                }

                                this.propertyValueIconErrorPresenter?.Dispose();
                                this.propertyValueIconErrorPresenter = new PA800IconErrorPresenter(
                                    this.propertyValueComboBox,
                                    this.CurrentPropertyStep.Symbol.HelpText);

                                this.propertyValueRangeLabel.Visible = false;
                            }
                            else {
                                this.propertyValueComboBox.Visible = false;
                                this.propertyValueTextBox.Visible = true;
                                if (this.CurrentPropertyStep.SymbolValue is INumericSymbolValue symbolValue2 && symbolValue2.Value != null) {
                                    this.propertyValueTextBox.Text = symbolValue2.Value.Value.ToString(
                                        CultureInfo.CurrentCulture);

                                    string helpText = !string.IsNullOrEmpty(this.CurrentPropertyStep.Symbol.HelpText)
                                        ? this.CurrentPropertyStep.Symbol.HelpText
                                        : this.CurrentPropertyStep.Symbol.Parent.HelpText;

                                    this.propertyValueIconErrorPresenter?.Dispose();
                                    this.propertyValueIconErrorPresenter = new PA800IconErrorPresenter(
                                        this.propertyValueTextBox,
                                        helpText);

                                    string rangeString = this.FormatRangeString(
                                        this.CurrentPropertyStep);

                                    this.propertyValueIconErrorPresenter.Range = rangeString;

                                    this.propertyValueRangeLabel.Visible = true;
                                    this.propertyValueRangeLabel.Text = rangeString;
                                }
                            }

                            break;
                        case "Bandwidth":
                            this.propertyValueComboBox.Visible = false;
                            this.propertyValueTextBox.Visible = true;
                            if (this.CurrentPropertyStep.SymbolValue is INumericSymbolValue symbolValue1 && symbolValue1.Value != null) {
                                this.propertyValueTextBox.Text = symbolValue1.Value.Value.ToString(
                                    CultureInfo.CurrentCulture);

                                string helpText = !string.IsNullOrEmpty(this.CurrentPropertyStep.Symbol.HelpText)
                                    ? this.CurrentPropertyStep.Symbol.HelpText
                                    : this.CurrentPropertyStep.Symbol.Parent.HelpText;

                                this.propertyValueIconErrorPresenter?.Dispose();
                                this.propertyValueIconErrorPresenter = new PA800IconErrorPresenter(
                                    this.propertyValueTextBox,
                                    helpText);

                                string rangeString = this.FormatRangeString(
                                    this.CurrentPropertyStep);

                                this.propertyValueIconErrorPresenter.Range = rangeString;

                                this.propertyValueRangeLabel.Visible = true;
                                this.propertyValueRangeLabel.Text = rangeString;
                            }

                            break;
                    }

                    this.UpdateButtons();
                }
            }
            else {
                this.commandParametersGrid.Parameters = null;
                this.commandsComboBox.SelectedItem = null;
                this.propertiesComboBox.SelectedItem = null;
            }
        }

        /// <summary>
        /// Fills the command time box from the selected list step, but the working step decides the
        /// text: End shows the method runtime, Wait 0.000, anything else the selected step's time,
        /// so 2.25 minutes shows 2.250. The box is disabled for End and Wait. With no command
        /// selected it shows 0.000 and keeps its enabled state.
        /// </summary>
        private void UpdateCommandTimeTextBoxFromListViewSelection() {
            ICommandStep cmdStep;

            if (this.methodEventsListView.SelectedItems.Count == 1) {
                cmdStep = this.methodEventsListView.SelectedItems[0].Tag as ICommandStep;

                if (cmdStep != null && cmdStep.TimeStep != null) {
                    // CurrentCommandStep must be non-null here, since its symbol is read before
                    // any null test.
                    if (this.CurrentCommandStep.Symbol.Name == "End") {
                        this.commandTimeTextBox.Text = this.MethodRunTime.Minutes.ToString(TimeFormat, CultureInfo.CurrentCulture);
                    }
                    else if (this.CurrentCommandStep.Symbol.Path == "Wait") {
                        this.commandTimeTextBox.Text = 0d.ToString(TimeFormat, CultureInfo.CurrentCulture);
                    } else {
                        this.commandTimeTextBox.Text = cmdStep.TimeStep.Time.Minutes.ToString(TimeFormat, CultureInfo.CurrentCulture);
                    }

                    this.commandTimeTextBox.Enabled = this.CurrentCommandStep == null ||
                        (this.CurrentCommandStep.Symbol.Name != "End" & this.CurrentCommandStep.Symbol.Path != "Wait");
                    return;
                }
            }

            this.commandTimeTextBox.Text = 0.ToString(TimeFormat, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Builds the range text [min...max unit] for a numeric property, with the type's
        /// DefaultUnit. UV Wavelength and Bandwidth show plain bounds such as [190...600 unit];
        /// every other case uses one decimal, such as [5.0...30.0 unit]. A non-numeric type or one
        /// without a range gives an empty string.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1305:Specify IFormatProvider",
            MessageId =
                "System.Double.ToString(System.String,System.IFormatProvider)")]
        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1303:Do not pass literals as localized parameters",
            MessageId =
                "System.Windows.Forms.TextBox.set_Text(System.String)")]
        private string FormatRangeString(IPropertyStep step) {
            string rangeStr = string.Empty;
            if (step.Symbol is INumericProperty property && property.ValueType is ITypeNumeric type && type.Range != null) {
                if (this.DetectorType == DetectorType.UV && (property.Name == "Wavelength" || property.Name == "Bandwidth")) {
                    rangeStr = "[" + type.Range.Minimum.ToString(CultureInfo.CurrentCulture) + "..." +
                        type.Range.Maximum.ToString(CultureInfo.CurrentCulture) + " " + type.DefaultUnit + "]";
                } else {
                    rangeStr = "[" + type.Range.Minimum.ToString(FloatOneDigitFormat, CultureInfo.CurrentCulture) + "..." +
                        type.Range.Maximum.ToString(FloatOneDigitFormat, CultureInfo.CurrentCulture) + " " + type.DefaultUnit + "]";

                }
            }

            return rangeStr;
        }

        /// <summary>
        /// Same as the command version, for property steps and without End or Wait cases. A
        /// selected property step also enables the box and gets a new time presenter carrying
        /// MethodRange.
        /// </summary>
        private void UpdatePropertyTimeTextBoxFroListViewSelection() {
            IPropertyStep propStep;

            if (this.methodEventsListView.SelectedItems.Count == 1) {
                propStep = this.methodEventsListView.SelectedItems[0].Tag as IPropertyStep;

                if (propStep != null && propStep.TimeStep != null) {
                    this.propertyTimeTextBox.Text = propStep.TimeStep.Time.Minutes.ToString(
                        TimeFormat,
                        CultureInfo.CurrentCulture);


                    this.propertyTimeTextBox.Enabled = true;
                    this.propertyTimeIconErrorPresenter = new PA800IconErrorPresenter(this.propertyTimeTextBox, null) { Range = this.MethodRange };

                    return;
                }
            }

            this.propertyTimeTextBox.Text = 0.ToString(TimeFormat, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Checks a time box and shows the result as an error icon and background colour. Empty
        /// text fails. Text must be digits, one optional decimal separator of the current culture,
        /// then digits: with a point the pattern is ^[0-9]+\.?[0-9]*$, so 12, 12. and 12.5 pass
        /// while .5, -1 and 1e3 do not. A parsed time must not exceed MethodRunTime: 31 against a
        /// 30-minute runtime fails.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1303:Do not pass literals as localized parameters",
            MessageId =
                    "System.Windows.Forms.TextBox.set_Text(System.String)")]
        private bool ValidateUserGivenStepTime(
            out string validationErrorMessage,
            TextBox timeTextBox,
            PA800IconErrorPresenter timeTextBoxErrorErrorPresenter) {
            bool result = true;
            validationErrorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(timeTextBox.Text) || string.IsNullOrEmpty(timeTextBox.Text)) {
                validationErrorMessage = Resources.Error_TimeStepIsEmpty;
                result = false;
            }
            else {
                // The separator is escaped with a backslash so that a point matches literally
                // rather than any character.
                string separator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                if (!Regex.IsMatch(timeTextBox.Text, "^[0-9]+\\" + separator + "?[0-9]*$")) {
                    // A non-matching text loses its last character, undoing one bad keystroke.
                    // Assigning Text raises TextChanged for the two time boxes, so validation runs
                    // again on the shorter text; this call itself keeps a true result.
                    timeTextBox.Text = timeTextBox.Text.Remove(timeTextBox.Text.Length - 1);
                }
                else {
                    if (
                        !double.TryParse(
                            timeTextBox.Text, NumberStyles.AllowDecimalPoint,
                            Thread.CurrentThread.CurrentCulture, out double d)) {
                        timeTextBox.Text = timeTextBox.Text.Remove(timeTextBox.Text.Length - 1);
                    }
                    else {
                        var cur = MethodTime.FromMinutes(
                            double.Parse(timeTextBox.Text, Thread.CurrentThread.CurrentCulture));

                        // A time equal to the runtime passes; while the runtime is still zero,
                        // anything above 0 fails.
                        if (cur > this.MethodRunTime) {
                            // The resource message's $ placeholder is replaced by the runtime
                            // range text.
                            validationErrorMessage = Resources.Error_TimeStepIsExceededMethodRunTime.Replace(
                                "$",
                                this.MethodRange);

                            result = false;
                        }
                    }
                }
            }

            timeTextBoxErrorErrorPresenter?.ControlErrorMessage(result);

            timeTextBox.BackColor = result ? SystemColors.Window : Color.LightPink;
            return result;
        }

        /// <summary>
        /// True when the property time is valid and, if the text box is visible, its value is in
        /// range. &amp; runs both checks, so both boxes are recoloured. A combo box value is not
        /// checked.
        /// </summary>
        private bool IsValidPropertyValue() {
            bool timeValid = this.ValidateUserGivenStepTime(out string _, this.propertyTimeTextBox, this.propertyTimeIconErrorPresenter);
            bool result = (!this.propertyValueTextBox.Visible ||
                this.ValidateUserGivenStepValue(out _, this.propertyValueTextBox, this.propertyValueIconErrorPresenter)) &
                timeValid;
            return result;
        }

        /// <summary>
        /// Same text rules and trimming as the time check, applied to a property value. A parsed
        /// value must lie within the working property's numeric range, ends included: for 5 to 30,
        /// 4.9 fails and 30 passes. CurrentPropertyStep must be set. The value box has no
        /// TextChanged handler, so a trim does not re-run validation.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1303:Do not pass literals as localized parameters",
            MessageId =
                "System.Windows.Forms.TextBox.set_Text(System.String)")]
        private bool ValidateUserGivenStepValue(
            out string validationErrorMessage,
            TextBox valueTextBox,
            PA800IconErrorPresenter valueTextBoxErrorErrorPresenter) {
            bool result = true;
            validationErrorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(valueTextBox.Text) || string.IsNullOrEmpty(valueTextBox.Text)) {
                validationErrorMessage = Resources.Error_TimeStepIsEmpty;
                result = false;
            }
            else {
                string separator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                if (!Regex.IsMatch(valueTextBox.Text, "^[0-9]+\\" + separator + "?[0-9]*$")) {
                    valueTextBox.Text = valueTextBox.Text.Remove(valueTextBox.Text.Length - 1);
                }
                else {
                    if (
                        !double.TryParse(
                            valueTextBox.Text, NumberStyles.AllowDecimalPoint,
                            Thread.CurrentThread.CurrentCulture, out double d)) {
                        valueTextBox.Text = valueTextBox.Text.Remove(valueTextBox.Text.Length - 1);
                    }
                    else {
                        if (this.CurrentPropertyStep.Symbol is INumericProperty property) {
                            if (property.ValueType is ITypeNumeric type && type.Range != null) {
                                if ((d > type.Range.Maximum) || (d < type.Range.Minimum)) {
                                    validationErrorMessage = Resources.
                                        Error_PropertyStepValueIsOutOfRange.
                                        Replace(
                                            "$",
                                            this.FormatRangeString(
                                                this.CurrentPropertyStep));

                                    result = false;
                                }
                            }
                        }
                    }
                }
            }

            valueTextBoxErrorErrorPresenter?.ControlErrorMessage(result);

            valueTextBox.BackColor = result ? SystemColors.Window : Color.LightPink;
            return result;
        }

        /// <summary>
        /// Looks for End only in the first StopRun time step whose time is at or after the method
        /// runtime. With runtime 30 and time steps at 20, 30 and 35, only the one at 30 is
        /// searched; an End at 20 or 35 does not count.
        /// </summary>
        public bool ValidMethodEndCommandExists() {
            bool found = false;
            foreach (ITimeStep step in this.StopRunTimeStage.TimeSteps) {
                if (step.Time >= this.MethodRunTime) {
                    foreach (ISymbolStep symbolStep in step.SymbolSteps) {
                        if (symbolStep.Symbol.Name == "End") {
                            found = true;
                        }
                    }

                    break;
                }
            }

            return found;
        }

        /// <summary>
        /// Looks for a step named Wait only in the first InjectPreparation time step; an empty
        /// stage gives false.
        /// </summary>
        public bool ValidMethodWaitCommandExists() {
            bool found = false;
            foreach (ITimeStep step in this.InjectPreparationTimeStage.TimeSteps)
            {
                foreach (ISymbolStep symbolStep in step.SymbolSteps) {
                    if (symbolStep.Symbol.Name == "Wait") {
                        found = true;
                    }
                }

                break;
            }

            return found;
        }

        /// <summary>
        /// Setting SelectedTab raises the tab control's Selected event when the tab changes, which
        /// updates currentSelectedTab. Any other value leaves the tab as it is.
        /// </summary>
        private void SwitchTabPage(SelectedTab tab) {
            switch (tab) {
                case SelectedTab.Commands:
                    this.tabControl.SelectedTab = this.commandsTabPage;
                    break;
                case SelectedTab.Properties:
                    this.tabControl.SelectedTab = this.propertiesTabPage;
                    break;
            }
        }

        /// <summary>
        /// Disposes the components container when it exists, then the base control, which disposes
        /// the child controls it holds.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Usage",
            "CA2213:DisposableFieldsShouldBeDisposed",
            MessageId = "memberVariable",
            Justification = "Handled and tested...")]
        protected override void Dispose(bool disposing) {
            if (disposing && (this.components != null)) {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
