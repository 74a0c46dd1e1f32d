/*
 * Presents one grid row per command-step parameter and keeps each parameter's BindingValue in step
 * with the Value column. The Parameters setter builds the rows while the m_filling guard is set.
 * Where the symbol's value type offers a choice list, the setter uses a combo-box cell.
 * Grid_CellValueChanged then writes each user edit back, re-checks it with the static IsValid,
 * recolours the cell and raises ParameterValidated. UpdateRowCount hides trailing rows, and the
 * public IsValid checks only the visible ones. Rows and parameters are matched by index, so
 * Parameters must be set before either of these is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor;
using Mivotor.Chromeleon.DDK.V2.InstrumentMethodEditor.InternalComponents;
using Mivotor.Chromeleon.DDK.V2.Symbols;
using Mivotor.Chromeleon.DDK.V2.Symbols.Client;

namespace Mivotor.DDK.V2.PA800Plus.EditorPlugIn
{
    /// <summary>
    /// Edits the parameters of the command step being prepared: a row per parameter (name, value);
    /// a value with choices is picked from them, any other is typed and checked against the
    /// parameter's range. Every edit writes the parameter's BindingValue and raises ParameterValidated.
    /// </summary>
    internal class PA800CommandStepPropertyGrid : UserControl
    {
        private readonly DataGridView m_grid = new DataGridView
        {
            Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        };
        /// <summary>
        /// Row i of the grid shows element i of this list. The grid forbids adding or deleting
        /// rows, so the two stay aligned.
        /// </summary>
        private List<ICommandStepParameter> m_parameters = new List<ICommandStepParameter>();
        /// <summary>
        /// Set while Parameters fills the grid, so that the cell values it writes are not taken as
        /// user edits.
        /// </summary>
        private bool m_filling;

        public event EventHandler<ParameterValidatedEventArgs> ParameterValidated;

        public PA800CommandStepPropertyGrid()
        {
            m_grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Parameter", HeaderText = "Parameter", ReadOnly = true });
            m_grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Value", HeaderText = "Value" });
            m_grid.CellValueChanged += Grid_CellValueChanged;
            // A combo-box choice is committed as soon as it is picked, so CellValueChanged fires
            // on selection rather than when the cell is left. Typed text is still committed only
            // when the cell is left.
            m_grid.CurrentCellDirtyStateChanged += (s, e) => { if (m_grid.IsCurrentCellDirty && m_grid.CurrentCell is DataGridViewComboBoxCell) m_grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // A value the grid cannot display or parse is swallowed instead of raising an
            // exception dialog.
            m_grid.DataError += (s, e) => e.ThrowException = false;
            Controls.Add(m_grid);
        }

        public DataGridView Grid => m_grid;

        public IEnumerable<ICommandStepParameter> Parameters
        {
            set
            {
                // A null sequence gives an empty grid.
                m_parameters = value?.ToList() ?? new List<ICommandStepParameter>();
                m_filling = true;
                m_grid.Rows.Clear();
                foreach (var parameter in m_parameters)
                {
                    var row = m_grid.Rows[m_grid.Rows.Add()];
                    row.Cells[0].Value = parameter.Symbol.Name;
                    row.Cells[0].ToolTipText = parameter.Symbol.HelpText;
                    var choices = parameter.Symbol.ValueType?.UserInterfaceHelper.GetChoiceList(FormatInfo.DefaultFormat).ToArray() ?? new string[0];
                    if (choices.Length > 0)
                    {
                        var combo = new DataGridViewComboBoxCell();
                        combo.Items.AddRange(choices);
                        // A stored value outside the choice list is added as an extra item so that
                        // the combo can still show it. IsValid then marks such a value invalid
                        // unless it is empty.
                        if (parameter.BindingValue != null && !choices.Contains(parameter.BindingValue)) combo.Items.Add(parameter.BindingValue);
                        row.Cells[1] = combo;
                    }
                    row.Cells[1].Value = parameter.BindingValue;
                    Mark(row, IsValid(parameter));
                }
                m_filling = false;
            }
        }

        /// <summary>Shows only the first rows (the rest stay in the step untouched).</summary>
        public void UpdateRowCount(int count)
        {
            for (int i = 0; i < m_grid.Rows.Count; i++)
            {
                // Rows at index count and above are hidden. For example, count 2 with five rows
                // shows rows 0 and 1. IsValid() skips hidden rows.
                m_grid.Rows[i].Visible = i < count;
            }
        }

        /// <summary>True when every shown parameter holds a value its symbol accepts.</summary>
        public bool IsValid() => m_parameters.Where((p, i) => m_grid.Rows[i].Visible).All(IsValid);

        /// <summary>
        /// An empty value passes both checks. A choice-list parameter must hold one of the choices.
        /// A numeric parameter needs a parsed value within its data type's range, bounds included,
        /// so 35 fails against 0..30 while 30 passes. Any other parameter passes.
        /// </summary>
        private static bool IsValid(ICommandStepParameter parameter)
        {
            var choices = parameter.Symbol.ValueType?.UserInterfaceHelper.GetChoiceList(FormatInfo.DefaultFormat).ToList() ?? new List<string>();
            if (choices.Count > 0)
            {
                return string.IsNullOrEmpty(parameter.BindingValue) || choices.Contains(parameter.BindingValue);
            }

            if (parameter.Symbol is INumericParameter numeric && numeric.DataType != null && parameter.SymbolValue is INumericSymbolValue value)
            {
                if (string.IsNullOrEmpty(parameter.BindingValue))
                {
                    return true;
                }

                var range = numeric.DataType.Range;
                return value.Value.HasValue && (range == null || (value.Value >= range.Minimum && value.Value <= range.Maximum));
            }

            return true;
        }

        /// <summary>
        /// An invalid value gets a MistyRose background, and a valid one gets the window colour.
        /// </summary>
        private static void Mark(DataGridViewRow row, bool valid) =>
            row.Cells[1].Style.BackColor = valid ? System.Drawing.SystemColors.Window : System.Drawing.Color.MistyRose;

        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (m_filling || e.RowIndex < 0 || e.ColumnIndex != 1)
            {
                return;
            }

            var parameter = m_parameters[e.RowIndex];
            // The cell's value is stored as text in the current culture before it is checked.
            parameter.BindingValue = Convert.ToString(m_grid.Rows[e.RowIndex].Cells[1].Value, CultureInfo.CurrentCulture);
            bool valid = IsValid(parameter);
            Mark(m_grid.Rows[e.RowIndex], valid);
            // Raised for every edit, valid or not, and named by the parameter's symbol.
            ParameterValidated?.Invoke(this, new ParameterValidatedEventArgs(parameter.Symbol.Name, valid));
        }
    }
}
