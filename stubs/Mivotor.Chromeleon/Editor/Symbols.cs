// Stand-in for the host data system's editor-side symbol API (Mivotor.Chromeleon.DDK.V2.Symbols and
// .Symbols.Client): the client symbols a method editor plug-in sees, a plain in-memory tree (built from
// the driver's symbols by DriverSymbols). Only the members the plug-in calls. Not the host's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Mivotor.Chromeleon.DDK.V2.Symbols
{
    public enum AttributeCategory { User, System }

    /// <summary>How numbers are formatted for the user.</summary>
    public class FormatInfo
    {
        public static FormatInfo DefaultFormat { get; } = new FormatInfo();
        public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;
    }

    public enum ExpressionFormatOptions { Full, Short }
    public enum ExpressionParseOptions { Full, Short }
}

namespace Mivotor.Chromeleon.DDK.V2.Symbols.Client
{
    public enum SymbolType { Root, Device, Property, NumericProperty, Command, Parameter, Channel, NumericChannel, Nest, Module }

    public enum ChannelEvaluationType { Normal, LabelReceiver, Spectral, EvaluationChannel, MultipleWavelength, ManualChannel }

    public interface ISymbol
    {
        string Name { get; }
        string Path { get; }
        string HelpText { get; }
        ISymbol Parent { get; }
        SymbolType Type { get; }
        ISymbolCollection Children { get; }
        /// <summary>A child by name or by dotted path below this symbol; null when absent.</summary>
        ISymbol Child(string name);
        ISymbolCollection ChildrenOfType(SymbolType type);
        string GetAttribute(AttributeCategory category, string name);
        IValueType ValueType { get; }
    }

    public interface ISymbolCollection : IEnumerable<ISymbol>
    {
        ISymbol this[string name] { get; }
        int Count { get; }
    }

    public interface IChannel : ISymbol
    {
        ChannelEvaluationType EvaluationType { get; }
        bool Is3DChannel { get; }
    }

    public interface ICommand : ISymbol { }
    public interface IProperty : ISymbol { }
    public interface IParameter : ISymbol { }

    public interface INumericProperty : IProperty
    {
        /// <summary>The value the symbol has now (the driver's current value).</summary>
        double? Value { get; }
        object OnlineValue { get; }
        ITypeNumeric DataType { get; }
    }

    public interface INumericParameter : IParameter
    {
        ITypeNumeric DataType { get; }
    }

    public interface IUserInterfaceHelper
    {
        IEnumerable<string> GetChoiceList(FormatInfo format);
    }

    /// <summary>The value type of a symbol: choices the user may pick (may be none).</summary>
    public interface IValueType
    {
        IUserInterfaceHelper UserInterfaceHelper { get; }
    }

    public interface ITypeNumeric : IValueType
    {
        /// <summary>Null when unbounded.</summary>
        NumericRange Range { get; }
        string DefaultUnit { get; }
        IEnumerable<NamedValue> DiscreteValues { get; }
        IEnumerable<NamedValue> NamedValues { get; }
    }

    public class NumericRange
    {
        public NumericRange(double minimum, double maximum) { Minimum = minimum; Maximum = maximum; }
        public double Minimum { get; }
        public double Maximum { get; }
    }

    public class NamedValue
    {
        public NamedValue(string name, double value) { Name = name; Value = value; }
        public string Name { get; }
        public double Value { get; }
    }

    /// <summary>A value type: text, or a number with range, unit, legal values and value names.</summary>
    public class SymbolValueType : ITypeNumeric, IUserInterfaceHelper
    {
        public SymbolValueType(bool numeric) { IsNumeric = numeric; }
        public bool IsNumeric { get; }
        public bool IsInteger { get; set; }
        public NumericRange Range { get; set; }
        public string DefaultUnit { get; set; } = "";
        public List<NamedValue> Named { get; } = new List<NamedValue>();
        public List<double> Legal { get; } = new List<double>();
        public IEnumerable<NamedValue> NamedValues => Named;
        public IEnumerable<NamedValue> DiscreteValues => Legal.Count > 0 ? Legal.Select(v => new NamedValue(Format(v), v)) : Named;
        public IUserInterfaceHelper UserInterfaceHelper => this;
        public IEnumerable<string> GetChoiceList(FormatInfo format) => Named.Select(n => n.Name);

        public string Format(double value)
        {
            var named = Named.FirstOrDefault(n => n.Value == value);
            return named != null ? named.Name : value.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>Reads a value name or a number in the current culture; null when neither.</summary>
        public double? Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var named = Named.FirstOrDefault(n => string.Equals(n.Name, text.Trim(), StringComparison.OrdinalIgnoreCase));
            if (named != null) return named.Value;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double d) ? d : (double?)null;
        }

