/*
 * Editor page for a PDA detector's instrument method. It binds combo boxes to filter, relay,
 * absorbance mode and channel rate symbols, and builds a 2D and a 3D channel grid from the
 * device's channel symbols. The constructor must run InitializeComponent before
 * InitializeSymbolPaths, which swaps the designer's default filter paths for signal names from the
 * configuration. Initialize then fills the grids, stores the edit method and hooks the events. A
 * change to channel 1's filter, entering the device view session, or finishing the wizard copies
 * that filter value to the device's other filter steps. Method validation and 3D wavelength edits
 * add errors as they are checked.
 */
using System.Linq;
using System.Windows.Forms;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components;
using Mivotor.Chromeleon.DDK.V2.Symbols;
using Mivotor.Chromeleon.DDK.V2.Symbols.Client;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;

namespace Mivotor.DDK.V2.PA800Plus.EditorPlugIn
{
  internal class PDADetectorPage : UserControl, IInitPage
  {
    #region Private Members
    /// <summary>
    /// Assigned only in Initialize and null before it; the filter synchronisation and the
    /// non-active channel lookup read the method through this field.
    /// </summary>
    private IEditMethod m_currentMethod;
    private readonly IEditorPlugIn m_editorPlugIn;
    /// <summary>
    /// Keeps the enum default when the device's Detector value is null; Initialize compares it
    /// against DetectorType.PDA to decide whether the page stays enabled.
    /// </summary>
    private readonly DetectorType m_currentDetectorType;
    /// <summary>
    /// Symbol names of the five PDA signals, filled by InitializeSymbolPaths from the
    /// configuration; the filter paths are built from them as "&lt;device&gt;.&lt;name&gt;.Filter".
    /// </summary>
    private string m_channel1Name;
    private string m_channel2Name;
    private string m_channel3Name;
    private string m_channelPeakName;
    private string m_channelReferenceName;
    #endregion

    #region Designer Members
    private IContainer components;
    private PropertyStepComboBox propertyStepComboBoxFilterChannel2;
    private PropertyStepComboBox propertyStepComboBoxFilterChannel3;
    private PropertyStepComboBox propertyStepComboBoxFilterChannelPeak;
    private PropertyStepComboBox propertyStepComboBoxFilterChannelReference;
    private SeparatorLine separatorLineScanData;
    private SeparatorLine separatorLineChannelData;
    private Label labelChannelRate;
    private PropertyStepComboBox propertyStepComboBoxChannelRate;
    private SeparatorLine separatorLineGeneral;
    private Label labelAbsorbanceMode;
    private PropertyStepComboBox propertyStepComboBoxAbsorbanceMode;
    private Label labelRelay2;
    private Label labelFilter;
    private PropertyStepComboBox propertyStepComboBoxRelay2;
    private Label labelRelay1;
    private PropertyStepComboBox propertyStepComboBoxFilter;
    private PropertyStepComboBox propertyStepComboBoxRelay1;
    private PropertyRangeLabel propertyRangeLabel2;
    private ChannelGridControl channelGrid2D;
    private ChannelGridControl channelGrid3D;
    #endregion

    /// <summary>
    /// Keys shared by the grid column definitions, the grid change events, symbol lookups and
    /// validation. The string values, such as "MinWavelength", need not match the constant names.
    /// </summary>
    internal static class PropertyNames
    {
      public const string Wavelength = "Wavelength";
      public const string BunchWidth = "BunchWidth";
      public const string ThreeDFieldMinWavelength = "MinWavelength";
      public const string ThreeDFieldMaxWavelength = "MaxWavelength";
      public const string SpectralRate = "Spectral_Rate";
      public const string UseReferenceChannel = "Use_Reference_Channel";
      public const string Bandwidth = "Bandwidth";
    }

    #region Constructors
    public PDADetectorPage(ConfigurationParser configurationParser, IEditorPlugIn plugIn)
    {
      // Must come first: InitializeSymbolPaths writes SymbolPath on combo boxes that only exist
      // once InitializeComponent has created them.
      InitializeComponent();
      InitializeSymbolPaths(configurationParser);
      m_editorPlugIn = plugIn;
      // The device symbol's numeric Detector child tells which detector type is configured.
      // Convert.ToInt32 rounds the double to the nearest integer before the enum cast.
      double? detectorTypeValue = ((INumericProperty)plugIn.Symbol.Children["Detector"]).Value;
      if (detectorTypeValue != null)
      {
        m_currentDetectorType = (DetectorType)Convert.ToInt32(detectorTypeValue);
        Logger.LogInfo(DebugLevel.Debug, $"currentDetectorType={m_currentDetectorType}");
      }
      else
      {
        Logger.LogInfo(DebugLevel.Debug, "(detectorTypeValue = null");
      }
    }

    #endregion

