// Stand-in for the host data system's in-memory objects behind the driver API (IDDK, devices,
// properties, commands, channels): a plain symbol tree that raises the driver's events when the
// start (example/) or a test sets a property or runs a command, keeps the data points the driver
// hands its channels and keeps an audit log. Not the host's code; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Mivotor.Chromeleon.DDK;
using Mivotor.Chromeleon.Symbols;
using Mivotor.Chromeleon.Symbols.Extensions;

namespace Mivotor.Chromeleon.StandIn
{
    /// <summary>The host's side of one driver instance.</summary>
    public class Host : IDDK
    {
        public int InstrumentMap { get; set; } = 1;
        public List<Device> Devices { get; } = new List<Device>();
        public List<Channel> Channels { get; } = new List<Channel>();
        /// <summary>Audit trail: "[level] symbol: text", oldest first.</summary>
        public List<string> AuditLog { get; } = new List<string>();
        /// <summary>Times the driver reported that it lost its instrument.</summary>
        public int DisconnectCount { get; private set; }

        internal void Audit(AuditLevel level, string symbol, string text)
        {
            lock (AuditLog) AuditLog.Add($"[{level}] {symbol}: {text}");
        }

        public string[] AuditSnapshot() { lock (AuditLog) return AuditLog.ToArray(); }

        public ITypeInt CreateInt(int minimum, int maximum) => new TypeInt(minimum, maximum);
        public ITypeDouble CreateDouble(double minimum, double maximum, int precision) => new TypeDouble(minimum, maximum, precision);
        public ITypeString CreateString(int maxLength) => new TypeString(maxLength);

        public IDevice CreateDevice(string name, string helpText)
        {
            var device = new Device(this, name, helpText, SymbolType.Device);
            Devices.Add(device);
            return device;
        }

        public IChannel CreateChannel(string name, string helpText, ITypeDouble signalType)
        {
            var channel = new Channel(this, name, helpText, signalType);
            Channels.Add(channel);
            return channel;
        }

        public IPDAChannel CreatePDAChannel(string name, string helpText, ITypeDouble signalType, ITypeDouble minType,
            ITypeDouble maxType, ITypeDouble bunchType, int maxDiodes, PDAWriteMode mode)
        {
            var channel = new PDAChannel(this, name, helpText, signalType, minType, maxType, bunchType);
            Channels.Add(channel);
            return channel;
        }

        public void Disconnect()
        {
            DisconnectCount++;
            Audit(AuditLevel.Message, "Host", "The driver reported that it lost its instrument.");
        }

        /// <summary>Finds a symbol by path "Device.Child.Child" (a channel by its own name).</summary>
        public ISymbol Find(string path)
        {
            var parts = path.Split('.');
            ISymbol symbol = (ISymbol)Devices.FirstOrDefault(d => d.Name == parts[0]) ?? Channels.FirstOrDefault(c => c.Name == parts[0]);
            for (int i = 1; symbol != null && i < parts.Length; i++) symbol = symbol.Children[parts[i]];
            return symbol;
        }
    }

    public class SymbolList : ISymbolCollection
    {
        private readonly List<ISymbol> m_items = new List<ISymbol>();
        public ISymbol this[string name] => m_items.FirstOrDefault(s => s.Name == name);
        public void Add(ISymbol symbol) => m_items.Add(symbol);
        public IEnumerator<ISymbol> GetEnumerator() => m_items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Symbol : ISymbol
    {
        protected Symbol(Host host, string name, string helpText, SymbolType type)
        {
            Host = host; Name = name; HelpText = helpText; Type = type;
        }
        public Host Host { get; }
        public string Name { get; }
        public SymbolType Type { get; }
        public string HelpText { get; set; }
        public object CustomData { get; set; }
        public AuditLevel AuditLevel { get; set; } = AuditLevel.Default;
        public ISymbolCollection Children => ChildList;
        public SymbolList ChildList { get; } = new SymbolList();
        public ISymbol Parent { get; internal set; }
        public override string ToString() => Name;
    }

