// Stand-in for the host data system's symbol API (Mivotor.Chromeleon.Symbols): the members the
// project calls: enums, the symbol interfaces and the event args. The plain in-memory objects behind
// them are in StandIn.cs. Not the host's code; see README.
using System;
using System.Collections.Generic;

namespace Mivotor.Chromeleon.Symbols
{
    /// <summary>Audit level of a symbol or of an audit message.</summary>
    public enum AuditLevel
    {
        None = 0,
        Message = 1,
        Warning = 2,
        Error = 3,
        Abort = 4,
        Command = 5,
        Condition = 6,
        Default = 7,
        AuditTrailSystem = 8,
        User = 10,
        Administrator = 11,
        Security = 12,
        ServiceSetup = 13,
        Info = 14,
        Clear = 15,
    }

    /// <summary>Kind of a symbol in the tree.</summary>
    public enum SymbolType
    {
        Device,
        Property,
        Command,
        Parameter,
        Struct,
        Form,
        Page,
        Channel,
        NumericChannel,
    }

    public enum StandardPropertyID { TrayDescription, Ready, Temperature, TemperatureSetpoint, CurrentWavelength, BandWidth }
    public enum AcquisitionState { Inactive, TestingSignal, ContinuousAcquisition, SynchronousAcquisition }
    [Flags] public enum PDAWriteMode { None = 0, PartialScan = 1, SeparateArrays = 2 }
    public enum InstrumentMethodTypeID { None, InstrumentMethod }
    public enum SampleType { Unknown, Blank }
    public enum CustomVariableType { Text, Number, Symbol }
    public enum EnumerationScheme { AlphaHorizontal }
    public enum Broadcast { RunAbort, RunCancelled, WaitCancelled, RunEnd, SetMethodStage, InitializeEnd }

    /// <summary>A named node of the symbol tree.</summary>
    public interface ISymbol
    {
        string Name { get; }
        SymbolType Type { get; }
        string HelpText { get; set; }
        object CustomData { get; set; }
        AuditLevel AuditLevel { get; set; }
        ISymbolCollection Children { get; }
    }

    /// <summary>The children of a symbol, by name (null for a missing name).</summary>
    public interface ISymbolCollection : IEnumerable<ISymbol>
    {
        ISymbol this[string name] { get; }
    }

    public interface INamedValue { string Name { get; } int Value { get; } }
    public interface INamedValueList : IEnumerable<INamedValue>
    {
        INamedValue Find(string name);
        INamedValue Find(int value);
        INamedValue this[string name] { get; }
    }

    /// <summary>The value type of a property or parameter.</summary>
    public interface IDataType { string Unit { get; set; } }
    public interface ITypeInt : IDataType
    {
        int Minimum { get; set; }
        int Maximum { get; set; }
        int[] LegalValues { get; set; }
        bool EnforceLegalValues { get; set; }
        INamedValueList NamedValues { get; }
        void AddNamedValue(string name, int value);
    }
    public interface ITypeDouble : IDataType
    {
        double? Minimum { get; set; }
        double? Maximum { get; set; }
        int Precision { get; }
        double[] LegalValues { get; set; }
        bool EnforceLegalValues { get; set; }
        void AddNamedValue(string name, double value);
    }
    public interface ITypeString : IDataType { int MaxLength { get; } }

    public delegate void SetPropertyEventHandler(SetPropertyEventArgs args);
    public delegate void CommandEventHandler(CommandEventArgs args);
    public delegate void DataFinishedEventHandler(DataFinishedEventArgs args);
    public delegate void BroadcastEventHandler(BroadcastEventArgs args);
    public delegate void SetTimeTableEventHandler(SetTimeTableEventArgs args);
    public delegate void PreflightEventHandler(PreflightEventArgs args);
    public delegate void SequencePreflightEventHandler(SequencePreflightEventArgs args);
    public delegate void SequenceChangeEventHandler(SequencePreflightEventArgs oldArgs, SequencePreflightEventArgs newArgs);
    public delegate void SamplePreflightEventHandler(SamplePreflightEventArgs args);
    public delegate void BatchPreflightEventHandler(BatchPreflightEventArgs args);