    #region IInitPage members
    public void Initialize(IPage page, IEditMethod editMethod)
    {
      Logger.Log(DebugLevel.Debug);
      try
      {
        // Both event handlers call the channel-1 filter synchronisation again, so filter steps
        // stay aligned when the user enters the device view or finishes the wizard.
        page.Component.WizardFinishEvent += Component_WizardFinishEvent;
        page.Component.DeviceViewSessionEnterEvent += Component_DeviceViewSessionEnterEvent;
        // The 2D grid must be filled here, because validation builds its list of inactive channels
        // from channelGrid2D.Channels.
        Fill2DChannelGrid(page.Component);
        Fill3DChannelGrid(page.Component);
        channelGrid3D.PropertyValueChanged += ChannelGrid3D_PropertyValueChanged;

        m_currentMethod = editMethod;
        m_currentMethod.MethodValidationEvent += CurrentMethod_MethodValidationEvent;

        // Disables the whole page when the method carries a Detector_Type symbol but the
        // configured detector is not a PDA.
        if (Util.GetNumericNumericSymbolValue(m_currentMethod, m_editorPlugIn.Symbol.Name + ".Detector_Type") != null && m_currentDetectorType != DetectorType.PDA)
        {
          page.Enabled = false;
        }

        // Only channel 1's filter is observed; the other channel filters follow it through
        // FilterChannel1_PropertyChanged.
        var filter = Util.GetNumericNumericSymbolValue(m_currentMethod, m_editorPlugIn.Symbol.Name + "." + m_channel1Name + ".Filter");
        if (filter != null)
        {
          filter.PropertyChanged += FilterChannel1_PropertyChanged;
        }
      }
      catch(Exception ex)
      {
        Logger.LogError(DebugLevel.Debug, $"{ex}");
        throw;
      }   
    }
    #endregion
    private void FilterChannel1_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Starts with the four filter symbols that may still lack a step. Each one found among the
      // existing steps below is removed, so only the missing ones remain.
      List<ISymbol> notSynchronizedHeadingChannels = new List<ISymbol> {  m_currentMethod.SymbolTable.Child(m_editorPlugIn.Symbol.Name + "." + m_channel2Name + ".Filter"),
                                                                          m_currentMethod.SymbolTable.Child(m_editorPlugIn.Symbol.Name + "." + m_channel3Name + ".Filter"),
                                                                          m_currentMethod.SymbolTable.Child(m_editorPlugIn.Symbol.Name + "." + m_channelPeakName + ".Filter"),
                                                                          m_currentMethod.SymbolTable.Child(m_editorPlugIn.Symbol.Name + "." + m_channelReferenceName + ".Filter")
                                                                  };

      INumericSymbolValue filterChanelValue = sender as INumericSymbolValue;
      // Reacts only to changes of the Value property of a numeric symbol value; other property
      // notifications and other senders are ignored.
      if (filterChanelValue != null && e.PropertyName == nameof(filterChanelValue.Value))
      {
        // The trailing dot keeps the prefix from matching a different device whose name merely
        // starts with this one.
        string devicePathPrefix = m_currentMethod.SymbolTable.Child(m_editorPlugIn.Symbol.Name).Path + ".";
        foreach (ITimeStep timeStep in m_currentMethod.Stages.GetStage(SeparationMethodStage.InstrumentConfiguration).TimeSteps)
        {
          if (filterChanelValue.Value != null)
          {
            foreach (ISymbolStep symbolStep in timeStep.SymbolSteps)
            {
              IPropertyStep propertyStep = symbolStep as IPropertyStep;
              // Matches every Filter property step of this device, channel 1's own step included,
              // and overwrites it with channel 1's value. For example, a value of 3 makes each
              // such step read 3.
              if (propertyStep != null && symbolStep.Symbol.Path.EndsWith(".Filter") && symbolStep.Symbol.Path.StartsWith(devicePathPrefix))
              {
                (propertyStep.SymbolValue as INumericSymbolValue).Value = filterChanelValue.Value;
                // Compares by full path, so a symbol counts as synchronised once any time step in
                // the stage holds a step for it.
                notSynchronizedHeadingChannels.RemoveAll(symbol => symbol.Path == symbolStep.Symbol.Path);
              }
            }
          }
        }

        foreach (var item in notSynchronizedHeadingChannels)
        {
          // Looks only at direct children of this control and requires the exact
          // PropertyStepComboBox type. The combo box is found because its relative SymbolPath,
          // such as "<name>.Filter", is a suffix of the full symbol path.
          foreach (Control control in this.Controls)
          {
            if (control.GetType() ==  typeof(PropertyStepComboBox) && item.Path.EndsWith(((PropertyStepComboBox)control).SymbolPath))
            {
              PropertyStepComboBox cmb = (PropertyStepComboBox)control;
              // The step is created through the combo box's editor component and appended to the
              // first time step of the instrument configuration stage. That time step must exist,
              // or indexing with [0] throws.
              var step = (IPropertyStep)this.m_currentMethod.CreateStep(item, cmb.EditorComponent);
              ((INumericSymbolValue)step.SymbolValue).Value = filterChanelValue.Value;
              m_currentMethod.Stages.GetStage(SeparationMethodStage.InstrumentConfiguration).TimeSteps[0].SymbolSteps.Add(step);
            }
          }             
        }
      }
    }

