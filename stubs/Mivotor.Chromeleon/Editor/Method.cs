// Stand-in for the host data system's instrument method model as an editor plug-in sees it
// (Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor): an edit method with stages, time steps and
// property and command steps, kept in memory. Only the members the plug-in calls. Not the host's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Extensions;
using Mivotor.Chromeleon.DDK.V2.Symbols;
using Mivotor.Chromeleon.DDK.V2.Symbols.Client;

namespace Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor
{
    /// <summary>Stages of a separation method, in the order they run.</summary>
    public enum SeparationMethodStage { Prestart, MethodBlock, InstrumentConfiguration, MethodInitDirectCall, InjectPreparation, AcquisitionOn, Run, StopRun }

    public enum EditMode { New, Edit }

    /// <summary>A time in the method, in minutes.</summary>
    public struct MethodTime : IComparable<MethodTime>, IEquatable<MethodTime>
    {
        private readonly double m_minutes;
        private MethodTime(double minutes) { m_minutes = minutes; }
        public static MethodTime Zero => new MethodTime(0);
        public static MethodTime FromMinutes(double minutes) => new MethodTime(Math.Round(minutes, 6));
        public double Minutes => m_minutes;
        public int CompareTo(MethodTime other) => m_minutes.CompareTo(other.m_minutes);
        public bool Equals(MethodTime other) => m_minutes == other.m_minutes;
        public override bool Equals(object obj) => obj is MethodTime t && Equals(t);
        public override int GetHashCode() => m_minutes.GetHashCode();
        public override string ToString() => m_minutes.ToString("0.000", CultureInfo.CurrentCulture);
        public static bool operator ==(MethodTime a, MethodTime b) => a.m_minutes == b.m_minutes;
        public static bool operator !=(MethodTime a, MethodTime b) => a.m_minutes != b.m_minutes;
        public static bool operator <(MethodTime a, MethodTime b) => a.m_minutes < b.m_minutes;
        public static bool operator >(MethodTime a, MethodTime b) => a.m_minutes > b.m_minutes;
        public static bool operator <=(MethodTime a, MethodTime b) => a.m_minutes <= b.m_minutes;
        public static bool operator >=(MethodTime a, MethodTime b) => a.m_minutes >= b.m_minutes;
    }

    public interface IEditMethod
    {
        event EventHandler<MethodValidationArgs> MethodValidationEvent;
        StageCollection Stages { get; }
        ISymbol SymbolTable { get; }
        EditMode Mode { get; }
        bool IsDeviceViewSessionOpen { get; }
        /// <summary>A new step for a command (ICommandStep) or property (IPropertyStep), in no time step yet.</summary>
        ISymbolStep CreateStep(ISymbol symbol, IEditorComponent component);
        /// <summary>The Run stage's time step at this time, created when missing.</summary>
        ITimeStep GetOrCreateTimeStep(MethodTime time);
    }

    public interface IStage
    {
        string Name { get; }
        TimeStepCollection TimeSteps { get; }
    }

    public interface ITimeStep
    {
        MethodTime Time { get; }
        IStage Stage { get; }
        SymbolStepCollection SymbolSteps { get; }
    }

    public interface ISymbolStep
    {
        ISymbol Symbol { get; }
        ITimeStep TimeStep { get; }
        void Remove();
    }

    public interface IPropertyStep : ISymbolStep
    {
        ISymbolValue SymbolValue { get; }
        ValueExpression ValueExpression { get; }
    }

    public interface ICommandStep : ISymbolStep
    {
        IEnumerable<ICommandStepParameter> Parameters { get; }
        ParameterListExpression ParameterListExpression { get; }
    }

    public interface ICommandStepParameter
    {
        ISymbol Symbol { get; }
        string BindingValue { get; set; }
        ISymbolValue SymbolValue { get; }
    }

    public interface ISymbolValue
    {
        ISymbol Symbol { get; }
        /// <summary>The text the value is bound to: a value name, a number, or any text for text symbols.</summary>
        string BindingValue { get; set; }
        IEnumerable<string> Choices { get; }
    }

    public interface INumericSymbolValue : ISymbolValue, INotifyPropertyChanged
    {
        double? Value { get; set; }
        ConstraintError ConstraintError { get; }
    }