    public interface IProperty : ISymbol
    {
        IDataType ValueType { get; }
        bool Writeable { get; set; }
        /// <summary>The device (or channel) the property belongs to; Owner is the same.</summary>
        IDevice Device { get; }
        IDevice Owner { get; }
        /// <summary>Writes the current value to the audit trail.</summary>
        void LogValue();
        event SetPropertyEventHandler OnSetProperty;
    }
    public interface IIntProperty : IProperty { ITypeInt DataType { get; set; } int? Value { get; } void Update(int? value); }
    public interface IDoubleProperty : IProperty { ITypeDouble DataType { get; set; } double? Value { get; } void Update(double? value); }
    public interface IStringProperty : IProperty { ITypeString DataType { get; set; } string Value { get; } void Update(string value); }

    public interface IParameter : ISymbol { IDataType ValueType { get; set; } }
    public interface IIntParameter : IParameter { ITypeInt DataType { get; } }
    public interface IDoubleParameter : IParameter { ITypeDouble DataType { get; } }
    public interface IStringParameter : IParameter { ITypeString DataType { get; } }

    public interface ICommand : ISymbol
    {
        IDevice Device { get; }
        int Index { get; }
        bool ImmediateNotReady { get; set; }
        event CommandEventHandler OnCommand;
        IIntParameter AddParameter(string name, string helpText, ITypeInt type);
        IDoubleParameter AddParameter(string name, string helpText, ITypeDouble type);
        IStringParameter AddParameter(string name, string helpText, ITypeString type);
        IParameter FindParameter(string name);
    }

    /// <summary>The value a step gives a parameter or a property.</summary>
    public interface IParameterValue { }
    public interface IIntParameterValue : IParameterValue { int? Value { get; } }
    public interface IDoubleParameterValue : IParameterValue { double? Value { get; } }
    public interface IStringParameterValue : IParameterValue { string Value { get; } }
    public interface IPropertyValue { }
    public interface IIntPropertyValue : IPropertyValue { int? Value { get; } }
    public interface IDoublePropertyValue : IPropertyValue { double? Value { get; } }
    public interface IStringPropertyValue : IPropertyValue { string Value { get; } }

    /// <summary>One step of an instrument method's program.</summary>
    public interface IProgramStep { RetentionTime Retention { get; } }
    public interface ICommandStep : IProgramStep
    {
        ICommand Command { get; }
        IParameterValue ParameterValue(IParameter parameter);
    }
    public interface IPropertyAssignmentStep : IProgramStep
    {
        IProperty Property { get; }
        IPropertyValue Value { get; }
    }
    public interface IBroadcastStep : IProgramStep { Broadcast Broadcast { get; } }
    public interface IProgramSteps : IEnumerable<IProgramStep>
    {
        int Count { get; }
        IProgramStep this[int index] { get; }
    }

    public interface IMethodStage { string DisplayStageName { get; } string InternalStageName { get; } }
    public interface IRunContext
    {
        bool IsExecution { get; }
        bool IsManual { get; }
        bool IsSample { get; }
        bool IsStandAlone { get; }
        bool IsPreExecCheck { get; }
        IMethodStage CurrentMethodStage { get; }
        InstrumentMethodTypeID InstrumentMethodType { get; }
        IProgramSteps ProgramSteps { get; }
    }

    public interface IStruct : ISymbol
    {
        IIntProperty CreateStandardProperty(StandardPropertyID id, ITypeInt type);
        IDoubleProperty CreateStandardProperty(StandardPropertyID id, ITypeDouble type);
        IProperty DefaultSetProperty { get; set; }
        IProperty DefaultGetProperty { get; set; }
    }