    #region Private Methods
    [Localizable(false)]
    private void InitializeSymbolPaths(ConfigurationParser configurationParser)
    {
      Logger.LogInfo(DebugLevel.Debug, string.Empty);
      try
      {
        // Each ChannelType is resolved for the PDA detector. The results replace the designer's
        // fixed paths such as "Absorbance_1.Filter" on the five filter combo boxes.
        m_channel1Name = configurationParser.GetSignalName(DetectorType.PDA, ChannelType.Channel1);
        m_channel2Name = configurationParser.GetSignalName(DetectorType.PDA, ChannelType.Channel2);
        m_channel3Name = configurationParser.GetSignalName(DetectorType.PDA, ChannelType.Channel3);
        m_channelReferenceName = configurationParser.GetSignalName(DetectorType.PDA, ChannelType.Reference);
        m_channelPeakName = configurationParser.GetSignalName(DetectorType.PDA, ChannelType.Peak);

        propertyStepComboBoxFilter.SymbolPath = m_channel1Name + ".Filter";
        propertyStepComboBoxFilterChannel2.SymbolPath = m_channel2Name + ".Filter";
        propertyStepComboBoxFilterChannel3.SymbolPath = m_channel3Name + ".Filter";
        propertyStepComboBoxFilterChannelReference.SymbolPath = m_channelReferenceName + ".Filter";
        propertyStepComboBoxFilterChannelPeak.SymbolPath = m_channelPeakName + ".Filter";
      }
      catch(Exception ex)
      {
        Logger.LogError(DebugLevel.Debug, $"{ex}");
        throw;
      }
    }

