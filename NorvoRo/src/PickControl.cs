/*
 * Shows a Picker filled from the field's pick list and keeps the chosen text in m_val, which
 * getValue returns. showValue selects a value's position, adding a value missing from the list as
 * an extra entry. The selection handler is attached only after the constructor's first showValue,
 * so that initial selection does not call showApply; Close detaches it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace NorvoRo
{
    /// <summary>
    /// Form control for a pick-list field on an editable layer: a picker over FieldDef.pickList.
    /// A value that is not in the list is added to the picker so it still shows.
    /// </summary>
    public class PickControl : ValueControl
    {
        private Picker m_picker;
        private string m_val;

        public PickControl(FeatureForm form, StackLayout parent, FieldDef fld, string val, List<FormEdit> edits)
            : base(form, parent, fld, val, edits)
        {
            m_picker = new Picker
            {
                BackgroundColor = Colors.White,
                TextColor = Colors.Black,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            foreach (string item in fld.pickList)
            {
                m_picker.Items.Add(item);
            }
            showValue(m_initialVal);
            m_picker.SelectedIndexChanged += PickerSelectedIndexChanged;
            m_cells.Children.Add(m_picker);
        }

        protected override void showValue(string val)
        {
            int i = m_picker.Items.IndexOf(val);
            // With list Oak, Pine and value Elm, Elm is added at index 2 and selected; a null or
            // empty value leaves i at -1, so nothing is selected.
            if (i < 0 && !string.IsNullOrEmpty(val))
            {
                m_picker.Items.Add(val);
                i = m_picker.Items.Count - 1;
            }
            m_picker.SelectedIndex = i;
            // Once the handler is attached, setting SelectedIndex runs it first; this line then
            // stores val itself, so an empty value stays empty rather than null.
            m_val = val;
        }

        private void PickerSelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedItem is null when no entry is selected.
            m_val = (string)m_picker.SelectedItem;
            m_form.showApply();
        }

        protected override string getValue()
        {
            return m_val;
        }

        public override void Close()
        {
            m_picker.SelectedIndexChanged -= PickerSelectedIndexChanged;
            base.Close();
        }
    }
}
