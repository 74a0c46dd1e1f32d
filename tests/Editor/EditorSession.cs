using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor;
using Mivotor.Chromeleon.DDK.V2.Symbols.Client;
using Mivotor.Chromeleon.StandIn;
using Mivotor.DDK.V2.PA800Plus.EditorPlugIn;
using Xunit;

namespace PA800Plus.Tests.Editor
{
    [CollectionDefinition("Editor", DisableParallelization = true)]
    public class EditorCollection { }

    /// <summary>
    /// The editor's side as the example runs it: the driver (simulated) on the stand-in host, the
    /// client symbols over its tree, the plug-in initialized on them and a new method opened on
    /// the pages, shown in a form so that buttons can be clicked.
    /// </summary>
    internal sealed class EditorSession : System.IDisposable
    {
        public readonly Host Host = new Host();
        public readonly EditorPlugIn PlugIn;
        public readonly EditMethod Method;
        public readonly Form Form = new Form();
        public readonly List<string> Messages = new List<string>();

        /// <param name="prepare">Runs on the new method before the pages open it.</param>
        public EditorSession(string detector, double runTime = 10, System.Action<EditMethod> prepare = null)
        {
            var driver = new TORSANO.PA800Plus.Driver();
            driver.Configuration = driver.Configuration.Replace(">PDA<", ">" + detector + "<");
            driver.Init(Host);
            var table = DriverSymbols.SymbolTable(Host.Devices[0], Host.Channels);
            PlugIn = new EditorPlugIn(table.Children.First(c => c.Type == SymbolType.Device));
            new PlugIn().Initialize(PlugIn);
            CustomErrorMessage.Display = (title, text) => Messages.Add(text);
            Method = PlugIn.NewMethod(runTime);
            prepare?.Invoke(Method);
            PlugIn.Open(Method);
            var tabs = new TabControl { Dock = DockStyle.Fill };
            foreach (var page in PlugIn.Pages)
            {
                var tab = new TabPage(page.Title);
                page.Control.Dock = DockStyle.Fill;
                tab.Controls.Add(page.Control);
                tabs.TabPages.Add(tab);
            }
            Form.Controls.Add(tabs);
            Form.Show();
            tabs.SelectedIndex = tabs.TabCount - 1;
            Application.DoEvents();
            foreach (var page in PlugIn.Pages) page.Component.Enter();
        }

        public string Device => PlugIn.Symbol.Name;
        public Page Page(int index) => PlugIn.Pages.ElementAt(index);
        public Control TimeProgram => Field<Control>(Page(2).Control, "pA800TimeProgramControl");

        public static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

        public T Ctl<T>(string name) where T : Control => Field<T>(TimeProgram, name);

        /// <summary>The listed time program: "time name" per row.</summary>
        public string[] Rows => Ctl<ListView>("methodEventsListView").Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text).ToArray();

        public void Select(int row)
        {
            var list = Ctl<ListView>("methodEventsListView");
            list.SelectedItems.Clear();
            list.Items[row].Selected = true;
        }

        /// <summary>Picks a command by name, types the time and clicks a button of the Commands tab.</summary>
        public void Command(string name, string time, string button = "insertCommandButton")
        {
            var combo = Ctl<ComboBox>("commandsComboBox");
            if (name != null) combo.SelectedItem = combo.Items.Cast<ISymbol>().First(s => s.Name == name);
            if (time != null) Ctl<TextBox>("commandTimeTextBox").Text = time;
            Ctl<Button>(button).PerformClick();
        }

        public IEnumerable<ISymbolStep> Steps(SeparationMethodStage stage) =>
            Method.Stages.GetStage(stage).TimeSteps.SelectMany(t => t.SymbolSteps);

        /// <summary>Adds a command of the device (of the symbol table when name starts with "/") with parameter values.</summary>
        public ICommandStep AddCommand(string name, double minutes, SeparationMethodStage stage = SeparationMethodStage.Run, params (string, string)[] values)
        {
            var symbol = name.StartsWith("/") ? Method.SymbolTable.Children.First(c => c.Name == name.Substring(1)) : Method.SymbolTable.Child(Device + "." + name);
            var step = (ICommandStep)Method.CreateStep(symbol, null);
            foreach (var (p, v) in values) step.Parameters.Single(x => x.Symbol.Name == p).BindingValue = v;
            Method.Stages.GetStage(stage, true).TimeSteps.GetOrCreate(MethodTime.FromMinutes(minutes)).SymbolSteps.Add(step);
            return step;
        }

        /// <summary>The method-level Wait on the device's Ready, which every valid method has.</summary>
        public void AddWait() => AddCommand("/Wait", 0, SeparationMethodStage.InjectPreparation, ("Condition", Device + ".Ready"));

        public void Dispose() => Form.Dispose();
    }
}