    /// <summary>An error a page attaches to a value (shown by the host's controls).</summary>
    public class ConstraintError
    {
        public string Message { get; private set; }
        public bool HasError => Message != null;
        public void SetError(string message) => Message = message;
        public void ResetError() => Message = null;
    }

    /// <summary>The value of a property step or command parameter.</summary>
    public class SymbolValue : INumericSymbolValue
    {
        private string m_binding;
        private double? m_value;
        public SymbolValue(ISymbol symbol) { Symbol = symbol; }
        public ISymbol Symbol { get; }
        public ConstraintError ConstraintError { get; } = new ConstraintError();
        public event PropertyChangedEventHandler PropertyChanged;
        private SymbolValueType Type => Symbol.ValueType as SymbolValueType;
        public IEnumerable<string> Choices => Symbol.ValueType?.UserInterfaceHelper.GetChoiceList(FormatInfo.DefaultFormat) ?? Enumerable.Empty<string>();

        public string BindingValue
        {
            get => m_binding;
            set
            {
                m_binding = value;
                if (Type != null && Type.IsNumeric) SetValue(Type.Parse(value));
                Changed(nameof(BindingValue));
            }
        }

        public double? Value
        {
            get => m_value;
            set
            {
                m_binding = value.HasValue && Type != null ? Type.Format(value.Value) : value?.ToString(CultureInfo.CurrentCulture);
                SetValue(value);
                Changed(nameof(BindingValue));
            }
        }

        private void SetValue(double? value)
        {
            if (m_value == value) return;
            m_value = value;
            Changed(nameof(Value));
        }

        private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        public override string ToString() => m_binding ?? "";
    }

    public class ExpressionValidationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    /// <summary>A property step's value as text.</summary>
    public class ValueExpression
    {
        private readonly ISymbolValue m_value;
        public ValueExpression(ISymbolValue value) { m_value = value; }
        public string Format(ExpressionFormatOptions options) => m_value.BindingValue ?? "";

        public ExpressionValidationResult Validate(string text, ExpressionParseOptions options)
        {
            var type = m_value.Symbol.ValueType as SymbolValueType;
            if (type == null || !type.IsNumeric) return new ExpressionValidationResult { Success = text != null };
            var d = type.Parse(text);
            bool ok = d.HasValue && type.Accepts(d.Value);
            return new ExpressionValidationResult { Success = ok, Message = ok ? null : $"'{text}' is not a valid value of {m_value.Symbol.Path}" };
        }

        public void Parse(string text, ExpressionParseOptions options)
        {
            if (!Validate(text, options).Success) throw new FormatException(Validate(text, options).Message);
            m_value.BindingValue = text;
        }
    }

    /// <summary>A command step's parameters as "Name=Value, Name=Value".</summary>
    public class ParameterListExpression
    {
        private readonly CommandStep m_step;
        public ParameterListExpression(CommandStep step) { m_step = step; }

        public string Format(bool onlyBound) => string.Join(", ", m_step.Parameters
            .Where(p => !onlyBound || !string.IsNullOrEmpty(p.BindingValue))
            .Select(p => p.Symbol.Name + "=" + p.BindingValue));

        public void Parse(string text, bool onlyBound)
        {
            var names = m_step.Parameters.Select(p => Regex.Escape(p.Symbol.Name));
            var matches = Regex.Matches(text ?? "", "(?:^|, )(" + string.Join("|", names) + ")=");
            for (int i = 0; i < matches.Count; i++)
            {
                int start = matches[i].Index + matches[i].Length;
                int end = i + 1 < matches.Count ? matches[i + 1].Index : text.Length;
                var name = matches[i].Groups[1].Value;
                m_step.Parameters.First(p => p.Symbol.Name == name).BindingValue = text.Substring(start, end - start);
            }
        }
    }

    public abstract class SymbolStep : ISymbolStep
    {
        protected SymbolStep(ISymbol symbol) { Symbol = symbol; }
        public ISymbol Symbol { get; }
        public ITimeStep TimeStep { get; internal set; }
        public void Remove() => (TimeStep?.SymbolSteps)?.Remove(this);
        public abstract string ValueText { get; }
        public override string ToString() => Symbol.Path + " " + ValueText;
    }

    public class PropertyStep : SymbolStep, IPropertyStep
    {
        public PropertyStep(ISymbol symbol) : base(symbol)
        {
            SymbolValue = new SymbolValue(symbol);
            ValueExpression = new ValueExpression(SymbolValue);
        }
        public ISymbolValue SymbolValue { get; }
        public ValueExpression ValueExpression { get; }
        public override string ValueText => "= " + SymbolValue.BindingValue;
    }

