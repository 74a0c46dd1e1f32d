// The start: plays the host's part for the driver and no more. It creates the stand-in host,
// constructs Driver, sets its Configuration from the file given on the command line, calls Init
// and then reads typed commands from stdin (plain text in, plain text out).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Mivotor.Chromeleon.StandIn;
using Mivotor.Chromeleon.Symbols;
using NationalInstruments.NI4882;
using TORSANO.PA800Plus;
using TORSANO.PA800PlusResources;

namespace PA800Plus.Example
{
    /// <summary>
    /// Drives the driver with typed lines. The first word of each line picks the action, and an
    /// exception from any action is printed without ending the loop.
    /// </summary>
    internal static class Program
    {
        private const string Help =
            "commands: connect | disconnect | run <command> [param=value ...] | set <property> <value> | " +
            "props | show [property] | audit | send <string> | wait <seconds> | exit";

        /// <summary>
        /// Returns 2 when there is not exactly one argument. Otherwise it returns 0 once the driver
        /// has exited.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: PA800Plus.Example <configuration.xml>   (example/sim-pda.xml, sim-uv.xml, sim-lif.xml, real-gpib1.xml)");
                return 2;
            }

            // The same configuration text feeds both the parser used for the real link and the
            // driver.
            var configuration = File.ReadAllText(args[0]);
            var parser = new ConfigurationParser(configuration);
            RealLink.Attach(parser);   // not simulated: the stand-in instrument answers at the configured address

            var host = new Host();
            // Configuration is set before Init, which builds the device and the channels read
            // next.
            var driver = new Driver { Configuration = configuration };
            driver.Init(host);
            // Only the first device is used. Commands look symbols up under it or under the
            // channels.
            var device = host.Devices[0];
            Console.WriteLine($"Init: device {device.Name}, {device.Children.Count()} symbols, channels: {string.Join(", ", host.Channels.Select(c => c.Name))}");
            Console.WriteLine(Help);

            // Number of audit entries already printed, so each "audit" prints only the entries
            // added since the previous one.
            int audited = 0;
            bool connected = false;   // the host disconnects a connected driver before it exits
            string line;
            // The loop ends at "exit" or when stdin runs out. At end of input it falls through to
            // the same shutdown below.
            while ((line = Console.ReadLine()) != null)
            {
                // Runs of spaces count as one separator, and a blank line is skipped.
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                try
                {
                    switch (words[0])
                    {
                        case "connect":
                            driver.Connect();
                            connected = true;
                            Console.WriteLine("connected");
                            break;
                        case "disconnect":
                            driver.Disconnect();
                            connected = false;
                            Console.WriteLine("disconnected");
                            break;
                        case "run":
                        {
                            // Find can return any kind of symbol. One that is missing or is not a
                            // Command is reported as "no command".
                            var command = Find(host, device, words.ElementAtOrDefault(1)) as Command;
                            if (command == null) { Console.WriteLine($"no command {words.ElementAtOrDefault(1)}"); break; }
                            // Each word after the command name is split at its first '=': "a=b=c"
                            // gives key a with value "b=c", and a bare "a" gives key a with an
                            // empty value. A repeated name makes ToDictionary throw, which is
                            // printed as an error.
                            var parameters = words.Skip(2).Select(w => w.Split(new[] { '=' }, 2))
                                .ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
                            Console.WriteLine(command.Run(parameters, RunContext.Manual()) ? "done" : "refused");
                            break;
                        }
                        case "set":
                        {
                            var property = Find(host, device, words.ElementAtOrDefault(1)) as Property;
                            if (property == null || words.Length < 3) { Console.WriteLine($"no property {words.ElementAtOrDefault(1)} or no value"); break; }
                            // The value is every word after the property name, joined by single
                            // spaces, so "set X two  words" passes "two words".
                            bool accepted = property.Set(string.Join(" ", words.Skip(2)), RunContext.Manual());
                            Console.WriteLine(accepted ? $"{property.Name} = {property.Text}" : "refused");
                            break;
                        }
                        case "props":
                        case "show":
                            // With a name, only that property is printed. Without one, the device
                            // tree is printed, then each channel's point count and its own tree.
                            if (words.Length > 1)
                            {
                                var property = Find(host, device, words[1]) as Property;
                                Console.WriteLine(property == null ? $"no property {words[1]}" : $"{words[1]} = {property.Text}");
                                break;
                            }
                            Show(device, "");
                            foreach (var channel in host.Channels)
                            {
                                Console.WriteLine($"channel {channel.Name}: {channel.Points.Count} points" +
                                                  (channel is PDAChannel pda ? $", {pda.Spectra.Count} spectra" : ""));
                                Show(channel, channel.Name + ".");
                            }
                            break;
                        case "audit":
                            var log = host.AuditSnapshot();
                            for (; audited < log.Length; audited++) Console.WriteLine(log[audited]);
                            break;
                        case "method": MethodCommand.Execute(device, words); break;
                        case "send":
                            // The rest of the line is sent as one string, and the driver's reply
                            // is printed.
                            driver.OnSendReceive(host, string.Join(" ", words.Skip(1)), out string reply);
                            Console.WriteLine(reply);
                            break;
                        case "wait":
                            // The argument is in seconds, parsed with the invariant culture, and
                            // defaults to 1 s. Only input is blocked: a method started by "method"
                            // keeps running on its own thread.
                            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words.ElementAtOrDefault(1) ?? "1", System.Globalization.CultureInfo.InvariantCulture)));
                            break;
                        case "editor": EditorCommand.Run(host, words.Skip(1).ToArray()); break;
                        case "exit":
                            // A connected driver is disconnected before Exit, the same order as at
                            // end of input below.
                            if (connected) driver.Disconnect();
                            driver.Exit();
                            Console.WriteLine("exited");
                            return 0;
                        default:
                            Console.WriteLine(Help);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"error: {e.Message}");
                }
            }

            if (connected) driver.Disconnect();
            driver.Exit();
            return 0;
        }

        /// <summary>A symbol by path: "Name", "Struct.Name" under the device, or "Channel.Name".</summary>
        private static ISymbol Find(Host host, Mivotor.Chromeleon.StandIn.Device device, string path)
        {
            // A null or empty path gives null.
            if (string.IsNullOrEmpty(path)) return null;
            var parts = path.Split('.');
            // The first part is tried as a channel name. If it matches, the walk starts at that
            // channel with the next part. Otherwise it starts at the device with all parts, so
            // "A.B" walks from the device to child A and then to A's child B.
            ISymbol symbol = host.Channels.FirstOrDefault(c => c.Name == parts[0]);
            int first = symbol == null ? 0 : 1;
            symbol = symbol ?? device;
            // The walk stops as soon as a lookup gives null.
            for (int i = first; symbol != null && i < parts.Length; i++) symbol = symbol.Children[parts[i]];
            return symbol;
        }

        /// <summary>
        /// Properties are printed with their text and a read-only mark, and structs recurse with
        /// their name added to the prefix. Commands are listed with their parameter names, and any
        /// other kind of symbol is skipped.
        /// </summary>
        private static void Show(ISymbol parent, string prefix)
        {
            foreach (var symbol in parent.Children)
            {
                switch (symbol)
                {
                    case Property property:
                        Console.WriteLine($"  {prefix}{property.Name} = {property.Text}{(property.Writeable ? "" : " (read-only)")}");
                        break;
                    case Struct group:
                        Show(group, prefix + group.Name + ".");
                        break;
                    case Command command:
                        Console.WriteLine($"  {prefix}{command.Name}({string.Join(", ", command.Children.Select(p => p.Name))})");
                        break;
                }
            }
        }
    }
}