    public class NamedValue : INamedValue
    {
        public NamedValue(string name, int value) { Name = name; Value = value; }
        public string Name { get; }
        public int Value { get; }
    }

    public class NamedValueList : INamedValueList
    {
        internal readonly List<INamedValue> Items = new List<INamedValue>();
        public INamedValue Find(string name) => Items.FirstOrDefault(n => n.Name == name);
        public INamedValue Find(int value) => Items.FirstOrDefault(n => n.Value == value);
        public INamedValue this[string name] => Find(name);
        public IEnumerator<INamedValue> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TypeInt : ITypeInt
    {
        private readonly NamedValueList m_namedValues = new NamedValueList();
        public TypeInt(int minimum, int maximum) { Minimum = minimum; Maximum = maximum; }
        public string Unit { get; set; }
        public int Minimum { get; set; }
        public int Maximum { get; set; }
        public int[] LegalValues { get; set; }
        public bool EnforceLegalValues { get; set; }
        public INamedValueList NamedValues => m_namedValues;
        public void AddNamedValue(string name, int value) => m_namedValues.Items.Add(new NamedValue(name, value));

        /// <summary>Reads a number or a named value; null with a reason when the value is not allowed.</summary>
        public int? Parse(string text, out string refusal)
        {
            refusal = null;
            int value;
            var named = m_namedValues.Find(text);
            if (named != null) value = named.Value;
            else if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                refusal = $"'{text}' is not a number or a named value.";
                return null;
            }
            if (value < Minimum || value > Maximum) refusal = $"{value} is outside {Minimum}..{Maximum}.";
            else if (EnforceLegalValues && LegalValues != null && !LegalValues.Contains(value)) refusal = $"{value} is not one of {string.Join(", ", LegalValues)}.";
            return refusal == null ? value : (int?)null;
        }

        public string Format(int? value)
        {
            if (value == null) return "-";
            var named = m_namedValues.Find(value.Value);
            return named != null ? $"{named.Name} ({value})" : value.Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class TypeDouble : ITypeDouble
    {
        private readonly List<KeyValuePair<string, double>> m_namedValues = new List<KeyValuePair<string, double>>();
        public TypeDouble(double minimum, double maximum, int precision) { Minimum = minimum; Maximum = maximum; Precision = precision; }
        public string Unit { get; set; }
        public double? Minimum { get; set; }
        public double? Maximum { get; set; }
        public int Precision { get; }
        public double[] LegalValues { get; set; }
        public bool EnforceLegalValues { get; set; }
        public void AddNamedValue(string name, double value) => m_namedValues.Add(new KeyValuePair<string, double>(name, value));

        public double? Parse(string text, out string refusal)
        {
            refusal = null;
            double value;
            var named = m_namedValues.FirstOrDefault(n => n.Key == text);
            if (named.Key != null) value = named.Value;
            else if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                refusal = $"'{text}' is not a number.";
                return null;
            }
            if (named.Key == null && (value < Minimum || value > Maximum)) refusal = $"{value.ToString(CultureInfo.InvariantCulture)} is outside {Minimum?.ToString(CultureInfo.InvariantCulture)}..{Maximum?.ToString(CultureInfo.InvariantCulture)}.";
            else if (EnforceLegalValues && LegalValues != null && !LegalValues.Contains(value)) refusal = $"{value.ToString(CultureInfo.InvariantCulture)} is not one of {string.Join(", ", LegalValues.Select(v => v.ToString(CultureInfo.InvariantCulture)))}.";
            return refusal == null ? value : (double?)null;
        }
    }

    public class TypeString : ITypeString
    {
        public TypeString(int maxLength) { MaxLength = maxLength; }
        public string Unit { get; set; }
        public int MaxLength { get; }
    }

