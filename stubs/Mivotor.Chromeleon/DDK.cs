// Stand-in for the host data system's driver API (Mivotor.Chromeleon.DDK): the members the project
// calls, over a plain in-memory symbol tree. Not the host's code; see README.
using System.Collections.Generic;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK
{
    /// <summary>A named node of the symbol tree.</summary>
    public interface ISymbol
    {
        string Name { get; }
        ISymbolCollection Children { get; }
    }

    /// <summary>The children of a symbol, by name.</summary>
    public interface ISymbolCollection : IEnumerable<ISymbol>
    {
        ISymbol this[string name] { get; }
    }

    /// <summary>A value type that can carry named values.</summary>
    public interface IDataType { }

    public interface ITypeInt : IDataType
    {
        int Minimum { get; }
        int Maximum { get; }
        void AddNamedValue(string name, int value);
    }

    public interface IDDK
    {
        ITypeInt CreateInt(int minimum, int maximum);
    }

    public interface IProperty : ISymbol
    {
        object CustomData { get; set; }
    }

    public interface IParameter : ISymbol { }
    public interface IIntParameter : IParameter { }
    public interface IDoubleParameter : IParameter { }
    public interface IStringParameter : IParameter { }

    public interface ICommand : ISymbol { }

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
    public interface IProgramStep { }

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

    public interface IProgramSteps : IEnumerable<IProgramStep>
    {
        int Count { get; }
        IProgramStep this[int index] { get; }
    }
}