    public interface IDevice : ISymbol
    {
        IIntProperty CreateProperty(string name, string helpText, ITypeInt type);
        IDoubleProperty CreateProperty(string name, string helpText, ITypeDouble type);
        IStringProperty CreateProperty(string name, string helpText, ITypeString type);
        IIntProperty CreateBooleanProperty(string name, string helpText, string falseName, string trueName);
        IIntProperty CreateStandardProperty(StandardPropertyID id, ITypeInt type);
        IDoubleProperty CreateStandardProperty(StandardPropertyID id, ITypeDouble type);
        IStringProperty CreateStandardProperty(StandardPropertyID id, ITypeString type);
        ICommand CreateCommand(string name, string helpText);
        IStruct CreateStruct(string name, string helpText);
        IInjectHandler CreateInjectHandler(ITypeDouble volumeType, ITypeInt positionType);
        ISymbolCollection ChildrenOfType(SymbolType type);
        void AuditMessage(AuditLevel level, string text);
        bool DelayTermination { get; set; }
        int TerminationTimeout { get; set; }
        event BroadcastEventHandler OnBroadcast;
        event SetTimeTableEventHandler OnSetTimeTable;
        event PreflightEventHandler OnTransferPreflightToRun;
        event PreflightEventHandler OnPreflightEnd;
        event SequencePreflightEventHandler OnSequenceStart;
        event SequenceChangeEventHandler OnSequenceChange;
        event SequencePreflightEventHandler OnSequenceEnd;
        event SamplePreflightEventHandler OnBatchPreflightSample;
        event BatchPreflightEventHandler OnBatchPreflightEnd;
    }

    /// <summary>A 2D data channel: a device of its own, owned by the driver's device.</summary>
    public interface IChannel : IDevice
    {
        ICommand AcquisitionOnCommand { get; }
        ICommand AcquisitionOffCommand { get; }
        IIntProperty AcquisitionStateProperty { get; }
        IDoubleProperty SignalFactorProperty { get; }
        IIntProperty TimeStepFactorProperty { get; }
        IIntProperty TimeStepDivisorProperty { get; }
        bool NeedsIntegration { get; set; }
        event DataFinishedEventHandler OnDataFinished;
        void SetOwner(IDevice owner);
        void UpdateDataEx(DataPointEx[] points);
        void NoMoreData();
    }

    /// <summary>A spectrum channel.</summary>
    public interface IPDAChannel : IChannel
    {
        IDoubleProperty MinimumWavelengthProperty { get; }
        IDoubleProperty MaximumWavelengthProperty { get; }
        IDoubleProperty BunchWidthProperty { get; }
        /// <summary>Signal value of one absorbance unit in the channel's data.</summary>
        double OneAU { get; }
        void UpdateData(bool lastScan, int scanIndex, int[] points);
    }

    public interface IInjectHandler
    {
        IIntProperty PositionProperty { get; }
        IDoubleProperty VolumeProperty { get; }
        ICommand InjectCommand { get; }
        void DeactivateSeparateInjectParameterInformationPosts();
        void NotifyInjectResponse();
        void UpdateDataTypes(ITypeDouble volumeType, ITypeInt positionType);
        IRackLayoutDescriptionBuilder CreateRackLayoutDescriptionBuilder();
    }

    public interface IRackLayoutDescriptionBuilder { ITray AddTray(string name, int x, int y); string Description { get; } }
    public interface ITray { void SetRectangularForm(int x, int y, int width, int height); ITubesGroup AddTubesGroup(); }
    public interface ITubesGroup { void SetEllipsoidForm(int width, int height); IRectangular AddRectangle(int rows, int columns, int x, int y, int dx, int dy); }
    public interface IRectangular { void AddEnumeration(EnumerationScheme scheme, string format, int step, int first); }

    public interface ICustomVariable { string Name { get; } CustomVariableType Type { get; } double? Number { get; } string Text { get; } }
    public interface ISamplePreflight
    {
        int Number { get; }
        string ID { get; }
        string Name { get; }
        string Position { get; }
        SampleType SampleType { get; }
        IRunContext RunContext { get; }
        List<ICustomVariable> CustomInjectionVariables { get; }
    }
    public interface ISequencePreflight { ISamplePreflight RunningSample { get; } }
    public interface IBatchPreflight { IList<ISamplePreflight> Entries { get; } bool UpdatesWanted { get; } }
    public interface ITimeTableEntry { IProperty Property { get; } RetentionTime Time { get; } object Value { get; } }
    public interface ITimeTable { int Size { get; } ITimeTableEntry Entry(int index); }