    /// <summary>A property; the host side sets it with <see cref="Set"/>.</summary>
    public abstract class Property : Symbol, IProperty
    {
        protected Property(Host host, Device owner, string name, string helpText)
            : base(host, name, helpText, SymbolType.Property) { Device = owner; }
        public abstract IDataType ValueType { get; }
        private bool? m_writeable;
        /// <summary>As set by the driver; unset, a property with a set handler is writeable.</summary>
        public bool Writeable { get => m_writeable ?? OnSetProperty != null; set => m_writeable = value; }
        public IDevice Device { get; }
        public IDevice Owner => Device;
        public event SetPropertyEventHandler OnSetProperty;
        public void LogValue() => Host.Audit(AuditLevel, Name, $"{Name} = {Text}");
        public abstract string Text { get; }

        /// <summary>
        /// What the host does when a user sets the property: refuses a read-only property or a
        /// value outside its type (audit message), else hands the value to the driver's handler.
        /// </summary>
        public bool Set(string text, IRunContext runContext)
        {
            string refusal = Writeable ? null : $"{Name} is read-only.";
            SetPropertyEventArgs args = refusal == null ? CreateArgs(text, runContext, out refusal) : null;
            if (refusal != null)
            {
                Host.Audit(AuditLevel.Error, Device?.Name ?? Name, $"{Name} = {text} refused: {refusal}");
                return false;
            }
            Host.Audit(AuditLevel.Command, Device?.Name ?? Name, $"{Name} = {text}");
            OnSetProperty?.Invoke(args);
            return true;
        }

        protected abstract SetPropertyEventArgs CreateArgs(string text, IRunContext runContext, out string refusal);
    }

    public class IntProperty : Property, IIntProperty
    {
        public IntProperty(Host host, Device owner, string name, string helpText, ITypeInt type) : base(host, owner, name, helpText) { DataType = type; }
        public ITypeInt DataType { get; set; }
        public override IDataType ValueType => DataType;
        public int? Value { get; private set; }
        public void Update(int? value) => Value = value;
        public override string Text => (DataType as TypeInt)?.Format(Value) ?? Value?.ToString();
        protected override SetPropertyEventArgs CreateArgs(string text, IRunContext runContext, out string refusal)
        {
            int? value = ((TypeInt)DataType).Parse(text, out refusal);
            return new SetIntPropertyEventArgs(this, runContext, value);
        }
    }

    public class DoubleProperty : Property, IDoubleProperty
    {
        public DoubleProperty(Host host, Device owner, string name, string helpText, ITypeDouble type) : base(host, owner, name, helpText) { DataType = type; }
        public ITypeDouble DataType { get; set; }
        public override IDataType ValueType => DataType;
        public double? Value { get; private set; }
        public void Update(double? value) => Value = value;
        public override string Text => Value?.ToString(CultureInfo.InvariantCulture) ?? "-";
        protected override SetPropertyEventArgs CreateArgs(string text, IRunContext runContext, out string refusal)
        {
            double? value = ((TypeDouble)DataType).Parse(text, out refusal);
            return new SetDoublePropertyEventArgs(this, runContext, value);
        }
    }

    public class StringProperty : Property, IStringProperty
    {
        public StringProperty(Host host, Device owner, string name, string helpText, ITypeString type) : base(host, owner, name, helpText) { DataType = type; }
        public ITypeString DataType { get; set; }
        public override IDataType ValueType => DataType;
        public string Value { get; private set; }
        public void Update(string value) => Value = value;
        public override string Text => Value ?? "-";
        protected override SetPropertyEventArgs CreateArgs(string text, IRunContext runContext, out string refusal)
        {
            refusal = text.Length > DataType.MaxLength ? $"longer than {DataType.MaxLength} characters." : null;
            return new SetStringPropertyEventArgs(this, runContext, text);
        }
    }

    public class Parameter : Symbol, IParameter
    {
        public Parameter(Host host, string name, string helpText, IDataType type) : base(host, name, helpText, SymbolType.Parameter) { ValueType = type; }
        public IDataType ValueType { get; set; }

