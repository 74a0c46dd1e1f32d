// Stand-in for the host data system's instrument method editor API (Mivotor.Chromeleon.DDK.V2.Driver,
// .InstrumentMethodEditor, .Extensions, .InternalComponents): what the editor hands a plug-in (device
// symbol, system, device models, pages, editor components and their events) and a plain host that
// runs them (EditorPlugIn.Open, EnterPage, ValidatePages, FinishWizard). Not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components;
using Mivotor.Chromeleon.DDK.V2.Symbols.Client;

namespace Mivotor.Chromeleon.DDK.V2.Driver
{
    /// <summary>Names the driver an editor plug-in belongs to.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DriverIDAttribute : Attribute
    {
        public DriverIDAttribute(string driverId) { DriverId = driverId; }
        public string DriverId { get; }
    }
}

namespace Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Extensions
{
    public interface IRuntimeEditor
    {
        MethodTime CurrentRunTime { get; }
    }

    public interface IEditMethodExtensions
    {
        IRuntimeEditor RuntimeEditor { get; }
    }
}

namespace Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.InternalComponents
{
    public class ParameterValidatedEventArgs : EventArgs
    {
        public ParameterValidatedEventArgs(string parameterName, bool isValid) { ParameterName = parameterName; IsValid = isValid; }
        public string ParameterName { get; }
        public bool IsValid { get; }
    }
}

namespace Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor
{
    public interface IInitEditorPlugIn
    {
        void Initialize(IEditorPlugIn plugIn);
    }

    public interface IInitPage
    {
        void Initialize(IPage page, IEditMethod editMethod);
    }

    public interface IEditorPlugIn
    {
        ISymbol Symbol { get; }
        EditorSystem System { get; }
        DeviceModelCollection DeviceModels { get; }
    }

    public interface IPage
    {
        IEditorComponent Component { get; }
        bool Enabled { get; set; }
    }

    public interface IDeviceModel
    {
        IPage CreatePage(Control page, string title, ISymbol symbol);
        WizardPageCollection WizardPages { get; }
        EditorDeviceViewCollection EditorDeviceViews { get; }
    }

    public interface IChannelDescription
    {
        string Name { get; }
        ISymbol Symbol { get; }
    }

    public interface IEditorComponent
    {
        event EventHandler<PageEnterArgs> PageEnterEvent;
        event EventHandler<PageLeaveArgs> PageLeaveEvent;
        event EventHandler<PageValidationArgs> PageValidationEvent;
        event EventHandler<EventArgs> WizardFinishEvent;
        event EventHandler<SessionEventArgs> DeviceViewSessionEnterEvent;
        event EventHandler<SessionEventArgs> DeviceViewSessionLeaveEvent;
        event EventHandler<ActiveChangedEventArgs> IsActiveChanged;
        ISymbol Symbol { get; }
        IEditMethod EditMethod { get; }
        bool IsActive { get; }
        EditorComponentCollection Children { get; }
    }

    public enum DeviceIcon { Generic, UvDetector, FluorescenceDetector, Pump, Autosampler }
    public enum WizardPageOrder { Control = 0 }
    public enum EditorViewOrder { Control = 0 }

    public class PageEnterArgs : EventArgs { }
    public class PageLeaveArgs : EventArgs { }
    public class SessionEventArgs : EventArgs { }
    public class ActiveChangedEventArgs : EventArgs
    {
        public ActiveChangedEventArgs(bool isActive) { IsActive = isActive; }
        public bool IsActive { get; }
    }

    /// <summary>A page check: a failed page keeps the method from being saved.</summary>
    public class PageValidationArgs : EventArgs
    {
        public List<string> Failures { get; } = new List<string>();
        public void Fail(string message) => Failures.Add(message);
    }

    /// <summary>A method check: errors (and warnings) the pages found.</summary>
    public class MethodValidationArgs : EventArgs
    {
        public bool AllowSavingMethodWithErrors { get; set; } = true;
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public void AddErrorMessage(string message) => Errors.Add(message);
        public void AddWarningMessage(string message) => Warnings.Add(message);
        public bool CanSave => Errors.Count == 0 || AllowSavingMethodWithErrors;
    }

