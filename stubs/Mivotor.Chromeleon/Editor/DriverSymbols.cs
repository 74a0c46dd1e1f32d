// Stand-in for the host data system's link between a driver's symbols and the method editor: the
// client symbol tree ("Symbol Table" → device → properties, structs, commands, channels; plus the
// method-level Wait) read from the symbols a driver created (Mivotor.Chromeleon.Symbols). Attribute
// 293 of the device is what the editor reads as "ThirdPartyData". Not the host's code.
using System.Collections.Generic;
using System.Linq;
using Mivotor.Chromeleon.DDK.V2.Symbols.Client;
using D = Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.V2.Symbols.Client
{
    public static class DriverSymbols
    {
        /// <summary>The attribute a driver adds its configuration under.</summary>
        public const short ThirdPartyDataAttribute = 293;

        /// <summary>
        /// The symbol table for a device: the device (its channels joined under it, as the editor
        /// shows them) and the method-level Wait command.
        /// </summary>
        public static Symbol SymbolTable(D.IDevice device, IEnumerable<D.IChannel> channels)
        {
            var root = new Symbol("Symbol Table", SymbolType.Root);
            var dev = root.Add(new Symbol(device.Name, SymbolType.Device, device.HelpText));
            if (device is D.Extensions.IAttributeDefinition attributes)
            {
                dev.SetAttribute("ThirdPartyData", attributes.GetString(ThirdPartyDataAttribute));
            }
            AddChildren(dev, device);
            foreach (var channel in channels ?? Enumerable.Empty<D.IChannel>())
            {
                var ch = dev.Add(new ChannelSymbol(channel.Name, channel.HelpText, channel is D.IPDAChannel));
                if (channel is D.IPDAChannel) ch.EvaluationType = ChannelEvaluationType.Spectral;
                AddChildren(ch, channel);
            }
            var wait = root.Add(new CommandSymbol("Wait", "Waits until the condition is true."));
            wait.Add(new ParameterSymbol("Condition", new SymbolValueType(false), "The condition to wait for."));
            wait.Add(new ParameterSymbol("Timeout", new SymbolValueType(true) { Range = new NumericRange(0, 10000), DefaultUnit = "s" }, "Longest wait."));
            return root;
        }

        private static void AddChildren(Symbol parent, D.ISymbol symbol)
        {
            foreach (var child in symbol.Children)
            {
                var c = Client(child, symbol);
                if (c != null) parent.Add(c);
            }
        }

        private static Symbol Client(D.ISymbol symbol, D.ISymbol owner)
        {
            // A struct's set and get properties are its Nominal and Value, as the editor names them.
            string propertyName = owner is D.IStruct st
                ? (symbol == st.DefaultSetProperty ? "Nominal" : symbol == st.DefaultGetProperty ? "Value" : symbol.Name)
                : StandardNames.TryGetValue(symbol.Name, out var standard) ? standard : symbol.Name;
            switch (symbol)
            {
                case D.IIntProperty p:
                    return new PropertySymbol(propertyName, Type(p.DataType), () => p.Value, symbol.HelpText);
                case D.IDoubleProperty p:
                    return new PropertySymbol(propertyName, Type(p.DataType), () => p.Value, symbol.HelpText);
                case D.IStringProperty p:
                    return new PropertySymbol(propertyName, new SymbolValueType(false), () => p.Value, symbol.HelpText);
                case D.ICommand command:
                    // A channel's acquisition commands are the editor's AcqOn / AcqOff.
                    string name = owner is D.IChannel ch
                        ? (command == ch.AcquisitionOnCommand ? "AcqOn" : command == ch.AcquisitionOffCommand ? "AcqOff" : symbol.Name)
                        : symbol.Name;
                    var cmd = new CommandSymbol(name, symbol.HelpText);
                    foreach (var parameter in symbol.Children.OfType<D.IParameter>())
                    {
                        cmd.Add(new ParameterSymbol(parameter.Name, Type(parameter.ValueType), parameter.HelpText));
                    }
                    return cmd;
                case D.IStruct _:
                    var nest = new Symbol(symbol.Name, SymbolType.Nest, symbol.HelpText);
                    AddChildren(nest, symbol);
                    return nest;
                default:
                    return null;
            }
        }

        /// <summary>The editor's names of the host's standard properties (the driver side names them by StandardPropertyID).</summary>
        private static readonly Dictionary<string, string> StandardNames = new Dictionary<string, string>
        {
            { nameof(D.StandardPropertyID.CurrentWavelength), "Wavelength" },
            { nameof(D.StandardPropertyID.BandWidth), "Bandwidth" },
            { nameof(D.StandardPropertyID.TemperatureSetpoint), "Nominal" },
            { nameof(D.StandardPropertyID.Temperature), "Value" },
        };

        private static SymbolValueType Type(D.IDataType type)
        {
            switch (type)
            {
                case D.ITypeInt t:
                    var it = new SymbolValueType(true) { IsInteger = true, Range = new NumericRange(t.Minimum, t.Maximum), DefaultUnit = t.Unit ?? "" };
                    foreach (var n in t.NamedValues ?? Enumerable.Empty<D.INamedValue>()) it.Named.Add(new NamedValue(n.Name, n.Value));
                    if (t.EnforceLegalValues && t.LegalValues != null) it.Legal.AddRange(t.LegalValues.Select(v => (double)v));
                    return it;
                case D.ITypeDouble t:
                    var dt = new SymbolValueType(true) { DefaultUnit = t.Unit ?? "" };
                    if (t.Minimum.HasValue && t.Maximum.HasValue) dt.Range = new NumericRange(t.Minimum.Value, t.Maximum.Value);
                    if (t.EnforceLegalValues && t.LegalValues != null) dt.Legal.AddRange(t.LegalValues);
                    return dt;
                default:
                    return new SymbolValueType(false);
            }
        }
    }
}