        /// <summary>Reads the text the user gave for this parameter into a parameter value.</summary>
        public IParameterValue Parse(string text, out string refusal)
        {
            refusal = null;
            switch (ValueType)
            {
                case TypeInt t: return new IntValue(t.Parse(text, out refusal));
                case TypeDouble t: return new DoubleValue(t.Parse(text, out refusal));
                default: return new StringValue(text);
            }
        }
    }

    // A parameter is of one kind only: an int parameter is not also a double or string parameter.
    public class IntParameter : Parameter, IIntParameter
    {
        public IntParameter(Host host, string name, string helpText, ITypeInt type) : base(host, name, helpText, type) { }
        public ITypeInt DataType => ValueType as ITypeInt;
    }
    public class DoubleParameter : Parameter, IDoubleParameter
    {
        public DoubleParameter(Host host, string name, string helpText, ITypeDouble type) : base(host, name, helpText, type) { }
        public ITypeDouble DataType => ValueType as ITypeDouble;
    }
    public class StringParameter : Parameter, IStringParameter
    {
        public StringParameter(Host host, string name, string helpText, ITypeString type) : base(host, name, helpText, type) { }
        public ITypeString DataType => ValueType as ITypeString;
    }

    public class IntValue : IIntParameterValue, IIntPropertyValue { public IntValue(int? v) { Value = v; } public int? Value { get; } }
    public class DoubleValue : IDoubleParameterValue, IDoublePropertyValue { public DoubleValue(double? v) { Value = v; } public double? Value { get; } }
    public class StringValue : IStringParameterValue, IStringPropertyValue { public StringValue(string v) { Value = v; } public string Value { get; } }

    /// <summary>A command; the host side runs it with <see cref="Run"/>.</summary>
    public class Command : Symbol, ICommand
    {
        public Command(Host host, IDevice device, string name, string helpText, int index)
            : base(host, name, helpText, SymbolType.Command) { Device = device; Index = index; }
        public IDevice Device { get; }
        public int Index { get; }
        public bool ImmediateNotReady { get; set; }
        public event CommandEventHandler OnCommand;

        private T Add<T>(T parameter) where T : Parameter
        {
            parameter.Parent = this;
            ChildList.Add(parameter);
            return parameter;
        }
        public IIntParameter AddParameter(string name, string helpText, ITypeInt type) => Add(new IntParameter(Host, name, helpText, type));
        public IDoubleParameter AddParameter(string name, string helpText, ITypeDouble type) => Add(new DoubleParameter(Host, name, helpText, type));
        public IStringParameter AddParameter(string name, string helpText, ITypeString type) => Add(new StringParameter(Host, name, helpText, type));
        public IParameter FindParameter(string name) => Children[name] as IParameter;

        /// <summary>
        /// What the host does when a user runs the command: checks the named parameters
        /// (audit message and false for an unknown one or a value outside its type), then raises
        /// OnCommand with their values.
        /// </summary>
        public bool Run(IDictionary<string, string> parameters, IRunContext runContext)
        {
            var values = new Dictionary<IParameter, IParameterValue>();
            foreach (var pair in parameters ?? new Dictionary<string, string>())
            {
                var parameter = Children[pair.Key] as Parameter;
                string refusal = parameter == null ? $"no parameter {pair.Key}." : null;
                var value = parameter?.Parse(pair.Value, out refusal);
                if (refusal != null)
                {
                    Host.Audit(AuditLevel.Error, Device?.Name ?? Name, $"{Name} refused: {refusal}");
                    return false;
                }
                values[parameter] = value;
            }
            Host.Audit(AuditLevel.Command, Device?.Name ?? Name, $"{Name} {string.Join(" ", parameters?.Select(p => p.Key + "=" + p.Value) ?? new string[0])}".TrimEnd());
            OnCommand?.Invoke(new CommandEventArgs(this, runContext, new RetentionTime(0), values));
            return true;
        }
    }

