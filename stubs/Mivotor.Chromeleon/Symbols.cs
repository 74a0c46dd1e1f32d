// Stand-in for the host data system's symbol API (Mivotor.Chromeleon.Symbols): the members the
// project calls, over a plain in-memory symbol tree. Not the host's code; see README.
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
}