        /// <summary>True when the value lies in the range and, if legal values or names restrict it, is one of them.</summary>
        public bool Accepts(double value)
        {
            if (Range != null && (value < Range.Minimum || value > Range.Maximum)) return false;
            if (Legal.Count > 0) return Legal.Contains(value);
            if (IsInteger && Math.Abs(value - Math.Round(value)) > 1e-9) return false;
            return true;
        }
    }

    public class SymbolCollection : ISymbolCollection
    {
        private readonly List<ISymbol> m_items;
        public SymbolCollection(IEnumerable<ISymbol> items) { m_items = items.ToList(); }
        public ISymbol this[string name] => m_items.FirstOrDefault(s => s.Name == name) ?? throw new KeyNotFoundException(name);
        public int Count => m_items.Count;
        public IEnumerator<ISymbol> GetEnumerator() => m_items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A node of the client symbol tree.</summary>
    public class Symbol : ISymbol
    {
        private readonly List<ISymbol> m_children = new List<ISymbol>();
        private readonly Dictionary<string, string> m_attributes = new Dictionary<string, string>();

        public Symbol(string name, SymbolType type, string helpText = "") { Name = name; Type = type; HelpText = helpText ?? ""; }

        public string Name { get; }
        public SymbolType Type { get; }
        public string HelpText { get; set; }
        public ISymbol Parent { get; private set; }
        public IValueType ValueType { get; set; }

        /// <summary>Dotted from the device down; the root ("Symbol Table") is not part of it.</summary>
        public string Path => Parent == null || Parent.Type == SymbolType.Root ? Name : Parent.Path + "." + Name;

        public ISymbolCollection Children => new SymbolCollection(m_children);

        public T Add<T>(T child) where T : Symbol
        {
            child.Parent = this;
            m_children.Add(child);
            return child;
        }

        public ISymbol Child(string name)
        {
            ISymbol current = this;
            foreach (var part in name.Split('.'))
            {
                current = current?.Children.FirstOrDefault(c => c.Name == part);
            }
            return current;
        }

        /// <summary>Channel and NumericChannel both list 2D channels; NumericChannel leaves 3D ones out.</summary>
        public ISymbolCollection ChildrenOfType(SymbolType type) => new SymbolCollection(m_children.Where(c =>
            c.Type == type || (type == SymbolType.NumericChannel && c is IChannel ch && !ch.Is3DChannel)));

        public void SetAttribute(string name, string value) => m_attributes[name] = value;
        public string GetAttribute(AttributeCategory category, string name) => m_attributes.TryGetValue(name, out var v) ? v : null;
        public override string ToString() => Path;
    }

    public class CommandSymbol : Symbol, ICommand
    {
        public CommandSymbol(string name, string helpText = "") : base(name, SymbolType.Command, helpText) { }
    }

    /// <summary>A command parameter; numeric when its value type is.</summary>
    public class ParameterSymbol : Symbol, INumericParameter
    {
        public ParameterSymbol(string name, SymbolValueType type, string helpText = "") : base(name, SymbolType.Parameter, helpText) { ValueType = type; }
        public ITypeNumeric DataType => (ITypeNumeric)ValueType;
        public bool Required { get; set; }
    }

    /// <summary>A property; its value is read through a delegate (the driver's current value).</summary>
    public class PropertySymbol : Symbol, INumericProperty
    {
        public PropertySymbol(string name, SymbolValueType type, Func<object> value, string helpText = "")
            : base(name, type.IsNumeric ? SymbolType.NumericProperty : SymbolType.Property, helpText)
        {
            ValueType = type;
            m_value = value;
        }
        private readonly Func<object> m_value;
        public ITypeNumeric DataType => (ITypeNumeric)ValueType;
        public object OnlineValue => m_value?.Invoke();
        public double? Value
        {
            get
            {
                var v = OnlineValue;
                if (v == null || !((SymbolValueType)ValueType).IsNumeric) return null;
                try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch (FormatException) { return null; }
            }
        }
    }

    public class ChannelSymbol : Symbol, IChannel
    {
        public ChannelSymbol(string name, string helpText = "", bool is3D = false) : base(name, SymbolType.Channel, helpText) { Is3DChannel = is3D; }
        public ChannelEvaluationType EvaluationType { get; set; } = ChannelEvaluationType.Normal;
        public bool Is3DChannel { get; }
    }
}