    public class Struct : Symbol, IStruct
    {
        private readonly Device m_owner;
        // A struct groups properties like a form, so CollectProperties-style walks enter it.
        public Struct(Host host, Device owner, string name, string helpText) : base(host, name, helpText, SymbolType.Form) { m_owner = owner; }
        public IIntProperty CreateStandardProperty(StandardPropertyID id, ITypeInt type) => Add(new IntProperty(Host, m_owner, id.ToString(), null, type));
        public IDoubleProperty CreateStandardProperty(StandardPropertyID id, ITypeDouble type) => Add(new DoubleProperty(Host, m_owner, id.ToString(), null, type));
        public IProperty DefaultSetProperty { get; set; }
        public IProperty DefaultGetProperty { get; set; }
        private T Add<T>(T property) where T : Property { property.Parent = this; ChildList.Add(property); return property; }
    }

    public class Device : Symbol, IDevice, IAttributeDefinition
    {
        private readonly Dictionary<short, string> m_attributes = new Dictionary<short, string>();

        public Device(Host host, string name, string helpText, SymbolType type) : base(host, name, helpText, type) { }

        protected T Add<T>(T symbol) where T : Symbol { symbol.Parent = this; ChildList.Add(symbol); return symbol; }
        public IIntProperty CreateProperty(string name, string helpText, ITypeInt type) => Add(new IntProperty(Host, this, name, helpText, type));
        public IDoubleProperty CreateProperty(string name, string helpText, ITypeDouble type) => Add(new DoubleProperty(Host, this, name, helpText, type));
        public IStringProperty CreateProperty(string name, string helpText, ITypeString type) => Add(new StringProperty(Host, this, name, helpText, type));

        public IIntProperty CreateBooleanProperty(string name, string helpText, string falseName, string trueName)
        {
            var type = new TypeInt(0, 1);
            type.AddNamedValue(falseName, 0);
            type.AddNamedValue(trueName, 1);
            var property = CreateProperty(name, helpText, type);
            property.Writeable = true;
            return property;
        }

        public IIntProperty CreateStandardProperty(StandardPropertyID id, ITypeInt type) => CreateProperty(id.ToString(), null, type);
        public IDoubleProperty CreateStandardProperty(StandardPropertyID id, ITypeDouble type) => CreateProperty(id.ToString(), null, type);
        public IStringProperty CreateStandardProperty(StandardPropertyID id, ITypeString type) => CreateProperty(id.ToString(), null, type);
        public ICommand CreateCommand(string name, string helpText) => Add(new Command(Host, this, name, helpText, ChildList.Count()));
        public IStruct CreateStruct(string name, string helpText) => Add(new Struct(Host, this, name, helpText));
        public IInjectHandler CreateInjectHandler(ITypeDouble volumeType, ITypeInt positionType) => InjectHandler = new InjectHandler(this, volumeType, positionType);
        public InjectHandler InjectHandler { get; private set; }

        public ISymbolCollection ChildrenOfType(SymbolType type)
        {
            var list = new SymbolList();
            foreach (var symbol in Children.Where(s => s.Type == type)) list.Add(symbol);
            return list;
        }

        public void AuditMessage(AuditLevel level, string text) => Host.Audit(level, Name, text);
        public bool DelayTermination { get; set; }
        public int TerminationTimeout { get; set; }

        public event BroadcastEventHandler OnBroadcast;
        public event SetTimeTableEventHandler OnSetTimeTable;
        public event PreflightEventHandler OnTransferPreflightToRun;
        public event PreflightEventHandler OnPreflightEnd;
        public event SequencePreflightEventHandler OnSequenceStart;
        public event SequenceChangeEventHandler OnSequenceChange;
        public event SequencePreflightEventHandler OnSequenceEnd;
        public event SamplePreflightEventHandler OnBatchPreflightSample;
        public event BatchPreflightEventHandler OnBatchPreflightEnd;

