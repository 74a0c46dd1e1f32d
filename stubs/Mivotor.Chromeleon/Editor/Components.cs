// Stand-in for the host data system's method editor controls
// (Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components): plain Windows Forms controls that the
// host binds to the property step of their SymbolPath (relative to the page's device) when a method is
// opened (Page.Open). Only the members the plug-in calls. Not the host's code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Mivotor.Chromeleon.DDK.V2.Symbols.Client;

namespace Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.Components
{
    /// <summary>A host control the editor binds to the method when it opens a page.</summary>
    public interface IPropertyStepControl
    {
        void Bind(IEditorComponent component, EditMethod method);
    }

    internal static class Binding
    {
        /// <summary>The step of the symbol at path (below the component's symbol), created when missing; null when no such symbol.</summary>
        public static IPropertyStep Step(IEditorComponent component, EditMethod method, string path, Control control)
        {
            var symbol = path == null ? null : component.Symbol.Child(path);
            if (symbol == null) { control.Enabled = false; return null; }
            var step = method.GetOrCreatePropertyStep(symbol, component);
            if (step.SymbolValue is INotifyPropertyChanged n) n.PropertyChanged += (s, e) => { if (e.PropertyName == "BindingValue") Show(control, step); };
            Show(control, step);
            return step;
        }

        public static void Show(Control control, IPropertyStep step) => (control as IShowsStep)?.Show(step);
    }

    internal interface IShowsStep { void Show(IPropertyStep step); }

    public class PropertyStepComboBox : ComboBox, IPropertyStepControl, IShowsStep
    {
        private IPropertyStep m_step;
        private bool m_showing;
        public string SymbolPath { get; set; }
        public IEditorComponent EditorComponent { get; private set; }
        public IPropertyStep Step => m_step;

        public void Bind(IEditorComponent component, EditMethod method)
        {
            EditorComponent = component;
            var symbol = SymbolPath == null ? null : component.Symbol.Child(SymbolPath);
            Items.Clear();
            if (symbol?.ValueType is ITypeNumeric type)
            {
                var names = type.NamedValues.Select(n => n.Name).ToArray();
                Items.AddRange(names.Length > 0 ? names : type.DiscreteValues.Select(v => v.Name).ToArray());
            }
            m_step = Binding.Step(component, method, SymbolPath, this);
        }

        void IShowsStep.Show(IPropertyStep step)
        {
            m_showing = true;
            int i = Items.IndexOf(step.SymbolValue.BindingValue ?? "");
            if (i >= 0) SelectedIndex = i; else if (DropDownStyle != ComboBoxStyle.DropDownList) Text = step.SymbolValue.BindingValue;
            m_showing = false;
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            if (!m_showing && m_step != null && SelectedItem != null) m_step.SymbolValue.BindingValue = SelectedItem.ToString();
        }
    }

    public class PropertyStepTextBox : TextBox, IPropertyStepControl, IShowsStep
    {
        private IPropertyStep m_step;
        private bool m_showing;
        public string SymbolPath { get; set; }
        public IPropertyStep Step => m_step;

        public void Bind(IEditorComponent component, EditMethod method) => m_step = Binding.Step(component, method, SymbolPath, this);

        void IShowsStep.Show(IPropertyStep step)
        {
            m_showing = true;
            Text = step.SymbolValue.BindingValue ?? "";
            m_showing = false;
        }