    public class ChannelDescription : IChannelDescription
    {
        public ChannelDescription(ISymbol symbol) { Symbol = symbol; }
        public string Name => Symbol.Name;
        public ISymbol Symbol { get; }
    }

    /// <summary>The method editor's parts a plug-in registers with.</summary>
    public class EditorSystem
    {
        public InjectorSubsystem InjectorSubsystem { get; } = new InjectorSubsystem();
        public DataAcquisition DataAcquisition { get; } = new DataAcquisition();
    }

    public class InjectorSubsystem
    {
        /// <summary>Devices whose Ready the injection waits for.</summary>
        public List<ISymbol> ReadyForInjectDevices { get; } = new List<ISymbol>();
    }

    public class DataAcquisition
    {
        /// <summary>Channels the method acquires.</summary>
        public List<ISymbol> Channels { get; } = new List<ISymbol>();
        public IChannelDescription CreateChannelDescription(ISymbol channel) => new ChannelDescription(channel);
    }

    public class EditorComponentCollection : List<IEditorComponent>
    {
        private readonly EditorComponent m_owner;
        internal EditorComponentCollection(EditorComponent owner) { m_owner = owner; }
        public IEditorComponent Add(ISymbol symbol, string name)
        {
            var child = new EditorComponent(symbol, name, m_owner.EditMethod);
            base.Add(child);
            return child;
        }
    }

    /// <summary>An editor component: a page's (or a page part's) link to the method and the host's events.</summary>
    public class EditorComponent : IEditorComponent
    {
        private bool m_active;
        public EditorComponent(ISymbol symbol, string name, IEditMethod method) { Symbol = symbol; Name = name; EditMethod = method; Children = new EditorComponentCollection(this); }
        public event EventHandler<PageEnterArgs> PageEnterEvent;
        public event EventHandler<PageLeaveArgs> PageLeaveEvent;
        public event EventHandler<PageValidationArgs> PageValidationEvent;
        public event EventHandler<EventArgs> WizardFinishEvent;
        public event EventHandler<SessionEventArgs> DeviceViewSessionEnterEvent;
        public event EventHandler<SessionEventArgs> DeviceViewSessionLeaveEvent;
        public event EventHandler<ActiveChangedEventArgs> IsActiveChanged;
        public string Name { get; }
        public ISymbol Symbol { get; }
        public IEditMethod EditMethod { get; internal set; }
        public bool IsActive => m_active;
        public EditorComponentCollection Children { get; }
        private IEnumerable<EditorComponent> All => new[] { this }.Concat(Children.Cast<EditorComponent>().SelectMany(c => c.All));

        public void Enter()
        {
            foreach (var c in All) { c.SetActive(true); c.PageEnterEvent?.Invoke(c, new PageEnterArgs()); }
        }

        public void Leave()
        {
            foreach (var c in All) { c.PageLeaveEvent?.Invoke(c, new PageLeaveArgs()); c.SetActive(false); }
        }

        public void Validate(PageValidationArgs args)
        {
            foreach (var c in All) c.PageValidationEvent?.Invoke(c, args);
        }

        public void FinishWizard()
        {
            foreach (var c in All) c.WizardFinishEvent?.Invoke(c, EventArgs.Empty);
        }

        public void SessionEnter() { foreach (var c in All) c.DeviceViewSessionEnterEvent?.Invoke(c, new SessionEventArgs()); }
        public void SessionLeave() { foreach (var c in All) c.DeviceViewSessionLeaveEvent?.Invoke(c, new SessionEventArgs()); }

        private void SetActive(bool active)
        {
            if (m_active == active) return;
            m_active = active;
            IsActiveChanged?.Invoke(this, new ActiveChangedEventArgs(active));
        }
    }