        public void RaiseBroadcast(BroadcastEventArgs args) => OnBroadcast?.Invoke(args);
        public void RaiseSetTimeTable(SetTimeTableEventArgs args) => OnSetTimeTable?.Invoke(args);
        public void RaiseTransferPreflightToRun(PreflightEventArgs args) => OnTransferPreflightToRun?.Invoke(args);
        public void RaisePreflightEnd(PreflightEventArgs args) => OnPreflightEnd?.Invoke(args);
        public void RaiseSequenceStart(SequencePreflightEventArgs args) => OnSequenceStart?.Invoke(args);
        public void RaiseSequenceChange(SequencePreflightEventArgs oldArgs, SequencePreflightEventArgs newArgs) => OnSequenceChange?.Invoke(oldArgs, newArgs);
        public void RaiseSequenceEnd(SequencePreflightEventArgs args) => OnSequenceEnd?.Invoke(args);
        public void RaiseBatchPreflightSample(SamplePreflightEventArgs args) => OnBatchPreflightSample?.Invoke(args);
        public void RaiseBatchPreflightEnd(BatchPreflightEventArgs args) => OnBatchPreflightEnd?.Invoke(args);

        public void AddString(short id, string value) => m_attributes[id] = value;
        public string GetString(short id) => m_attributes.TryGetValue(id, out var value) ? value : null;
    }

    /// <summary>A 2D channel: keeps every data point the driver hands it.</summary>
    public class Channel : Device, IChannel
    {
        public Channel(Host host, string name, string helpText, ITypeDouble signalType) : base(host, name, helpText, SymbolType.Channel)
        {
            SignalType = signalType;
            AcquisitionOnCommand = CreateCommand("AcquisitionOn", "Starts data acquisition.");
            AcquisitionOffCommand = CreateCommand("AcquisitionOff", "Stops data acquisition.");
            AcquisitionStateProperty = CreateProperty("AcquisitionState", null, new TypeInt(0, 3));
            AcquisitionStateProperty.Update((int)AcquisitionState.Inactive);
            SignalFactorProperty = CreateProperty("SignalFactor", null, new TypeDouble(0, double.MaxValue, 6));
            TimeStepFactorProperty = CreateProperty("TimeStepFactor", null, new TypeInt(1, int.MaxValue));
            TimeStepDivisorProperty = CreateProperty("TimeStepDivisor", null, new TypeInt(1, int.MaxValue));
        }
        public ITypeDouble SignalType { get; }
        public IDevice Owner { get; private set; }
        public ICommand AcquisitionOnCommand { get; }
        public ICommand AcquisitionOffCommand { get; }
        public IIntProperty AcquisitionStateProperty { get; }
        public IDoubleProperty SignalFactorProperty { get; }
        public IIntProperty TimeStepFactorProperty { get; }
        public IIntProperty TimeStepDivisorProperty { get; }
        public bool NeedsIntegration { get; set; }
        public event DataFinishedEventHandler OnDataFinished;
        public void SetOwner(IDevice owner) => Owner = owner;
        public List<DataPointEx> Points { get; } = new List<DataPointEx>();
        public bool NoMoreDataReceived { get; private set; }
        public void UpdateDataEx(DataPointEx[] points) { lock (Points) Points.AddRange(points); }
        public void NoMoreData() => NoMoreDataReceived = true;
        public void RaiseDataFinished(double minutes) => OnDataFinished?.Invoke(new DataFinishedEventArgs(this, new RetentionTime(minutes)));
    }