    private void CurrentMethod_MethodValidationEvent(object sender, MethodValidationArgs e)
    {
      Logger.LogInfo(DebugLevel.Debug, $"{m_currentMethod}");
      // Set before any check runs, so a method with any added error message cannot be saved.
      e.AllowSavingMethodWithErrors = false;
      try
      {
        // The rate symbols are identified by the names of the items with IDs 69 and 70, converted
        // by ChromeleonizedString before being compared with symbol names.
        string minRate = TORSANO.PA800PlusResources.Util.ChromeleonizedString(ItemCollection.Find(it => it.ID == 69).Name);
        string maxRate = TORSANO.PA800PlusResources.Util.ChromeleonizedString(ItemCollection.Find(it => it.ID == 70).Name);
        bool referenceChannelShouldBeOn = false;
        bool referenceChannelIsOn = false;
        // Computed once before the walk; it holds the names of the 2D grid channels that have no
        // AcqOn step.
        var disabledChannels = GetNonActiveChannelsList();      
        var method = sender as IEditMethod;
        if (method == null)
        {
          return;
        }
        INumericSymbolValue maxRateSymbol = null;
        INumericSymbolValue minRateSymbol = null;
        // A single pass over every stage, time step and symbol step collects the reference-channel
        // flags and the two rate values, and reports disabled-channel properties as it goes.
        foreach (IStage stage in method.Stages)
        {
          foreach (ITimeStep timeStep in stage.TimeSteps)
          {
            foreach (ISymbolStep symbolStep in timeStep.SymbolSteps)
            {           
              ICommandStep commandStep = symbolStep as ICommandStep;
              if (commandStep !=  null)
              {
                Logger.LogInfo(DebugLevel.Debug, commandStep.Symbol.Name ?? "");
                if (commandStep.Symbol.Name == "AcqOn")
                {
                  // Only an AcqOn command on the reference channel counts; AcqOn on any other
                  // channel leaves the flag unchanged.
                  if (commandStep.Symbol.Parent.Name == (m_channelReferenceName ?? ""))
                  {
                    referenceChannelIsOn = true;
                  }
                }
              }         

              IPropertyStep propertyStep = symbolStep as IPropertyStep;
              if (propertyStep == null)
              {
                continue;
              }
             
              if (propertyStep.Symbol.Name == "Use_Reference_Channel" && !referenceChannelShouldBeOn)
              {
                // Compared case-insensitively with "yes". Once any step sets the flag to true,
                // later steps are skipped by the guard above and cannot reset it.
                referenceChannelShouldBeOn = propertyStep.SymbolValue.BindingValue.ToLower() == "yes";
              }

              if (propertyStep.Symbol.Name == minRate)
              {
                // When several steps set the same rate, the last one visited wins.
                minRateSymbol = (INumericSymbolValue)propertyStep.SymbolValue;
              }

              if (propertyStep.Symbol.Name == maxRate)
              {
                maxRateSymbol = (INumericSymbolValue)propertyStep.SymbolValue;
              }

              // A Bandwidth or Wavelength step on a channel that is not acquiring is reported.
              // Matching uses Contains, so any property name holding either word counts.
              if (disabledChannels.Contains(propertyStep.Symbol.Parent.Name) && (symbolStep.Symbol.Name.Contains(PropertyNames.Bandwidth) || symbolStep.Symbol.Name.Contains(PropertyNames.Wavelength)))
              {
                e.AddErrorMessage(string.Format(TORSANO.PA800PlusResources.Properties.Resources.MethodValidationError_Time_Program_has_Property_of_Disabled_Channel, symbolStep.Symbol.Name, propertyStep.Symbol.Parent.Name));
              }
            }
          }
        }
        // The non-short-circuit & gives the same result as && here, since both operands are plain
        // bools.
        if (!referenceChannelIsOn & referenceChannelShouldBeOn)
        {
          e.AddErrorMessage(TORSANO.PA800PlusResources.Properties.Resources.MethodValidatioError_Reference_Channel_Disabled);
        }

        // Allowed rates in Hz, in ascending order. The minimum rate may equal the chosen maximum
        // or be one of up to two entries below it.
        List<double> possibleMaxRates = new List<double> { 0.5, 1.0, 2.0, 4.0, 8.0, 16.0, 32.0 };

        if (minRateSymbol != null)
        {
          if (minRateSymbol.Value != null && maxRateSymbol != null)
          {
            if(maxRateSymbol.Value != null)
            {
              // RateInHz turns the selected choice into Hz before it is looked up in the list.
              var selectedMaxRateIndex = possibleMaxRates.IndexOf(RateInHz(maxRateSymbol));
              List<double> selectionIntervalMinRateValues;
              if (selectedMaxRateIndex > 1)
              {
                // For example, a maximum of 8 has index 4, so GetRange(2, 3) allows a minimum of
                // 2, 4 or 8.
                selectionIntervalMinRateValues = possibleMaxRates.GetRange(selectedMaxRateIndex - 2, 3);
              }
              else if (selectedMaxRateIndex > 0)
              {
                // Only a maximum of 1.0 (index 1) reaches this branch, allowing a minimum of 0.5
                // or 1.0.
                selectionIntervalMinRateValues = possibleMaxRates.GetRange(selectedMaxRateIndex - 1, 2);
              }
              else
              {
                // A maximum of 0.5 (index 0) allows only 0.5 as the minimum.
                selectionIntervalMinRateValues = possibleMaxRates.GetRange(selectedMaxRateIndex, 1);
              }

              // The check is skipped when either rate step is missing or has a null value.
              if (!selectionIntervalMinRateValues.Contains(RateInHz(minRateSymbol)))
              {
                e.AddErrorMessage(string.Format(TORSANO.PA800PlusResources.Properties.Resources.MethodValidationError__Invalid_rate_combination, maxRateSymbol.Symbol.Name, minRateSymbol.Symbol.Name, string.Join(",", selectionIntervalMinRateValues.ToArray())));
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        Logger.LogError(DebugLevel.Debug, $"{ex}");
        throw;
      }
    }

    /// <summary>
    /// A rate's value is the position of its choice; the rate in Hz is the choice text ("0.5" ... "32").
    /// </summary>
    private static double RateInHz(INumericSymbolValue rate) =>
      double.TryParse(rate.BindingValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double hz) ? hz : (double)rate.Value;

    /// <summary>
    /// A 2D grid channel counts as active only if the AcquisitionOn stage holds an AcqOn
    /// step for it as a normal, non-3D channel. If that stage is absent, every 2D grid channel is
    /// returned.
    /// </summary>
    private List<string> GetNonActiveChannelsList()
    {
      var activeChannelsList = new List<string>();
      // Passing false fetches the stage without requiring it; a null result leaves the active list
      // empty.
      IStage method = m_currentMethod.Stages.GetStage(SeparationMethodStage.AcquisitionOn, false);
      if (method != null)
        foreach (ITimeStep timeStep in method.TimeSteps)
        {
          foreach (ISymbolStep symbolStep in timeStep.SymbolSteps)
          {
            // AcqOn steps of 3D channels and of evaluation channels are ignored, matching the
            // channels that Get2DChannels puts in the 2D grid.
            if (symbolStep.Symbol.Name == "AcqOn" && symbolStep.Symbol.Parent.Type == SymbolType.Channel &&  false == ((IChannel)symbolStep.Symbol.Parent).Is3DChannel && ((IChannel)symbolStep.Symbol.Parent).EvaluationType == ChannelEvaluationType.Normal)
            {
              activeChannelsList.Add(symbolStep.Symbol.Parent.Name);
            }
          }
        }
      // Keeps grid order. For example, if the grid holds A, B and C and only B has an AcqOn step,
      // the result is A and C.
      return channelGrid2D.Channels.Select(c => c.Name).ToList().Where(c => !activeChannelsList.Contains(c)).ToList();
    }

    private void ChannelGrid3D_PropertyValueChanged(object sender, ChannelGridPropertyChangedArgs e)
    {
      Logger.LogInfo(DebugLevel.Debug, string.Empty);
      // Edits to other 3D grid columns, such as the spectral rate, are not checked.
      if ((e.PropertyName == PropertyNames.ThreeDFieldMinWavelength) || (e.PropertyName == PropertyNames.ThreeDFieldMaxWavelength))
      {
        CheckWavelengthLimits(e.ChannelIndex);
      }
    }

    /// <summary>
    /// Flags both limits when min exceeds max, and clears existing errors otherwise. For example,
    /// 400 and 300 mark both cells; changing min to 300 clears both, since equal limits are
    /// allowed.
    /// </summary>
    private void CheckWavelengthLimits(int channelIndex)
    {
      Logger.LogInfo(DebugLevel.Debug, string.Empty);
      INumericSymbolValue minimumWavelength = channelGrid3D.GetSymbolValue(PropertyNames.ThreeDFieldMinWavelength, channelIndex) as INumericSymbolValue;
      INumericSymbolValue maximumWavelength = channelGrid3D.GetSymbolValue(PropertyNames.ThreeDFieldMaxWavelength, channelIndex) as INumericSymbolValue;
      if (minimumWavelength != null)
      { 
        if (minimumWavelength.Value != null && maximumWavelength != null)
        {
          if (maximumWavelength.Value != null)
          {
            if (minimumWavelength.Value.Value > maximumWavelength.Value.Value)
            {
              minimumWavelength.ConstraintError.SetError(Properties.Resources.Error_Invalid3DWavelengthLimits);
              maximumWavelength.ConstraintError.SetError(Properties.Resources.Error_Invalid3DWavelengthLimits);
              // Returning early keeps the freshly set errors; the reset code below runs only when
              // the limits are valid or a value is missing.
              return;
            }
          }
        }
      }
      if (minimumWavelength != null && minimumWavelength.ConstraintError.HasError)
      {
        minimumWavelength.ConstraintError.ResetError();
      }

      if (maximumWavelength != null && maximumWavelength.ConstraintError.HasError)
      {
        maximumWavelength.ConstraintError.ResetError();
      }
    }

    /// <summary>
    /// An iterator, so nothing, including the log call, runs until the caller enumerates it; the
    /// AddRange calls in the Fill methods do that.
    /// </summary>
    private IEnumerable<IChannelDescription> CreateChannelDescriptions(IEnumerable<ISymbol> channels)
    {
      Logger.LogInfo(DebugLevel.Debug, string.Empty);

      foreach (ISymbol channelSymbol in channels)
      {
        yield return m_editorPlugIn.System.DataAcquisition.CreateChannelDescription(channelSymbol);
      }
    }

    private void Fill3DChannelGrid(IEditorComponent pageComponent)
    {
      Logger.LogInfo(DebugLevel.Debug, string.Empty);
      try
      {
        var channels = Get3DChannels();
        if (channels != null && channels.Count > 0)
        {
          List<IChannelDescription> channelDescriptions = new List<IChannelDescription>();
          channelDescriptions.AddRange(CreateChannelDescriptions(channels));

          IList<ChannelGridColumnInfo> columnInfo = Create3DChannelGridColumnInfo();

          // The 3D grid shows neither the acquisition-on switch nor acquisition times, unlike the
          // 2D grid.
          channelGrid3D.AcquisitionOnEnabled = false;
          channelGrid3D.AcquisitionTimesVisible = false;
          channelGrid3D.Init(pageComponent, channelDescriptions, columnInfo);
        }
        else
        {
          // With no channel carrying a BunchWidth child, the grid is disabled rather than
          // initialised.
          channelGrid3D.Enabled = false;
        }
        Logger.LogInfo(DebugLevel.Debug, "end");
      }
      catch(Exception ex)
      {
        Logger.LogError(DebugLevel.Debug, $"{ex}");
        throw;
      }
    }

    private void Fill2DChannelGrid(IEditorComponent pageComponent)
    {
      Logger.LogInfo(DebugLevel.Debug, string.Empty);
      try
      {
        var channels = Get2DChannels();
        // Get2DChannels never returns null, so this branch depends only on the count.
        if (channels != null && channels.Count > 0)
        {
          List<IChannelDescription> channelDescriptions = new List<IChannelDescription>();
          channelDescriptions.AddRange(CreateChannelDescriptions(channels));

          IList<ChannelGridColumnInfo> columnInfo = CreateChannelGridColumnInfo();

          channelGrid2D.AcquisitionOnEnabled = true;
          channelGrid2D.AcquisitionTimesVisible = true;
          channelGrid2D.Init(pageComponent, channelDescriptions, columnInfo);
        }
        else
        {
          channelGrid2D.Enabled = false;
        }
        Logger.LogInfo(DebugLevel.Debug, "end");
      }
      catch(Exception ex)
      {
        Logger.LogError(DebugLevel.Debug, $"{ex}");
        throw;
      }
    }

    private IList<ChannelGridColumnInfo> CreateChannelGridColumnInfo()
    {
      Logger.LogInfo(DebugLevel.Debug, string.Empty);
      try
      {
        // Each column key must name a child property of the channel symbols, and validation
        // searches step names for the Wavelength and Bandwidth keys.
        return new List<ChannelGridColumnInfo>
               {
                 new ChannelGridColumnInfo(PropertyNames.UseReferenceChannel, Properties.Resources.Channel_Col_UseReferenceChannel, false),
                 new ChannelGridColumnInfo(PropertyNames.Wavelength, Properties.Resources.Channel_Col_Wavelength),
                 new ChannelGridColumnInfo(PropertyNames.Bandwidth, Properties.Resources.Channel_Col_BandWidth),
               };
      }
      catch(Exception ex)
      {
        Logger.LogError(DebugLevel.Debug, $"{ex}");
        throw;
      }
    }

    private IList<ChannelGridColumnInfo> Create3DChannelGridColumnInfo()
    {
      Logger.LogInfo(DebugLevel.Debug, string.Empty);
      try
      {
        // The min and max wavelength keys are the ones CheckWavelengthLimits reads back through
        // GetSymbolValue.
        return new List<ChannelGridColumnInfo>
               {
                 new ChannelGridColumnInfo(PropertyNames.SpectralRate, Properties.Resources.Channel3D_Col_DataRate),
                 new ChannelGridColumnInfo(PropertyNames.ThreeDFieldMinWavelength, Properties.Resources.Channel3D_MinWaveLength),
                 new ChannelGridColumnInfo(PropertyNames.ThreeDFieldMaxWavelength, Properties.Resources.Channel3D_MaxWaveLength),
               };
      }
      catch(Exception ex)
      {
        Logger.LogError(DebugLevel.Debug, $"{ex}");
        throw;
      }
    }

    private void Component_DeviceViewSessionEnterEvent(object sender, SessionEventArgs e)
    {
      Logger.Log(DebugLevel.Debug);
      try
      {
        // Replays the channel-1 filter value as if it had just changed, creating or updating the
        // other filter steps for the current method.
        var filter = Util.GetNumericNumericSymbolValue(m_currentMethod, m_editorPlugIn.Symbol.Name + "." + m_channel1Name + ".Filter");   
        if (filter != null)
        {
          FilterChannel1_PropertyChanged(filter, new PropertyChangedEventArgs("Value"));
        }
      }
      catch(Exception ex)
      {
        Logger.LogError(DebugLevel.Debug, $"{ex}");
        throw;
      }
    }

    private void Component_WizardFinishEvent(object sender, EventArgs e)
    {
      Logger.Log(DebugLevel.Debug);
      // Looks the filter up in the sender's edit method. The synchronisation itself still writes
      // to m_currentMethod, and after it the detector type is recorded as PDA.
      var filter = Util.GetNumericNumericSymbolValue(((IEditorComponent)sender).EditMethod, m_editorPlugIn.Symbol.Name + "." + m_channel1Name + ".Filter");
      if (filter != null)
      {
        FilterChannel1_PropertyChanged(filter, new PropertyChangedEventArgs("Value"));
      }
      Util.UpdateDetectorType(m_currentMethod, m_editorPlugIn, (IEditorComponent) sender, DetectorType.PDA);
    }

    private IList<ISymbol> Get2DChannels()
    {
      Logger.LogInfo(DebugLevel.Debug, string.Empty);
      // The 3 is only an initial list capacity; the loop adds as many channels as match.
      List<ISymbol> symbols = new List<ISymbol>(3); // 3 channels 2D
      ISymbolCollection channels = m_editorPlugIn.Symbol.ChildrenOfType(SymbolType.Channel);
      foreach (ISymbol channel in channels)
      {
        // A 2D channel is any channel without a BunchWidth child that is not an evaluation
        // channel.
        if ((channel.Child(PropertyNames.BunchWidth) == null) && ((IChannel)channel).EvaluationType != ChannelEvaluationType.EvaluationChannel)
        {
          symbols.Add(channel);
        }
      }

      return symbols;
    }

    private IList<ISymbol> Get3DChannels()
    {
      Logger.LogInfo(DebugLevel.Debug, string.Empty);
      List<ISymbol> symbols = new List<ISymbol>(1);
      ISymbolCollection channels = m_editorPlugIn.Symbol.ChildrenOfType(SymbolType.Channel);
      foreach (ISymbol channel in channels)
      {
        // Having a BunchWidth child is what marks a channel as 3D; evaluation type is not checked
        // here.
        if (channel.Child(PropertyNames.BunchWidth) != null)
        {
          symbols.Add(channel);
        }
      }

      return symbols;
    }


    #endregion
    /// <summary>
    /// Each access calls Constants.ItemDefinitions(); the validation handler reads it twice, once
    /// for each rate lookup.
    /// </summary>
    private static ItemCollection ItemCollection => Constants.ItemDefinitions().ItemCollection;

    #region Component Designer generated code
    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// The SymbolPath values set here are defaults. The five filter combo boxes are re-pointed by
    /// InitializeSymbolPaths, and all combo boxes are added directly to Controls, where the filter
    /// synchronisation looks for them.
    /// </summary>
    private void InitializeComponent()
    {
      ComponentResourceManager resources = new ComponentResourceManager(typeof(PDADetectorPage));
      this.propertyStepComboBoxFilterChannel2 = new PropertyStepComboBox();
      this.propertyStepComboBoxFilterChannel3 = new PropertyStepComboBox();
      this.propertyStepComboBoxFilterChannelPeak = new PropertyStepComboBox();
      this.propertyStepComboBoxFilterChannelReference = new PropertyStepComboBox();
      this.separatorLineScanData = new SeparatorLine();
      this.separatorLineChannelData = new SeparatorLine();
      this.labelChannelRate = new Label();
      this.propertyStepComboBoxChannelRate = new PropertyStepComboBox();
      this.separatorLineGeneral = new SeparatorLine();
      this.labelAbsorbanceMode = new Label();
      this.propertyStepComboBoxAbsorbanceMode = new PropertyStepComboBox();
      this.labelRelay2 = new Label();
      this.labelFilter = new Label();
      this.propertyStepComboBoxRelay2 = new PropertyStepComboBox();
      this.labelRelay1 = new Label();
      this.propertyStepComboBoxFilter = new PropertyStepComboBox();
      this.propertyStepComboBoxRelay1 = new PropertyStepComboBox();
      this.propertyRangeLabel2 = new PropertyRangeLabel();
      this.channelGrid2D = new ChannelGridControl();
      this.channelGrid3D = new ChannelGridControl();
      this.SuspendLayout();
      // propertyStepComboBoxFilterChannel2
      this.propertyStepComboBoxFilterChannel2.DropDownStyle = ComboBoxStyle.DropDownList;
      this.propertyStepComboBoxFilterChannel2.FormattingEnabled = true;
      resources.ApplyResources(this.propertyStepComboBoxFilterChannel2, "propertyStepComboBoxFilterChannel2");
      this.propertyStepComboBoxFilterChannel2.Name = "propertyStepComboBoxFilterChannel2";
      this.propertyStepComboBoxFilterChannel2.SymbolPath = "Absorbance_2.Filter";
      this.propertyStepComboBoxFilterChannel2.Tag = "";
      // propertyStepComboBoxFilterChannel3
      this.propertyStepComboBoxFilterChannel3.DropDownStyle = ComboBoxStyle.DropDownList;
      this.propertyStepComboBoxFilterChannel3.FormattingEnabled = true;
      resources.ApplyResources(this.propertyStepComboBoxFilterChannel3, "propertyStepComboBoxFilterChannel3");
      this.propertyStepComboBoxFilterChannel3.Name = "propertyStepComboBoxFilterChannel3";
      this.propertyStepComboBoxFilterChannel3.SymbolPath = "Absorbance_3.Filter";
      this.propertyStepComboBoxFilterChannel3.Tag = "";
      // propertyStepComboBoxFilterChannelPeak
      this.propertyStepComboBoxFilterChannelPeak.DropDownStyle = ComboBoxStyle.DropDownList;
      this.propertyStepComboBoxFilterChannelPeak.FormattingEnabled = true;
      resources.ApplyResources(this.propertyStepComboBoxFilterChannelPeak, "propertyStepComboBoxFilterChannelPeak");
      this.propertyStepComboBoxFilterChannelPeak.Name = "propertyStepComboBoxFilterChannelPeak";
      this.propertyStepComboBoxFilterChannelPeak.SymbolPath = "Peak_Channel.Filter";
      this.propertyStepComboBoxFilterChannelPeak.Tag = "";
      // propertyStepComboBoxFilterChannelReference
      this.propertyStepComboBoxFilterChannelReference.DropDownStyle = ComboBoxStyle.DropDownList;
      this.propertyStepComboBoxFilterChannelReference.FormattingEnabled = true;
      resources.ApplyResources(this.propertyStepComboBoxFilterChannelReference, "propertyStepComboBoxFilterChannelReference");
      this.propertyStepComboBoxFilterChannelReference.Name = "propertyStepComboBoxFilterChannelReference";
      this.propertyStepComboBoxFilterChannelReference.SymbolPath = "Reference_Channel.Filter";
      this.propertyStepComboBoxFilterChannelReference.Tag = "";
      // separatorLineScanData
      this.separatorLineScanData.BackColor = Color.Transparent;
      this.separatorLineScanData.LineColor = Color.LightGray;
      resources.ApplyResources(this.separatorLineScanData, "separatorLineScanData");
      this.separatorLineScanData.Name = "separatorLineScanData";
      this.separatorLineScanData.TabStop = false;
      // separatorLineChannelData
      this.separatorLineChannelData.BackColor = Color.Transparent;
      this.separatorLineChannelData.LineColor = Color.LightGray;
      resources.ApplyResources(this.separatorLineChannelData, "separatorLineChannelData");
      this.separatorLineChannelData.Name = "separatorLineChannelData";
      this.separatorLineChannelData.TabStop = false;
      // labelChannelRate
      resources.ApplyResources(this.labelChannelRate, "labelChannelRate");
      this.labelChannelRate.Name = "labelChannelRate";
      // propertyStepComboBoxChannelRate
      this.propertyStepComboBoxChannelRate.DropDownStyle = ComboBoxStyle.DropDownList;
      this.propertyStepComboBoxChannelRate.FormattingEnabled = true;
      resources.ApplyResources(this.propertyStepComboBoxChannelRate, "propertyStepComboBoxChannelRate");
      this.propertyStepComboBoxChannelRate.Name = "propertyStepComboBoxChannelRate";
      this.propertyStepComboBoxChannelRate.SymbolPath = "Channel_Rate";
      // separatorLineGeneral
      this.separatorLineGeneral.BackColor = Color.Transparent;
      this.separatorLineGeneral.LineColor = Color.LightGray;
      resources.ApplyResources(this.separatorLineGeneral, "separatorLineGeneral");
      this.separatorLineGeneral.Name = "separatorLineGeneral";
      this.separatorLineGeneral.TabStop = false;
      // labelAbsorbanceMode
      resources.ApplyResources(this.labelAbsorbanceMode, "labelAbsorbanceMode");
      this.labelAbsorbanceMode.Name = "labelAbsorbanceMode";
      // propertyStepComboBoxAbsorbanceMode
      this.propertyStepComboBoxAbsorbanceMode.DropDownStyle = ComboBoxStyle.DropDownList;
      this.propertyStepComboBoxAbsorbanceMode.FormattingEnabled = true;
      resources.ApplyResources(this.propertyStepComboBoxAbsorbanceMode, "propertyStepComboBoxAbsorbanceMode");
      this.propertyStepComboBoxAbsorbanceMode.Name = "propertyStepComboBoxAbsorbanceMode";
      this.propertyStepComboBoxAbsorbanceMode.SymbolPath = "Absorbance_Mode";
      // labelRelay2
      resources.ApplyResources(this.labelRelay2, "labelRelay2");
      this.labelRelay2.Name = "labelRelay2";
      // labelFilter
      resources.ApplyResources(this.labelFilter, "labelFilter");
      this.labelFilter.Name = "labelFilter";
      // propertyStepComboBoxRelay2
      this.propertyStepComboBoxRelay2.DropDownStyle = ComboBoxStyle.DropDownList;
      this.propertyStepComboBoxRelay2.FormattingEnabled = true;
      resources.ApplyResources(this.propertyStepComboBoxRelay2, "propertyStepComboBoxRelay2");
      this.propertyStepComboBoxRelay2.Name = "propertyStepComboBoxRelay2";
      this.propertyStepComboBoxRelay2.SymbolPath = "Relay_2";
      // labelRelay1
      resources.ApplyResources(this.labelRelay1, "labelRelay1");
      this.labelRelay1.Name = "labelRelay1";
      // propertyStepComboBoxFilter
      this.propertyStepComboBoxFilter.DropDownStyle = ComboBoxStyle.DropDownList;
      this.propertyStepComboBoxFilter.FormattingEnabled = true;
      resources.ApplyResources(this.propertyStepComboBoxFilter, "propertyStepComboBoxFilter");
      this.propertyStepComboBoxFilter.Name = "propertyStepComboBoxFilter";
      this.propertyStepComboBoxFilter.SymbolPath = "Absorbance_1.Filter";
      this.propertyStepComboBoxFilter.Tag = "";
      // propertyStepComboBoxRelay1
      this.propertyStepComboBoxRelay1.DropDownStyle = ComboBoxStyle.DropDownList;
      this.propertyStepComboBoxRelay1.FormattingEnabled = true;
      resources.ApplyResources(this.propertyStepComboBoxRelay1, "propertyStepComboBoxRelay1");
      this.propertyStepComboBoxRelay1.Name = "propertyStepComboBoxRelay1";
      this.propertyStepComboBoxRelay1.SymbolPath = "Relay_1";
      // propertyRangeLabel2
      resources.ApplyResources(this.propertyRangeLabel2, "propertyRangeLabel2");
      this.propertyRangeLabel2.Name = "propertyRangeLabel2";
      this.propertyRangeLabel2.SymbolPath = "Channel_Rate";
      // channelGrid2D
      resources.ApplyResources(this.channelGrid2D, "channelGrid2D");
      this.channelGrid2D.Name = "channelGrid2D";
      // channelGrid3D
      resources.ApplyResources(this.channelGrid3D, "channelGrid3D");
      this.channelGrid3D.Name = "channelGrid3D";
      // PDADetectorPage
      resources.ApplyResources(this, "$this");
      this.AutoScaleMode = AutoScaleMode.Font;
      this.Controls.Add(this.channelGrid3D);
      this.Controls.Add(this.channelGrid2D);
      this.Controls.Add(this.propertyRangeLabel2);
      this.Controls.Add(this.labelAbsorbanceMode);
      this.Controls.Add(this.propertyStepComboBoxAbsorbanceMode);
      this.Controls.Add(this.labelRelay2);
      this.Controls.Add(this.labelFilter);
      this.Controls.Add(this.propertyStepComboBoxRelay2);
      this.Controls.Add(this.labelRelay1);
      this.Controls.Add(this.propertyStepComboBoxFilter);
      this.Controls.Add(this.propertyStepComboBoxRelay1);
      this.Controls.Add(this.separatorLineGeneral);
      this.Controls.Add(this.labelChannelRate);
      this.Controls.Add(this.propertyStepComboBoxChannelRate);
      this.Controls.Add(this.separatorLineChannelData);
      this.Controls.Add(this.separatorLineScanData);
      this.Controls.Add(this.propertyStepComboBoxFilterChannelReference);
      this.Controls.Add(this.propertyStepComboBoxFilterChannelPeak);
      this.Controls.Add(this.propertyStepComboBoxFilterChannel3);
      this.Controls.Add(this.propertyStepComboBoxFilterChannel2);
      this.Name = "PDADetectorPage";
      this.ResumeLayout(false);
      this.PerformLayout();
    }
    #endregion
  }
}
