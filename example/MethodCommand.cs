// The example host's "method" command: reads an instrument method file and runs it on the driver's
// device for one or more samples, as the host does (stubs/Mivotor.Chromeleon/MethodRun.cs), on a
// thread of its own so that the user can go on typing (e.g. "method abort").
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Mivotor.Chromeleon.StandIn;

namespace PA800Plus.Example
{
    internal static class MethodCommand
    {
        private const string Usage = "method <file> [sample positions, e.g. SI:A1 SI:A2 ...] | method wait | method abort";
        private static MethodRun s_run;
        private static Thread s_thread;

        private static bool Running => s_thread != null && s_thread.IsAlive;

        internal static void Execute(Device device, string[] words)
        {
            switch (words.ElementAtOrDefault(1))
            {
                case null:
                    Console.WriteLine(Usage);
                    Console.WriteLine(Running ? "a method is running" : "no method is running");
                    return;
                case "abort":
                    if (Running) s_run.Abort();
                    Console.WriteLine(Running ? "method: abort" : "no method is running");
                    return;
                case "wait":
                    s_thread?.Join();
                    return;
            }
            if (Running)
            {
                Console.WriteLine("a method is running; 'method abort' aborts it");
                return;
            }
            var method = InstrumentMethod.Read(device, File.ReadAllLines(words[1]));
            var positions = words.Skip(2).DefaultIfEmpty("SI:A1").ToList();
            s_run = new MethodRun(device, method, positions) { Report = line => Console.WriteLine("method: " + line) };
            Console.WriteLine($"method {Path.GetFileName(words[1])}: {method.Steps.Count} steps, samples at {string.Join(" ", positions)}");
            s_thread = new Thread(() =>
            {
                try { s_run.Run(); }
                catch (Exception e) { Console.WriteLine($"method: error: {e.Message}"); }
            }) { Name = "Method run", IsBackground = true };
            s_thread.Start();
        }
    }
}