        /// <summary>A typed value the symbol accepts goes into the step; any other marks the box.</summary>
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (m_showing || m_step == null) return;
            bool ok = m_step.ValueExpression.Validate(Text, Symbols.ExpressionParseOptions.Full).Success;
            BackColor = ok ? SystemColors.Window : Color.MistyRose;
            if (ok) m_step.ValueExpression.Parse(Text, Symbols.ExpressionParseOptions.Full);
        }
    }

    public class PropertyStepCheckBox : CheckBox, IPropertyStepControl, IShowsStep
    {
        private IPropertyStep m_step;
        private bool m_showing;
        public string SymbolPath { get; set; }

        public void Bind(IEditorComponent component, EditMethod method) => m_step = Binding.Step(component, method, SymbolPath, this);

        void IShowsStep.Show(IPropertyStep step)
        {
            m_showing = true;
            Checked = (step.SymbolValue as INumericSymbolValue)?.Value > 0;
            m_showing = false;
        }

        protected override void OnCheckedChanged(EventArgs e)
        {
            base.OnCheckedChanged(e);
            if (!m_showing && m_step?.SymbolValue is INumericSymbolValue v) v.Value = Checked ? 1 : 0;
        }
    }

    /// <summary>Shows the range of its symbol: "[min...max unit]".</summary>
    public class PropertyRangeLabel : Label, IPropertyStepControl
    {
        public string SymbolPath { get; set; }

        public void Bind(IEditorComponent component, EditMethod method)
        {
            var type = (SymbolPath == null ? null : component.Symbol.Child(SymbolPath))?.ValueType as ITypeNumeric;
            Text = type?.Range == null ? "" : string.Format(CultureInfo.CurrentCulture, "[{0}...{1} {2}]", type.Range.Minimum, type.Range.Maximum, type.DefaultUnit).Replace(" ]", "]");
        }
    }

    /// <summary>A caption with a line after it.</summary>
    public class SeparatorLine : Control
    {
        public SeparatorLine() { SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); }
        public Color LineColor { get; set; } = SystemColors.ControlDark;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var size = TextRenderer.MeasureText(Text ?? "", Font);
            TextRenderer.DrawText(e.Graphics, Text ?? "", Font, Point.Empty, ForeColor);
            int y = Height / 2;
            using (var pen = new Pen(LineColor)) e.Graphics.DrawLine(pen, size.Width + 2, y, Width, y);
        }
    }

    public class ChannelGridColumnInfo
    {
        public ChannelGridColumnInfo(string propertyName, string header) : this(propertyName, header, true) { }
        /// <param name="numeric">true: the cell takes a typed number; false: the cell offers the symbol's value names.</param>
        public ChannelGridColumnInfo(string propertyName, string header, bool numeric) { PropertyName = propertyName; Header = header; Numeric = numeric; }
        public string PropertyName { get; }
        public string Header { get; }
        public bool Numeric { get; }
    }

    public class ChannelGridPropertyChangedArgs : EventArgs
    {
        public ChannelGridPropertyChangedArgs(string propertyName, int channelIndex) { PropertyName = propertyName; ChannelIndex = channelIndex; }
        public string PropertyName { get; }
        public int ChannelIndex { get; }
    }

    /// <summary>
    /// A row per channel: acquisition on (an AcqOn step of the channel in the AcquisitionOn stage), its
    /// time, and one cell per column info holding the value of the channel's property step.
    /// </summary>
    public class ChannelGridControl : UserControl
    {
        private readonly DataGridView m_grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false };
        private IEditorComponent m_component;
        private IList<ChannelGridColumnInfo> m_columns = new List<ChannelGridColumnInfo>();
        private bool m_filling;

        public ChannelGridControl()
        {
            Controls.Add(m_grid);
            m_grid.CellValueChanged += Grid_CellValueChanged;
            m_grid.CurrentCellDirtyStateChanged += (s, e) => { if (m_grid.IsCurrentCellDirty) m_grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            m_grid.DataError += (s, e) => e.ThrowException = false;
        }

        public bool AcquisitionOnEnabled { get; set; }
        public bool AcquisitionTimesVisible { get; set; }
        public List<IChannelDescription> Channels { get; } = new List<IChannelDescription>();
        public DataGridView Grid => m_grid;
        public event EventHandler<ChannelGridPropertyChangedArgs> PropertyValueChanged;
        private EditMethod Method => (EditMethod)m_component.EditMethod;

        public void Init(IEditorComponent component, IEnumerable<IChannelDescription> channels, IList<ChannelGridColumnInfo> columns)
        {
            m_component = component;
            Channels.Clear();
            Channels.AddRange(channels);
            m_columns = columns ?? new List<ChannelGridColumnInfo>();
            m_filling = true;
            m_grid.Columns.Clear();
            m_grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Channel", HeaderText = "Channel", ReadOnly = true });
            m_grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "AcqOn", HeaderText = "Acquisition on", Visible = AcquisitionOnEnabled });
            m_grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "AcqTime", HeaderText = "Time [min]", ReadOnly = true, Visible = AcquisitionTimesVisible });
            foreach (var c in m_columns)
            {
                var col = c.Numeric ? (DataGridViewColumn)new DataGridViewTextBoxColumn() : new DataGridViewComboBoxColumn();
                col.Name = c.PropertyName;
                col.HeaderText = c.Header;
                m_grid.Columns.Add(col);
            }
            m_grid.Rows.Clear();
            for (int i = 0; i < Channels.Count; i++)
            {
                var row = m_grid.Rows[m_grid.Rows.Add()];
                row.Cells[0].Value = Channels[i].Name;
                var acq = AcqOnStep(i);
                row.Cells[1].Value = acq != null;
                row.Cells[2].Value = acq?.TimeStep.Time.ToString();
                foreach (var c in m_columns)
                {
                    var symbol = Channels[i].Symbol.Child(c.PropertyName);
                    var cell = row.Cells[c.PropertyName];
                    if (symbol == null) { cell.ReadOnly = true; continue; }
                    if (cell is DataGridViewComboBoxCell combo) combo.Items.AddRange(symbol.ValueType.UserInterfaceHelper.GetChoiceList(null).ToArray());
                    var step = Method.FindPropertyStep(symbol.Path);
                    cell.Value = step != null ? step.SymbolValue.BindingValue : symbol is INumericProperty p && p.Value.HasValue ? ((SymbolValueType)p.ValueType).Format(p.Value.Value) : null;
                }
            }
            m_filling = false;
        }

        /// <summary>The value of the channel's property step (created when missing); null when the channel has no such property.</summary>
        public ISymbolValue GetSymbolValue(string propertyName, int channelIndex)
        {
            var symbol = Channels[channelIndex].Symbol.Child(propertyName);
            return symbol == null ? null : Method.GetOrCreatePropertyStep(symbol, m_component).SymbolValue;
        }

        private ISymbolStep AcqOnStep(int channel) =>
            Method.AllSteps.FirstOrDefault(s => s.Symbol.Name == "AcqOn" && s.Symbol.Parent == Channels[channel].Symbol);

        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (m_filling || e.RowIndex < 0) return;
            var column = m_grid.Columns[e.ColumnIndex].Name;
            var value = m_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value;
            if (column == "AcqOn")
            {
                var step = AcqOnStep(e.RowIndex);
                var acqOn = Channels[e.RowIndex].Symbol.Child("AcqOn");
                if (true.Equals(value) && step == null && acqOn != null)
                    Method.Stages.GetStage(SeparationMethodStage.AcquisitionOn, true).TimeSteps.GetOrCreate(MethodTime.Zero).SymbolSteps.Add(Method.CreateStep(acqOn, m_component));
                else if (!true.Equals(value)) step?.Remove();
                return;
            }
            if (column == "Channel" || column == "AcqTime") return;
            var symbolValue = GetSymbolValue(column, e.RowIndex);
            if (symbolValue == null) return;
            symbolValue.BindingValue = Convert.ToString(value, CultureInfo.CurrentCulture);
            PropertyValueChanged?.Invoke(this, new ChannelGridPropertyChangedArgs(column, e.RowIndex));
        }
    }
}