    public class CommandStepParameter : ICommandStepParameter
    {
        public CommandStepParameter(ISymbol symbol) { Symbol = symbol; SymbolValue = new SymbolValue(symbol); }
        public ISymbol Symbol { get; }
        public ISymbolValue SymbolValue { get; }
        public string BindingValue { get => SymbolValue.BindingValue; set => SymbolValue.BindingValue = value; }
    }

    public class CommandStep : SymbolStep, ICommandStep
    {
        private readonly List<ICommandStepParameter> m_parameters;
        public CommandStep(ISymbol symbol) : base(symbol)
        {
            m_parameters = symbol.Children.Select(c => (ICommandStepParameter)new CommandStepParameter(c)).ToList();
            ParameterListExpression = new ParameterListExpression(this);
        }
        public IEnumerable<ICommandStepParameter> Parameters => m_parameters;
        public ParameterListExpression ParameterListExpression { get; }
        public override string ValueText => ParameterListExpression.Format(true);
    }

    public class SymbolStepCollection : IEnumerable<ISymbolStep>
    {
        private readonly List<ISymbolStep> m_steps = new List<ISymbolStep>();
        private readonly TimeStep m_owner;
        internal SymbolStepCollection(TimeStep owner) { m_owner = owner; }
        public int Count => m_steps.Count;
        public ISymbolStep this[int index] => m_steps[index];
        public void Add(ISymbolStep step) => Insert(m_steps.Count, step);

        public void Insert(int index, ISymbolStep step)
        {
            var s = (SymbolStep)step;
            if (s.TimeStep != null && s.TimeStep != m_owner) s.Remove();
            m_steps.Insert(index, step);
            s.TimeStep = m_owner;
        }

        public int IndexOf(ISymbolStep step) => m_steps.IndexOf(step);
        public bool Contains(ISymbolStep step) => m_steps.Contains(step);

        internal void Remove(SymbolStep step)
        {
            int i = m_steps.LastIndexOf(step);
            if (i < 0) return;
            m_steps.RemoveAt(i);
            if (!m_steps.Contains(step)) step.TimeStep = null;
        }

        public IEnumerator<ISymbolStep> GetEnumerator() => m_steps.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TimeStep : ITimeStep
    {
        internal TimeStep(Stage stage, MethodTime time) { Stage = stage; Time = time; SymbolSteps = new SymbolStepCollection(this); }
        public MethodTime Time { get; }
        public IStage Stage { get; }
        public SymbolStepCollection SymbolSteps { get; }
    }

    public class TimeStepCollection : IEnumerable<ITimeStep>
    {
        private readonly List<ITimeStep> m_steps = new List<ITimeStep>();
        private readonly Stage m_stage;
        internal TimeStepCollection(Stage stage) { m_stage = stage; }
        public int Count => m_steps.Count;
        public ITimeStep this[int index] => m_steps[index];
        public int IndexOf(ITimeStep step) => m_steps.IndexOf(step);
        public bool Contains(ITimeStep step) => m_steps.Contains(step);

        public ITimeStep Insert(int index, MethodTime time)
        {
            var step = new TimeStep(m_stage, time);
            m_steps.Insert(index, step);
            return step;
        }

        /// <summary>The time step at this time, inserted in time order when missing.</summary>
        public ITimeStep GetOrCreate(MethodTime time)
        {
            var found = m_steps.FirstOrDefault(t => t.Time == time);
            if (found != null) return found;
            int index = m_steps.TakeWhile(t => t.Time < time).Count();
            return Insert(index, time);
        }

        public IEnumerator<ITimeStep> GetEnumerator() => m_steps.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Stage : IStage
    {
        internal Stage(SeparationMethodStage kind) { Kind = kind; TimeSteps = new TimeStepCollection(this); }
        public SeparationMethodStage Kind { get; }
        public string Name => Kind.ToString();
        public TimeStepCollection TimeSteps { get; }
    }

    /// <summary>The method's stages, enumerated in the order they run.</summary>
    public class StageCollection : IEnumerable<IStage>
    {
        private readonly SortedDictionary<SeparationMethodStage, Stage> m_stages = new SortedDictionary<SeparationMethodStage, Stage>();
        public IStage GetStage(SeparationMethodStage stage) => GetStage(stage, false);