    /// <summary>A spectrum channel: keeps every spectrum the driver hands it.</summary>
    public class PDAChannel : Channel, IPDAChannel
    {
        public PDAChannel(Host host, string name, string helpText, ITypeDouble signalType, ITypeDouble minType, ITypeDouble maxType, ITypeDouble bunchType)
            : base(host, name, helpText, signalType)
        {
            MinimumWavelengthProperty = CreateProperty("MinWavelength", null, minType);
            MaximumWavelengthProperty = CreateProperty("MaxWavelength", null, maxType);
            BunchWidthProperty = CreateProperty("BunchWidth", null, bunchType);
        }
        public IDoubleProperty MinimumWavelengthProperty { get; }
        public IDoubleProperty MaximumWavelengthProperty { get; }
        public IDoubleProperty BunchWidthProperty { get; }
        /// <summary>One absorbance unit in the integer units of the data: 10^precision of the signal type.</summary>
        public double OneAU => Math.Pow(10, SignalType.Precision);
        public List<int[]> Spectra { get; } = new List<int[]>();
        public void UpdateData(bool lastScan, int scanIndex, int[] points) { lock (Spectra) Spectra.Add(points); }
    }

    public class InjectHandler : IInjectHandler
    {
        private readonly Device m_device;
        public InjectHandler(Device device, ITypeDouble volumeType, ITypeInt positionType)
        {
            m_device = device;
            PositionProperty = device.CreateProperty("Position", null, positionType);
            PositionProperty.Writeable = true;
            VolumeProperty = device.CreateProperty("Volume", null, volumeType);
            InjectCommand = device.CreateCommand("Inject", "Injects a sample.");
            // The host's inject command takes the sample's position and volume.
            InjectCommand.AddParameter("Position", "Position of the sample.", positionType);
            InjectCommand.AddParameter("Volume", "Volume to inject.", volumeType);
        }
        public IIntProperty PositionProperty { get; }
        public IDoubleProperty VolumeProperty { get; }
        public ICommand InjectCommand { get; }
        public int InjectResponses { get; private set; }
        public void DeactivateSeparateInjectParameterInformationPosts() { }
        public void NotifyInjectResponse() { InjectResponses++; m_device.AuditMessage(AuditLevel.Message, "Inject response."); }
        public void UpdateDataTypes(ITypeDouble volumeType, ITypeInt positionType)
        {
            VolumeProperty.DataType = volumeType;
            PositionProperty.DataType = positionType;
        }
        public IRackLayoutDescriptionBuilder CreateRackLayoutDescriptionBuilder() => new RackLayoutBuilder();
    }

    /// <summary>Writes the rack layout as plain text, one line per tray, group and enumeration.</summary>
    public class RackLayoutBuilder : IRackLayoutDescriptionBuilder, ITray, ITubesGroup, IRectangular
    {
        private readonly StringBuilder m_text = new StringBuilder();
        public ITray AddTray(string name, int x, int y) { m_text.AppendLine($"Tray {name} at {x},{y}"); return this; }
        public void SetRectangularForm(int x, int y, int width, int height) => m_text.AppendLine($"  form {width}x{height}");
        public ITubesGroup AddTubesGroup() => this;
        public void SetEllipsoidForm(int width, int height) => m_text.AppendLine($"  tubes {width}x{height}");
        public IRectangular AddRectangle(int rows, int columns, int x, int y, int dx, int dy) { m_text.AppendLine($"  {rows} rows x {columns} columns"); return this; }
        public void AddEnumeration(EnumerationScheme scheme, string format, int step, int first) => m_text.AppendLine($"  numbered from {first} ({scheme})");
        public string Description => m_text.ToString();
    }

    public class MethodStage : IMethodStage
    {
        public MethodStage(string name) { DisplayStageName = InternalStageName = name; }
        public string DisplayStageName { get; }
        public string InternalStageName { get; }
    }

    public class RunContext : IRunContext
    {
        public bool IsExecution { get; set; }
        public bool IsManual { get; set; }
        public bool IsSample { get; set; }
        public bool IsStandAlone { get; set; }
        public bool IsPreExecCheck { get; set; }
        public IMethodStage CurrentMethodStage { get; set; } = new MethodStage("");
        public InstrumentMethodTypeID InstrumentMethodType { get; set; }
        public IProgramSteps ProgramSteps { get; set; }

        /// <summary>A user's direct command or property change.</summary>
        public static RunContext Manual() => new RunContext { IsExecution = true, IsManual = true, IsStandAlone = true };
    }
}
