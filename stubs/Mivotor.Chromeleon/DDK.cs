// Stand-in for the host data system's driver API (Mivotor.Chromeleon.DDK): the members the project
// calls. The plain in-memory objects behind them are in StandIn.cs. Not the host's code; see README.
using System;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK
{
    /// <summary>Names the driver class the host loads.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DriverIDAttribute : Attribute
    {
        public DriverIDAttribute(string id) { ID = id; }
        public string ID { get; }
    }

    /// <summary>What the host calls on a driver.</summary>
    public interface IDriver
    {
        string Configuration { get; set; }
        void Init(IDDK cmDDK);
        void Exit();
        void Connect();
        void Disconnect();
    }

    /// <summary>A driver that answers text queries of the configuration dialog.</summary>
    public interface IDriverSendReceive
    {
        void OnSendReceive(IDDK cmDDK, string sendData, out string receiveData);
    }

    /// <summary>The host's side of one driver instance: creates devices, channels and data types.</summary>
    public interface IDDK
    {
        int InstrumentMap { get; }
        ITypeInt CreateInt(int minimum, int maximum);
        ITypeDouble CreateDouble(double minimum, double maximum, int precision);
        ITypeString CreateString(int maxLength);
        IDevice CreateDevice(string name, string helpText);
        IChannel CreateChannel(string name, string helpText, ITypeDouble signalType);
        IPDAChannel CreatePDAChannel(string name, string helpText, ITypeDouble signalType, ITypeDouble minType,
            ITypeDouble maxType, ITypeDouble bunchType, int maxDiodes, PDAWriteMode mode);
        /// <summary>The driver reports that it lost its instrument.</summary>
        void Disconnect();
    }
}

namespace Mivotor.Chromeleon.DDK.Extensions { internal static class Placeholder { } }
namespace Mivotor.Chromeleon.Symbols.Extensions
{
    /// <summary>A symbol that can carry attributes (e.g. 293, third-party data read by the editor).</summary>
    public interface IAttributeDefinition
    {
        void AddString(short id, string value);
        string GetString(short id);
    }
}
namespace Mivotor.Chromeleon.Exceptions { internal static class Placeholder { } }
namespace Mivotor.Chromeleon.Extensibility { internal static class Placeholder { } }
namespace Mivotor.Chromeleon.DDKApi { internal static class Placeholder { } }
namespace Mivotor.Chromeleon.Trees { internal static class Placeholder { } }
namespace Mivotor.XmlApi { internal static class Placeholder { } }
