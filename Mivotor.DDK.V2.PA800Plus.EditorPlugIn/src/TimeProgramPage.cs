/*
 * Hosts a command list control for editing an instrument's time program, and validates the edited
 * method whenever the method raises its validation event. The constructor reads the detector type,
 * pressure unit and signal channel names from the configuration parser. Initialize must follow: it
 * hands those values to the embedded control and subscribes to the method's validation event. The
 * handler walks every stage, time step and command step once, adds error or warning messages to
 * the event arguments, then checks the Wait, End and acquisition timing rules over what that walk
 * collected.
 */
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor;
using Mivotor.Chromeleon.DDK.V2.Symbols;
using Mivotor.Chromeleon.DDK.V2.Symbols.Client;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using TORSANO.PA800PlusResources.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Mivotor.DDK.V2.PA800Plus.EditorPlugIn
{
    internal class TimeProgramPage : UserControl, IInitPage
    {
        /// <summary>
        /// Set once in the constructor and passed to the embedded control when Initialize runs.
        /// </summary>
        private readonly DetectorType m_detectorType;
        /// <summary>
        /// Used by the pressure checks in the validation handler.
        /// </summary>
        private readonly PressureUnit m_pressureUnit;
        /// <summary>
        /// Its Symbol's Name identifies which command steps belong to this instrument, and its
        /// child properties supply the tray configuration read during validation.
        /// </summary>
        private readonly IEditorPlugIn m_editorPlugIn;
        /// <summary>
        /// Set in Initialize; the validation handler reads the method from the event sender rather
        /// than from this field.
        /// </summary>
        private IEditMethod m_currentMethod;
        private IContainer components;
        private PA800CommandListControl pA800TimeProgramControl;
        /// <summary>
        /// Filled once by Initialize2DChannels during construction; this same list instance is
        /// assigned to the control's DetectorChannels.
        /// </summary>
        private readonly List<string> m_detectorChannelList = new List<string>();
        /// <summary>
        /// Evaluates Constants.ItemDefinitions() on every access; the validation handler uses it to
        /// look up item names by numeric ID and compares them with parameter symbol names.
        /// </summary>
        private static ItemCollection ItemCollection
        {
            get
            {
                return Constants.ItemDefinitions().ItemCollection;
            }
        }
        /// <summary>
        /// InitializeComponent runs first so that the embedded control exists before anything else
        /// uses it. Any exception is logged and rethrown, so a failed construction never yields a
        /// partly configured page.
        /// </summary>
        public TimeProgramPage(ConfigurationParser configurationParser, IEditorPlugIn plugIn)
        {
            Logger.LogInfo(DebugLevel.Debug_Lvl1, string.Empty);
            try
            {
                InitializeComponent();
                m_editorPlugIn = plugIn;

                m_detectorType = configurationParser.GetDetectorType();

                m_pressureUnit = configurationParser.GetPressureUnit();

                // The channel list has to be complete here, because CommandListControlInitialize
                // hands it to the control later.
                Initialize2DChannels(configurationParser);
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug_Lvl1, $"{ex}");

                throw;
            }
        }

        /// <summary>
        /// A null editMethod leaves the control unconfigured and adds no validation subscription.
        /// Exceptions are logged and rethrown.
        /// </summary>
        [Localizable(false)]
        public void Initialize(IPage page, IEditMethod editMethod)
        {
            Logger.Log(DebugLevel.Debug_Lvl1, $"editMethod == null?{editMethod == null}");
            try
            {
                // The control is configured before the method is stored or the handler is
                // attached.
                CommandListControlInitialize(page, editMethod);

                m_currentMethod = editMethod;
                if (m_currentMethod != null)
                {
                    m_currentMethod.MethodValidationEvent += CurrentMethod_MethodValidationEvent;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug_Lvl1, $"{ex}");

                throw;
            }
        }

        /// <summary>
        /// Returns early for a null method. Otherwise it copies the instrument name, detector type
        /// and channel list onto the control, so they are already set when the control's own
        /// Initialize runs with the page and method.
        /// </summary>
        private void CommandListControlInitialize(IPage page, IEditMethod editMethod)
        {

            if (editMethod == null)
            {
                return;
            }

            Logger.LogInfo(DebugLevel.Debug_Lvl1, "editorPlugIn.Symbol.Name : " + m_editorPlugIn.Symbol.Name);

            pA800TimeProgramControl.InstrumentName = m_editorPlugIn.Symbol.Name;
            pA800TimeProgramControl.DetectorType = m_detectorType;

            pA800TimeProgramControl.DetectorChannels = m_detectorChannelList;
            pA800TimeProgramControl.Initialize(page, editMethod);
        }


        /// <summary>
        /// Start time in minutes and the duration read from one parameter of a timed command after
        /// the first Separate. The overlap check adds Duration directly to Time, so both are
        /// treated as the same unit.
        /// </summary>
        private class TimeProgramStep
        {
            public double Time { get; set; }
            public double Duration { get; set; }

        }

        /// <summary>
        /// Runs one pass over the method. Messages accumulate in e, and a message never stops the
        /// pass. Only an exception ends it early; that exception is logged and rethrown.
        /// </summary>
        private void CurrentMethod_MethodValidationEvent(object sender, MethodValidationArgs e)
        {
            List<TimeProgramStep> acquisitionCommands = new List<TimeProgramStep>();
            Logger.LogInfo(DebugLevel.Debug_Lvl1, $"sender_type={sender.GetType()}");
            // Set before any check, so the editor does not allow a method that has errors to be
            // saved.
            e.AllowSavingMethodWithErrors = false;

            try
            {
                // The names found by ID are compared with parameter symbol names inside the loops
                // below.
                string NumberofVialsInlet = Util.ChromeleonizedString(ItemCollection.Find(it => it.ID == 10000).Name);
                string NumberofVialsOutlet = Util.ChromeleonizedString(ItemCollection.Find(it => it.ID == 10001).Name);

                string Inlet_Config_Type_Name = Util.ChromeleonizedString(ItemCollection.Find(it => it.ID == 156).Name);
                // The current online values of the four tray configuration properties on the
                // instrument symbol, cast to TrayType; they are later passed to
                // ConvertToNumericTrayAndVial to turn position strings into vial numbers.
                TrayType PN112935InletConfig = (TrayType)Convert.ToInt32(((INumericProperty)m_editorPlugIn.Symbol.Child(Inlet_Config_Type_Name)).OnlineValue);

                string Inlet_Controlled_Vials_Tray_Name = Util.ChromeleonizedString(ItemCollection.Find(it => it.ID == 155).Name);
                TrayType PN112935InletConfigControlledVialsTray = (TrayType)Convert.ToInt32(((INumericProperty)m_editorPlugIn.Symbol.Child(Inlet_Controlled_Vials_Tray_Name)).OnlineValue);

                string Outlet_Config_Type_Name = Util.ChromeleonizedString(ItemCollection.Find(it => it.ID == 158).Name);
                TrayType PN112935OutletConfig = (TrayType)Convert.ToInt32(((INumericProperty)m_editorPlugIn.Symbol.Child(Outlet_Config_Type_Name)).OnlineValue);

                string Outlet_Controlled_Vials_Tray_Name = Util.ChromeleonizedString(ItemCollection.Find(it => it.ID == 157).Name);
                TrayType PN112935OutletConfigControlledVialsTray = (TrayType)Convert.ToInt32(((INumericProperty)m_editorPlugIn.Symbol.Child(Outlet_Controlled_Vials_Tray_Name)).OnlineValue);



                string PressurePlaceholder = Util.ChromeleonizedString(ItemCollection.Find(it => it.ID == 33).Name);
                string DurationPlaceholder = Util.ChromeleonizedString(ItemCollection.Find(it => it.ID == 21).Name);
                string VacuumStringName = Util.ChromeleonizedString(ItemCollection.Find(it => it.ID == 223).Name);
                string WaitOn = Util.ChromeleonizedString(ItemCollection.Find(it => it.ID == 12).Name);

                // Counts Inject commands seen so far. Each Inject's combined pressure/duration
                // check receives the count including itself, so the first Inject is checked with
                // 1.
                int injectCount = 0;


                IEditMethod commMethod = sender as IEditMethod;
                if (commMethod != null)
                {
                    // isValidWait is set only by a suitable Wait step. isValidAcq is set by any
                    // AcqOn. foundFirstSeparate is set by the first Separate. lastStep holds the
                    // time of the most recent End, or 0 if no End is seen.
                    bool isValidWait = false;
                    bool isValidAcq = false;
                    bool foundFirstSeparate = false;
                    double lastStep = 0;
                    foreach (IStage st in commMethod.Stages)
                    {
                        Logger.LogInfo(DebugLevel.Debug_Lvl1, "Stage=" + st.Name);
                        foreach (ITimeStep timeStep in st.TimeSteps)
                        {
                            foreach (var step in timeStep.SymbolSteps)
                            {
                                // A symbol step is either a command step, which is validated or
                                // logged below, or a property step, which is only logged.
                                ICommandStep s = step as ICommandStep;

                                if (s != null)
                                {
                                    // Only commands whose parent symbol is this instrument and
                                    // whose name is listed in Constants.TimeProgramCommands get
                                    // the full checks.
                                    if ((s.Symbol.Parent.Name == m_editorPlugIn.Symbol.Name) && (Constants.TimeProgramCommands.Contains(s.Symbol.Name)))
                                    {
                                        switch (s.Symbol.Name)
                                        {
                                            case "Inject":
                                                // Order follows stage, time step and step iteration
                                                // order, so any Inject visited after the first
                                                // Separate is reported.
                                                if (foundFirstSeparate)
                                                    e.AddErrorMessage(string.Format(Resources.MethodValidationError_Inject_after_Separate, s.Symbol.Name));
                                                injectCount++;
                                                break;
                                            case "Separate":
                                                if (!foundFirstSeparate)
                                                {
                                                    var temp = timeStep.Time;
                                                    // Only the first Separate is checked; a nonzero
                                                    // Minutes on its time step is an error, and later
                                                    // Separates are ignored here.
                                                    if (temp.Minutes != 0)
                                                        e.AddErrorMessage(Resources.MethodValidationError_First_Separate_not_at_zero);
                                                    foundFirstSeparate = true;
                                                }
                                                break;
                                            case "End":
                                                var temp1 = timeStep.Time;
                                                // Each End overwrites lastStep, so the last End
                                                // visited supplies the run end time used for the
                                                // warning below.
                                                lastStep = temp1.Minutes;
                                                break;
                                        }
                                        // These accumulators are reset for every command, so one
                                        // command's parameters never affect the checks on another.
                                        string inletPositionBindingValue = null;
                                        string outletPositionBindingValue = null;
                                        int inletIncrementBindingValue = 0;
                                        int outletIncrementBindingValue = 0;
                                        bool exaVacValue = false;
                                        double pressureValue = 0;
                                        double exaDurationValue = 0;
                                        bool vacuumIsOn = false;

                                        var parameters = s.Parameters;
                                        foreach (var parameter in parameters)
                                        {
                                            // A parameter named "Position" is treated as the inlet
                                            // position.
                                            if ((parameter.Symbol.Name == "Inlet_Position") || (parameter.Symbol.Name == "Position"))
                                            {
                                                if (parameter.Symbol.Name == "Position")
                                                {

                                                    double? positionValue = ((INumericSymbolValue)parameter.SymbolValue).Value;
                                                    // Reports a binding string that is present when no
                                                    // numeric value resolved from it.
                                                    if (positionValue.HasValue == false && string.IsNullOrEmpty((parameter.BindingValue)) == false)
                                                    {
                                                        e.AddErrorMessage(Resources.MethodValidationError_Position_Empty);
                                                    }
                                                    Logger.LogInfo(DebugLevel.Debug_Lvl1, $"parameter.SymbolValue={((INumericSymbolValue)parameter.SymbolValue).Value}, parameter.BindingValue={parameter.BindingValue}");
                                                }
                                                inletPositionBindingValue = parameter.BindingValue;
                                            }
                                            else if (parameter.Symbol.Name == "Outlet_Position")
                                            {
                                                outletPositionBindingValue = parameter.BindingValue;
                                            }
                                            else if (parameter.Symbol.Name == NumberofVialsInlet)
                                            {
                                                inletIncrementBindingValue = Convert.ToInt32(((INumericSymbolValue)parameter.SymbolValue).Value);
                                            }
                                            else if (parameter.Symbol.Name == NumberofVialsOutlet)
                                            {
                                                outletIncrementBindingValue = Convert.ToInt32(((INumericSymbolValue)parameter.SymbolValue).Value);
                                            }
                                            else if (parameter.Symbol.Name.EndsWith("_Type"))
                                            {
                                                // A _Type parameter with value 0 sets exaVacValue,
                                                // which turns on the pressure checks below for any
                                                // command.
                                                exaVacValue = Convert.ToInt32(((INumericSymbolValue)parameter.SymbolValue).Value) == 0;
                                            }
                                            else if (parameter.Symbol.Name.EndsWith("_Pressure"))
                                            {
                                                pressureValue = Convert.ToDouble(((INumericSymbolValue)parameter.SymbolValue).Value);
                                            }
                                            else if (parameter.Symbol.Name == DurationPlaceholder)
                                            {
                                                exaDurationValue = Convert.ToDouble(((INumericSymbolValue)parameter.SymbolValue).Value);
                                            }
                                            else if (parameter.Symbol.Name.EndsWith("_Vacuum"))
                                            {
                                                // Only the value 1 counts as vacuum on; it changes
                                                // how pressure and duration are judged.
                                                vacuumIsOn = Convert.ToInt32(((INumericSymbolValue)parameter.SymbolValue).Value) == 1;
                                            }
                                            else if (foundFirstSeparate)
                                            {
                                                if ((parameter.Symbol.Name == PressurePlaceholder) || (parameter.Symbol.Name == VacuumStringName) || (parameter.Symbol.Name == WaitOn))
                                                {
                                                    acquisitionCommands.Add(new TimeProgramStep()
                                                    {
                                                        Time = timeStep.Time.Minutes,
                                                        Duration = Convert.ToDouble(((INumericSymbolValue)parameter.SymbolValue).Value)
                                                    });
                                                }
                                            }
                                        }
                                        // Pressure and duration are checked only when the pressure
                                        // is positive and the command is Rinse, is Separate, or
                                        // had a _Type value of 0. errorMsg is reused by the second
                                        // check.
                                        if (exaVacValue || s.Symbol.Name == "Rinse" || s.Symbol.Name == "Separate")
                                        {

                                            if (pressureValue > 0)
                                            {

                                                if (!Util.IsValidPressure(pressureValue, m_pressureUnit, s.Symbol.Name, out string errorMsg, vacuumIsOn))
                                                {
                                                    e.AddErrorMessage(errorMsg);
                                                }
                                                if (!Util.IsValidInjectionDuration(exaDurationValue, s.Symbol.Name, out errorMsg, vacuumIsOn))
                                                {
                                                    e.AddErrorMessage(errorMsg);
                                                }
                                            }
                                        }
                                        // An inlet vial increment greater than zero needs an inlet
                                        // position binding on the same command.
                                        if (inletIncrementBindingValue > 0 && string.IsNullOrEmpty(inletPositionBindingValue))
                                        {
                                            e.AddErrorMessage(string.Format(Resources.MethodValidationError_Cant_Use_Inlet_Increment_Without_Inlet_Position, s.Symbol.Name));
                                        }
                                        // Only an Inject with a positive pressure and a _Type
                                        // value of 0 gets the combined check, which also receives
                                        // injectCount.
                                        if (exaVacValue && s.Symbol.Name == "Inject" && pressureValue > 0)
                                        {

                                            if (!Util.IsValidPressureDurationCombination(pressureValue, vacuumIsOn, m_pressureUnit, exaDurationValue, null, injectCount, out string errorMsg))
                                            {
                                                e.AddErrorMessage(errorMsg);
                                            }
                                        }

                                        if (outletIncrementBindingValue > 0 && string.IsNullOrEmpty(outletPositionBindingValue))
                                        {
                                            e.AddErrorMessage(string.Format(Resources.MethodValidationError_Can_t_use_outlet_vial_increment_without_outlet_position, s.Symbol.Name));
                                        }

                                        // Runs only when both positions are bound. Each position
                                        // string is converted to a numeric vial and tray type
                                        // using the tray configuration read above. If either
                                        // conversion returns false, no combination message is
                                        // added.
                                        if ((string.IsNullOrEmpty(inletPositionBindingValue) == false) && (string.IsNullOrEmpty(outletPositionBindingValue) == false))
                                        {
                                            if (Util.ConvertToNumericTrayAndVial(inletPositionBindingValue, PN112935InletConfig, PN112935InletConfigControlledVialsTray, out int NumericInletVial, out int inletTrayAbsentOutVar, out TrayType typeOfInlet))
                                            {
                                                if (Util.ConvertToNumericTrayAndVial(outletPositionBindingValue, PN112935OutletConfig, PN112935OutletConfigControlledVialsTray, out int NumericOutletVial, out int outletTrayAbsentOutVar, out TrayType typeOfOutlet))
                                                {
                                                    if (Util.IsValidInletOutletCombination(NumericInletVial, typeOfInlet, NumericOutletVial, typeOfOutlet) == false)
                                                    {
                                                        e.AddErrorMessage(string.Format(Resources.MethodValidationError_Invalid_inlet_outlet_combination, inletPositionBindingValue, outletPositionBindingValue, s.Symbol.Name));
                                                    }
                                                }
                                            }
                                        }

                                        // Skips the Wait, AcqOn and logging branches for commands
                                        // that belong to this instrument.
                                        continue;
                                    }
                                    // Counts only a Wait from "Symbol Table" in the stage named
                                    // InjectPreparation whose Condition binding mentions this
                                    // instrument's Ready property. Single throws unless exactly
                                    // one Condition parameter exists, and that exception ends
                                    // validation through the catch below.
                                    if ((s.Symbol.Name == "Wait") && (s.Symbol.Parent.Name == "Symbol Table"))
                                    {
                                        if (s.Parameters.Single(par => par.Symbol.Name == "Condition").BindingValue.Contains(m_editorPlugIn.Symbol.Name + ".Ready") && (st.Name == "InjectPreparation"))
                                        {
                                            isValidWait = true;
                                        }
                                        continue;
                                    }
                                    // An AcqOn from any parent counts. It matters only for the
                                    // acquisition-without-Separate check after the loop.
                                    if (s.Symbol.Name == "AcqOn")
                                    {
                                        isValidAcq = true;
                                        continue;
                                    }
                                    // Other command steps are only logged with their parameters
                                    // and get no checks.
                                    Logger.Log(DebugLevel.Debug_Lvl1, $"module={m_editorPlugIn.Symbol.Name}, commandStep.Symbol.Name={s.Symbol.Name}, commandStep.Symbol.Parent={s.Symbol.Parent}");
                                    foreach (var parameter in s.Parameters)
                                    {
                                        Logger.Log(DebugLevel.Debug_Lvl1, "parameter name=" + parameter.Symbol.Name + ", BindingValue=" + parameter.BindingValue);
                                    }
                                    continue;
                                }
                                var pStep = step as IPropertyStep;
                                if (pStep == null)
                                {
                                    continue;
                                }
                                Logger.Log(DebugLevel.Debug_Lvl1, "propertyStep.Symbol.Name=" + pStep.Symbol.Name + ", propertyStep BindingValue=" + pStep.SymbolValue?.BindingValue);
                            }
                        }
                    }

                    Logger.LogInfo(DebugLevel.Debug_Lvl1, $"isValidWait={isValidWait}");
                    // Missing the Wait is reported once per validation, after all stages have been
                    // seen.
                    if (isValidWait == false)
                    {
                        e.AddErrorMessage(string.Format(Resources.MethodValidationError_Missing_Wait, m_editorPlugIn.Symbol.Name));
                    }
                    // Acquisition without any Separate is an error. A Separate without acquisition
                    // is accepted.
                    if (isValidAcq && (foundFirstSeparate == false))
                    {
                        e.AddErrorMessage(Resources.MethodValidationError_Acquisition_without_Separate);
                    }

                    double lastPressUpdateTime = 0;
                    bool stepOverLap = false;
                    // Without a valid End, only the missing-End error is added, and the overlap
                    // and run-length checks are skipped.
                    if (pA800TimeProgramControl.ValidMethodEndCommandExists())
                    {
                        // Steps are compared in collection order; each must start no earlier than
                        // the previous one ends. Example: a step at 1 with duration 2 ends at 3,
                        // so a following step at 2.5 overlaps. The loop then breaks, leaving
                        // lastPressUpdateTime at 3.
                        foreach (TimeProgramStep item in acquisitionCommands)
                        {
                            if (item.Time < lastPressUpdateTime)
                            {
                                stepOverLap = true;
                                break;
                            }
                            lastPressUpdateTime = item.Time + item.Duration;
                        }
                        // Example: an End at 2 while the last collected step ends at 3 adds a
                        // warning naming 3. This is a warning, so saving is still allowed.
                        if (lastStep < lastPressUpdateTime)
                        {
                            e.AddWarningMessage(string.Format(Resources.MethodValidationError_Run_Ends_Before_Last_Command, lastPressUpdateTime));
                        }
                        if (stepOverLap == true)
                        {
                            e.AddErrorMessage(Resources.MethodValidationError_Commands_Overlap);
                        }
                    }
                    else
                    {
                        e.AddErrorMessage(Resources.MethodValidationError_Missing_End);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug_Lvl1, $"{ex}");

                throw;
            }

        }
        /// <summary>
        /// UV adds one channel name. PDA adds four names, all requested with DetectorType.UV. Any
        /// other detector type leaves the list empty.
        /// </summary>
        private void Initialize2DChannels(ConfigurationParser configurationParser)
        {
            if (configurationParser.GetDetectorType() == DetectorType.UV)
            {
                m_detectorChannelList.Add(configurationParser.GetSignalName(DetectorType.UV, ChannelType.Channel1));
                return;
            }

            if (configurationParser.GetDetectorType() == DetectorType.PDA)
            {
                m_detectorChannelList.Add(configurationParser.GetSignalName(DetectorType.UV, ChannelType.Channel1));
                m_detectorChannelList.Add(configurationParser.GetSignalName(DetectorType.UV, ChannelType.Channel2));
                m_detectorChannelList.Add(configurationParser.GetSignalName(DetectorType.UV, ChannelType.Channel3));
                m_detectorChannelList.Add(configurationParser.GetSignalName(DetectorType.UV, ChannelType.Peak));
            }
        }

        /// <summary>
        /// Disposes the designer component container, if present, before the base control cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout: the command list control fills the page and keeps its commands when
        /// its component is deactivated. SuspendLayout and ResumeLayout(false) apply these settings
        /// as one batch without forcing an immediate layout pass.
        /// </summary>
        private void InitializeComponent()
        {
            pA800TimeProgramControl = new PA800CommandListControl();
            SuspendLayout();

            pA800TimeProgramControl.BackColor = SystemColors.Control;
            pA800TimeProgramControl.Dock = DockStyle.Fill;
            pA800TimeProgramControl.Location = new Point(0, 0);
            pA800TimeProgramControl.Name = "pA800CommandListControl1";
            pA800TimeProgramControl.RemoveCommandsOnComponentDeactivated = false;
            pA800TimeProgramControl.Size = new Size(891, 440);
            pA800TimeProgramControl.TabIndex = 0;

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(pA800TimeProgramControl);
            MinimumSize = new Size(345, 281);
            Name = "TimeProgramPage";
            Size = new Size(891, 440);
            ResumeLayout(false);
        }
    }
}
