// The example's "editor" command: the method editor's part. It hands the plug-in (PlugIn.Initialize)
// the device's client symbols and an edit method, shows the plug-in's pages in a window (a Form with
// a tab per page), and validates and prints the method.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor;
using Mivotor.Chromeleon.DDK.V2.Symbols.Client;
using Mivotor.Chromeleon.StandIn;

namespace PA800Plus.Example
{
    /// <summary>
    /// Keeps one plug-in and one edit method between calls. Every verb after the first therefore
    /// works on the same method until "new" replaces both.
    /// </summary>
    internal static class EditorCommand
    {
        public const string Help =
            "editor [new <run time min>] | editor open [png-prefix] | editor validate | editor finish | editor print";

        private static EditorPlugIn s_plugIn;
        private static EditMethod s_method;

        public static void Run(Host host, string[] words)
        {
            // With no words, the verb is "open".
            string verb = words.ElementAtOrDefault(0) ?? "open";
            // The first call builds the editor whatever the verb is. "new" always rebuilds it and
            // discards the previous method.
            if (s_plugIn == null || verb == "new")
            {
                // The run time is parsed with the invariant culture, so "12.5" means twelve and a
                // half minutes. Without a number it is 10 min. Unparsable text throws, and
                // Program's loop prints that as an error.
                double runTime = verb == "new" && words.Length > 1 ? double.Parse(words[1], CultureInfo.InvariantCulture) : 10;
                var table = DriverSymbols.SymbolTable(host.Devices[0], host.Channels);
                // The plug-in gets the table's first child of type Device.
                s_plugIn = new EditorPlugIn(table.Children.First(c => c.Type == SymbolType.Device));
                // Initialize runs before NewMethod and Open, so the plug-in's pages and symbols
                // are set up when the method is created and opened.
                new Mivotor.DDK.V2.PA800Plus.EditorPlugIn.PlugIn().Initialize(s_plugIn);
                s_method = s_plugIn.NewMethod(runTime);
                s_plugIn.Open(s_method);
                Console.WriteLine($"editor: {s_plugIn.Symbol.Name}, pages: {string.Join(", ", s_plugIn.Pages.Select(p => p.Title))}, run time {runTime} min");
                Console.WriteLine($"ready for inject: {string.Join(", ", s_plugIn.System.InjectorSubsystem.ReadyForInjectDevices.Select(d => d.Name))}; " +
                                  $"acquisition channels: {string.Join(", ", s_plugIn.System.DataAcquisition.Channels.Select(c => c.Name))}");
                // Only "new" stops here. Any other verb on the first call goes on to its case, so
                // a first "validate" builds the editor and then validates.
                if (verb == "new") return;
            }

            switch (verb)
            {
                case "open":
                    Show(words.ElementAtOrDefault(1));
                    break;
                case "validate":
                    // Page failures are listed before the method's own errors and warnings.
                    foreach (var failure in s_plugIn.ValidatePages()) Console.WriteLine($"page: {failure}");
                    var result = s_method.Validate();
                    foreach (var error in result.Errors) Console.WriteLine($"error: {error}");
                    foreach (var warning in result.Warnings) Console.WriteLine($"warning: {warning}");
                    Console.WriteLine(result.CanSave ? "method can be saved" : "method cannot be saved");
                    break;
                case "finish":
                    s_plugIn.FinishWizard();
                    Console.WriteLine("wizard finished");
                    break;
                case "print":
                    Console.Write(s_method.Print());
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }

        /// <summary>The pages in a window; each page is entered when its tab is shown. With a prefix, one PNG per page, then closed.</summary>
        private static void Show(string pngPrefix)
        {
            // Page i sits in tab i, so a tab index can index this list directly.
            var pages = s_plugIn.Pages.ToList();
            using (var form = new Form { Text = $"Method editor - {s_plugIn.Symbol.Name}", Size = new Size(900, 800), StartPosition = FormStartPosition.Manual, Location = Point.Empty })
            {
                var tabs = new TabControl { Dock = DockStyle.Fill };
                foreach (var page in pages)
                {
                    var tab = new TabPage(page.Title) { AutoScroll = true };
                    page.Control.Dock = DockStyle.Fill;
                    tab.Controls.Add(page.Control);
                    tabs.TabPages.Add(tab);
                }
                // Index of the page last entered, or -1 before any. Enter leaves that page before
                // entering the selected one, so at most one page is entered at a time.
                int entered = -1;
                void Enter()
                {
                    if (entered >= 0) pages[entered].Component.Leave();
                    entered = tabs.SelectedIndex;
                    pages[entered].Component.Enter();
                }
                tabs.SelectedIndexChanged += (s, e) => Enter();
                form.Controls.Add(tabs);
                // The first tab is entered when the window is first shown, because no selection
                // change happens for it.
                form.Shown += (s, e) => Enter();
                // The pages outlive the window: they are taken out before it is disposed.
                form.FormClosing += (s, e) =>
                {
                    if (entered >= 0) pages[entered].Component.Leave();
                    foreach (TabPage tab in tabs.TabPages) tab.Controls.Clear();
                };
                if (pngPrefix == null)
                {
                    // Without a prefix, the window runs its own message loop until the user closes
                    // it.
                    Application.Run(form);
                }
                else
                {
                    form.Show();
                    for (int i = 0; i < pages.Count; i++)
                    {
                        // Selecting a tab normally enters its page through SelectedIndexChanged.
                        // The check below enters it when that event has not done so, as when tab 0
                        // is already selected.
                        tabs.SelectedIndex = i;
                        Application.DoEvents();
                        if (entered != i) Enter();
                        form.Refresh();
                        Application.DoEvents();
                        // The pause and the extra message pumping let the page finish painting
                        // before the screen is copied.
                        System.Threading.Thread.Sleep(300);
                        Application.DoEvents();
                        using (var bmp = new Bitmap(form.Width, form.Height))
                        {
                            // The image is copied from the screen area under the window, so
                            // anything covering the window is captured too.
                            using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(form.Location, Point.Empty, form.Size);
                            bmp.Save($"{pngPrefix}{i}.png");
                        }
                        Console.WriteLine($"page {pages[i].Title}: {pngPrefix}{i}.png");
                    }
                    // Closing raises FormClosing, which leaves the current page and detaches all
                    // pages; the window is disposed afterwards.
                    form.Close();
                }
            }
        }
    }
}