    /// <summary>A page the plug-in created: its control, title and component.</summary>
    public class Page : IPage
    {
        internal Page(Control control, string title, ISymbol symbol) { Control = control; Title = title; Symbol = symbol; }
        public Control Control { get; }
        public string Title { get; }
        public ISymbol Symbol { get; }
        public EditorComponent Component { get; private set; }
        IEditorComponent IPage.Component => Component;
        public bool Enabled { get => Control.Enabled; set => Control.Enabled = value; }

        /// <summary>Binds the page's host controls to the method, then hands the page to the plug-in.</summary>
        public void Open(EditMethod method)
        {
            Component = new EditorComponent(Symbol, Title, method);
            foreach (var control in AllControls(Control).OfType<IPropertyStepControl>()) control.Bind(Component, method);
            (Control as IInitPage)?.Initialize(this, method);
        }

        private static IEnumerable<Control> AllControls(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(AllControls(x)));
    }

    public class WizardPageCollection : List<KeyValuePair<WizardPageOrder, IPage>>
    {
        public void Add(IPage page, WizardPageOrder order) => Add(new KeyValuePair<WizardPageOrder, IPage>(order, page));
        /// <summary>The pages in wizard order.</summary>
        public IEnumerable<Page> Ordered => this.OrderBy(p => p.Key).Select(p => (Page)p.Value);
    }

    public class EditorDeviceView
    {
        public EditorDeviceView(EditorViewOrder order) { Order = order; }
        public EditorViewOrder Order { get; }
        public List<IPage> Pages { get; } = new List<IPage>();
    }

    public class EditorDeviceViewCollection : List<EditorDeviceView>
    {
        public EditorDeviceView Add(EditorViewOrder order)
        {
            var view = new EditorDeviceView(order);
            Add(view);
            return view;
        }
    }

    public class DeviceModel : IDeviceModel
    {
        internal DeviceModel(ISymbol symbol, DeviceIcon icon) { Symbol = symbol; Icon = icon; }
        public ISymbol Symbol { get; }
        public DeviceIcon Icon { get; }
        public List<Page> Pages { get; } = new List<Page>();
        public WizardPageCollection WizardPages { get; } = new WizardPageCollection();
        public EditorDeviceViewCollection EditorDeviceViews { get; } = new EditorDeviceViewCollection();

        public IPage CreatePage(Control page, string title, ISymbol symbol)
        {
            var p = new Page(page, title, symbol);
            Pages.Add(p);
            return p;
        }
    }

    public class DeviceModelCollection : List<DeviceModel>
    {
        public IDeviceModel Add(ISymbol symbol, DeviceIcon icon)
        {
            var model = new DeviceModel(symbol, icon);
            Add(model);
            return model;
        }
    }

    /// <summary>
    /// What the method editor hands a plug-in for one device, and the editor's side of a session:
    /// open a method on the plug-in's pages, enter pages, validate pages and method, finish the wizard.
    /// </summary>
    public class EditorPlugIn : IEditorPlugIn
    {
        public EditorPlugIn(ISymbol device) { Symbol = device; }
        public ISymbol Symbol { get; }
        public EditorSystem System { get; } = new EditorSystem();
        public DeviceModelCollection DeviceModels { get; } = new DeviceModelCollection();
        public IEnumerable<Page> Pages => DeviceModels.SelectMany(m => m.Pages);
        public EditMethod Method { get; private set; }

        /// <summary>A new method on the symbol table the device sits in.</summary>
        public EditMethod NewMethod(double runTimeMinutes) => new EditMethod(Root(Symbol), MethodTime.FromMinutes(runTimeMinutes));

        public void Open(EditMethod method)
        {
            Method = method;
            foreach (var page in Pages) page.Open(method);
        }

        /// <summary>Each page's own check (the editor runs it before the method is saved); the failures.</summary>
        public List<string> ValidatePages()
        {
            var args = new PageValidationArgs();
            foreach (var page in Pages) page.Component.Validate(args);
            return args.Failures;
        }

        public void FinishWizard()
        {
            foreach (var page in Pages) page.Component.FinishWizard();
        }

        private static ISymbol Root(ISymbol s) => s.Parent == null ? s : Root(s.Parent);
    }
}