        public IStage GetStage(SeparationMethodStage stage, bool create)
        {
            if (!m_stages.TryGetValue(stage, out var s) && create) m_stages[stage] = s = new Stage(stage);
            return s;
        }

        public IEnumerator<IStage> GetEnumerator() => m_stages.Values.Cast<IStage>().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The method being edited. A new method has the stages every separation method has (instrument
    /// configuration, inject preparation and Run at 0, StopRun at the run time), no steps.
    /// </summary>
    public class EditMethod : IEditMethod, IEditMethodExtensions, IRuntimeEditor
    {
        public EditMethod(ISymbol symbolTable, MethodTime runTime, EditMode mode = EditMode.Edit)
        {
            SymbolTable = symbolTable;
            CurrentRunTime = runTime;
            Mode = mode;
            Stages.GetStage(SeparationMethodStage.InstrumentConfiguration, true).TimeSteps.Insert(0, MethodTime.Zero);
            Stages.GetStage(SeparationMethodStage.InjectPreparation, true).TimeSteps.Insert(0, MethodTime.Zero);
            Stages.GetStage(SeparationMethodStage.Run, true).TimeSteps.Insert(0, MethodTime.Zero);
            Stages.GetStage(SeparationMethodStage.StopRun, true).TimeSteps.Insert(0, runTime);
        }

        public event EventHandler<MethodValidationArgs> MethodValidationEvent;
        public StageCollection Stages { get; } = new StageCollection();
        public ISymbol SymbolTable { get; }
        public EditMode Mode { get; }
        public bool IsDeviceViewSessionOpen { get; set; }
        public IRuntimeEditor RuntimeEditor => this;
        /// <summary>The run time (the time of the StopRun stage).</summary>
        public MethodTime CurrentRunTime { get; set; }

        public ISymbolStep CreateStep(ISymbol symbol, IEditorComponent component) =>
            symbol is ICommand ? new CommandStep(symbol) : (ISymbolStep)new PropertyStep(symbol);

        public ITimeStep GetOrCreateTimeStep(MethodTime time) => Stages.GetStage(SeparationMethodStage.Run, true).TimeSteps.GetOrCreate(time);

        /// <summary>Every step of every stage, in order.</summary>
        public IEnumerable<ISymbolStep> AllSteps => Stages.SelectMany(s => s.TimeSteps).SelectMany(t => t.SymbolSteps);

        /// <summary>The property step of this symbol path in the stage, or null.</summary>
        public IPropertyStep FindPropertyStep(string path, SeparationMethodStage stage = SeparationMethodStage.InstrumentConfiguration) =>
            Stages.GetStage(stage)?.TimeSteps.SelectMany(t => t.SymbolSteps).OfType<IPropertyStep>().LastOrDefault(s => s.Symbol.Path == path);

        /// <summary>The property step of this symbol in the instrument configuration, created with the symbol's current value when missing.</summary>
        public IPropertyStep GetOrCreatePropertyStep(ISymbol symbol, IEditorComponent component)
        {
            var step = FindPropertyStep(symbol.Path);
            if (step != null) return step;
            step = (IPropertyStep)CreateStep(symbol, component);
            if (symbol is INumericProperty p && p.Value.HasValue) ((INumericSymbolValue)step.SymbolValue).Value = p.Value;
            else if (symbol is PropertySymbol ps) step.SymbolValue.BindingValue = ps.OnlineValue?.ToString();
            Stages.GetStage(SeparationMethodStage.InstrumentConfiguration, true).TimeSteps.GetOrCreate(MethodTime.Zero).SymbolSteps.Add(step);
            return step;
        }

        /// <summary>Asks every subscriber (the pages) to check the method; the sender is this method.</summary>
        public MethodValidationArgs Validate()
        {
            var args = new MethodValidationArgs();
            MethodValidationEvent?.Invoke(this, args);
            return args;
        }

        /// <summary>The method as text: one line per step with stage and time.</summary>
        public string Print()
        {
            var sb = new StringBuilder();
            foreach (var stage in Stages)
                foreach (var time in stage.TimeSteps)
                    foreach (var step in time.SymbolSteps)
                        sb.AppendLine($"{stage.Name,-24} {time.Time,8}  {step}");
            return sb.ToString();
        }
    }
}