    public class RetentionTime
    {
        public RetentionTime(double minutes) { Minutes = minutes; }
        public double Minutes { get; }
        public override string ToString() => Minutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public struct DataPointEx
    {
        public DataPointEx(double milliseconds, double value) { Milliseconds = milliseconds; Value = value; }
        public double Milliseconds { get; }
        public double Value { get; }
    }

    public class SetPropertyEventArgs : EventArgs
    {
        public SetPropertyEventArgs(IProperty property, IRunContext runContext) { Property = property; RunContext = runContext; }
        public IProperty Property { get; }
        public IRunContext RunContext { get; }
        public RetentionTime RetentionTime { get; set; } = new RetentionTime(0);
    }
    public class SetIntPropertyEventArgs : SetPropertyEventArgs
    {
        public SetIntPropertyEventArgs(IProperty p, IRunContext c, int? newValue) : base(p, c) { NewValue = newValue; }
        public int? NewValue { get; }
    }
    public class SetDoublePropertyEventArgs : SetPropertyEventArgs
    {
        public SetDoublePropertyEventArgs(IProperty p, IRunContext c, double? newValue) : base(p, c) { NewValue = newValue; }
        public double? NewValue { get; }
    }
    public class SetStringPropertyEventArgs : SetPropertyEventArgs
    {
        public SetStringPropertyEventArgs(IProperty p, IRunContext c, string newValue) : base(p, c) { NewValue = newValue; }
        public string NewValue { get; }
    }

    /// <summary>A command run (manually, from a program step, or by the driver itself).</summary>
    public class CommandEventArgs : EventArgs
    {
        private readonly IDictionary<IParameter, IParameterValue> m_values;
        public CommandEventArgs(ICommand command, IRunContext runContext, RetentionTime retentionTime,
            IDictionary<IParameter, IParameterValue> values = null)
        {
            Command = command; RunContext = runContext; RetentionTime = retentionTime;
            m_values = values ?? new Dictionary<IParameter, IParameterValue>();
        }
        public ICommand Command { get; }
        public IRunContext RunContext { get; }
        public RetentionTime RetentionTime { get; }
        public IParameterValue ParameterValue(IParameter parameter) =>
            parameter != null && m_values.TryGetValue(parameter, out var v) ? v : null;
    }

    public class DataFinishedEventArgs : EventArgs
    {
        public DataFinishedEventArgs(IDevice channel, RetentionTime dataFinishedTime) { Channel = channel; DataFinishedTime = dataFinishedTime; }
        public IDevice Channel { get; }
        public RetentionTime DataFinishedTime { get; }
    }
    public class BroadcastEventArgs : EventArgs
    {
        public BroadcastEventArgs(Broadcast broadcast, IRunContext runContext, int instrumentID = 0)
        { Broadcast = broadcast; RunContext = runContext; InstrumentID = instrumentID; }
        public Broadcast Broadcast { get; }
        public IRunContext RunContext { get; }
        public int InstrumentID { get; }
    }
    public class PreflightResult { public bool Successful { get; set; } = true; }
    public class PreflightEventArgs : EventArgs
    {
        public PreflightEventArgs(IRunContext runContext) { RunContext = runContext; }
        public IRunContext RunContext { get; }
        public PreflightResult Result { get; } = new PreflightResult();
    }
    public class SequencePreflightEventArgs : EventArgs
    {
        public SequencePreflightEventArgs(ISequencePreflight sequencePreflight) { SequencePreflight = sequencePreflight; }
        public ISequencePreflight SequencePreflight { get; }
    }
    public class SamplePreflightEventArgs : EventArgs
    {
        public SamplePreflightEventArgs(ISamplePreflight samplePreflight) { SamplePreflight = samplePreflight; }
        public ISamplePreflight SamplePreflight { get; }
    }
    public class BatchPreflightEventArgs : EventArgs
    {
        public BatchPreflightEventArgs(IBatchPreflight batchPreflight) { BatchPreflight = batchPreflight; }
        public IBatchPreflight BatchPreflight { get; }
    }
    public class SetTimeTableEventArgs : EventArgs
    {
        public SetTimeTableEventArgs(ITimeTable timeTable) { TimeTable = timeTable; }
        public ITimeTable TimeTable { get; }
    }
}
