/*
 * Shows a field as a CheckBox in the cells row that ValueControl builds, and keeps the field's
 * text in m_val for getValue. Each toggle by the user rewrites m_val as "1" or "0" and asks the
 * form to show its apply action.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace NorvoRo
{
    /// <summary>
    /// Form control for a checkbox field, stored as "1" (checked) or "0" like FieldDef's own flags;
    /// any other value shows unchecked and is kept until the box is changed.
    /// </summary>
    public class CheckboxControl : ValueControl
    {
        private CheckBox m_box;
        private string m_val;

        public CheckboxControl(FeatureForm form, StackLayout parent, FieldDef fld, string val,
            bool isReadOnly, List<FormEdit> edits)
            : base(form, parent, fld, val, edits)
        {
            m_val = m_initialVal;
            m_cells.BackgroundColor = isReadOnly ? FeatureForm.roColor : Colors.White;

            m_box = new CheckBox
            {
                IsChecked = (m_val == "1"),
                IsEnabled = !isReadOnly,
                Color = Colors.Black
            };
            m_box.CheckedChanged += BoxCheckedChanged;
            m_cells.Children.Add(m_box);
        }

        private void BoxCheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            m_val = e.Value ? "1" : "0";
            m_form.showApply();
        }

        /// <summary>
        /// The box is set before m_val because setting IsChecked can raise CheckedChanged, which
        /// writes "1" or "0"; assigning val afterwards keeps the value exactly as given.
        /// </summary>
        protected override void showValue(string val)
        {
            m_box.IsChecked = (val == "1");
            m_val = val;
        }

        protected override string getValue()
        {
            return m_val;
        }

        public override void Close()
        {
            // Detaching the handler stops a closed control from reacting to the box or calling
            // back into the form.
            m_box.CheckedChanged -= BoxCheckedChanged;
            base.Close();
        }
    }
}
