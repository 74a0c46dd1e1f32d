// Stand-in for the host data system's instrument-method run: the program steps of a method, the
// samples of a sequence with their preflight objects, and the host's part of running them on the
// driver's device: sequence start, batch preflight, preflight end, transfer preflight to run, the
// method-stage broadcasts, the inject through the inject handler, channel acquisition on/off and run
// end. Plain in-memory objects over StandIn.cs. Not the host's code; see README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.StandIn
{
    public class ProgramSteps : List<IProgramStep>, IProgramSteps { }

    public class PropertyStep : IPropertyAssignmentStep
    {
        public PropertyStep(double minutes, Property property, string text, IPropertyValue value)
        { Retention = new RetentionTime(minutes); Property = property; Text = text; Value = value; }
        public RetentionTime Retention { get; }
        public IProperty Property { get; }
        public IPropertyValue Value { get; }
        public string Text { get; }
    }

    public class CommandStep : ICommandStep
    {
        private readonly Dictionary<IParameter, IParameterValue> m_values;
        public CommandStep(double minutes, Command command, IDictionary<string, string> texts, Dictionary<IParameter, IParameterValue> values)
        { Retention = new RetentionTime(minutes); Command = command; Texts = texts; m_values = values; }
        public RetentionTime Retention { get; }
        public ICommand Command { get; }
        public IDictionary<string, string> Texts { get; }
        public IParameterValue ParameterValue(IParameter parameter) =>
            parameter != null && m_values.TryGetValue(parameter, out var value) ? value : null;
    }

    public class CustomVariable : ICustomVariable
    {
        public string Name { get; set; }
        public CustomVariableType Type { get; set; }
        public double? Number { get; set; }
        public string Text { get; set; }
    }

    public class SamplePreflight : ISamplePreflight
    {
        public int Number { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string Position { get; set; }
        public SampleType SampleType { get; set; }
        public IRunContext RunContext { get; set; }
        public List<ICustomVariable> CustomInjectionVariables { get; } = new List<ICustomVariable>();
    }

    public class SequencePreflight : ISequencePreflight { public ISamplePreflight RunningSample { get; set; } }

    public class BatchPreflight : IBatchPreflight
    {
        public IList<ISamplePreflight> Entries { get; } = new List<ISamplePreflight>();
        public bool UpdatesWanted { get; set; }
    }

    /// <summary>
    /// An instrument method read from plain text, one timed step a line ("#" starts a comment):
    /// <c>minutes property = value</c>, <c>minutes command [parameter=value ...]</c>, or
    /// <c>minutes channel.AcquisitionOn|AcquisitionOff</c>. A property or command is named as under
    /// the device ("Struct.Property") or under a channel ("Channel.Property"). The steps before the
    /// inject handler's Inject command set the instrument up, the Inject step injects, the steps after
    /// it run at their times from the injection on.
    /// </summary>
    public class InstrumentMethod
    {
        public ProgramSteps Steps { get; } = new ProgramSteps();
        public int InjectIndex { get; private set; } = -1;

        public static InstrumentMethod Read(Device device, IEnumerable<string> lines)
        {
            var method = new InstrumentMethod();
            int number = 0;
            foreach (var raw in lines)
            {
                number++;
                var line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (!double.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var minutes) || words.Count < 2)
                    throw new FormatException($"line {number}: expected '<minutes> <property or command> ...'");
                // "name=value" and "name = value" both assign a property.
                if (words[1].Contains("=") && !words[1].EndsWith("=")) words.InsertRange(2, new[] { "=", words[1].Substring(words[1].IndexOf('=') + 1) });
                var name = words[1].Split('=')[0];
                var symbol = Find(device, name) ?? throw new FormatException($"line {number}: no property or command {name}");
                string refusal;
                if (words.Count > 2 && words[2] == "=")
                {
                    var text = string.Join(" ", words.Skip(3));
                    var property = symbol as Property ?? throw new FormatException($"line {number}: {name} is not a property");
                    IPropertyValue value;
                    switch (property)
                    {
                        case IntProperty p: value = new IntValue(((TypeInt)p.DataType).Parse(text, out refusal)); break;
                        case DoubleProperty p: value = new DoubleValue(((TypeDouble)p.DataType).Parse(text, out refusal)); break;
                        default: value = new StringValue(text); refusal = null; break;
                    }
                    if (refusal != null) throw new FormatException($"line {number}: {name} = {text}: {refusal}");
                    method.Steps.Add(new PropertyStep(minutes, property, text, value));
                    continue;
                }
                var command = symbol as Command ?? throw new FormatException($"line {number}: {name} is not a command");
                var texts = new Dictionary<string, string>();
                var values = new Dictionary<IParameter, IParameterValue>();
                foreach (var pair in words.Skip(2).Select(w => w.Split(new[] { '=' }, 2)))
                {
                    var parameter = command.Children[pair[0]] as Parameter ?? throw new FormatException($"line {number}: {name} has no parameter {pair[0]}");
                    var value = parameter.Parse(pair.Length > 1 ? pair[1] : "", out refusal);
                    if (refusal != null) throw new FormatException($"line {number}: {pair[0]}: {refusal}");
                    texts[pair[0]] = pair.Length > 1 ? pair[1] : "";
                    values[parameter] = value;
                }
                if (method.InjectIndex < 0 && device.InjectHandler != null && command == device.InjectHandler.InjectCommand)
                    method.InjectIndex = method.Steps.Count;
                method.Steps.Add(new CommandStep(minutes, command, texts, values));
            }
            return method;
        }

        /// <summary>A symbol by path: "Channel.Name" under a channel, else "Name" or "Struct.Name" under the device.</summary>
        public static ISymbol Find(Device device, string path)
        {
            var parts = path.Split('.');
            ISymbol symbol = device.Host.Channels.FirstOrDefault(c => c.Name == parts[0]);
            int first = symbol == null ? 0 : 1;
            symbol = symbol ?? device;
            for (int i = first; symbol != null && i < parts.Length; i++) symbol = symbol.Children[parts[i]];
            return symbol;
        }
    }

    /// <summary>
    /// The host's run of one method over a sequence of samples. The host runs unattended here: a
    /// preflight that reports a warning, an error or an abort stops the batch (a user would have to
    /// confirm it). Progress goes to <see cref="Report"/>.
    /// </summary>
    public class MethodRun
    {
        private readonly Host m_host;
        private readonly Device m_device;
        private readonly InstrumentMethod m_method;
        private readonly List<SamplePreflight> m_samples = new List<SamplePreflight>();
        private readonly HashSet<Channel> m_acquiring = new HashSet<Channel>();
        private readonly ManualResetEvent m_aborted = new ManualResetEvent(false);
        private SequencePreflight m_sequence;
        private DateTime m_start = DateTime.UtcNow;

        public MethodRun(Device device, InstrumentMethod method, IEnumerable<string> samplePositions)
        {
            m_host = device.Host; m_device = device; m_method = method;
            foreach (var position in samplePositions)
            {
                int number = m_samples.Count + 1;
                m_samples.Add(new SamplePreflight
                {
                    Number = number, ID = "S" + number, Name = "Sample " + number, Position = position,
                    RunContext = new RunContext
                    {
                        IsSample = true, IsPreExecCheck = true, ProgramSteps = method.Steps,
                        InstrumentMethodType = InstrumentMethodTypeID.InstrumentMethod,
                    },
                });
            }
        }

        public IReadOnlyList<SamplePreflight> Samples => m_samples;
        public Action<string> Report { get; set; } = _ => { };
        /// <summary>Longest wait for the instrument (ready, inject response, end of data).</summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(5);
        /// <summary>The run context of the sample being executed (stage, steps).</summary>
        public RunContext Execution { get; private set; }
        public bool Aborted => m_aborted.WaitOne(0);

        /// <summary>The whole sequence: preflight of the batch, then each sample. False when stopped.</summary>
        public bool Run()
        {
            bool ok = StartSequence() && BatchPreflight();
            for (int i = 0; ok && i < m_samples.Count; i++)
                ok = PreflightEnd(m_samples[i]) && TransferPreflightToRun(m_samples[i]) && Execute(m_samples[i]);
            m_device.RaiseSequenceEnd(new SequencePreflightEventArgs(m_sequence));
            Report(ok ? "sequence finished" : "sequence stopped");
            return ok;
        }

        public bool StartSequence()
        {
            m_sequence = new SequencePreflight { RunningSample = m_samples.FirstOrDefault() };
            m_device.RaiseSequenceStart(new SequencePreflightEventArgs(m_sequence));
            return m_samples.Count > 0;
        }

        public bool BatchPreflight()
        {
            int audited = m_host.AuditSnapshot().Length;
            var batch = new BatchPreflight();
            foreach (var sample in m_samples)
            {
                m_device.RaiseBatchPreflightSample(new SamplePreflightEventArgs(sample));
                batch.Entries.Add(sample);
            }
            m_device.RaiseBatchPreflightEnd(new BatchPreflightEventArgs(batch));
            return Checked("batch preflight", audited);
        }

        /// <summary>The pre-execution check of one sample; makes it the running sample.</summary>
        public bool PreflightEnd(SamplePreflight sample)
        {
            if (m_sequence.RunningSample != sample)
            {
                var old = m_sequence;
                m_sequence = new SequencePreflight { RunningSample = sample };
                m_device.RaiseSequenceChange(new SequencePreflightEventArgs(old), new SequencePreflightEventArgs(m_sequence));
            }
            int audited = m_host.AuditSnapshot().Length;
            var args = new PreflightEventArgs(sample.RunContext);
            m_device.RaisePreflightEnd(args);
            return Checked($"preflight of sample {sample.Number}", audited) && args.Result.Successful;
        }

        public bool TransferPreflightToRun(SamplePreflight sample)
        {
            m_device.RaiseTransferPreflightToRun(new PreflightEventArgs(sample.RunContext));
            Report($"sample {sample.Number}: method transferred, Ready = {Property<IntProperty>("Ready").Text}");
            return true;
        }

        /// <summary>Executes the method for one sample, stage by stage.</summary>
        public bool Execute(SamplePreflight sample)
        {
            Execution = new RunContext
            {
                IsExecution = true, IsSample = true, ProgramSteps = m_method.Steps,
                InstrumentMethodType = InstrumentMethodTypeID.InstrumentMethod,
            };
            var steps = m_method.Steps;
            int inject = m_method.InjectIndex;
            Stage("InstrumentSetup");
            for (int i = 0; i < inject; i++) Do(steps[i]);
            if (inject >= 0)
            {
                Stage("InjectPreparation");
                var ready = Property<IntProperty>("Ready");
                if (!Wait(() => ready.Value == 1, "Ready")) return Stop(sample);
                Report($"sample {sample.Number}: Ready = {ready.Text}");
                Stage("Inject");
                int responses = m_device.InjectHandler.InjectResponses;
                var step = (CommandStep)steps[inject];
                var texts = new Dictionary<string, string>(step.Texts) { ["Position"] = sample.Position, ["Volume"] = "1" };
                if (!((Command)step.Command).Run(texts, Execution)) return Stop(sample);
                if (!Wait(() => m_device.InjectHandler.InjectResponses > responses, "inject response")) return Stop(sample);
                Report($"sample {sample.Number}: injected from {sample.Position}");
            }
            Stage("StartRun");
            m_start = DateTime.UtcNow;
            var before = m_host.Channels.ToDictionary(c => c, c => c is PDAChannel p ? p.Spectra.Count : c.Points.Count);
            double end = 0;
            for (int i = inject + 1; i < steps.Count; i++)
            {
                end = Math.Max(end, steps[i].Retention.Minutes);
                var due = m_start.AddMinutes(steps[i].Retention.Minutes) - DateTime.UtcNow;
                if (m_aborted.WaitOne(due > TimeSpan.Zero ? due : TimeSpan.Zero)) return Stop(sample);
                Do(steps[i]);
            }
            foreach (var channel in m_acquiring.ToList()) AcquisitionOff(channel, end);
            m_device.RaiseBroadcast(new BroadcastEventArgs(Broadcast.RunEnd, Execution));
            Wait(() => !m_device.DelayTermination, "end of data");
            Report($"sample {sample.Number}: run end; data: " + string.Join(", ", m_host.Channels
                .Select(c => (c, (c is PDAChannel p ? p.Spectra.Count : c.Points.Count) - before[c])).Where(d => d.Item2 > 0)
                .Select(d => $"{d.c.Name} {d.Item2} {(d.c is PDAChannel ? "spectra" : "points")}")) +
                $"; channels finished: {m_host.Channels.Count(c => c.NoMoreDataReceived)} of {m_host.Channels.Count}");
            return true;
        }

        /// <summary>The user aborts the running sample: the host broadcasts RunAbort.</summary>
        public void Abort()
        {
            m_aborted.Set();
            m_device.RaiseBroadcast(new BroadcastEventArgs(Broadcast.RunAbort, Execution));
        }

        private bool Stop(SamplePreflight sample)
        {
            foreach (var channel in m_acquiring.ToList()) AcquisitionOff(channel, (DateTime.UtcNow - m_start).TotalMinutes);
            Report($"sample {sample.Number}: {(Aborted ? "aborted" : "stopped")}");
            return false;
        }

        private void Stage(string name)
        {
            Execution.CurrentMethodStage = new MethodStage(name);
            m_device.RaiseBroadcast(new BroadcastEventArgs(Broadcast.SetMethodStage, Execution));
            Report($"stage {name}");
        }

        private void Do(IProgramStep step)
        {
            if (step is PropertyStep property)
            {
                ((Property)property.Property).Set(property.Text, Execution);
                return;
            }
            var command = (CommandStep)step;
            if (command.Command.Device is Channel channel && command.Command == channel.AcquisitionOnCommand)
            {
                // The host marks the channel as acquiring before it tells the driver.
                channel.AcquisitionStateProperty.Update((int)AcquisitionState.SynchronousAcquisition);
                m_acquiring.Add(channel);
                ((Command)command.Command).Run(command.Texts, Execution);
            }
            else if (command.Command.Device is Channel off && command.Command == off.AcquisitionOffCommand)
                AcquisitionOff(off, step.Retention.Minutes);
            else
                ((Command)command.Command).Run(command.Texts, Execution);
        }

        /// <summary>The host ends a channel's acquisition: the command, then its data is finished.</summary>
        private void AcquisitionOff(Channel channel, double minutes)
        {
            ((Command)channel.AcquisitionOffCommand).Run(null, Execution);
            channel.AcquisitionStateProperty.Update((int)AcquisitionState.Inactive);
            m_acquiring.Remove(channel);
            channel.RaiseDataFinished(minutes);
        }

        private bool Wait(Func<bool> condition, string what)
        {
            var until = DateTime.UtcNow + Timeout;
            while (!condition())
            {
                if (m_aborted.WaitOne(50)) return false;
                if (DateTime.UtcNow > until) { Report($"no {what} within {Timeout.TotalSeconds} s"); return false; }
            }
            return true;
        }

        private bool Checked(string what, int audited)
        {
            var problems = m_host.AuditSnapshot().Skip(audited)
                .Where(a => a.StartsWith("[Warning]") || a.StartsWith("[Error]") || a.StartsWith("[Abort]")).ToList();
            foreach (var problem in problems) Report(problem);
            Report(problems.Count == 0 ? $"{what}: ok" : $"{what}: batch stopped");
            return problems.Count == 0;
        }

        private T Property<T>(string name) where T : class => m_device.Children[name] as T;
    }
}
